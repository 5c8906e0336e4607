/*
 * Gives the Lucky buff its saves and shares grab escapes with the other machines. Harmony prefixes
 * and postfixes decide whether a hit lands, a death happens or a dog's lunge connects, and Tick
 * watches the player's grab state; all of them draw through Roll, so one frame gets one outcome. A
 * save uses up the buff. Free then breaks the grab locally, Send passes it on, and OnEscape
 * repeats Free everywhere else. Shared statics remember which enemy was rolled for and which giant
 * is waiting to let go. They also hold the grace, no-fall and no-reroll windows.
 */
using HarmonyLib;
using System;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Drinkable;

// Lucky is a single roll, used up on success. It can stop a death outright, or get the local
// player out of an enemy's grip. An escape is sent to every machine, so each one frees the
// player from that enemy too.
internal static class Lucky
{
    /// <summary>
    /// Message name used both by Register to listen and by Send to write, so every machine must
    /// agree on it.
    /// </summary>
    private const string Msg = "Exampledev.Drinkable.LuckyEscape";

    /// <summary>
    /// A grabbing giant lets go a random 1 to 3 seconds after its roll succeeds; see Tick.
    /// </summary>
    private const float GiantHoldMin = 1f;
    private const float GiantHoldMax = 3f;

    /// <summary>
    /// Enemy already rolled for in the current grab, so each grab gets one roll; cleared when the
    /// grab ends.
    /// </summary>
    private static EnemyAI handled;
    /// <summary>
    /// The enemy just escaped from; until graceUntil its kills and collisions with the local player
    /// are ignored.
    /// </summary>
    private static EnemyAI graceEnemy;
    private static float graceUntil;
    /// <summary>
    /// Fall damage to the local player is dropped until this time.
    /// </summary>
    private static float noFallUntil;
    /// <summary>
    /// An enemy whose roll missed, blocked from another roll until noRerollUntil.
    /// </summary>
    private static EnemyAI noReroll;
    private static float noRerollUntil;
    /// <summary>
    /// A giant whose roll succeeded but which holds on until pendingAt; null when none.
    /// </summary>
    private static EnemyAI pending;
    private static float pendingAt;

    /// <summary>
    /// Resolved once by reflection; null if not found, hence the ?.Invoke in Free.
    /// </summary>
    private static readonly MethodInfo GiantStop = AccessTools.Method(typeof(ForestGiantAI), "StopKillAnimation");

    private static SodaConfig C => SodaConfig.Instance;

    internal static void Register(CustomMessagingManager cmm)
    {
        // Clears every remembered enemy so no reference from an earlier registration carries over.
        pending = null;
        noReroll = null;
        graceEnemy = null;
        handled = null;
        cmm.RegisterNamedMessageHandler(Msg, OnEscape);
    }

    private static void Feedback(PlayerControllerB p, string header, string body)
    {
        // A HUD failure is swallowed so the sound still plays and the caller isn't interrupted.
        try { HUDManager.Instance.DisplayTip(header, body, false, false, "LC_Tip1"); }
        catch { }
        GameSounds.At(p, GameSounds.Lucky, 0.8f, 1f);
    }

    // One throw per frame: everything that asks in the same frame hears the same result.
    private static int rolledFrame = -1;
    private static bool rolledResult;

    private static bool Roll()
    {
        if (UnityEngine.Time.frameCount == rolledFrame) return rolledResult;
        rolledFrame = UnityEngine.Time.frameCount;
        // Example: with LuckySaveChance 30, a draw of 0.2 gives 20 < 30, a success; later calls in
        // the same frame return it without drawing again.
        rolledResult = UnityEngine.Random.value * 100f <
            Mathf.Clamp(C.LuckySaveChance.Value, 0f, 100f);
        return rolledResult;
    }

    // Fall damage is skipped for a moment after an escape; otherwise Lucky may make a hit miss.
    internal static bool DamagePrefix(PlayerControllerB __instance, int damageNumber, bool fallDamage, CauseOfDeath causeOfDeath)
    {
        // Returning true lets the game apply the damage; only the local, living player is handled,
        // and zero or negative damage passes through.
        if (C == null || damageNumber <= 0 || !NewDrinks.IsLocal(__instance) || __instance.isPlayerDead)
            return true;

        // Falls are never rolled for; they only land once the window set by Escaped has passed.
        if (fallDamage || causeOfDeath == CauseOfDeath.Gravity)
            return Time.time > noFallUntil;

        // A miss has its own chance, LuckyMiss clamped to 0–1, and unlike a save it doesn't use up
        // the buff; e.g. 0.25 lets about a quarter of hits miss.
        if (!Buffs.Has(BuffKind.Lucky) || UnityEngine.Random.value >= Mathf.Clamp01(C.LuckyMiss.Value))
            return true;

        Feedback(__instance, "Lucky!", "That one missed you.");
        // False makes Harmony skip the original damage method.
        return false;
    }

