// Stand-in for BepInEx 5's configuration system: .cfg files with sections, described and typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        /// <summary>
        /// The tags are accepted but dropped; BepInEx 5 keeps them in ConfigDescription.Tags, which
        /// this stub lacks.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must not be below minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigText.Write(MinValue)} to {ConfigText.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = description ?? ConfigDescription.Empty; DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigText.Write(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = ConfigText.Read(value, SettingType);
        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
        // Writes the entry's block: description, type, default, range, then "key = value".
        internal void WriteTo(StringBuilder text)
        {
            foreach (string line in Description.Description.Split('\n').Where(l => l.Trim().Length > 0)) text.Append("## ").AppendLine(line.TrimEnd('\r'));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + ConfigText.Write(DefaultValue));
            // For an enum setting with no AcceptableValues, this stub writes no value line,
            // whereas BepInEx 5 lists the enum's names as "# Acceptable values" and adds a note
            // for [Flags] enums.
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            text.AppendLine($"{Definition.Key} = {GetSerializedValue()}").AppendLine();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        { value = (T)ClampValue(defaultValue); }
        public event EventHandler SettingChanged;
        private T value;
        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnEntryChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");
        private readonly object sync = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys nothing has bound yet; kept and written back on Save.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        private bool reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.Supports(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
                throw new ArgumentException("AcceptableValues is for " + configDescription.AcceptableValues.ValueType + ", not " + typeof(T));
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (sync)
            {
                if (entries.TryGetValue(definition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException($"{definition} is already bound as {existing.SettingType}");
                entries[definition] = entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (orphans.Remove(definition, out string text)) Load(entry, text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Re-reads the file; bound entries take the file's values (firing SettingChanged where they change).
        public void Reload()
        {
            lock (sync)
            {
                string section = "";
                var read = new List<(ConfigDefinition, string)>();
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    read.Add((new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim()));
                }
                orphans.Clear();
                reloading = true;
                try
                {
                    foreach (var (definition, text) in read)
                        if (entries.TryGetValue(definition, out ConfigEntryBase entry)) Load(entry, text);
                        else orphans[definition] = text;
                }
                finally { reloading = false; }
            }
        }

        public void Save()
        {
            lock (sync)
            {
                var text = new StringBuilder();
                if (owner != null)
                    text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}")
                        .AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
                var all = entries.Keys.Concat(orphans.Keys);
                foreach (var group in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.AppendLine($"[{group.Key}]").AppendLine();
                    foreach (ConfigDefinition definition in group.OrderBy(d => d.Key, StringComparer.Ordinal))
                        if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.WriteTo(text);
                        else text.AppendLine($"{definition.Key} = {orphans[definition]}").AppendLine();
                }
                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnEntryChanged() { if (SaveOnConfigSet && !reloading) Save(); }

        // A value that does not parse keeps the entry's current value, with a warning.
        private void Load(ConfigEntryBase entry, string text)
        {
            bool wasReloading = reloading;
            reloading = true;
            try { entry.SetSerializedValue(text); }
            catch (Exception e) { log.LogWarning($"Config value of setting \"{entry.Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
            finally { reloading = wasReloading; }
        }
    }

    // Text form of setting values (invariant culture).
    internal static class ConfigText
    {
        /// <summary>
        /// Any IConvertible type is accepted here, but UnityEngine Color, Vector2, Vector3, Vector4
        /// and Quaternion are rejected, although BepInEx 5's converter supports them.
        /// </summary>
        internal static bool Supports(Type t) => t == typeof(string) || t.IsEnum || t == typeof(KeyboardShortcut) || typeof(IConvertible).IsAssignableFrom(t);

        internal static string Write(object value) => value switch
        {
            null => "",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
            bool b => b ? "true" : "false",
            IFormattable f and not Enum => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[++i];
                    c = n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n };
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
