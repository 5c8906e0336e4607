/*
 * Reacts to enemies grabbing the local player while the HotStuff buff is active. A touch postfix
 * records which enemy collided with the local player, and the damage prefix acts only when a hit
 * lands within 0.4 s of that touch. It then cuts the damage, stuns the enemy at most once per
 * cooldown, broadcasts the stun, and may hit the enemy back. Stun messages pass through the
 * server, which relays a client's message to everyone, and each receiver except the originating
 * player applies the stun and steam locally. A web prefix breaks spider webs instead of letting
 * the local player walk in, and Steam puffs steam from other players flagged Steamy on a
 * randomized per-player timer.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Drinkable;

// HOT-HEADED (Hot Stuff): touching mobs flinch, you take less damage, they sometimes get burned back.
// STEAMY: steam puffs off steamy players; webs burn off as you walk in.
internal static class HotStuff
{
    private static SodaConfig C => SodaConfig.Instance;
    private const string Msg = "Tinker.Drinkable.HotStun";
    /// <summary>
    /// Starts at -10 so the 0.4 s window check in DamagePrefix fails until a real touch has been
    /// recorded.
    /// </summary>
    private static float touchedAt = -10f;
    private static EnemyAI? toucher;
    /// <summary>
    /// Last stun time per enemy instance, used for the HotStunCooldown rate limit; entries are
    /// cleared only in Register.
    /// </summary>
    private static readonly Dictionary<EnemyAI, float> stunnedAt = new();
    private static readonly Dictionary<ulong, float> nextPuff = new(); // steamy puff timing per player

    internal static void Register(CustomMessagingManager cmm)
    {
        // Rate limits start fresh each time the handler is registered.
        stunnedAt.Clear();
        cmm.RegisterNamedMessageHandler(Msg, OnStun);
    }

    // TOUCH: remember which enemy touched you.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.MeetsStandardPlayerCollisionConditions))]
    internal static void TouchPostfix(EnemyAI __instance, PlayerControllerB __result)
    {
        // Only touches on the local player are recorded, since the damage cut happens on the
        // client taking the hit.
        if (__result != null && NewDrinks.IsLocal(__result))
        { toucher = __instance; touchedAt = Time.time; }
    }

    // DAMAGE: hot skin reduces incoming damage from the enemy that just touched you.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    internal static void DamagePrefix(PlayerControllerB __instance, ref int damageNumber, bool fallDamage, bool __runOriginal)
    {
        try
        {
            // When __runOriginal is false, an earlier prefix has already cancelled the damage, so
            // there is nothing to reduce; falls and zero damage are ignored too.
            if (!__runOriginal || C == null || damageNumber <= 0 || fallDamage)
                return;
            if (!NewDrinks.IsLocal(__instance) || __instance.isPlayerDead)
                return;
            // The 0.4 s window ties the hit to the touch, so later damage from any source passes
            // through unchanged.
            if (!Buffs.Has(BuffKind.HotStuff) || toucher == null || toucher.isEnemyDead || Time.time - touchedAt > 0.4f)
                return;

            EnemyAI enemy = toucher;
            // Clearing the toucher lets one touch reduce at most one hit. Example: with HotSkin
            // 30, a 20-damage hit becomes round(20 × 0.7) = 14; HotSkin at 100 or above clamps to
            // a full cut, but the Max keeps at least 1 damage.
            toucher = null;

            // Hot skin: a slice of every hit burns off.
            damageNumber = Mathf.Max(1, Mathf.RoundToInt(damageNumber * (1f - Mathf.Clamp01(C.HotSkin.Value / 100f))));

            // Stun, rate-limited.
            if (stunnedAt.TryGetValue(enemy, out float last) && Time.time - last < C.HotStunCooldown.Value)
                return;
            // The time is stored before Stun runs, so the cooldown starts even when Stun exits
            // early because HotStun is 0.
            stunnedAt[enemy] = Time.time;

            // Stuns locally first, then sends; receivers skip the player id that matches their
            // own, so this client is not stunned twice when the server relays the message back.
            Stun(enemy, __instance);
            Send(enemy.NetworkObjectId, __instance.playerClientId);

            // Chance to burn back.
            if (Random.value < Mathf.Clamp01(C.HotBurnBack.Value))
                enemy.HitEnemyOnLocalClient(1, (enemy.transform.position - __instance.transform.position).normalized,
                    __instance, true, -1);
            for (int i = 0; i < 4; i++)
                Fx.SteamPuff(enemy.transform.position + Vector3.up * 1.2f + Random.insideUnitSphere * 0.4f, Random.onUnitSphere);
        }
        catch (System.Exception e) { BuffPatches.Once("hot stuff", e); }
    }

    private static void Stun(EnemyAI enemy, PlayerControllerB? by)
    {
        // A HotStun of zero or less turns stunning off, both for local hits and for received
        // messages.
        if (enemy == null || enemy.isEnemyDead || C.HotStun.Value <= 0)
            return;
        enemy.SetEnemyStunned(true, C.HotStun.Value, by);
        // The zap effect plays only for enemy types that can actually be stunned.
        if (enemy.enemyType != null && enemy.enemyType.canBeStunned)
            HotZap.Play(enemy, by, C.HotStun.Value);
    }

    private static void Send(ulong enemy, ulong player)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null || !nm.IsListening)
            return;
        // 32 bytes holds the two ulong ids (16 bytes); the Temp buffer is disposed by the using
        // declaration.
        using var w = new FastBufferWriter(32, Allocator.Temp);
        w.WriteValueSafe(enemy);
        w.WriteValueSafe(player);
        // The server sends to all clients directly, while a client sends only to the server, which
        // then relays the message in OnStun.
        if (nm.IsServer)
            nm.CustomMessagingManager.SendNamedMessageToAll(Msg, w, NetworkDelivery.Reliable);
        else
            nm.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
    }

    private static void OnStun(ulong sender, FastBufferReader r)
    {
        try
        {
            r.ReadValueSafe(out ulong enemyId);
            r.ReadValueSafe(out ulong playerId);
            var nm = NetworkManager.Singleton;
            // The server forwards a client's message to everyone; messages the server sent itself
            // are not sent again.
            if (nm.IsServer && sender != nm.LocalClientId) Send(enemyId, playerId);
            var me = GameNetworkManager.Instance?.localPlayerController;
            // The originating player already stunned the enemy in DamagePrefix.
            if (me != null && me.playerClientId == playerId) return;

            if (!nm.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out var obj) || obj == null)
                return;
            var sor = StartOfRound.Instance;
            // The player id is used as an index into allPlayerScripts; an out-of-range id leaves
            // the stunner null instead of throwing.
            var by = sor != null && playerId < (ulong)sor.allPlayerScripts.Length ? sor.allPlayerScripts[playerId] : null;
            var enemy = obj.GetComponent<EnemyAI>();
            Stun(enemy, by);
            if (enemy != null)
                for (int i = 0; i < 4; i++)
                    Fx.SteamPuff(enemy.transform.position + Vector3.up * 1.2f + Random.insideUnitSphere * 0.4f, Random.onUnitSphere);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Hot Stuff message: " + e.Message); }
    }

    // ---- Burn through webs ----

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SandSpiderWebTrap), nameof(SandSpiderWebTrap.OnTriggerEnter))]
    internal static bool WebPrefix(SandSpiderWebTrap __instance, Collider other)
    {
        try
        {
            // Returning true lets the original OnTriggerEnter run normally.
            if (C == null || !C.HotWebs.Value || !Buffs.Has(BuffKind.HotStuff) || other == null)
                return true;
            var player = other.GetComponent<PlayerControllerB>();
            // Only the buffed local player burns through; everyone else enters the web as usual.
            if (!NewDrinks.IsLocal(player) || player.isPlayerDead)
                return true;
            // Break the web instead of stepping in.
            __instance.Hit(1, Vector3.zero, player);
            // Skipping the original keeps the player from being caught by the web that was just
            // hit.
            return false;
        }
        catch (System.Exception e) { BuffPatches.Once("burn through", e); return true; }
    }

    // STEAMY: occasional steam puffs off the heads of other steamy players.
    internal static void Steam(PlayerControllerB me)
    {
        var sor = StartOfRound.Instance;
        if (sor == null) return;
        foreach (var p in sor.allPlayerScripts)
        {
            // The local player is skipped, so only others' steam is drawn here.
            if (p == null || p == me || !p.isPlayerControlled || p.isPlayerDead) continue;
            if (!Flags.Has(p, Flags.Hot)) continue;
            if (nextPuff.TryGetValue(p.playerClientId, out float next) && Time.time < next) continue;
            // A random 2.2–3.6 s gap per player keeps the puffs of several players from falling
            // into step.
            nextPuff[p.playerClientId] = Time.time + Random.Range(2.2f, 3.6f);
            // Falls back to the camera when the global head transform is missing.
            Transform head = p.playerGlobalHead != null ? p.playerGlobalHead : p.gameplayCamera.transform;
            // Two puffs, one 0.16 units to each side of the head, each pushed outward along that
            // side.
            foreach (float side in new[] { -1f, 1f })
                Fx.SteamPuff(head.position + head.right * side * 0.16f, head.right * side);
        }
    }
}
