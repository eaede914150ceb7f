// Stand-in for BepInEx's Chainloader: finds the [BepInPlugin] classes of the assemblies it is handed, fills
// PluginInfos, and adds each plug-in to a new GameObject (which runs its Awake), dependencies first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        public static void Start(params Assembly[] assemblies)
        {
            var found = new Dictionary<string, Type>();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || PluginInfos.ContainsKey(metadata.GUID))
                    continue;
                found[metadata.GUID] = type;
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            }
            foreach (var guid in found.Keys.ToList())
                Load(guid, found);
        }

        private static void Load(string guid, Dictionary<string, Type> found)
        {
            if (!found.Remove(guid, out var type))
                return;
            // A dependency that was not found is passed over and the plug-in loads anyway, unlike
            // BepInEx, which skips a plug-in whose hard dependency is missing.
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                Load(dependency.DependencyGUID, found);
            var info = PluginInfos[guid];
            info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(type);
            info.Instance.Info = info;
        }
    }
}
