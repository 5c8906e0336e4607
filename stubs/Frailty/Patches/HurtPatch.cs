// Stand-in for FrailtyPlus (injury mod): notices the local player getting hurt.
using GameNetcodeStuff;
using Frailty.Manager;
using HarmonyLib;

namespace Frailty.Patches {
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    internal static class HurtPatch {
        private static void Prefix(PlayerControllerB __instance, out int __state) {
            __state = __instance.health;
        }

        private static void Postfix(PlayerControllerB __instance, int __state, bool fallDamage, CauseOfDeath causeOfDeath) {
            if (GameNetworkManager.Instance == null || __instance != GameNetworkManager.Instance.localPlayerController) return;
            int taken = __state - __instance.health;
            if (taken <= 0) return;
            FrailtyApi.RaiseHurt(__instance, taken, causeOfDeath, fallDamage);
            if (!__instance.isPlayerDead) ConditionManager.Instance?.Hurt(taken, fallDamage);
        }
    }
}
