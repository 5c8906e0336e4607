/*
 * Start gives the local player the Party buff at tier 2, plays confetti and a horn, and broadcasts
 * the player's id and position. The server relays this message, and each receiver plays the effect
 * on the sender; a live receiver within PartyRange also joins at tier 1. Tick counts the other
 * live players within range every 0.5 s into Crowd, which picks the speed and refill bonus tiers.
 * Two BlobAI patches follow: blobs near a partying player who is in line of sight have their tamed
 * timer held up, and the hosting local player's own contact with a blob is ignored.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Drinkable;

// PARTY!: starting a party toggles you on, nearby players join, and the crowd scales
// the speed and refill bonuses.
internal static class Party
{
    private static SodaConfig C => SodaConfig.Instance;
    private const string Msg = "Tinker.Drinkable.Party";
    /// <summary>
    /// Next time Tick may recount; this limits the scan to twice a second.
    /// </summary>
    private static float nextCount;

    /// <summary>
    /// Tier 2 marks the player who started the party, and joiners get tier 1; with no Party buff
    /// this is false.
    /// </summary>
    internal static bool IsHost => Buffs.Get(BuffKind.Party)?.tier == 2;

    internal static void Register(CustomMessagingManager cmm)
    {
        cmm.RegisterNamedMessageHandler(Msg, OnParty);
    }

    /// <summary>Other players within party range. Updated on the local player's tick.</summary>
    internal static int Crowd { get; private set; }

    internal static void Tick(PlayerControllerB me)
    {
        if (!Buffs.Has(BuffKind.Party) || Time.time < nextCount || C == null)
            return;
        nextCount = Time.time + 0.5f;
        // Squared range avoids a square root per player; for example, a range of 10 compares
        // against 100.
        float r = C.PartyRange.Value * C.PartyRange.Value;
        int n = 0;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || p == me || !p.isPlayerControlled || p.isPlayerDead) continue;
            float d = (p.transform.position - me.transform.position).sqrMagnitude;
            if (d > r) continue;
            n++;
        }
        // Crowd keeps its last value between counts. A Crowd of 0 or 1 uses the base PartySpeed
        // and PartyRefill, 2 uses the "2" values, and 3 or more uses the "3" values.
        Crowd = n;
    }

    /// <summary>Speed bonus (%) for the current crowd - 3+ uses the top tier.</summary>
    internal static float SpeedPct => Crowd switch
    {
        2 => C.PartySpeed2.Value,
        >= 3 => C.PartySpeed3.Value,
        _ => C.PartySpeed.Value,
    };

    /// <summary>Refill bonus (%) for the current crowd.</summary>
    internal static float RefillPct => Crowd switch
    {
        2 => C.PartyRefill2.Value,
        >= 3 => C.PartyRefill3.Value,
        _ => C.PartyRefill.Value,
    };

    // Local: start (or refresh) the party, broadcast so nearby players are pulled in.
    internal static void Start(PlayerControllerB me)
    {
        var b = Buffs.Add(BuffKind.Party, C.PartyTime.Value);
        // Add may return an existing buff, so time left and length are reset to the full
        // PartyTime, making a restart a refresh; tier 2 marks this player as host.
        if (b != null) { Buffs.SetLeft(b, C.PartyTime.Value); b.length = C.PartyTime.Value; b.tier = 2; }
        Effect(me);
        // The effect plays locally before sending, because receivers skip messages carrying their
        // own id.
        Send(me.playerClientId, me.transform.position);
    }

    private static void Send(ulong player, Vector3 at)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null || !nm.IsListening)
            return;
        // 48 bytes fits the ulong id (8 bytes) plus the Vector3 position (12 bytes).
        using var w = new FastBufferWriter(48, Allocator.Temp);
        w.WriteValueSafe(player);
        w.WriteValueSafe(at);
        if (nm.IsServer)
            nm.CustomMessagingManager.SendNamedMessageToAll(Msg, w, NetworkDelivery.Reliable);
        else
            nm.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
    }

    private static void OnParty(ulong sender, FastBufferReader r)
    {
        try
        {
            r.ReadValueSafe(out ulong player);
            r.ReadValueSafe(out Vector3 at);
            var nm = NetworkManager.Singleton;
            // Same relay as in the stun message: the server forwards a client's message to
            // everyone.
            if (nm.IsServer && sender != nm.LocalClientId) Send(player, at);
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (me == null || me.playerClientId == player) return;
            var sor = StartOfRound.Instance;
            if (sor != null && player < (ulong)sor.allPlayerScripts.Length)
                Effect(sor.allPlayerScripts[player]);
            // Dead or uncontrolled players see the effect but never join.
            if (me.isPlayerDead || !me.isPlayerControlled) return;
            if (Vector3.Distance(me.transform.position, at) > C.PartyRange.Value)
                return;
            var b = Buffs.Add(BuffKind.Party, C.PartyTime.Value);
            // A player who is already hosting keeps tier 2 rather than being demoted by a joining
            // message.
            if (b != null && b.tier != 2) b.tier = 1; // 1 = joined via someone else
            // A failure showing the tip is swallowed; the buff has already been granted by this
            // point.
            try { HUDManager.Instance.DisplayTip("Party!", "You joined the party.", false, false, "LC_Tip1"); }
            catch { }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Party message: " + e.Message); }
    }

    private static void Effect(PlayerControllerB p)
    {
        if (p == null) return;
        // Falls back to the body transform when the player has no gameplay camera.
        Transform head = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
        Fx.ConfettiBurst(head.position + head.forward * 0.6f + Vector3.up * 0.1f,
            (Vector3.up + head.forward * 0.4f).normalized, 70);
        GameSounds.At(p, GameSounds.Horn, 1f, 1.15f);
    }

    // ---- Blobs are friendly to the party ----

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BlobAI), "Update")]
    internal static void BlobPostfix(BlobAI __instance)
    {
        if (__instance == null || __instance.isEnemyDead)
            return;
        var sor = StartOfRound.Instance;
        if (sor == null) return;
        foreach (var p in sor.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead)
                continue;
            // The local player counts while hosting; others count by their blob-friend flag.
            bool inParty = NewDrinks.IsLocal(p) ? IsHost : Flags.Has(p, Flags.PartyHost);
            if (!inParty)
                continue;
            // Only partying players within 12 units can affect this blob.
            if (Vector3.Distance(__instance.transform.position, p.transform.position) > 12f)
                continue;
            // Line of sight - a blob behind a wall doesn't know you're there.
            if (Physics.Linecast(__instance.transform.position + Vector3.up * 0.5f,
                    p.transform.position + Vector3.up * 0.5f,
                    StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                continue;
            // Runs every blob frame, so tamedTimer stays at 2 or more while a partier is close and
            // visible; the Max never shortens a longer timer.
            tamed(__instance) = Mathf.Max(tamed(__instance), 2f);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlobAI), nameof(BlobAI.OnTriggerStay))]
    internal static bool BlobTouchPrefix(Collider other)
    {
        // Applies only while the local player hosts a party; other players' contacts run the
        // original trigger.
        if (!IsHost || other == null)
            return true;
        var p = other.GetComponent<PlayerControllerB>();
        // Returning false skips the blob's trigger handling for the hosting local player only.
        return !NewDrinks.IsLocal(p);
    }

    /// <summary>
    /// Reference to the private tamedTimer field, read and written in place by BlobPostfix.
    /// </summary>
    private static readonly AccessTools.FieldRef<BlobAI, float> tamed =
        AccessTools.FieldRefAccess<BlobAI, float>("tamedTimer");
}