    internal static bool KillPrefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
    {
        try
        {
            PlayerControllerB me = __instance;
            if (C == null || !NewDrinks.IsLocal(me) || me.isPlayerDead)
                return true;

            // The enemy just escaped from finishing its kill animation.
            if (me.inAnimationWithEnemy != null && me.inAnimationWithEnemy == graceEnemy && Time.time < graceUntil)
                return false;

            // A held giant that kills early still lets go.
            if (pending != null && me.inAnimationWithEnemy == pending)
            {
                // LetGo clears pending and performs the escape now; returning false stops this
                // death.
                LetGo(me);
                return false;
            }

            if (!Buffs.Has(BuffKind.Lucky))
                return true;

            // Deaths from these causes are never saved, whatever the roll.
            switch (causeOfDeath)
            {
                case CauseOfDeath.Gravity:
                case CauseOfDeath.Strangulation:
                case CauseOfDeath.Suffocation:
                case CauseOfDeath.Drowning:
                case CauseOfDeath.Abandoned:
                    return true;
            }

            // A player held by an enemy is left to Tick; one in a special animation, sinking,
            // underwater, or whom the game won't let die is not saved here.
            if (me.inAnimationWithEnemy != null || me.inSpecialInteractAnimation || me.isSinking || me.isUnderwater || !me.AllowPlayerDeath())
                return true;

            // Shares its result with Tick and DogPrefix in the same frame.
            if (!Roll())
                return true;

            Saved(me);
            me.enemyWaitingForBodyRagdoll = null;
            // A save after health reached zero sets it to 5 so the player stays alive; the HUD
            // and, if installed, FrailtyBridge get the new value.
            if (me.health <= 0)
            {
                me.health = 5;
                HUDManager.Instance?.UpdateHealthUI(me.health, false);
                if (FrailtyBridge.Installed) FrailtyBridge.SyncHealth(me);
            }
            Feedback(me, "LUCKY!", "That should have killed you.");
            return false;
        }
        catch (Exception exception)
        {
            // On any exception the death goes ahead; BuffPatches.Once gets the key "lucky".
            BuffPatches.Once("lucky", exception);
            return true;
        }
    }

    private static void Saved(PlayerControllerB p)
    {
        Buffs.Remove(BuffKind.Lucky);
    }

    /// <summary>
    /// The enemies Free has a release path for; other grabs are never rolled for.
    /// </summary>
    private static bool CanFree(EnemyAI e) =>
        e is FlowermanAI || e is ForestGiantAI || e is MaskedPlayerEnemy || e is RadMechAI;

    // Once per grab: roll to get out. A giant holds on for a moment first, so the escape
    // comes partway through its animation.
    internal static void Tick(PlayerControllerB me)
    {
        // A dead player or missing config forgets both the waiting giant and the handled grab.
        if (C == null || me.isPlayerDead)
        {
            pending = null;
            handled = null;
            return;
        }

        // Runs first so a drag gets its own roll before the grab checks below.
        Snatchin.Tick(me);

        EnemyAI enemy = me.inAnimationWithEnemy;
        // A giant no longer holding this player loses its scheduled release.
        if (pending != null && enemy != pending)
            pending = null;

        if (enemy == null)
        {
            // With no grab, handled is cleared, so the next grab, even by the same enemy, is
            // rolled for again.
            handled = null;
            return;
        }

        if (pending != null)
        {
            // Example: a success at 10.0 with a hold of 2.4 lets go on the first Tick at or after
            // 12.4.
            if (Time.time >= pendingAt) LetGo(me);
            return;
        }

        // A drag by the other mod's Bracken is rolled for in Snatchin.Tick instead.
        if (enemy is FlowermanAI bracken && Snatchin.IsDrag(me, bracken))
            return;

        if (enemy == handled)
            return;
        // Marked before the buff and roll checks, so a failed or skipped grab isn't rolled for
        // again each frame.
        handled = enemy;

        if (!Buffs.Has(BuffKind.Lucky) || !CanFree(enemy) || (enemy == noReroll && Time.time < noRerollUntil))
            return;

        if (!Roll())
            return;

        // A giant's success only schedules the release; the buff is used up later in LetGo.
        if (enemy is ForestGiantAI)
        {
            pending = enemy;
            pendingAt = Time.time + UnityEngine.Random.Range(GiantHoldMin, GiantHoldMax);
            return;
        }

        // The escape is applied here first, then broadcast; Escaped starts the grace and no-fall
        // windows.
        Saved(me);
        Free(me, enemy, false);
        Send(me.playerClientId, enemy.NetworkObjectId, false);
        Escaped(me, enemy);
    }

