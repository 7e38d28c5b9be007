// Stand-in for the mod loader BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging), not the
// loader itself: the plug-in attribute, the base class with its Logger and Config, and a config
// file at BepInEx/config/<GUID>.cfg under Paths.GameRootPath, read when an entry is bound and
// written whenever a value changes. The host example plays the loader's part of creating the plug-in.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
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
        /// The version argument is dropped here; BepInEx keeps it as the attribute's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = ".";
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    // Prints each line as [Level:Source] text.
    public sealed class ManualLogSource
    {
        readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        void Log(string level, object data) { Console.WriteLine("[" + level + ":" + _source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _fromFile = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        // Lines: [Section], "# comment" and "Key = Value".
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
                else if (!line.StartsWith("#") && eq > 0) _fromFile[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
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
            if (_fromFile.TryGetValue(section + "\n" + key, out text)) entry.SetText(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase e in _entries)
            {
                if (e.Section != section) sb.Append(section == null ? "" : "\n").Append('[').Append(e.Section).Append("]\n");
                section = e.Section;
                // Each entry writes only its description and value here, whereas a file saved by
                // BepInEx also carries comment lines such as the setting's type and default value.
                sb.Append("\n## ").Append(e.Description.Description).Append('\n').Append(e.Key).Append(" = ").Append(e.GetText()).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string GetText();
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            _file = file;
            _value = Clamped(defaultValue);
        }

        // A value outside the acceptable range is clamped; a change is written to the file.
        public T Value
        {
            get { return _value; }
            set
            {
                T v = Clamped(value);
                if (Equals(v, _value)) return;
                _value = v;
                _file.Save();
            }
        }

        T Clamped(T v)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        }

        internal override string GetText() { return TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(_value); }

        // Text that doesn't convert leaves the default.
        internal override void SetText(string text)
        {
            try { _value = Clamped((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are ignored here; BepInEx keeps them in the description's Tags.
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
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }
    }
}
