// Stand-in for BepInEx 5, the plug-in loader: the plug-in attributes, BaseUnityPlugin, the config
// file and the log. Written from what BoltActionCrits calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        /// <summary>
        /// Lines go straight to the console here, whereas BepInEx's ManualLogSource passes them to
        /// its registered log listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    // A value that is not in the list falls back to the first one.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) { return Array.IndexOf(AcceptableValues, (T)value) >= 0 ? value : AcceptableValues[0]; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped in this stub, whereas BepInEx keeps it in the description's
        /// Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        internal abstract string Serialized { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        // Setting the value saves the file.
        public T Value
        {
            get { return _value; }
            set { _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); _file.Save(); }
        }

        internal override string Serialized
        {
            get { return _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture); }
            set
            {
                try { _value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
                if (Description.AcceptableValues != null) _value = (T)Description.AcceptableValues.Clamp(_value);
            }
        }
    }

    // Reads "Key = value" lines under "[Section]" headers, and writes every bound entry, with the
    // values it read but nothing bound yet.
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase bound = _entries.Find(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            if (_read.TryGetValue((section, key), out string value)) entry.Serialized = value;
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (string section in _entries.Select(e => e.Section).Concat(_read.Keys.Select(k => k.Item1)).Distinct())
            {
                text.Append('[').Append(section).Append(']').AppendLine();
                foreach (ConfigEntryBase e in _entries.Where(e => e.Section == section))
                    text.AppendLine().Append("## ").AppendLine(e.Description.Description).Append(e.Key).Append(" = ").AppendLine(e.Serialized);
                foreach (var k in _read.Keys.Where(k => k.Item1 == section && !_entries.Any(e => e.Section == section && e.Key == k.Item2)))
                    text.AppendLine().Append(k.Item2).Append(" = ").AppendLine(_read[k]);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
