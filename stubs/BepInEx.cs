// Stand-in for the BepInEx mod loader: the plugin base class and attributes, the log source, the config file
// (a real .cfg file: bound entries read saved values, setting one saves it) and the call that loads a plugin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency exists in this stub; BepInEx also defines SoftDependency with the
        /// value 2.
        /// </summary>
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public string MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { MinimumVersion = MinimumDependencyVersion; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set up at construction, before Awake, from what PluginLoader.Load names (or from the plugin's own assembly).
        protected BaseUnityPlugin()
        {
            // A type without a BepInPlugin attribute still gets a log name and a config file here,
            // from its type name; BepInEx refuses to construct such a plugin.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string location = Bootstrap.PluginLoader.pendingLocation ?? GetType().Assembly.Location;
            // Without a pending path, the config goes beside the plugin assembly, not into
            // BepInEx's shared config folder as in the real plugin base.
            string config = Bootstrap.PluginLoader.pendingConfig ?? Path.Combine(Path.GetDirectoryName(location) ?? "", (meta?.GUID ?? GetType().Name) + ".cfg");
            Info = new PluginInfo { Location = location };
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(config, false);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class PluginLoader
    {
        internal static string pendingLocation, pendingConfig;

        // Loads a plugin the way the loader does: one kept object, the plugin component on it (Awake runs on adding).
        public static BaseUnityPlugin Load(Type pluginType, string assemblyLocation, string configPath)
        {
            var holder = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            pendingLocation = assemblyLocation; pendingConfig = configPath;
            try { return (BaseUnityPlugin)holder.AddComponent(pluginType); }
            finally { pendingLocation = pendingConfig = null; }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static event Action<string, string, string> LogWritten;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Entries go straight to the console and the LogWritten event; BepInEx passes them through
        /// its registered log listeners instead.
        /// </summary>
        void Log(string level, object data)
        {
            string text = data?.ToString() ?? "";
            Console.WriteLine("[" + level + ":" + SourceName + "] " + text);
            LogWritten?.Invoke(level, SourceName, text);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags argument is ignored here; BepInEx keeps it in the description's Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal readonly string Section, Key;
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
        public ConfigFile ConfigFile { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) { value = Clamp(defaultValue); }
        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        internal void Load(T v) => value = Clamp(v);
        // A new value is clamped into range, saved to the file and announced; setting the same value does nothing.
        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Every "Key = value" read from the file, kept as text; lines for keys never bound are written back unchanged.
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException("[" + section + "] " + key + " is already bound with type " + existing.DefaultValue?.GetType().Name);
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (saved.TryGetValue((section, key), out string text))
            {
                try { entry.Load((T)Parse(text, typeof(T))); } catch (Exception) { } // an unreadable saved value leaves the default
            }
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        internal void Save()
        {
            foreach (var e in entries.Values) saved[(e.Section, e.Key)] = Format(e.BoxedValue);
            var sb = new StringBuilder();
            foreach (var group in saved.Keys.GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n");
                foreach (var k in group.OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    sb.Append('\n');
                    if (entries.TryGetValue(k, out var e))
                    {
                        foreach (string d in e.Description.Description.Split('\n')) if (d.Length > 0) sb.Append("## ").Append(d.TrimEnd('\r')).Append('\n');
                        // Only the default value line is written under the description; BepInEx
                        // also writes the setting type and, for ranges, the acceptable value
                        // range.
                        sb.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                    }
                    sb.Append(k.Item2).Append(" = ").Append(saved[k]).Append('\n');
                }
                sb.Append('\n');
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        static string Format(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        readonly KeyCode[] modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();
        // True in the frame the main key goes down while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        // The file form: main key first, then the modifiers, joined by " + " ("T", "V + LeftShift").
        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
