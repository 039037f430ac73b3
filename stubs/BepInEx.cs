// Stand-in for BepInEx, the game's mod loader, which is not here: the plugin base class and
// attribute, the config folder that the host sets, a log that prints as BepInEx does, and settings
// files that really are read and written, one "Key = Value" line a setting under its [Section].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            // This stub keeps only Name and ignores GUID and Version, unlike BepInEx, which stores
            // all three.
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName)
        {
            _name = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[{"Info",-7}:{_name,10}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[{"Warning",-7}:{_name,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // What the file holds, by section and key, as text.
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        // The value in the file, else the default; the file is written with it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out string text))
            {
                entry.SetText(text);
            }
            // This stub adds a new entry even when the same section and key are already bound,
            // unlike BepInEx, which returns the existing entry.
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _read.Clear();
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }

            foreach (ConfigEntryBase entry in _entries)
            {
                if (_read.TryGetValue((entry.Section, entry.Key), out string text))
                {
                    entry.SetText(text);
                }
            }
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var file = new StreamWriter(ConfigFilePath);
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
            {
                file.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    file.WriteLine();
                    // This stub writes only the description, unlike BepInEx, which also writes a
                    // header, the setting's type and its default value.
                    file.WriteLine($"## {entry.Description}");
                    file.WriteLine($"{entry.Key} = {entry.GetText()}");
                }
                file.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;

        internal abstract string GetText();
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
        {
            _file = file;
            _value = value;
            Section = section;
            Key = key;
            Description = description;
        }

        // A change is written to the file at once.
        public T Value
        {
            get => _value;
            set
            {
                if (!Equals(_value, value))
                {
                    // This stub raises no SettingChanged event, unlike BepInEx.
                    _value = value;
                    _file.Save();
                }
            }
        }

        internal override string GetText() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        // Enums by name; a text that does not read as a T leaves the value as it is.
        internal override void SetText(string text)
        {
            try
            {
                // Text that fails to parse is dropped silently here, unlike BepInEx, which logs a
                // warning.
                _value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is OverflowException)
            {
            }
        }
    }
}
