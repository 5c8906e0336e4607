/*
 * Adds drinks to the terminal store as buyable items and keeps their listing and price in step
 * with configuration. When a Terminal wakes, Register finds or builds an item, a keyword and a
 * confirmation and order node pair for each drink definition, growing the terminal's buyable list
 * and keyword array. Refresh then writes current prices into the item and both nodes and adds or
 * removes each drink's noun on the buy keyword; it runs again whenever a player begins using the
 * terminal. Other postfixes hold drink sale percentages at a configured floor and pass the store
 * page text through StoreSections.Vanilla, logging errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DrinkableSoda;

[HarmonyPatch(typeof(Terminal))]
internal static class Shop
{
    /// <summary>
    /// Per-drink record linking a definition to its item, keyword, confirmation and order nodes,
    /// and the noun that joins keyword to confirmation node; Refresh reuses it to toggle listing
    /// and price.
    /// </summary>
    internal class Entry
    {
        public DrinkDef def;
        public Item item;
        public TerminalKeyword keyword;
        public TerminalNode confirmNode;
        public TerminalNode orderNode;
        public CompatibleNoun noun;
    }

    /// <summary>
    /// Cleared at each registration, so a second Terminal Awake replaces the records rather than
    /// doubling them.
    /// </summary>
    private static readonly List<Entry> entries = new();
    private static TerminalKeyword buyKeyword;
    internal static Terminal Current;

    internal static List<Entry> Entries => entries;

    [HarmonyPatch("Awake"), HarmonyPostfix]
    private static void Awake(Terminal __instance)
    {
        // Catching here keeps a failed registration from breaking the terminal's own Awake.
        try { Register(__instance); }
        catch (Exception e) { Plugin.Log.LogError("Store: " + e); }
    }

    /// <summary>
    /// Searches CustomDrinks first, then the round's item list, then every loaded Item asset; only
    /// items with a spawn prefab qualify, and null makes Register skip the drink.
    /// </summary>
    private static Item FindItem(DrinkDef def)
    {
        Item owned = CustomDrinks.ItemFor(def);
        if (owned != null) return owned;

        var round = StartOfRound.Instance;
        if (round != null && round.allItemsList != null)
            foreach (var i in round.allItemsList.itemsList)
                if (i != null && DrinkDefs.Find(i) == def && i.spawnPrefab != null) return i;

        foreach (var i in Resources.FindObjectsOfTypeAll<Item>())
            if (i != null && DrinkDefs.Find(i) == def && i.spawnPrefab != null) return i;
        return null;
    }

    private static void Register(Terminal t)
    {
        Current = t;
        entries.Clear();
        var nodes = t.terminalNodes;
        buyKeyword = nodes.allKeywords.First(k => k.word == "buy");
        var confirm = nodes.allKeywords.First(k => k.word == "confirm");
        var deny = nodes.allKeywords.First(k => k.word == "deny");
        // Target of DENY for newly built confirmation nodes, taken from the second option of the
        // first buy noun's confirmation.
        var returnNode = buyKeyword.compatibleNouns[0].result.terminalOptions[1].result;

        // Working copies let the arrays grow inside the loop; both are written back once after it.
        var buyable = t.buyableItemsList.ToList();
        var keywords = nodes.allKeywords.ToList();

        foreach (var def in DrinkDefs.All)
        {
            Item item = FindItem(def);
            if (item == null) continue;
            int idx = buyable.IndexOf(item);
            // The position becomes buyItemIndex: with 20 items and the drink absent, it is
            // appended and idx is 20.
            if (idx < 0) { buyable.Add(item); idx = buyable.Count - 1; }

            // For example "Cherry Soda" becomes "cherry-soda".
            string word = def.itemName.ToLowerInvariant().Replace(" ", "-");
            var entry = new Entry { def = def, item = item };

            // Reusing an existing keyword avoids adding a duplicate word when the terminal
            // registers again.
            entry.keyword = keywords.FirstOrDefault(k => k.word == word);
            if (entry.keyword == null)
            {
                entry.keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                entry.keyword.name = "DrinkableSoda_" + word;
                entry.keyword.word = word;
                entry.keyword.defaultVerb = buyKeyword;
                keywords.Add(entry.keyword);
            }

            // An existing buy noun for this keyword means its nodes are reused, with option 0 of
            // the confirmation leading to the order node.
            entry.noun = buyKeyword.compatibleNouns.FirstOrDefault(n => n.noun == entry.keyword);
            if (entry.noun != null)
            {
                entry.confirmNode = entry.noun.result;                       // confirmation node
                entry.orderNode = entry.confirmNode.terminalOptions[0].result;   // shipment node
            }
            else
            {
                entry.orderNode = ScriptableObject.CreateInstance<TerminalNode>();
                entry.orderNode.name = "DrinkableSoda_" + word + "_2";
                entry.orderNode.displayText = "Ordered [variableAmount] " + def.itemName +
                    ". Your new balance is [playerCredits].\n\n" +
                    "Our contractors enjoy fast, free shipping while on the job! Any purchased items will arrive hourly at your approximate location.\n\n";
                entry.orderNode.clearPreviousText = true; entry.orderNode.maxCharactersToType = 15;

                entry.confirmNode = ScriptableObject.CreateInstance<TerminalNode>();
                entry.confirmNode.name = "DrinkableSoda_" + word + "_1";
                entry.confirmNode.displayText = "You have requested to order " + def.itemName +
                    ". Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\n" +
                    "Please CONFIRM or DENY.\n\n";
                entry.confirmNode.clearPreviousText = true; entry.confirmNode.maxCharactersToType = 35;
                entry.confirmNode.isConfirmationNode = true;
                entry.confirmNode.overrideOptions = true;
                // CONFIRM goes to the order node and DENY back to the store; the new noun is not
                // attached to the buy keyword here, Refresh does that only while the drink is
                // sold.
                entry.confirmNode.terminalOptions = new[] { new CompatibleNoun(confirm, entry.orderNode), new CompatibleNoun(deny, returnNode) };
                entry.noun = new CompatibleNoun(entry.keyword, entry.confirmNode);
            }

            // Both nodes point at the same buyable slot so a confirmed order charges and delivers
            // this item.
            entry.confirmNode.buyItemIndex = idx; entry.orderNode.buyItemIndex = idx;
            entry.orderNode.isConfirmationNode = false; entry.orderNode.playSyncedClip = 0;
            entries.Add(entry);
        }

        t.terminalNodes.allKeywords = keywords.ToArray();
        t.buyableItemsList = buyable.ToArray();
        // Lists the new nouns and sets prices straight away rather than waiting for the next
        // terminal use.
        Refresh();
        Plugin.Log.LogInfo("Store: " + entries.Count + " drinks added.");
    }

    internal static bool IsSold(Entry e) => Sold(e);
    private static bool Sold(Entry e) => SodaConfig.Instance.StoreEnabled.Value && e.def.enabled();

    /// <summary>Tracks runtime sale and price changes.</summary>
    internal static void Refresh()
    {
        if (buyKeyword == null || entries.Count == 0) return;
        var nouns = buyKeyword.compatibleNouns.ToList();
        foreach (var e in entries)
        {
            // Price is floored at 1, so a configured 0 still costs 1 credit, and it is written to
            // the item and both nodes.
            int p = Mathf.Max(1, e.def.price());
            e.item.creditsWorth = p;
            e.confirmNode.itemCost = p; e.orderNode.itemCost = p;
            // The membership check keeps a noun from being added twice or removed when absent.
            bool listed = nouns.Contains(e.noun);
            if (Sold(e) && !listed) nouns.Add(e.noun);
            else if (!Sold(e) && listed) nouns.Remove(e.noun);
        }
        buyKeyword.compatibleNouns = nouns.ToArray();
    }

    /// <summary>
    /// Caps drink discounts at the configured maximum sale percentage.
    /// </summary>
    [HarmonyPatch(nameof(Terminal.SetItemSales)), HarmonyPostfix]
    private static void LimitSales(Terminal __instance)
    {
        try
        {
            var sales = __instance.itemSalesPercentages;
            var buyable = __instance.buyableItemsList;
            if (sales == null || buyable == null) return;
            // A maximum sale of 30 gives a floor of 70, so any drink slot below 70 is raised to
            // 70; values outside 0 to 100 are clamped first.
            int floorPct = 100 - Mathf.Clamp(SodaConfig.Instance.StoreMaxSale.Value, 0, 100);
            // Bounded by both arrays, since the sales array may be shorter than the buyable list.
            for (int i = 0; i < buyable.Length && i < sales.Length; i++)
                if (buyable[i] != null && DrinkDefs.Find(buyable[i]) != null && sales[i] < floorPct)
                    sales[i] = floorPct;
        }
        catch (Exception e) { Plugin.Log.LogWarning("Store sales: " + e.Message); }
    }

    [HarmonyPatch("BeginUsingTerminal"), HarmonyPostfix]
    private static void Begin() => Refresh();

    [HarmonyPatch("TextPostProcess"), HarmonyPostfix]
    private static void Text(ref string __result)
    {
        // On failure the unmodified page text is kept and only a warning is logged.
        try { __result = StoreSections.Vanilla(__result); }
        catch (Exception e) { Plugin.Log.LogWarning("Store page: " + e.Message); }
    }
}
