// Stand-in for the BepInEx mod loader: plug-in attributes and base class, config files, logging and
// the chainloader's list of loaded plug-ins (the host example does the chainloader's part).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub builds the path from the current working directory, whereas BepInEx builds it
        /// from the game's root folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; set; }
        internal abstract Type SettingType { get; }
        internal abstract object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = defaultValue;
            DefaultValue = defaultValue;
        }

        /// <summary>A changed value is saved to the file at once.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // This stub neither clamps the value to AcceptableValues nor raises a
                // SettingChanged event; BepInEx does both before saving.
                if (Equals(_value, value)) return;
                _value = value;
                _file.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override Type SettingType => typeof(T);
        internal override object DefaultValue { get; }
    }

    /// <summary>A config file read at start and written whenever a value changes.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.IndexOf('=') is int eq && eq > 0)
                        _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            // This stub rewrites the file even when it already existed, leaving out every key
            // until that key is bound again. BepInEx saves on init only when no file exists.
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binding a key again gives the entry already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A key bound earlier with another type gets a second entry in this stub, whereas
            // BepInEx casts the existing entry and throws.
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_read.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.BoxedValue = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath))
            {
                foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key))
                {
                    writer.WriteLine($"[{section.Key}]");
                    writer.WriteLine();
                    foreach (ConfigEntryBase e in section)
                    {
                        writer.WriteLine($"## {e.Description?.Description}");
                        writer.WriteLine($"# Setting type: {e.SettingType.Name}");
                        writer.WriteLine($"# Default value: {Text(e.DefaultValue)}");
                        writer.WriteLine($"{e.Key} = {Text(e.BoxedValue)}");
                        writer.WriteLine();
                    }
                }
            }
        }

        private static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    /// <summary>Writes to the console as BepInEx does; Debug lines are left out, as BepInEx's
    /// console does by default.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            if ((level & ~LogLevel.Debug) != LogLevel.None)
                Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
