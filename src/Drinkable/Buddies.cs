/*
 * Grants companion buffs that depend on CrewSense, keeping their time in step with it. Every 0.5
 * s, Tick checks for live crew within CrewRange, any part of a dead body in range, and whether the
 * player is carrying a ragdoll. It then sets Chill and WellMakeIt to the CrewSense time left.
 * While Chill is active, insanity drains every frame and health rises in ticks up to a cap. Losing
 * CrewSense or dying removes both buffs at once.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Drinkable;

// CREW SENSE: nearby breathing crew gives chill - calmer nerves and a slow heal.
// WELL MAKE IT: dead bodies near you bring composure - and a stronger version when
// you're actually carrying one.
internal static class Buddies
{
    private static SodaConfig C => SodaConfig.Instance;
    /// <summary>
    /// nextCheck throttles the proximity scan; nextHeal holds the next heal time.
    /// </summary>
    private static float nextCheck, nextHeal;

    internal const float ChillLinger = 3f;

    internal static void Tick(PlayerControllerB me)
    {
        var crew = Buffs.Get(BuffKind.CrewSense);
        if (crew == null || me.isPlayerDead || C == null)
        {
            // Removing both buffs here keeps them from outliving CrewSense or carrying over after
            // death; the heal clock is pushed here too, as it is outside Chill below.
            Buffs.Remove(BuffKind.Chill);
            Buffs.Remove(BuffKind.WellMakeIt);
            if (C != null) nextHeal = Time.time + Mathf.Max(0.5f, C.ChillHealEvery.Value);
            return;
        }

        if (Time.time >= nextCheck)
        {
            nextCheck = Time.time + 0.5f;

            // Squared range, matching the sqrMagnitude comparisons below.
            float range2 = C.CrewRange.Value * C.CrewRange.Value;
            bool nearCrew = false, nearBody = false;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p == me)
                    continue;
                // Live, present crew: "breathing".
                if (!p.isPlayerDead && p.isPlayerControlled &&
                    (p.transform.position - me.transform.position).sqrMagnitude <= range2)
                    nearCrew = true;
                // A dead body counts wherever its parts are.
                if (p.isPlayerDead && p.deadBody != null && !p.deadBody.deactivated &&
                    BodyNear(p.deadBody, me.transform.position, range2))
                    nearBody = true;
            }
            // Carrying a body gives the stronger version.
            bool carrying = me.currentlyHeldObjectServer is RagdollGrabbableObject;

            SetChill(nearCrew, crew);
            // Carrying a body is enough on its own, even with no body nearby; carrying gives tier
            // 2, while only being near a body gives tier 1.
            Set(BuffKind.WellMakeIt, nearBody || carrying, crew, carrying ? 2 : 1);
        }

        // While chilled: calm down and heal slowly.
        if (Buffs.Has(BuffKind.Chill))
        {
            // Insanity drains.
            me.insanityLevel = Mathf.Max(0f, me.insanityLevel - Mathf.Max(0f, C.ChillCalm.Value) * Time.deltaTime);
            // Outside Chill, nextHeal keeps being pushed one interval ahead, so the first heal
            // comes a full interval after Chill starts.
            if (Time.time >= nextHeal)
            {
                // The interval has a floor of 0.5 s; for example, ChillHealEvery 0.2 becomes 0.5.
                // It is set before the bleeding check, so a heal skipped while bleeding waits a
                // full interval.
                nextHeal = Time.time + Mathf.Max(0.5f, C.ChillHealEvery.Value);
                // Example: ChillHealMax 80, health 75 and ChillHeal 10 give a headroom of 5 and a
                // tick of 5; health at or above the cap gives no heal.
                int headroom = Mathf.RoundToInt(C.ChillHealMax.Value) - me.health;
                int tick = Mathf.Min(Mathf.RoundToInt(C.ChillHeal.Value), headroom);
                if (tick > 0)
                {
                    // Not while Frailty says you're bleeding.
                    if (FrailtyBridge.Installed && FrailtyBridge.Bleeding()) return;
                    Buffs.GiveHealth(me, tick, false, false);
                }
            }
        }
        else nextHeal = Time.time + Mathf.Max(0.5f, C.ChillHealEvery.Value);
    }

    /// <summary>Average of body-part positions - bodies can be torn apart across a room.</summary>
    internal static Vector3 BodyPosition(DeadBodyInfo body)
    {
        // Averages only the non-null parts; with parts at x=0 and x=10 the result is x=5. With no
        // parts, or only null ones, it falls back to the body's own position.
        if (body.bodyParts != null && body.bodyParts.Length > 0)
        {
            var sum = Vector3.zero;
            int n = 0;
            foreach (var r in body.bodyParts)
            {
                if (r != null) { sum += r.position; n++; }
            }
            if (n > 0) return sum / n;
        }
        return body.transform.position;
    }

    /// <summary>
    /// True when any single part is in range, so a scattered body counts if any piece is near; the
    /// root position is checked last.
    /// </summary>
    private static bool BodyNear(DeadBodyInfo body, Vector3 from, float r2)
    {
        if (body.bodyParts != null)
            foreach (var r in body.bodyParts)
                if (r != null && (r.position - from).sqrMagnitude <= r2)
                    return true;
        return (body.transform.position - from).sqrMagnitude <= r2;
    }

    private static void SetChill(bool near, Buff crew)
    {
        var b = Buffs.Get(BuffKind.Chill);
        if (near)
        {
            // A new Chill starts with the crew buff's remaining time.
            b ??= Buffs.Add(BuffKind.Chill, crew.Left);
            if (b == null) return;
            Buffs.SetLeft(b, crew.Left);
            b.length = crew.length; // matches the crew buff's length
            // Returning to crew cancels any linger that had started.
            b.linger = false;
        }
        else if (b != null && !b.linger)
        {
            // Crew walked off: linger briefly (bounded by the crew's remaining time).
            b.linger = true;
            b.length = ChillLinger;
            // Example: with 10 s of CrewSense left, Chill ends 3 s later; with 1 s left, it ends
            // after 1 s.
            b.end = Time.time + Mathf.Min(ChillLinger, crew.Left);
        }
    }

    private static void Set(BuffKind k, bool on, Buff crew, int tier)
    {
        if (!on)
        {
            Buffs.Remove(k);
            return;
        }
        // Runs on every check, so SetLeft keeps this buff's remaining time equal to CrewSense's.
        var b = Buffs.Add(k, crew.Left);
        if (b == null) return;
        Buffs.SetLeft(b, crew.Left);
        b.length = crew.length;
        b.tier = tier; // this buff's own scaling, independent of the Crewsman's tier
    }
}
