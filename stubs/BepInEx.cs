// Stand-in for the BepInEx loader (BepInEx.Unity.IL2CPP), which can't be had here: only the members
// that the plugin calls. The config file is real: bound entries are written to it and edited values
// read back on Reload().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", meta.GUID + ".cfg")));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        /// <summary>
        /// Writes straight to standard output, while BepInEx hands each entry to its log listeners,
        /// such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private Dictionary<string, string> _saved = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_entries)
            {
                // A value already saved in the file wins over the default.
                var entry = new ConfigEntry<T>(section, key, configDescription) { Value = defaultValue };
                if (_saved.TryGetValue(section + "\n" + key, out var text))
                    entry.SetSerializedValue(text);
                // Binding the same section and key twice adds a second entry here, while BepInEx
                // returns the entry already bound.
                _entries.Add(entry);
                Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_entries)
            {
                Read();
                foreach (var entry in _entries)
                    if (_saved.TryGetValue(entry.Section + "\n" + entry.Key, out var text))
                        entry.SetSerializedValue(text);
            }
        }

        private void Read()
        {
            var saved = new Dictionary<string, string>();
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line[1..^1];
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.StartsWith("#"))
                        saved[section + "\n" + line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
            }
            _saved = saved;
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var entry in section)
                {
                    if (entry.Description?.Description is { Length: > 0 } description)
                        text.Append("## ").AppendLine(description);
                    if (entry.Description?.AcceptableValues is { } range)
                        text.Append("# ").AppendLine(range.ToString());
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
            }
            // BepInEx also writes a file header and setting-type and default-value lines; here
            // only the description and the range come before each value.
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, ConfigDescription description)
            : base(section, key, description)
        {
        }

        public T Value
        {
            get => _value;
            // Setting Value here only clamps and stores it, while BepInEx also raises
            // SettingChanged and by default saves the file.
            set => _value = Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
        }

        internal override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal override void SetSerializedValue(string text)
            => Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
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
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// There is no check that minValue is below maxValue, unlike BepInEx, which throws.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }

        public override string ToString() => $"Acceptable value range: From {_min} to {_max}";
    }
}
