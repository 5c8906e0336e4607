/*
 * Hooks the game's grabbable items and the round start. Every item gets its DrinkItem looked up on
 * Start. The owner's button-down use goes to Drinking first, and drinks show their own control
 * tips. LobbyPatches resets buffs and registers networking at each round start, and it keeps
 * partly drunk cans. Saving writes three parallel arrays next to the game's own ship items: the
 * item's index in the item list, its position and the swigs used. Loading matches each entry to a
 * not-yet-drunk item of the same kind at nearly the same spot.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace Drinkable
{
    [HarmonyPatch(typeof(GrabbableObject))]
    internal static class ItemPatches
    {
        [HarmonyPatch(nameof(GrabbableObject.Start))]
        [HarmonyPostfix]
        private static void Start(GrabbableObject __instance) { try { DrinkItem.For(__instance); } catch { } }

        [HarmonyPatch(nameof(GrabbableObject.UseItemOnClient))]
        [HarmonyPrefix]
        private static bool Use(GrabbableObject __instance, bool buttonDown)
        {
            // Other players' copies and button releases go to the game's own use.
            if (!__instance.IsOwner || !buttonDown) return true;
            // True from TryUse means the swig was taken, so returning false skips the game's use;
            // an exception lets the game's use run.
            try { return !Drinking.TryUse(__instance); }   // took the swig
            catch (System.Exception e) { Plugin.Log.LogError("Drink: " + e); return true; }
        }

        [HarmonyPatch(nameof(GrabbableObject.SetControlTipsForItem))]
        [HarmonyPrefix]
        private static bool Tips(GrabbableObject __instance)
        {
            var d = DrinkItem.For(__instance);
            // Items that aren't drinks, or whose definition reports disabled, keep the game's
            // tips.
            if (d == null || !d.def.enabled()) return true;
            Drinking.SetTips(d);                               // drink tips
            return false;
        }
    }

    // The swigs left in the cans, written to the save with the regular store.
    [HarmonyPatch]
    internal static class LobbyPatches
    {
        private const string SaveIds = "Fizzwright.Drinkable.UsedItems";
        private const string SavePos = "Fizzwright.Drinkable.UsedPos";
        private const string SaveUsed = "Fizzwright.Drinkable.UsedCount";

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
        [HarmonyPostfix]
        private static void Start() { Buffs.Clear(); Drinking.Busy = false; Net.Register(); Shop.Refresh(); }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveItemsInShip))]
        [HarmonyPostfix]
        private static void Save(GameNetworkManager __instance)
        {
            try
            {
                // Nothing is written for challenge files.
                if (StartOfRound.Instance == null || StartOfRound.Instance.isChallengeFile) return;
                var items = StartOfRound.Instance.allItemsList.itemsList;
                var ids = new System.Collections.Generic.List<int>();
                var pos = new System.Collections.Generic.List<UnityEngine.Vector3>();
                var used = new System.Collections.Generic.List<int>();
                foreach (var d in UnityEngine.Object.FindObjectsOfType<DrinkItem>())
                {
                    // Only partly drunk cans are stored; untouched and used-up ones are left out.
                    if (d.item == null || d.used <= 0 || d.item.itemUsedUp) continue;   // unused ones already
                    if (!(d.item.isInShipRoom || d.item.isInElevator)) continue;
                    // The index in the game's item list records the kind; an item not in that list
                    // can't be stored.
                    int i = items.IndexOf(d.item.itemProperties);
                    if (i < 0) continue;
                    ids.Add(i); pos.Add(d.item.transform.position); used.Add(d.used);
                }
                string save = __instance.currentSaveFileName;
                // The arrays are rewritten whole on each save, so an empty list replaces older
                // entries.
                ES3.Save(SaveIds, ids.ToArray(), save);
                ES3.Save(SavePos, pos.ToArray(), save);
                ES3.Save(SaveUsed, used.ToArray(), save);
            }
            catch (System.Exception e) { Plugin.Log.LogError("Save: " + e); }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.LoadShipGrabbableItems))]
        [HarmonyPostfix]
        private static void Load(StartOfRound __instance)
        {
            try
            {
                string save = GameNetworkManager.Instance.currentSaveFileName;
                Migration.Save(save);        // the old CSync store, once, while it's here
                // A save that has never stored drinks loads nothing.
                if (!ES3.KeyExists(SaveIds, save)) return;
                var ids = ES3.Load<int[]>(SaveIds, save);
                var pos = ES3.Load<UnityEngine.Vector3[]>(SavePos, save);
                var used = ES3.Load<int[]>(SaveUsed, save);
                var items = __instance.allItemsList.itemsList;
                int done = 0;
                var scene = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                // The loop stops at the shortest array, so mismatched lengths drop the trailing
                // entries.
                for (int k = 0; k < ids.Length && k < pos.Length && k < used.Length; k++)
                {
                    // An index outside the current item list is skipped.
                    if (ids[k] < 0 || ids[k] >= items.Count) continue;
                    var want = items[ids[k]];
                    // Picks the nearest item of the saved kind that has no swigs taken yet (items
                    // without a DrinkItem count too), so two cans saved side by side each claim a
                    // different item.
                    var match = System.Linq.Enumerable.FirstOrDefault(
                        System.Linq.Enumerable.OrderBy(
                            System.Linq.Enumerable.Where(scene, g => g.itemProperties == want
                                && (g.GetComponent<DrinkItem>() == null || g.GetComponent<DrinkItem>().used == 0)),
                            g => UnityEngine.Vector3.Distance(g.transform.position, pos[k])));
                    // An item more than 0.05 units away means none was restored at that spot. A
                    // can saved at (1, 0, 2) and found at (1, 0, 2.03) still matches.
                    if (match == null || UnityEngine.Vector3.Distance(match.transform.position, pos[k]) > 0.05f) continue;
                    var d = DrinkItem.For(match);
                    if (d == null) continue;
                    d.used = used[k];
                    d.RefreshScan();
                    done++;
                }
                if (done > 0) Plugin.Log.LogInfo($"Loaded {done} used drink(s) on the ship.");
            }
            catch (System.Exception e) { Plugin.Log.LogError("Load: " + e); }
        }
    }
}
