/*
 * Adds optional debug hooks to Harmony's own type lookup helpers. When the config switch is on,
 * TryPatch wraps the by-name lookup with a timing prefix and postfix, and wraps the whole-assembly
 * type reader with a per-frame counter. Each hook writes a warning to the BepInEx log with a stack
 * trace of the caller. Both hooks share one set of already-reported keys, so each name or caller
 * is logged once per session.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Drinkable;

internal static class Diagnostics
{
    /// <summary>
    /// If asking for a type by name has become slow, the BepInEx log names who is doing the
    /// asking.
    /// </summary>
    internal static void TryPatch(Harmony harmony)
    {
        // If this runs before the config is loaded, it patches nothing and logs nothing.
        if (SodaConfig.Instance == null || SodaConfig.Instance.LogTypeSearches == null || !SodaConfig.Instance.LogTypeSearches.Value)
        {
            return;
        }

        try
        {
            // Any failure to find or patch a target lands in the catch below, and the rest of the
            // plugin is unaffected.
            MethodInfo byName = AccessTools.Method(typeof(AccessTools), "TypeByName", new[] { typeof(string) })!;
            harmony.Patch(byName,
                prefix: new HarmonyMethod(typeof(Diagnostics), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(Diagnostics), nameof(Postfix)));

            MethodInfo all = AccessTools.Method(typeof(AccessTools), "GetTypesFromAssembly");
            if (all != null)
            {
                harmony.Patch(all, prefix: new HarmonyMethod(typeof(Diagnostics), nameof(ScanPrefix)));
            }

            Plugin.Log.LogWarning("Debug: logging slow type searches (turn off in config when done).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Type search logging: " + e.Message);
        }
    }

    /// <summary>
    /// Shared by both hooks: lookups store the plain type name, and scans store "scan:" plus a hash
    /// of the caller's stack.
    /// </summary>
    private static readonly HashSet<string> seen = new HashSet<string>();

    private static void Prefix(out float __state)
    {
        // Harmony passes this start time to the postfix through __state.
        __state = Time.realtimeSinceStartup;
    }

    private static void Postfix(string name, Type __result, float __state)
    {
        // Misses are always reported, hits only when slow; each name only once.
        float ms = (Time.realtimeSinceStartup - __state) * 1000f;
        // A hit that took 20 ms is logged, a hit that took 3 ms is not, and a name already in the
        // set is skipped even if the search was slow again.
        if (name == null || (__result != null && ms < 15f) || !seen.Add(name))
        {
            return;
        }

        Plugin.Log.LogWarning($"Slow type search: \"{name}\" {(__result == null ? "not found" : "found")} ({ms:0} ms). Asked by:\n{Environment.StackTrace}");
    }

    /// <summary>Finding a plugin by walking every type of every mod is the other expensive shape.</summary>
    private static int scanFrame = -1;
    private static int scanCount;

    private static void ScanPrefix()
    {
        int frame = Time.frameCount;
        if (frame != scanFrame)
        {
            scanFrame = frame;
            // The count restarts whenever the frame changes, so scans add up within a single
            // frame.
            scanCount = 0;
        }

        // Report when a single frame scans 40 times, once per caller.
        if (++scanCount != 40)
        {
            return;
        }

        string stack = Environment.StackTrace;
        if (seen.Add("scan:" + stack.GetHashCode()))
        {
            Plugin.Log.LogWarning("Slow type search: a mod is reading every type of every mod. Asked by:\n" + stack);
        }
    }
}
