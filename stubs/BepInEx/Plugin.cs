// The mod loader's stand-in (BepInEx): the plug-in base class, its attributes, paths and the loaded-plug-in table.
using System;
using System.Collections.Generic;
using System.IO;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class MetadataHelper
    {
        // The [BepInPlugin] of a plug-in object or type.
        public static BepInPlugin GetMetadata(object plugin) => plugin == null ? null
            : (BepInPlugin)Attribute.GetCustomAttribute(plugin as Type ?? plugin.GetType(), typeof(BepInPlugin));
    }

    public static class Paths
    {
        private static string s_root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string BepInExRootPath => s_root;
        public static string ConfigPath => Path.Combine(s_root, "config");
        public static string PluginPath => Path.Combine(s_root, "plugins");
        public static string CachePath => Path.Combine(s_root, "cache");
        // The host points the loader at its game folder before it loads anything.
        internal static void SetRoot(string root) => s_root = root;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The loader hands each plug-in its info before the plug-in's Awake runs (see Chainloader).
        internal static PluginInfo s_pending;
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = s_pending ?? new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true, meta);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The loader's part, done by the host: the plug-in is created on its own GameObject (so that its
        // Awake runs with Info, Config and Logger ready) and entered in PluginInfos.
        internal static BaseUnityPlugin Load(Type type, GameObject holder)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            BaseUnityPlugin.s_pending = info;
            try { return (BaseUnityPlugin)holder.AddComponent(type); }
            finally { BaseUnityPlugin.s_pending = null; }
        }
    }
}
