/*
 * Stand-in for BepInEx's configuration: a file of [Section] and key = value lines that Bind reads
 * and writes again, with each entry's description as a comment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> m_saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            var section = "";
            foreach (var raw in File.Exists(configPath) ? File.ReadAllLines(configPath) : Array.Empty<string>())
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && equals > 0) m_saved[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value is the file's where it holds the key, else the default; the file is written again.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each Bind adds a new entry, even for a key already bound. BepInEx instead returns
            // the entry it already holds for that section and key.
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (m_saved.TryGetValue((section, key), out var text))
            {
                try { entry.Value = Parse<T>(text); }
                catch (FormatException) { }
                catch (ArgumentException) { }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            var values = m_saved.ToDictionary(pair => pair.Key, pair => (Description: (string)null, Text: pair.Value));
            foreach (var entry in m_entries) values[(entry.Section, entry.Key)] = (entry.Description.Description, entry.Text);
            foreach (var section in values.GroupBy(pair => pair.Key.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var pair in section)
                {
                    // Only the description is written above a key. BepInEx also writes comment
                    // lines for the setting type, the default value and the acceptable range.
                    if (pair.Value.Description != null) lines.Add("## " + pair.Value.Description);
                    lines.Add($"{pair.Key.Key} = {pair.Value.Text}");
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private static T Parse<T>(string text) => typeof(T).IsEnum
            ? (T)Enum.Parse(typeof(T), text, true)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase(string section, string key, ConfigDescription description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description)
        {
            Value = defaultValue;
        }

        // Setting the value clamps it to the acceptable values.
        public T Value
        {
            get => m_value;
            set => m_value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override string Text => Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
