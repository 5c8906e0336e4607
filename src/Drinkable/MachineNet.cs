/*
 * Runs a server-authoritative vending flow: each player's free claims and each button's stock live
 * on the host, are stored under Easy Save keys in the current save file, and are broadcast to
 * clients. A press travels from SendUse to OnUse on the server, then to HandleUse, which calls
 * EnsureDay to load the file, roll the day and restock before choosing a Result. SendPress and
 * SendClaims then report back, and a dispensed item is announced through SendDispensed and OnItem.
 * Register must run on each new messaging manager before any message can arrive. MachineSounds
 * separately caches the game's audio clips by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Drinkable;

/// <summary>Vending machine networking (multiplayer): claims, stock, purchases and sync,
/// generic over the machine kinds.</summary>
internal sealed class MachineNet
{
    /// <summary>
    /// Sent as an int in the press message, so the order of values is part of the wire format. Only
    /// Free and Bought dispense an item.
    /// </summary>
    internal enum Result
    {
        Free, Bought, NoMoney, NoFree, SoldOut, NotSold, OutOfStock
    }

    /// <summary>
    /// Supplies the message and save prefix (Keys), the display Name, the Index that drinks match
    /// against, and the button layout.
    /// </summary>
    private readonly MachineKind kind;
    /// <summary>
    /// Maps each player key from Key() to the free drinks taken on claimsDay. The host owns this
    /// state, and clients hold the last copy received in OnClaims.
    /// </summary>
    private readonly Dictionary<string, int> claims = new();
    /// <summary>
    /// Every name is built from kind.Keys so that each machine kind gets its own channels and save
    /// entries. For a prefix of "Soda" the names are "SodaUse", "SodaClaims" and so on. SaveKey and
    /// ClaimsMsg share a string, but one is a save key and the other a message name.
    /// </summary>
    private readonly string UseMsg, PressMsg, ItemMsg, ClaimsMsg, ClaimReqMsg, SaveKey, StockKey, PlacedKey;
    /// <summary>
    /// Compared by reference, so a new session's manager triggers re-registration and a state
    /// reset, while repeat calls on the same manager do nothing.
    /// </summary>
    private CustomMessagingManager registeredOn;

    internal MachineNet(MachineKind kind)
    {
        this.kind = kind;
        string k = kind.Keys;
        UseMsg = k + "Use"; PressMsg = k + "Press"; ItemMsg = k + "Item";
        ClaimsMsg = k + "Claims"; ClaimReqMsg = k + "ClaimReq";
        SaveKey = k + "Claims"; StockKey = k + "Stock"; PlacedKey = k + "Placed";
    }
    /// <summary>
    /// The save whose state is loaded. EnsureDay reloads whenever the current save file differs
    /// from it.
    /// </summary>
    private string claimsFile;
    /// <summary>
    /// A value of -1 means no day is loaded, so the next EnsureDay treats the state as a new day.
    /// </summary>
    private int claimsDay = -1;

    private static NetworkManager NM => NetworkManager.Singleton;
    /// <summary>
    /// Stock only matters when the config exists and MachineStock is on.
    /// </summary>
    internal bool Limited => SodaConfig.Instance != null && SodaConfig.Instance.MachineStock.Value;

    /// <summary>How many of a button's drink are still inside the machine.</summary>
    internal int StockLeft(int button)
    {
        if (!Limited) return int.MaxValue;    // unlimited mode never runs low
        // Only the server rolls the day. Clients read the stock last synced to them.
        if (NM != null && NM.IsServer) EnsureDay();
        // A button outside the stock array reads as empty.
        return button >= 0 && button < stock.Length ? stock[button] : 0;
    }

    /// <summary>Geometric roll capped at <paramref name="max"/> (0..max), so most picks
    /// come up empty and a full case only happens by luck.</summary>
    private int SpecialStock(int max, float odds)
    {
        // Weights run 1, odds, odds², … up to max. With max 2 and odds 0.5 the total is 1.75, so
        // counts of 0, 1 and 2 come up about 57%, 29% and 14% of the time.
        max = Mathf.Max(0, max);
        // Keeps every weight positive. An odds value of 1 makes all counts equally likely.
        odds = Mathf.Clamp(odds, 0.01f, 1f);
        float total = 0f, w = 1f;
        for (int i = 0; i <= max; i++) { total += w; w *= odds; }
        float pick = UnityEngine.Random.value * total;
        w = 1f;
        for (int i = 0; i <= max; i++) { pick -= w; if (pick <= 0f) return i; w *= odds; }
        // Reached only if float rounding leaves pick just above zero.
        return max;
    }

    private void Restock()
    {
        SodaConfig c = SodaConfig.Instance;
        // Normalises the config range so that a swapped min and max still work and a negative
        // bound becomes 0. For example, min 5 and max 3 give a range of 3..5, and Range uses hi +
        // 1 because its upper bound is exclusive.
        int lo = Mathf.Max(0, Mathf.Min(c.MachineStockMin.Value, c.MachineStockMax.Value));
        int hi = Mathf.Max(lo, Mathf.Max(c.MachineStockMin.Value, c.MachineStockMax.Value));
        for (int i = 0; i < stock.Length; i++)
        {
            DrinkDef def = DefAt(i);
            // Special drinks use the scarce geometric roll, and all other drinks a uniform count.
            stock[i] = def != null && def.special
                ? SpecialStock(c.MachineRareStock.Value, c.MachineRareChance.Value)
                : UnityEngine.Random.Range(lo, hi + 1);
        }
        // Marks the stock as valid for the current day so EnsureDay won't reroll it.
        stockReady = true;
        Plugin.Log.LogInfo($"{kind.Name} restocked: {string.Join(", ", stock)}");
    }

    internal void Register()
    {
        NetworkManager nm = NM;
        if (nm == null || nm.CustomMessagingManager == null ||
            ReferenceEquals(registeredOn, nm.CustomMessagingManager)) return;
        registeredOn = nm.CustomMessagingManager;
        // Clearing the file and day forces the first EnsureDay of this session to reload from the
        // save.
        claims.Clear();
        claimsDay = -1;
        claimsFile = null;

        CustomMessagingManager msg = nm.CustomMessagingManager;
        msg.RegisterNamedMessageHandler(UseMsg, OnUse);
        msg.RegisterNamedMessageHandler(PressMsg, OnPress);
        msg.RegisterNamedMessageHandler(ItemMsg, OnItem);
        msg.RegisterNamedMessageHandler(ClaimsMsg, OnClaims);
        msg.RegisterNamedMessageHandler(ClaimReqMsg, OnClaimRequest);

        // ask the host for the save's claims (a host sees its own state already)
        if (!nm.IsServer)
            using (FastBufferWriter w = new FastBufferWriter(4, Allocator.Temp))
                msg.SendNamedMessage(ClaimReqMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
    }

    /// <summary>Has this save already had its machine auto-placed?</summary>
    internal bool AutoPlacedBefore()
    {
        // Any failure counts as not yet placed.
        try
        {
            string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            // Runs Migration.Save on the file before reading its keys, as Load does.
            Migration.Save(file);
            // A stored marker below PlacedVersion, which MarkAutoPlaced writes, counts as not
            // placed.
            return !string.IsNullOrEmpty(file) && ES3.KeyExists(PlacedKey, file) &&
                   ES3.Load<int>(PlacedKey, file, 0) >= PlacedVersion;
        }
        catch { return false; }
    }

    internal void MarkAutoPlaced()
    {
        try
        {
            string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            if (!string.IsNullOrEmpty(file))
                ES3.Save<int>(PlacedKey, PlacedVersion, file);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{kind.Name} save: {e.Message}"); }
    }

    /// <summary>
    /// AutoPlacedBefore counts a stored marker below it as not placed.
    /// </summary>
    private const int PlacedVersion = 2;

    /// <summary>Stable per-player key, so claims survive a rejoin.</summary>
    internal static string Key(PlayerControllerB p)
        => p.playerSteamId != 0UL ? p.playerSteamId.ToString() : "name:" + p.playerUsername;

    /// <summary>
    /// Returns the limit minus the drinks used, floored at 0, and counts a missing key as 0. With a
    /// limit of 2 and 3 used (after the config was lowered) it returns 0. The limit defaults to 1
    /// when there is no config.
    /// </summary>
    internal int LeftToday(PlayerControllerB p)
    {
        if (NM != null && NM.IsServer) EnsureDay();
        int limit = SodaConfig.Instance != null ? SodaConfig.Instance.MachinePerDay.Value : 1;
        claims.TryGetValue(Key(p), out int c);
        return Mathf.Max(0, limit - c);
    }

    /// <summary>
    /// Skips destroyed machines and returns null when no machine has the id.
    /// </summary>
    private static VendingMachine Find(ulong id)
        => VendingMachine.All.FirstOrDefault(m => m != null && m.Id == id);

    // ---------------- client -> server ----------------

    /// <summary>Press: the server decides free / purchase / deny.</summary>
    internal void SendUse(VendingMachine m, PlayerControllerB p, int button, bool expectFree)
    {
        NetworkManager nm = NM;
        if (nm == null) return;
        // The host decides directly, with no message round trip.
        if (nm.IsServer) { HandleUse(m, (int)p.playerClientId, button, expectFree); return; }
        // The client locks the machine until OnItem reports the dispensed item.
        m.SetBusy(true);
        using FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp);
        // The write order of id, player, button and expectFree must match the reads in OnUse.
        ulong id = m.Id; w.WriteValueSafe(in id);
        int pi = (int)p.playerClientId; w.WriteValueSafe(in pi);
        w.WriteValueSafe(in button);
        w.WriteValueSafe(in expectFree);
        nm.CustomMessagingManager.SendNamedMessage(UseMsg, NetworkManager.ServerClientId, w);
    }

    private void OnUse(ulong sender, FastBufferReader r)
    {
        try
        {
            // Only the server acts on presses.
            if (!NM.IsServer) return;
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int pi);
            r.ReadValueSafe(out int button);
            r.ReadValueSafe(out bool expectFree);
            // PlayerIndexOf returns -1 for an unknown sender, which never matches a slot, so the
            // press is dropped.
            if (pi != PlayerIndexOf(sender)) return;   // a client only presses for its own player
            VendingMachine m = Find(id);
            if (m != null) HandleUse(m, pi, button, expectFree);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{kind.Name} use: {e.Message}"); }
    }

    /// <summary>The player slot that belongs to a network client, or -1.</summary>
    private static int PlayerIndexOf(ulong clientId)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.ClientPlayerList == null) return -1;
        // Returns -1 when the round or the client map is missing.
        return round.ClientPlayerList.TryGetValue(clientId, out int index) ? index : -1;
    }

    /// <summary>Makes sure the server's day-scoped state matches the current save and day.</summary>
    private void EnsureDay()
    {
        StartOfRound r = StartOfRound.Instance;
        // The day defaults to 0 when no round exists.
        int day = r != null ? r.gameStats.daysSpent : 0;
        string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        // Load takes claimsDay from the save and sets stockReady only if the saved stock belongs
        // to that same day.
        if (file != claimsFile)
        {
            claimsFile = file;
            Load(file);   // its day decides stockReady
        }
        // On a new day, claims are wiped, the stock is rerolled and both are written back.
        if (claimsDay != day)
        {
            claims.Clear();
            claimsDay = day;
            Restock();
            Save();
        }
        else if (!stockReady)
        {
            Restock();
            Save();
        }
    }

    /// <summary>Server: decides what one press gets -- free drink, purchase, or a denial.</summary>
    private void HandleUse(VendingMachine m, int playerIndex, int button, bool expectFree)
    {
        StartOfRound round = StartOfRound.Instance;
        // Invalid input returns silently, without sending any press reply.
        if (round == null || playerIndex < 0 || playerIndex >= round.allPlayerScripts.Length ||
            button < 0 || button >= ButtonOrder.Length) return;
        PlayerControllerB player = round.allPlayerScripts[playerIndex];
        SodaConfig c = SodaConfig.Instance;
        // Must run before claims are read so that yesterday's counts aren't used.
        EnsureDay();
        string key = Key(player);
        claims.TryGetValue(key, out int used);
        DrinkDef picked = DefAt(button);
        Item item = ItemAt(button);
        // The price of the pressed button, used only if the press ends in a purchase.
        int price = picked != null ? PriceOf(picked) : 0;
        Result r;

        // While a free drink is left, any press gets a random drink whatever the button, and the
        // stock isn't reduced.
        if (used < c.MachinePerDay.Value)
        {
            item = PickDrink();    // surprise: a different drink, rarity-weighted
            if (item == null) { r = Result.SoldOut; }
            else
            {
                r = Result.Free;
                // Remaps the button to the drink actually given, so the press reply shows that
                // drink.
                button = ButtonFor(item);
                price = 0;
                claims[key] = used + 1;
                Save();
            }
        }
        else if (expectFree)
        {
            // The client showed this press as free but the server has it as used, so it is denied
            // rather than charged. A second press, sent with expectFree false, can then buy.
            r = Result.NoFree;    // the client was shown "free" for this one
        }
        else if (!c.MachineSells.Value)
        {
            r = Result.NotSold;
        }
        else if (picked == null || item == null || item.spawnPrefab == null || !picked.enabled())
        {
            // The button's drink has no item, no prefab, or is disabled.
            r = Result.SoldOut;
        }
        else if (Limited && stock[button] <= 0)
        {
            r = Result.OutOfStock;
        }
        else
        {
            Terminal t = Term;
            // A missing terminal is reported as NoMoney.
            if (t == null || t.groupCredits < price) { r = Result.NoMoney; }
            else
            {
                t.groupCredits -= price;
                // Pushes the new credit total to every client.
                t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship);
                r = Result.Bought;
                // Lowers the count, floored at 0, and saves at once so a reload keeps the sale.
                if (Limited) { stock[button] = Mathf.Max(0, stock[button] - 1); Save(); }
            }
        }

        // The reply and claims go out for every result, including denials, so all clients update.
        SendPress(m, button, r, playerIndex, price);
        SendClaims();
        // The item is non-null on both of these paths.
        if (r == Result.Free || r == Result.Bought)
        {
            Plugin.Log.LogInfo($"{kind.Name}: {player.playerUsername} got {item.itemName} " +
                               $"({(r == Result.Free ? "free" : "$" + price)}).");
            m.ServerDispense(item);
        }
    }

    /// <summary>Which drink goes in a button, in this machine's layout.</summary>
    private DrinkId[] ButtonOrder => kind.ButtonOrder;

    /// <summary>
    /// The drink's index in this layout, or a random button when the drink isn't in it.
    /// </summary>
    private int ButtonFor(Item item)
    {
        DrinkDef def = item != null ? DrinkDefs.Find(item) : null;
        int i = def != null ? Array.IndexOf(ButtonOrder, def.id) : -1;
        return i >= 0 ? i : UnityEngine.Random.Range(0, ButtonOrder.Length);
    }

    /// <summary>A random enabled drink of this machine for the free pick; <c>MachineRarity</c> picks
    /// how hard commons are favoured over rare ones.</summary>
    private Item PickDrink()
    {
        // Each weight is ScrapWeight raised to MachineRarity. A rarity of 0 makes all drinks
        // equal, and higher values favour commons more: weights 10 and 1 with rarity 2 become 100
        // and 1.
        SodaConfig c = SodaConfig.Instance;
        List<KeyValuePair<Item, float>> opts = [];
        foreach (var e in Shop.Entries)
            if (e.item != null && e.item.spawnPrefab != null && e.def.enabled() && e.def.machine == kind.Index)
                opts.Add(new KeyValuePair<Item, float>(e.item,
                    Mathf.Pow(CustomDrinks.ScrapWeight(e.def), c.MachineRarity.Value)));
        float total = opts.Sum(o => o.Value);
        // Returning null makes HandleUse answer SoldOut.
        if (opts.Count == 0 || total <= 0f) return null;
        float pick = UnityEngine.Random.value * total;
        foreach (var o in opts)
        {
            pick -= o.Value;
            if (pick <= 0f) return o.Key;
        }
        // Covers float rounding left after the loop.
        return opts[opts.Count - 1].Key;
    }

    // ---------------- the tables ----------------

    internal DrinkDef DefAt(int button)
        => button >= 0 && button < ButtonOrder.Length ? DrinkDefs.Get(ButtonOrder[button]) : null;

    /// <summary>
    /// Prefers the shop entry's item for this exact definition and falls back to
    /// CustomDrinks.ItemFor.
    /// </summary>
    internal Item ItemAt(int button)
    {
        DrinkDef d = DefAt(button);
        if (d == null) return null;
        foreach (var e in Shop.Entries)
            if (ReferenceEquals(e.def, d) && e.item != null) return e.item;
        return CustomDrinks.ItemFor(d);
    }

    /// <summary>
    /// machineBase overrides the price. Otherwise the shop price is scaled by a percentage and
    /// rounded to a minimum of 1: price 25 at 50% gives 12.5, which Mathf.RoundToInt rounds to the
    /// even value 12. Free drinks get price 0 in HandleUse, not here.
    /// </summary>
    internal int PriceOf(DrinkDef def)
    {
        if (def == null) return 0;
        if (def.machineBase != null) return Mathf.Max(1, def.machineBase());   // its own price, as sold
        int pct = SodaConfig.Instance != null ? SodaConfig.Instance.MachineDrinkPercent.Value : 50;
        return Mathf.Max(1, Mathf.RoundToInt(def.price() * pct / 100f));
    }

    /// <summary>
    /// Shared by every machine kind. Unity's null check also catches a destroyed terminal, which
    /// triggers a new lookup.
    /// </summary>
    private static Terminal term;
    internal static Terminal Term
    {
        get
        {
            if (term == null)
                term = Shop.Current != null ? Shop.Current : UnityEngine.Object.FindObjectOfType<Terminal>();
            return term;
        }
    }

    // ---------------- claims + stock persistence ----------------

    private readonly int[] stock = new int[VendingMachine.ButtonCount];
    /// <summary>
    /// -2 never matches any day or the unset claimsDay of -1.
    /// </summary>
    private int stockDay = -2;
    /// <summary>
    /// True only when the stock belongs to claimsDay.
    /// </summary>
    private bool stockReady;

    /// <summary>
    /// Stock is stored as "day|c0,c1,…" and claims as "day|key=count|key=count…".
    /// </summary>
    private void Load(string file)
    {
        claims.Clear();
        claimsDay = -1;
        stockDay = -2;
        stockReady = false;
        Migration.Save(file);
        try
        {
            if (!string.IsNullOrEmpty(file) && ES3.KeyExists(StockKey, file))
            {
                string[] s = ES3.Load<string>(StockKey, file, "").Split('|');
                // A malformed stock string is ignored. int.TryParse writes 0 into any slot it
                // can't parse.
                if (s.Length == 2 && int.TryParse(s[0], out int d))
                {
                    string[] c = s[1].Split(',');
                    for (int i = 0; i < stock.Length && i < c.Length; i++) int.TryParse(c[i], out stock[i]);
                    stockDay = d;
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{kind.Name} stock load: {e.Message}"); }
        try
        {
            if (string.IsNullOrEmpty(file) || !ES3.KeyExists(SaveKey, file)) return;
            string[] raw = ES3.Load<string>(SaveKey, file, "").Split('|');
            // Without a readable day, claims stay empty and stockReady stays false, so EnsureDay
            // restocks.
            if (raw.Length < 1 || !int.TryParse(raw[0], out claimsDay)) return;
            for (int i = 1; i < raw.Length; i++)
            {
                // Splits on the last '=' so that a key containing '=' still parses.
                int eq = raw[i].LastIndexOf('=');
                if (eq > 0 && int.TryParse(raw[i].Substring(eq + 1), out int c))
                    claims[raw[i].Substring(0, eq)] = c;
            }
            // Saved stock counts only if it was rolled on the same day as the saved claims.
            stockReady = stockDay == claimsDay;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{kind.Name} load: {e.Message}"); }
    }

    private void Save()
    {
        try
        {
            // Only the host with a known save file writes.
            if (string.IsNullOrEmpty(claimsFile) || NM == null || !NM.IsServer) return;
            // Strips '|' from keys because it is the field separator, so "name:a|b" is saved as
            // "name:ab".
            string raw = claimsDay + string.Concat(claims.Select(kv => "|" + kv.Key.Replace("|", "") + "=" + kv.Value));
            ES3.Save<string>(SaveKey, raw, claimsFile);
            ES3.Save<string>(StockKey, claimsDay + "|" + string.Join(",", stock), claimsFile);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{kind.Name} save: {e.Message}"); }
    }

    /// <summary>
    /// With fired set, the cleared state is saved under day -1, and EnsureDay then treats the state
    /// as a new day and restocks. Otherwise EnsureDay acts only if the day has changed. In both
    /// cases clients get the result.
    /// </summary>
    internal void NewDay(bool fired)
    {
        NetworkManager nm = NM;
        if (nm == null || !nm.IsServer) return;
        if (fired)
        {
            claims.Clear();
            claimsDay = -1;
            stockReady = false;   // restock tomorrow
            Save();
        }
        EnsureDay();
        SendClaims();
    }

    // ---------------- messages back ----------------

    private void SendPress(VendingMachine m, int button, Result res, int player, int price)
    {
        // Runs locally first because the host's OnPress ignores the broadcast.
        DoPress(m, button, res, player, price);
        using FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp);
        // The field order must match the reads in OnPress.
        ulong id = m.Id; w.WriteValueSafe(in id);
        w.WriteValueSafe(in button);
        int resultCode = (int)res; w.WriteValueSafe(in resultCode);
        w.WriteValueSafe(in player);
        w.WriteValueSafe(in price);
        NM.CustomMessagingManager.SendNamedMessageToAll(PressMsg, w, NetworkDelivery.Reliable);
    }

    /// <summary>
    /// The item id is the spawned NetworkObjectId that MarkInShip looks up.
    /// </summary>
    internal void SendDispensed(VendingMachine m, ulong itemId)
    {
        using FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp);
        ulong id = m.Id; w.WriteValueSafe(in id);
        w.WriteValueSafe(in itemId);
        NM.CustomMessagingManager.SendNamedMessageToAll(ItemMsg, w, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// The layout is: claim count, key and count pairs, stock length, then stock values. OnClaims
    /// reads in the same order, and the false string flag matches its default read.
    /// </summary>
    private void WriteClaims(FastBufferWriter w)
    {
        int n = claims.Count;
        w.WriteValueSafe(in n);
        foreach (var kv in claims) { w.WriteValueSafe(kv.Key, false); n = kv.Value; w.WriteValueSafe(in n); }
        // the current stock too, so clients can mark sold-out buttons
        n = stock.Length; w.WriteValueSafe(in n);
        foreach (int s in stock) w.WriteValueSafe(in s);
    }

    private void SendClaims(ulong? to = null)
    {
        NetworkManager nm = NM;
        if (nm == null || !nm.IsServer) return;
        using FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp, 65536);
        WriteClaims(w);
        // Sends to a single requester or broadcasts to all clients.
        if (to != null) nm.CustomMessagingManager.SendNamedMessage(ClaimsMsg, to.Value, w, NetworkDelivery.Reliable);
        else nm.CustomMessagingManager.SendNamedMessageToAll(ClaimsMsg, w, NetworkDelivery.Reliable);
    }

    private void OnClaimRequest(ulong sender, FastBufferReader r)
    {
        // Brings the day up to date first so the requester gets current counts.
        try { if (NM.IsServer) { EnsureDay(); SendClaims(sender); } }
        catch (Exception e) { Plugin.Log.LogWarning($"{kind.Name} sync: {e.Message}"); }
    }

    private void OnPress(ulong sender, FastBufferReader r)
    {
        try
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int button);
            r.ReadValueSafe(out int res);
            r.ReadValueSafe(out int player);
            r.ReadValueSafe(out int price);
            // Fields are read before this check so the whole message is consumed either way.
            if (NM.IsServer) return;   // the host handled it already
            DoPress(Find(id), button, (Result)res, player, price);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{kind.Name} press: {e.Message}"); }
    }

    /// <summary>
    /// Every client plays the press, but only the pressing player sees a tip.
    /// </summary>
    private void DoPress(VendingMachine m, int button, Result res, int player, int price)
    {
        if (m == null) return;
        // The second argument marks a drink given and the third marks a paid one.
        m.PlayPress(button, res == Result.Free || res == Result.Bought, res == Result.Bought);
        PlayerControllerB mine = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (mine == null || (int)mine.playerClientId != player) return;
        string msg = null;
        switch (res)
        {
            case Result.NoMoney: msg = $"Not enough credits (${price})."; break;
            case Result.NoFree: msg = "You already had your free drink today. Press again to buy one."; break;
            case Result.SoldOut: msg = "That drink is turned off in the config."; break;
            case Result.OutOfStock: msg = "Sold out for today. More tomorrow!"; break;
            case Result.Free: break;
            case Result.NotSold: msg = "You had your free drink today. Come back tomorrow!"; break;
        }
        if (msg != null) HUDManager.Instance?.DisplayTip(kind.Name, msg, true, false, "LC_Tip1");
    }

    private void OnItem(ulong sender, FastBufferReader r)
    {
        try
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ulong itemId);
            // The host never set the busy flag, so it ignores this message.
            if (NM.IsServer) return;
            VendingMachine m = Find(id);
            if (m != null) { m.SetBusy(false); m.StartCoroutine(MarkInShip(itemId)); }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{kind.Name} item: {e.Message}"); }
    }

    /// <summary>Marks the spawned item as inside the ship on this client, with no scrap value.</summary>
    private static IEnumerator MarkInShip(ulong itemId)
    {
        // The item may spawn after the message arrives, so this polls each frame for up to about
        // five seconds of game time and then gives up without changes.
        for (float t = 0f; t < 5f; t += Time.deltaTime)
        {
            if (NM != null && NM.SpawnManager != null &&
                NM.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject no) && no != null)
            {
                GrabbableObject g = no.GetComponent<GrabbableObject>();
                if (g != null)
                {
                    g.isInElevator = true;
                    g.isInShipRoom = true;
                    // A zero scrap value means the drink adds nothing to the scrap total.
                    g.scrapValue = 0;
                    DrinkItem.For(g)?.RefreshScan();
                }
                yield break;
            }
            yield return null;
        }
    }

    private void OnClaims(ulong sender, FastBufferReader r)
    {
        try
        {
            // Everything is read before the server check so the reader is fully consumed.
            r.ReadValueSafe(out int n);
            Dictionary<string, int> c = new Dictionary<string, int>();
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out string k);
                r.ReadValueSafe(out int v);
                c[k] = v;
            }
            r.ReadValueSafe(out int ns);
            int[] s = new int[ns];
            for (int i = 0; i < ns; i++) r.ReadValueSafe(out s[i]);
            if (NM.IsServer) return;   // the host (and offline) keep their own state
            claims.Clear();
            foreach (var kv in c) claims[kv.Key] = kv.Value;
            // Copies only as many values as both arrays hold.
            for (int i = 0; i < stock.Length && i < ns; i++) stock[i] = s[i];
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{kind.Name} claims: {e.Message}"); }
    }

}

/// <summary>Finds the game's own audio clips by name for the machine's buttons and error buzz
/// (cached scan).</summary>
internal static class MachineSounds
{
    /// <summary>
    /// Maps a clip name to its clip, keeping the first clip found for each name.
    /// </summary>
    private static Dictionary<string, AudioClip> byName;
    /// <summary>
    /// Starts far in the past so the first rescan in Get is allowed.
    /// </summary>
    private static float lastScan = -100f;

    /// <summary>
    /// Tries the names in order. The first pass uses the cache and scans only if none exists. The
    /// second pass rescans if the last scan is over 10 seconds old, to catch clips loaded since
    /// then.
    /// </summary>
    internal static AudioClip Get(params string[] names)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            if (byName == null || (pass == 1 && Time.realtimeSinceStartup - lastScan > 10f)) Scan();
            foreach (string n in names)
                if (byName.TryGetValue(n, out AudioClip c) && c != null) return c;
        }
        return null;
    }

    private static void Scan()
    {
        lastScan = Time.realtimeSinceStartup;
        byName = new Dictionary<string, AudioClip>();
        // Includes loaded assets that aren't in a scene.
        foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
            if (c != null && !string.IsNullOrEmpty(c.name) && !byName.ContainsKey(c.name))
                byName[c.name] = c;
    }

    /// <summary>A button press sound: the first known clip by name, else a random
    /// terminal keyboard clip.</summary>
    internal static AudioClip Button()
    {
        // The names are in order of preference.
        AudioClip c = Get("Cruiser_DashboardButton", "ButtonPress2", "Button3");
        if (c != null) return c;
        // Falls back to a random terminal keyboard clip, or null if the terminal has none.
        Terminal t = MachineNet.Term;
        return t != null && t.keyboardClips != null && t.keyboardClips.Length > 0
            ? t.keyboardClips[UnityEngine.Random.Range(0, t.keyboardClips.Length)]
            : null;
    }

    /// <summary>The terminal's typo buzz, like a denied purchase.</summary>
    internal static AudioClip Deny()
        => Get("TerminalTypoError", "MoveShipObjectDeny");
}
