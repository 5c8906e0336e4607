// Stand-in for AdvancedCompany: its end-of-round patch that keeps part of the loot when the crew dies.
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace AdvancedCompany.Patches {
    [HarmonyPatch]
    public static class RoundManager {
        /// <summary>
        /// When everyone died, this does the end-of-round despawn itself: what lies outside the ship
        /// is lost as usual, and of the ship's scrap only the Save Loot share is kept.
        /// </summary>
        [HarmonyPatch(typeof(global::RoundManager), "DespawnPropsAtEndOfRound")]
        [HarmonyPrefix]
        public static bool ProtectLoot(global::RoundManager __instance, bool despawnAllItems) {
            var round = StartOfRound.Instance;
            if (!__instance.IsServer || despawnAllItems || round == null || !round.allPlayersDead) return true;
            float keep = Plugin.SaveLoot != null ? Plugin.SaveLoot.Value : 0f;
            GrabbableObject[] all = Object.FindObjectsOfType<GrabbableObject>();
            foreach (GrabbableObject g in all) {
                bool lost = (!g.isHeld && !g.isInShipRoom) || g.deactivated;
                if (!lost && g.itemProperties.isScrap) lost = Random.value >= keep;
                if (!lost) {
                    g.scrapPersistedThroughRounds = true;
                    continue;
                }
                if (g.isHeld && g.playerHeldBy != null) g.playerHeldBy.DropAllHeldItems();
                NetworkObject no = g.gameObject.GetComponent<NetworkObject>();
                if (no != null && no.IsSpawned) no.Despawn();
                else Object.Destroy(g.gameObject);
            }
            return false;
        }
    }
}
