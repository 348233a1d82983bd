// Stands in for the BepInEx plug-in loader: it loads the plug-in classes of an assembly. Each
// one's entry goes into PluginInfos first, then it is added as a component on a GameObject named
// after its GUID, which runs its Awake.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static readonly MethodInfo AddComponentOf = typeof(GameObject).GetMethods()
            .First(m => m.Name == "AddComponent" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);

        // Loads the assembly's plug-ins and returns those it loaded; one whose GUID is loaded
        // already is skipped.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                if (PluginInfos.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning("Skipping [" + metadata.Name + " " + metadata.Version + "]: " + metadata.GUID + " is loaded already");
                    continue;
                }
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                PluginInfo info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
                PluginInfos[metadata.GUID] = info;
                try
                {
                    GameObject holder = new GameObject(metadata.GUID);
                    info.Instance = (BaseUnityPlugin)AddComponentOf.MakeGenericMethod(type).Invoke(holder, null);
                    loaded.Add(info.Instance);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(metadata.GUID);
                    Exception why = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Log.LogError("Error loading [" + metadata.Name + " " + metadata.Version + "]: " + why);
                }
            }
            return loaded;
        }
    }
}