    private static void LetGo(PlayerControllerB me)
    {
        EnemyAI enemy = pending;
        // Cleared before acting, so a second call finds nothing and returns.
        pending = null;
        if (enemy == null) return;

        Saved(me);
        Free(me, enemy, false);
        Send(me.playerClientId, enemy.NetworkObjectId, false);
        Escaped(me, enemy);
    }

    // The roll for a Snatchin Bracken drag. A miss keeps the same Bracken from being rolled for
    // again while it holds on.
    internal static void SnatchRolled(PlayerControllerB me, FlowermanAI bracken, bool saved)
    {
        // A miss blocks this Bracken for 2 seconds; Snatchin.Tick keeps renewing that through
        // KeepNoReroll while the drag lasts.
        if (!saved) { noReroll = bracken; noRerollUntil = Time.time + 2f; return; }

        Saved(me);
        // Free releases drags only on the host, so a client sends the escape with snatched set and
        // the host's OnEscape does it.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) Snatchin.Release(bracken);
        else Send(me.playerClientId, bracken.NetworkObjectId, true);
        Escaped(me, bracken);
    }

    internal static void KeepNoReroll(EnemyAI bracken)
    {
        if (bracken == noReroll)
            noRerollUntil = Time.time + 2f;
    }

    private static void Escaped(PlayerControllerB me, EnemyAI e)
    {
        graceEnemy = e;
        // Grace lasts 5 seconds, or for a stunned giant at least the stun plus 3; e.g.
        // LuckyGiantStun 4 gives max(5, 7) = 7.
        graceUntil = Time.time + (e is ForestGiantAI && C != null && C.LuckyGiantStun.Value > 0f
            ? Mathf.Max(Grace, C.LuckyGiantStun.Value + 3f)
            : Grace);
        noFallUntil = Time.time + NoFallDamage;
        Feedback(me, "LUCKY!", "You slipped out of its grip.");
    }

    private const float Grace = 5f;
    private const float NoFallDamage = 3f;

    // A dog's lunge at the local player may go right past him.
    internal static void DogPrefix(MouthDogAI __instance, Collider other)
    {
        try
        {
            // Only behaviour state 3 is handled.
            if (C == null || __instance == null || __instance.currentBehaviourStateIndex != 3 || other == null)
                return;

            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (!NewDrinks.IsLocal(player) || player.isPlayerDead || !Buffs.Has(BuffKind.Lucky))
                return;

            // No roll while this dog is still in its grace or miss block.
            if ((__instance == graceEnemy && Time.time < graceUntil) || (__instance == noReroll && Time.time < noRerollUntil))
                return;

            if (!Roll())
            {
                // A miss blocks this dog for 2 seconds so repeated collisions aren't each rolled.
                noReroll = __instance;
                noRerollUntil = Time.time + 2f;
                return;
            }

            // The original still runs; the save rests on the 2-second grace that CollisionPostfix
            // and KillPrefix check.
            Saved(player);
            graceEnemy = __instance;
            graceUntil = Time.time + 2f;
            Feedback(player, "LUCKY!", "It lunged right past you.");
        }
        catch (Exception exception) { BuffPatches.Once("lucky dog", exception); }
    }

    // The enemy just escaped can't touch the local player again during the grace.
    internal static void CollisionPostfix(EnemyAI __instance, ref PlayerControllerB __result)
    {
        // Replacing the ref __result with null reports that no player was hit.
        if (__result != null && __instance == graceEnemy && Time.time < graceUntil && NewDrinks.IsLocal(__result))
            __result = null;
    }

