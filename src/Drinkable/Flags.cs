/*
 * Shares each player's active drink effects as a one-byte bit mask sent in a named network
 * message. Tick builds the local mask from Buffs and Party, stores it and sends it. The server
 * relays masks from clients to everyone, and every peer records the masks of other players.
 * Register clears the old state, so the next Tick sends its mask, and must run before ticking.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Drinkable;

internal static class Flags
{
	/// <summary>
	/// Each flag is its own bit, so flags combine with OR; for example Silent with Drunk gives 5.
	/// </summary>
	internal const byte Silent = 1, Tipsy = 2, Drunk = 4, PartyHost = 8, Hot = 16, Locked = 32;
	private const string Msg = "Corwin.Drinkable.Flags";
	private static readonly Dictionary<ulong, byte> byPlayer = new();
	private static byte sent;
	private static float nextSend;

	/// <summary>
	/// A null player or one with no entry reads as 0, meaning no effects.
	/// </summary>
	internal static byte Of(PlayerControllerB p) =>
		p != null && byPlayer.TryGetValue(p.playerClientId, out byte f) ? f : (byte)0;

	internal static bool Has(PlayerControllerB p, byte flag) => (Of(p) & flag) != 0;

	internal static void Register(CustomMessagingManager cmm)
	{
		byPlayer.Clear();
		sent = byte.MaxValue;
		cmm.RegisterNamedMessageHandler(Msg, OnFlags);
	}

	internal static void Tick(PlayerControllerB me)
	{
		byte f = 0;
		if (!me.isPlayerDead)
		{
			if (Buffs.Has(BuffKind.Silent)) f |= Silent;
			if (Buffs.Has(BuffKind.Tipsy)) f |= Tipsy;
			if (Buffs.Has(BuffKind.Drunk)) f |= Drunk;
			if (Party.IsHost) f |= PartyHost;
			if (Buffs.Has(BuffKind.HotStuff)) f |= Hot;
			if (Buffs.Has(BuffKind.LockedIn)) f |= Locked;
		}
		byPlayer[me.playerClientId] = f;
		// An unchanged mask is not sent again, except that a nonzero mask is resent every five
		// seconds. A change back to 0 is sent only once, and so is the first mask after Register,
		// even an empty one, so a player who takes over a slot clears its old mask.
		if (f == sent && (f == 0 || Time.time < nextSend)) return;
		sent = f;
		nextSend = Time.time + 5f;
		Send(me.playerClientId, f);
	}

	private static void Send(ulong player, byte flags)
	{
		NetworkManager net = NetworkManager.Singleton;
		if (net == null || net.CustomMessagingManager == null || !net.IsListening) return;
		using var w = new FastBufferWriter(16, Allocator.Temp);
		w.WriteValueSafe(player);
		w.WriteValueSafe(flags);
		// A client sends only to the server (id 0), which relays the message on.
		if (net.IsServer) net.CustomMessagingManager.SendNamedMessageToAll(Msg, w, NetworkDelivery.Reliable);
		else net.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
	}

	private static void OnFlags(ulong sender, FastBufferReader r)
	{
		try
		{
			r.ReadValueSafe(out ulong player);
			r.ReadValueSafe(out byte flags);
			NetworkManager net = NetworkManager.Singleton;
			// The server relays only messages from other peers, so its own broadcasts are not sent
			// out twice.
			if (net.IsServer && sender != net.LocalClientId) Send(player, flags);
			PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
			// The local player's mask comes from Tick, so echoes of it are ignored.
			if (local != null && local.playerClientId == player) return;
			byPlayer[player] = flags;
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogWarning("Flags message: " + e.Message);
		}
	}
}
