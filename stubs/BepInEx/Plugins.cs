// Stand-in for the mod loader (BepInEx): plug-in attributes, BaseUnityPlugin, PluginInfo, Paths, the Chainloader
// that loads plug-in DLLs from the plugins folder, and the one HarmonyX extension the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute {
        /// <summary>
        /// The process name is dropped. BepInEx keeps it as ProcessName, and its Chainloader uses
        /// it to load only plug-ins meant for the running game process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public class PluginInfo {
        internal PluginInfo(BepInPlugin metadata, string location, Type type) {
            Metadata = metadata;
            Location = location;
            PluginType = type;
        }

        public BepInPlugin Metadata { get; }
        public string Location { get; }
        internal Type PluginType { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            PluginInfo info = Bootstrap.Chainloader.pending;
            if (info == null || info.PluginType != GetType()) {
                BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                    ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
                info = new PluginInfo(metadata, GetType().Assembly.Location, GetType());
            }
            Info = info;
            Logger = new ManualLogSource(info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"), info.Metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths {
        private static string gameRootPath;

        // The setter is stand-in only: the host points the game folder somewhere (default: the working directory).
        public static string GameRootPath {
            get => gameRootPath ?? Directory.GetCurrentDirectory();
            set => gameRootPath = value;
        }

        public static string BepInExRootPath => Folder(GameRootPath, "BepInEx");
        public static string ConfigPath => Folder(BepInExRootPath, "config");
        public static string PluginPath => Folder(BepInExRootPath, "plugins");

        /// <summary>
        /// Every read of these paths creates the folder if it is missing. BepInEx's Paths
        /// properties only return the path.
        /// </summary>
        private static string Folder(string parent, string name) {
            string path = Path.Combine(parent, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        // The PluginInfo of the plug-in being added right now, taken by BaseUnityPlugin's constructor.
        [ThreadStatic] internal static PluginInfo pending;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in entry: loads every DLL in Paths.PluginPath and creates a GameObject and component per plug-in.
        public static void Start() {
            PluginInfos.Clear();
            ManualLogSource log = new ManualLogSource("BepInEx");
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)) {
                Type[] types;
                try {
                    types = LoadTypes(path);
                } catch (Exception exception) {
                    log.LogError("Could not load " + path + ": " + exception.Message);
                    continue;
                }
                foreach (Type type in types) {
                    try {
                        BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                        if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) {
                            continue;
                        }
                        if (PluginInfos.ContainsKey(metadata.GUID)) {
                            log.LogWarning("Skipping " + type.FullName + ": GUID " + metadata.GUID + " is already loaded.");
                            continue;
                        }
                        PluginInfo info = new PluginInfo(metadata, path, type);
                        pending = info;
                        // Each plug-in gets its own GameObject named after it. BepInEx's
                        // Chainloader adds every plug-in component to one shared manager
                        // GameObject.
                        new GameObject(metadata.Name).AddComponent(type);
                        PluginInfos[metadata.GUID] = info;
                    } catch (Exception exception) {
                        log.LogError("Could not load plug-in " + type.FullName + ": " + (exception.InnerException ?? exception));
                    } finally {
                        pending = null;
                    }
                }
            }
        }

        private static Type[] LoadTypes(string path) {
            string name = AssemblyName.GetAssemblyName(path).Name;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(path);
            try {
                return assembly.GetTypes();
            } catch (ReflectionTypeLoadException exception) {
                return exception.Types.Where(t => t != null).ToArray();
            }
        }
    }
}

namespace HarmonyLib {
    public static class HarmonyStandIn {
        // HarmonyX has Harmony.UnpatchSelf(); Lib.Harmony only UnpatchAll(id).
        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
    }
}