    private static void Free(PlayerControllerB p, EnemyAI e, bool snatched)
    {
        // A drag is only released on the host, through Snatchin.Release; other machines do
        // nothing.
        if (snatched)
        {
            if (NetworkManager.Singleton.IsServer && e is FlowermanAI snatcher)
                Snatchin.Release(snatcher);
            return;
        }

        // Nothing happens unless player and enemy are still bound from either side, so a late
        // message can't break a different grab.
        if (p.inAnimationWithEnemy != e && e.inSpecialAnimationWithPlayer != p)
            return;

        if (e is FlowermanAI bracken)
        {
            bracken.FinishKillAnimation(false);
        }
        else if (e is ForestGiantAI giant)
        {
            GiantStop?.Invoke(giant, null);
            float stun = C != null ? C.LuckyGiantStun.Value : 0f;
            if (stun > 0f)
            {
                // Divided by the type's stunTimeMultiplier, floored at 0.01 so zero can't divide;
                // e.g. stun 4 with multiplier 2 gives 2.
                float time = stun / Mathf.Max(0.01f, giant.enemyType.stunTimeMultiplier);
                giant.postStunInvincibilityTimer = -1f;
                giant.SetEnemyStunned(true, time, null);
                // If the timer came out below 90% of that time, it is raised to the full time.
                if (giant.stunNormalizedTimer < time * 0.9f)
                    giant.stunNormalizedTimer = time;
                // Speed is zeroed only on the machine that owns the giant.
                if (giant.agent != null && giant.IsOwner)
                    giant.agent.speed = 0f;
            }
            try
            {
                Animator animator = giant.creatureAnimator;
                if (animator != null)
                {
                    // Drops the eat trigger and fades to the stunned or walking state over 0.15
                    // seconds; animator errors are swallowed.
                    animator.ResetTrigger("EatPlayer");
                    animator.SetBool("stunned", stun > 0f);
                    animator.CrossFadeInFixedTime(stun > 0f ? "FGiantStunned" : "Walking Blend Tree", 0.15f, 0);
                }
            }
            catch { }
        }
        else if (e is MaskedPlayerEnemy masked)
        {
            masked.FinishKillAnimation(false);
        }
        else if (e is RadMechAI mech)
        {
            mech.CancelTorchPlayerAnimation();
            // The host also clears the torch flags and turns the agent back on.
            if (mech.IsServer)
            {
                mech.inTorchPlayerAnimation = false;
                mech.inSpecialAnimationWithPlayer = null;
                mech.inSpecialAnimation = false;
                mech.agent.enabled = true;
            }
        }

        // Control returns only if the player is still bound to this enemy.
        if (p.inAnimationWithEnemy == e)
        {
            p.inAnimationWithEnemy = null;
            p.inSpecialInteractAnimation = false;
            p.snapToServerPosition = false;
            p.disableSyncInAnimation = false;
            p.disableLookInput = false;
        }
    }

    private static void Send(ulong player, ulong enemy, bool snatched)
    {
        NetworkManager network = NetworkManager.Singleton;
        // Offline or before networking starts, nothing is sent.
        if (network == null || network.CustomMessagingManager == null || !network.IsListening)
            return;

        // Player id, enemy network id and snatched flag: 17 bytes within the 32 reserved, read
        // back in this order by OnEscape.
        using (var writer = new FastBufferWriter(32, Allocator.Temp))
        {
            writer.WriteValueSafe(player);
            writer.WriteValueSafe(enemy);
            writer.WriteValueSafe(snatched);
            // The host sends to everyone; a client sends to the host, which relays it in OnEscape.
            if (network.IsServer)
            {
                network.CustomMessagingManager.SendNamedMessageToAll(Msg, writer, NetworkDelivery.Reliable);
                return;
            }
            network.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
        }
    }

    private static void OnEscape(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out ulong player);
            reader.ReadValueSafe(out ulong enemy);
            reader.ReadValueSafe(out bool snatched);

            NetworkManager network = NetworkManager.Singleton;
            // The host passes a client's escape on to everyone else.
            if (network.IsServer && sender != network.LocalClientId && !snatched)
                Send(player, enemy, false);

            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // The escaping player freed himself before sending, so his own machine skips it.
            if (local != null && local.playerClientId == player)
                return;

            StartOfRound round = StartOfRound.Instance;
            // A player id outside allPlayerScripts is dropped.
            if (round == null || player >= (ulong)round.allPlayerScripts.Length)
                return;

            // An enemy no longer spawned here is ignored.
            if (!network.SpawnManager.SpawnedObjects.TryGetValue(enemy, out NetworkObject spawned) || spawned == null)
                return;

            EnemyAI ai = spawned.GetComponent<EnemyAI>();
            if (ai != null)
                Free(round.allPlayerScripts[player], ai, snatched);
        }
        catch (Exception exception) { Plugin.Log.LogWarning("Lucky message: " + exception.Message); }
    }
}
