// Stand-in for BepInEx 5's plug-in base class, plug-in attributes, PluginInfo and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    // Folders the host may set before loading plug-ins.
    public static class Paths
    {
        /// <summary>
        /// BepInEx derives this from the game folder and gives it a private setter, whereas here it
        /// is based on the program's base directory and can be set; ConfigPath and PluginPath below
        /// are fixed from it once.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; set; } = Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            // A PluginInfo prepared by the Chainloader is claimed; a plug-in made by other means gets its own.
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) || (object)info.Instance != null)
                info = Chainloader.CreateInfo(GetType(), GetType().Assembly.Location);
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
