/*
 * Tells whether a player is the one on this machine; null and a missing network manager count as
 * not local.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Drinkable
{
    // Whether a player is the one playing on this machine.
    internal static class Local
    {
        internal static bool Is(PlayerControllerB p) => p != null
            && GameNetworkManager.Instance != null
            && p == GameNetworkManager.Instance.localPlayerController;
    }
}
