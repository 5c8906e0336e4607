// Stand-in for Snatchin Bracken: turns the Bracken's grab into a drag, which a stun releases.
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using SnatchinBracken.Patches.data;
using UnityEngine;

namespace SnatchinBracken.Patches {
    [HarmonyPatch]
    public static class BrackenAIPatch {
        private static SharedData Data => SharedData.Instance;

        // The grab holds the player and carries him off like a body instead of killing him.
        [HarmonyPatch(typeof(FlowermanAI), nameof(FlowermanAI.KillPlayerAnimationServerRpc))]
        [HarmonyPrefix]
        private static bool GrabPrefix(FlowermanAI __instance, int playerObjectId) {
            var round = StartOfRound.Instance;
            if (round == null || playerObjectId < 0 || playerObjectId >= round.allPlayerScripts.Length) return false;
            PlayerControllerB player = round.allPlayerScripts[playerObjectId];
            if (player == null || player.isPlayerDead || __instance.isEnemyDead || __instance.inKillAnimation
                || Data.BindedDrags.ContainsKey(__instance)) return false;
            Data.BindedDrags[__instance] = player;
            Data.DragStarted[__instance] = Time.time;
            __instance.carryingPlayerBody = true;
            __instance.inSpecialAnimationWithPlayer = player;
            __instance.inSpecialAnimation = true;
            player.inAnimationWithEnemy = __instance;
            player.inSpecialInteractAnimation = true;
            return false;
        }

        // A stun makes the Bracken let go of the player it drags.
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetEnemyStunned))]
        [HarmonyPrefix]
        public static bool SetEnemyStunnedPrefix(EnemyAI __instance, bool setToStunned, float setToStunTime, PlayerControllerB setStunnedByPlayer) {
            if (setToStunned && __instance is FlowermanAI bracken && Data.BindedDrags.ContainsKey(bracken))
                Release(bracken);
            return true;
        }

        private static void Release(FlowermanAI bracken) {
            Data.BindedDrags.Remove(bracken);
            Data.DragStarted.Remove(bracken);
            bracken.FinishKillAnimation(false);
        }

        /// <summary>Each frame: the dragged player follows the Bracken; at the end of the drag he dies.</summary>
        internal static void TickDrags() {
            foreach (var drag in new List<KeyValuePair<FlowermanAI, PlayerControllerB>>(Data.BindedDrags)) {
                FlowermanAI bracken = drag.Key;
                PlayerControllerB player = drag.Value;
                if (bracken == null || player == null || bracken.isEnemyDead || player.isPlayerDead
                    || player.inAnimationWithEnemy != bracken) {
                    if (bracken != null) Release(bracken);
                    else { Data.BindedDrags.Remove(bracken); Data.DragStarted.Remove(bracken); }
                    continue;
                }
                player.transform.position = bracken.transform.position - bracken.transform.forward * 0.8f;
                if (Time.time - Data.DragStarted[bracken] < Data.DragTime) continue;
                player.KillPlayer(Vector3.zero, true, CauseOfDeath.Strangulation);
                Data.BindedDrags.Remove(bracken);
                Data.DragStarted.Remove(bracken);
                bracken.FinishKillAnimation(player.isPlayerDead);
                if (player.isPlayerDead) bracken.bodyBeingCarried = player.deadBody;
            }
        }
    }
}
