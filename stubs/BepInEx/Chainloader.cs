// Stand-in for BepInEx's plug-in loader (BepInEx.Bootstrap.Chainloader).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in only (not a BepInEx API): loads one plug-in as the chain loader does. The
        /// entry is listed before the component is added, so the plug-in's Awake sees it.
        /// </summary>
        public static BaseUnityPlugin LoadPluginStandIn(Type pluginType, string location)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = metadata, Location = location };
            PluginInfos[metadata.GUID] = info;
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            info.Instance = (BaseUnityPlugin)manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}
