/*
 * Raises a shovel's or knife's hit force for a single swing when the local player holds it and the
 * melee multiplier is above 1. Each prefix saves the original force in Harmony's __state and the
 * matching finalizer puts it back, even if the hit throws. int.MinValue in __state marks a swing
 * that was left alone.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Drinkable
{
    // Shovel and knife hits land harder while a buff raises melee, for the local player holding them.
    // The force is raised before the hit and put back afterwards.

    [HarmonyPatch]
    internal static class MeleePatches
    {
        /// <summary>
        /// Reads the Shovel's non-public previousPlayerHeldBy field; when it is null, playerHeldBy
        /// is used instead.
        /// </summary>
        private static readonly AccessTools.FieldRef<Shovel, PlayerControllerB> shovelHolder =
            AccessTools.FieldRefAccess<Shovel, PlayerControllerB>("previousPlayerHeldBy");

        [HarmonyPatch(typeof(Shovel), "HitShovel")]
        [HarmonyPrefix]
        static void ShovelPrefix(Shovel __instance, out int __state)
        {
            // This sentinel tells the finalizer there is nothing to restore, so swings by other
            // players or without a boost keep their force.
            __state = int.MinValue;
            var holder = shovelHolder(__instance) ?? __instance.playerHeldBy;
            float mul = Buffs.MeleeMul();
            if (mul <= 1f || !Local.Is(holder)) return; // not ours, or no boost
            __state = __instance.shovelHitForce;
            // The rounded force never drops below 1. For example, force 1 with multiplier 1.3
            // gives RoundToInt(1.3) = 1, so small boosts can leave a low force unchanged.
            __instance.shovelHitForce = Mathf.Max(1, Mathf.RoundToInt(__state * mul));
        }

        [HarmonyPatch(typeof(Shovel), "HitShovel")]
        [HarmonyFinalizer]
        static void ShovelFinalizer(Shovel __instance, int __state)
        {
            // Restoring only when the prefix changed the force keeps the item's configured value
            // from being overwritten with the sentinel.
            if (__state != int.MinValue) __instance.shovelHitForce = __state;
        }

        [HarmonyPatch(typeof(KnifeItem), "HitKnife")]
        [HarmonyPrefix]
        static void KnifePrefix(KnifeItem __instance, out int __state)
        {
            __state = int.MinValue;
            var holder = __instance.previousPlayerHeldBy ?? __instance.playerHeldBy;
            float mul = Buffs.MeleeMul();
            if (mul <= 1f || !Local.Is(holder)) return;
            __state = __instance.knifeHitForce;
            __instance.knifeHitForce = Mathf.Max(1, Mathf.RoundToInt(__state * mul));
        }

        [HarmonyPatch(typeof(KnifeItem), "HitKnife")]
        [HarmonyFinalizer]
        static void KnifeFinalizer(KnifeItem __instance, int __state)
        {
            if (__state != int.MinValue) __instance.knifeHitForce = __state;
        }
    }
}
