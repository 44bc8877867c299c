// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Bootstrap, BepInEx.Configuration,
// BepInEx.Logging): the plug-in base class with its log source and config file, the attributes,
// the list of loaded plug-ins, and a config file that really reads and writes its file.
using System;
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
    public class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The log is named after the plug-in and its config file after its GUID.</summary>
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = dependencyGuid;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }
    }

    /// <summary>
    /// Empty in this stub; BepInEx's PluginInfo carries the plug-in's metadata, instance and
    /// location.
    /// </summary>
    public class PluginInfo
    {
    }

    /// <summary>
    /// ConfigPath here has a public setter and a relative default folder, so the host decides where
    /// config files go; in BepInEx the loader sets it under its own folder and plug-ins get no
    /// setter.
    /// </summary>
    public static class Paths
    {
        /// <summary>Where config files go; the host sets it.</summary>
        public static string ConfigPath { get; set; } = "config";
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID; the host adds each one it loads.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>Every line written by any source, as printed.</summary>
        public static event Action<string> LineWritten;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Prints straight to the console and raises LineWritten; a BepInEx log source instead
        /// raises its LogEvent, and the registered log listeners write the line out.
        /// </summary>
        private void Write(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName,11}] {data}";
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Entries by section and key. The file's values are read when it is opened; Bind returns the
    /// file's value (or the default) and Save writes every bound entry with its description and
    /// default, sections in name order.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        private void Reload()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    var at = line.IndexOf('=');
                    _fromFile[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Only an entry of the same type is found, so binding the same section and key with
            // another type adds a second entry here, where BepInEx throws.
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
            {
                return existing;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_fromFile.TryGetValue((section, key), out var text))
            {
                entry.Parse(text);
            }
            _entries.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so a value read from the file for a key that nobody
        /// binds is dropped by the next save; BepInEx keeps such orphaned entries and writes them
        /// back.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var entry in section)
                {
                    text.Append("\n## ").Append(entry.Description).Append('\n');
                    text.Append("# Default value: ").Append(ConfigEntryBase.Format(entry.DefaultValue)).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(ConfigEntryBase.Format(entry.BoxedValue)).Append('\n');
                }
                text.Append('\n');
            }
            var folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; }

        internal static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        /// <summary>A value that doesn't parse keeps the default.</summary>
        internal void Parse(string text)
        {
            try
            {
                _value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
            }
        }
    }
}
