/*
 * Maps a finished drink to its effects. Apply switches on the drink id and usually adds one timed
 * buff whose length comes from the config, while a few drinks start their own routines instead.
 * Healing carries over any healing left from an earlier swig. CureAll clears this mod's debuffs,
 * the companion mod's debuffs when that mod is installed, and the player's drunkness.
 */
using System;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;

namespace Drinkable;

internal static class Effects
{
    private static SodaConfig C => SodaConfig.Instance;

    internal static void Apply(PlayerControllerB player, DrinkDef d)
    {
        switch (d.id)
        {
            case DrinkId.RedSoda:
                // The crash length is attached to the new rush, and any crash still running is
                // removed.
                Buffs.Add(BuffKind.SugarRush, C.RushTime.Value).crashAfter = C.CrashTime.Value;
                Buffs.Remove(BuffKind.SugarCrash);
                break;
            case DrinkId.Web:
                Buffs.Add(BuffKind.WebRush, C.WebTime.Value).crashAfter = C.WebCrashTime.Value;
                Buffs.Remove(BuffKind.SugarCrash);
                break;
            case DrinkId.Alt:
                Heal(BuffKind.SugarMend, C.MendHeal.Value, C.MendTime.Value);
                break;
            case DrinkId.Generic:
                // Drinking this on top of a speed or stamina buff adds Hyponatremia before the
                // roll.
                if (Buffs.Has(BuffKind.Swift) || Buffs.Has(BuffKind.Spring) || Buffs.Has(BuffKind.SecondWind)
                    || Buffs.Has(BuffKind.Endurance))
                {
                    Buffs.Add(BuffKind.Hyponatremia, C.HypoTime.Value);
                }

                // A lucky few wake up cured; everyone else gets one of the good four.
                float roll = UnityEngine.Random.value;
                float cure = Mathf.Clamp01(C.GenericCureChance.Value);
                if (roll < cure)
                {
                    CureAll(player);
                }
                else
                {
                    BuffKind[] good = { BuffKind.Swift, BuffKind.Spring, BuffKind.SecondWind, BuffKind.Endurance };
                    // The part of the roll above the cure chance is spread across the four buffs.
                    // With a cure chance of 0.1 and a roll of 0.55, (0.55 - 0.1) / 0.9 * 4 = 2,
                    // which picks SecondWind. The 0.0001 floor avoids dividing by zero when the
                    // chance is 1, and the clamp keeps a roll of exactly 1 inside the array.
                    BuffKind kind = good[Mathf.Clamp((int)((roll - cure) / Mathf.Max(0.0001f, 1f - cure) * good.Length), 0, good.Length - 1)];
                    Buffs.Add(kind, C.GenericTime.Value);
                }
                break;
            case DrinkId.Jim:
                Buffs.Add(BuffKind.Brawn, C.BrawnTime.Value);
                break;
            case DrinkId.Sakura:
                Buffs.Add(BuffKind.SharpSight, C.SharpTime.Value);
                break;
            case DrinkId.Vanilla:
                Buffs.Add(BuffKind.Exquisite, C.ExqTime.Value);
                break;
            case DrinkId.Cheese:
                Buffs.Add(BuffKind.CheeseSense, C.CheeseTime.Value);
                break;
            case DrinkId.Morv:
                Buffs.Add(BuffKind.Adapted, C.AdaptedTime.Value);
                break;
            case DrinkId.Hush:
                Buffs.Add(BuffKind.Silent, C.SilentTime.Value);
                break;
            case DrinkId.Rocket:
                Buffs.Add(BuffKind.FizzJump, C.FizzJumpTime.Value);
                break;
            case DrinkId.Lucky:
                Buffs.Add(BuffKind.Lucky, C.LuckyTime.Value);
                break;
            case DrinkId.Belch:
                Burp.Start();
                break;
            case DrinkId.Hunch:
                Buffs.Add(BuffKind.DangerSense, C.HunchTime.Value);
                DangerSense.PingSoon();
                break;
            case DrinkId.Buddy:
                Buffs.Add(BuffKind.CrewSense, C.CrewTime.Value);
                break;
            case DrinkId.Focus:
                Buffs.Add(BuffKind.LockedIn, C.LockedTime.Value);
                break;
            case DrinkId.Party:
                Party.Start(player);
                break;
            case DrinkId.Pepper:
                Buffs.Add(BuffKind.HotStuff, C.HotTime.Value);
                break;
            case DrinkId.Beer:
                Beer.Drink();
                break;
            case DrinkId.Harvest:
                Buffs.Add(BuffKind.Equilibrium, C.EquiTime.Value);
                Kosher.EquilibriumStarted(player);
                break;
        }
    }

    private static void Heal(BuffKind kind, float hp, float seconds)
    {
        Buff b = Buffs.Get(kind);
        float carry = b != null ? b.healLeft : 0f; // a second swig keeps what is left of the first
        // The leftover healing is read before Add and written onto the buff Add returns. With 10
        // left over and a new swig of 25, the buff ends up holding 35.
        Buff added = Buffs.Add(kind, seconds);
        if (added != null)
        {
            added.healLeft = carry + hp;
        }
    }

    internal static void CureAll(PlayerControllerB player)
    {
        if (FrailtyBridge.Installed)
        {
            FrailtyBridge.CureAll();
        }

        Buffs.ClearDebuffs();
        CureVanillaTzp(player);
    }

    /// <summary>Clears vanilla drunkness as well.</summary>
    internal static void CureVanillaTzp(PlayerControllerB player)
    {
        // Both the drunkness level and its inertia are set to zero.
        player.drunkness = 0f;
        player.drunknessInertia = 0f;
    }
}
