// Stand-in for BepInEx: the plugin base class, its attributes, the log and the loader (written from the mod's calls).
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
    public partial class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public string DependencyGUID;
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public static partial class Paths
    {
        public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;
        private ConfigFile config;
        internal BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>();
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata?.Name ?? GetType().Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Metadata?.GUID ?? GetType().Name) + ".cfg"), Metadata);
    }

    // Host API: loads a plugin the way BepInEx does (checks its dependencies, adds it to the manager object).
    public static partial class Chainloader
    {
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private static GameObject manager;

        public static T Load<T>() where T : BaseUnityPlugin
        {
            BepInPlugin meta = typeof(T).GetCustomAttribute<BepInPlugin>();
            if (meta == null) { log.LogError("Skipping type " + typeof(T).Name + ": no BepInPlugin attribute."); return null; }
            log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            foreach (BepInDependency dep in typeof(T).GetCustomAttributes<BepInDependency>())
            {
                bool present = dep.DependencyGUID == Jotunn.Main.ModGuid || (Plugins.TryGetValue(dep.DependencyGUID, out BaseUnityPlugin p) && p != null);
                if (!present) { log.LogError("Could not load [" + meta.Name + "] because it depends on missing [" + dep.DependencyGUID + "]"); return null; }
            }
            if (manager == null) manager = new GameObject("BepInEx_Manager");
            T plugin = manager.AddComponent<T>();
            Plugins[meta.GUID] = plugin;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        private void Write(string level, object data) => Host.Print("[" + level + ":" + SourceName + "] " + data);
    }
}
