// Stand-in for BepInEx's configuration: a settings file read on start and written with every bound entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath))
                return;
            string section = string.Empty;
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1];
                else if (!line.StartsWith('#') && line.Split('=', 2) is [string key, string value])
                    _read[(section, key.Trim())] = value.Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new(section, key, defaultValue!, configDescription);
            if (_read.TryGetValue((section, key), out string? text))
                entry.Read(text);
            // Binding the same section and key twice adds a second entry here, and both are
            // written to the file; BepInEx instead returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                    text.Append(entry.Describe());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        private readonly object _defaultValue;
        private readonly ConfigDescription _description;
        private object _value = null!;

        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            _defaultValue = defaultValue;
            _description = description;
            BoxedValue = defaultValue;
        }

        internal string Section { get; }
        internal string Key { get; }

        // Ranged values are clamped whenever they are set.
        protected object BoxedValue
        {
            get => _value;
            set => _value = _description.AcceptableValues?.Clamp(value) ?? value;
        }

        // A value that cannot be read keeps the default.
        internal void Read(string text)
        {
            try
            {
                // Text that fails to convert is dropped silently here. BepInEx catches any
                // exception at this point and logs a warning that the value is ignored.
                BoxedValue = Convert.ChangeType(text, _defaultValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or OverflowException)
            {
            }
        }

        internal string Describe()
        {
            return $"## {_description.Description}\n# Default value: {Format(_defaultValue)}\n"
                + _description.AcceptableValues?.Describe() + $"{Key} = {Format(_value)}\n\n";
        }

        internal static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture)!;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, object defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
        }

        public T Value { get => (T)BoxedValue; set => BoxedValue = value!; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value) => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;

        internal override string Describe() => $"# Acceptable value range: From {ConfigEntryBase.Format(_min)} to {ConfigEntryBase.Format(_max)}\n";
    }
}
