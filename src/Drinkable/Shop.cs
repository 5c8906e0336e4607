/*
 * Patches the game's Terminal through Harmony so that every drink definition with a droppable Item
 * becomes an orderable store entry. When the terminal wakes, Register builds or reuses a keyword,
 * a confirmation node and an order node for each drink, appends the item to the buyable list and
 * records it all in the shared entries list. Refresh then syncs prices and adds or removes each
 * drink's buy noun to match config, and it runs again whenever the terminal is used. Parser
 * prefixes route typed drink names to those entries, drink discounts are capped after
 * SetItemSales, and the store page text is passed through StoreSections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Drinkable {
    // Terminal shop: our drinks listed under their own keyword per model.
    [HarmonyPatch(typeof(Terminal))]
    internal static class Shop {
        /// <summary>
        /// One drink's store pieces: confirmNode is the confirm/deny screen, orderNode the
        /// order-placed screen, and noun links the keyword to confirmNode under "buy".
        /// </summary>
        internal class Entry {
            public DrinkDef def;
            public Item item;
            public TerminalKeyword keyword;
            public TerminalNode confirmNode;
            public TerminalNode orderNode;
            public CompatibleNoun noun;
        }

        /// <summary>
        /// Cleared and rebuilt by every Register, then read by Refresh and both parser patches.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();
        internal static List<Entry> Entries { get { return entries; } }

        /// <summary>
        /// Stays null until Register gets past the keyword lookups, and Refresh does nothing while
        /// it is null.
        /// </summary>
        private static TerminalKeyword buyKeyword;
        /// <summary>
        /// Holds the terminal whose Awake ran most recently.
        /// </summary>
        internal static Terminal Current;

        [HarmonyPatch(nameof(Terminal.Awake))]
        [HarmonyPostfix]
        private static void Awake(Terminal __instance) {
            // A missing vanilla keyword makes First throw, so the error is logged and does not
            // reach the game's Awake; entries may then be left empty.
            try {
                Register(__instance);
            } catch (Exception e) {
                Plugin.Log.LogError("Store: " + e);
            }
        }

        // An item with this drink's component — their own asset first, then a game
        // asset, then whatever other mod registered. null = nothing to drop.
        private static Item FindItem(DrinkDef def) {
            var own = CustomDrinks.ItemFor(def);
            if (own != null) return own;
            var start = StartOfRound.Instance;
            if (start != null && start.allItemsList != null)
                foreach (var i in start.allItemsList.itemsList)
                    if (i != null && DrinkDefs.Find(i) == def && i.spawnPrefab != null) return i;
            // Searches all loaded Item objects, including ones absent from the round's item list.
            foreach (var i in Resources.FindObjectsOfTypeAll<Item>())
                if (i != null && DrinkDefs.Find(i) == def && i.spawnPrefab != null) return i;
            return null;
        }

        private static void Register(Terminal t) {
            Current = t;
            entries.Clear();
            var list = t.terminalNodes;
            // First throws if the word is absent, which aborts the whole registration.
            buyKeyword = list.allKeywords.First(k => k.word == "buy");
            var confirmWord = list.allKeywords.First(k => k.word == "confirm");
            var denyWord = list.allKeywords.First(k => k.word == "deny");
            // Takes the deny result from the first vanilla buy noun's confirmation node (option
            // index 1), so every drink shares that node.
            var deny = buyKeyword.compatibleNouns[0].result.terminalOptions[1].result;
            // Working copies, written back onto the terminal after the loop.
            var buyable = t.buyableItemsList.ToList();
            var keywords = list.allKeywords.ToList();
            foreach (var def in DrinkDefs.All) {
                var item = FindItem(def);
                if (item == null) continue; // no asset to drop — not listed
                var idx = buyable.IndexOf(item);
                // The item's index in the buyable list is what the nodes use to charge and
                // deliver; with 12 buyable items, an appended drink gets index 12.
                if (idx < 0) { buyable.Add(item); idx = buyable.Count - 1; }
                // our own keyword per model — not fixed slots, works for however many
                // drinks exist
                var word = def.itemName.ToLowerInvariant().Replace(" ", "-");
                var e = new Entry { def = def, item = item };
                // An existing keyword with the same word is reused, so a second Awake does not add
                // duplicates.
                e.keyword = keywords.FirstOrDefault(k => k.word == word);
                if (e.keyword == null) {
                    e.keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                    e.keyword.name = "Drinkable_" + word;
                    e.keyword.word = word;
                    e.keyword.defaultVerb = buyKeyword;
                    keywords.Add(e.keyword);
                }
                // reuse an existing buy noun for this keyword if there is one
                e.noun = buyKeyword.compatibleNouns.FirstOrDefault(n => n.noun == e.keyword);
                if (e.noun != null) {
                    e.confirmNode = e.noun.result;
                    // Assumes option 0 of a reused confirmation node is the confirm path.
                    e.orderNode = e.confirmNode.terminalOptions[0].result;
                } else {
                    e.orderNode = ScriptableObject.CreateInstance<TerminalNode>();
                    e.orderNode.name = "Drinkable_" + word + "_2";
                    // The bracketed tokens are left for the terminal to fill in.
                    e.orderNode.displayText = "Ordered [variableAmount] " + def.itemName + "."
                        + " Your new balance is [playerCredits].\n\n"
                        + "Our contractors enjoy fast, free shipping while on the job! Any purchased items will arrive "
                        + "hourly at your approximate location.\n\n";
                    e.orderNode.clearPreviousText = true;
                    e.orderNode.maxCharactersToType = 15;
                    e.confirmNode = ScriptableObject.CreateInstance<TerminalNode>();
                    e.confirmNode.name = "Drinkable_" + word + "_1";
                    e.confirmNode.displayText = "You have requested to order " + def.itemName
                        + ". Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\n"
                        + "Please CONFIRM or DENY.\n\n";
                    e.confirmNode.clearPreviousText = true;
                    e.confirmNode.maxCharactersToType = 35;
                    e.confirmNode.isConfirmationNode = true;
                    e.confirmNode.overrideOptions = true; // confirm/deny only — no quantity matrix
                    e.confirmNode.terminalOptions = new[] {
                        new CompatibleNoun(confirmWord, e.orderNode),
                        new CompatibleNoun(denyWord, deny) };
                    // The noun is not attached to "buy" here; Refresh attaches it only while the
                    // drink is sold.
                    e.noun = new CompatibleNoun(e.keyword, e.confirmNode);
                }
                // Set on reused nodes as well, since the item's index can differ from one
                // registration to the next.
                e.confirmNode.buyItemIndex = idx;
                e.orderNode.buyItemIndex = idx;
                e.orderNode.isConfirmationNode = false;
                e.orderNode.playSyncedClip = 0;
                entries.Add(e);
            }
            // Written back so the parser sees the new keywords.
            list.allKeywords = keywords.ToArray();
            t.buyableItemsList = buyable.ToArray();
            // Runs before any noun is attached, so this call is what makes the drinks orderable.
            Refresh();
            Plugin.Log.LogInfo("Store: " + entries.Count + " drinks added.");
        }

        // Shown in the store: store enabled in config AND the drink itself enabled.
        internal static bool IsSold(Entry e) { return Sold(e); }

        private static bool Sold(Entry e) {
            return SodaConfig.Instance.StoreEnabled.Value && e.def.enabled();
        }

        /// <summary>
        /// Applies prices, which are never below 1, so a price() of 0 charges 1. It attaches the
        /// buy noun of each sold drink and detaches the noun of each drink that is not sold, so
        /// toggling config takes effect on the next call.
        /// </summary>
        internal static void Refresh() {
            if (buyKeyword == null || entries.Count == 0) return;
            var nouns = buyKeyword.compatibleNouns.ToList();
            foreach (var e in entries) {
                var cost = Mathf.Max(1, e.def.price());
                e.item.creditsWorth = cost;
                e.confirmNode.itemCost = cost;
                e.orderNode.itemCost = cost;
                // The Contains check keeps a noun from being added twice across repeated calls.
                var has = nouns.Contains(e.noun);
                if (Sold(e) && !has) nouns.Add(e.noun);
                else if (!Sold(e) && has) nouns.Remove(e.noun);
            }
            buyKeyword.compatibleNouns = nouns.ToArray();
        }

        // Only shrinks sales, never raises: a drink sold below the configured cap
        // is raised to it. Anything already sold at the cap or lower is untouched.
        [HarmonyPatch(nameof(Terminal.SetItemSales))]
        [HarmonyPostfix]
        private static void LimitSales(Terminal __instance) {
            try {
                var sales = __instance.itemSalesPercentages;
                var items = __instance.buyableItemsList;
                if (sales == null || items == null) return;
                // With a max sale of 30, min is 70: a drink at 50 is raised to 70 and one at 80 is
                // left alone. Settings outside 0 to 100 are clamped first.
                var min = 100 - Mathf.Clamp(SodaConfig.Instance.StoreMaxSale.Value, 0, 100);
                // Bounded by both arrays in case their lengths differ.
                for (var i = 0; i < items.Length && i < sales.Length; i++)
                    if (items[i] != null && DrinkDefs.Find(items[i]) != null && sales[i] < min)
                        sales[i] = min;
            } catch (Exception e) {
                Plugin.Log.LogWarning("Store sales: " + e.Message);
            }
        }

        // A two-word drink name typed in full selects our entry's own confirmation node.
        [HarmonyPatch(nameof(Terminal.ParsePlayerSentence))]
        [HarmonyPrefix]
        private static bool FullNames(Terminal __instance, ref TerminalNode __result) {
            try {
                if (entries.Count == 0) return true;
                // While on a confirm/deny screen, the input is left to the game.
                if (__instance.currentNode != null && __instance.currentNode.overrideOptions)
                    return true; // confirm/deny
                var all = __instance.screenText != null ? __instance.screenText.text : null;
                var added = __instance.textAdded;
                if (string.IsNullOrEmpty(all) || added <= 0 || added > all.Length) return true;
                var sb = new StringBuilder();
                // The last textAdded characters of the screen text are the player's newly typed
                // input.
                var newPart = all.Substring(all.Length - added);
                foreach (var c in newPart)
                    if (!char.IsPunctuation(c)) sb.Append(char.ToLowerInvariant(c));
                var words = sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (words.Count > 0 && words[0] == "buy") words.RemoveAt(0);
                // "buy 3 fizz pop" is reduced to ["fizz", "pop"].
                words.RemoveAll(w => w.All(char.IsDigit));
                if (words.Count < 2) return true;
                foreach (var e in entries) {
                    if (e.keyword == null || !Sold(e)) continue;
                    var name = e.def.itemName.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only the first two name words are compared, so longer names match on that
                    // prefix, and the first matching entry wins.
                    if (name.Length >= 2 && words[0] == name[0] && words[1] == name[1]) {
                        // Takes the first run of digits anywhere in the input: "fizz pop 25" gives
                        // 25, clamped to 10, and no digits gives 1.
                        var num = Regex.Match(sb.ToString(), @"\d+").Value;
                        __instance.playerDefinedAmount = string.IsNullOrWhiteSpace(num) ? 1 : Mathf.Clamp(int.Parse(num), 0, 10);
                        __result = e.confirmNode;
                        // Returning false skips the game's parser and shows confirmNode as the result.
                        return false;
                    }
                }
            } catch {}
            return true;
        }

        // Words the terminal already knows are left to the game; otherwise the first
        // word or the full name of a sold drink maps to its keyword.
        [HarmonyPatch(nameof(Terminal.ParseWord))]
        [HarmonyPrefix]
        private static bool OurNames(Terminal __instance, string playerWord, ref TerminalKeyword __result) {
            try {
                // Words shorter than 3 characters are never matched here.
                if (string.IsNullOrEmpty(playerWord) || playerWord.Length < 3 || entries.Count == 0) return true;
                // An exact match with any known keyword, including a drink's own hyphenated word,
                // is left to the game.
                foreach (var k in __instance.terminalNodes.allKeywords)
                    if (k != null && k.word == playerWord) return true;
                foreach (var e in entries) {
                    if (e.keyword == null || !Sold(e)) continue;
                    var name = e.def.itemName.ToLowerInvariant();
                    var first = name.Split(' ')[0];
                    // Accepts the first name word alone, the name without spaces, or the
                    // hyphenated name; drinks sharing a first word resolve to the earliest entry.
                    if (playerWord == first || playerWord == name.Replace(" ", "") || playerWord == name.Replace(" ", "-")) {
                        __result = e.keyword;
                        return false;
                    }
                }
            } catch {}
            return true;
        }

        /// <summary>
        /// Re-syncs prices and listings each time a player starts using the terminal.
        /// </summary>
        [HarmonyPatch(nameof(Terminal.BeginUsingTerminal))]
        [HarmonyPostfix]
        private static void Begin() { Refresh(); }

        // Store page text rearranged by StoreSections.
        [HarmonyPatch(nameof(Terminal.TextPostProcess))]
        [HarmonyPostfix]
        private static void Text(ref string __result) {
            // On failure the original page text is kept unchanged.
            try { __result = StoreSections.Vanilla(__result); } catch (Exception e) { Plugin.Log.LogWarning("Store page: " + e.Message); }
        }
    }
}
