// Stand-in for BepInEx 5, the mod loader: the plugin attribute, BaseUnityPlugin with its Config and
// Logger, the config file with its entries, and the log source. Only what the plugin and the host
// example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console with a level and source prefix; in BepInEx the source
        /// instead raises a log event that its listeners, such as the console and the log file,
        /// pick up.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A BepInEx-style .cfg file: [Section] headers and "Key = Value" lines, saved on every change.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> saved = new();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new();
        private readonly string path;

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var split and > 0)
                    saved[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binding a section and key again returns the first entry; its default stands.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (saved.TryGetValue((section, key), out var text))
            {
                try { entry.Load(typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException) { }
            }
            Save();
            return entry;
        }

        public void Save()
        {
            foreach (var entry in entries) saved[entry.Key] = entry.Value.Text;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, saved.GroupBy(item => item.Key.Section).OrderBy(group => group.Key)
                .SelectMany(group => new[] { $"[{group.Key}]" }.Concat(group.Select(item => $"{item.Key.Key} = {item.Value}")).Append("")));
        }
    }

    public abstract class ConfigEntryBase
    {
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly AcceptableValueBase acceptable;
        private T value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            acceptable = description?.AcceptableValues;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = Clamp(value);
                file.Save();
            }
        }

        internal void Load(T loaded) => value = Clamp(loaded);

        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);

        private T Clamp(T candidate) => acceptable == null ? candidate : (T)acceptable.Clamp(candidate);
    }

    public sealed class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The description text is dropped here, so the saved file has no comment lines; BepInEx
        /// keeps it as Description and writes it above the entry in the .cfg file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue, maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        internal override object Clamp(object value) => ((T)value).CompareTo(minValue) < 0 ? minValue : ((T)value).CompareTo(maxValue) > 0 ? maxValue : value;
    }
}
