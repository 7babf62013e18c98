// Stand-in for BepInEx's plug-in base class, its attributes, PluginInfo and Paths (BepInEx 5).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static partial class Paths
    {
        /// <summary>Folder of the .cfg files; the host sets it before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // A class without BepInPlugin fails here with a NullReferenceException; BepInEx throws
            // an InvalidOperationException instead.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            }
            info.Instance = this;
            Info = info;
            // This log source is registered nowhere, unlike the one BepInEx's
            // Logger.CreateLogSource returns.
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
