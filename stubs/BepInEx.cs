// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): plug-in
// attributes, paths under a game folder the host sets, config files read from and written to disk,
// a console log source and a Chainloader that loads a plug-in class onto a GameObject and runs its
// frames. It is not BepInEx; it lets the plug-in start outside the game.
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string guid) { IncompatibilityGUID = guid; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string processName) { ProcessName = processName; }
    }

    public static class Paths
    {
        /// <summary>The game folder; the host sets it before the plug-in loads.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string CachePath => Path.Combine(GameRootPath, "BepInEx", "cache");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Writes straight to the console. BepInEx instead hands each message to its registered log
        /// listeners, such as its log file.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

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
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; Description = description;
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts the trimmed text with Convert.ChangeType. BepInEx converts through its own TOML
        /// type converter, which also reads enums and escaped strings.
        /// </summary>
        public void SetSerializedValue(string value) =>
            BoxedValue = Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, description)
        {
            value = Clamp(defaultValue);
        }

        private T Clamp(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        /// <summary>Clamped to the acceptable values; writes the file when the file saves on set.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = Clamp(value);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    /// <summary>A settings file of "[Section]" headers and "Key = Value" lines.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> stored = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        stored[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Returns the stored value where the file has one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            entries[def] = entry;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (stored.TryGetValue(def, out string text))
            {
                try { entry.SetSerializedValue(text); } catch (FormatException) { }
            }
            // Binding never writes the file here, even for a new key. BepInEx saves after each
            // bind while SaveOnConfigSet is on, so its file gains a new key at once.
            SaveOnConfigSet = save;
            return entry;
        }

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            // Only bound entries are written, each under one description line, so keys read from
            // the file but never bound are dropped. BepInEx keeps such orphaned entries and also
            // writes comment lines for type, default value and range.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.Values.GroupBy(e => e.Definition.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                {
                    lines.Add("## " + e.Description?.Description);
                    lines.Add(e.Definition.Key + " = " + e.GetSerializedValue());
                }
                lines.Add(string.Empty);
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-in classes the way BepInEx does (a manager GameObject, AddComponent, so Awake
    /// runs) and runs their frames: Update, then one OnGUI pass.</summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            // Every concrete plug-in class with the attribute is added, in type order, and
            // BepInProcess and BepInIncompatibility are never read. BepInEx skips plug-ins meant
            // for another process or whose incompatible plug-in is loaded, and it orders plug-ins
            // by their dependencies.
            foreach (Type t in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(t));
            Plugins.AddRange(loaded);
            return loaded;
        }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (BaseUnityPlugin p in Plugins.ToList()) if (p != null) p.Send("Update");
            Event.current = new Event { type = EventType.Repaint };
            GUILayout.BeginPass();
            foreach (BaseUnityPlugin p in Plugins.ToList()) if (p != null) p.Send("OnGUI");
            GUILayout.EndPass();
        }

        /// <summary>Ends the run: the manager object is destroyed, so each plug-in's OnDestroy runs.</summary>
        public static void Quit()
        {
            if (ManagerObject != null) UnityEngine.Object.Destroy(ManagerObject);
            Plugins.Clear();
        }
    }
}
