/*
 * Holds the local player's active buffs, at most one per kind, and turns them into the multipliers
 * that movement, stamina, damage and melee code read. Add starts or extends a buff. Tick uses
 * Time.deltaTime, so it expects one call per frame with the player: it drips queued healing into
 * health, drops expired buffs and starts a sugar crash after a rush. The multiplier methods change
 * nothing and are worked out again from the dictionary and the config on every call. All of this
 * state is static, so every caller sees the same set.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace Drinkable
{
    // Every status effect; the names are seen at run time (icon names, status ids, default titles).
    public enum BuffKind
    {
        Adapted,
        Adrenaline,
        BigBurp,
        Brawn,
        CheeseSense,
        Chill,
        ColdOne,
        CrewSense,
        DangerSense,
        Dehydration,
        Drunk,
        Endurance,
        Equilibrium,
        Equivalence,
        Exquisite,
        FizzJump,
        HotStuff,
        Hydration,
        Hyponatremia,
        LockedIn,
        Lucky,
        Party,
        SecondWind,
        SharpSight,
        Silent,
        Spring,
        Staggering,
        SugarCrash,
        SugarMend,
        SugarRush,
        Swift,
        Tipsy,
        WebRush,
        WellMakeIt,
        Wobbly,
    }

    // One active buff.
    //
    // `end` and `length` are the clock: `end` is when it runs out, `length` how long it was given for.
    public class Buff
    {
        public BuffKind kind;
        /// <summary>
        /// A Time.time timestamp, not a duration.
        /// </summary>
        public float end;
        public float length;

        // Healing spread over the buff's lifetime.
        public float healLeft;     // still to heal
        /// <summary>
        /// Carries the fractional part between frames, because health only changes in whole points.
        /// </summary>
        public float healPending;  // healed, but not yet a whole point

        // The sugar crash that follows when the rush runs out.
        public float crashAfter;   // seconds; 0 = none

        public float damage;
        public int count;

        public bool linger;
        /// <summary>
        /// Clamped at zero, so after the end time Heal still divides by a non-negative value.
        /// </summary>
        public float Left => Mathf.Max(0, end - Time.time);

        /// <summary>
        /// Starts at 1. The Adrenaline speed lookup and Well Make It's damage reduction read it,
        /// and tier 2 picks the carry-body reduction.
        /// </summary>
        public int tier = 1;
    }

    public static class Buffs
    {
        public static IEnumerable<Buff> All => active.Values;

        /// <summary>
        /// Keyed by kind, so adding a kind that is already active updates the existing Buff rather
        /// than stacking a second one.
        /// </summary>
        private static readonly Dictionary<BuffKind, Buff> active = new Dictionary<BuffKind, Buff>();

        /// <summary>
        /// Counts health points given since the last Frailty sync, so syncs are sent in batches
        /// rather than once per point.
        /// </summary>
        private static int healedSinceSync;     // ShareHealth coalesces (Frailty)
        /// <summary>
        /// Reused every tick; expired buffs are gathered here first because removing from the
        /// dictionary while enumerating it would throw.
        /// </summary>
        private static readonly List<Buff> expired = new List<Buff>();

        private static SodaConfig C => SodaConfig.Instance;

        public static bool Has(BuffKind k) => active.ContainsKey(k);
        public static Buff Get(BuffKind k) => active.TryGetValue(k, out var b) ? b : null;

        // Add a timed buff, or keep the longer of the two.
        public static Buff Add(BuffKind k, float seconds)
        {
            // A zero or negative duration adds nothing and returns null, so callers have to handle
            // null.
            if (seconds <= 0) return null;
            // An existing buff is only lengthened, never shortened. With 10 s left, Add(30) sets
            // end to now+30 and length to 30, while Add(5) leaves it unchanged.
            if (!active.TryGetValue(k, out var b))
            {
                b = new Buff { kind = k, end = Time.time + seconds, length = seconds };
                active[k] = b;
            }
            else if (b.Left < seconds) { b.end = Time.time + seconds; b.length = seconds; }
            return b;
        }

        public static void Remove(BuffKind k) => active.Remove(k);

        // Set the remainder by hand (the debug command).
        public static void SetLeft(Buff b, float seconds)
        {
            // The length is kept at least as large as the new remainder.
            b.end = Time.time + seconds;
            b.length = Mathf.Max(b.length, seconds);
        }

        public static void Clear()
        {
            active.Clear();
            // Kosher keeps its own state, which is reset along with the buffs.
            Kosher.Reset();
        }

        /// <summary>
        /// This list of kinds must match what ClearDebuffs removes.
        /// </summary>
        public static bool IsDebuff(BuffKind k) => k switch
        {
            BuffKind.SugarCrash or BuffKind.Hyponatremia or BuffKind.Dehydration or BuffKind.Wobbly or BuffKind.Staggering => true,
            _ => false,
        };

        public static void ClearDebuffs()
        {
            Remove(BuffKind.SugarCrash); Remove(BuffKind.Hyponatremia); Remove(BuffKind.Dehydration);
            Remove(BuffKind.Wobbly); Remove(BuffKind.Staggering);
        }

        internal static void Tick(PlayerControllerB player)
        {
            // With no buffs active, Tick returns at once, so Kosher.Tick does not run either.
            if (active.Count == 0) return;
            // Clearing also throws away any healing still queued on the buffs.
            if (player.isPlayerDead) { Clear(); return; } // a dead player keeps no buffs

            float dt = Time.deltaTime;

            Kosher.Tick(player);

            expired.Clear();
            foreach (var b in active.Values)
            {
                // Healing runs before the expiry check, so on a buff's last frame Heal pays out
                // everything that remains before the buff is dropped.
                if (b.healLeft > 0 || b.healPending > 0) Heal(player, b, dt);
                if (Time.time >= b.end) expired.Add(b);
            }

            foreach (var b in expired)
            {
                // The expired rush is removed before the Has checks below, so it cannot block its
                // own crash. If SugarRush expires while WebRush is still on, no crash starts.
                active.Remove(b.kind);
                // A rush running out brings the crash, unless another rush is still on.
                if (b.kind == BuffKind.SugarRush || b.kind == BuffKind.WebRush)
                    if (b.crashAfter > 0 && C.SugarCrash.Value && !Has(BuffKind.SugarRush) && !Has(BuffKind.WebRush))
                        Add(BuffKind.SugarCrash, b.crashAfter);
            }
        }

        /// <summary>
        /// Spreads the remaining heal evenly over the time left. For example, 30 HP with 10 s left
        /// gives 3 HP/s; at dt 0.02 each frame queues 0.06, and a point is given roughly every 17
        /// frames. The 0.05 s floor avoids dividing by zero once Left reaches 0.
        /// </summary>
        private static void Heal(PlayerControllerB player, Buff b, float dt)
        {
            // What remains is spread evenly over the time the buff has left.
            float rate = b.healLeft / Mathf.Max(0.05f, b.Left);
            float take = Mathf.Min(b.healLeft, rate * dt);
            // On the final frame, or when less than 0.01 would remain, everything left is taken so
            // no sliver of healing is stranded.
            if (Time.time + dt >= b.end || b.healLeft - take < 0.01f) take = b.healLeft;
            b.healLeft -= take;
            b.healPending += take;

            // Whole points only while healing remains; on the last step the remainder is rounded.
            int add;
            if (b.healLeft <= 0)
            {
                // On the last step the remainder is rounded, so 0.4 pending is lost and 0.6 gives
                // one point.
                b.healLeft = 0; add = Mathf.RoundToInt(b.healPending); b.healPending = 0;
                if (add <= 0) return;
            }
            else
            {
                // The 0.001 margin lets a float sum such as 0.9999 count as a whole point.
                add = Mathf.FloorToInt(b.healPending + 0.001f);
                if (add <= 0) return;
                b.healPending = Mathf.Max(0, b.healPending - add);
            }
            // Flagging the last point forces a Frailty sync, even if fewer than 5 points have
            // gathered.
            GiveHealth(player, add, false, last: b.healLeft < 1f);
        }

        internal static void GiveHealth(PlayerControllerB player, int n, bool evenWhileBleeding, bool last = false)
        {
            // At full health nothing is given and nothing is counted toward a sync.
            if (n <= 0 || player.health >= 100) return;
            player.health = Mathf.Min(100, player.health + n);
            if (evenWhileBleeding && FrailtyBridge.Installed) FrailtyBridge.AcceptHealth();
            HUDManager.Instance.UpdateHealthUI(player.health, false);
            // The critically injured state is cleared once health reaches 20 or more.
            if (player.health >= 20 && player.criticallyInjured) player.MakeCriticallyInjured(false);
            healedSinceSync += n;
            // Syncs after 5 points have gathered, on reaching 100, or on the last point. For
            // example, four single points wait and the fifth triggers the sync.
            if (healedSinceSync >= 5 || player.health >= 100 || last)
            {
                healedSinceSync = 0;
                if (FrailtyBridge.Installed) FrailtyBridge.SyncHealth(player);
            }
        }

        /// <summary>
        /// Bonuses are percentages. With rush 20 and web 10, the default gives 1.2 × 1.1 = 1.32,
        /// while balanced mode gives 1.2. Tipsy counts half of Drunk, Hyponatremia with HypoSlow 25
        /// then multiplies by 0.75, and Beer.SlipSpeedFix is applied last.
        /// </summary>
        public static float SpeedMul()
        {
            // The bonuses multiply by default. With speed balancing on, only the highest bonus on you counts.
            float rush = Buffs.Has(BuffKind.SugarRush) ? C.RushSpeed.Value : 0;
            float web  = Buffs.Has(BuffKind.WebRush)   ? C.WebSpeed.Value  : 0;
            float swift = Buffs.Has(BuffKind.Swift)     ? C.GenericSpeed.Value : 0;
            float exq  = Buffs.Has(BuffKind.Exquisite)  ? C.ExqSpeed.Value : 0;
            var ad = Buffs.Get(BuffKind.Adrenaline);
            float adr  = ad != null ? Kosher.AdrenalineSpeed(ad.tier) : 0;
            float party= Buffs.Has(BuffKind.Party)      ? Party.SpeedPct : 0;
            float booze = Buffs.Has(BuffKind.Drunk) ? C.DrunkSpeed.Value : Buffs.Has(BuffKind.Tipsy) ? C.DrunkSpeed.Value / 2 : 0;

            float m = 1f;
            if (C.SpeedBalance.Value)
            {
                // In balanced mode, negative values are floored to 0 by the Max below; in
                // multiplied mode a negative bonus lowers speed.
                float best = Mathf.Max(rush, Mathf.Max(web, Mathf.Max(swift, Mathf.Max(exq, Mathf.Max(adr, Mathf.Max(party, booze))))));
                m *= 1 + Mathf.Max(0, best) / 100;
            }
            else
                m *= (1 + rush / 100) * (1 + web / 100) * (1 + swift / 100) * (1 + exq / 100)
                   * (1 + adr / 100) * (1 + party / 100) * (1 + booze / 100);
            if (Buffs.Has(BuffKind.Hyponatremia)) m *= 1 - (C.HypoSlow.Value / 100);
            m *= Beer.SlipSpeedFix;
            return m;
        }

        /// <summary>
        /// Jump bonuses always multiply, because speed balancing does not apply here. Drunk takes
        /// precedence over Tipsy, which counts half.
        /// </summary>
        public static float JumpMul()
        {
            float m = 1f;
            if (Buffs.Has(BuffKind.SugarRush))   { m *= 1 + C.RushJump.Value / 100;     }
            if (Buffs.Has(BuffKind.WebRush))     { m *= 1 + C.WebJump.Value / 100;      }
            if (Buffs.Has(BuffKind.Spring))      { m *= 1 + (C.GenericJump.Value) / 100; }
            if (Buffs.Has(BuffKind.Exquisite))   { m *= 1 + C.ExqJump.Value / 100;      }
            if (Buffs.Has(BuffKind.Drunk))
                m *= 1 + C.DrunkJump.Value / 100;
            else if (Buffs.Has(BuffKind.Tipsy))
                m *= 1 + C.DrunkJump.Value / (2 * 100);
            if (Buffs.Has(BuffKind.Hyponatremia)) m *= 1f - (C.HypoSlow.Value / 100);
            return m;
        }

        public static float ClimbMul()
        {
            float c = 1f;
            if (Buffs.Has(BuffKind.Exquisite)) { c *= 1 + C.ExqClimb.Value / 100; }
            if (Buffs.Has(BuffKind.LockedIn)) { c *= 1 + C.LockedClimb.Value / 100; }
            return c;
        }

        /// <summary>
        /// Hydration and ColdOne values are used directly as factors, while the rest are
        /// percentages. SugarCrash with CrashRefill 50 halves the result.
        /// </summary>
        public static float RefillMul()
        {
            float r = 1f;
            if (Buffs.Has(BuffKind.Hydration)) { r *= C.HydrationRefill.Value; }
            if (Buffs.Has(BuffKind.ColdOne))   { r *= C.ColdOneRefill.Value; }
            if (Buffs.Has(BuffKind.SugarMend)) { r *= 1 + C.MendRefill.Value / 100; }
            if (Buffs.Has(BuffKind.SecondWind)){ r *= 1 + C.GenericRefill.Value / 100; }
            if (Buffs.Has(BuffKind.Party))       { r *= 1 + Party.RefillPct / 100; }
            if (Buffs.Has(BuffKind.Chill))       { r *= 1 + C.ChillRefill.Value / 100; }
            if (Buffs.Has(BuffKind.Exquisite)) { r *= 1 + C.ExqRefill.Value / 100; }
            if (Buffs.Has(BuffKind.SugarCrash))  { r *= 1 - C.CrashRefill.Value / 100; }
            return r;
        }

        // No drain at all while Adrenaline is up.
        public static float DrainMul()
        {
            // A zero factor means no stamina drain at all, whatever other buffs are active.
            if (Buffs.Has(BuffKind.Adrenaline)) return 0f;
            float d = 1f;
            if (Buffs.Has(BuffKind.Endurance)) { d *= 1 - C.GenericEndurance.Value / 100; }
            if (Buffs.Has(BuffKind.Hyponatremia)) { d *= 1 + C.HypoDrain.Value / 100; }
            return d;
        }
        
        /// <summary>
        /// Takes the larger of the two reductions rather than adding them, clamped to 0–1. Brawn 30
        /// and Drunk 20 give 0.3.
        /// </summary>
        public static float CarryReduce()
        {
            float b = Buffs.Has(BuffKind.Brawn) ? C.BrawnCarry.Value : 0;
            float d = Buffs.Has(BuffKind.Drunk) ? C.DrunkCarry.Value
                    : Buffs.Has(BuffKind.Tipsy) ? C.DrunkCarry.Value / 2 : 0;
            return Mathf.Clamp01(Mathf.Max(b, d) / 100);
        }

        /// <summary>
        /// Each reduction is clamped to 0–100% and the reductions multiply. A 20% and a 50%
        /// reduction give 0.8 × 0.5 = 0.4 damage taken.
        /// </summary>
        public static float DamageMul()
        {
            float m = 1f;
            if (Buffs.Has(BuffKind.Equivalence))
                m *= 1 - Mathf.Clamp01(C.EquivalenceReduction.Value / 100);
            if (Buffs.Has(BuffKind.Tipsy) || Buffs.Has(BuffKind.Drunk))
                m *= 1 - Mathf.Clamp01(C.BeerReduction.Value / 100);
            // Well Make It's reduction depends on its tier.
            var w = Buffs.Get(BuffKind.WellMakeIt);
            if (w != null) m *= 1 - Mathf.Clamp01((w.tier == 2 ? C.CarryBodyReduction.Value : C.BodyReduction.Value) / 100);
            return m;
        }

        // The bigger of the two swings; 1x when neither is up.
        public static float MeleeMul() => Mathf.Max(Buffs.Has(BuffKind.Brawn) ? C.BrawnMelee.Value : 1, Buffs.Has(BuffKind.Drunk) ? C.DrunkMelee.Value : 1);

        /// <summary>
        /// Added to the field of view rather than multiplied; 0 without SharpSight.
        /// </summary>
        public static float FovAdd() => Buffs.Has(BuffKind.SharpSight) ? C.SharpFov.Value : 0;
    }
}
