// Stand-in for BepInEx, the host that loads the plug-in: only the members the plug-in calls.
// ConfigFile does the host's real work: it reads and writes the .cfg file, keeps unknown keys
// as orphaned entries and saves them back with the bound ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// A plug-in class without the BepInPlugin attribute falls back here to its type name for the
    /// log source and its full type name for the .cfg file, whereas BepInEx throws when the
    /// attribute is missing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The folder the host keeps .cfg files in; the host sets it before loading.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "config");
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>Every line logged by any source; the host prints them.</summary>
        public static event Action<string> Logged;
        void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            System.Console.WriteLine(line);
            Logged?.Invoke(line);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken as given here; BepInEx rejects with an ArgumentException a
        /// section or key holding characters that would break the .cfg syntax, such as '=', '[',
        /// ']' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => $"{Section}.{Key}";
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair of bounds is accepted in this stub, while BepInEx throws when the minimum is
        /// greater than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { /* BepInEx keeps the current value when a saved one does not parse */ }
        }
        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
        internal abstract void OnChanged();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = (T)ClampValue(defaultValue);

        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override void OnChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnEntryChanged();
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type) =>
            type == typeof(bool) ? value.ToString().ToLowerInvariant()
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object ConvertToValue(string value, Type type) =>
            type.IsEnum ? Enum.Parse(type, value.Trim(), true)
            : Convert.ChangeType(value.Trim(), type, CultureInfo.InvariantCulture);
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file that no Bind has claimed yet.</summary>
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string saved))
            {
                entry.SetSerializedValue(saved);
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line[..eq].Trim());
                string value = line[(eq + 1)..].Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[definition] = value;
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var lines = new List<(ConfigDefinition def, ConfigEntryBase entry, string value)>();
            lines.AddRange(_entries.Select(e => (e.Key, e.Value, e.Value.GetSerializedValue())));
            lines.AddRange(OrphanedEntries.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            using var writer = new StreamWriter(ConfigFilePath, false);
            foreach (var group in lines.GroupBy(l => l.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{group.Key}]");
                writer.WriteLine();
                foreach (var (def, entry, value) in group)
                {
                    if (entry != null)
                    {
                        if (entry.Description.Description.Length > 0)
                            writer.WriteLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                        writer.WriteLine($"# Setting type: {entry.SettingType.Name}");
                        writer.WriteLine($"# Default value: {TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)}");
                        // For enum settings BepInEx also writes a "# Acceptable values:" line
                        // naming every member of the enum; this stub writes no such line, so an
                        // enum entry shows only its type and default.
                        if (entry.Description.AcceptableValues != null)
                            writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    writer.WriteLine($"{def.Key} = {value}");
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// This only saves, while BepInEx's ConfigFile also raises a file-wide SettingChanged event
        /// for every changed entry, which this stub does not have.
        /// </summary>
        internal void OnEntryChanged() { if (SaveOnConfigSet) Save(); }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// Stand-in for the attribute that BepInEx's own Harmony build reads to wrap a patch in a
    /// try/catch. The NuGet Lib.Harmony used here does not know it, so it has no effect.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class HarmonyWrapSafeAttribute : Attribute { }

    /// <summary>
    /// BepInEx's Harmony has UnpatchSelf; the NuGet Lib.Harmony has not, so it is added here as
    /// undoing every patch made under this instance's id.
    /// </summary>
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
