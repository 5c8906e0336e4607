/*
 * Lets Lucky act on the other mod's Bracken drags without compiling against it. Look finds that
 * mod once through the BepInEx chainloader and reflects its drag table and stun handler. IsDrag
 * and Tick read the table, and Release calls the handler. Tick rolls once per drag and hands the
 * result to Lucky.SnatchRolled, which decides whether to release directly on the host or send a
 * message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;

namespace Drinkable;

// Support for the optional Snatchin Bracken mod, whose Bracken drags a player away. Lucky rolls
// once per drag, and a save has the host release the player through that mod's own stun handler.
internal static class Snatchin
{
    /// <summary>
    /// Plugin id looked up in the chainloader.
    /// </summary>
    private const string Guid = "Otherdev.SnatchinBracken.Main";

    // Found once — the mod is optional, so this has to resolve from its loaded assembly rather
    // than a reference.
    private static bool looked;
    private static IDictionary drags;                 // SharedData.BindedDrags : Dictionary<FlowermanAI, PlayerControllerB>
    private static MethodInfo stunHandler;            // BrackenAIPatch.SetEnemyStunnedPrefix
    /// <summary>
    /// The Bracken last rolled for; cleared when the drag ends so the next drag rolls fresh.
    /// </summary>
    private static FlowermanAI rolledFor;

    /// <summary>
    /// Always false when the mod isn't usable; otherwise true if the table has this Bracken holding
    /// the player, or it carries a body outside its kill animation.
    /// </summary>
    internal static bool IsDrag(PlayerControllerB p, FlowermanAI bracken) =>
        Present && (DraggedBy(p) == bracken
            || (bracken.carryingPlayerBody && !bracken.inKillAnimation));

    private static void Look()
    {
        if (looked) return;
        // Set before the try so a failed lookup isn't repeated.
        looked = true;
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null) return;
            System.Reflection.Assembly assembly = info.Instance.GetType().Assembly;
            Type sharedType = assembly.GetType("SnatchinBracken.Patches.data.SharedData");
            object shared = sharedType
                ?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null);
            drags = sharedType?.GetProperty("BindedDrags")?.GetValue(shared) as IDictionary;
            stunHandler = assembly.GetType("SnatchinBracken.Patches.BrackenAIPatch")
                ?.GetMethod("SetEnemyStunnedPrefix", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            // Both pieces are needed; with either missing, drags is nulled so Present reports
            // false.
            if (drags == null || stunHandler == null)
            {
                Plugin.Log.LogWarning("Snatchin Bracken changed: Lucky can't get you out of its drag (it still saves you from the kill at the end).");
                drags = null;
            }
            else Plugin.Log.LogInfo("Snatchin Bracken found: Lucky can get you out of its drag.");
        }
        catch (Exception e)
        {
            drags = null;
            Plugin.Log.LogWarning("Snatchin Bracken: " + e.Message);
        }
    }

    internal static bool Present { get { Look(); return drags != null; } }

    /// <summary>
    /// Scans the values by reference and returns the matching key; callers must have checked that
    /// drags isn't null.
    /// </summary>
    private static FlowermanAI DraggedBy(PlayerControllerB p)
    {
        foreach (DictionaryEntry entry in drags)
            if (entry.Value == (object)p)
                return entry.Key as FlowermanAI;
        return null;
    }

    // Once per drag (cleared when released): roll whether the local player gets away.
    internal static void Tick(PlayerControllerB me)
    {
        Look();
        if (drags == null) return;
        FlowermanAI holding = DraggedBy(me);
        if (holding == null) { rolledFor = null; return; }
        // Renewed on every tick of the drag, so a missed roll stays blocked until 2 seconds after
        // it ends.
        Lucky.KeepNoReroll(holding);
        if (holding == rolledFor) return;   // rolled once for this drag already
        // Marked before the buff check, so a drag that began without Lucky isn't rolled for later
        // in it.
        rolledFor = holding;
        if (!Buffs.Has(BuffKind.Lucky)) return;
        // Draws its own value, not Lucky's per-frame roll; e.g. chance 30 and a draw of 0.5 gives
        // 50, a miss.
        Lucky.SnatchRolled(me, holding,
            UnityEngine.Random.value * 100f <
                Mathf.Clamp(SodaConfig.Instance.LuckySaveChance.Value, 0f, 100f));
    }

    internal static void Release(FlowermanAI bracken)
    {
        Look();
        if (stunHandler == null || bracken == null) return;
        try
        {
            // The handler takes three or four parameters, depending on the mod's version.
            object[] stun = stunHandler.GetParameters().Length == 4
                ? new object[] { bracken, true, 0f, null }
                : new object[] { bracken, true, 0f };
            // Invoked as a static call; Invoke wraps the handler's exceptions, so the inner one is
            // logged.
            stunHandler.Invoke(null, stun);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Snatchin Bracken release: " + (e.InnerException ?? e).Message);
        }
    }
}
