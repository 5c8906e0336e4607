/*
 * Carries settings and save data over from the old mod name and moves renamed settings to their
 * new names and sections. ReadOldConfig parses the old settings file into a flat "bare
 * section|key" map before the new file exists, and ApplyOldConfig later pushes those values
 * through MoveValue into the bound entries and renames the old file, so the read must come before
 * the new config is first written and the apply after its entries are bound. RenameKeys uses the
 * same MoveValue rules on BepInEx's orphaned entries, ApplyNewDefaults rewrites values still at an
 * old default once per build recorded in a stamp file, and Save moves ES3 keys from the old prefix
 * to the new one per save file. NewDrinks registers Harmony patches one at a time and runs the
 * per-frame ticks of the newer drinks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Drinkable
{
    // Carries settings and save data over from the mod's earlier DrinkableSoda name, and moves
    // renamed settings to their new names and sections.
    static class Migration
    {
        // from the period when the mod was still DrinkableSoda
        const string OldGuid = "Verrow.DrinkableSoda";

        // keys renamed within their old section
        static readonly Dictionary<string, string> RenamedKeys = new Dictionary<string, string> {
            { "Sodas|Grounded time", "Adapted time" },
            { "Kosher Soda|Damage reduction %", "Equivalence damage reduction %" },
            { "Kosher Soda|New debuff time %", "Equivalence debuff time %" },
        };

        /// <summary>
        /// Keys are "bare section|key" with RenamedKeys already applied, and values are the raw
        /// text after '='. Null means there is nothing to carry over, and ApplyOldConfig sets it
        /// back to null so the move happens at most once.
        /// </summary>
        static Dictionary<string, string> oldValues;
        /// <summary>
        /// Set by ReadOldConfig and used by ApplyOldConfig to rename the old file after its values
        /// are moved.
        /// </summary>
        static string oldPath;

        internal static void ReadOldConfig(ConfigFile cfg)
        {
            try
            {
                oldPath = System.IO.Path.Combine(Paths.ConfigPath, OldGuid + ".cfg");
                // Only reads when the new settings file does not exist yet and the old one does,
                // so a config already under the new name is never overwritten by old values.
                if (System.IO.File.Exists(cfg.ConfigFilePath) || !System.IO.File.Exists(oldPath)) return;

                oldValues = new Dictionary<string, string>();
                var section = "";
                foreach (var raw in System.IO.File.ReadAllLines(oldPath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // Sections are stored bare, so "[01. Sodas]" and "[Sodas]" both give "Sodas".
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = Bare(line.Substring(1, line.Length - 2)); continue; }
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines whose key would be empty.
                    if (eq <= 0) continue;

                    var key = line.Substring(0, eq).Trim();
                    string renamed;
                    // For example "Grounded time" in section "Sodas" is stored as "Sodas|Adapted
                    // time", and MoveValue later looks for that key in the sections "Sodas" moved
                    // to.
                    if (RenamedKeys.TryGetValue(section + "|" + key, out renamed)) key = renamed;
                    // If a key appears twice, the later line wins.
                    oldValues[section + "|" + key] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Reading the old DrinkableSoda settings: " + e.Message); oldValues = null; }
        }

        internal static void ApplyOldConfig(ConfigFile cfg)
        {
            if (oldValues == null) return;
            try
            {
                int moved = 0;
                // The key is split at its first '|'; keys read before any section header start
                // with '|', so IndexOf gives 0 and they are skipped.
                foreach (var kv in oldValues)
                    if (kv.Key.IndexOf('|') > 0 &&
                        MoveValue(cfg, kv.Key.Substring(0, kv.Key.IndexOf('|')), kv.Key.Substring(kv.Key.IndexOf('|') + 1), kv.Value, out _)) moved++;
                // Saved before the rename; if Save throws, the catch is reached and the old file
                // keeps its name.
                cfg.Save();

                // Kept rather than deleted: the backup always has every old setting even if one was retired.
                System.IO.File.Move(oldPath, oldPath + ".migrated");
                Plugin.Log.LogInfo(string.Format("Moved {0} settings over from the old DrinkableSoda settings file (kept as {1}.cfg.migrated).", moved, OldGuid));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Moving the old DrinkableSoda settings: " + e.Message); }
            // Cleared even after a failure, so the move is not tried again this session.
            oldValues = null;
        }

        // Renamed settings: an empty name means the setting was retired; a name with a section
        // moves it into that section.
        static readonly Dictionary<string, string> RenamedHere = new Dictionary<string, string> {
            { "Display|Consumables in the normal item list", "Drinks in the normal item list" },
            { "Display|Bandages and Medical Kit in Consumables", "" },
            { "Display|Tint EladsHUD+ stamina bar", "Tint stamina bar" },
            { "Hunch Soda, Buddy Spritz, Focus Fizz|Locked In scan time", "" },
            { "Soda Machine|Price", "Machine|Soda Machine price" },
            { "Drink Machine|Price", "Machine|Drink Machine price" },
            { "Debug|Log slow type searches", "" },
            { "Soda Machine|Climate Soda machine base price", "Machine|Climate Soda machine price" },
            { "Soda Machine|Cheesy Soda machine base price", "Machine|Cheesy Soda machine price" },
            { "Soda Machine|Kosher Soda machine base price", "Machine|Kosher Soda machine price" },
            { "Soda Machine|Lucky Lemonade machine base price", "Machine|Lucky Lemonade machine price" },
            { "Soda Machine|Hunch Soda machine base price", "Machine|Hunch Soda machine price" },
            { "Soda Machine|Ghost Pepper Pop machine base price", "Machine|Ghost Pepper Pop machine price" },
        };
        /// <summary>
        /// Maps an old bare section to the new bare sections a key from it may now live in;
        /// MoveValue tries each, so "Sodas" keys can land in either Buff 1 or Buff 2. A section
        /// missing here and not named in RenamedHere is not moved.
        /// </summary>
        static readonly Dictionary<string, string[]> MovedSections = new Dictionary<string, string[]> {
            { "General", new[] { "General" } },
            { "Finding drinks", new[] { "General" } },
            { "Drinkable", new[] { "Drinkable" } },
            { "Store prices", new[] { "Store price" } },
            { "Soda Machine", new[] { "Machine" } },
            { "Drink Machine", new[] { "Machine" } },
            { "Red soda and Bolt Cola", new[] { "Sodas Buff 1" } },
            { "Sodas", new[] { "Sodas Buff 1", "Sodas Buff 2" } },
            { "Kosher Soda", new[] { "Sodas Buff 2" } },
            { "Hush Soda, Rocket Fizz, Lucky Lemonade, Belch Cola", new[] { "Sodas Buff 3" } },
            { "Craft Beer", new[] { "Sodas Buff 3" } },
            { "Hunch Soda, Buddy Spritz, Focus Fizz", new[] { "Sodas Buff 4" } },
            { "Party Pop, Ghost Pepper Pop", new[] { "Sodas Buff 4" } },
            { "Display", new[] { "Display" } },
        };

        /// <summary>
        /// Writes one old value into the matching bound entry and returns true on success; dropped
        /// is true only for a retired setting. A name with a section sets both, e.g. "Soda
        /// Machine|Price" goes to key "Soda Machine price" in "Machine"; a bare name such as
        /// "Drinks in the normal item list" keeps the section that "Display" moved to.
        /// </summary>
        static bool MoveValue(ConfigFile cfg, string oldBareSection, string key, string value, out bool dropped)
        {
            dropped = false;
            string[] sections;

            string renamedTo;
            if (RenamedHere.TryGetValue(oldBareSection + "|" + key, out renamedTo))
            {
                if (renamedTo.Length == 0) { dropped = true; return false; }
                int bar = renamedTo.IndexOf('|');
                if (bar >= 0) { sections = new[] { renamedTo.Substring(0, bar) }; key = renamedTo.Substring(bar + 1); }
                else
                {
                    key = renamedTo;
                    // move a rename to wherever the old section moved to
                    sections = MovedSections.TryGetValue(oldBareSection, out var moved) ? moved : new[] { oldBareSection };
                }
            }
            else if (!MovedSections.TryGetValue(oldBareSection, out sections)) return false;

            // Matching compares the key and the bare section, so an ordering prefix on the new
            // section does not matter; the first match wins and SetSerializedValue parses the text
            // into the entry's type.
            foreach (var def in cfg.Keys)
                if (def.Key == key && Array.IndexOf(sections, Bare(def.Section)) >= 0)
                {
                    cfg[def].SetSerializedValue(value);
                    return true;
                }
            return false;
        }

        // Settings that BepInEx keeps as orphaned under an old name are moved to their new name,
        // or dropped when retired.
        internal static void RenameKeys(ConfigFile cfg)
        {
            try
            {
                // OrphanedEntries is not public, so it is reached through Traverse; it holds
                // values read from the file that have no bound entry.
                var orphaned = Traverse.Create(cfg).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
                if (orphaned == null || orphaned.Count == 0) return;

                int moved = 0; bool any = false;
                // Iterates over a copy because entries are removed from the dictionary inside the
                // loop.
                foreach (var def in new List<ConfigDefinition>(orphaned.Keys))
                {
                    bool dropped;
                    // Moved and retired entries are removed so the next save no longer writes the
                    // old name; any other orphan is skipped and stays as it was.
                    if (MoveValue(cfg, Bare(def.Section), def.Key, orphaned[def], out dropped)) moved++;
                    else if (!dropped) continue;
                    orphaned.Remove(def);
                    any = true;
                }

                // Saves only when something was moved or dropped.
                if (any)
                {
                    cfg.Save();
                    Plugin.Log.LogInfo(string.Format("Moved {0} renamed settings over to their new names (old ones removed).", moved));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Moving renamed settings: " + e.Message); }
        }

        // A setting still at its old build's default was never changed, so it moves to the new build's
        // default instead.
        static readonly (string build, string section, string key, double fromDefault, double toDefault)[] NewDefaults = {
            ("1.3.0-balance1", "Store price", "Peach Soda", 50, 70),
            ("1.3.0-balance1", "Store price", "Craft Beer", 40, 80),
            ("1.3.0-balance1", "Store price", "Belch Cola", 50, 60),
            ("1.3.0-balance1", "Store price", "Rocket Fizz", 70, 80),
            ("1.3.0-balance1", "Store price", "Hunch Soda", 120, 100),
            ("1.3.0-balance1", "Store price", "Buddy Spritz", 60, 70),
            ("1.3.0-balance1", "Store price", "Focus Fizz", 70, 60),
            ("1.3.0-balance1", "Store price", "Ghost Pepper Pop", 110, 120),
            ("1.3.0-balance1", "Sodas Buff 1", "Sugar Rush time", 45, 60),
            ("1.3.0-balance1", "Sodas Buff 1", "Sugar Mend HP", 50, 35),
            ("1.3.0-balance1", "Sodas Buff 3", "Silent noise range %", 35, 50),
            ("1.3.0-balance1", "Sodas Buff 3", "Silent volume %", 35, 50),
            ("1.3.0-balance1", "Sodas Buff 3", "Lucky miss chance", 0.15, 0.25),
            ("1.3.0-balance1", "Sodas Buff 4", "Hot Stuff stun", 1.5, 2),
            ("1.3.0-balance2", "Sodas Buff 4", "Party stamina refill %", 50, 15),
            ("1.3.0-balance2", "Sodas Buff 4", "Hot Skin burn back chance", 0.15, 0.5),
            ("1.3.0-balance2", "Sodas Buff 4", "Danger Sense range", 30, 50),
        };

        // Each build whose defaults were applied is written to a stamp file next to the config,
        // so its changes are applied only once.
        internal static void ApplyNewDefaults(ConfigFile cfg)
        {
            try
            {
                var stampPath = System.IO.Path.Combine(Paths.ConfigPath, Plugin.GUID + ".defaults");
                // The stamp file holds one build name per line for builds already applied; a
                // missing file means none.
                var appliedBuilds = new HashSet<string>(System.IO.File.Exists(stampPath) ? System.IO.File.ReadAllLines(stampPath) : new string[0]);
                var done = new HashSet<string>();

                var count = 0;
                foreach (var (build, section, key, from, to) in NewDefaults)
                {
                    // Every listed build is stamped even when no entry matched, so a value the
                    // player later sets back to an old default is not changed again.
                    done.Add(build);
                    if (appliedBuilds.Contains(build)) continue;

                    foreach (var def in cfg.Keys)
                    {
                        if (Bare(def.Section) != section || def.Key != key) continue;
                        var entry = cfg[def];
                        double v;
                        // Parsed with the invariant culture so "1.5" reads the same on every
                        // locale; non-numeric values are skipped. Example: Peach Soda serialized
                        // as "50" is within 0.0001 of 50 and becomes "70", while 55 is kept.
                        if (double.TryParse(entry.GetSerializedValue(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                            && Math.Abs(v - from) < 0.0001)
                        {
                            entry.SetSerializedValue(to.ToString(CultureInfo.InvariantCulture));
                            count++;
                        }
                    }
                }

                appliedBuilds.UnionWith(done);
                // Written even when nothing changed, so each build is checked only once.
                System.IO.File.WriteAllLines(stampPath, appliedBuilds);
                if (count > 0)
                {
                    cfg.Save();
                    Plugin.Log.LogInfo(string.Format("Updated {0} settings that were still at their old default to the new default.", count));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Updating settings to new defaults: " + e.Message); }
        }

        // The bare name of a section, without a "01. " ordering prefix
        static string Bare(string section)
        {
            // "01. General": dot is 2 and "01" parses, so "General" is returned; "Sodas. Extra" is
            // kept whole because "Sodas" is not a number, and a name starting with ". " is kept
            // because dot is 0.
            int dot = section.IndexOf(". ", StringComparison.Ordinal);
            return dot > 0 && int.TryParse(section.Substring(0, dot), out _) ? section.Substring(dot + 2) : section;
        }

        // Save files already moved this session
        static HashSet<string> savesDone = new HashSet<string>();

        internal static void Save(string file)
        {
            // A file is marked done before the try, so a failed move is not retried this session;
            // null or empty names are ignored.
            if (string.IsNullOrEmpty(file) || !savesDone.Add(file)) return;
            try
            {
                // The moves run in order, and an exception in one skips the rest for this file.
                Move<int[]>("UsedItems", file);
                Move<Vector3[]>("UsedPos", file);
                Move<int[]>("UsedCount", file);
                Move<string>("MachineClaims", file);
                Move<string>("MachineStock", file);
                Move<int>("MachinePlaced", file);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Moving old DrinkableSoda save data: " + e.Message); }
        }

        /// <summary>
        /// When both keys exist the new key's data is kept and the old key is still deleted; T must
        /// match the type the old key was saved with.
        /// </summary>
        static void Move<T>(string name, string file)
        {
            var oldKey = OldGuid + "." + name;
            var newKey = Plugin.GUID + "." + name;
            if (!ES3.KeyExists(oldKey, file)) return;
            if (!ES3.KeyExists(newKey, file)) ES3.Save(newKey, ES3.Load<T>(oldKey, file), file);
            ES3.DeleteKey(oldKey, file);
        }
    }

    // Patches for the newer drinks, each on its own so a game method that is missing only turns
    // off its own part and logs it
    static class NewDrinks
    {
        /// <summary>
        /// Each patch is applied on its own through Try. The Lucky prefixes and the Beer Update
        /// postfix use priority 800, above Harmony's default of 400, so they run before
        /// default-priority patches of the same kind; the Beer Update prefix uses 0 and runs after
        /// them.
        /// </summary>
        internal static void Patch(Harmony h)
        {
            var player = typeof(GameNetcodeStuff.PlayerControllerB);
            Try(h, player, "PlayFootstepServer", typeof(Silent), "ScopePrefix", "ScopeFinalizer");
            Try(h, player, "PlayFootstepLocal", typeof(Silent), "ScopePrefix", "ScopeFinalizer");
            Try(h, player, "PlayerHitGroundEffects", typeof(Silent), "LandPrefix", "LandFinalizer");
            Try(h, player, "PlayFootstepSound", typeof(Silent), "VolumePrefix", "VolumeFinalizer");
            Try(h, player, "SetObjectAsNoLongerHeld", typeof(Silent), "DroppedPrefix", null);
            Try(h, typeof(GrabbableObject), "PlayDropSFX", typeof(Silent), "DropSfxPrefix", "DropSfxFinalizer");
            Try(h, typeof(RoundManager), "PlayAudibleNoise", typeof(Silent), "NoisePrefix", null);
            Try(h, player, "Jump_performed", typeof(FizzJump), null, null, "JumpPostfix");
            TryPrefix(h, player, "DamagePlayer", typeof(Lucky), "DamagePrefix", 800);
            TryPrefix(h, player, "KillPlayer", typeof(Lucky), "KillPrefix", 800);
            Try(h, typeof(EnemyAI), "MeetsStandardPlayerCollisionConditions", typeof(Lucky), null, null, "CollisionPostfix");
            Try(h, typeof(MouthDogAI), "OnCollideWithPlayer", typeof(Lucky), "DogPrefix", null);
            Try(h, player, "Update", typeof(Beer), "UpdatePrefix", null, "UpdatePostfix", 0, 800);
            Try(h, player, "SetPlayerSanityLevel", typeof(Beer), "SanityPrefix", null, "SanityPostfix");
            Try(h, typeof(HoarderBugAI), "IsHoarderBugAngry", typeof(Pals), null, null, "AngryPostfix");
            Try(h, typeof(HoarderBugAI), "DoAIInterval", typeof(Pals), null, null, "BugIntervalPostfix");
            Try(h, typeof(HoarderBugAI), "OnCollideWithPlayer", typeof(Pals), "BugBitePrefix", null);
            Try(h, typeof(PufferAI), "DoAIInterval", typeof(Pals), null, null, "LizardIntervalPostfix");
            SodasBuff4.Patch(h);
        }

        /// <summary>
        /// A priority below zero keeps Harmony's default. A target that cannot be found, or any
        /// exception while finding or patching it, is logged, and only that patch is skipped.
        /// </summary>
        internal static void Try(Harmony h, Type t, string method, Type host, string prefix, string finalizer, string postfix = null, int prefixPriority = -1, int postfixPriority = -1)
        {
            // Null names give no patch of that kind; finalizers always use the default priority.
            HarmonyMethod ToHarmonyMethod(string name, int priority) { if (name == null) return null; return priority < 0 ? new HarmonyMethod(host, name) : new HarmonyMethod(host, name) { priority = priority }; }
            try
            {
                var target = AccessTools.Method(t, method);
                if (target == null) { Plugin.Log.LogWarning(t.Name + "." + method + " not found: that part of the new drinks is off."); return; }
                h.Patch(target, prefix: ToHarmonyMethod(prefix, prefixPriority), postfix: ToHarmonyMethod(postfix, postfixPriority), finalizer: ToHarmonyMethod(finalizer, -1));
            }
            catch (Exception e) { Plugin.Log.LogWarning(t.Name + "." + method + ": " + e.Message); }
        }
        static void TryPrefix(Harmony h, Type t, string method, Type host, string prefix, int priority) => Try(h, t, method, host, prefix, null, null, priority);

        /// <summary>
        /// True only for the player controller of this game instance, and false while the network
        /// manager instance is missing.
        /// </summary>
        internal static bool IsLocal(GameNetcodeStuff.PlayerControllerB p)
        {
            return p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;
        }

        /// <summary>
        /// Lucky and SodasBuff4 run inside try blocks that hand their exceptions to
        /// BuffPatches.Once with a label, so a failure there does not stop the ticks after them;
        /// exceptions from the other ticks reach the caller.
        /// </summary>
        internal static void Tick(GameNetcodeStuff.PlayerControllerB me)
        {
            FizzJump.Tick(me);
            Flags.Tick(me);
            try { Lucky.Tick(me); } catch (Exception e) { BuffPatches.Once("lucky grab", e); }
            try { SodasBuff4.Tick(me); } catch (Exception e) { BuffPatches.Once("batch 2", e); }
            Burp.Tick();
        }
    }
}
