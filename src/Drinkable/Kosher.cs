/*
 * Runs the effects of Equilibrium. Hit stacks damage into the Adrenaline buff. InjuryGained and
 * Tick start Equivalence, and Tick then matches its time to the longest injury and pays out heals.
 * A Harmony prefix and finalizer pair scales infection growth while Equivalence runs. The fields
 * healPending, nextHeal and wasInfected are shared by Start, Tick, EquilibriumStarted and Reset.
 * EquilibriumStarted should run when Equilibrium begins, so that an infection already present does
 * not count as new.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;

namespace Drinkable;

/// <summary>
/// Equilibrium and Equivalence. Hits taken under Equilibrium build up Adrenaline. Equivalence starts
/// when an injury lands or an infection sets in under Equilibrium. It lasts as long as the longest
/// injury (and, while infected, as long as Equilibrium), heals a little every few seconds, and
/// shortens debuffs and slows infection growth while it runs.
/// </summary>
internal static class Kosher
{
    /// <summary>
    /// Tiers run from 1 to 4. ByTier divides by 3 because there are four tiers.
    /// </summary>
    internal const int MaxTier = 4;

    /// <summary>
    /// Holds the fractional heal carried between ticks until it adds up to a whole point.
    /// </summary>
    private static float healPending;
    private static float nextHeal;
    private static bool wasInfected;

    private static SodaConfig C => SodaConfig.Instance;

    /// <summary>
    /// Tiers outside the range are clamped first. For example, with tier 2, a low of 1.0 and a high
    /// of 1.6, the result is Lerp at 1/3, which gives 1.2.
    /// </summary>
    private static float ByTier(float tierOne, float tierFour, int tier) =>
        Mathf.Lerp(tierOne, tierFour, (Mathf.Clamp(tier, 1, MaxTier) - 1) / 3f);

    internal static float AdrenalineSpeed(int tier) =>
        ByTier(C.AdrenalineSpeedLow.Value, C.AdrenalineSpeedHigh.Value, tier);

    internal static float AdrenalineTime(int tier) =>
        ByTier(C.AdrenalineTimeLow.Value, C.AdrenalineTimeHigh.Value, tier);

    // ---- taking a hit ------------------------------------------------------------------------

    internal static void Hit(int damage)
    {
        if (damage <= 0 || C == null || !Buffs.Has(BuffKind.Equilibrium))
            return;

        var buff = Buffs.Get(BuffKind.Adrenaline);
        // Damage adds up across hits for as long as Adrenaline lasts, and a new buff starts from
        // 0. For example, with a step of 20 and a total of 45, the tier is 1 + 2 = 3. A step below
        // 1 is treated as 1, so the step never divides by zero.
        var total = (buff?.damage ?? 0f) + damage;
        var tier = Mathf.Clamp(1 + Mathf.FloorToInt(total / Mathf.Max(1f, C.AdrenalineStep.Value)),
            1, MaxTier);
        var seconds = AdrenalineTime(tier);

        // Add can return null, and then the hit changes nothing.
        if (buff == null)
            buff = Buffs.Add(BuffKind.Adrenaline, seconds);
        if (buff == null)
            return;

        // Each hit resets the remaining time to the full length of the tier just computed.
        Buffs.SetLeft(buff, seconds);
        buff.length = seconds;
        buff.tier = tier;
        buff.damage = total;
    }

    /// <summary>
    /// What every Frailty debuff duration is multiplied by while shortening is on. 1 while there is
    /// no config.
    /// </summary>
    internal static float DebuffScale =>
        C == null ? 1f : Mathf.Clamp01(C.EquivalenceDebuffTime.Value / 100f);

    /// <summary>True while Equilibrium or Equivalence is running.</summary>
    internal static bool Shortening =>
        Buffs.Has(BuffKind.Equilibrium) || Buffs.Has(BuffKind.Equivalence);

    /// <summary>
    /// Called for every injury that comes on. Under Equilibrium, and while Equivalence is not yet
    /// running, the injuries already there are shortened and Equivalence starts.
    /// </summary>
    internal static void InjuryGained(Action shortenOthers)
    {
        if (Buffs.Has(BuffKind.Equivalence))
            return; // nothing more is made of an injury while Equivalence is there
        if (!Buffs.Has(BuffKind.Equilibrium))
            return;

        // Injuries that are already running are shortened once, at the moment Equivalence begins.
        shortenOthers();
        Start();
    }

    private static void Start()
    {
        // Starts with a placeholder of 1 s. Tick sets the real length from the injuries on its
        // next run.
        if (Buffs.Add(BuffKind.Equivalence, 1f) == null)
            return;

        healPending = 0f;
        // The first heal comes one interval after the start. The interval is never shorter than
        // 0.5 s.
        nextHeal = Time.time + Mathf.Max(0.5f, C.EquivalenceHealEvery.Value);
    }

    internal static void Tick(PlayerControllerB player)
    {
        if (C == null)
            return;

        var infected = Infection.Shown(player);
        // Becoming infected under Equilibrium starts Equivalence too.
        if (infected && !wasInfected && Buffs.Has(BuffKind.Equilibrium) &&
            !Buffs.Has(BuffKind.Equivalence))
            Start();
        wasInfected = infected;

        var running = Buffs.Get(BuffKind.Equivalence);
        if (running == null)
            return;

        // Equivalence lasts as long as the longest injury.
        var left = FrailtyBridge.Installed ? FrailtyBridge.LongestInjury() : 0f;
        // While infected, it lasts at least as long as Equilibrium.
        if (infected)
            left = Mathf.Max(left, Buffs.Get(BuffKind.Equilibrium)?.Left ?? 0f);
        if (left <= 0.05f)
        {
            Buffs.Remove(BuffKind.Equivalence);
            return;
        }
        Buffs.SetLeft(running, left);

        if (Time.time < nextHeal)
            return;

        nextHeal = Time.time + Mathf.Max(0.5f, C.EquivalenceHealEvery.Value);
        // For example, with a heal of 0.4 every 3 s, healPending goes 0.4, 0.8, 1.2. The third
        // tick heals 1 point and keeps 0.2. The 0.001 lets a float sum just under a whole number
        // still count.
        healPending += Mathf.Max(0f, C.EquivalenceHeal.Value);
        var healed = Mathf.FloorToInt(healPending + 0.001f);
        if (healed <= 0)
            return;

        healPending -= healed;
        Buffs.GiveHealth(player, healed, true, false);
    }

    /// <summary>
    /// Records whether the player is already infected when Equilibrium starts, so only an infection
    /// that comes on afterwards starts Equivalence.
    /// </summary>
    internal static void EquilibriumStarted(PlayerControllerB player)
    {
        Infection.SearchNow();
        wasInfected = Infection.Shown(player);
    }

    internal static void Reset()
    {
        healPending = 0f;
        wasInfected = false;
    }

    // ---- infection ---------------------------------------------------------------------------

    internal static void TryPatch(Harmony harmony)
    {
        // A failure is only logged, and infection then grows at its normal speed.
        try
        {
            // The game's infection growth: what it adds to the meters is scaled down while
            // Equivalence runs.
            var method = AccessTools.Method(typeof(CadaverGrowthAI), "ProgressPlayerInfections");
            if (method == null)
            {
                Plugin.Log.LogWarning("The game's infection code changed: Equivalence can't slow the infection.");
                return;
            }

            // The finalizer runs even if the original method throws, so slowed is always cleared.
            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(Kosher), nameof(GrowthPrefix)),
                finalizer: new HarmonyMethod(typeof(Kosher), nameof(GrowthFinalizer)));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Equivalence infection patch: {e.Message}");
        }
    }

    // The infection the prefix saw, and its meters before the update.
    private static PlayerInfection slowed;
    private static float infectionBefore;
    private static float burstBefore;

    private static void GrowthPrefix(CadaverGrowthAI __instance)
    {
        // Cleared on every call, so an infection seen on an earlier call is never scaled.
        slowed = null;

        if (!Buffs.Has(BuffKind.Equivalence))
            return;

        var infection = Infection.Local(__instance);
        if (infection == null || !infection.infected)
            return;

        slowed = infection;
        infectionBefore = infection.infectionMeter;
        burstBefore = infection.burstMeter;
    }

    private static void GrowthFinalizer()
    {
        var infection = slowed;
        slowed = null;
        if (infection == null)
            return;

        var scale = DebuffScale;

        // Only growth is scaled, and a meter that has reached full is left alone.
        if (infection.infectionMeter > infectionBefore && infection.infectionMeter < 1f)
            infection.infectionMeter = infectionBefore + (infection.infectionMeter - infectionBefore) * scale;
        if (infection.burstMeter > burstBefore && infection.burstMeter < 1f)
            infection.burstMeter = burstBefore + (infection.burstMeter - burstBefore) * scale;
    }
}
