// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration) and the one HarmonyX member that Lib.Harmony
// lacks: only what ShadowTrim and the example host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // Stand-in setting: the folder of the settings files, which the host points.
    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        /// <summary>
        /// Writes straight to standard output, padding the level to seven characters and the source
        /// to ten; BepInEx instead hands each entry to its log listeners, which also fill its log
        /// file.
        /// </summary>
        private void Log(string level, object data) { Console.WriteLine("[{0,-7}:{1,10}] {2}", level, _source, data); }
    }
}

namespace BepInEx.Configuration
{
    // Settings in an .ini-like file: [section], descriptions as comments, Key = value.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();   // "section\nkey" -> value in the file
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // The entry already bound under that section and key, else a new one with the value in the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            foreach (ConfigEntryBase e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            string text;
            if (_stored.TryGetValue(section + "\n" + key, out text))
            {
                // The text is read with Convert.ChangeType under the invariant culture, not with
                // BepInEx's own type converters.
                try { entry.SetQuietly((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }   // not a value of its kind: the default stays
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Every section in order, the bound entries with their descriptions, and what is not bound yet as it was.
        internal void Save()
        {
            SortedDictionary<string, StringBuilder> sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            HashSet<string> written = new HashSet<string>();
            foreach (ConfigEntryBase e in _entries)
            {
                // Each entry gets only its description line and its value; BepInEx also writes a
                // file header and comment lines for the setting's type, default value and
                // acceptable values.
                Section(sections, e.Section).Append("## ").Append(e.Description.Description).Append('\n')
                    .Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
                written.Add(e.Section + "\n" + e.Key);
            }
            foreach (KeyValuePair<string, string> kv in _stored)
            {
                if (written.Contains(kv.Key)) continue;
                string[] parts = kv.Key.Split('\n');
                Section(sections, parts[0]).Append(parts[1]).Append(" = ").Append(kv.Value).Append("\n\n");
            }
            StringBuilder file = new StringBuilder();
            foreach (KeyValuePair<string, StringBuilder> s in sections) file.Append('[').Append(s.Key).Append("]\n\n").Append(s.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
        }

        private static StringBuilder Section(SortedDictionary<string, StringBuilder> sections, string name)
        {
            StringBuilder sb;
            if (!sections.TryGetValue(name, out sb)) sections[name] = sb = new StringBuilder();
            return sb;
        }
    }

    public class ConfigDescription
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

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }

        // A value not in the list becomes the list's first.
        public override object Clamp(object value) { return Array.IndexOf(_values, value) >= 0 ? value : _values[0]; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section; Key = key; Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            _file = file;
            SetQuietly(defaultValue);
        }

        public event EventHandler SettingChanged;

        // A new value is saved and announced; the same one does nothing.
        public T Value
        {
            get { return _value; }
            set
            {
                if (!SetQuietly(value)) return;
                _file.Save();
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }

        internal bool SetQuietly(T value)
        {
            if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
            if (EqualityComparer<T>.Default.Equals(value, _value)) return false;
            _value = value;
            return true;
        }

        internal override string Text
        {
            get
            {
                string text = Convert.ToString(_value, CultureInfo.InvariantCulture);
                return _value is bool ? text.ToLowerInvariant() : text;
            }
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // HarmonyX's Harmony.UnpatchSelf: takes back every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
