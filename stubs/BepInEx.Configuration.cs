// Stand-in for BepInEx 5's configuration: a settings file of [Section] and key = value lines with
// # comments, bound entries with defaults, descriptions and value ranges, and the file's unclaimed
// values kept as orphaned entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are stored as given. BepInEx's ConfigDefinition throws ArgumentException
        /// when either contains characters it cannot write, such as '=' or a line break, while this
        /// stub accepts them.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that MinValue is below MaxValue here; BepInEx's AcceptableValueRange
        /// throws ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        internal override string Describe() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDefinition Definition;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get { return _value; }
            set
            {
                AcceptableValueBase range = Description.AcceptableValues;
                _value = range == null ? value : (T)range.Clamp(value);
            }
        }

        internal override object BoxedValue { get { return Value; } }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split <= 0) continue;
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Values in the file that no Bind has claimed; Save writes them back.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The file's value for the key, if it has a readable one, else the default, kept within
        /// the description's range.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry = new ConfigEntry<T>
            {
                Definition = definition,
                Description = configDescription ?? new ConfigDescription(string.Empty),
                DefaultValue = defaultValue
            };
            entry.Value = defaultValue;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                OrphanedEntries.Remove(definition);
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            // A second Bind of the same section and key replaces the entry and returns a new one,
            // whereas BepInEx returns the entry already bound. The file is also not saved here
            // after binding, where BepInEx saves when SaveOnConfigSet is on.
            _entries.RemoveAll(x => x.Definition.Equals(definition));
            _entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            StringBuilder text = new StringBuilder();
            var sections = _entries.Select(x => x.Definition.Section)
                .Concat(OrphanedEntries.Keys.Select(x => x.Section)).Distinct();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase entry in _entries.Where(x => x.Definition.Section == section))
                {
                    text.Append("\n## ").Append(entry.Description.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.DefaultValue.GetType().Name).Append('\n');
                    text.Append("# Default value: ").Append(Format(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        text.Append(entry.Description.AcceptableValues.Describe()).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(Format(entry.BoxedValue)).Append('\n');
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(x => x.Key.Section == section))
                    text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                text.Append('\n');
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        private static string Format(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
