/*
 * When the config switch is on, Harmony patches time each call to AccessTools.TypeByName(string)
 * and count calls to GetTypesFromAssembly per frame. Each slow or failed lookup and each burst of
 * scans is logged with the caller's stack trace. Prefix hands the start time to Postfix through
 * Harmony's __state, and one seen set limits every report to once per name or per stack.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DrinkableSoda
{
    // Logs (once each) any AccessTools.TypeByName search that fails or takes 15 ms or more,
    // and code that scans all of the game's types many times in one frame. Switched on in
    // the config.
    internal static class Diagnostics
    {
        /// <summary>
        /// Holds searched names and "scan:" keys for stack traces together, and entries are never
        /// removed.
        /// </summary>
        private static readonly HashSet<string> seen = new HashSet<string>();
        /// <summary>
        /// The frame being counted, with its scan count in the field below. A value of -1 means no
        /// frame has been counted yet.
        /// </summary>
        private static int scanFrame = -1;
        private static int scanCount;

        internal static void TryPatch(Harmony harmony)
        {
            if (SodaConfig.Instance == null || !SodaConfig.Instance.LogTypeSearches.Value)
            {
                return;
            }

            try
            {
                var byName = AccessTools.Method(typeof(AccessTools), "TypeByName", new Type[] { typeof(string) });
                harmony.Patch(
                    byName,
                    prefix: new HarmonyMethod(typeof(Diagnostics), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(Diagnostics), nameof(Postfix))
                );

                // The method that "AccessTools.AllTypes" goes through.
                var all = AccessTools.Method(typeof(AccessTools), "GetTypesFromAssembly");
                // Scan counting is skipped when the method isn't found, but the name search stays
                // patched.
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

        private static void Prefix(out float __state)
        {
            __state = Time.realtimeSinceStartup;
        }

        private static void Postfix(string name, Type __result, float __state)
        {
            float ms = (Time.realtimeSinceStartup - __state) * 1000f;
            // Nothing is logged for a null name, a hit in under 15 ms, or a name already logged. A
            // miss is logged however fast it was, and a hit that takes 20 ms is logged.
            if (name == null || (__result != null && ms < 15f) || !seen.Add(name))
            {
                return;
            }
            Plugin.Log.LogWarning($"Slow type search: \"{name}\" {(__result == null ? "not found" : "found")} ({ms:0} ms). Asked by:\n{Environment.StackTrace}");
        }

        // Logged once per caller, when the count of scans in a single frame reaches 40.
        private static void ScanPrefix()
        {
            int frame = Time.frameCount;
            if (frame != scanFrame)
            {
                scanFrame = frame;
                scanCount = 0;
            }
            // Logs only when the count reaches exactly 40, so a frame with 100 scans reports once.
            // The key uses the stack trace's hash, so a different caller reports separately.
            if (++scanCount != 40)
            {
                return;
            }
            var stack = Environment.StackTrace;
            if (seen.Add("scan:" + stack.GetHashCode().ToString()))
            {
                Plugin.Log.LogWarning($"Slow type search: a mod is reading every type of every mod. Asked by:\n{stack}");
            }
        }
    }
}
