/*
 * Finds the level's CadaverGrowthAI, keeps it, and reads the local player's entry from it by
 * client id. Kosher uses Shown to detect infection and calls Local from inside its growth patch.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;

namespace Drinkable;

/// <summary>
/// The local player's infection, read from the cadaver growth in the level.
/// </summary>
internal static class Infection
{
    // A scene object, so it is looked up once and then checked for being gone.
    private static CadaverGrowthAI growth;
    /// <summary>
    /// After a failed search, the next search waits 2 s. SearchNow clears this wait.
    /// </summary>
    private static float nextSearch;

    /// <summary>Lets the next check look for the growth object again straight away.</summary>
    internal static void SearchNow()
    {
        nextSearch = 0f;
    }

    /// <summary>
    /// The local player's entry in the growth's infections, or null when there is none.
    /// </summary>
    internal static PlayerInfection Local(CadaverGrowthAI g)
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        var infections = g != null ? g.playerInfections : null;
        if (local == null || infections == null)
            return null;

        // Entries are indexed by client id. An id outside the array gives null.
        var index = (int)local.playerClientId;
        if (index < 0 || index >= infections.Length)
            return null;

        return infections[index];
    }

    /// <summary>Whether the player is alive and their infection is far enough along to show.</summary>
    internal static bool Shown(PlayerControllerB player)
    {
        if (player == null || player.isPlayerDead)
            return false;

        if (growth == null)
        {
            if (Time.time < nextSearch)
                return false;

            nextSearch = Time.time + 2f;
            // When the cached object is destroyed, Unity's null check makes it compare equal to
            // null, so the search runs again.
            growth = Object.FindObjectOfType<CadaverGrowthAI>();
            if (growth == null)
                return false;
        }

        var infection = Local(growth);
        // An infection below 0.6 on the meter is not counted as shown.
        return infection != null && infection.infected && infection.infectionMeter >= 0.6f;
    }
}
