// Stand-in for the BepInEx loader's plug-in surface: the plug-in attribute, the config folder, the
// IL2CPP base plug-in, a log source that prints to the console, and a .cfg file with bound entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' .cfg files; the host sets it before loading.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// This stub prints straight to the console. BepInEx's ManualLogSource instead hands each
        /// message to its registered log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning] " + data);

        public void LogError(object data) => Console.WriteLine("[Error] " + data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract bool Accepts(object value);

        internal abstract string Describe();
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            _values = acceptableValues;
        }

        internal override bool Accepts(object value) => Array.IndexOf(_values, value) >= 0;

        internal override string Describe() => string.Join(", ", _values);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }

        internal abstract void SetSerialized(string text);

        internal abstract string GetSerialized();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        /// <summary>A value outside the acceptable values falls back to the default.</summary>
        public T Value
        {
            get => _value;
            // BepInEx clamps a value outside an AcceptableValueList to the list's first acceptable
            // value, not the default, so the two differ when the default is not listed first.
            set => _value = Description.AcceptableValues == null || Description.AcceptableValues.Accepts(value)
                ? value
                : (T)DefaultValue;
        }

        internal override void SetSerialized(string text)
        {
            try
            {
                Value = (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // On text that cannot be converted, this stub resets the entry to its default.
                // BepInEx logs a warning and keeps the current value.
                Value = (T)DefaultValue;
            }
        }

        internal override string GetSerialized() => ConfigFile.Write(_value);
    }

    /// <summary>One plug-in's .cfg file: sections of "key = value" lines with "#" comments.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            _path = configPath;
            _owner = owner;
            ReadFile();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Takes the value the file holds for the key, or writes the default with its description.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry here. BepInEx hands back
            // the entry already bound.
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_read.TryGetValue(section + "." + key, out string text))
            {
                entry.SetSerialized(text);
            }
            else
            {
                Save();
            }
            return entry;
        }

        /// <summary>Reads the file again into the bound entries.</summary>
        public void Reload()
        {
            ReadFile();
            foreach (var entry in _entries)
            {
                if (_read.TryGetValue(entry.Section + "." + entry.Key, out string text)) entry.SetSerialized(text);
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
            text.AppendLine("## Plugin GUID: " + _owner.GUID);
            var sections = new List<string>();
            foreach (var entry in _entries)
            {
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            }
            foreach (string section in sections)
            {
                text.AppendLine().AppendLine("[" + section + "]");
                foreach (var entry in _entries)
                {
                    if (entry.Section != section) continue;
                    text.AppendLine().AppendLine("## " + entry.Description.Description);
                    text.AppendLine("# Setting type: " + entry.DefaultValue.GetType().Name);
                    text.AppendLine("# Default value: " + Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.AppendLine("# Acceptable values: " + entry.Description.AcceptableValues.Describe());
                    }
                    text.AppendLine(entry.Key + " = " + entry.GetSerialized());
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }

        internal static string Write(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void ReadFile()
        {
            _read.Clear();
            if (!File.Exists(_path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0) _read[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
    }
}
