// Stand-in for BepInEx (the mod loader): plugin base class, plugin attributes and plugin info.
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
    // Names a plugin to the loader: its GUID, display name and version.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            try { this.Version = new Version(Version); } catch { this.Version = null; }
        }
    }

    // Another plugin this one needs (hard) or only loads after when present (soft).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = new Version(MinimumDependencyVersion);
        }
    }

    // What the loader knows about a loaded plugin. Setters are public so the host (the loader's part) can fill it.
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    // Base class of every plugin: gives it a log source and its own config file.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName +
                    " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            // The file is not written until something is bound or saved, as in BepInEx.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) && info.Instance == null)
                info.Instance = this;
        }
    }

    // The loader's folders.
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        // Stand-in only: puts the loader's folders under a run folder and creates them.
        public static void SetRoot(string runFolder)
        {
            GameRootPath = Path.GetFullPath(runFolder);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public static class Utility
    {
        public static System.Text.Encoding UTF8NoBom { get; } = new System.Text.UTF8Encoding(false);
    }
}

namespace BepInEx.Bootstrap
{
    // The loader's list of loaded plugins, by GUID. The host fills it as it loads plugins.
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
