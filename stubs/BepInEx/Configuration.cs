// Stand-in for BepInEx 6 configuration: ConfigFile (.cfg read/bind/save/reload), ConfigEntry, descriptions and value ranges.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair, even a reversed one, unlike BepInEx, which throws an
        /// ArgumentException when minValue is not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.ToText(MinValue)} to {ConfigFile.ToText(MaxValue)}";
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        internal object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

        // The file's text as a value of this entry: parsed, clamped, or the default when unparsable.
        internal object FromText(string text)
        {
            // Only string, bool and float are parsed here. Any other setting type, such as int or
            // an enum, falls back to its default value, unlike BepInEx, whose type converter reads
            // those types too.
            object value = SettingType == typeof(string) ? text
                : SettingType == typeof(bool) && bool.TryParse(text, out var b) ? b
                : SettingType == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f
                : DefaultValue;
            return Clamp(value);
        }

        // Sets the value without raising or saving; true when it changed.
        internal abstract bool SetSilently(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                if (!SetSilently(value)) return;
                ConfigFile.OnSettingChanged(this);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override bool SetSilently(object value)
        {
            var clamped = (T)Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, clamped)) return false;
            _value = clamped;
            return true;
        }
    }

    public class ConfigFile
    {
        private readonly OrderedDictionary<(string Section, string Key), ConfigEntryBase> _entries = new();
        private OrderedDictionary<(string Section, string Key), string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) _orphans = Read(configPath);
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(null));
            if (_orphans.Remove((section, key), out var text)) entry.SetSilently(entry.FromText(text));
            _entries.Add((section, key), entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            var values = Read(ConfigFilePath);
            _orphans = new();
            foreach (var (id, text) in values)
            {
                if (!_entries.TryGetValue(id, out var entry)) _orphans.Add(id, text);
                else if (entry.SetSilently(entry.FromText(text))) OnSettingChanged(entry);
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

        internal void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Keys.Concat(_orphans.Keys).Select(id => id.Section).Distinct();
            foreach (var section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                        foreach (var line in entry.Description.Description.Split('\n'))
                            text.Append("## ").AppendLine(line.TrimEnd('\r'));
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(ToText(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(ToText(entry.BoxedValue)).AppendLine();
                }
                foreach (var ((orphanSection, key), value) in _orphans)
                    if (orphanSection == section) text.Append(key).Append(" = ").AppendLine(value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        private static OrderedDictionary<(string Section, string Key), string> Read(string path)
        {
            var values = new OrderedDictionary<(string Section, string Key), string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return values;
        }
    }
}
