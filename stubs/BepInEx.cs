// Stand-in for the BepInEx loader (not to be had here): only what ElbeVel calls.
// The host creates a plug-in with GameObject.AddComponent, as BepInEx's chainloader does.
using System;
using System.Collections.Generic;
using System.IO;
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
        /// <summary>the game's folder; BepInEx/config lies below it</summary>
        public static string GameRootPath = AppContext.BaseDirectory;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            // A class without the BepInPlugin attribute fails here on a null reference; BepInEx
            // checks for the attribute and throws an InvalidOperationException instead.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        void Log(string level, object data) { Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>a BepInEx .cfg file: [Section] headers, "## description" comments and "Key = value" lines</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigFile(string path) { this.path = path; }

        /// <summary>the value the file holds for the key, else the default, which is then written to the file</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = section + "." + key;
            if (entries.TryGetValue(id, out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T> { Value = defaultValue };
            bool found = false;
            string current = null;
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var text = line.Trim();
                int eq = text.IndexOf('=');
                if (text.StartsWith("[")) current = text.Trim('[', ']');
                else if (current == section && eq > 0 && !text.StartsWith("#") && text.Substring(0, eq).Trim() == key)
                {
                    entry.Value = (T)Convert.ChangeType(text.Substring(eq + 1).Trim(), typeof(T));
                    found = true;
                }
            }
            if (!found)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each key missing from the file appends its own [section] block, so one section
                // can appear more than once; BepInEx writes the whole file with each section only
                // once.
                File.AppendAllText(path, $"[{section}]\n\n## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {defaultValue}\n{key} = {defaultValue}\n\n");
            }
            entries[id] = entry;
            return entry;
        }
    }
}
