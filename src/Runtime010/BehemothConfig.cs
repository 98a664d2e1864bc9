/*
 * Reads the mod's BepInEx settings into static entries, taking defaults from
 * BehemothSettingsPlan.Load and BehemothFeatures.Data, checking numeric ranges, and rewriting some
 * stored legacy values once they are read back. Initialize must run before anything else here is
 * read, because every field stays null until it assigns it. Audio entries are combined by
 * PublishAudio and pushed to BehemothAudioLevels when Initialize finishes and whenever one of them
 * changes. Camera entries trigger a zoom refresh, and the size properties turn source-unit hull
 * measurements into metres through the combined scale.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HG;
using KinematicCharacterController;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothConfig
    {
        /// <summary>
        /// Loaded first in Initialize, because many of the defaults bound after it are read from
        /// it.
        /// </summary>
        internal static BehemothSettings Settings;
        /// <summary>
        /// The cooldowns are built from fixed numbers, not config entries, so players cannot change
        /// them through the config file.
        /// </summary>
        internal static BehemothFixedCooldown CannonCooldown;
        internal static BehemothFixedCooldown SingleCooldown;
        internal static BehemothFixedCooldown StormCooldown;
        internal static BehemothFixedCooldown LaserCooldown;
        internal static BehemothFixedCooldown TeleportCooldown;
        internal static ConfigEntry<float> Health;
        internal static ConfigEntry<float> Armor;
        internal static ConfigEntry<float> Damage;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<float> MoveSpeed;
        internal static ConfigEntry<float> ShellSpeed;
        internal static ConfigEntry<float> ShellGravity;
        internal static ConfigEntry<float> ShellInterval;
        internal static ConfigEntry<float> ExplosionRadius;
        internal static ConfigEntry<float> TeleportRange;
        internal static ConfigEntry<float> EffectsVolume;
        internal static ConfigEntry<float> EngineVolume;
        internal static ConfigEntry<float> StormCharge;
        internal static ConfigEntry<float> StormCoefficient;
        internal static ConfigEntry<float> StormBlastRadius;
        internal static ConfigEntry<float> RadarTankMarker;
        internal static ConfigEntry<float> SizeMultiplier;
        internal static ConfigEntry<float> EffectsPercent;
        internal static ConfigEntry<float> EnginePercent;
        internal static ConfigEntry<float> WhistlePercent;
        internal static ConfigEntry<float> LightningPercent;
        internal static ConfigEntry<float> CameraDistance;
        internal static ConfigEntry<float> CameraHeight;
        internal static ConfigEntry<float> CorePercent;
        internal static ConfigEntry<float> VoidDelay;
        internal static ConfigEntry<float> VoidInterval;
        internal static ConfigEntry<float> VoidChance;
        internal static ConfigEntry<float> LaserCharge;
        internal static ConfigEntry<int> VoidCap;
        internal static ConfigEntry<bool> VoidEnabled;
        internal static ConfigEntry<bool> TankSteering;
        internal static ConfigEntry<bool> RecordedMegaBomb;
        internal static ConfigEntry<float> TankTurnRate;
        internal static ConfigEntry<float> SlopeTilt;
        internal static ConfigEntry<bool> ClearAntiAir;
        internal static ConfigEntry<bool> RadarEnabled;
        internal static ConfigEntry<bool> PassengerEnabled;
        internal static ConfigEntry<KeyboardShortcut> TeleportMapKey;
        internal static ConfigEntry<KeyboardShortcut> LaserKey;
        internal const float GroundOffsetSource = -0.022227049f;
        /// <summary>
        /// The order of steps matters: Settings is loaded before any bind that reads it. Each
        /// legacy rewrite runs right after its entry is bound. The SettingChanged handlers are
        /// attached only after all rewrites, so those assignments do not fire PublishAudio or
        /// RefreshCameraZoom in the middle of setup.
        /// </summary>
        internal static void Initialize(ConfigFile config, string root)
        {
            Settings = BehemothSettingsPlan.Load(root);
            // The shared Bind helper throws InvalidDataException if a loaded default falls outside
            // its range, which stops the rest of Initialize.
            Health = Bind(config, "Stats", "BaseHealth", Settings.baseHealth, 1f, 1000000f, "Provisional Behemoth test health: 15000.");
            Armor = Bind(config, "Stats", "BaseArmor", Settings.baseArmor, 0f, 10000f, "Requested default: 350 armor.");
            // A stored armor of 500 is replaced with the current default. A player who
            // deliberately chose 500 gets reset too, because the check only compares the value.
            if (Mathf.Approximately(Armor.Value, 500f)) Armor.Value = Settings.baseArmor;
            Damage = Bind(config, "Stats", "BaseDamage", Settings.baseDamage, 1f, 100000f, "Provisional Behemoth lightning base damage: 500.");
            Scale = Bind(config, "Body", "SourceToMeters", Settings.sourceToMeters, 0.05f, 2f,
                "Uniform B3D scale: original proportions at 1.5 times Megaron gameplay length.");
            SizeMultiplier = Bind(config, "Body", "SizeMultiplier", BehemothFeatures.Data.bodySizeMultiplier, 0.5f, 2f,
                "Uniform size multiplier. Default 1. The hub is not vertically squashed.");
            // Migrate receives the stored value and the current default, and its result is written
            // back over the stored multiplier.
            SizeMultiplier.Value = BehemothBodySize.Migrate(SizeMultiplier.Value, BehemothFeatures.Data.bodySizeMultiplier);
            // Booleans go straight to config.Bind, with no range check and no default check.
            VoidEnabled = config.Bind("Void pursuit", "Enabled", true, "Host setting: additive Reaver/Jailer/Devastator patrols on every combat stage while a living player Behemoth is present. Leaves other spawn pools and boss progression untouched.");
            VoidDelay = Bind(config, "Void pursuit", "Opening delay (s)", 15f, 5f, 180f, "Host: delay before the guaranteed opening patrol. Available species require normal valid placement and enabled expansions.");
            VoidInterval = Bind(config, "Void pursuit", "Patrol interval (s)", 60f, 15f, 300f, "Host: time between additional patrol rolls; each successful roll queues one of each available species.");
            VoidChance = Bind(config, "Void pursuit", "Patrol chance (%)", 75f, 0f, 100f, "Host: chance per additional patrol roll. Does not affect the guaranteed opening patrol.");
            // An integer cap is bound directly with its own 1–24 AcceptableValueRange, because the
            // Bind helper only handles floats.
            VoidCap = config.Bind("Void pursuit", "Maximum living hunters", 6, new ConfigDescription("Host: cap across this mod's patrols and all Behemoths, not a cap on other mods' enemies. Normal native team limits also apply.", new AcceptableValueRange<int>(1, 24)));
            MoveSpeed = Bind(config, "Body", "MoveSpeed", Settings.moveSpeed, 1f, 40f, "Provisional driving speed; original-game speed has not been measured.");
            RecordedMegaBomb = config.Bind("Visuals", "Recorded NormeRix Mega Bomb", true, "Play the Mega Bomb exactly as recorded from NormeRix (blast wall, flare, dome, light rays and every particle). Off = the previous Mega Bomb effect.");
            TankSteering = config.Bind("Tank handling", "NormeRix steering", true, "Tanks turn toward where you steer and only drive along their hull (forward or reverse), like NormeRix. Off restores the old Risk of Rain 2 sliding movement.");
            TankTurnRate = Bind(config, "Tank handling", "Hull turn rate", 70f, 10f, 360f, "Degrees per second the hull turns while steering. Previous builds used 70.");
            SlopeTilt = Bind(config, "Tank handling", "Slope tilt strength", 1f, 0f, 2.5f, "How strongly tanks tilt with hills, measured under the four hull corners. 1 = true slope, 2.5 = NormeRix's exaggerated tilt, 0 = always level.");
            ShellSpeed = Bind(config, "Cannon", "ShellSpeed", Settings.shellSpeed, 20f, 1000f, "Fast physical shell, not hitscan. Provisional default 180 m/s.");
            ShellGravity = config.Bind("Cannon", "Gravity", 0f, "Legacy setting retained for existing profiles. Behemoth heavy shells always fly straight with zero gravity.");
            // The entry stays in existing profiles, but it is forced back to 0 on every start,
            // whatever was saved.
            ShellGravity.Value = 0f;
            ShellInterval = Bind(config, "Cannon", "RoundSpacing", Settings.shellInterval, 0f, 1f, "Fixed spacing within each three-round volley. Default .50 s; 0 fires all three together. Attack speed does not compress this mechanical cadence.");
            // A stored spacing of exactly 0.12 or 0.3 is treated as an old default and replaced
            // with the current Settings value. Any other value is kept.
            if (Mathf.Approximately(ShellInterval.Value, 0.12f) || Mathf.Approximately(ShellInterval.Value, 0.300000011920929f)) ShellInterval.Value = Settings.shellInterval;
            CannonCooldown = new BehemothFixedCooldown(Settings.cannonCooldown);
            SingleCooldown = new BehemothFixedCooldown(Settings.singleShotCooldown);
            StormCharge = Bind(config, "AntiAir", "ChargeSeconds", BehemothFeatures.Data.antiAirCharge, 0.2f, 12f, "Charge all three red turret spikes before firing.");
            // The anti-air cooldown comes from BehemothFeatures.Data, not from Settings.
            StormCooldown = new BehemothFixedCooldown(BehemothFeatures.Data.antiAirCooldown);
            StormCoefficient = Bind(config, "AntiAir", "DamageCoefficient", BehemothFeatures.Data.antiAirDamageCoefficient, 0.01f, 100f,
                "Damage per enemy per cast. Default 1 = 750 at level one. Overlapping blast zones do not multiply hits.");
            StormBlastRadius = Bind(config, "AntiAir", "BlastRadius", BehemothFeatures.Data.antiAirBlastRadius, 0.5f, 50f,
                "Explosion radius around each struck enemy, clipped to the 200 m attack boundary.");
            LaserKey = config.Bind("Mega laser", "Key", new KeyboardShortcut(KeyCode.V), "Extra gun laser: charges, fires a straight beam and detonates a Mega Bomb at impact. M1/M2/Shift/R remain unchanged.");
            LaserCharge = Bind(config, "Mega laser", "Charge (s)", 2.5f, 0.25f, 10f, "Charge duration before the laser fires from the barrel. Host validates the charge and performs damage.");
            // The laser cooldown is a fixed 90 seconds, unlike the other cooldowns, which are read
            // from loaded data.
            LaserCooldown = new BehemothFixedCooldown(90f);
            ClearAntiAir = config.Bind("AntiAir", "UseClearHit4", true, "Use the same clear thunderclap as Megaron Storm Array for Behemoth M1. False selects its echo variant. The hub hum is independent.");
            RadarEnabled = config.Bind("Radar", "Enabled", true, "250 m radar on local HUDs while a Behemoth is present. Yellow chests; orange legendary chests.");
            RadarTankMarker = Bind(config, "Radar", "TankMarkerPixels", BehemothFeatures.Data.radarTankMarker, 12f, 80f, "Behemoth marker diameter. Default 36 pixels, 20% larger than 0.4.");
            TeleportMapKey = config.Bind("Teleport", "MapKey", new KeyboardShortcut(KeyCode.T), "Open the 500 m teleport map. Scroll to zoom, right-drag to pan, click ground then confirm. Shift separately uses two-press ground-circle targeting.");
            PassengerEnabled = config.Bind("Passengers", "Enabled", true, "Four invisible upper-deck boarding points, interaction seats and solid articulated hull/flap/turret surfaces. Enable on the host and rider clients; restart after changing. Multiplayer testing is required.");
            ExplosionRadius = Bind(config, "Cannon", "ExplosionRadius", Settings.explosionRadius, 0.5f, 60f, "Full damage inside the radius, with terrain occlusion and one hit per enemy per shell.");
            TeleportRange = Bind(config, "Teleport", "Range", Settings.teleportRange, 20f, 1000f, "Shift and destination-map range in meters. Default 500. Hull/track overhang is allowed; only the physical motor capsule needs clearance.");
            // A stored range of 160 is upgraded to 500, which stays inside the 20–1000 bound.
            if (Mathf.Approximately(TeleportRange.Value, 160f)) TeleportRange.Value = 500f;
            TeleportCooldown = new BehemothFixedCooldown(Settings.teleportCooldown);
            EffectsVolume = Bind(config, "Audio", "EffectsVolume", Settings.effectsVolume, 0f, 1f, "Volume of supplied game effects and the supplied shell whistle.");
            EngineVolume = Bind(config, "Audio", "IdleEngineVolume", Settings.engineVolume, 0f, 1f, "Engine and yaw volume. TONE warms into churn; movement uses tankengine.wav and turning uses TANK_YAW.wav.");
            EffectsPercent = Bind(config, "Audio", "Effects volume (%)", 100f, 0f, 200f, "Local effects volume relative to the configured recording level. Changes immediately.");
            EnginePercent = Bind(config, "Audio", "Engine volume (%)", 130f, 0f, 200f, "Local engine/yaw volume. Default 130% is 30% louder than 0.5.2; changes existing loops immediately.");
            WhistlePercent = Bind(config, "Audio", "Shell whistle volume (%)", 100f, 0f, 200f, "Additional shell whistle gain. Its lifetime still follows the shell.");
            LightningPercent = Bind(config, "Audio", "Storm lightning volume (%)", 100f, 0f, 200f, "Additional M1 thunderclap clear-hit4/echo gain; does not change the hub hum or teleport.");
            CorePercent = Bind(config, "Audio", "Core alarm and explosion volume (%)", 100f, 0f, 200f, "Local volume of the map-wide critical alarm, detonate voice and core explosion.");
            CameraDistance = Bind(config, "Camera", "Distance (m)", 45f, 0f, 300f, "Normal third-person orbit distance, from 0 to 300 metres. Native mouse/controller look is preserved.");
            CameraHeight = Bind(config, "Camera", "Height above ground (m)", 20f, 0f, 120f, "Local upright orbit/pivot height, independently adjustable from 0 to 120 m. Lower this for a chassis-level view. Applies immediately.");
            // A hidden revision counter makes the camera upgrades below run only once. Its value
            // is checked before it is overwritten with 3.
            ConfigEntry<int> cameraRevision = config.Bind("Internal", "Camera controls revision", 0, "One-time upgrade from the old forced-wide camera defaults. Not a gameplay setting.");
            // UpgradeLegacyDefault is given both the stored distance and the old revision, so it
            // can decide whether the stored value is an outdated default.
            CameraDistance.Value = BehemothCameraRules.UpgradeLegacyDefault(CameraDistance.Value, cameraRevision.Value);
            // A height of 12 counts as the old default only while the revision is below 3. For
            // example, revision 0 with height 12 becomes 20, while revision 3 with height 12 is
            // left alone.
            if (cameraRevision.Value < 3 && Mathf.Approximately(CameraHeight.Value, 12f)) CameraHeight.Value = 20f;
            cameraRevision.Value = 3;
            CameraDistance.SettingChanged += delegate { BehemothApi.RefreshCameraZoom(); };
            CameraHeight.SettingChanged += delegate { BehemothApi.RefreshCameraZoom(); };
            EffectsVolume.SettingChanged += delegate { PublishAudio(); };
            EngineVolume.SettingChanged += delegate { PublishAudio(); };
            EffectsPercent.SettingChanged += delegate { PublishAudio(); };
            EnginePercent.SettingChanged += delegate { PublishAudio(); };
            // This binds the support entries that CueGain (ShieldVolume) and InteractionReach
            // (InteractionPadding) read, so it must run before either of them is used.
            BehemothSupportSettings.Initialize(config);
            // Publishes the starting audio levels, since the handlers above only fire on later
            // changes.
            PublishAudio();
        }
        /// <summary>
        /// Checks the range and then the default before registering the entry, and puts the key in
        /// the exception message so a bad entry can be identified. The AcceptableValueRange is
        /// attached to the description, where BepInEx uses it to limit values loaded from the file.
        /// For example, min 1 and max 1 throws "Invalid setting range", and a default of 0 with
        /// range 1–40 throws "Invalid default".
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile c, string section, string key, float value, float min, float max, string help)
        {
            if (float.IsNaN(min) || float.IsInfinity(min) || float.IsNaN(max) || float.IsInfinity(max) || min >= max) throw new InvalidDataException("Invalid setting range: " + key);
            if (float.IsNaN(value) || float.IsInfinity(value) || value < min || value > max) throw new InvalidDataException("Invalid default: " + key);
            return c.Bind(section, key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));
        }
        /// <summary>
        /// Each level is a base volume in the 0–1 range multiplied by a percentage in the 0–200
        /// range, then scaled by 0.01. For example, an engine volume of 0.5 at 130% gives 0.5 × 130
        /// × 0.01 = 0.65, and an effects volume of 1 at 100% gives 1.
        /// </summary>
        private static void PublishAudio()
        {
            BehemothAudioLevels.Set(
                (EffectsVolume.Value * EffectsPercent.Value) * 0.01f,
                (EngineVolume.Value * EnginePercent.Value) * 0.01f);
        }
        /// <summary>
        /// Returns an extra gain for each cue on top of the published levels, using the first test
        /// that matches. Shield hums are checked first, then any name starting with "Core" (ordinal
        /// comparison), then the whistle, then the two thunderclap variants; anything else gets 1.
        /// The cue must not be null, because StartsWith is called on it. For example, "CoreAlarm"
        /// with CorePercent at 150 returns 1.5.
        /// </summary>
        internal static float CueGain(string cue)
        {
            if (cue == "ShieldHum" || cue == "FortressHum") return BehemothSupportSettings.ShieldVolume.Value * 0.01f;
            if (cue.StartsWith("Core", StringComparison.Ordinal)) return CorePercent.Value * 0.01f;
            if (cue == "ShellWhistle") return WhistlePercent.Value * 0.01f;
            if (cue == "AntiAirDry" || cue == "AntiAirEcho") return LightningPercent.Value * 0.01f;
            return 1f;
        }
        /// <summary>
        /// The size properties read their entries each time, so changing Scale or SizeMultiplier
        /// takes effect on the next read. For example, a scale of 0.1 with a multiplier of 1.5
        /// gives 0.15.
        /// </summary>
        internal static float EffectiveScale { get { return Scale.Value * SizeMultiplier.Value; } }
        /// <summary>
        /// Each dimension is a fixed source-unit measurement multiplied by EffectiveScale. At a
        /// scale of 0.1, for example, FullHeight ≈ 16.41, Height ≈ 3.44, Width ≈ 8.59 and Length ≈
        /// 10.00.
        /// </summary>
        internal static float FullHeight { get { return 164.06906f * EffectiveScale; } }
        internal static float Height { get { return 34.428566f * EffectiveScale; } }
        internal static float Width { get { return 85.89091f * EffectiveScale; } }
        internal static float Length { get { return 99.96236f * EffectiveScale; } }
        /// <summary>
        /// The offset is along local z only, scaled the same way as the dimensions.
        /// </summary>
        internal static Vector3 FootprintOffset { get { return new Vector3(0f, 0f, 4.079693f * EffectiveScale); } }
        /// <summary>
        /// Because both terms scale by the same factor, the height term always gives the smaller
        /// value for a positive scale: 85.89 × 0.2 = 17.18 against 34.43 × 0.25 = 8.61 source
        /// units. At a scale of 0.1, the radius is about 0.86.
        /// </summary>
        internal static float MotorRadius { get { return Mathf.Min(Width * .2f, Height * .25f); } }
        /// <summary>
        /// This is half the width–length diagonal plus padding. At a scale of 0.1, that is √(8.589²
        /// + 9.996²) × 0.5 ≈ 13.18 × 0.5 ≈ 6.59, plus InteractionPadding.
        /// </summary>
        internal static float InteractionReach { get { return Mathf.Sqrt(Width * Width + Length * Length) * .5f + BehemothSupportSettings.InteractionPadding.Value; } }
    }
}
