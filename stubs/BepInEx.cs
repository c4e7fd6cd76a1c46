// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), not BepInEx
// itself: the plugin attributes, a plugin base with its Logger and its config file in BepInEx's plain
// "[Section]" / "Key = Value" form under Paths.ConfigPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// Flags is dropped: the attribute keeps only the GUID, unlike BepInEx, which also exposes
        /// the flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        /// <summary>
        /// A writable field here, so the host can point it anywhere; in BepInEx the loader sets it
        /// from the game folder and plugins cannot assign it.
        /// </summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) { Console.WriteLine("[" + level + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogDebug(object data) { Log("Debug", data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        internal abstract string Serialized { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly ConfigDescription description;
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            this.description = description;
            Section = section;
            Key = key;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get { return value; }
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, this.value)) return;
                this.value = v;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Clamp(T v)
        {
            return description != null && description.AcceptableValues != null ? (T)description.AcceptableValues.Clamp(v) : v;
        }

        internal void Read(string text)
        {
            try
            {
                value = Clamp(typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text.Trim(), true)
                    : typeof(T) == typeof(string) ? (T)(object)text
                    : (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception) { } // a value that does not read keeps the default, as BepInEx does
        }

        internal override string Serialized { get { return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture); } }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text;
            if (read.TryGetValue(section + "\n" + key, out text)) entry.Read(text);
            // A second Bind of the same section and key makes a new entry and drops the old one,
            // so the two no longer share a value; BepInEx returns the entry already bound.
            entries.RemoveAll(e => e.Section == section && e.Key == key);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only "[Section]" headers and "Key = Value" lines, without the description, type
        /// and default comments BepInEx writes above each setting.
        /// </summary>
        internal void Save()
        {
            foreach (ConfigEntryBase e in entries) read[e.Section + "\n" + e.Key] = e.Serialized;
            List<string> lines = new List<string>();
            foreach (IGrouping<string, KeyValuePair<string, string>> section in read.GroupBy(kv => kv.Key.Split('\n')[0]))
            {
                lines.Add("[" + section.Key + "]");
                lines.AddRange(section.Select(kv => kv.Key.Split('\n')[1] + " = " + kv.Value));
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
