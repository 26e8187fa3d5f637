// Stand-in for BepInEx (the plug-in loader the game is modded with), which no registry serves:
// the plug-in attribute and base class, config files, log sources and a chainloader.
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

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.PluginInfos[GetType().GetCustomAttribute<BepInPlugin>().GUID];
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", Info.Metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>Loads the [BepInPlugin] classes of the folder's assemblies, each onto a GameObject of its own.</summary>
        public static void LoadPlugins(string pluginFolder)
        {
            PluginInfos.Clear();
            // No sorting by declared dependencies happens here, unlike BepInEx, which orders
            // plug-ins by their dependencies before loading them and puts them all on one manager
            // GameObject.
            foreach (string dll in Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories))
            {
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes())
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var info = new PluginInfo { Metadata = meta, Location = dll };
                    PluginInfos[meta.GUID] = info;
                    info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        /// <summary>
        /// Writes straight to standard output, unlike BepInEx, where a log source hands each
        /// message to the registered log listeners.
        /// </summary>
        void Log(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{sourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, unlike BepInEx, where setting an entry's value saves
        /// the config file and raises a change event.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>`[Section]` and `Key = value` lines; values are read back from the file, missing ones written with their default.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<(string section, string key, string value, string description)> entries = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "", description = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.StartsWith("## ")) description = line.Substring(3);
                else if (line.Contains("=") && !line.StartsWith("#"))
                {
                    int eq = line.IndexOf('=');
                    entries.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim(), description));
                    description = null;
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int index = entries.FindIndex(e => e.section == section && e.key == key);
            if (index >= 0)
            {
                try
                {
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(entries[index].value, typeof(T), CultureInfo.InvariantCulture) };
                }
                catch (FormatException)
                {
                    entries.RemoveAt(index);
                }
            }
            entries.Add((section, key, defaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture), description));
            Save();
            return new ConfigEntry<T> { Value = defaultValue };
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            foreach (var group in entries.GroupBy(e => e.section))
            {
                writer.WriteLine($"[{group.Key}]");
                writer.WriteLine();
                foreach (var e in group)
                {
                    if (e.description != null) writer.WriteLine("## " + e.description);
                    writer.WriteLine($"{e.key} = {e.value}");
                    writer.WriteLine();
                }
            }
        }
    }
}
