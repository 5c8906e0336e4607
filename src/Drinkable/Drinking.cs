/*
 * Runs the drink action. TryUse decides whether a held item is one of the drinks and, for the
 * local holder, starts a coroutine. The coroutine plays the sound, adds a short buff and waits out
 * the drink time while checking that the bottle is still held. It then applies the drink's effects
 * and either despawns the bottle or leaves it empty. The static Busy flag blocks a second drink
 * while one is in progress.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace Drinkable;

internal static class Drinking
{
    internal static bool Busy;

    private static SodaConfig C => SodaConfig.Instance;

    // How long one drink takes.
    internal const float DrinkTime = 3.2f;

    internal static void SetTips(DrinkItem d)
    {
        try
        {
            // Disabled or empty bottles get an empty tip list, which removes the drink prompt.
            string[] tips = d.def.enabled() && !d.Empty ? new[] { DrinkDef.Tip } : new string[0];
            HUDManager.Instance.ChangeControlTipMultiple(tips, true, d.item.itemProperties);
        }
        catch
        {
        }
    }

    internal static bool TryUse(GrabbableObject item)
    {
        DrinkItem d = DrinkItem.For(item);
        // Returning false tells the caller the item is not a drink; every other path returns true,
        // even when nothing is drunk.
        if (d == null || !d.def.enabled())
        {
            return false;
        }

        if (Busy || d.Empty)
        {
            return true; // still one of ours, so the empty can is not thrown away
        }

        PlayerControllerB player = item.playerHeldBy;
        if (player == null || player != GameNetworkManager.Instance.localPlayerController || player.isPlayerDead)
        {
            return true; // only the local, living holder drinks
        }


        Runner.Run(Drink(player, d));
        return true;
    }

    private static IEnumerator Drink(PlayerControllerB player, DrinkItem d)
    {
        // Set before the first yield and cleared after the loop on every path, including
        // cancellation.
        Busy = true;
        GrabbableObject item = d.item;
        float time = Drinking.DrinkTime;

        // The drinking animation, and the sound before anything else happens.
        player.activatingItem = true;
        player.playerBodyAnimator.SetBool("useTZPItem", true);

        // Hush drinks make no noise that enemies can hear.
        bool silent = d.def.id == DrinkId.Hush;
        Sfx.Play(player);
        Net.SendDrink(item);

        if (!silent && C.NoiseRange.Value > 0f)
        {
            RoundManager.Instance.PlayAudibleNoise(item.transform.position, C.NoiseRange.Value, 0.5f, 0, item.isInElevator && StartOfRound.Instance.hangarDoorsClosed, 0);
        }

        // A buff that lasts only while drinking.
        BuffKind during = d.def.id == DrinkId.Harvest ? BuffKind.Dehydration
            : d.def.id == DrinkId.Beer ? BuffKind.ColdOne
            : BuffKind.Hydration;
        // Harvest gives Dehydration and Beer gives ColdOne for the length of the drink; every
        // other drink gives Hydration. The buff is removed after the loop whether or not the drink
        // finished.
        Buffs.Add(during, time);

        bool cancelled = false;
        // Time is summed from frame deltas, so at 60 frames a second the loop lasts about 192
        // frames; the checks run after each yield.
        for (float t = 0f; t < time; t += Time.deltaTime)
        {
            yield return null;

            if (player == null || player.isPlayerDead || item == null || item.playerHeldBy != player || item.isPocketed || player.currentlyHeldObjectServer != item)
            {
                cancelled = true; // dropped, pocketed, given away or cleared
                break;
            }
        }

        if (player != null)
        {
            player.playerBodyAnimator.SetBool("useTZPItem", false);
            player.activatingItem = false;
        }

        Buffs.Remove(during);
        Busy = false;

        // Effects are applied only when the drink finished and the player is alive.
        if (cancelled || player == null || player.isPlayerDead)
        {
            Sfx.Stop(player);
            yield break;
        }

        // A finished beer refills stamina.
        if (during == BuffKind.ColdOne)
        {
            player.sprintMeter = 1f;
        }

        // If an effect throws, the error is logged and the bottle is still consumed.
        try
        {
            Effects.Apply(player, d.def);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Drink effects: " + e);
        }

        Consume(player, d);
    }

    private static void Consume(PlayerControllerB player, DrinkItem d)
    {
        // Store bottles are used up; any other bottle is left empty, worth a share of its value.
        if (d.FromStore)
        {
            player.DespawnHeldObject();
            HUDManager.Instance?.ClearControlTips();
            return;
        }

        // The percent setting is clamped to 0 to 100 and the result never falls below 1. For
        // example, a scrap value of 80 with a 25 percent setting leaves an empty worth 20.
        int value = Mathf.Max(1, Mathf.RoundToInt(d.item.scrapValue * Mathf.Clamp01(C.EmptyValuePercent.Value / 100f)));
        Net.SendState(d.item, 1, value);
    }
}

internal static class Sfx
{
    internal static void Play(PlayerControllerB player)
    {
        if (player == null || player.itemAudio == null)
        {
            return;
        }

        // Without the clip, nothing is played or transmitted.
        AudioClip clip = Assets.Sound("Soda_Drink_tight");
        if (clip == null)
        {
            return;
        }

        player.itemAudio.PlayOneShot(clip);
        WalkieTalkie.TransmitOneShotAudio(player.itemAudio, clip, 1f);
    }

    internal static void Stop(PlayerControllerB player)
    {
    }
}
