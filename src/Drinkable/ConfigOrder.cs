/*
 * Takes over BepInEx's ConfigFile.Save for this plugin's own config file only, writing it with the
 * listed sections first. It reads ConfigFile's non-public entries, orphaned entries, owner
 * metadata and IO lock through Traverse, then writes the header, each section and each entry's
 * description and value. Ours must be assigned before saves are reordered; until then, and for
 * every other file, the normal Save runs. Any exception logs a warning and falls back to the
 * normal Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Drinkable
{
    // The settings file's order.
    //
    // Our own config file is written by hand: the sections in THIS list come first, in its order,
    // and any other section after them.

    [HarmonyPatch(typeof(ConfigFile), "Save")]
    internal static class ConfigOrder
    {
        /// <summary>
        /// Compared by reference against the file being saved.
        /// </summary>
        internal static ConfigFile Ours;
        internal static readonly string[] Order = { "General", "Drinkable", "Store price", "Machine", "Sodas Buff 1", "Sodas Buff 2", "Sodas Buff 3", "Sodas Buff 4", "Display" };

        [HarmonyPrefix]
        static bool Prefix(ConfigFile __instance)
        {
            // Returning true lets BepInEx's own Save run.
            if (Ours == null || __instance != Ours) return true;
            // Returning false skips the original Save, because this one has already written the
            // file.
            try { Write(__instance); return false; }
            catch (Exception e) { Plugin.Log.LogWarning($"Writing the settings in order: {e.Message}"); return true; }
        }

        static int Rank(string section)
        {
            int i = Array.IndexOf(Order, section);
            // An unlisted section ranks as Order.Length, so it sorts after every listed one; ties
            // among unlisted sections are broken by name.
            return i < 0 ? Order.Length : i;
        }

        static void Write(ConfigFile cfg)
        {
            var t = Traverse.Create(cfg);
            var io = t.Field("_ioLock").GetValue() ?? new object();
            var owner = t.Field("_ownerMetadata").GetValue<BepInEx.BepInPlugin>();
            var entries = t.Property("Entries").GetValue<Dictionary<ConfigDefinition, ConfigEntryBase>>();
            var orphans = t.Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            // Throwing here sends Prefix to its fallback, so the normal Save still writes the
            // file.
            if (entries == null) throw new InvalidOperationException("no entries");
            lock (io)
            {
                string dir = Path.GetDirectoryName(cfg.ConfigFilePath);
                if (dir != null) Directory.CreateDirectory(dir);
                // Orphaned values come from the file but are bound to no entry, so they keep their
                // stored string and carry a null entry, which means no description is written.
                var all = entries.Select(x => (x.Key, x.Value, x.Value.GetSerializedValue()))
                                 .Concat((orphans ?? new Dictionary<ConfigDefinition, string>())
                                         .Select(x => (x.Key, (ConfigEntryBase)null, x.Value)));
                // Overwrites the whole file, with UTF-8 and no byte order mark.
                using (var w = new StreamWriter(cfg.ConfigFilePath, false, BepInEx.Utility.UTF8NoBom))
                {
                    if (owner != null)
                    {
                        w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                        w.WriteLine($"## Plugin GUID: {owner.GUID}");
                        w.WriteLine();
                    }
                    // Sections in the list come first, in the list's order; the rest follow, sorted ordinally by name.
                    var sections = all.GroupBy(x => x.Key.Section)
                                      .OrderBy(g => Rank(g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal);
                    foreach (var s in sections)
                    {
                        w.WriteLine($"[{s.Key}]");
                        foreach (var (def, e, value) in s)
                        {
                            w.WriteLine();
                            e?.WriteDescription(w);
                            w.WriteLine($"{def.Key} = {value}");
                        }
                        w.WriteLine();
                    }
                }
            }
        }
    }
}
