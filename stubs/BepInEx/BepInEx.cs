// Stand-in for the BepInEx mod loader: BepInPlugin, BaseUnityPlugin (Logger, Config), Paths.ConfigPath,
// ConfigFile / ConfigEntry (values from BepInEx/config/<GUID>.cfg, the file written so a user can edit
// it, SettingChanged raised at once on the setter's thread), ManualLogSource (to the console) and a
// chainloader that creates each [BepInPlugin] class of the plug-in assemblies on its own GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is a string in this stub; in BepInEx the attribute parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>The stand-in's: the game folder, set by the host before the plug-ins load.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The stand-in's: each loaded plug-in by its GUID.</summary>
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();

        /// <summary>The stand-in's start: each [BepInPlugin] class of the given assemblies on its own GameObject.</summary>
        public static void Start(params Assembly[] plugins)
        {
            // BepInEx's own Start takes no arguments, finds plugins in its plugins folder and
            // orders them by their dependencies; this stub creates every plugin class of the
            // passed assemblies in the order found.
            Directory.CreateDirectory(Paths.ConfigPath);
            foreach (Assembly asm in plugins)
                foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    var go = new GameObject(t.FullName);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    Plugins[t.GetCustomAttribute<BepInPlugin>().GUID] = (BaseUnityPlugin)go.AddComponent(t);
                }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string m_name;
        public ManualLogSource(string sourceName) { m_name = sourceName; }
        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        void Write(string level, object data) { lock (Console.Out) Console.WriteLine("[" + level + ":" + m_name + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string m_path;
        readonly Dictionary<string, string> m_stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            m_path = configPath;
            if (!File.Exists(m_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    m_stored[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_stored.TryGetValue(section + "." + key, out string text))
            {
                try { entry.SetQuietly(ConfigEntry<T>.Parse(text)); }
                catch (FormatException) { }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public ConfigEntryBase this[string section, string key] { get { return m_entries.First(e => e.Section == section && e.Key == key); } }

        internal void Save()
        {
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> g in m_entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + g.Key + "]");
                foreach (ConfigEntryBase e in g)
                {
                    lines.Add("## " + e.Description);
                    lines.Add("# Default value: " + Text(e.DefaultValue));
                    lines.Add(e.Key + " = " + Text(e.BoxedValue));
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            lock (m_entries) File.WriteAllLines(m_path, lines);
        }

        static string Text(object v) { return v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture); }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        public object DefaultValue { get; protected set; }
        internal abstract object BoxedValue { get; }
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile m_file;
        T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            m_file = file; Section = section; Key = key; Description = description;
            DefaultValue = defaultValue;
            m_value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return m_value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                m_file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void SetQuietly(T value) { m_value = value; }
        public override void SetSerializedValue(string value) { Value = Parse(value); }
        internal static T Parse(string text) { return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
        internal override object BoxedValue { get { return m_value; } }
    }
}
