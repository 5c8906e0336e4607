/*
 * Joins the "Sodas Buff 4" drinks to the game: their Harmony patches (each applied on its own
 * through NewDrinks.Try, since these classes carry no class-level HarmonyPatch), their per-frame
 * ticks for the local player and their network message handlers. Locked In's patches live here
 * too: the scanner and its bright wave reach farther, hands work faster, and turrets, landmines
 * and spike traps don't notice a Locked In player.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Drinkable;

internal static class SodasBuff4
{
    private static SodaConfig C => SodaConfig.Instance;

    internal static void Patch(Harmony h)
    {
        NewDrinks.Try(h, typeof(BlobAI), "Update", typeof(Party), null, null, nameof(Party.BlobPostfix));
        NewDrinks.Try(h, typeof(BlobAI), "OnTriggerStay", typeof(Party), nameof(Party.BlobTouchPrefix), null);
        NewDrinks.Try(h, typeof(EnemyAI), "MeetsStandardPlayerCollisionConditions", typeof(HotStuff), null, null, nameof(HotStuff.TouchPostfix));
        NewDrinks.Try(h, typeof(PlayerControllerB), "DamagePlayer", typeof(HotStuff), nameof(HotStuff.DamagePrefix), null);
        NewDrinks.Try(h, typeof(SandSpiderWebTrap), "OnTriggerEnter", typeof(HotStuff), nameof(HotStuff.WebPrefix), null);
        NewDrinks.Try(h, typeof(HUDManager), "MeetsScanNodeRequirements", typeof(SodasBuff4), nameof(ScanPrefix), nameof(ScanFinalizer));
        NewDrinks.Try(h, typeof(HUDManager), "PingScan_performed", typeof(SodasBuff4), null, null, nameof(WavePostfix));
        NewDrinks.Try(h, typeof(HUDManager), "HoldInteractionFill", typeof(SodasBuff4), nameof(HoldPrefix), null);
        NewDrinks.Try(h, typeof(PlayerControllerB), "BeginGrabObject", typeof(SodasBuff4), nameof(GrabPrefix), nameof(GrabFinalizer));
        NewDrinks.Try(h, typeof(Turret), "CheckForPlayersInRange", typeof(SodasBuff4), null, null, nameof(TurretPostfix));
        NewDrinks.Try(h, typeof(Landmine), "OnTriggerEnter", typeof(SodasBuff4), nameof(TrapPrefix), null);
        NewDrinks.Try(h, typeof(SpikeRoofTrap), "OnTriggerStay", typeof(SodasBuff4), nameof(TrapPrefix), null);
    }

    internal static void Tick(PlayerControllerB me)
    {
        Party.Tick(me);
        DangerSense.Tick(me);
        Buddies.Tick(me);
        HotStuff.Steam(me);
    }

    internal static void Register(CustomMessagingManager cmm)
    {
        Party.Register(cmm);
        HotStuff.Register(cmm);
    }

    // ---- LOCKED IN (Focus Fizz) ----

    // The local player counts by the buff; another player by the Locked flag he sends.
    internal static bool LockedIn(PlayerControllerB p) =>
        p != null && (NewDrinks.IsLocal(p) ? Buffs.Has(BuffKind.LockedIn) : Flags.Has(p, Flags.Locked));

    private static bool LocalLocked(PlayerControllerB p) => C != null && NewDrinks.IsLocal(p) && Buffs.Has(BuffKind.LockedIn);

    private static float More(float percent) => 1f + percent / 100f;

    /// <summary>
    /// The node whose range is stretched for one check, and its own range to put back.
    /// </summary>
    private static ScanNodeProperties stretched;
    private static int ownRange;
    private static float ownGrabTime = -1f;

    // SCAN: the scanner reaches farther, for the one check.
    internal static void ScanPrefix(ScanNodeProperties node, PlayerControllerB playerScript)
    {
        if (node == null || !LocalLocked(playerScript)) return;
        stretched = node;
        ownRange = node.maxRange;
        node.maxRange = Mathf.RoundToInt(node.maxRange * More(C.LockedScanRange.Value));
    }

    internal static void ScanFinalizer()
    {
        if (stretched != null) stretched.maxRange = ownRange;
        stretched = null;
    }

    // WAVE: the bright wave travels at its normal speed to a farther edge, so it lasts longer.
    internal static void WavePostfix(HUDManager __instance)
    {
        if (__instance.scanWaveRadius > 0f && LocalLocked(GameNetworkManager.Instance?.localPlayerController))
            __instance.scanWaveMaxRadius = __instance.scanWaveReach * More(C.LockedScanWave.Value);
    }

    // HANDS: hold-to-use fills faster (the HUD's fill is the local player's).
    internal static void HoldPrefix(ref float speedMultiplier)
    {
        if (LocalLocked(GameNetworkManager.Instance?.localPlayerController))
            speedMultiplier *= More(C.LockedHands.Value);
    }

    // HANDS: picking something up takes less time, for this grab.
    internal static void GrabPrefix(PlayerControllerB __instance)
    {
        if (!LocalLocked(__instance)) return;
        ownGrabTime = __instance.grabObjectAnimationTime;
        __instance.grabObjectAnimationTime /= More(C.LockedHands.Value);
    }

    internal static void GrabFinalizer(PlayerControllerB __instance)
    {
        if (ownGrabTime >= 0f) __instance.grabObjectAnimationTime = ownGrabTime;
        ownGrabTime = -1f;
    }

    // TRAPS: a turret doesn't see a Locked In player...
    internal static void TurretPostfix(ref PlayerControllerB __result)
    {
        if (LockedIn(__result)) __result = null;
    }

    // ...and landmines and spike traps don't notice one stepping in.
    internal static bool TrapPrefix(Collider other) => other == null || !LockedIn(other.GetComponent<PlayerControllerB>());
}
