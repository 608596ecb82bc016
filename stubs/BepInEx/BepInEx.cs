// Stand-in for the BepInEx 5 mod loader, which can't be had here: the plug-in base class, its
// attributes, the settings file and the log; Chainloader.Load does what the loader does when it
// loads a plug-in. Also the one HarmonyLib member Lib.Harmony lacks, handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute {
        public string IncompatibilityGUID { get; private set; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new Logging.ManualLogSource(info.Name);
        }
        public Configuration.ConfigFile Config { get; private set; }
        protected Logging.ManualLogSource Logger { get; private set; }
    }

    public static class Chainloader {
        /// <summary>Finds the [BepInPlugin] class in the assembly and puts it on a new GameObject,
        /// so that Unity sends it Awake.</summary>
        public static BaseUnityPlugin Load(Assembly assembly) {
            // Only the first [BepInPlugin] type is loaded here, and [BepInIncompatibility] is not
            // checked, whereas the BepInEx chainloader skips a plug-in whose incompatible GUID is
            // loaded.
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            GameObject host = new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID);
            UnityEngine.Object.DontDestroyOnLoad(host);
            return (BaseUnityPlugin)host.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        void Log(string level, object data) { System.Console.WriteLine("[" + level + ":" + source + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration {
    public class ConfigDescription {
        public string Description { get; private set; }
        public ConfigDescription(string description) { Description = description; }
    }

    public abstract class ConfigEntryBase {
        internal string Description;
        internal abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        public T Value {
            get { return value; }
            // No SettingChanged event is raised here, unlike BepInEx; setting the value only
            // stores it and saves.
            set { this.value = value; if (file.SaveOnConfigSet) file.Save(); }
        }
        internal override string Text { get { string text = Convert.ToString(value, CultureInfo.InvariantCulture); return value is bool ? text.ToLowerInvariant() : text; } }
    }

    /// <summary>A plain INI file: [Section], "## description" and "Key = value" lines. Values read
    /// for entries not bound yet are kept and written back.</summary>
    public class ConfigFile {
        readonly string path;
        readonly Dictionary<string, string> orphans = new Dictionary<string, string>();
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path) {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim())) {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains("=")) {
                    string[] parts = line.Split(new[] { '=' }, 2);
                    orphans[section + "\n" + parts[0].Trim()] = parts[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            string name = section + "\n" + key;
            ConfigEntryBase bound;
            if (entries.TryGetValue(name, out bound)) return (ConfigEntry<T>)bound;
            string text;
            T value = orphans.TryGetValue(name, out text) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text) : defaultValue;
            orphans.Remove(name);
            ConfigEntry<T> entry = new ConfigEntry<T>(this, value) { Description = configDescription == null ? null : configDescription.Description };
            entries.Add(name, entry);
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Only "## description" and "Key = value" lines are written here, sorted by section and
        /// key; BepInEx also writes a file header and each entry's setting type and default value.
        /// </summary>
        public void Save() {
            var lines = entries.Select(e => new { e.Key, e.Value.Description, e.Value.Text })
                .Concat(orphans.Select(o => new { o.Key, Description = (string)null, Text = o.Value }))
                .OrderBy(e => e.Key, StringComparer.Ordinal);
            List<string> text = new List<string>();
            string section = null;
            foreach (var entry in lines) {
                string[] name = entry.Key.Split('\n');
                if (name[0] != section) { section = name[0]; text.Add("[" + section + "]"); text.Add(""); }
                if (entry.Description != null) text.Add("## " + entry.Description);
                text.Add(name[1] + " = " + entry.Text);
                text.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, text);
        }
    }
}

namespace HarmonyLib {
    public static class HarmonySelfExtensions {
        /// <summary>Undoes the patches of this Harmony id only.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
