/*
 * Harmony patches that hook drinking into the game's items and carry used counts across ship
 * saves. The item patches look up each item's Drinkable at Start, let Drinking take over use
 * presses, and swap in drink control tips. The lobby patches reset shared state and register
 * networking when a round starts. They then write and read three parallel arrays in the save file,
 * matching saved cans back to reloaded items by type and position.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace DrinkableSoda
{
    internal static class Local
    {
        /// <summary>
        /// True only for the local player's controller; false when either the controller or the
        /// game network manager is missing.
        /// </summary>
        internal static bool Is(PlayerControllerB p) =>
            p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;
    }

    // ---- The can itself ------------------------------------------------------------------------

    [HarmonyPatch(typeof(GrabbableObject))]
    internal static class ItemPatches
    {
        [HarmonyPatch("Start"), HarmonyPostfix]
        private static void Start(GrabbableObject __instance)
        {
            // Any error here is swallowed so the game's own Start is unaffected.
            try { Drinkable.For(__instance); } catch { }
        }

        [HarmonyPatch("UseItemOnClient"), HarmonyPrefix]
        private static bool Use(GrabbableObject __instance, bool buttonDown)
        {
            // Only the owner's button press is taken over; releases and other calls run the game's
            // code.
            if (!__instance.IsOwner || !buttonDown)
                return true;
            // When TryUse returns true, the drink has handled the press, so the prefix returns
            // false and Harmony skips the original. An exception falls back to the original.
            try { return !Drinking.TryUse(__instance); }
            catch (System.Exception e) { Plugin.Log.LogError("Drink: " + e); return true; }
        }

        [HarmonyPatch("SetControlTipsForItem"), HarmonyPrefix]
        private static bool Tips(GrabbableObject __instance)
        {
            var d = Drinkable.For(__instance);
            // Items without an enabled drink definition keep the game's tips.
            if (d == null || !d.def.enabled())
                return true;
            Drinking.SetTips(d);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class LobbyPatches
    {
        private const string SaveIds = "Verrow.DrinkableSoda.UsedItems";
        private const string SavePos = "Verrow.DrinkableSoda.UsedPos";
        private const string SaveUsed = "Verrow.DrinkableSoda.UsedCount";

        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        private static void Start()
        {
            // Runs on every round start so buffs and the drinking flag start fresh and the
            // handlers are registered for the current network manager.
            Buffs.Clear();
            Drinking.Busy = false;
            Net.Register();
            Shop.Refresh();
        }

        [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip"), HarmonyPostfix]
        private static void Save(GameNetworkManager __instance)
        {
            try
            {
                // Challenge files are never written to.
                if (StartOfRound.Instance == null || StartOfRound.Instance.isChallengeFile)
                    return;
                var items = StartOfRound.Instance.allItemsList.itemsList;
                var ids = new List<int>();
                var pos = new List<Vector3>();
                var used = new List<int>();
                foreach (var d in Object.FindObjectsOfType<Drinkable>())
                {
                    // Only partly drunk cans that aren't used up and lie in the ship or elevator
                    // are saved.
                    if (d.item == null || d.used <= 0 || d.item.itemUsedUp)
                        continue;
                    if (!d.item.isInShipRoom && !d.item.isInElevator)
                        continue;
                    // The item type is stored as its index in allItemsList, which Load resolves
                    // back; types not in the list are skipped.
                    int idx = items.IndexOf(d.item.itemProperties);
                    if (idx < 0)
                        continue;
                    ids.Add(idx);
                    pos.Add(d.item.transform.position);
                    used.Add(d.used);
                }
                string f = __instance.currentSaveFileName;
                // The three arrays stay parallel, so entry i in each describes the same can.
                ES3.Save(SaveIds, ids.ToArray(), f);
                ES3.Save(SavePos, pos.ToArray(), f);
                ES3.Save(SaveUsed, used.ToArray(), f);
            }
            catch (System.Exception e) { Plugin.Log.LogError("Save: " + e); }
        }

        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems"), HarmonyPostfix]
        private static void Load(StartOfRound __instance)
        {
            try
            {
                string f = GameNetworkManager.Instance.currentSaveFileName;
                if (!ES3.KeyExists(SaveIds, f))
                    return;
                int[] ids = ES3.Load<int[]>(SaveIds, f);
                var pos = ES3.Load<Vector3[]>(SavePos, f);
                var used = ES3.Load<int[]>(SaveUsed, f);
                var items = __instance.allItemsList.itemsList;
                int restored = 0;
                var all = Object.FindObjectsOfType<GrabbableObject>();
                // Stops at the shortest array, so a mismatched save can't index out of range.
                for (int i = 0; i < ids.Length && i < pos.Length && i < used.Length; i++)
                {
                    if (ids[i] < 0 || ids[i] >= items.Count)
                        continue;
                    var want = items[ids[i]];
                    GrabbableObject best = null;
                    float bestDist = float.MaxValue;
                    foreach (var g in all)
                    {
                        if (g.itemProperties != want)
                            continue;
                        var d = g.GetComponent<Drinkable>();
                        // Cans that already have a used count are passed over, so two saved
                        // entries can't land on one restored can.
                        if (d != null && d.used != 0)
                            continue;
                        float dist = Vector3.Distance(g.transform.position, pos[i]);
                        if (dist < bestDist) { best = g; bestDist = dist; }
                    }
                    // Only a match within 0.05 units counts; otherwise the entry is dropped.
                    // Example: a can saved at (1,0,2) and found at (1,0,2.03) is 0.03 away and is
                    // restored.
                    if (best == null || bestDist > 0.05f)
                        continue;
                    var dr = Drinkable.For(best);
                    if (dr != null)
                    {
                        dr.used = used[i];
                        dr.RefreshScan();
                        restored++;
                    }
                }
                if (restored > 0)
                    Plugin.Log.LogInfo("Loaded " + restored + " used drink(s) on the ship.");
            }
            catch (System.Exception e) { Plugin.Log.LogError("Load: " + e); }
        }
    }
}
