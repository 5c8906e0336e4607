// The mod loader's part of the start: finds the plugins beside the host, checks their hard
// dependencies, creates each on its own GameObject in dependency order (so Awake runs) and fills
// Chainloader.PluginInfos, as the game's mod loader does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class Loader
    {
        // Always loaded: the plugin and its dependencies; optional mods only when named.
        public static readonly string[] Required = { "Drinkable", "CSync", "LethalLib" };
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        // Loads the plugins into a loader set up under runFolder; optional names an assembly or
        // GUID of an optional mod to load too.
        public static void Start(string runFolder, IEnumerable<string> optional)
        {
            Paths.SetRoot(runFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            var wanted = new HashSet<string>(Required.Concat(optional ?? Enumerable.Empty<string>()), StringComparer.OrdinalIgnoreCase);
            var found = new List<(Type type, BepInPlugin meta)>();
            foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }  // a dependency is missing: keep what loaded
                catch { continue; }
                foreach (Type t in types.Where(t => t != null))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    if (wanted.Contains(t.Assembly.GetName().Name) || wanted.Contains(meta.GUID)) found.Add((t, meta));
                }
            }
            foreach (var (type, meta) in Ordered(found))
            {
                string missing = MissingDependency(type, found);
                if (missing != null)
                {
                    Log.LogError(meta.Name + " " + meta.Version + " isn't loaded: it needs " + missing + ".");
                    continue;
                }
                var info = new PluginInfo { Metadata = meta };
                Chainloader.PluginInfos[meta.GUID] = info;
                var go = new GameObject(meta.GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            }
        }

        // The first hard dependency that isn't there at its version, or null.
        private static string MissingDependency(Type type, List<(Type type, BepInPlugin meta)> found)
        {
            foreach (var dep in type.GetCustomAttributes<BepInDependency>())
            {
                if ((dep.Flags & BepInDependency.DependencyFlags.SoftDependency) != 0) continue;
                var have = found.FirstOrDefault(f => f.meta.GUID == dep.DependencyGUID);
                if (have.meta == null || (dep.MinimumVersion != null && have.meta.Version < dep.MinimumVersion))
                    return dep.DependencyGUID + (dep.MinimumVersion != null ? " " + dep.MinimumVersion + " or later" : "");
            }
            return null;
        }

        // Dependencies (hard or soft) before the plugins that name them.
        private static IEnumerable<(Type type, BepInPlugin meta)> Ordered(List<(Type type, BepInPlugin meta)> found)
        {
            var done = new HashSet<string>();
            var result = new List<(Type, BepInPlugin)>();
            void Visit((Type type, BepInPlugin meta) p)
            {
                if (!done.Add(p.meta.GUID)) return;
                foreach (var dep in p.type.GetCustomAttributes<BepInDependency>())
                    foreach (var d in found.Where(f => f.meta.GUID == dep.DependencyGUID)) Visit(d);
                result.Add(p);
            }
            foreach (var p in found.OrderBy(f => f.meta.GUID, StringComparer.Ordinal)) Visit(p);
            return result;
        }
    }
}
