/*
 * Turns status effects into HUD text, icons and colours, and applies their gameplay effects to the
 * local player by patching PlayerControllerB. The Update prefix ticks the statuses, undoes the
 * previous frame's field-of-view offset, and scales speed, jump, climb and carry weight for the
 * game's own Update. The matching finalizer puts those values back, keeps any change the game made
 * in between, and reapplies an eased field-of-view offset. The LateUpdate prefix records stamina
 * and lightens carry weight; the postfix restores the weight and rescales the stamina change.
 * Because each prefix and its partner share static fields, they must pair up within one frame.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Drinkable
{
    // Names, descriptions, icons and colours of each status effect.
    internal static class BuffInfo
    {
        /// <summary>
        /// The palette that Color picks from.
        /// </summary>
        internal static readonly Color Gold = new Color(1f, 0.72f, 0.11f);
        internal static readonly Color Cyan = new Color(0f, 0.86f, 1f);
        internal static readonly Color Green = new Color(0.35f, 1f, 0.45f);
        internal static readonly Color Pink = new Color(1f, 0.55f, 0.75f);
        internal static readonly Color Purple = new Color(0.75f, 0.5f, 1f);
        internal static readonly Color Red = new Color(1f, 0f, 0.216f);

        /// <summary>
        /// Any kind without its own case shows its enum name.
        /// </summary>
        internal static string Title(BuffKind k)
        {
            switch (k)
            {
                case BuffKind.SugarRush: return "Sugar Rush";
                case BuffKind.WebRush: return "Sugar Rush+";
                case BuffKind.SugarCrash: return "Sugar Crash";
                case BuffKind.Hydration: return "Hydration";
                case BuffKind.Dehydration: return "Dehydration";
                case BuffKind.SugarMend: return "Sugar Mend";
                case BuffKind.Brawn: return "Brawn";
                case BuffKind.Swift: return "Swift";
                case BuffKind.Spring: return "Spring";
                case BuffKind.SecondWind: return "Second Wind";
                case BuffKind.Endurance: return "Endurance";
                case BuffKind.Hyponatremia: return "Hyponatremia";
                case BuffKind.Equilibrium: return "Equilibrium";
                case BuffKind.Adrenaline: return "Adrenaline";
                case BuffKind.Equivalence: return "Equivalence";
                case BuffKind.SharpSight: return "Sharp Sight";
                case BuffKind.Exquisite: return "Exquisite";
                case BuffKind.CheeseSense: return "Cheese Sense";
                case BuffKind.Adapted: return "Adapted";
                case BuffKind.Silent: return "Silent";
                case BuffKind.ColdOne: return "Cold One";
                case BuffKind.Tipsy: return "Tipsy";
                case BuffKind.Drunk: return "Drunk";
                case BuffKind.Wobbly: return "Wobbly";
                case BuffKind.Staggering: return "Staggering";
                case BuffKind.BigBurp: return "Big Burp";
                case BuffKind.FizzJump: return "Fizz Jump";
                case BuffKind.Lucky: return "Lucky";
                case BuffKind.DangerSense: return "Danger Sense";
                case BuffKind.CrewSense: return "Crew Sense";
                case BuffKind.LockedIn: return "Locked In";
                case BuffKind.Party: return "Party";
                case BuffKind.HotStuff: return "Hot Stuff";
                case BuffKind.Chill: return "Chill";
                case BuffKind.WellMakeIt: return "We'll Make It";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Adrenaline adds its tier, so tier 3 reads "Adrenaline III", and Big Burp adds its count,
        /// so a count of 2 reads "Big Burp (2)".
        /// </summary>
        internal static string Title(Buff b)
        {
            switch (b.kind)
            {
                case BuffKind.Adrenaline: return Title(b.kind) + " " + Roman(b.tier);
                case BuffKind.BigBurp: return Title(b.kind) + " (" + b.count + ")";
                default: return Title(b.kind);
            }
        }

        // 1 or less = I, 2 = II, 3 = III, otherwise IV (the max tier).
        private static string Roman(int tier)
        {
            if (tier <= 1)
            {
                return "I";
            }

            switch (tier)
            {
                case 2: return "II";
                case 3: return "III";
                default: return "IV";
            }
        }

        internal static Sprite Icon(Buff b)
        {
            // Adrenaline above tier 1 uses a tiered icon name capped at 4, so tier 6 asks for
            // "Adrenaline_4"; every other case asks for the enum name.
            return Assets.Icon(b.kind == BuffKind.Adrenaline && b.tier > 1 ? "Adrenaline_" + Mathf.Min(b.tier, Kosher.MaxTier) : b.kind.ToString());
        }

        /// <summary>
        /// Some texts are built at call time: Equilibrium depends on FrailtyBridge.Installed, Big
        /// Burp includes Burp.KeyName, and Party depends on Party.IsHost. Kinds without a case
        /// return an empty string.
        /// </summary>
        internal static string Description(BuffKind k)
        {
            switch (k)
            {
                case BuffKind.SugarRush: return "The sugar hits: you move a bit faster and jump a bit higher. A Sugar Crash may follow.";
                case BuffKind.WebRush: return "A bigger sugar high: you move faster and jump higher for longer. A longer Sugar Crash may follow.";
                case BuffKind.SugarCrash: return "The sugar wears off: your stamina refills slower.";
                case BuffKind.SugarMend: return "Sweet and soothing: you slowly heal over time and your stamina refills faster.";
                case BuffKind.Hydration: return "Fresh and cool: while you drink, your stamina refills much faster.";
                case BuffKind.Dehydration: return "Way too salty: while you drink, your stamina drains.";
                case BuffKind.Brawn: return "You feel strong: carried weight slows you down and tires you less, and melee hits deal much more damage.";
                case BuffKind.SharpSight: return "Eyes wide open: you see wider, and dark places are easier to see in.";
                case BuffKind.Exquisite: return "Pure luxury: you move faster, jump higher, climb faster and your stamina refills faster.";
                case BuffKind.CheeseSense: return "You can smell it: inside the facility you can tell where the nearest scrap and the nearest exit are.";
                case BuffKind.Adapted: return "You adapt to the weather: you don't sink in quicksand and lightning doesn't hit you.";
                case BuffKind.Equilibrium: return FrailtyBridge.Installed
                    ? "Calm and steady: getting hit can give you Adrenaline, and getting a debuff can give you Equivalence."
                    : "Calm and steady: getting hit can give you Adrenaline, and getting infected can give you Equivalence.";
                case BuffKind.Adrenaline: return "You were hit and adrenaline kicks in: you run faster and sprinting costs no stamina for a moment. The harder you're hit, the faster you go.";
                case BuffKind.Equivalence: return "Your body fights back: your debuffs last half as long (an infection grows half as fast), you take less damage and you slowly heal while they last.";
                case BuffKind.Swift: return "Light on your feet: you walk and run faster.";
                case BuffKind.Spring: return "A spring in your step: you jump higher.";
                case BuffKind.SecondWind: return "You catch your breath: your stamina refills faster.";
                case BuffKind.Endurance: return "You can keep going: sprinting drains less stamina.";
                case BuffKind.Hyponatremia: return "Too much Mystery Soda: you run slower, jump lower and sprinting costs more stamina.";
                case BuffKind.Silent: return "Hushed: your footsteps, landings and dropped items barely make a sound, so blind monsters only hear you up close.";
                case BuffKind.ColdOne: return "Ice cold: while you drink, your stamina refills very fast, and it's full when you finish.";
                case BuffKind.Tipsy: return "A little buzzed: a bit faster, higher jumps, carried weight slows you a little less, you take a bit less damage, paranoia creeps in slower, your voice carries further and Hoarding Bugs don't mind you.";
                case BuffKind.Drunk: return "Properly drunk: faster, higher jumps, carried weight slows you less, you take a bit less damage, paranoia stops creeping in, melee hits land harder, your voice carries much further and Hoarding Bugs don't mind you.";
                case BuffKind.Wobbly: return "Loose legs: you slip and slide a little when you move.";
                case BuffKind.Staggering: return "You can barely walk straight: you slip and slide a lot.";
                case BuffKind.BigBurp: return "Full of gas: press " + Burp.KeyName + " to burp. Hoarding Bugs back off, a Snare Flea lets go and Spore Lizards run.";
                case BuffKind.FizzJump: return "Bubbles in your boots: jump once more in mid-air.";
                case BuffKind.DangerSense: return "A bad feeling: every few seconds you sense the monsters and traps around you, even through walls.";
                case BuffKind.CrewSense: return "You know where your crew is: your compass shows your teammates and the bodies of the ones who didn't make it. Near a teammate you Chill; near a fallen one, We'll Make It.";
                case BuffKind.LockedIn: return "Locked in: your scanner reaches farther, your hands work faster - picking things up, opening doors and climbing ladders - and turrets, landmines and spike traps don't notice you.";
                case BuffKind.Chill: return "Your crew is close: you calm down, your stamina refills a little faster and you slowly heal up to half health (not while you bleed).";
                case BuffKind.WellMakeIt: return "Not leaving them behind: near a fallen teammate's body you take less damage, and even less while you carry them.";
                case BuffKind.Party: return (Party.IsHost ? "You brought the party: you're faster and your stamina refills faster, the slime loves you and never hurts you." : "It's a party: you're faster and your stamina refills faster.") + " The more of your crew around you, the better.";
                case BuffKind.HotStuff: return "Too hot to handle: a monster that hits you is stunned for a moment and its hit hurts a bit less (it might even get burned). Spider webs burn away when you walk into them.";
                case BuffKind.Lucky: return "Fortune smiles on you: some hits miss you completely, and you may survive a blow that should kill you or slip out of a monster's grip (once).";
                default: return "";
            }
        }

        // The status's time left, or for We'll Make It its damage reduction.
        internal static string Value(Buff b)
        {
            SodaConfig c = SodaConfig.Instance;
            switch (b.kind)
            {
                // Chill shows a countdown only while it lingers; otherwise the text is empty.
                case BuffKind.Chill:
                    return b.linger ? Visuals.FormatTime(b.Left) : "";
                // Tier 2 and above shows the carrying reduction, and lower tiers show the plain
                // one; a value of 25.4 reads "25%", and a missing config reads "0%".
                case BuffKind.WellMakeIt:
                    return Mathf.RoundToInt(c == null ? 0f : (b.tier >= 2 ? c.CarryBodyReduction.Value : c.BodyReduction.Value)) + "%";
                default:
                    return Visuals.FormatTime(b.Left);
            }
        }

        // True in the last five seconds of a timed status.
        internal static bool Ending(Buff b)
        {
            // These two cases have no countdown on screen, so they never count as ending.
            if (b.kind == BuffKind.WellMakeIt || (b.kind == BuffKind.Chill && !b.linger))
            {
                return false;
            }

            return b.Left <= 5f;
        }

        /// <summary>
        /// Debuffs are red, and any kind without a case is gold.
        /// </summary>
        internal static Color Color(BuffKind k)
        {
            switch (k)
            {
                case BuffKind.SugarCrash:
                case BuffKind.Dehydration:
                case BuffKind.Hyponatremia:
                    return Red;
                case BuffKind.Wobbly:
                case BuffKind.Staggering:
                    return Red;
                case BuffKind.BigBurp:
                case BuffKind.Lucky:
                    return Green;
                case BuffKind.Silent:
                case BuffKind.DangerSense:
                    return Gold;
                case BuffKind.Party:
                    return Purple;
                case BuffKind.CrewSense:
                case BuffKind.Chill:
                    return Green;
                case BuffKind.LockedIn:
                    return Cyan;
                case BuffKind.HotStuff:
                    return Pink;
                case BuffKind.WellMakeIt:
                    return Gold;
                case BuffKind.Hydration:
                case BuffKind.Equilibrium:
                case BuffKind.Equivalence:
                case BuffKind.ColdOne:
                case BuffKind.FizzJump:
                    return Cyan;
                case BuffKind.SugarMend:
                    return Pink;
                case BuffKind.SharpSight:
                    return Cyan;
                case BuffKind.Exquisite:
                case BuffKind.CheeseSense:
                    return Purple;
                default:
                    return Gold;
            }
        }
    }

    // Applies speed/jump/climb/carry, stamina, field of view and damage effects to the local player.
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class BuffPatches
    {
        /// <summary>
        /// The key is logged only the first time it is added to the set, so an error that repeats
        /// every frame writes one log entry per key.
        /// </summary>
        internal static void Once(string key, Exception e)
        {
            if (logged.Add(key))
            {
                Plugin.Log.LogError(key + ": " + e);
            }
        }

        /// <summary>
        /// True only after UpdatePrefix has changed the movement fields this frame; UpdateFinalizer
        /// restores them only then.
        /// </summary>
        private static bool applied;
        /// <summary>
        /// Each saved/new pair holds the game's value and the value written over it, which Restore
        /// needs to tell a later change apart from ours.
        /// </summary>
        private static float savedSpeed;
        private static float newSpeed;
        private static float savedJump;
        private static float newJump;
        private static float savedClimb;
        private static float newClimb;
        private static float savedCarry;
        private static float newCarry;
        private static float lateCarrySaved;
        private static float lateCarryNew;
        private static bool lateCarry;
        /// <summary>
        /// -1 means no reading was taken this frame, and the LateUpdate postfix then leaves stamina
        /// alone.
        /// </summary>
        private static float staminaBefore = -1f;
        /// <summary>
        /// The offset currently added to the camera's field of view; it eases toward Buffs.FovAdd
        /// and is removed and added back every frame.
        /// </summary>
        private static float fovApplied;

        private static readonly HashSet<string> logged = new HashSet<string>();

        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static void UpdatePrefix(PlayerControllerB __instance)
        {
            // Reset before any early return, so the finalizer never restores values left from an
            // earlier frame.
            applied = false;
            if (!Local.Is(__instance) || SodaConfig.Instance == null)
            {
                return;
            }

            try
            {
                Buffs.Tick(__instance);
                NewDrinks.Tick(__instance);

                // The field-of-view change from the previous frame is undone before the game's own Update runs.
                if (fovApplied != 0f && __instance.gameplayCamera != null)
                {
                    // Removes last frame's offset so the game's Update sees the unmodified field
                    // of view.
                    __instance.gameplayCamera.fieldOfView -= fovApplied;
                }

                float speedMul = Buffs.SpeedMul();
                float jumpMul = Buffs.JumpMul();
                float climbMul = Buffs.ClimbMul();
                float carry = Buffs.CarryReduce();
                // With every multiplier neutral nothing is written, and applied stays false.
                if (speedMul == 1f && jumpMul == 1f && climbMul == 1f && carry == 0f)
                {
                    return;
                }

                savedSpeed = __instance.movementSpeed;
                newSpeed = savedSpeed * speedMul;
                __instance.movementSpeed = newSpeed;

                savedJump = __instance.jumpForce;
                // The force is scaled by the square root of the multiplier, so a jumpMul of 1.44
                // gives ×1.2; the floor of 0.01 limits the factor to at least ×0.1.
                newJump = savedJump * Mathf.Sqrt(Mathf.Max(0.01f, jumpMul));
                __instance.jumpForce = newJump;
                // When jumps are weakened, a fall value above the new force is cut down to it.
                if (jumpMul < 1f && __instance.fallValueUncapped > newJump)
                {
                    __instance.fallValueUncapped = newJump;
                }

                savedClimb = __instance.climbSpeed;
                newClimb = savedClimb * climbMul;
                __instance.climbSpeed = newClimb;

                savedCarry = __instance.carryWeight;
                // Only weight above 1 is reduced: 1.5 with a reduction of 0.4 becomes 1 + 0.5 ×
                // 0.6 = 1.3, and any value at or below 1 becomes exactly 1.
                newCarry = 1f + Mathf.Max(0f, savedCarry - 1f) * (1f - carry);
                __instance.carryWeight = newCarry;
                applied = true;
            }
            catch (Exception e)
            {
                Once("update", e);
            }
        }

        // Runs right after the game's own Update, which may have changed these values.
        [HarmonyPatch("Update")]
        [HarmonyFinalizer]
        private static void UpdateFinalizer(PlayerControllerB __instance)
        {
            // A Harmony finalizer runs even if the game's Update throws, so the restore below
            // still happens.
            if (!Local.Is(__instance))
            {
                return;
            }

            if (applied)
            {
                applied = false;
                __instance.movementSpeed = Restore(__instance.movementSpeed, savedSpeed, newSpeed);
                __instance.jumpForce = Restore(__instance.jumpForce, savedJump, newJump);
                __instance.climbSpeed = Restore(__instance.climbSpeed, savedClimb, newClimb);
                __instance.carryWeight = Restore(__instance.carryWeight, savedCarry, newCarry);
            }

            try
            {
                float fov = Buffs.FovAdd();
                // Moves the offset toward its target at 30 degrees per second, so a target of 15
                // is reached after 0.5 s.
                fovApplied = Mathf.MoveTowards(fovApplied, fov, 30f * Time.deltaTime);
                if (fovApplied != 0f && __instance.gameplayCamera != null)
                {
                    __instance.gameplayCamera.fieldOfView += fovApplied;
                }

                Visuals.Update(__instance);
            }
            catch (Exception e)
            {
                Once("visuals", e);
            }
        }

        // Keeps an adjustment someone else made while we had ours applied.
        private static float Restore(float now, float saved, float changed)
        {
            // If the field still holds our value, the saved value comes back. Otherwise the other
            // change is kept and our difference is removed: with saved 4.6 and ours 5.52, a
            // game-set 6 becomes 6 + (4.6 - 5.52) = 5.08.
            return !Mathf.Approximately(now, changed)
                ? now + (saved - changed)
                : saved;
        }

        [HarmonyPatch("LateUpdate")]
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static void LatePrefix(PlayerControllerB __instance)
        {
            // Both flags are cleared first, so the postfix does nothing for other players or when
            // this prefix returns early.
            staminaBefore = -1f;
            lateCarry = false;
            if (!Local.Is(__instance) || SodaConfig.Instance == null || Buffs.All == null)
            {
                return;
            }

            staminaBefore = __instance.sprintMeter;

            // Carried weight is reduced for the game's own LateUpdate and restored after it.
            float carry = Buffs.CarryReduce();
            if (carry > 0f)
            {
                lateCarrySaved = __instance.carryWeight;
                // Uses the same weight formula as UpdatePrefix.
                lateCarryNew = 1f + Mathf.Max(0f, lateCarrySaved - 1f) * (1f - carry);
                __instance.carryWeight = lateCarryNew;
                lateCarry = true;
            }
        }

        // Stamina: scale this frame's refill/drain after the game has done its own bookkeeping.
        [HarmonyPatch("LateUpdate")]
        [HarmonyPostfix]
        [HarmonyPriority(600)]
        private static void LatePostfix(PlayerControllerB __instance)
        {
            // The weight is restored before the stamina check, so it happens even when no stamina
            // reading was taken.
            if (lateCarry)
            {
                __instance.carryWeight = Restore(__instance.carryWeight, lateCarrySaved, lateCarryNew);
                lateCarry = false;
            }

            if (staminaBefore < 0f)
            {
                return;
            }

            try
            {
                // Only this frame's change is rescaled: from 0.5 to 0.52 with RefillMul 1.5 gives
                // 0.53, and a drop is scaled by DrainMul the same way; the result is clamped to
                // 0..1.
                float delta = __instance.sprintMeter - staminaBefore;
                if (delta > 0f)
                {
                    __instance.sprintMeter = Mathf.Clamp01(staminaBefore + (delta * Buffs.RefillMul()));
                }
                else if (delta < 0f)
                {
                    __instance.sprintMeter = Mathf.Clamp01(staminaBefore + (delta * Buffs.DrainMul()));
                }

                if (Buffs.Has(BuffKind.Dehydration))
                {
                    // Dehydration subtracts a further DehydrationDrain per second on top of the
                    // scaled change.
                    __instance.sprintMeter = Mathf.Clamp01(__instance.sprintMeter - (SodaConfig.Instance.DehydrationDrain.Value * Time.deltaTime));
                }
            }
            catch (Exception e)
            {
                Once("stamina", e);
            }

            staminaBefore = -1f;
        }

        // Damage taken is scaled by the active statuses; Adapted blocks a lightning strike's damage.
        [HarmonyPatch("DamagePlayer")]
        [HarmonyPrefix]
        [HarmonyPriority(600)]
        private static bool Damage(PlayerControllerB __instance, ref int damageNumber, bool fallDamage)
        {
            // Other players' damage passes through untouched.
            if (!Local.Is(__instance) || SodaConfig.Instance == null)
            {
                return true;
            }

            if (Lightning.Striking && Buffs.Has(BuffKind.Adapted))
            {
                // Returning false skips DamagePlayer, so the local player takes no damage during a
                // strike.
                return false;
            }

            float mul = Buffs.DamageMul();
            if (mul < 1f && damageNumber > 0)
            {
                // Only multipliers below 1 are applied, and the result is never below 1: 20 × 0.7
                // gives 14, and 1 × 0.3 still gives 1.
                damageNumber = Mathf.Max(1, Mathf.RoundToInt(damageNumber * mul));
            }

            // Kosher.Hit receives the already reduced amount, and only for hits that are not fall
            // damage and can hurt a living player, and only when FrailtyBridge is not installed.
            if (!FrailtyBridge.Installed && damageNumber > 0 && !fallDamage && !__instance.isPlayerDead && __instance.AllowPlayerDeath())
            {
                Kosher.Hit(damageNumber);
            }
            return true;
        }

        // Adapted: a lightning strike can't kill you.
        [HarmonyPatch("KillPlayer")]
        [HarmonyPrefix]
        [HarmonyPriority(600)]
        private static bool Kill(PlayerControllerB __instance)
        {
            // The kill is skipped only for the local player during a strike while Adapted is
            // active.
            return !Local.Is(__instance) || !Lightning.Striking || !Buffs.Has(BuffKind.Adapted);
        }

        // Adapted: quicksand doesn't drag you in.
        [HarmonyPatch("CheckConditionsForSinkingInQuicksand")]
        [HarmonyPostfix]
        private static void Quicksand(PlayerControllerB __instance, ref bool __result)
        {
            // Only a true result is changed, so the game's other reasons for not sinking stay as
            // they are.
            if (__result && Local.Is(__instance) && Buffs.Has(BuffKind.Adapted))
            {
                __result = false;
            }
        }
    }

    // Set while a lightning strike runs, so Adapted can tell its damage from other damage.
    [HarmonyPatch(typeof(StormyWeather), "LightningStrike")]
    internal static class Lightning
    {
        /// <summary>
        /// The finalizer clears this even if the strike throws, so the flag cannot stay set after
        /// it.
        /// </summary>
        internal static bool Striking;

        [HarmonyPrefix]
        private static void Prefix()
        {
            Striking = true;
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            Striking = false;
        }
    }
}
