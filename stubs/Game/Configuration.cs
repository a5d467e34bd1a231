/*
 * Stand-in for BepInEx.Configuration: a plain .cfg file ("[Section]", "## description",
 * "Key = Value") that is read when it is opened or reloaded and written whenever an entry is bound
 * or set. Values that are not bound yet are kept and written back as they were.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps one .cfg's bound entries and its not-yet-bound lines, and rewrites the whole file
    /// under one lock on each new bind and each set of a value; the saved text has no "# Setting
    /// type" line, which BepInEx writes.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string Section, string Key), string> _unbound = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            lock (_entries)
            {
                // A key already bound as another type is bound again here as a second entry, where
                // BepInEx casts the existing entry and so throws.
                if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
                if (_unbound.Remove((section, key), out var text)) entry.SetSerializedValue(text);
                _entries.Add(entry);
                Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take its values, the rest are kept for later.</summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            lock (_entries)
            {
                var section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var at)
                    {
                        var (key, value) = (line[..at].Trim(), line[(at + 1)..].Trim());
                        var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                        if (entry != null) entry.SetSerializedValue(value);
                        else _unbound[(section, key)] = value;
                    }
                }
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                var text = new StringBuilder();
                var sections = _entries.Select(e => e.Section).Concat(_unbound.Keys.Select(k => k.Section)).Distinct();
                foreach (var section in sections)
                {
                    text.Append('[').Append(section).Append("]\n\n");
                    foreach (var entry in _entries.Where(e => e.Section == section))
                    {
                        foreach (var line in (entry.Description?.Description ?? "").Split('\n'))
                            text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        text.Append("# Default value: ").Append(entry.Serialize(entry.DefaultValue)).Append('\n');
                        text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                    }
                    foreach (var pair in _unbound.Where(p => p.Key.Section == section))
                        text.Append(pair.Key.Key).Append(" = ").Append(pair.Value).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }
    }

    public class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that minValue is below maxValue; BepInEx throws an
        /// ArgumentException for that in the constructor.
        /// </summary>
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, string section, string key, object defaultValue,
        ConfigDescription? description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public object DefaultValue { get; } = defaultValue;
        public ConfigDescription? Description { get; } = description;
        public abstract object BoxedValue { get; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>Takes the file's text; text that does not read as this type leaves the value as it was.</summary>
        public void SetSerializedValue(string text)
        {
            // Text that does not parse is dropped silently here, while BepInEx logs a warning
            // before ignoring it.
            try
            {
                var type = DefaultValue.GetType();
                SetQuietly(TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text)!);
            }
            catch (Exception)
            {
            }
        }

        internal abstract void SetQuietly(object value);

        internal string Serialize(object value) =>
            TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value) ?? "";
    }

    /// <summary>A bound setting: a value kept within its acceptable values, saved to the file whenever it is set.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription? description)
            : base(file, section, key, defaultValue!, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                // No SettingChanged event is raised here, unlike BepInEx, so nothing can listen
                // for a change of the value.
                SetQuietly(value!);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue => _value!;

        internal override void SetQuietly(object value) =>
            _value = (T)(Description?.AcceptableValues?.Clamp(value) ?? value);
    }
}
