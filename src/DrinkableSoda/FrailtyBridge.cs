/*
 * Links drink buffs to FrailtyPlus when the GUID Chaos.Frailty is loaded. Hook registers callbacks
 * with its API: a debuff time scale and an effect suppressor tied to buffs, and a hurt handler
 * that can grant Borrowed Time and Equivalence. VisibleConditionIcons counts icons in
 * FrailtyPlus's condition HUD found by reflection. CureAll and SyncHealth pass calls straight to
 * the FrailtyPlus API.
 */
using BepInEx.Bootstrap;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DrinkableSoda
{
    // Talks to FrailtyPlus if it is installed. Every method that names the dependency is
    // [MethodImpl(NoInlining)] so it is only loaded when called.
    internal static class FrailtyBridge
    {
        private static bool? installed;

        /// <summary>
        /// The nullable field caches the first lookup, so "not checked yet" is kept apart from
        /// false.
        /// </summary>
        internal static bool Installed =>
            installed ?? (installed = Chainloader.PluginInfos.ContainsKey("Chaos.Frailty")).Value;

        /// <summary>
        /// Not cached; the plugin table is read on every access.
        /// </summary>
        internal static bool MedicalInstalled => Chainloader.PluginInfos.ContainsKey("Miles.FrailtyMedical");

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Hook()
        {
            // The lambdas read config values each time they run, so later config changes take
            // effect.
            var C = SodaConfig.Instance;
            // EquiDebuffTime is a percentage: 50 gives a scale of 0.5; values above 100 clamp to 1
            // and negative ones to 0.
            Frailty.FrailtyApi.NewDebuffTimeScale.Add(() =>
                Buffs.Has(BuffKind.Equilibrium) ? Mathf.Clamp01(C.EquiDebuffTime.Value / 100f) : 1f);
            Frailty.FrailtyApi.SuppressEffects.Add(() => Buffs.Has(BuffKind.Equivalence));
            Frailty.FrailtyApi.LocalPlayerHurt += (player, taken, cause, fall) =>
            {
                if (!Buffs.Has(BuffKind.Equilibrium)) return;
                // Falls don't grant Borrowed Time.
                if (!fall && C.BorrowedTime.Value > 0f) Buffs.Add(BuffKind.BorrowedTime, C.BorrowedTime.Value);
                // Random.value lies in 0 to 1, so EquivalenceChance acts as a probability; 0.25
                // grants Equivalence on about a quarter of hits.
                if (C.EquivalenceTime.Value > 0f && Random.value < C.EquivalenceChance.Value)
                    Buffs.Add(BuffKind.Equivalence, C.EquivalenceTime.Value);
            };
            Plugin.Log.LogInfo("FrailtyPlus found: Equilibrium and Cure All work with its injuries.");
        }

        // Counts the active icons in FrailtyPlus's condition row. The row is looked up once
        // by reflection, and again later if it was not found.
        private static Transform conditionRow;
        private static bool rowSearched;

        internal static int VisibleConditionIcons()
        {
            try
            {
                if (conditionRow == null && !rowSearched)
                {
                    rowSearched = true;
                    var type = Chainloader.PluginInfos.TryGetValue("Chaos.Frailty", out var info) && info.Instance != null
                        ? info.Instance.GetType().Assembly.GetType("Frailty.Patches.HUDPatch") : null;
                    var hud = type?.GetField("conditionHud", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                        ?.GetValue(null) as GameObject;
                    conditionRow = hud != null ? hud.transform : null;
                }
                // Clearing rowSearched makes the next call search again; Unity's null check also
                // treats a destroyed row as null, so a replaced HUD is found anew.
                if (conditionRow == null) { rowSearched = false; return 0; }
                int n = 0;
                // Counts only children active themselves; activeSelf ignores the state of their
                // parents.
                for (int i = 0; i < conditionRow.childCount; i++)
                    if (conditionRow.GetChild(i).gameObject.activeSelf) n++;
                return n;
            }
            catch { return 0; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CureAll() => Frailty.FrailtyApi.CureAll();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SyncHealth(GameNetcodeStuff.PlayerControllerB player) => Frailty.HealthSync.Send(player);
    }
}
