// Stand-in for BepInEx's plug-in side: BaseUnityPlugin, the plug-in attributes, Paths, the chainloader
// and the two HarmonyX members the plugin calls that Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// This stub's attribute takes no minimum version, so dependency versions are never
        /// checked, unlike BepInEx, which refuses a plugin whose dependency is older than required.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        /// <summary>
        /// The game root here defaults to the process's working directory, while BepInEx itself
        /// derives it from the location of the game executable.
        /// </summary>
        static Paths() { SetGameRoot(Directory.GetCurrentDirectory()); }
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin].");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static void Start()
        {
            PluginInfos.Clear();
            Directory.CreateDirectory(Paths.PluginPath);
            var found = new List<(Type type, BepInPlugin meta, string location)>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    Assembly asm = Assembly.LoadFrom(dll);
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                }
                catch (Exception e) { log.LogWarning("Skipping " + Path.GetFileName(dll) + ": " + e.Message); continue; }
                foreach (Type t in types)
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    // When several plugins share a GUID, this keeps the first one found in ordinal
                    // path order, whereas BepInEx keeps the one with the highest version and skips
                    // the rest.
                    if (meta != null && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && found.All(f => f.meta.GUID != meta.GUID))
                        found.Add((t, meta, dll));
                }
            }

            // Dependencies first (depth-first over the load order); a cycle simply stops the descent.
            var ordered = new List<(Type type, BepInPlugin meta, string location)>();
            var visiting = new HashSet<string>();
            void Visit((Type type, BepInPlugin meta, string location) p)
            {
                if (!visiting.Add(p.meta.GUID)) return;
                foreach (var dep in p.type.GetCustomAttributes<BepInDependency>())
                    foreach (var d in found.Where(f => f.meta.GUID == dep.DependencyGUID)) Visit(d);
                ordered.Add(p);
            }
            foreach (var p in found) Visit(p);

            log.LogInfo(ordered.Count + " plugins to load");
            GameObject manager = null;
            foreach (var p in ordered)
            {
                var info = new PluginInfo { Metadata = p.meta, Location = p.location };
                var missing = p.type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                log.LogInfo("Loading [" + info + "]");
                if (manager == null)
                {
                    manager = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(manager);
                }
                PluginInfos[p.meta.GUID] = info;
                try { info.Instance = (BaseUnityPlugin)manager.AddComponent(p.type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(p.meta.GUID);
                    log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e));
                }
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace HarmonyLib
{
    // HarmonyX members the plugin uses; Lib.Harmony has only their building blocks.
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
