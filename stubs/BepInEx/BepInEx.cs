// Stand-in for BepInEx: the plugin base class, its attributes and the log (written from the mod's calls).
using System;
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
        /// <summary>
        /// An attribute-less plugin type falls back to its type name in this stub, unlike BepInEx,
        /// whose plugin constructor throws when the BepInPlugin attribute is missing.
        /// </summary>
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata?.Name ?? GetType().Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Metadata?.GUID ?? GetType().Name) + ".cfg"), Metadata);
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
