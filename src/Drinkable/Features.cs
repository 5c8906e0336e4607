/*
 * Silent lowers a silenced player's landing, movement and drop sounds through Harmony prefix and
 * finalizer pairs. FizzJump allows one mid-air jump per landing. A shared scope counter marks when
 * a silenced action is running, and NoisePrefix scales any noise raised during that time. Each
 * prefix passes a __state value to its finalizer, which lowers the counter and restores the saved
 * volume. Dropped items are tagged for six seconds so their later drop sound is quieted too.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace Drinkable;

internal static class Silent
{
	private static int scope;
	private static readonly Dictionary<GrabbableObject, float> dropped = new();
	private static SodaConfig? C => SodaConfig.Instance;
	/// <summary>
	/// Config percentages become clamped fractions; for example 40 gives 0.4 and 150 gives 1.
	/// </summary>
	private static float Noise => Mathf.Clamp01(C!.SilentNoise.Value / 100f);
	private static float Volume => Mathf.Clamp01(C!.SilentVolume.Value / 100f);

	/// <summary>
	/// The local player is checked through their own buffs, and other players through the synced
	/// flags.
	/// </summary>
	internal static bool Is(PlayerControllerB? p) =>
		p != null && C != null && (NewDrinks.IsLocal(p) ? Buffs.Has(BuffKind.Silent) : Flags.Has(p, Flags.Silent));

	internal static void ScopePrefix(PlayerControllerB __instance, out bool __state)
	{
		__state = Is(__instance);
		if (__state) scope++;
	}

	internal static void ScopeFinalizer(bool __state)
	{
		// The counter is clamped at 0, so an unmatched finalizer cannot push it negative.
		if (__state) scope = Mathf.Max(0, scope - 1);
	}

	internal static void LandPrefix(PlayerControllerB __instance, out float __state)
	{
		// A __state of -1 means nothing to undo and -2 means scope was raised with no volume
		// saved. Any value of 0 or more is the saved volume.
		__state = -1f;
		if (!Is(__instance)) return;
		scope++;
		__state = -2f;
		if (__instance.movementAudio != null)
		{
			__state = __instance.movementAudio.volume;
			__instance.movementAudio.volume = __state * Volume;
		}
	}

	internal static void LandFinalizer(PlayerControllerB __instance, float __state)
	{
		if (__state == -1f) return;
		scope = Mathf.Max(0, scope - 1);
		if (__state >= 0f && __instance.movementAudio != null) __instance.movementAudio.volume = __state;
	}

	internal static void VolumePrefix(PlayerControllerB __instance, out float __state)
	{
		__state = -1f;
		if (!Is(__instance) || __instance.movementAudio == null) return;
		__state = __instance.movementAudio.volume;
		__instance.movementAudio.volume = __state * Volume;
	}

	internal static void VolumeFinalizer(PlayerControllerB __instance, float __state)
	{
		if (__state >= 0f && __instance.movementAudio != null) __instance.movementAudio.volume = __state;
	}

	internal static void DroppedPrefix(PlayerControllerB __instance, GrabbableObject dropObject)
	{
		if (dropObject != null && Is(__instance)) dropped[dropObject] = Time.time + 6f;
	}

	internal static void DropSfxPrefix(GrabbableObject __instance, out float __state)
	{
		__state = -1f;
		if (__instance == null || !dropped.TryGetValue(__instance, out float until)) return;
		// The tag is removed on the first drop sound, so only that one sound is quieted. A stale
		// tag older than six seconds is just dropped.
		dropped.Remove(__instance);
		if (Time.time > until) return;
		scope++;
		AudioSource? source = __instance.GetComponent<AudioSource>();
		if (source != null)
		{
			__state = source.volume;
			source.volume = __state * Volume;
		}
		else __state = -2f;
	}

	internal static void DropSfxFinalizer(GrabbableObject __instance, float __state)
	{
		if (__state == -1f) return;
		scope = Mathf.Max(0, scope - 1);
		if (__state >= 0f)
		{
			AudioSource? source = __instance.GetComponent<AudioSource>();
			if (source != null) source.volume = __state;
		}
	}

	internal static void NoisePrefix(ref float noiseRange, ref float noiseLoudness)
	{
		// Noise is scaled only inside a silent scope; at Noise 0.4 a range of 10 becomes 4.
		if (scope <= 0) return;
		noiseRange *= Noise;
		noiseLoudness *= Noise;
	}
}

internal static class FizzJump
{
	private static readonly AccessTools.FieldRef<PlayerControllerB, bool> jumping =
		AccessTools.FieldRefAccess<PlayerControllerB, bool>("isJumping");
	/// <summary>
	/// A single allowance serves the local player, and it resets whenever the controller is
	/// grounded.
	/// </summary>
	private static bool used;

	internal static void Tick(PlayerControllerB me)
	{
		if (me.thisController != null && me.thisController.isGrounded) used = false;
	}

	internal static void JumpPostfix(PlayerControllerB __instance)
	{
		try
		{
			PlayerControllerB me = __instance;
			if (!NewDrinks.IsLocal(me) || !Buffs.Has(BuffKind.FizzJump) || used || me.isPlayerDead) return;
			// The extra jump applies only while airborne and not already in a normal jump.
			if (jumping(me) || me.thisController == null || me.thisController.isGrounded) return;
			if (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen) return;
			if (me.inSpecialInteractAnimation || me.isTypingChat || me.isClimbingLadder || me.isExhausted || me.isCrouching) return;
			if (me.isMovementHindered > 0 && !me.isUnderwater) return;
			used = true;
			// The jump multiplier's square root scales the force; for jumpForce 13 and multiplier
			// 4 the boost is 26. The 0.01 floor keeps the root defined.
			float boost = me.jumpForce * Mathf.Sqrt(Mathf.Max(0.01f, Buffs.JumpMul()));
			me.fallValue = boost;
			me.fallValueUncapped = boost;
			// Each fizz jump costs 0.08 stamina, kept within 0 to 1.
			me.sprintMeter = Mathf.Clamp01(me.sprintMeter - 0.08f);
			GameSounds.At(me, GameSounds.Fizz, 0.8f, UnityEngine.Random.Range(0.95f, 1.1f));
		}
		catch (Exception e)
		{
			BuffPatches.Once("fizz jump", e);
		}
	}
}
