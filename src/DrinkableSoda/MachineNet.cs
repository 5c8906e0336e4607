using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace DrinkableSoda
{
    // Multiplayer for the Soda Machine, over named messages. A client asks the host to run the machine;
    // funds come from the group's credits and the drink is dispensed by the host.
    //
    // The free drink and the maximum amount of drinks are PER PLAYER PER DAY, and the record lives on the
    // HOST and is saved with the host's save file. "Per player" means each person (keyed by Steam id, or by
    // name when there is none). A client asks the host, the host answers, and the host's copy is the only
    // one that ever counts.
    //
    // The day is read from StartOfRound's daysSpent, so resetting is independent of the time of day.
    // The drink that lands is limited by stock too.
    internal static class MachineNet
    {
        private const string UseMsg = "Corvid.DrinkableSoda.MachineUse";
        private const string PressMsg = "Corvid.DrinkableSoda.MachinePress";
        private const string ItemMsg = "Corvid.DrinkableSoda.MachineItem";
        private const string ClaimsMsg = "Corvid.DrinkableSoda.MachineClaims";
        private const string ClaimReqMsg = "Corvid.DrinkableSoda.MachineClaimReq";
        private const string SaveKey = "Verrow.DrinkableSoda.MachineClaims";
        private static NetworkManager registeredOn;
        private static string claimsFile;

        // How many of each drink are left in this day's batch is saved under its own key, so a save
        // written before this existed just rolls a fresh batch.
        private const string StockKey = "Verrow.DrinkableSoda.MachineStock";
        private static bool stockReady;

        // The machine that's auto-placed onto a save is marked under this key, with a format version.
        private const string PlacedKey = "Verrow.DrinkableSoda.MachinePlaced";
        private const int PlacedVersion = 2;
        private static Terminal term;

        private static NetworkManager NM => NetworkManager.Singleton;

        internal static bool Limited => SodaConfig.Instance != null && SodaConfig.Instance.MachineStock.Value;

        // What a button has left today. int.MaxValue when stock isn't in use, so the UI never has to
        // special-case it.
        internal static int StockLeft(int button)
        {
            if (!Limited)
            {
                return int.MaxValue;
            }

            if (NM != null && NM.IsServer)
            {
                EnsureDay();
            }

            return button >= 0 && button < stock.Length ? stock[button] : 0;
        }

        // The rare drinks roll their stock on their own: each further unit, up to max, is odds times as
        // likely as the one before it.
        private static int SpecialStock(int max, float odds)
        {
            max = Mathf.Max(0, max);
            odds = Mathf.Clamp(odds, 0.01f, 1f);
            float total = 0f;
            float mass = 1f;
            for (int i = 0; i <= max; i++)
            {
                total += mass;
                mass *= odds;
            }

            float roll = Random.value * total;
            mass = 1f;
            for (int i = 0; i <= max; i++)
            {
                roll -= mass;
                if (roll <= 0f)
                {
                    return i;
                }

                mass *= odds;
            }

            return max;
        }

        // How many of each drink this day's batch holds. The regulars each roll between MachineStockMin and
        // MachineStockMax; the rare drinks roll on their own (see SpecialStock). Even 0 is reachable.
        private static void Restock()
        {
            SodaConfig cfg = SodaConfig.Instance;
            int min = Mathf.Max(0, Mathf.Min(cfg.MachineStockMin.Value, cfg.MachineStockMax.Value));
            int max = Mathf.Max(min, Mathf.Max(cfg.MachineStockMin.Value, cfg.MachineStockMax.Value));
            for (int i = 0; i < stock.Length; i++)
            {
                DrinkDef d = DefAt(i);
                if (d != null && d.special)
                {
                    stock[i] = SpecialStock(cfg.MachineRareStock.Value, cfg.MachineRareChance.Value);
                }
                else
                {
                    stock[i] = Random.Range(min, max + 1);
                }
            }

            stockReady = true;
            Plugin.Log.LogInfo("Soda Machine restocked: " + string.Join(", ", stock));
        }

        // (Re)register the named message handlers against the current manager. Doing it once per manager
        // means a fresh manager always gets them.
        internal static void Register()
        {
            NetworkManager nm = NM;
            if (nm == null || nm.CustomMessagingManager == null || registeredOn == nm)
            {
                return;
            }

            registeredOn = nm;
            claims.Clear();
            claimsDay = -1;
            claimsFile = null;

            CustomMessagingManager c = nm.CustomMessagingManager;
            c.RegisterNamedMessageHandler(UseMsg, OnUse);
            c.RegisterNamedMessageHandler(PressMsg, OnPress);
            c.RegisterNamedMessageHandler(ItemMsg, OnItem);
            c.RegisterNamedMessageHandler(ClaimsMsg, OnClaims);
            c.RegisterNamedMessageHandler(ClaimReqMsg, OnClaimRequest);

            // Ask the host for the current claims, so a client that (re)started finds out right away.
            if (!nm.IsServer)
            {
                using (FastBufferWriter w = new FastBufferWriter(4, Allocator.Temp))
                {
                    c.SendNamedMessage(ClaimReqMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
                }
            }
        }

        // Has the auto-placed machine been written to this save file? Only honoured when the marker holds
        // the CURRENT version of the format -- a file from an older one has the key but not the promise.
        internal static bool AutoPlacedBefore()
        {
            try
            {
                string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
                return !string.IsNullOrEmpty(file) && ES3.KeyExists(PlacedKey, file)
                    && ES3.Load<int>(PlacedKey, file, 0) >= PlacedVersion;
            }
            catch
            {
                return false;
            }
        }

        internal static void MarkAutoPlaced()
        {
            try
            {
                string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
                if (!string.IsNullOrEmpty(file))
                {
                    ES3.Save(PlacedKey, PlacedVersion, file);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Soda Machine save: " + e.Message);
            }
        }

        // Per player, not per client: Steam ids survive a reconnect. Without one, the name is the key.
        internal static string Key(PlayerControllerB p)
        {
            return p.playerSteamId != 0UL ? p.playerSteamId.ToString() : "name:" + p.playerUsername;
        }

        // The free drinks left for this player today.
        internal static int LeftToday(PlayerControllerB p)
        {
            if (NM != null && NM.IsServer)
            {
                EnsureDay();
            }

            int cap = SodaConfig.Instance != null ? SodaConfig.Instance.MachinePerDay.Value : 1;
            claims.TryGetValue(Key(p), out int used);
            return Mathf.Max(0, cap - used);
        }

        private static SodaMachine Find(ulong id)
        {
            return SodaMachine.All.FirstOrDefault(m => m != null && m.Id == id);
        }

        // Client: ask the host to run this machine. The host runs it directly.
        internal static void SendUse(SodaMachine m, PlayerControllerB p, int button, bool expectFree)
        {
            NetworkManager nm = NM;
            if (nm == null)
            {
                return;
            }

            if (nm.IsServer)
            {
                HandleUse(m, (int)p.playerClientId, button, expectFree);
                return;
            }

            m.SetBusy(true);
            using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
            {
                ulong id = m.Id; w.WriteValueSafe(in id);
                int player = (int)p.playerClientId; w.WriteValueSafe(in player);
                w.WriteValueSafe(in button);
                w.WriteValueSafe(in expectFree);
                nm.CustomMessagingManager.SendNamedMessage(UseMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        private static void OnUse(ulong sender, FastBufferReader r)
        {
            try
            {
                if (!NM.IsServer)
                {
                    return;
                }

                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out int requested);
                r.ReadValueSafe(out int button);
                r.ReadValueSafe(out bool expectFree);

                // The player is the one behind the sending connection, whatever index the message names.
                StartOfRound s = StartOfRound.Instance;
                if (s == null || s.ClientPlayerList == null || !s.ClientPlayerList.TryGetValue(sender, out int player))
                {
                    return;
                }

                SodaMachine m = Find(id);
                if (m != null)
                {
                    HandleUse(m, player, button, expectFree);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Soda Machine use: " + e.Message);
            }
        }

        // Roll over on the in-game day: StartOfRound's daysSpent, not a time of day.
        private static void EnsureDay()
        {
            StartOfRound s = StartOfRound.Instance;
            int day = s != null ? s.gameStats.daysSpent : 0;
            string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            if (file != claimsFile)
            {
                claimsFile = file;
                Load(file);
            }

            if (claimsDay != day)
            {
                claims.Clear();
                claimsDay = day;
                Restock();
                Save();
            }
            else if (!stockReady)
            {
                // A save file from before stock existed: claims already roll over, stock didn't exist yet.
                Restock();
                Save();
            }
        }

        private static void HandleUse(SodaMachine m, int playerIndex, int button, bool expectFree)
        {
            StartOfRound s = StartOfRound.Instance;
            if (s == null || playerIndex < 0 || playerIndex >= s.allPlayerScripts.Length
                || button < 0 || button >= ButtonOrder.Length)
            {
                return;
            }

            PlayerControllerB player = s.allPlayerScripts[playerIndex];
            SodaConfig cfg = SodaConfig.Instance;
            EnsureDay();
            string key = Key(player);
            claims.TryGetValue(key, out int used);
            DrinkDef def = DefAt(button);
            Item item = ItemAt(button);
            int price = def != null ? PriceOf(def) : 0;
            Result result;

            // The free drinks are the first MachinePerDay claims, whatever button asked for them, and the
            // drink is picked at random. Past that a drink is sold from the pressed button.
            if (used < cfg.MachinePerDay.Value)
            {
                item = PickDrink();
                if (item == null)
                {
                    result = Result.SoldOut;
                }
                else
                {
                    result = Result.Free;
                    button = ButtonFor(item);
                    price = 0;
                    claims[key] = used + 1;
                    Save();
                }
            }
            else if (expectFree)
            {
                result = Result.NoFree;
            }
            else if (!cfg.MachineSells.Value)
            {
                result = Result.NotSold;
            }
            else if (def == null || item == null || item.spawnPrefab == null || !def.enabled.Invoke())
            {
                result = Result.SoldOut;
            }
            else if (Limited && stock[button] <= 0)
            {
                result = Result.OutOfStock;
            }
            else
            {
                Terminal term = Term;
                if (term == null || term.groupCredits < price)
                {
                    result = Result.NoMoney;
                }
                else
                {
                    term.groupCredits -= price;
                    term.SyncGroupCreditsClientRpc(term.groupCredits, term.numberOfItemsInDropship);
                    result = Result.Bought;
                    if (Limited)
                    {
                        // A paid drink leaves the shelf.
                        stock[button] = Mathf.Max(0, stock[button] - 1);
                        Save();
                    }
                }
            }

            SendPress(m, button, result, playerIndex, price);
            // Everyone gets the new claims and stock.
            SendClaims();
            if (result == Result.Free || result == Result.Bought)
            {
                Plugin.Log.LogInfo($"Soda Machine: {player.playerUsername} got {item.itemName} ({(result == Result.Free ? "free" : "$" + price)}).");
                m.ServerDispense(item);
            }
        }

        // The button of a drink, recovered from its def. A drink that isn't in the list gets a random one.
        private static int ButtonFor(Item item)
        {
            DrinkDef def = item != null ? DrinkDefs.Find(item) : null;
            int index = def != null ? System.Array.IndexOf(ButtonOrder, def.id) : -1;
            return index < 0 ? Random.Range(0, ButtonOrder.Length) : index;
        }

        // What the machine pours for free: one enabled drink, weighted by its scrap weight raised to
        // MachineRarity.
        private static Item PickDrink()
        {
            SodaConfig cfg = SodaConfig.Instance;
            List<KeyValuePair<Item, float>> pool = new List<KeyValuePair<Item, float>>();
            foreach (Shop.Entry e in Shop.Entries)
            {
                if (e.item != null && e.item.spawnPrefab != null && e.def.enabled.Invoke())
                {
                    pool.Add(new KeyValuePair<Item, float>(e.item, Mathf.Pow(CustomDrinks.ScrapWeight(e.def), cfg.MachineRarity.Value)));
                }
            }

            float total = pool.Sum(o => o.Value);
            if (pool.Count == 0 || total <= 0f)
            {
                return null;
            }

            float roll = Random.value * total;
            foreach (KeyValuePair<Item, float> o in pool)
            {
                roll -= o.Value;
                if (roll <= 0f)
                {
                    return o.Key;
                }
            }

            return pool[pool.Count - 1].Key;
        }

        internal static DrinkDef DefAt(int button)
        {
            return button < 0 || button >= ButtonOrder.Length ? null : DrinkDefs.Get(ButtonOrder[button]);
        }

        internal static Item ItemAt(int button)
        {
            DrinkDef def = DefAt(button);
            if (def == null)
            {
                return null;
            }

            // The shop's own item instance for this drink, when it has one.
            foreach (Shop.Entry e in Shop.Entries)
            {
                if (ReferenceEquals(e.def, def) && e.item != null)
                {
                    return e.item;
                }
            }

            return CustomDrinks.ItemFor(def);
        }

        internal static int PriceOf(DrinkDef def)
        {
            if (def == null)
            {
                return 0;
            }

            int percent = SodaConfig.Instance != null ? SodaConfig.Instance.MachineDrinkPercent.Value : 50;
            int baseCost = def.machineBase != null ? def.machineBase.Invoke() : def.price.Invoke();
            return Mathf.Max(1, Mathf.RoundToInt(baseCost * percent / 100f));
        }

        internal static Terminal Term
        {
            get
            {
                if (term == null)
                {
                    term = Shop.Current != null ? Shop.Current : Object.FindObjectOfType<Terminal>();
                }

                return term;
            }
        }

        // The record is keyed by the host's save file, so a second save on the same client doesn't
        // inherit someone else's day.
        private static void Load(string file)
        {
            claims.Clear();
            claimsDay = -1;
            stockDay = -2;
            stockReady = false;
            try
            {
                // The batch is written with claims (below), so one that's still good is read back rather
                // than rerolled. Only countable for the same day's claims -- a mismatch reads as fresh.
                if (!string.IsNullOrEmpty(file) && ES3.KeyExists(StockKey, file))
                {
                    string[] stockParts = ES3.Load<string>(StockKey, file, "").Split('|');
                    if (stockParts.Length == 2 && int.TryParse(stockParts[0], out int savedDay))
                    {
                        string[] counts = stockParts[1].Split(',');
                        for (int i = 0; i < stock.Length && i < counts.Length; i++)
                        {
                            int.TryParse(counts[i], out stock[i]);
                        }

                        stockDay = savedDay;
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Soda Machine stock load: " + e.Message);
            }

            try
            {
                if (string.IsNullOrEmpty(file) || !ES3.KeyExists(SaveKey, file))
                {
                    return;
                }

                // The day it counts for, then one short entry per player.
                string[] parts = ES3.Load<string>(SaveKey, file, "").Split('|');
                if (parts.Length < 1 || !int.TryParse(parts[0], out claimsDay))
                {
                    return;
                }

                for (int i = 1; i < parts.Length; i++)
                {
                    int at = parts[i].LastIndexOf('=');
                    if (at > 0 && int.TryParse(parts[i].Substring(at + 1), out int v))
                    {
                        claims[parts[i].Substring(0, at)] = v;
                    }
                }

                // The saved batch only counts if it belongs to the same day as the claims.
                stockReady = stockDay == claimsDay;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Soda Machine load: " + e.Message);
            }
        }

        private static void Save()
        {
            try
            {
                if (string.IsNullOrEmpty(claimsFile) || NM == null || !NM.IsServer)
                {
                    return;
                }

                string data = claimsDay + string.Concat(claims.Select(kv => "|" + kv.Key.Replace("|", "") + "=" + kv.Value));
                ES3.Save(SaveKey, data, claimsFile);
                ES3.Save(StockKey, claimsDay + "|" + string.Join(",", stock), claimsFile);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Soda Machine save: " + e.Message);
            }
        }

        // A new day: when it really fired, the claims and the batch are thrown away before EnsureDay
        // rolls them again.
        internal static void NewDay(bool fired)
        {
            NetworkManager nm = NM;
            if (nm == null || !nm.IsServer)
            {
                return;
            }

            if (fired)
            {
                claims.Clear();
                claimsDay = -1;
                stockReady = false;
                Save();
            }

            EnsureDay();
            SendClaims();   // fresh batch, everyone can buy again
        }

        // The host plays the press locally, then tells everyone.
        private static void SendPress(SodaMachine m, int button, Result res, int player, int price)
        {
            DoPress(m, button, res, player, price);
            using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
            {
                ulong id = m.Id; w.WriteValueSafe(in id);
                w.WriteValueSafe(in button);
                int resultCode = (int)res; w.WriteValueSafe(in resultCode);
                w.WriteValueSafe(in player);
                w.WriteValueSafe(in price);
                NM.CustomMessagingManager.SendNamedMessageToAll(PressMsg, w, NetworkDelivery.Reliable);
            }
        }

        // Tells everyone which network object is the drink this machine just dispensed.
        internal static void SendDispensed(SodaMachine m, ulong itemId)
        {
            using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
            {
                ulong id = m.Id; w.WriteValueSafe(in id);
                w.WriteValueSafe(in itemId);
                NM.CustomMessagingManager.SendNamedMessageToAll(ItemMsg, w, NetworkDelivery.ReliableSequenced);
            }
        }

        // The claims (count, then key and value each), then the batch (count, then each button's stock).
        private static void WriteClaims(FastBufferWriter w)
        {
            int n = claims.Count;
            w.WriteValueSafe(in n);
            foreach (KeyValuePair<string, int> kv in claims)
            {
                w.WriteValueSafe(kv.Key, false);
                int v = kv.Value;
                w.WriteValueSafe(in v);
            }

            int stockCount = stock.Length;
            w.WriteValueSafe(in stockCount);
            foreach (int s in stock)
            {
                w.WriteValueSafe(in s);
            }
        }

        // Host: send the claims and the batch to one client, or to everyone.
        private static void SendClaims(ulong? to = null)
        {
            NetworkManager nm = NM;
            if (nm == null || !nm.IsServer)
            {
                return;
            }

            using (FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp, 1 << 16))
            {
                WriteClaims(w);
                if (to.HasValue)
                {
                    nm.CustomMessagingManager.SendNamedMessage(ClaimsMsg, to.Value, w, NetworkDelivery.Reliable);
                }
                else
                {
                    nm.CustomMessagingManager.SendNamedMessageToAll(ClaimsMsg, w, NetworkDelivery.Reliable);
                }
            }
        }

        private static void OnClaimRequest(ulong sender, FastBufferReader _)
        {
            try
            {
                if (!NM.IsServer)
                {
                    return;
                }

                EnsureDay();
                SendClaims(sender);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Soda Machine sync: " + e.Message);
            }
        }

        private static void OnPress(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out int button);
                r.ReadValueSafe(out int res);
                r.ReadValueSafe(out int player);
                r.ReadValueSafe(out int price);
                if (NM.IsServer)
                {
                    return; // already did it locally before sending
                }

                DoPress(Find(id), button, (Result)res, player, price);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Soda Machine press: " + e.Message);
            }
        }

        // Plays the press on the machine for everyone, and shows the pressing player why nothing came out.
        private static void DoPress(SodaMachine m, int button, Result res, int player, int price)
        {
            if (m == null)
            {
                return;
            }

            m.PlayPress(button, res == Result.Free || res == Result.Bought, res == Result.Bought);
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || (int)local.playerClientId != player)
            {
                return;
            }

            string tip = null;
            switch (res)
            {
                case Result.NoMoney: tip = $"Not enough credits (${price})."; break;
                case Result.NoFree: tip = "You already had your free drink today. Press again to buy one."; break;
                case Result.SoldOut: tip = "That drink is turned off in the config."; break;
                case Result.OutOfStock: tip = "Sold out for today. More tomorrow!"; break;
                case Result.NotSold: tip = "You had your free drink today. Come back tomorrow!"; break;
            }

            if (tip != null)
            {
                HUDManager.Instance?.DisplayTip("Soda Machine", tip, isWarning: true, useSave: false);
            }
        }

        // Non-hosts get the dispensed drink here by network id, and mark it as in the ship.
        private static void OnItem(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out ulong itemId);
                if (NM.IsServer)
                {
                    return;
                }

                SodaMachine m = Find(id);
                if (m != null)
                {
                    m.SetBusy(false);
                    m.StartCoroutine(MarkInShip(itemId));
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Soda Machine item: " + e.Message);
            }
        }

        // The spawned object may not exist on this client yet, so poll briefly for it and then mark it.
        private static System.Collections.IEnumerator MarkInShip(ulong itemId)
        {
            for (float t = 0f; t < 5f; t += Time.deltaTime)
            {
                if (NM != null && NM.SpawnManager != null && NM.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject netObject) && netObject != null)
                {
                    GrabbableObject item = netObject.GetComponent<GrabbableObject>();
                    if (item != null)
                    {
                        item.isInElevator = true;
                        item.isInShipRoom = true;
                        item.scrapValue = 0;
                        Drinkable.For(item)?.RefreshScan();
                    }

                    yield break;
                }

                yield return null;
            }
        }

        private static void OnClaims(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out int n);
                Dictionary<string, int> next = new Dictionary<string, int>();
                for (int i = 0; i < n; i++)
                {
                    r.ReadValueSafe(out string k);
                    r.ReadValueSafe(out int v);
                    next[k] = v;
                }

                // The batch rides along with the claims.
                r.ReadValueSafe(out int stockCount);
                int[] batch = new int[stockCount];
                for (int i = 0; i < stockCount; i++)
                {
                    r.ReadValueSafe(out batch[i]);
                }

                if (NM.IsServer)
                {
                    return; // the host's own copy is the one that counts
                }

                // The host's copy replaces ours wholesale.
                claims.Clear();
                foreach (KeyValuePair<string, int> kv in next)
                {
                    claims[kv.Key] = kv.Value;
                }

                for (int i = 0; i < stock.Length && i < stockCount; i++)
                {
                    stock[i] = batch[i];
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Soda Machine claims: " + e.Message);
            }
        }

        private static readonly Dictionary<string, int> claims = new Dictionary<string, int>();
        private static int claimsDay = -1;

        // The day the saved batch belongs to; -2 = nothing loaded yet.
        private static int stockDay = -2;

        // Drinks left in the batch, per button -- the rare ones included.
        private static readonly int[] stock = new int[SodaMachine.ButtonCount];

        internal enum Result { Free, Bought, NoMoney, NoFree, SoldOut, NotSold, OutOfStock }
        private static readonly DrinkId[] ButtonOrder = { DrinkId.RedSoda, DrinkId.Web, DrinkId.Alt, DrinkId.Jim, DrinkId.Sakura, DrinkId.Vanilla, DrinkId.Cheese, DrinkId.Morv, DrinkId.Harvest, DrinkId.Generic };
    }

    // ---- sounds: borrowed from the base game's own AudioClips by name, with a terminal key click as backup ----

    internal static class MachineSounds
    {
        private static Dictionary<string, AudioClip> byName;
        private static float lastScan = -100f;

        internal static AudioClip Get(params string[] names)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (byName == null || (attempt == 1 && Time.realtimeSinceStartup - lastScan > 10f))
                {
                    Scan();
                }

                foreach (string n in names)
                {
                    if (byName.TryGetValue(n, out AudioClip c) && c != null)
                    {
                        return c;
                    }
                }
            }

            return null;
        }

        private static void Scan()
        {
            lastScan = Time.realtimeSinceStartup;
            byName = new Dictionary<string, AudioClip>();
            foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (c != null && !string.IsNullOrEmpty(c.name) && !byName.ContainsKey(c.name))
                {
                    byName[c.name] = c;
                }
            }
        }

        internal static AudioClip Button()
        {
            AudioClip c = Get("Cruiser_DashboardButton", "ButtonPress2", "Button3");
            if (c != null)
            {
                return c;
            }

            // A real key click is the backup, and the terminal already hands one out.
            Terminal t = MachineNet.Term;
            return t != null && t.keyboardClips != null && t.keyboardClips.Length > 0
                ? t.keyboardClips[Random.Range(0, t.keyboardClips.Length)]
                : null;
        }

        internal static AudioClip Deny() => Get("TerminalTypoError", "MoveShipObjectDeny");
    }
}
