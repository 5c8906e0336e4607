/*
 * Sends the drink sound and the used count and scrap value of drink items between players over
 * named messages, with items identified by NetworkObjectId. A client sends to the server, which
 * applies the message and relays it to all clients; the server sends straight to all. State for an
 * item that is not yet spawned here is kept in pending until ApplyPending picks it up when that
 * item's DrinkItem exists. Register must run once per messaging manager before anything is sent,
 * and on a client it asks the server for the state of all partly used items.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Drinkable
{
    // Drink and used-state messages between players. Items are identified by the
    // NetworkObjectId of their GrabbableObject.
    static class Net
    {
        const string DrinkMsg = "Corvel.Drinkable.Drink";
        const string StateMsg = "Corvel.Drinkable.State";
        const string SyncMsg = "Corvel.Drinkable.SyncReq";

        static NetworkManager NM => NetworkManager.Singleton;
        /// <summary>
        /// The manager the handlers are registered on; registering again on the same one is
        /// skipped, and a new one registers again and clears pending.
        /// </summary>
        static CustomMessagingManager registeredOn;
        static readonly Dictionary<ulong, KeyValuePair<int, int>> pending = new Dictionary<ulong, KeyValuePair<int, int>>();

        internal static void Register()
        {
            var nm = NM;
            if (nm == null || nm.CustomMessagingManager == null || registeredOn == nm.CustomMessagingManager) return;
            registeredOn = nm.CustomMessagingManager;
            pending.Clear();
            var mm = nm.CustomMessagingManager;
            mm.RegisterNamedMessageHandler(DrinkMsg, OnDrink);
            mm.RegisterNamedMessageHandler(StateMsg, OnState);
            mm.RegisterNamedMessageHandler(SyncMsg, OnSyncRequest);
            Flags.Register(mm);
            Burp.Register(mm);
            Lucky.Register(mm);
            SodasBuff4.Register(mm);
            // On a client, an empty sync request goes to the server, which answers in
            // OnSyncRequest.
            if (!nm.IsServer)
                using (var w = new FastBufferWriter(4, Allocator.Temp))
                    mm.SendNamedMessage(SyncMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
        }

        // the drinker already played the drink locally; the other players play its sound
        internal static void SendDrink(GrabbableObject item)
        {
            var nm = NM;
            // An item with no NetworkObject has no id to send.
            if (nm == null || item == null || item.NetworkObject == null) return;
            using (var w = new FastBufferWriter(32, Allocator.Temp))
            {
                // The drinker's client id travels with the item id so the drinker can skip the
                // relayed copy.
                w.WriteValueSafe(nm.LocalClientId);
                w.WriteValueSafe(item.NetworkObjectId);
                if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(DrinkMsg, w, NetworkDelivery.Reliable);
                else nm.CustomMessagingManager.SendNamedMessage(DrinkMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        static void OnDrink(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out ulong drinker);
                r.ReadValueSafe(out ulong id);
                var nm = NM;
                // The server relays a client's message to everyone; its own messages are skipped
                // here because SendDrink already sent them to all.
                if (nm.IsServer && sender != nm.LocalClientId)
                    using (var w = new FastBufferWriter(32, Allocator.Temp))
                    {
                        w.WriteValueSafe(drinker);
                        w.WriteValueSafe(id);
                        nm.CustomMessagingManager.SendNamedMessageToAll(DrinkMsg, w, NetworkDelivery.Reliable);
                    }
                // the drinker already played it
                if (drinker == nm.LocalClientId) return;
                var item = Find(id);
                // The sound plays at the holder, and not when the holder is the local player.
                if (item != null && item.playerHeldBy != null && item.playerHeldBy != GameNetworkManager.Instance.localPlayerController)
                    Sfx.Play(item.playerHeldBy);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Drink message: " + e.Message); }
        }

        // Applies the used count and scrap value locally and sends them on. A message holds a
        // count followed by id, used and value for each item.
        internal static void SendState(GrabbableObject item, int used, int value)
        {
            var nm = NM;
            if (nm == null || item == null) return;
            // Applied here first, so the sender does not wait for the relay.
            Apply(item, used, value);
            using (var w = new FastBufferWriter(32, Allocator.Temp))
            {
                w.WriteValueSafe(1);
                w.WriteValueSafe(item.NetworkObjectId);
                w.WriteValueSafe(used);
                w.WriteValueSafe(value);
                if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(StateMsg, w, NetworkDelivery.Reliable);
                else nm.CustomMessagingManager.SendNamedMessage(StateMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        static void OnState(ulong sender, FastBufferReader r)
        {
            try
            {
                var nm = NM;
                r.ReadValueSafe(out int count);
                // Each entry takes 16 bytes (an 8-byte id and two 4-byte ints); with 36 bytes left
                // at most 2 entries fit, so a larger or negative count is refused before the
                // arrays are allocated.
                if (count < 0 || count > (r.Length - r.Position) / (sizeof(ulong) + sizeof(int) + sizeof(int)))
                {
                    Plugin.Log.LogWarning("State message: item count " + count + " does not match the message size.");
                    return;
                }
                var ids = new ulong[count]; var useds = new int[count]; var values = new int[count];
                for (var i = 0; i < count; i++)
                {
                    r.ReadValueSafe(out ids[i]); r.ReadValueSafe(out useds[i]); r.ReadValueSafe(out values[i]);
                    var item = Find(ids[i]);
                    if (item != null) Apply(item, useds[i], values[i]);
                    else pending[ids[i]] = new KeyValuePair<int, int>(useds[i], values[i]);
                }
                if (nm.IsServer && sender != nm.LocalClientId)
                    using (var w = new FastBufferWriter(16 + count * 16, Allocator.Temp))
                    {
                        w.WriteValueSafe(count);
                        for (var i = 0; i < count; i++)
                        {
                            w.WriteValueSafe(ids[i]); w.WriteValueSafe(useds[i]); w.WriteValueSafe(values[i]);
                        }
                        nm.CustomMessagingManager.SendNamedMessageToAll(StateMsg, w, NetworkDelivery.Reliable);
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("State message: " + e.Message); }
        }

        // A joining client asks for the state of every partly used item; the server answers
        // with one state message listing them.
        static void OnSyncRequest(ulong sender, FastBufferReader r)
        {
            var nm = NM;
            if (!nm.IsServer) return;
            try
            {
                var list = new List<DrinkItem>();
                var all = UnityEngine.Object.FindObjectsOfType<DrinkItem>();
                for (var i = 0; i < all.Length; i++)
                {
                    var d = all[i];
                    // Only used items that are spawned are listed; unused ones need no state.
                    if (d.used > 0 && d.item != null && d.item.NetworkObject != null && d.item.NetworkObject.IsSpawned) list.Add(d);
                }
                using (var w = new FastBufferWriter(16 + list.Count * 16, Allocator.Temp))
                {
                    w.WriteValueSafe(list.Count);
                    foreach (var d in list)
                    {
                        w.WriteValueSafe(d.item.NetworkObjectId); w.WriteValueSafe(d.used); w.WriteValueSafe(d.item.scrapValue);
                    }
                    // The answer goes only to the client that asked.
                    nm.CustomMessagingManager.SendNamedMessage(StateMsg, sender, w, NetworkDelivery.Reliable);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sync request: " + e.Message); }
        }

        static void Apply(GrabbableObject item, int used, int value)
        {
            var d = DrinkItem.For(item);
            if (d == null) return;
            // The scrap value changes only for scrap items, only to a positive value, and only
            // when it differs.
            if (item.itemProperties.isScrap && value > 0 && value != item.scrapValue) item.SetScrapValue(value);
            d.SetUsed(used);
        }

        // state that arrived before the item could be found is applied once its DrinkItem exists
        internal static void ApplyPending(DrinkItem d)
        {
            if (pending.Count == 0 || d.item == null || d.item.NetworkObject == null) return;
            KeyValuePair<int, int> p;
            if (!pending.TryGetValue(d.item.NetworkObjectId, out p)) return;
            // Removed before use, so each pending state is applied once.
            pending.Remove(d.item.NetworkObjectId);
            if (d.item.itemProperties.isScrap && p.Value > 0 && p.Value != d.item.scrapValue) d.item.SetScrapValue(p.Value);
            d.used = p.Key;
            d.RefreshScan();
        }

        static GrabbableObject Find(ulong id)
        {
            var nm = NM;
            // Returns null when there is no network manager or no spawned object has this id.
            if (nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj != null)
                return obj.GetComponent<GrabbableObject>();
            return null;
        }
    }
}
