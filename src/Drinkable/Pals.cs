/*
 * Keeps the calm and the fear that burps cause, and holds them in place through patch methods on
 * the hoarding bug and lizard AI. Burped runs on every machine from Burp.Happen. It records a calm
 * deadline per player, but it changes only the enemies this machine owns. The postfixes and the
 * prefix below then keep bugs from turning angry at a calmed player, chasing one or biting one.
 * They also keep a scared lizard out of state 2 until its deadline passes.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Drinkable
{
    // What a burp reaches: hoarding bugs nearby stop being angry at the burper,
    // spore lizards nearby get scared off.
    internal static class Pals
    {
        // Players the hoarding bugs leave alone, and until when.
        private static readonly Dictionary<ulong, float> bugsCalmUntil = new Dictionary<ulong, float>();

        private static bool BugFriend(PlayerControllerB p)
        {
            if (p == null) return false;
            // A deadline still ahead wins. After it runs out, the local player counts while Tipsy
            // or Drunk, and another player through its Tipsy and Drunk flags.
            if (bugsCalmUntil.TryGetValue(p.playerClientId, out float until) && Time.time < until) return true;
            // Our own buffs are known here; another player's come from the synced flag.
            if (NewDrinks.IsLocal(p)) return Buffs.Has(BuffKind.Tipsy) || Buffs.Has(BuffKind.Drunk);
            return Flags.Has(p, Flags.Tipsy | Flags.Drunk);
        }

        internal static void Burped(PlayerControllerB p, float range, float seconds)
        {
            if (p == null) return;
            // With seconds of 8, a burp at time 100 calms bugs toward this player until 108; a
            // later burp overwrites the deadline.
            bugsCalmUntil[p.playerClientId] = Time.time + seconds;        // the calm lasts its time
            foreach (var bug in Object.FindObjectsOfType<HoarderBugAI>())
            {
                // Only an enemy's owner changes it, so each enemy is handled once even though
                // every machine runs Burped.
                if (bug == null || bug.isEnemyDead || !bug.IsOwner) continue;
                if (Vector3.Distance(bug.transform.position, p.transform.position) > range) continue;
                Calm(bug, p);
                // A bug in state 2 is sent back to state 1, as BugIntervalPostfix also does for a
                // calmed target.
                if (bug.currentBehaviourStateIndex == 2)
                    bug.SwitchToBehaviourState(1);
            }
            foreach (var liz in Object.FindObjectsOfType<PufferAI>())
            {
                if (liz == null || liz.isEnemyDead || !liz.IsOwner) continue;
                if (Vector3.Distance(liz.transform.position, p.transform.position) > range) continue;
                lizardScaredUntil[liz] = Time.time + seconds;             // they run, then come back
                ClosestOf(liz) = p;
                liz.SwitchToBehaviourState(1);                            // fleeing is their state 1
            }
        }

        // Drops the bug's anger at this player.
        private static void Calm(HoarderBugAI bug, PlayerControllerB p)
        {
            // Anger and target are cleared only when they point at this player; the timer and
            // annoyance reset either way.
            if (bug.angryAtPlayer == p) bug.angryAtPlayer = null;
            bug.angryTimer = 0f;
            AnnoyanceOf(bug) = 0f;
            if (bug.targetPlayer == p) bug.targetPlayer = null;
        }

        private static readonly System.Collections.Generic.Dictionary<PufferAI, float> lizardScaredUntil
            = new System.Collections.Generic.Dictionary<PufferAI, float>();
        /// <summary>
        /// Field refs read and write these non-public fields of the game's AI classes directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<PufferAI, PlayerControllerB> ClosestOf
            = AccessTools.FieldRefAccess<PufferAI, PlayerControllerB>("closestSeenPlayer");
        private static readonly AccessTools.FieldRef<HoarderBugAI, float> AnnoyanceOf
            = AccessTools.FieldRefAccess<HoarderBugAI, float>("annoyanceMeter");

        internal static void AngryPostfix(HoarderBugAI __instance, ref bool __result)
        {
            // A false result is left alone; a true one becomes false when the angry or watched
            // player counts as a friend.
            if (!__result) return;
            var p = __instance.angryAtPlayer != null ? __instance.angryAtPlayer : __instance.watchingPlayer;
            if (!BugFriend(p)) return;
            Calm(__instance, p);
            __result = false;
        }

        internal static void BugIntervalPostfix(HoarderBugAI __instance)
        {
            // Each interval, an owned bug in state 2 whose target is calmed is sent back to state
            // 1.
            if (!__instance.IsOwner || __instance.currentBehaviourStateIndex != 2) return;
            if (!BugFriend(__instance.targetPlayer)) return;
            Calm(__instance, __instance.targetPlayer);
            __instance.SwitchToBehaviourState(1);
        }

        // No bite on a player the bugs leave alone.
        internal static bool BugBitePrefix(HoarderBugAI __instance, Collider other)
            => !BugFriend(other != null ? other.GetComponent<PlayerControllerB>() : null);

        // While a lizard is scared it doesn't go back to state 2.
        internal static void LizardIntervalPostfix(PufferAI __instance)
        {
            if (!__instance.IsOwner) return;
            if (!lizardScaredUntil.TryGetValue(__instance, out float until)) return;
            // An expired entry is removed on the lizard's next interval, and from then on the
            // lizard is left alone.
            if (Time.time > until) { lizardScaredUntil.Remove(__instance); return; }
            if (__instance.currentBehaviourStateIndex == 2) __instance.SwitchToBehaviourState(1);
        }
    }
}
