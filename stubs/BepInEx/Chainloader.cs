// Stand-in for BepInEx 5's Chainloader: finds plug-ins in the plugins folder and adds them to one manager GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Host: sets the plugins and config folders (Paths.PluginPath, Paths.ConfigPath).
        public static void Initialize(string pluginsFolder, string configFolder)
        {
            // This stub only records the two folders given. BepInEx 5's Initialize instead takes
            // the game executable path and derives its paths from it.
            Paths.PluginPath = Path.GetFullPath(pluginsFolder);
            Paths.ConfigPath = Path.GetFullPath(configFolder);
        }

        // Host: loads every [BepInPlugin] BaseUnityPlugin found in the *.dll files under Paths.PluginPath,
        // hard dependencies first; plug-ins whose hard dependency is missing are skipped.
        public static void Start()
        {
            var found = new Dictionary<string, (Type type, string location)>();
            foreach (var (type, location) in FindPlugins(Paths.PluginPath))
            {
                string guid = type.GetCustomAttribute<BepInPlugin>().GUID;
                if (PluginInfos.ContainsKey(guid) || found.ContainsKey(guid)) log.LogWarning($"Skipping {type.FullName}: a plugin with GUID {guid} is already loaded");
                else found[guid] = (type, location);
            }
            log.LogInfo($"{found.Count} plugins to load");
            var attempted = new HashSet<string>();
            bool Load(string guid)
            {
                if (PluginInfos.ContainsKey(guid)) return true;
                if (!found.TryGetValue(guid, out var plugin) || !attempted.Add(guid)) return false;
                BepInPlugin meta = plugin.type.GetCustomAttribute<BepInPlugin>();
                // A dependency counts as met once its GUID is loaded, and MinimumVersion is never
                // compared; BepInEx 5 treats a loaded dependency below that version as missing.
                // BepInIncompatibility and BepInProcess are also ignored here, while BepInEx 5
                // skips plug-ins that fail them.
                foreach (BepInDependency dependency in plugin.type.GetCustomAttributes<BepInDependency>())
                    if (!Load(dependency.DependencyGUID) && (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    {
                        log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has a missing dependency: {dependency.DependencyGUID}");
                        return false;
                    }
                try { Register(plugin.type, plugin.location); return true; }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    log.LogError($"Error loading [{meta.Name} {meta.Version}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                    return false;
                }
            }
            foreach (string guid in found.Keys.ToArray()) Load(guid);
            log.LogMessage("Chainloader startup complete");
        }

        // Host: adds a plug-in type (e.g. a stand-in for an optional plug-in) to the manager object and registers it.
        public static BaseUnityPlugin AddPlugin(Type pluginType) => Register(pluginType, pluginType.Assembly.Location);

        // Tests: forgets loaded plug-ins and the manager object (does not destroy them).
        public static void Reset()
        {
            PluginInfos.Clear();
            ManagerObject = null;
        }

        internal static PluginInfo CreateInfo(Type type, string location) => new PluginInfo
        {
            Metadata = type.GetCustomAttribute<BepInPlugin>(),
            Location = location
        };

        private static BaseUnityPlugin Register(Type type, string location)
        {
            if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null)
                throw new ArgumentException(type + " is not a BaseUnityPlugin with a BepInPlugin attribute");
            PluginInfo info = CreateInfo(type, location);
            PluginInfos[info.Metadata.GUID] = info;
            log.LogInfo($"Loading [{info}]");
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            ManagerObject.AddComponent(type);
            return info.Instance;
        }

        private static Assembly LoadKnown(string name)
        {
            try { return Assembly.Load(new AssemblyName(name)); }
            catch (FileNotFoundException) { return null; }
        }

        private static IEnumerable<(Type, string)> FindPlugins(string folder)
        {
            if (!Directory.Exists(folder)) yield break;
            // BepInEx 5 scans plug-in DLLs with Mono.Cecil before loading them, whereas this stub
            // loads each assembly through reflection to find the types.
            foreach (string path in Directory.EnumerateFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    // An assembly already loaded (or known to the host) under the same name is reused, not loaded twice.
                    string name = AssemblyName.GetAssemblyName(path).Name;
                    Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                        ?? LoadKnown(name) ?? Assembly.LoadFrom(path);
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                }
                catch (Exception e) { log.LogWarning($"Skipping {path}: {e.Message}"); continue; }
                foreach (Type type in types)
                    if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                        yield return (type, path);
            }
        }
    }
}
