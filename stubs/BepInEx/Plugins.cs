// Stand-in for the mod loader (BepInEx 5 API): plugin attributes, BaseUnityPlugin with its
// logger and config file, Paths, and loading a plugin as the loader does. Not the loader's code.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) => this.DependencyGUID = DependencyGUID;
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The game's folder: the host's working folder unless the host sets another.</summary>
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>As the loader does: read [BepInPlugin], make the plugin's GameObject, add the plugin (its Awake runs).</summary>
        public static T Load<T>() where T : BaseUnityPlugin => (T)Load(typeof(T));

        public static BaseUnityPlugin Load(Type type)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            var plugin = (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type);
            PluginInfos[metadata.GUID] = plugin.Info;
            return plugin;
        }

        /// <summary>Destroys the plugin's GameObject (its OnDestroy runs) and forgets it.</summary>
        public static void Unload(BaseUnityPlugin plugin)
        {
            PluginInfos.Remove(plugin.Info.Metadata.GUID);
            UnityEngine.Object.Destroy(plugin.gameObject);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony has UnpatchSelf; Lib.Harmony does the same with UnpatchAll(id).</summary>
    public static class LoaderHarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
