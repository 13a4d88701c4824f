// Stand-in for BepInEx's configuration: a .cfg file per plug-in, read on creation and written back on
// every Bind and every changed Value, in BepInEx's own layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Section and key are not checked here, whereas BepInEx rejects null values, surrounding
    /// whitespace and characters such as '=', quotes, brackets or line breaks.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + Toml.Write(MinValue, typeof(T)) + " to " + Toml.Write(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Toml.Write(BoxedValue, SettingType);

        // A value that does not parse is ignored with a warning, as BepInEx does.
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = Toml.Read(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
                return;
            }
            BoxedValue = parsed;
        }

        internal void WriteDescription(TextWriter w)
        {
            if (Description.Description.Length > 0) w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + Toml.Write(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }

        protected T Clamp<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typed;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            typed = Clamp(defaultValue);
        }

        public T Value
        {
            get => typed;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(typed, value)) return;
                typed = value;
                // Unlike BepInEx, no SettingChanged event is raised on the entry or the file, so a
                // change here only leads to a save.
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose setting is not bound (yet); kept so Save writes them back.
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        bool loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(new ConfigDefinition(section, key), out var found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Any T is accepted here, and a type Convert.ChangeType cannot read fails only later, as a
        /// parse warning. BepInEx throws at Bind for a type its converter does not support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries.Add(def, entry);
            if (orphans.Remove(def, out string stored))
            {
                loading = true;
                try { entry.SetSerializedValue(stored); }
                finally { loading = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Re-reads the file: bound settings take the stored values, the rest stay orphaned.
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            loading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else orphans[def] = value;
                }
            }
            finally { loading = false; }
        }

        public void Save()
        {
            var w = new StringWriter();
            if (owner != null)
            {
                w.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                w.WriteLine("## Plugin GUID: " + owner.GUID);
                w.WriteLine();
            }
            var rows = entries.Values.Select(e => (def: e.Definition, entry: e, value: e.GetSerializedValue()))
                .Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
            foreach (var section in rows.GroupBy(r => r.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine("[" + section.Key + "]");
                foreach (var row in section)
                {
                    w.WriteLine();
                    row.entry?.WriteDescription(w);
                    w.WriteLine(row.def.Key + " = " + row.value);
                }
                w.WriteLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, w.ToString());
        }

        internal void Changed()
        {
            if (SaveOnConfigSet && !loading) Save();
        }
    }

    // BepInEx's value format: invariant numbers, lower-case booleans, enums by name, strings as they are.
    static class Toml
    {
        internal static string Write(object value, Type type)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f && !type.IsEnum) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        internal static object Read(string text, Type type)
        {
            text = (text ?? "").Trim();
            // Strings pass through unchanged in both directions here. BepInEx escapes backslashes
            // and control characters such as line breaks when writing, and undoes that when
            // reading.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
