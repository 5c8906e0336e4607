using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using UnityEngine;

namespace DrinkableSoda
{
    // The store entry: a placeable ship upgrade, one per ship.
    [HarmonyPatch]
    internal static class MachineSetup
    {
        internal const string Name = "Soda Machine";
        internal static UnlockableItem Unlockable;
        internal static GameObject Prefab;

        internal static void Init()
        {
            if (!Chainloader.PluginInfos.ContainsKey("evaisa.lethallib"))
            {
                Plugin.Log.LogInfo("LethalLib isn't installed: no Soda Machine.");
                return;
            }
            // The part that touches LethalLib's types lives in LethalLibBridge, so a
            // missing LethalLib leaves nothing here to fail to load at all.
            try { LethalLibBridge.Register(); }
            catch (Exception e) { Plugin.Log.LogError("Soda Machine: " + e); }
        }

        // The machine's index in the ship's unlockables list, or -1 when it isn't there.
        internal static int Id
        {
            get
            {
                var sor = StartOfRound.Instance;
                if (Unlockable == null || sor == null || sor.unlockablesList == null) return -1;
                return sor.unlockablesList.unlockables.IndexOf(Unlockable);
            }
        }

        // The prefab's ids are filled in from the finished list before the round starts.
        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPrefix]
        static void SetIds()
        {
            if (Prefab == null) return;
            int id = Id;
            var place = Prefab.GetComponentInChildren<PlaceableShipObject>(true);
            if (place != null) place.unlockableID = id;
            var parent = Prefab.GetComponent<AutoParentToShip>();
            if (parent != null) parent.unlockableID = id;
            if (id < 0) Plugin.Log.LogWarning("Soda Machine isn't in the ship object list.");
        }

        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        static void Started() => MachineNet.Register();

        // Each landing starts a new day.
        [HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand"), HarmonyPostfix]
        static void NewDay() => MachineNet.NewDay(false);

        // Firing the crew resets the days too.
        [HarmonyPatch(typeof(StartOfRound), "ResetShip"), HarmonyPostfix]
        static void Fired() => MachineNet.NewDay(true);

        [HarmonyPatch(typeof(Terminal), "BeginUsingTerminal"), HarmonyPostfix]
        internal static void Refresh(Terminal __instance)
        {
            if (Unlockable == null || __instance == null) return;
            try
            {
                int id = Id;
                var cfg = SodaConfig.Instance;
                int price = Mathf.Max(1, cfg.MachinePrice.Value);
                bool enabled = cfg.MachineSold.Value;
                var keyword = __instance.terminalNodes.allKeywords.FirstOrDefault(k => k.word == "buy");
                if (keyword == null || id < 0) return;
                //the machine's row: the one the store lists, else the one we hid
                var list = keyword.compatibleNouns.ToList();
                var mine = list.FirstOrDefault(n => n.result != null && n.result.shipUnlockableID == id) ?? hiddenNoun;
                if (mine != null)
                {
                    mine.result.itemCost = price;
                    // Any other rows of the same result too.
                    if (mine.result.terminalOptions != null)
                        foreach (var o in mine.result.terminalOptions)
                            if (o.result != null && o.result.shipUnlockableID == id) o.result.itemCost = price;
                    bool present = list.Contains(mine);
                    if (enabled && !present) { list.Add(mine); hiddenNoun = null; }
                    else if (!enabled && present) { list.Remove(mine); hiddenNoun = mine; }
                    keyword.compatibleNouns = list.ToArray();
                }
                LethalLibBridge.SetListing(enabled, price);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Soda Machine store: " + e.Message); }
        }

        // The row we hid last, kept while it's hidden so it can be put back.
        static CompatibleNoun hiddenNoun;
    }

    // The part that touches LethalLib's types, in its own class: the loader resolves
    // LethalLib only when this runs, so a missing (or differently shaped) LethalLib can
    // never keep the plugin from loading - the machine just isn't there.
    internal static class LethalLibBridge
    {
        internal static void Register()
        {
            var prefab = NetworkPrefabs.CreateNetworkPrefab("SodaMachine");
            SodaMachine.BuildPrefab(prefab);
            var unlockable = new UnlockableItem
            {
                unlockableName = MachineSetup.Name,
                prefabObject = prefab,
                unlockableType = 1, //an upgrade
                alwaysInStock = true,
                IsPlaceable = true,
                canBeStored = true,
                maxNumber = 1,
                spawnPrefab = true
            };
            var info = ScriptableObject.CreateInstance<TerminalNode>();
            info.name = "SodaMachineInfo";
            info.displayText = "A Company-approved soda machine for your ship.\n\n"
                + "Every crew member can get one free drink from it each day. "
                + "Which drink you get is random: the pricier the drink, the rarer it is.\n\n";
            info.clearPreviousText = true;
            info.maxCharactersToType = 25;
            int price = Mathf.Max(1, SodaConfig.Instance.MachinePrice.Value);
            Unlockables.RegisterUnlockable(unlockable, StoreType.ShipUpgrade, null, null, info, price);
            MachineSetup.Unlockable = unlockable;
            MachineSetup.Prefab = prefab;
            Plugin.Log.LogInfo("Soda Machine added to the store (ship upgrades).");
        }

        // Keep the catalogue's listing in step with the setting.
        internal static void SetListing(bool sold, int price)
        {
            var entry = Unlockables.registeredUnlockables
                .Find(r => r.unlockable == MachineSetup.Unlockable);
            if (entry == null) return;
            entry.disabled = !sold;
            entry.price = price;
        }
    }
}
