// Stand-in for the BepInEx plug-in loader: the plug-in attributes and base class, a loader that
// registers a plug-in and adds it to the scene, config files read from <GUID>.cfg, and log sources
// that print to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    /// <summary>
    /// Declares a plug-in this one needs; the stand-in loader loads plug-ins in the order given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// The GUID and flags are dropped in this stub, whereas BepInEx refuses to load a plug-in
        /// whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject s_manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Registers the plug-in's info, then adds the plug-in to the loader's object, which runs
        /// its Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            s_manager ??= new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)s_manager.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();
        private readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();

        /// <summary>
        /// Reads the saved values of a file made of [Section] headers and Key = Value lines.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2).Trim();
                }
                else if (equals > 0 && !text.StartsWith("#"))
                {
                    m_saved[section + "/" + text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding a section and key again returns the entry bound first.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string id = section + "/" + key;
            if (!m_entries.TryGetValue(id, out object entry))
            {
                entry = new ConfigEntry<T>
                {
                    Value = m_saved.TryGetValue(id, out string saved)
                        ? (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture)
                        : defaultValue
                };
                // Nothing is written back to the file here, unlike BepInEx, whose Bind saves the
                // config file with the new entry and its default.
                m_entries[id] = entry;
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here raises no SettingChanged event and saves nothing, unlike the
        /// ConfigEntry of BepInEx.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName)
        {
            m_source = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info:{m_source}] {data}");
        }

        public void LogWarning(object data)
        {
            Console.WriteLine($"[Warning:{m_source}] {data}");
        }
    }
}
