// Stand-in for BepInEx 5, the plug-in loader inside the game (not rebuilt): only what the plugin calls.
// A plugin's config file is BepInEx/config/<GUID>.cfg under the game folder (the current directory), in
// BepInEx's form; its log prints to the console as BepInEx's does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) { _name = name; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data) { Console.WriteLine($"[{level,-7}:{_name,10}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it, with no SettingChanged event and no save, unlike
        /// BepInEx, whose setter raises that event and saves the file when SaveOnConfigSet is on,
        /// as it is by default.
        /// </summary>
        public T Value { get; set; }

        internal override string Text =>
            Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    // Bind takes the value the file holds (or the default), Save writes every bound entry back.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _fromFile = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var pair = line.Split('=', 2);
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (pair.Length == 2 && pair[0].Length > 0 && line[0] != '#')
                    _fromFile[section + "." + pair[0].Trim()] = pair[1].Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, which Save then
            // writes twice; BepInEx hands back the entry already bound for that key.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            // A value that does not read as T keeps the default, as BepInEx does.
            if (_fromFile.TryGetValue(section + "." + key, out var text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            _entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            var file = new StringBuilder();
            string section = null;
            foreach (var entry in _entries)
            {
                if (entry.Section != section) file.Append('[').Append(section = entry.Section).Append("]\n\n");
                // Each entry gets only its description line here, while BepInEx also writes the
                // setting's type and its default value as comment lines above the key.
                file.Append("## ").Append(entry.Description).Append('\n').Append(entry.Key).Append(" = ").Append(entry.Text).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, file.ToString());
        }
    }
}
