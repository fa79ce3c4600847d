// Stand-in for the plugin loader's settings (BepInEx.Configuration): a real .cfg text file, read at bind,
// written back on every bind and change, with ranges clamped and lists checked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> _raw = new Dictionary<(string, string), string>();

        internal ConfigFile(string configPath) => _path = configPath;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_entries)
            {
                ConfigEntryBase old = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (old != null)
                    return old as ConfigEntry<T> ?? throw new InvalidOperationException(
                        $"Setting [{section}] {key} is already bound as {old.SettingType.Name}.");
                // The file is read again at every Bind, so edits made to it between binds are
                // picked up; BepInEx reads it only when the ConfigFile is made and on Reload.
                Load();
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
                if (_raw.TryGetValue((section, key), out string text)) entry.SetFromText(text);
                _entries.Add(entry);
                Save();
                return entry;
            }
        }

        void Load()
        {
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _raw[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        internal void Save()
        {
            lock (_entries)
            {
                foreach (ConfigEntryBase e in _entries) _raw[(e.Section, e.Key)] = e.ValueText;
                var sb = new StringBuilder();
                foreach (string section in _raw.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section).Append("]\n\n");
                    var bound = _entries.Where(e => e.Section == section).ToList();
                    foreach (ConfigEntryBase e in bound) e.Write(sb);
                    foreach (var kv in _raw.Where(kv => kv.Key.Item1 == section && !bound.Any(e => e.Key == kv.Key.Item2)))
                        sb.Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append("\n\n");
                }
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_path, sb.ToString());
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase() { }

        internal ConfigFile File;
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract Type SettingType { get; }
        internal abstract string ValueText { get; }
        internal abstract string DefaultText { get; }
        internal abstract void SetFromText(string text);

        internal void Write(StringBuilder sb)
        {
            foreach (string line in (Description.Description ?? "").Split('\n'))
                if (line.Trim().Length > 0) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(DefaultText).Append('\n');
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            sb.Append(Key).Append(" = ").Append(ValueText).Append("\n\n");
        }

        internal static string ToText(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly T _default;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
            _default = defaultValue;
            _value = Check(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T v = Check(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                // Every change is written at once and no SettingChanged event is raised; BepInEx
                // raises that event and saves only while SaveOnConfigSet is on.
                File.Save();
            }
        }

        internal override Type SettingType => typeof(T);
        internal override string ValueText => ToText(_value);
        internal override string DefaultText => ToText(_default);

        internal override void SetFromText(string text)
        {
            _value = Check(TryParse(text, typeof(T), out object v) ? (T)v : _default);
        }

        T Check(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Apply(value, _default);
    }

    public class ConfigDescription
    {
        /// <summary>
        /// tags is ignored in this stub; BepInEx keeps them in ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        // A value brought inside what is acceptable (fallback: the setting's default).
        internal abstract object Apply(object value, object fallback);
        internal abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds are accepted here; BepInEx throws unless minValue is below maxValue.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
            _min = minValue;
            _max = maxValue;
        }

        internal override object Apply(object value, object fallback)
        {
            var v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }

        internal override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigEntryBase.ToText(_min) + " to " + ConfigEntryBase.ToText(_max);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("No acceptable values.");
            _values = acceptableValues;
        }

        /// <summary>
        /// A value not in the list falls back to the setting's default here, where BepInEx's list
        /// gives its first acceptable value.
        /// </summary>
        internal override object Apply(object value, object fallback) =>
            _values.Any(a => a.Equals((T)value)) ? value : fallback;

        internal override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", _values.Select(v => ConfigEntryBase.ToText(v)));
    }
}
