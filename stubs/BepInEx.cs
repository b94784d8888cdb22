/*
 * Stand-in for BepInEx, the plugin loader: the plugin base class and attribute, the chainloader's
 * plugin list, a .cfg-backed config file and a console log source. Only what the plugin and the
 * example host call; the host fills in Config, Logger and Info as the loader would.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; set; } = null!;
        public Logging.ManualLogSource Logger { get; set; } = null!;
        public PluginInfo Info { get; set; } = null!;
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin? Instance { get; set; }
        public string Location { get; set; } = "";
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plugins keyed by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands log events to its registered
        /// listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is dropped here, whereas BepInEx keeps it as AcceptableValues and
        /// checks or clamps values against it.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            Tags = tags;
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture) ?? "";

        /// <summary>Parses text as the entry's type; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            // Only FormatException is caught, silently, so an overflowing or uncastable value
            // still throws; BepInEx catches parse failures and logs a warning instead.
            try
            {
                BoxedValue = Convert.ChangeType(text.Trim(), DefaultValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue!, description) => _value = defaultValue;

        /// <summary>Setting the value writes the file, as the loader does.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // No SettingChanged event is raised and the value is not compared first, unlike
                // BepInEx, which raises the event when the value changes.
                _value = value;
                File.Save();
            }
        }

        public override object BoxedValue
        {
            get => _value!;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// Settings kept in a .cfg text file: "[Section]" lines, "Key = Value" lines and "#" comments.
    /// The file is read when the object is made, a bound setting takes the value the file holds,
    /// and every bind or change writes the file back.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fromFile = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!System.IO.File.Exists(configPath))
                return;
            var section = "";
            foreach (var raw in System.IO.File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1);
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Section == section && e.Key == key)
            ?? throw new KeyNotFoundException($"No setting [{section}] {key}");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_fromFile.TryGetValue((section, key), out var text))
                entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                {
                    text.Append("## ").Append(entry.Description.Description).Append('\n')
                        .Append("# Setting type: ").Append(entry.DefaultValue.GetType().Name).Append('\n')
                        .Append("# Default value: ").Append(Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)).Append('\n')
                        .Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
