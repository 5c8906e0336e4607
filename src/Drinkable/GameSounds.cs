/*
 * Finds the drink clips and plays them at a player's position. Each clip is first looked up by
 * name in the add-on's Assets. If that fails, it falls back to clips taken once from the prefabs
 * of game items: the whoopie cushion, a duck, the clown horn and the airhorn. At plays a clip
 * through a dedicated child AudioSource under the player's audio and also sends it over
 * walkie-talkies.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;
using System;

namespace Drinkable;

internal static class GameSounds
{
	private static AudioClip? burp, hiccup, horn, airhorn;
	private static bool looked;
	internal const int HiccupCount = 12;

	private static void Look()
	{
		// Returns without setting looked while the round or its item list is missing, so a later
		// call tries again. After one full scan, any clip that wasn't found stays null.
		if (looked || StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null) return;
		looked = true;
		foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
		{
			if (item == null || item.spawnPrefab == null) continue;
			var whoopie = item.spawnPrefab.GetComponent<WhoopieCushionItem>();
			if (whoopie != null && whoopie.fartAudios != null && whoopie.fartAudios.Length > 0 && burp == null)
				burp = whoopie.fartAudios[0];
			var np = item.spawnPrefab.GetComponent<NoisemakerProp>();
			// The hiccup fallback is the first clip of the first noisemaker whose name contains
			// "duck", in any case.
			if (np != null && hiccup == null && item.itemName?.IndexOf("duck", StringComparison.OrdinalIgnoreCase) >= 0
				&& np.noiseSFX != null && np.noiseSFX.Length > 0) hiccup = np.noiseSFX[0];
			if (np != null && item.itemName != null && np.noiseSFX != null && np.noiseSFX.Length > 0)
			{
				if (horn == null && item.itemName.IndexOf("clown", StringComparison.OrdinalIgnoreCase) >= 0)
					horn = np.noiseSFX[0];
				if (airhorn == null && item.itemName.IndexOf("airhorn", StringComparison.OrdinalIgnoreCase) >= 0)
					airhorn = np.noiseSFX[0];
			}
		}
	}

	internal static AudioClip? Burp { get { Look(); return Assets.Sound("Burp") ?? burp; } }
	internal static AudioClip? Hiccup
	{
		get
		{
			// The integer Range excludes its upper bound, so this picks Hiccup1 to Hiccup12. If
			// the chosen clip is missing, the game's duck sound is used instead of another own
			// clip.
			AudioClip? own = Assets.Sound("Hiccup" + UnityEngine.Random.Range(1, HiccupCount + 1));
			if (own != null) return own;
			Look();
			return hiccup;
		}
	}
	internal static bool OwnBurp => Assets.Sound("Burp") != null;
	/// <summary>
	/// Only Hiccup1 is checked, so this says nothing about the other numbered clips.
	/// </summary>
	internal static bool OwnHiccup => Assets.Sound("Hiccup1") != null;
	internal static AudioClip? Lucky => Assets.Sound("Lucky") ?? (HUDManager.Instance != null ? HUDManager.Instance.levelIncreaseSFX : null);
	internal static AudioClip? Fizz => Assets.Sound("Fizz");
	/// <summary>
	/// An own PartyHorn comes first, then the clown horn, then the airhorn.
	/// </summary>
	internal static AudioClip? Horn { get { Look(); return Assets.Sound("PartyHorn") ?? horn ?? airhorn; } }

	internal static void At(PlayerControllerB p, AudioClip? clip, float volume = 1f, float pitch = 1f)
	{
		if (p == null || clip == null) return;
		AudioSource source = SourceOf(p);
		if (source == null) return;
		// The pitch stays on the shared source after the clip, but every call sets it again.
		source.pitch = pitch;
		source.PlayOneShot(clip, volume);
		WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
	}

	private static AudioSource? SourceOf(PlayerControllerB p)
	{
		AudioSource? parent = p.movementAudio != null ? p.movementAudio : p.itemAudio;
		if (parent == null) return null;
		// The child is found by name, so each player's audio object keeps a single drink source.
		Transform? found = parent.transform.Find("DrinkableSounds");
		if (found != null && found.TryGetComponent(out AudioSource ours)) return ours;
		var child = new GameObject("DrinkableSounds");
		child.transform.SetParent(parent.transform, false);
		var source = child.AddComponent<AudioSource>();
		source.playOnAwake = false;
		// The mixer, spatial and rolloff settings are copied so drink sounds carry like the
		// player's own audio. Doppler is turned off.
		source.outputAudioMixerGroup = parent.outputAudioMixerGroup;
		source.spatialBlend = parent.spatialBlend;
		source.rolloffMode = parent.rolloffMode;
		if (parent.rolloffMode == AudioRolloffMode.Custom)
			source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, parent.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
		source.minDistance = parent.minDistance;
		source.maxDistance = parent.maxDistance;
		source.dopplerLevel = 0f;
		source.spread = parent.spread;
		source.volume = 1f;
		return source;
	}
}
