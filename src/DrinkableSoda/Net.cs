/*
 * Keeps drink sounds and can state in step across players using three named Netcode messages. A
 * client that drinks or changes a can sends to the server, which relays the message to everyone,
 * while the server broadcasts directly. State messages carry a count followed by id, used and
 * value entries. These are applied to cans already spawned here, or parked in pending until the
 * can appears and ApplyPending picks them up. Register must run for the current NetworkManager
 * before messages flow, and a joining client then asks the server for every partly drunk can.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace DrinkableSoda
{
    internal static class Net
    {
        private const string DrinkMsg = "Verrow.DrinkableSoda.Drink";
        private const string StateMsg = "Verrow.DrinkableSoda.State";
        private const string SyncMsg = "Verrow.DrinkableSoda.SyncReq";
        /// <summary>
        /// The manager the handlers were last registered on, so Register does nothing when called
        /// again for the same session but runs again for a new one.
        /// </summary>
        private static NetworkManager registeredOn;
        private static NetworkManager NM => NetworkManager.Singleton;

        internal static void Register()
        {
            var nm = NM;
            // Returns early while messaging isn't ready, so a later call can still register.
            if (nm == null || nm.CustomMessagingManager == null || registeredOn == nm)
                return;
            registeredOn = nm;
            // Clearing pending drops entries from an earlier session, whose network ids no longer
            // match anything.
            pending.Clear();
            var cmm = nm.CustomMessagingManager;
            cmm.RegisterNamedMessageHandler(DrinkMsg, OnDrink);
            cmm.RegisterNamedMessageHandler(StateMsg, OnState);
            cmm.RegisterNamedMessageHandler(SyncMsg, OnSyncRequest);
            // A non-server client sends an empty sync request, and the server answers with a state
            // message to this client alone (see OnSyncRequest).
            if (!nm.IsServer)
            {
                using var w = new FastBufferWriter(4, Allocator.Temp);
                cmm.SendNamedMessage(SyncMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// The payload is the local client's id, the can's network id and the pill flag, the same
        /// three values OnDrink reads and relays.
        /// </summary>
        internal static void SendDrink(GrabbableObject item, bool pill)
        {
            var nm = NM;
            if (nm == null || item == null || item.NetworkObject == null)
                return;
            using var w = new FastBufferWriter(32, Allocator.Temp);
            ulong sender = nm.LocalClientId, id = item.NetworkObjectId;
            w.WriteValueSafe(in sender);
            w.WriteValueSafe(in id);
            w.WriteValueSafe(in pill);
            // The server broadcasts straight away; a client goes through the server, which relays
            // in OnDrink.
            if (nm.IsServer)
                nm.CustomMessagingManager.SendNamedMessageToAll(DrinkMsg, w, NetworkDelivery.Reliable);
            else
                nm.CustomMessagingManager.SendNamedMessage(DrinkMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
        }

        private static void OnDrink(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out ulong who);
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out bool pill);
                var nm = NM;
                // Only the server relays, and only messages from another client, so a host's own
                // broadcast isn't sent twice. The relay keeps the original who, not the relaying
                // sender.
                if (nm.IsServer && sender != nm.LocalClientId)
                {
                    using var w = new FastBufferWriter(32, Allocator.Temp);
                    w.WriteValueSafe(in who);
                    w.WriteValueSafe(in id);
                    w.WriteValueSafe(in pill);
                    nm.CustomMessagingManager.SendNamedMessageToAll(DrinkMsg, w, NetworkDelivery.Reliable);
                }
                // The drinker ignores the relayed copy of its own message.
                if (who == nm.LocalClientId)
                    return;
                var g = Find(id);
                // The sound plays at the holding player only when the can is spawned here, held,
                // and not held by the local player.
                if (g != null && g.playerHeldBy != null && g.playerHeldBy != GameNetworkManager.Instance.localPlayerController)
                    Sfx.Play(g.playerHeldBy, pill);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Drink message: " + e.Message); }
        }

        /// <summary>
        /// Applies the state locally first, then sends it as a one-entry state message in the same
        /// format that OnState and OnSyncRequest use.
        /// </summary>
        internal static void SendState(GrabbableObject item, int used, int value)
        {
            var nm = NM;
            if (nm == null || item == null)
                return;
            Apply(item, used, value);
            using var w = new FastBufferWriter(32, Allocator.Temp);
            int one = 1;
            ulong id = item.NetworkObjectId;
            w.WriteValueSafe(in one);
            w.WriteValueSafe(in id);
            w.WriteValueSafe(in used);
            w.WriteValueSafe(in value);
            if (nm.IsServer)
                nm.CustomMessagingManager.SendNamedMessageToAll(StateMsg, w, NetworkDelivery.Reliable);
            else
                nm.CustomMessagingManager.SendNamedMessage(StateMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
        }

        private static void OnState(ulong sender, FastBufferReader r)
        {
            try
            {
                var nm = NM;
                r.ReadValueSafe(out int count);
                // Each entry is an id, a used count and a value: 16 bytes.
                if (count < 0 || count > (r.Length - r.Position) / 16)
                {
                    Plugin.Log.LogWarning("State message: bad entry count " + count);
                    return;
                }
                var ids = new ulong[count];
                var useds = new int[count];
                var values = new int[count];
                for (int i = 0; i < count; i++)
                {
                    r.ReadValueSafe(out ids[i]);
                    r.ReadValueSafe(out useds[i]);
                    r.ReadValueSafe(out values[i]);
                    var g = Find(ids[i]);
                    // A can not yet spawned here has its state stored by id, and a later entry for
                    // the same id overwrites the earlier one.
                    if (g != null) Apply(g, useds[i], values[i]);
                    else pending[ids[i]] = new KeyValuePair<int, int>(useds[i], values[i]);
                }
                // The server relays the entries it just applied, so the other clients see a
                // client's change.
                if (nm.IsServer && sender != nm.LocalClientId)
                {
                    // The capacity allows 16 bytes per entry plus room for the 4-byte count.
                    using var w = new FastBufferWriter(16 + count * 16, Allocator.Temp);
                    w.WriteValueSafe(in count);
                    for (int i = 0; i < count; i++)
                    {
                        w.WriteValueSafe(in ids[i]);
                        w.WriteValueSafe(in useds[i]);
                        w.WriteValueSafe(in values[i]);
                    }
                    nm.CustomMessagingManager.SendNamedMessageToAll(StateMsg, w, NetworkDelivery.Reliable);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("State message: " + e.Message); }
        }

        private static void OnSyncRequest(ulong sender, FastBufferReader r)
        {
            var nm = NM;
            // Only the server answers, with one state message sent to the requester alone; a count
            // of zero is still sent.
            if (!nm.IsServer)
                return;
            try
            {
                var list = new List<Drinkable>();
                foreach (var d in Object.FindObjectsOfType<Drinkable>())
                    if (d.used > 0 && d.item != null && d.item.NetworkObject != null && d.item.NetworkObject.IsSpawned)
                        list.Add(d);
                using var w = new FastBufferWriter(16 + list.Count * 16, Allocator.Temp);
                int n = list.Count;
                w.WriteValueSafe(in n);
                foreach (var d in list)
                {
                    ulong id = d.item.NetworkObjectId;
                    int used = d.used, value = d.item.scrapValue;
                    w.WriteValueSafe(in id);
                    w.WriteValueSafe(in used);
                    w.WriteValueSafe(in value);
                }
                nm.CustomMessagingManager.SendNamedMessage(StateMsg, sender, w, NetworkDelivery.Reliable);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Sync request: " + e.Message); }
        }

        /// <summary>
        /// Items without a Drinkable are ignored. A value of zero or below leaves the scrap value
        /// as it is, and non-scrap items never have it set.
        /// </summary>
        private static void Apply(GrabbableObject item, int used, int value)
        {
            var d = Drinkable.For(item);
            if (d == null)
                return;
            if (item.itemProperties.isScrap && value > 0 && value != item.scrapValue)
                item.SetScrapValue(value);
            d.SetUsed(used);
        }

        // Cans that weren't spawned here yet when the state arrived.
        private static readonly Dictionary<ulong, KeyValuePair<int, int>> pending = new Dictionary<ulong, KeyValuePair<int, int>>();
        /// <summary>
        /// Removes the stored entry for this can, if there is one, so it applies only once. Unlike
        /// Apply, it assigns used directly and then calls RefreshScan.
        /// </summary>
        internal static void ApplyPending(Drinkable d)
        {
            if (pending.Count == 0 || d.item == null || d.item.NetworkObject == null)
                return;
            if (pending.TryGetValue(d.item.NetworkObjectId, out var s))
            {
                pending.Remove(d.item.NetworkObjectId);
                if (d.item.itemProperties.isScrap && s.Value > 0 && s.Value != d.item.scrapValue)
                    d.item.SetScrapValue(s.Value);
                d.used = s.Key;
                d.RefreshScan();
            }
        }

        /// <summary>
        /// Returns null when the id isn't in the spawn table or when the object has no
        /// GrabbableObject.
        /// </summary>
        private static GrabbableObject Find(ulong id)
        {
            var nm = NM;
            if (nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj != null)
                return obj.GetComponent<GrabbableObject>();
            return null;
        }
    }
}
