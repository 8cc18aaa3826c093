// Stand-in for BepInEx (assembly BepInEx): the plugin base class, its config file and logger, and the
// chainloader that the stand-in game runs at start. Only the members that are called; not the real loader.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// Loads every plugin DLL under BepInEx/plugins of the game folder and creates each
        /// [BepInPlugin] class on a GameObject that survives scene loads.
        public static void Start(string gameRoot)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            ManualLogSource.Open(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            var log = new ManualLogSource("BepInEx");
            var unity = new ManualLogSource("Unity Log");
            Application.logMessageReceived += (message, trace, type) =>
            {
                if (type == LogType.Log) unity.LogInfo(message);
                else if (type == LogType.Warning) unity.LogWarning(message);
                else unity.LogError(message);
            };
            // Plugins are found in ordinal path order and started at once, each on its own
            // GameObject named by its GUID. BepInEx instead sorts plugins by their declared
            // dependencies and adds them all to one shared manager object.
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) { log.LogError("could not load " + dll + ": " + e.Message); continue; }
                foreach (var t in types.Where(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var info = t.GetCustomAttribute<BepInPlugin>();
                    log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                    var go = new GameObject(info.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.AddComponent(t);
                }
            }
            log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static StreamWriter _file;
        static readonly object Gate = new object();
        readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        internal static void Open(string path) { _file = new StreamWriter(path, false) { AutoFlush = true }; }

        void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + _source.PadLeft(10) + "] " + data;
            lock (Gate)
            {
                Console.WriteLine(line);
                _file?.WriteLine(line);
            }
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description, DefaultText;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }
        /// <summary>
        /// Setting Value saves the file but raises no SettingChanged event and applies no
        /// acceptable-value range, both of which BepInEx's ConfigEntry does.
        /// </summary>
        public T Value { get => _value; set { _value = value; _file.Save(); } }
        internal override string Text => ConfigFile.Write(_value);
    }

    /// The plugin's settings file: every bound entry with its section and description; values
    /// found in the file are read back on Bind, and setting a Value saves the file at once.
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        readonly BepInPlugin _owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here and writes it twice,
        /// while BepInEx returns the entry already bound. A stored value that won't convert
        /// silently falls back to the default, where BepInEx logs a warning.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue(section + "." + key, out var text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description, DefaultText = Write(defaultValue) };
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Save()
        {
            var lines = new List<string> { "## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version, "## Plugin GUID: " + _owner.GUID };
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("");
                lines.Add("[" + group.Key + "]");
                foreach (var e in group)
                {
                    lines.Add("");
                    lines.Add("## " + e.Description);
                    lines.Add("# Default value: " + e.DefaultText);
                    lines.Add(e.Key + " = " + e.Text);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
