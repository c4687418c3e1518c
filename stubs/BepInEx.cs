// Stand-in for the BepInEx mod loader's API: plugin attributes, the loaded plugin list, a console logger, and config
// files in BepInEx's plain text format ([Section], "## description" and "Key = value" lines, invariant culture, enums
// by name). Values in the file that are not bound are kept and written back, but not enumerated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub; the BepInEx attribute keeps it as its
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored here; BepInEx keeps it and loads the plugin only in a
        /// matching process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "";
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] falls back to its type name for the log source and
            // config file name here; BepInEx throws when constructing such a plugin.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (metadata?.GUID ?? GetType().Name) + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + name + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + name + "] " + data);
    }
}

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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T Value
        {
            get => value;
            set
            {
                // Here every set saves and no SettingChanged event is raised, even for an
                // unchanged value; BepInEx ignores an equal value and saves through that event.
                Set(value);
                if (File.SaveOnConfigSet) File.Save();
            }
        }

        internal void Set(T value) => this.value = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new();
        /// <summary>The text of every value read from the file, bound or not, by section and key.</summary>
        private readonly Dictionary<(string Section, string Key), string> stored = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and int split)
                    stored[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A key bound before with another type gets a new entry here, replacing the old one;
            // BepInEx throws for it.
            if (entries.GetValueOrDefault((section, key)) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T> { File = this, Definition = new ConfigDefinition(section, key), Description = configDescription ?? new ConfigDescription("") };
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out string text))
            {
                try { value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException or InvalidCastException) { }
            }
            entries[(section, key)] = entry;
            entry.Set(value);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in entries.Values)
                stored[(entry.Definition.Section, entry.Definition.Key)] = entry.BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
            var text = new StringBuilder();
            foreach (IGrouping<string, KeyValuePair<(string Section, string Key), string>> section in stored.GroupBy(p => p.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (KeyValuePair<(string Section, string Key), string> pair in section)
                {
                    string description = entries.GetValueOrDefault(pair.Key)?.Description.Description ?? "";
                    // Only "##" description lines are written here; BepInEx also writes the
                    // setting type, default value and acceptable values as "#" lines.
                    foreach (string line in description.Split('\n', StringSplitOptions.RemoveEmptyEntries)) text.Append("## ").Append(line).Append('\n');
                    text.Append(pair.Key.Key).Append(" = ").Append(pair.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            entries.Values.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
