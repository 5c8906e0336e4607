/*
 * Connects the drink buffs to the optional injury mod. Hook registers a debuff time-scale callback
 * and forwards two events: non-fall hurts go to Kosher.Hit, and injury gains go to
 * Kosher.InjuryGained with a closure that shortens the injuries already running. Kosher reads
 * LongestInjury back each tick to set how long Equivalence lasts. The remaining helpers pass
 * straight through to FrailtyApi. VisibleConditionIcons instead finds Frailty's icon row by
 * reflection and caches it. Hook and the other NoInlining methods should run only after Installed
 * has returned true.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using Frailty;
using Frailty.Manager;
using GameNetcodeStuff;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drinkable;

/// <summary>
/// Every call into Frailty lives in this file, reached through the FrailtyApi Frailty publishes.
/// NoInlining keeps each Frailty type name inside a method that only resolves it when it runs, so
/// a missing Frailty only ever matters here.
/// </summary>
internal static class FrailtyBridge
{
    /// <summary>
    /// Null means not checked yet. After the first read the answer is kept, so the plugin list is
    /// read only once.
    /// </summary>
    private static bool? installed;

    /// <summary>Frailty 1.2.0 or later.</summary>
    internal static bool Installed =>
        installed ??= Chainloader.PluginInfos.TryGetValue("Chaos.Frailty", out var plugin) &&
                      plugin.Metadata.Version >= new Version(1, 2, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Hook()
    {
        // While Equilibrium or Equivalence runs, the callback returns DebuffScale. For example, a
        // config value of 50 gives 0.5. Otherwise it returns 1, which leaves durations unchanged.
        FrailtyApi.NewDebuffTimeScale.Add(() => Kosher.Shortening ? Kosher.DebuffScale : 1f);

        // Fall damage never builds Adrenaline. Every other hurt passes its damage amount to
        // Kosher.Hit.
        FrailtyApi.LocalPlayerHurt += (player, taken, cause, fall) =>
        {
            if (!fall)
                Kosher.Hit(taken);
        };

        FrailtyApi.LocalDebuffGained += OnDebuffGained;

        Plugin.Log.LogInfo("FrailtyPlus found: Equivalence and Cure All work with its injuries.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OnDebuffGained(ConditionType type, float seconds)
    {
        if (!IsInjury(type))
            return;

        // The type is captured as an int so the closure can compare it with condition types later.
        // The closure runs only if Kosher decides to start Equivalence.
        var started = (int)type;
        Kosher.InjuryGained(() => ShortenInjuries(started, seconds));
    }

    /// <summary>
    /// Every condition type counts as an injury except these three values.
    /// </summary>
    private static bool IsInjury(ConditionType t) =>
        t is not (ConditionType)11 and not (ConditionType)12 and not (ConditionType)13;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShortenInjuries(int startedType, float startedSeconds)
    {
        var m = FrailtyApi.Local;
        if (m == null)
            return;

        var scale = Kosher.DebuffScale;
        foreach (var condition in m.conditions)
        {
            // Only conditions with a negative percent are treated as timed injuries. LongestInjury
            // uses the same filter.
            if (condition == null || condition.percent >= 0f)
                continue;
            if (!IsInjury(condition.type))
                continue;
            // The one just gained is already running at the new scale.
            if ((int)condition.type == startedType &&
                condition.duration <= startedSeconds + 0.01f)
                continue;

            var left = condition.TimeLeft;
            if (left <= 0f)
                continue;

            // Only the remaining time is cut. With 20 s left and a scale of 0.5, the duration
            // drops by 10 s. A scale of 1 changes nothing, and a scale of 0 removes all the
            // remaining time.
            condition.duration -= left * (1f - scale);

            // Injury strength is stored separately from the injury itself.
            if (condition.type == ConditionType.Bleeding)
                condition.damageLeft *= scale;
            if (condition.type == ConditionType.Slipping)
                condition.bleedTime *= scale;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static float LongestInjury()
    {
        var m = FrailtyApi.Local;
        if (m == null)
            return 0f;

        // Returns the largest TimeLeft among injuries, or 0 when there are none or there is no
        // local manager. Kosher ends Equivalence once this value reaches 0.05 s or less.
        var longest = 0f;
        foreach (var condition in m.conditions)
        {
            if (condition == null || condition.percent >= 0f || !IsInjury(condition.type))
                continue;
            longest = Mathf.Max(longest, condition.TimeLeft);
        }

        return longest;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool Bleeding() =>
        FrailtyApi.Has(ConditionType.Bleeding) || FrailtyApi.Has(ConditionType.Slipping) ||
        FrailtyApi.Has(ConditionType.Numb);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void AcceptHealth() => FrailtyApi.AcceptHealth();

    /// <summary>How many condition icons Frailty is showing right now, 0 when it shows none.</summary>
    internal static int VisibleConditionIcons()
    {
        // Any exception from the reflection or Unity calls makes the method report 0 icons.
        try
        {
            // FrailtyApi does not publish the icon row, so it is looked up by reflection. When it is
            // not found, the next call looks again.
            if (conditionRow == null && !rowSearched)
            {
                rowSearched = true;
                Type patch = null;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    if (assembly.GetName().Name == "Frailty")
                    {
                        patch = assembly.GetType("Frailty.Patches.HUDPatch", false);
                        break;
                    }

                // The field is static, so it is read with a null target. A value that is not a
                // GameObject leaves the row null.
                var field = patch?.GetField("conditionHud",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                conditionRow = (field?.GetValue(null) as GameObject)?.transform;
            }
            if (conditionRow == null)
            {
                // Clearing the flag lets the next call run the assembly search again.
                rowSearched = false;
                return 0;
            }
            if (!conditionRow.gameObject.activeInHierarchy)
                return 0;

            // A faded-out row shows nothing either.
            var group = conditionRow.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0.01f)
                return 0;

            var shown = 0;
            // Only children that are active themselves are counted.
            for (var i = 0; i < conditionRow.childCount; i++)
                if (conditionRow.GetChild(i).gameObject.activeSelf)
                    shown++;
            return shown;
        }
        catch
        {
            return 0;
        }
    }

    // The icon row. A miss only means no icons are counted, so there is nothing to report.
    private static Transform conditionRow;
    private static bool rowSearched;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void CureAll() => FrailtyApi.CureAll();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SyncHealth(PlayerControllerB player) => HealthSync.Send(player);
}
