/*
 * Registers the mod's config entries with the Risk of Options settings menu, all under one owner
 * id and one category name. Register adds the options one after another. Float entries mostly go
 * through Slider, which fixes a one-decimal label, or Volume, which is a Slider from 0 to 200.
 * SetIcon is separate and only sets the mod icon for the same owner and category.
 */
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace NormeRix.Behemoth.Runtime010;

internal static class BehemothOptions
{
    /// <summary>
    /// This is Risk of Options' own plugin id; it is internal, while owner and category stay
    /// private to this class.
    /// </summary>
    internal const string PluginGuid = "com.rune580.riskofoptions";
    /// <summary>
    /// Owner and category are passed with every call, so each option, the description and the icon
    /// attach to the same mod entry.
    /// </summary>
    const string owner = "com.cysalia.normerix.shieldbehemoth";
    const string category = "Shield Generator Behemoth";
    internal static void Register()
    {
        Slider(BehemothSupportSettings.DropZoneInterval, 5f, 300f);
        // restartRequired flags this checkbox in the menu as taking effect only after a restart;
        // PassengerEnabled below carries the same flag.
        ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.MegaronDropZone, new CheckBoxConfig { restartRequired = true }), owner, category);
        ModSettingsManager.SetModDescription("Test survivor. Shield tuning is controlled by the host. Audio, radar and camera are local.", owner, category);
        ModSettingsManager.AddOption(new CheckBoxOption(BehemothConfig.RadarEnabled), owner, category);
        ModSettingsManager.AddOption(new CheckBoxOption(BehemothConfig.PassengerEnabled, new CheckBoxConfig { restartRequired = true }), owner, category);
        ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.ProtectGenerator), owner, category);
        ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.StartShieldOn), owner, category);
        ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.TransferAlliedDamage), owner, category);
        // Reflection builds its own SliderConfig, so it has no FormatString and does not get
        // Slider's one-decimal label.
        ModSettingsManager.AddOption(new SliderOption(BehemothSupportSettings.ReflectionPercent, new SliderConfig { min = 0f, max = 100f }), owner, category);
        ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.VoidBypass), owner, category);
        ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.SideArmorEnabled), owner, category);
        ModSettingsManager.AddOption(new CheckBoxOption(BehemothSupportSettings.EnemyControlEnabled), owner, category);
        ModSettingsManager.AddOption(new KeyBindOption(BehemothSupportSettings.ShieldToggleKey), owner, category);
        Volume(BehemothSupportSettings.ShieldVolume);
        Slider(BehemothSupportSettings.ShieldSoundRange, 20f, 1000f);
        Slider(BehemothSupportSettings.ShieldFade, 0.25f, 10f);
        Slider(BehemothSupportSettings.ShieldOpacity, 0.01f, 0.5f);
        Slider(BehemothSupportSettings.ShieldFlowSpeed, 0.005f, 0.3f);
        Slider(BehemothSupportSettings.ShieldSpeedPenalty, 0f, 90f);
        Slider(BehemothSupportSettings.EnemySlow, 0f, 90f);
        Slider(BehemothSupportSettings.EnemyStunInterval, 1f, 20f);
        Slider(BehemothSupportSettings.EnemyStunDuration, 0.1f, 3f);
        Slider(BehemothSupportSettings.InteractionPadding, 2f, 25f);
        Slider(BehemothSupportSettings.PickupPadding, 0f, 5f);
        ModSettingsManager.AddOption(new CheckBoxOption(BehemothVoidSettings.VoidEnabled), owner, category);
        // VoidCap is the only integer option here, shown on an integer slider from 1 to 24.
        ModSettingsManager.AddOption(new IntSliderOption(BehemothVoidSettings.VoidCap, new IntSliderConfig { min = 1, max = 24 }), owner, category);
        Slider(BehemothVoidSettings.VoidDelay, 5f, 180f);
        Slider(BehemothVoidSettings.VoidInterval, 15f, 300f);
        Slider(BehemothVoidSettings.VoidChance, 0f, 100f);
        Slider(BehemothVoidSettings.VoidGold, 0f, 1000f);
        Volume(BehemothSupportSettings.HubVolume);
        Volume(BehemothConfig.EffectsPercent);
        Volume(BehemothConfig.EnginePercent);
        Volume(BehemothConfig.LightningPercent);
        Volume(BehemothConfig.CorePercent);
        Slider(BehemothSupportSettings.ShieldRadius, 25f, 400f);
        Slider(BehemothSupportSettings.UltimateRadius, 100f, 600f);
        Slider(BehemothSupportSettings.UltimateDuration, 1f, 180f);
        Slider(BehemothSupportSettings.HubSpin, 1f, 90f);
        Slider(BehemothSupportSettings.LightningRange, 10f, 1000f);
        Slider(BehemothSupportSettings.LightningCoefficient, 0.05f, 100f);
        ModSettingsManager.AddOption(new KeyBindOption(BehemothConfig.TeleportMapKey), owner, category);
        // The camera sliders bypass Slider to show whole metres; for example, a value of 42.7 is
        // shown as 43 m.
        ModSettingsManager.AddOption(new SliderOption(BehemothConfig.CameraHeight, new SliderConfig { min = 0f, max = 120f, FormatString = "{0:0} m" }), owner, category);
        ModSettingsManager.AddOption(new SliderOption(BehemothConfig.CameraDistance, new SliderConfig { min = 0f, max = 300f, FormatString = "{0:0} m" }), owner, category);
    }
    /// <summary>
    /// min and max bound only the slider shown in the menu; {0:0.0} shows one decimal, so a value
    /// of 12.34 reads 12.3.
    /// </summary>
    static void Slider(ConfigEntry<float> setting, float min, float max) => ModSettingsManager.AddOption(new SliderOption(setting, new SliderConfig { min = min, max = max, FormatString = "{0:0.0}" }), owner, category);
    /// <summary>
    /// Volume sliders run from 0 to 200, so a value of 100 sits at the middle of the track.
    /// </summary>
    static void Volume(ConfigEntry<float> setting) => Slider(setting, 0f, 200f);
    /// <summary>
    /// Called separately from Register; it uses the same owner and category, so the icon lands on
    /// the same mod entry.
    /// </summary>
    internal static void SetIcon() => ModSettingsManager.SetModIcon(BehemothAssets.Icon, owner, category);
}
