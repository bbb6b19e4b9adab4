// Stand-in for BepInEx: the plug-in attribute and base class, the config file and the log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new Logging.ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntryBase
    {
        internal ConfigFile file;
        internal string section, key, description;
        internal object boxedValue;
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>Setting it saves the config file.</summary>
        public T Value
        {
            get => (T)boxedValue;
            set
            {
                boxedValue = value;
                file.Save();
            }
        }
    }

    /// <summary>
    /// A file of "[section]" headers, "## description" comments and "key = value" lines. Values a
    /// user wrote in it are read when their entry is bound.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains("="))
                    written[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // An entry bound before under the same section and key but another type is not found
            // here, so a second entry is made; BepInEx throws instead.
            var entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.section == section && e.key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T> { file = this, section = section, key = key, description = description, boxedValue = defaultValue };
            if (written.TryGetValue((section, key), out var text))
                entry.boxedValue = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so a value the user wrote for a key not yet bound is
        /// lost at the first save. BepInEx keeps such orphaned values and also writes type and
        /// default-value comment lines, which this stub leaves out.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.section).SelectMany(group =>
                new[] { $"[{group.Key}]", "" }.Concat(group.SelectMany(e => new[]
                {
                    $"## {e.description}",
                    $"{e.key} = {Convert.ToString(e.boxedValue, CultureInfo.InvariantCulture)}",
                    ""
                }))));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");

        public void LogFatal(object data) => Log("Fatal", data);
        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogInfo(object data) => Log("Info", data);
    }
}
