// Stand-in for the RiskOfOptions settings menu: options, mod descriptions and icons are kept in static lists
// (so they can be read back); no settings screen is drawn.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> Options = new List<BaseOption>();
        public static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>();
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            option.ModGuid = modGuid; option.ModName = modName;
            Options.Add(option);
        }
        public static void SetModDescription(string description, string modGuid, string modName) { Descriptions[modGuid] = description; }
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) { Icons[modGuid] = iconSprite; }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public bool restartRequired;
    }
    public class CheckBoxConfig : BaseOptionConfig { }
    public class SliderConfig : BaseOptionConfig
    {
        public float min, max;
        public string FormatString;
    }
    public class IntSliderConfig : BaseOptionConfig
    {
        public int min, max;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; Config = config; }
        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }
        public string ModGuid { get; internal set; }
        public string ModName { get; internal set; }
    }
    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : this(configEntry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
    }
    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry, config) { }
    }
    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config) { }
    }
    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry, new BaseOptionConfig()) { }
    }
}
