/*
 * Drives beer's effects on top of the buff system. Drink swaps in the Tipsy and Wobbly or Drunk
 * and Staggering pair. The Update prefix and postfix lend the local player extra poison during his
 * update so the game sways him, then take it back. The postfix also sets voice range, pitch and
 * hiccups for every player, reading other players through Flags. The sanity prefix and postfix
 * shrink rises in insanity.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace Drinkable;

internal static class Beer
{
    private static SodaConfig C => SodaConfig.Instance;

    internal static void Drink()
    {
        float length = SodaConfig.Instance.BeerTime.Value;

        // A beer on top of tipsy or drunk gives the stronger pair; the old buffs are replaced.
        bool raise = Buffs.Has(BuffKind.Tipsy) || Buffs.Has(BuffKind.Drunk);
        // Old buffs go before the new pair is added; e.g. a second beer turns Tipsy and Wobbly
        // into Drunk and Staggering, and a third keeps Drunk with a fresh BeerTime.
        foreach (BuffKind old in new[] { BuffKind.Tipsy, BuffKind.Drunk, BuffKind.Wobbly, BuffKind.Staggering })
            Buffs.Remove(old);
        Buffs.Add(raise ? BuffKind.Drunk : BuffKind.Tipsy, length);
        Buffs.Add(raise ? BuffKind.Staggering : BuffKind.Wobbly, length);
    }

    // ---- lean-off-balance -------------------------------------------------

    // Poison is raised to the slip target for the length of the local player's Update, so the
    // game's own poison handling makes him sway, and put back afterwards.
    private static bool slipping;
    private static float slipSaved, slipNew;

    /// <summary>
    /// 1 unless a sway buff is active and the local player's poison is at or below zero, then a
    /// fixed 1.3333334.
    /// </summary>
    internal static float SlipSpeedFix
    {
        get
        {
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            if (C == null || local == null)
                return 1f;
            if (!(SlipTarget() > SlipFloor) || !(local.poison <= 0f))
                return 1f;
            return 1.3333334f;
        }
    }

    internal static void UpdatePrefix(PlayerControllerB __instance)
    {
        // Reset first, so a skipped prefix never lets the postfix restore stale values.
        slipping = false;
        if (!NewDrinks.IsLocal(__instance) || SodaConfig.Instance == null || __instance.isPlayerDead)
            return;

        float target = SlipTarget();
        // Poison is only raised: nothing is lent without a target above the floor, or when poison
        // already reaches it.
        if (target <= SlipFloor || __instance.poison >= target)
            return;

        slipSaved = __instance.poison;
        slipNew = target;
        // Example: Wobbly at strength 0.5 lends up to 0.65.
        __instance.poison = target;
        slipping = true;
    }

    internal static void UpdatePostfix(PlayerControllerB __instance)
    {
        if (slipping && NewDrinks.IsLocal(__instance))
        {
            slipping = false;
            // If Update left poison untouched, the saved value returns; otherwise its change is
            // kept and the lent amount taken off, e.g. saved 0.1, lent 0.65, ended at 0.6 gives
            // 0.05.
            __instance.poison = Mathf.Approximately(__instance.poison, slipNew)
                ? slipSaved
                : __instance.poison - (slipNew - slipSaved);
        }

        // Runs for every player this postfix sees, not only the local one; errors are swallowed.
        try { VoiceAndHiccups(__instance); }
        catch { }
    }

    private static float SlipTarget()
    {
        // Staggering wins over Wobbly; strength, clamped to 0–1, maps onto 0.3–1, so strength 0
        // lands on the floor and sways nothing.
        if (Buffs.Has(BuffKind.Staggering))
            return Mathf.Lerp(SlipFloor, 1f, Mathf.Clamp01(SodaConfig.Instance.StaggerStrength.Value));
        if (Buffs.Has(BuffKind.Wobbly))
            return Mathf.Lerp(SlipFloor, 1f, Mathf.Clamp01(SodaConfig.Instance.WobblyStrength.Value));
        return 0f;
    }

    private const float SlipFloor = 0.3f;

    // ---- voice and hiccups ------------------------------------------------

    private static readonly Dictionary<ulong, float> nextHiccup = new();
    /// <summary>
    /// Players whose pitch target was lowered here, so only those get reset to 1.
    /// </summary>
    private static readonly HashSet<ulong> lowered = new();

    private static void VoiceAndHiccups(PlayerControllerB p)
    {
        if (p == null) return;

        if (!p.isPlayerControlled || p.isPlayerDead)
        {
            VoiceRange(p, 1f);
            if (lowered.Remove(p.playerClientId) && SoundManager.Instance != null
                && (int)p.playerClientId < SoundManager.Instance.playerVoicePitchTargets.Length)
                SoundManager.Instance.playerVoicePitchTargets[(int)p.playerClientId] = 1f;
            return;
        }

        bool local = NewDrinks.IsLocal(p);
        // The local player's state comes from his buffs, other players' from Flags.
        bool drunk = local ? Buffs.Has(BuffKind.Drunk) : Flags.Has(p, Flags.Drunk);
        bool tipsy = !drunk && (local ? Buffs.Has(BuffKind.Tipsy) : Flags.Has(p, Flags.Tipsy));

        var sound = SoundManager.Instance;
        int client = (int)p.playerClientId;
        bool canSetPitch = sound != null && sound.playerVoicePitchTargets != null
            && client < sound.playerVoicePitchTargets.Length;

        // Another player's drunk voice carries farther; tipsy by half as much.
        if (!local)
            VoiceRange(p, drunk
                ? 1f + SodaConfig.Instance.DrunkVoice.Value / 100f
                : tipsy ? 1f + (SodaConfig.Instance.DrunkVoice.Value / 200f) : 1f);

        // Sober: the hiccup schedule is dropped and pitch restored, so the next drink starts a
        // fresh 6–15 second wait.
        if (!drunk && !tipsy)
        {
            nextHiccup.Remove(p.playerClientId);
            if (lowered.Remove(p.playerClientId) && canSetPitch)
                sound.playerVoicePitchTargets[client] = 1f;
            return;
        }

        if (canSetPitch)
        {
            // Set on every call while drinking: 0.82 drunk, 0.9 tipsy.
            sound.playerVoicePitchTargets[client] = drunk ? 0.82f : 0.9f;
            lowered.Add(p.playerClientId);
        }

        if (!nextHiccup.TryGetValue(p.playerClientId, out float next))
        {
            // The first call only schedules, so nobody hiccups the moment a buff begins.
            nextHiccup[p.playerClientId] = Time.time + UnityEngine.Random.Range(6f, 15f);
            return;
        }
        if (Time.time < next) return;

        // Drunk hiccups about twice as often as tipsy.
        nextHiccup[p.playerClientId] = Time.time + (drunk
            ? UnityEngine.Random.Range(8f, 18f)
            : UnityEngine.Random.Range(16f, 34f));
        // Louder when drunk; the pitch range depends on GameSounds.OwnHiccup.
        GameSounds.At(p, GameSounds.Hiccup, drunk ? 0.9f : 0.7f,
            GameSounds.OwnHiccup ? UnityEngine.Random.Range(0.94f, 1.06f) : UnityEngine.Random.Range(1.25f, 1.45f));
        Flinch(p, local);
    }

    // A small flinch with each hiccup; skipped while the game plays its own special animation,
    // carries something two-handed, or climbs a ladder.
    private static void Flinch(PlayerControllerB p, bool local)
    {
        if (p.playerBodyAnimator == null || p.inSpecialInteractAnimation || p.twoHandedAnimation || p.isClimbingLadder)
            return;
        // Uses the body animator's Damage trigger for the flinch; only the local player's camera
        // shakes.
        p.playerBodyAnimator.SetTrigger("Damage");
        p.specialAnimationWeight = 1f;
        p.PlayQuickSpecialAnimation(0.7f);
        if (local && HUDManager.Instance != null)
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
    }

    // Scales how far a player's voice chat carries; the original distances are kept and put
    // back once the factor drops to 1.
    private static void VoiceRange(PlayerControllerB p, float k)
    {
        var source = p.currentVoiceChatAudioSource;
        if (source == null) return;

        // Scaling always starts from the stored originals, so repeated calls don't compound; e.g.
        // 2 and 50 with k 1.5 give 3 and 75.
        bool stored = voiceBase.TryGetValue(source, out var b);
        if (k <= 1.001f)
        {
            // Factors up to 1.001 count as 1: the originals are put back and forgotten.
            if (stored) { source.minDistance = b.x; source.maxDistance = b.y; voiceBase.Remove(source); }
            return;
        }
        if (!stored) { b = new Vector2(source.minDistance, source.maxDistance); voiceBase[source] = b; }
        source.maxDistance = b.y * k;
        // A custom rolloff curve only needs maxDistance moved.
        if (source.rolloffMode != AudioRolloffMode.Custom)
            source.minDistance = b.x * k;
    }

    /// <summary>
    /// Original min and max distance per voice source, kept while it is scaled.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<AudioSource, Vector2> voiceBase = new();

    // ---- sanity dampening ----
    // A rise in the local player's insanity is scaled down while tipsy and stopped while drunk.
    internal static void SanityPrefix(PlayerControllerB __instance, out float __state) =>
        __state = __instance.insanityLevel;

    internal static void SanityPostfix(PlayerControllerB __instance, float __state)
    {
        if (SodaConfig.Instance == null || !NewDrinks.IsLocal(__instance)
            || __instance.insanityLevel <= __state)
            return;   // only dampens a rise

        // Drunk wipes the rise, while Tipsy keeps TipsyParanoia percent of it; e.g. 40 with a rise
        // from 10 to 12 leaves 10.8, and values over 100 clamp to 1 and change nothing.
        float scale = Buffs.Has(BuffKind.Drunk)
            ? 0f
            : Buffs.Has(BuffKind.Tipsy)
                ? Mathf.Clamp01(SodaConfig.Instance.TipsyParanoia.Value / 100f)
                : 1f;
        if (scale < 1f)
            __instance.insanityLevel = __state + (__instance.insanityLevel - __state) * scale;
    }
}
