// Stand-in for the BepInEx mod loader's API that the plug-in uses: the plug-in attribute, BaseUnityPlugin with its
// Logger and Config, the config file and the log source. Written for this project from the plug-in's calls; not BepInEx's code.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The plug-in's log is named after it, its settings are in BepInEx/config/GUID.cfg under the game folder.</summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Reads "[Section]" headers and "Key = Value" lines; "#" starts a comment.</summary>
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    _stored[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }

        /// <summary>The stored value (enums by name, numbers in invariant culture), else the default, which is written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string stored;
            if (_stored.TryGetValue(section + "." + key, out stored))
                try { value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), stored) : Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { } // an unreadable value gives way to the default
            var entry = new ConfigEntry<T>(this, section, key, description, value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase e in section)
                    text.AppendLine("# " + e.Description).AppendLine(e.Key + " = " + e.Text).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            _file = file; Section = section; Key = key; Description = description; _value = value;
        }

        /// <summary>Setting it writes the config file.</summary>
        public T Value
        {
            get { return _value; }
            set { _value = value; _file.Save(); }
        }

        internal override string Text { get { return Convert.ToString(_value, CultureInfo.InvariantCulture); } }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        void Log(string level, object data) { Console.WriteLine("[" + level + ": " + _source + "] " + data); }
    }
}
