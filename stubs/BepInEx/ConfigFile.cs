// Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg file read and written as BepInEx does.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
            {
                // A key already bound with another type fails here with an InvalidCastException;
                // BepInEx throws an ArgumentException.
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out var text))
            {
                _orphans.Remove(definition);
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>The bound entry under section and key (the start's `set` command uses it).</summary>
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue(new ConfigDefinition(section, key), out var found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>Reads the file again: bound entries take its values, the rest are kept as orphans.</summary>
        public void Reload()
        {
            // Reload raises no event here; BepInEx raises ConfigReloaded after reading the file.
            var lines = File.ReadAllLines(ConfigFilePath);
            var read = new List<KeyValuePair<ConfigDefinition, string>>();
            var section = "";
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                read.Add(new KeyValuePair<ConfigDefinition, string>(definition, line.Substring(eq + 1).Trim()));
            }
            _orphans.Clear();
            foreach (var kv in read)
            {
                if (_entries.TryGetValue(kv.Key, out var entry)) entry.SetSerializedValue(kv.Value);
                else _orphans[kv.Key] = kv.Value;
            }
        }

        /// <summary>Writes every bound entry and every orphan, grouped by section.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
            }
            var all = _entries.Select(kv => (def: kv.Key, entry: kv.Value, value: kv.Value.GetSerializedValue()))
                .Concat(_orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, value: kv.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{section.Key}]");
                foreach (var item in section)
                {
                    sb.AppendLine();
                    item.entry?.WriteDescription(sb);
                    sb.AppendLine($"{item.def.Key} = {item.value}");
                }
                sb.AppendLine();
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }
    }

    public partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are not checked here; BepInEx's ConfigDefinition throws an
        /// ArgumentException for characters such as '=', brackets, quotes, tabs and newlines, and
        /// for leading or trailing whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are not checked here; BepInEx throws an ArgumentException unless the minimum
        /// is below the maximum.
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
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return $"# Acceptable value range: From {ConfigEntryBase.ToText(MinValue)} to {ConfigEntryBase.ToText(MaxValue)}";
        }
    }

    public abstract partial class ConfigEntryBase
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

        public string GetSerializedValue() => ToText(BoxedValue);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = FromText(value, SettingType);
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine($"[Warning:     Config] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        internal static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                // Strings are written as they are here; BepInEx escapes backslashes, quotes and
                // control characters in string values and unescapes them on reading.
                default: return value?.ToString() ?? "";
            }
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // Any type with a TypeDescriptor converter is read here; BepInEx accepts only types
            // its TomlTypeConverter knows, and Bind throws an ArgumentException for others.
            return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ToText(DefaultValue));
            if (Description.AcceptableValues != null)
            {
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                // Flags enums get no extra line here; BepInEx adds one saying several values may
                // be joined with commas.
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = ClampValue(defaultValue);
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
