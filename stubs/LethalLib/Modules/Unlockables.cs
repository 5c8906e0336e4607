// Stand-in for LethalLib (content library): ship unlockables added to the ship's unlockables list
// and to the terminal's store, at the price and listing their registration holds.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LethalLib.Modules {
    /// <summary>
    /// This stub's StoreType has only None and ShipUpgrade, unlike LethalLib, whose StoreType also
    /// has Decor for unlockables sold among the store's decorations.
    /// </summary>
    public enum StoreType {
        None,
        ShipUpgrade
    }

    public class RegisteredUnlockable {
        public UnlockableItem unlockable;
        public StoreType StoreType;
        public TerminalNode buyNode1;
        public TerminalNode buyNode2;
        public TerminalNode itemInfo;
        /// <summary>Price in the store; below 0 keeps the nodes' own cost.</summary>
        public int price;
        /// <summary>Hidden from the store while set.</summary>
        public bool disabled;
        public string modName;

        // The store pieces made on the current terminal.
        internal CompatibleNoun buyNoun;
        internal TerminalKeyword buyKeyword;
        internal bool madeNode1;

        public RegisteredUnlockable(UnlockableItem unlockable, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null,
            TerminalNode itemInfo = null, int price = -1) {
            this.unlockable = unlockable;
            this.buyNode1 = buyNode1;
            this.buyNode2 = buyNode2;
            this.itemInfo = itemInfo;
            this.price = price;
        }
    }

    [HarmonyPatch]
    public static class Unlockables {
        public static List<RegisteredUnlockable> registeredUnlockables = new List<RegisteredUnlockable>();

        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None,
            TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1) {
            var r = new RegisteredUnlockable(unlockable, buyNode1, buyNode2, itemInfo, price) {
                StoreType = storeType,
                modName = System.Reflection.Assembly.GetCallingAssembly().GetName().Name
            };
            registeredUnlockables.Add(r);
            // A round already running gets it at once.
            if (StartOfRound.Instance != null) AddToShip(StartOfRound.Instance);
        }

        // The ship's list holds every registered unlockable before the round starts.
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPrefix]
        private static void StartOfRoundAwake(StartOfRound __instance) {
            NetworkPrefabs.RegisterPending();
            AddToShip(__instance);
        }

        private static void AddToShip(StartOfRound round) {
            if (round.unlockablesList == null) return;
            var list = round.unlockablesList.unlockables;
            foreach (var r in registeredUnlockables)
                if (r.unlockable != null && !list.Contains(r.unlockable)) list.Add(r.unlockable);
            SetIds(round);
        }

        private static int IdOf(RegisteredUnlockable r) {
            var round = StartOfRound.Instance;
            if (round == null || round.unlockablesList == null) return -1;
            return round.unlockablesList.unlockables.IndexOf(r.unlockable);
        }

        private static void SetIds(StartOfRound round) {
            foreach (var r in registeredUnlockables) {
                int id = round.unlockablesList.unlockables.IndexOf(r.unlockable);
                if (r.buyNode1 != null) r.buyNode1.shipUnlockableID = id;
                if (r.buyNode2 != null) r.buyNode2.shipUnlockableID = id;
            }
        }

        // A "buy" word per store unlockable, leading to its confirm screen, and its "info" page.
        [HarmonyPatch(typeof(Terminal), "Awake")]
        [HarmonyPostfix]
        private static void TerminalAwake(Terminal __instance) {
            var list = __instance.terminalNodes;
            if (list == null) return;
            var keywords = list.allKeywords.ToList();
            var buy = keywords.FirstOrDefault(k => k.word == "buy");
            var info = keywords.FirstOrDefault(k => k.word == "info");
            var confirm = keywords.FirstOrDefault(k => k.word == "confirm");
            var deny = keywords.FirstOrDefault(k => k.word == "deny");
            if (buy == null || confirm == null || deny == null) return;
            if (StartOfRound.Instance != null) AddToShip(StartOfRound.Instance);
            TerminalNode cancel = buy.compatibleNouns.Select(n => n.result)
                .Where(n => n != null && n.terminalOptions != null && n.terminalOptions.Length > 1)
                .Select(n => n.terminalOptions[1].result).FirstOrDefault();
            if (cancel == null) cancel = Node("CancelUnlockable", "Cancelled order.\n\n");

            foreach (var r in registeredUnlockables) {
                if (r.StoreType == StoreType.None || r.unlockable == null) continue;
                string name = r.unlockable.unlockableName;
                string word = name.ToLowerInvariant().Replace(" ", "");
                var keyword = keywords.FirstOrDefault(k => k.word == word);
                if (keyword == null) {
                    keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                    keyword.name = name;
                    keyword.word = word;
                    keyword.defaultVerb = buy;
                    keywords.Add(keyword);
                }
                if (r.buyNode2 == null)
                    r.buyNode2 = Node(name + "BuyNode2", "Ordered the " + name + "! Your new balance is [playerCredits].\n"
                        + "Press [B] to rearrange objects in your ship and [V] to confirm.\n\n");
                if (r.buyNode1 == null) {
                    r.buyNode1 = Node(name + "BuyNode1", "You have requested to order the " + name
                        + ".\nTotal cost of item: [totalCost].\n\nPlease CONFIRM or DENY.\n\n");
                    r.madeNode1 = true;
                }
                // Options point at this terminal's own confirm and deny words.
                if (r.madeNode1 || r.buyNode1.terminalOptions == null || r.buyNode1.terminalOptions.Length == 0)
                    r.buyNode1.terminalOptions = new[] { new CompatibleNoun(confirm, r.buyNode2), new CompatibleNoun(deny, cancel) };
                int id = IdOf(r);
                foreach (var node in new[] { r.buyNode1, r.buyNode2 }) {
                    node.shipUnlockableID = id;
                    node.buyUnlockable = true;
                    if (r.price >= 0) node.itemCost = r.price;
                }
                r.buyNode1.isConfirmationNode = true;
                r.buyNode1.overrideOptions = true;
                r.buyNode2.isConfirmationNode = false;
                r.buyKeyword = buy;
                r.buyNoun = new CompatibleNoun(keyword, r.buyNode1);
                if (!r.disabled) buy.compatibleNouns = buy.compatibleNouns.Append(r.buyNoun).ToArray();
                if (info != null && r.itemInfo != null && !info.compatibleNouns.Any(n => n.noun == keyword))
                    info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun(keyword, r.itemInfo)).ToArray();
            }
            list.allKeywords = keywords.ToArray();
        }

        // What the player types and every screen the terminal shows go by the registrations'
        // current price and listing.
        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
        [HarmonyPrefix]
        private static void BeforeParse() => Apply();

        [HarmonyPatch(typeof(Terminal), "LoadNewNode")]
        [HarmonyPrefix]
        private static void Apply() {
            foreach (var r in registeredUnlockables) {
                if (r.buyNoun == null || r.buyKeyword == null) continue;
                if (r.price >= 0) {
                    r.buyNode1.itemCost = r.price;
                    r.buyNode2.itemCost = r.price;
                }
                var nouns = r.buyKeyword.compatibleNouns.ToList();
                bool listed = nouns.Contains(r.buyNoun);
                if (r.disabled && listed) nouns.Remove(r.buyNoun);
                else if (!r.disabled && !listed) nouns.Add(r.buyNoun);
                r.buyKeyword.compatibleNouns = nouns.ToArray();
            }
        }

        private static TerminalNode Node(string name, string text) {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = name;
            node.displayText = text;
            node.clearPreviousText = true;
            node.maxCharactersToType = 25;
            return node;
        }
    }
}
