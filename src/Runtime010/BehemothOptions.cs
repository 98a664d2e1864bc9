/*
 * Adds the mod's settings to the in-game options menu and defines a network message that syncs a
 * tank passenger's seat. Register files every option under the same mod id and display name. Most
 * float entries go through Slider or its Volume shortcut, and options that need a unit label or
 * whole-number steps are built inline. SetIcon is a separate call, so callers control when it
 * runs. BehemothPassengerMessage carries a tank, a rider, a seat and an exit point. The server
 * applies the message itself and then sends it to clients, which apply it when it arrives.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothOptions
    {
        internal const string PluginGuid = "com.rune580.riskofoptions";
        internal static void Register()
        {
            Slider(BehemothSupportSettings.DropZoneInterval, 5, 300);
            // restartRequired marks this checkbox as taking effect only after a restart; the
            // passenger checkbox below gets its own config object with the same flag.
            CheckBoxConfig persistent = new CheckBoxConfig { restartRequired = true };
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.MegaronDropZone, persistent), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.SetModDescription("Test survivor. Shield tuning is controlled by the host. Audio, radar and camera are local.", "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothConfig.RecordedMegaBomb), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothConfig.TankSteering), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            // Shows the value with no decimals and a unit, so 90 reads "90 deg/s".
            ModSettingsManager.AddOption(new SliderOption(BehemothConfig.TankTurnRate, new SliderConfig { min = 10, max = 360, FormatString = "{0:0} deg/s" }), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            // One decimal plus "x", so 1.25 reads about "1.3x" (rounded by the format string).
            ModSettingsManager.AddOption(new SliderOption(BehemothConfig.SlopeTilt, new SliderConfig { min = 0, max = 2.5f, FormatString = "{0:0.0}x" }), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothConfig.RadarEnabled), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            CheckBoxConfig persistentPassenger = new CheckBoxConfig { restartRequired = true };
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothConfig.PassengerEnabled, persistentPassenger), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.ProtectGenerator), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.StartShieldOn), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.TransferAlliedDamage), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            // No FormatString is set here, so this slider uses the library's default display
            // instead of Slider's one-decimal format.
            ModSettingsManager.AddOption(new SliderOption(BehemothSupportSettings.ReflectionPercent, new SliderConfig { min = 0, max = 100}), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.VoidBypass), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.SideArmorEnabled), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.EnemyControlEnabled), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new KeyBindOption(BehemothSupportSettings.ShieldToggleKey), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            Volume(BehemothSupportSettings.ShieldVolume);
            Slider(BehemothSupportSettings.ShieldSoundRange, 20, 1000);
            Slider(BehemothSupportSettings.ShieldFade, 0.25f, 10);
            Slider(BehemothSupportSettings.ShieldOpacity, 0.01f, 0.50f);
            Slider(BehemothSupportSettings.ShieldFlowSpeed, 0.005f, 0.300f);
            Slider(BehemothSupportSettings.ShieldSpeedPenalty, 0, 90);
            Slider(BehemothSupportSettings.EnemySlow, 0, 90);
            Slider(BehemothSupportSettings.EnemyStunInterval, 1.000f, 20.000f);
            Slider(BehemothSupportSettings.EnemyStunDuration, 0.100f, 3.000f);
            Slider(BehemothSupportSettings.InteractionPadding, 2, 25);
            Slider(BehemothSupportSettings.PickupPadding, 0.0f, 5.0f);
            ModSettingsManager.AddOption(new CheckBoxOption(BehemothVoidSettings.VoidEnabled), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            // The integer slider limits this cap to whole numbers from 1 to 24.
            ModSettingsManager.AddOption(new IntSliderOption(BehemothVoidSettings.VoidCap, new IntSliderConfig { min = 1, max = 24 }), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            Slider(BehemothVoidSettings.VoidDelay, 5, 180);
            Slider(BehemothVoidSettings.VoidInterval, 15, 300);
            Slider(BehemothVoidSettings.VoidChance, 0, 100);
            Slider(BehemothVoidSettings.VoidGold, 0, 1000);
            // Goes through Slider rather than Volume, so this volume stops at 100 while the Volume
            // entries reach 200.
            Slider(BehemothSupportSettings.HubVolume, 0, 100);
            Volume(BehemothConfig.EffectsPercent);
            Volume(BehemothConfig.EnginePercent);
            Volume(BehemothConfig.LightningPercent);
            Volume(BehemothConfig.CorePercent);
            Slider(BehemothSupportSettings.ShieldRadius, 25, 400);
            Slider(BehemothSupportSettings.UltimateRadius, 100, 600);
            Slider(BehemothSupportSettings.UltimateDuration, 1, 180);
            Slider(BehemothSupportSettings.HubSpin, 1, 90);
            Slider(BehemothSupportSettings.LightningRange, 10, 1000);
            Slider(BehemothSupportSettings.LightningCoefficient, 0.05f, 100);
            ModSettingsManager.AddOption(new KeyBindOption(BehemothConfig.TeleportMapKey), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            // Both camera sliders show whole metres, for example "45 m".
            ModSettingsManager.AddOption(new SliderOption(BehemothConfig.CameraHeight, new SliderConfig { min = 0, max = 120, FormatString = "{0:0} m" }), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
            ModSettingsManager.AddOption(new SliderOption(BehemothConfig.CameraDistance, new SliderConfig { min = 0, max = 300, FormatString = "{0:0} m" }), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
        }

        /// <summary>
        /// Every slider built here uses "{0:0.0}", so tiny ranges show coarsely: ShieldFlowSpeed's
        /// 0.005–0.300 displays as 0.0 to 0.3.
        /// </summary>
        static void Slider(ConfigEntry<float> setting, float min, float max)
        {
            ModSettingsManager.AddOption(new SliderOption(setting, new SliderConfig { min = min, max = max, FormatString = "{0:0.0}" }), "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
        }
        /// <summary>
        /// Volume sliders share a fixed 0–200 range.
        /// </summary>
        static void Volume(ConfigEntry<float> setting)
        {
            Slider(setting, 0, 200);
        }
        internal static void SetIcon()
        {
            ModSettingsManager.SetModIcon(BehemothAssets.Icon, "com.cysalia.normerix.shieldbehemoth", "Shield Generator Behemoth");
        }
    }

    /// <summary>
    /// Serialize and Deserialize must read and write the same fields in the same order (uint, uint,
    /// int, Vector3), or every later field is misread.
    /// </summary>
    public sealed class BehemothPassengerMessage : INetMessage
    {
        /// <summary>
        /// Tank and Rider are raw unsigned values; their meaning comes from
        /// BehemothPassengerCarrier.Apply.
        /// </summary>
        internal uint Tank;
        internal uint Rider;
        internal int Seat;
        internal Vector3 Exit;
        public void Serialize(NetworkWriter w)
        {
            w.Write(Tank);
            w.Write(Rider);
            w.Write(Seat);
            w.Write(Exit);
        }
        public void Deserialize(NetworkReader r)
        {
            Tank = r.ReadUInt32();
            Rider = r.ReadUInt32();
            Seat = r.ReadInt32();
            Exit = r.ReadVector3();
        }
        /// <summary>
        /// A host that receives its own broadcast returns early, because Broadcast has already
        /// applied the change there, and applying it again would repeat the work.
        /// </summary>
        public void OnReceived()
        {
            if (NetworkServer.active)
                return;

            BehemothPassengerCarrier.Apply(this);
        }
        /// <summary>
        /// Only the server sends. It applies the message locally first, then sends it to clients,
        /// and each client applies it in OnReceived.
        /// </summary>
        internal void Broadcast()
        {
            if (!NetworkServer.active)
                return;

            BehemothPassengerCarrier.Apply(this);
            this.Send(R2API.Networking.NetworkDestination.Clients);
        }
    }
}
