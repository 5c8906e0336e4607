/*
 * Defines one configuration class that binds every option of the drink mod into a BepInEx config
 * file and shares most of them across a lobby through CSync. All the work happens during
 * construction. It sets the static Instance, binds synced entries with BindSyncedEntry and
 * per-client display entries with plain Bind, then registers the object with ConfigManager. Only
 * fields carrying SyncedEntryField (directly or through a property's backing field) take part in
 * syncing; the ConfigEntry fields stay local to each player. Two small helpers attach
 * AcceptableValueRange limits so that values outside a range are clamped.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Netcode;
using CSync.Lib;
using CSync.Extensions;
using Object = UnityEngine.Object;

namespace DrinkableSoda;

/// <summary>
/// CSync config holder built from a BepInEx ConfigFile; the generic argument is the class itself,
/// as SyncedConfig2 expects, and every entry is bound in the constructor.
/// </summary>
public class SodaConfig : SyncedConfig2<SodaConfig>
{
    /// <summary>
    /// Section names shared by many binds; "9. Debug" and "11. Finding drinks" are written inline
    /// instead. The number prefixes only order sections as text, where "10. Soda Machine" sorts
    /// before "2. Store prices".
    /// </summary>
    private const string Gen = "1. General", Shop = "2. Store prices", Drinks = "3. Drinkable",
        Soda = "4. Red soda and Bolt Cola", Pill = "5. Pill bottle", SodasSection = "6. Sodas",
        Harvest = "7. Kosher Soda", Display = "8. Display", Machine = "10. Soda Machine";

    // 2. store prices
    [SyncedEntryField] public SyncedEntry<int> PriceRedSoda, PricePills, PriceAlt, PriceGeneric, PriceWeb, PriceJim,
        PriceSakura, PriceMorv, PriceCheese, PriceHarvest, PriceVanilla;

    // 3. drinkable on/off (synced; turning a soda off leaves it as plain scrap)
    [SyncedEntryField] public SyncedEntry<bool> OnRedSoda, OnPills, OnAlt, OnGeneric, OnWeb, OnJim,
        OnSakura, OnMorv, OnCheese, OnHarvest, OnVanilla;

    // 4. red soda and Bolt Cola
    [SyncedEntryField] public SyncedEntry<float> RushTime, RushSpeed, RushJump, WebTime, WebSpeed, WebJump;
    /// <summary>
    /// Switches the Sugar Crash on or off after both Red soda and Bolt Cola; the two crash lengths
    /// below are kept apart, one per drink.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<bool> SugarCrash;
    /// <summary>
    /// CrashRefill is a slowdown percent capped at 90, so at the default of 25 stamina refills at
    /// 75% of its normal rate and can never be stopped fully by this entry.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> CrashTime, WebCrashTime, CrashRefill;

    // 5. pill bottle
    [SyncedEntryField] public SyncedEntry<int> PillUses;
    /// <summary>
    /// NumbReduction is capped at 90%, so Numb alone never removes all damage; PillHeal is spread
    /// over PillHealTime seconds (90 HP over 30 s is 3 HP a second).
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> NumbTime, NumbReduction, PillHeal, PillHealTime;

    // 6. new sodas
    [SyncedEntryField] public SyncedEntry<float> MendHeal, MendTime, MendRefill;
    /// <summary>
    /// Sparkle Soda values: BrawnCarry is a percent cut to carry penalties, BrawnMelee a damage
    /// multiplier from 1 to 5.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> BrawnTime, BrawnCarry, BrawnMelee;
    /// <summary>
    /// Mystery Soda values plus the Hyponatremia penalty it gives when drunk again while its own
    /// buff is still active.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> GenericTime, GenericSpeed, GenericJump, GenericRefill,
        GenericEndurance, GenericCureChance, HypoTime, HypoSlow, HypoDrain;
    /// <summary>
    /// ACE Soda values: SharpFov is extra degrees of view, SharpLight a brightness where 0 turns
    /// the night vision off.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> SharpTime, SharpFov, SharpLight;
    /// <summary>
    /// Vanilla Soda values; unlike the others its refill and climb percents can exceed 100 (up to
    /// 300 and 200).
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> ExqTime, ExqSpeed, ExqJump, ExqClimb, ExqRefill;
    /// <summary>
    /// Only durations for Cheesy and Climate Soda; nothing else about their effects is configurable
    /// here.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> CheeseTime, GroundedTime;

    // 7. Kosher Soda
    [SyncedEntryField] public SyncedEntry<float> EquiTime, EquiReduction, EquiDebuffTime, BorrowedTime, BorrowedSpeed,
        EquivalenceChance, EquivalenceTime, DehydrationDrain;

    // 8. display (client side only)
    public ConfigEntry<float> IconsOffsetX, IconsOffsetY, IconsSize;
    /// <summary>
    /// Plain ConfigEntry values, not synced, so each player keeps their own; none of them should
    /// change gameplay for others.
    /// </summary>
    public ConfigEntry<bool> ShowIconsWithoutEladsHud, TintStamina, TintHealth, ConsumablesInItemList, MedicalInConsumables;
    /// <summary>
    /// Read once at startup, going by its description, so changing it mid-session has no effect
    /// until a restart.
    /// </summary>
    public ConfigEntry<bool> LogTypeSearches; // 9. debug
    /// <summary>
    /// Enum entry; BepInEx writes it to the file by member name, so renaming a member of
    /// CompassPlace makes saved files fall back to the default.
    /// </summary>
    public ConfigEntry<CompassPlace> CompassPosition;
    /// <summary>
    /// Compass position tweaks: Y offset in the range -400..400 and a scale between 0.5 and 2.
    /// </summary>
    public ConfigEntry<float> CompassOffsetY, CompassSize;
    /// <summary>
    /// Where the Cheese Sense compass is drawn; UnderItemSlots is the default bound below.
    /// </summary>
    public enum CompassPlace { UnderItemSlots, TopOfVisor }

    // 1. general + 11. finding drinks
    [field: SyncedEntryField] public SyncedEntry<bool> StoreEnabled { get; private set; }
    /// <summary>
    /// The field: target puts the attribute on the compiler's backing field, so CSync finds these
    /// properties through the same field scan as the plain fields; the private setter limits
    /// assignment to this class.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> EmptyValuePercent { get; private set; }
    /// <summary>
    /// A multiplier from 1 to 10, not a percent: 3 means stamina refills three times as fast while
    /// drinking.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> HydrationRefill { get; private set; }
    /// <summary>
    /// Distance in meters from 0 to 40; 0 makes drinking silent to monsters.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> NoiseRange { get; private set; }
    /// <summary>
    /// Synced so the host decides for everyone whether the sodas show up as facility scrap.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<bool> ScrapSpawn;
    /// <summary>
    /// Base spawn weight from 0 to 100; pricier drinks end up somewhat rarer than this value.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> ScrapRarity;

    // 10. Soda Machine
    [SyncedEntryField] public SyncedEntry<bool> MachineSold, MachineSells, MachineStock, MachineShowStock;
    /// <summary>
    /// Integer settings for the Soda Machine: the cap for special drinks and the base prices that
    /// replace the store price for three drinks.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> MachineRareStock, MachineBaseMorv, MachineBaseCheese, MachineBaseHarvest;
    /// <summary>
    /// MachineRareChance is a ratio from 0.05 to 1; MachineRarity is a weighting from 0 to 3, where
    /// 0 makes all drinks equally likely.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> MachineRareChance, MachineRarity;
    /// <summary>
    /// Machine price, free drinks per day, the percent of store price charged, and the daily stock
    /// range for ordinary drinks.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> MachinePrice, MachinePerDay, MachineDrinkPercent, MachineStockMin,
        MachineStockMax;
    /// <summary>
    /// Bound in the general section despite its place here; it caps the store's daily sale on
    /// drinks between 0 and 90%.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> StoreMaxSale;

    /// <summary>
    /// Set by the constructor; the most recently built instance wins, and it stays null until one
    /// is built.
    /// </summary>
    public static SodaConfig Instance { get; private set; }

    /// <summary>
    /// Wraps a description with a float range; BepInEx clamps values read from the file into
    /// min..max.
    /// </summary>
    private static ConfigDescription R(string description, float min, float max) => new(description, new AcceptableValueRange<float>(min, max));
    /// <summary>
    /// Integer twin of R, used for prices, counts and percents stored as whole numbers.
    /// </summary>
    private static ConfigDescription RI(string description, int min, int max) => new(description, new AcceptableValueRange<int>(min, max));

    /// <summary>
    /// The string passed to the base class names this config for CSync, so host and clients must
    /// use the same one to be matched up.
    /// </summary>
    public SodaConfig(ConfigFile cfg) : base("ExampleDev.DrinkableSoda")
    {
        // Assigned before any bind, so code reading Instance while the constructor runs sees an
        // object whose later entries are still null.
        Instance = this;
        // 1. general
        StoreEnabled = cfg.BindSyncedEntry(Gen, "Sell drinks in the store", true, "Every drinkable soda and the pills can be bought in the terminal store. Bought ones are tools: worth nothing and gone after use. Takes effect the next time you load a lobby.");
        // With the default of 20, a drink priced 50 costs at least 40 during a sale.
        StoreMaxSale = cfg.BindSyncedEntry(Gen, "Store sale max %", 20, RI("The terminal store's daily sales take at most this much off drinks (vanilla sales go up to 80%). The Soda Machine is the cheap way to get them.", 0, 90));
        // Percent of the drink's scrap value kept by the empty container: a 40-credit can at 50%
        // leaves a 20-credit empty.
        EmptyValuePercent = cfg.BindSyncedEntry(Gen, "Empty value %", 100f, R("Scrap drinks become an empty can / bottle after use and keep this much of their value.", 0, 100));
        HydrationRefill = cfg.BindSyncedEntry(Gen, "Hydration refill", 3f, R("While drinking (Hydration), stamina refills this many times faster.", 1, 10));
        NoiseRange = cfg.BindSyncedEntry(Gen, "Drinking noise range", 10f, R("Monsters within this many meters can hear you drink (0 = silent to them).", 0, 40));
        // Every price uses the same 1..9999 range, so no drink can be set to free in the store.
        PriceRedSoda = cfg.BindSyncedEntry(Shop, "Red soda", 30, RI("Store price.", 1, 9999));
        PricePills = cfg.BindSyncedEntry(Shop, "Pill bottle", 200, RI("Store price.", 1, 9999));
        PriceAlt = cfg.BindSyncedEntry(Shop, "Peach Soda", 50, RI("Store price.", 1, 9999));
        PriceGeneric = cfg.BindSyncedEntry(Shop, "Mystery Soda", 50, RI("Store price.", 1, 9999));
        PriceWeb = cfg.BindSyncedEntry(Shop, "Bolt Cola", 50, RI("Store price.", 1, 9999));
        PriceJim = cfg.BindSyncedEntry(Shop, "Sparkle Soda", 60, RI("Store price.", 1, 9999));
        PriceSakura = cfg.BindSyncedEntry(Shop, "ACE Soda", 70, RI("Store price.", 1, 9999));
        PriceMorv = cfg.BindSyncedEntry(Shop, "Climate Soda", 100, RI("Store price.", 1, 9999));
        PriceCheese = cfg.BindSyncedEntry(Shop, "Cheesy Soda", 150, RI("Store price.", 1, 9999));
        PriceHarvest = cfg.BindSyncedEntry(Shop, "Kosher Soda", 150, RI("Store price.", 1, 9999));
        PriceVanilla = cfg.BindSyncedEntry(Shop, "Vanilla Soda", 120, RI("Store price.", 1, 9999));

        // 3. drinkable on/off (synced; turning a soda off leaves it as plain scrap)
        const string onDesc = "Can it be drunk? Off = it's plain scrap again (and not sold in the store).";
        // All eleven toggles share one description and default to on; each is synced, so the host
        // alone decides which drinks work.
        OnRedSoda = cfg.BindSyncedEntry(Drinks, "Red soda", true, onDesc);
        OnPills = cfg.BindSyncedEntry(Drinks, "Pill bottle", true, onDesc);
        OnAlt = cfg.BindSyncedEntry(Drinks, "Peach Soda", true, onDesc);
        OnGeneric = cfg.BindSyncedEntry(Drinks, "Mystery Soda", true, onDesc);
        OnWeb = cfg.BindSyncedEntry(Drinks, "Bolt Cola", true, onDesc);
        OnJim = cfg.BindSyncedEntry(Drinks, "Sparkle Soda", true, onDesc);
        OnSakura = cfg.BindSyncedEntry(Drinks, "ACE Soda", true, onDesc);
        OnMorv = cfg.BindSyncedEntry(Drinks, "Climate Soda", true, onDesc);
        OnCheese = cfg.BindSyncedEntry(Drinks, "Cheesy Soda", true, onDesc);
        OnHarvest = cfg.BindSyncedEntry(Drinks, "Kosher Soda", true, onDesc);
        OnVanilla = cfg.BindSyncedEntry(Drinks, "Vanilla Soda", true, onDesc);

        // 4. red soda and Bolt Cola
        RushTime = cfg.BindSyncedEntry(Soda, "Sugar Rush time", 45f, R("Red soda: seconds of Sugar Rush.", 1, 600));
        // Percent bonus from 0 to 100: at 10, movement speed is 1.1 times normal, going by the
        // description.
        RushSpeed = cfg.BindSyncedEntry(Soda, "Sugar Rush speed %", 10f, R("Red soda: faster walking and running.", 0, 100));
        RushJump = cfg.BindSyncedEntry(Soda, "Sugar Rush jump %", 15f, R("Red soda: higher jumps.", 0, 100));
        // Bolt Cola has its own stronger Sugar Rush values, bound in the same section as Red soda.
        WebTime = cfg.BindSyncedEntry(Soda, "Bolt Cola Sugar Rush time", 90f, R("Bolt Cola: seconds of its stronger Sugar Rush.", 1, 600));
        WebSpeed = cfg.BindSyncedEntry(Soda, "Bolt Cola speed %", 15f, R("Bolt Cola: faster walking and running.", 0, 100));
        WebJump = cfg.BindSyncedEntry(Soda, "Bolt Cola jump %", 20f, R("Bolt Cola: higher jumps.", 0, 100));
        // A plain bool with a text description, so it has no range attached.
        SugarCrash = cfg.BindSyncedEntry(Soda, "Sugar Crash", true, "After a Sugar Rush ends you get a short Sugar Crash (slower stamina refill).");
        CrashTime = cfg.BindSyncedEntry(Soda, "Sugar Crash time", 20f, R("Seconds of Sugar Crash after Red soda.", 1, 600));
        // Crash length after Bolt Cola, kept separate from CrashTime so the stronger rush can have
        // a longer crash.
        WebCrashTime = cfg.BindSyncedEntry(Soda, "Bolt Cola Sugar Crash time", 40f, R("Seconds of Sugar Crash after Bolt Cola.", 1, 600));
        CrashRefill = cfg.BindSyncedEntry(Soda, "Sugar Crash refill %", 25f, R("Stamina refills this much slower during Sugar Crash.", 0, 90));

        // 5. pill bottle
        PillUses = cfg.BindSyncedEntry(Pill, "Uses per bottle", 2, RI("How many times a pill bottle can be used.", 1, 10));
        // Every duration in this file has a minimum of 1 second, so no timed effect can be set to
        // zero length.
        NumbTime = cfg.BindSyncedEntry(Pill, "Numb time", 30f, R("Seconds of Numb per pill.", 1, 600));
        NumbReduction = cfg.BindSyncedEntry(Pill, "Numb damage reduction %", 30f, R("Numb: you take this much less damage.", 0, 90));
        // Range 0..200; at 0 the pill gives no healing but still grants Numb.
        PillHeal = cfg.BindSyncedEntry(Pill, "Regeneration HP", 90f, R("Health healed over time per pill.", 0, 200));
        PillHealTime = cfg.BindSyncedEntry(Pill, "Regeneration time", 30f, R("Seconds the healing takes.", 1, 600));

        // 6. new sodas
        MendHeal = cfg.BindSyncedEntry(SodasSection, "Sugar Mend HP", 50f, R("Peach Soda: health healed over time.", 0, 200));
        // Sugar Mend heals MendHeal HP spread over this many seconds: 50 HP over 90 s is about
        // 0.56 HP a second.
        MendTime = cfg.BindSyncedEntry(SodasSection, "Sugar Mend time", 90f, R("Peach Soda: seconds of Sugar Mend.", 1, 600));
        MendRefill = cfg.BindSyncedEntry(SodasSection, "Sugar Mend refill %", 15f, R("Peach Soda: stamina refills this much faster.", 0, 200));
        BrawnTime = cfg.BindSyncedEntry(SodasSection, "Brawn time", 75f, R("Sparkle Soda: seconds of Brawn.", 1, 600));
        BrawnCarry = cfg.BindSyncedEntry(SodasSection, "Brawn carry weight %", 50f, R("Sparkle Soda: carried weight slows you and drains stamina this much less.", 0, 100));
        // A multiplier, not a percent: at 2, a melee hit deals double damage.
        BrawnMelee = cfg.BindSyncedEntry(SodasSection, "Brawn melee damage", 2f, R("Sparkle Soda: melee hits (shovel, knife, signs) deal this many times more damage.", 1, 5));
        GenericTime = cfg.BindSyncedEntry(SodasSection, "Mystery Soda time", 180f, R("Mystery Soda: seconds of its random buff.", 1, 600));
        GenericSpeed = cfg.BindSyncedEntry(SodasSection, "Mystery Swift speed %", 20f, R("Mystery Soda buff Swift: faster walking and running.", 0, 100));
        GenericJump = cfg.BindSyncedEntry(SodasSection, "Mystery Spring jump %", 25f, R("Mystery Soda buff Spring: higher jumps.", 0, 100));
        GenericRefill = cfg.BindSyncedEntry(SodasSection, "Mystery Second Wind refill %", 40f, R("Mystery Soda buff Second Wind: stamina refills faster.", 0, 300));
        GenericEndurance = cfg.BindSyncedEntry(SodasSection, "Mystery Endurance drain %", 35f, R("Mystery Soda buff Endurance: sprinting drains this much less stamina.", 0, 90));
        // A probability from 0 to 1. With 0.08, the four other buffs share the remaining 0.92,
        // about 0.23 each.
        GenericCureChance = cfg.BindSyncedEntry(SodasSection, "Mystery Cure All chance", 0.08f, R("Chance (0 to 1) the Mystery Soda removes all your debuffs instead. The other 4 buffs share the rest equally.", 0, 1));
        // Starts only when a Mystery Soda is drunk while its earlier buff is still running.
        HypoTime = cfg.BindSyncedEntry(SodasSection, "Hyponatremia time", 60f, R("Drinking a Mystery Soda while its buff is still on gives Hyponatremia for this many seconds.", 1, 600));
        HypoSlow = cfg.BindSyncedEntry(SodasSection, "Hyponatremia slow %", 15f, R("Slower running and lower jumps.", 0, 90));
        // Capped at 200%, so sprinting can cost up to three times the usual stamina.
        HypoDrain = cfg.BindSyncedEntry(SodasSection, "Hyponatremia drain %", 25f, R("Sprinting costs this much more stamina.", 0, 200));
        SharpTime = cfg.BindSyncedEntry(SodasSection, "Sharp Sight time", 90f, R("ACE Soda: seconds of Sharp Sight.", 1, 600));
        SharpFov = cfg.BindSyncedEntry(SodasSection, "Sharp Sight FOV", 12f, R("ACE Soda: wider field of view (degrees).", 0, 40));
        // Range 0 to 3 with 0 turning the night vision off entirely.
        SharpLight = cfg.BindSyncedEntry(SodasSection, "Sharp Sight light", 1f, R("ACE Soda: how bright your night vision is (0 = off).", 0, 3));
        ExqTime = cfg.BindSyncedEntry(SodasSection, "Exquisite time", 90f, R("Vanilla Soda: seconds of Exquisite.", 1, 600));
        ExqSpeed = cfg.BindSyncedEntry(SodasSection, "Exquisite speed %", 20f, R("Vanilla Soda: faster walking and running.", 0, 100));
        ExqJump = cfg.BindSyncedEntry(SodasSection, "Exquisite jump %", 20f, R("Vanilla Soda: higher jumps.", 0, 100));
        ExqClimb = cfg.BindSyncedEntry(SodasSection, "Exquisite climb %", 30f, R("Vanilla Soda: faster ladder climbing.", 0, 200));
        ExqRefill = cfg.BindSyncedEntry(SodasSection, "Exquisite refill %", 30f, R("Vanilla Soda: stamina refills faster.", 0, 300));
        CheeseTime = cfg.BindSyncedEntry(SodasSection, "Cheese Sense time", 150f, R("Cheesy Soda: seconds of Cheese Sense.", 1, 600));
        // Duration only; the Grounded effect itself has no other settings here.
        GroundedTime = cfg.BindSyncedEntry(SodasSection, "Grounded time", 150f, R("Climate Soda: seconds of Grounded.", 1, 600));

        // 7. Kosher Soda
        EquiTime = cfg.BindSyncedEntry(Harvest, "Equilibrium time", 150f, R("Seconds of Equilibrium.", 1, 600));
        // Stacks with nothing in this file; it is a separate damage reduction from Numb's.
        EquiReduction = cfg.BindSyncedEntry(Harvest, "Damage reduction %", 10f, R("You take this much less damage.", 0, 90));
        // Percent of normal length: at 50, a 40-second debuff lasts 20 seconds.
        EquiDebuffTime = cfg.BindSyncedEntry(Harvest, "New debuff time %", 50f, R("Needs FrailtyPlus. New debuffs (FrailtyPlus injuries and Sugar Crash / Hyponatremia) last this much of their normal time.", 0, 100));
        // Range 0 to 30; at 0 getting hit gives no Borrowed Time.
        BorrowedTime = cfg.BindSyncedEntry(Harvest, "Borrowed Time seconds", 3f, R("Getting hit (not fall damage): seconds of Borrowed Time (faster, no stamina drain).", 0, 30));
        BorrowedSpeed = cfg.BindSyncedEntry(Harvest, "Borrowed Time speed %", 25f, R("Faster walking and running during Borrowed Time.", 0, 100));
        // Rolled once per damage event, fall damage included, unlike Borrowed Time.
        EquivalenceChance = cfg.BindSyncedEntry(Harvest, "Equivalence chance", 0.5f, R("Needs FrailtyPlus. Chance (0 to 1) per damage taken (fall damage too) to get Equivalence.", 0, 1));
        EquivalenceTime = cfg.BindSyncedEntry(Harvest, "Equivalence seconds", 5f, R("Seconds your debuffs do nothing (their timers keep counting down).", 0, 60));
        // Fraction of a full stamina bar per second: 0.15 empties a full bar in about 6.7 seconds
        // of drinking.
        DehydrationDrain = cfg.BindSyncedEntry(Harvest, "Dehydration drain", 0.15f, R("Stamina lost per second while drinking Kosher Soda (1 = a full bar).", 0, 1));

        // 8. display (client side only)
        ShowIconsWithoutEladsHud = cfg.Bind(Display, "Show buff icons without EladsHUD+", true,
            "Client side only. Without EladsHUD+ installed, your drink buffs and debuffs show as icons with the time left in the bottom-left corner, like TZPPlus and Frailty's injury icons (on the same line after theirs; more lines when there are many).");
        // Local to each client: a horizontal nudge from -400 to 400.
        IconsOffsetX = cfg.Bind(Display, "Buff icons offset X", 0f, R("Client side only. Move the buff icons (without EladsHUD+) right (+) or left (-).", -400, 400));
        // Local to each client: a vertical nudge from -300 to 300.
        IconsOffsetY = cfg.Bind(Display, "Buff icons offset Y", 0f, R("Client side only. Move the buff icons (without EladsHUD+) up (+) or down (-).", -300, 300));
        // Scale 0.5 to 2 where 1 matches the icon size of the injury icons it sits beside.
        IconsSize = cfg.Bind(Display, "Buff icon scale", 1f, R("Client side only. Size of the buff icons (without EladsHUD+). 1 = the same as FrailtyPlus' icons.", 0.5f, 2));
        // Bound under its own literal section name rather than a constant.
        LogTypeSearches = cfg.Bind("9. Debug", "Log slow type searches", false,
            "Client side only. Writes to the log whenever any mod searches for a type that doesn't exist (this scans every mod and can freeze the game for a moment), with which mod asked. Takes effect after a restart.");
        // Off (the default) gives consumables their own store section; only affects how the store
        // is listed for this client.
        ConsumablesInItemList = cfg.Bind(Display, "Consumables in the normal item list", false,
            "Client side only. Off: drinks, pills and the TZP-Inhalant get their own CONSUMABLES section in the store (vanilla page and TerminalFormatter). On: they stay in the normal item list.");
        // Only has an effect on items from another mod; works together with ConsumablesInItemList.
        MedicalInConsumables = cfg.Bind(Display, "Bandages and Medical Kit in Consumables", false,
            "Client side only. Also move UsualScrap's Bandages and Medical Kit into the CONSUMABLES section.");
        // Only used when the other HUD mod is present; a purely visual change.
        TintStamina = cfg.Bind(Display, "Tint EladsHUD+ stamina bar", true,
            "Client side only. With EladsHUD+: the stamina bar fades to the color of your stamina / run speed buff (still red when low).");
        TintHealth = cfg.Bind(Display, "Tint EladsHUD+ health bar", true,
            "Client side only. With EladsHUD+: the health bar turns green while a drink is healing you.");
        // Bound with the enum default, so the file shows both allowed names.
        CompassPosition = cfg.Bind(Display, "Cheese Sense compass position", CompassPlace.UnderItemSlots,
            "Client side only. Where the Cheese Sense compass bar sits: under your item slots, or at the top of your visor.");
        // Local vertical nudge from -400 to 400 for the compass bar.
        CompassOffsetY = cfg.Bind(Display, "Cheese Sense compass offset Y", 0f, R("Client side only. Move the compass bar up (+) or down (-).", -400, 400));
        CompassSize = cfg.Bind(Display, "Cheese Sense compass size", 1f, R("Client side only. Size of the Cheese Sense arrows.", 0.5f, 2));

        // 11. finding drinks
        ScrapSpawn = cfg.BindSyncedEntry("11. Finding drinks", "Find drinks as scrap", true, "Bolt Cola, Peach Soda and the other sodas can be found as scrap inside the facility on every moon.");
        // Range 0..100, compared in the description with vanilla scrap weights of about 5 to 60.
        ScrapRarity = cfg.BindSyncedEntry("11. Finding drinks", "Scrap rarity", 8, RI("How often they're found (vanilla scrap is around 5 to 60). Pricier drinks are a bit rarer than this.", 0, 100));

        // 10. Soda Machine
        MachineSold = cfg.BindSyncedEntry(Machine, "Sell the Soda Machine", true, "The Soda Machine can be bought in the store (ship upgrades). Needs LethalLib. Off: it's hidden from the store (one you already have stays).");
        // Range 1..9999 like drink prices, so the machine can't be made free.
        MachinePrice = cfg.BindSyncedEntry(Machine, "Price", 500, RI("Store price of the Soda Machine.", 1, 9999));
        // Range 0 to 10; 0 turns off free drinks while buying can still be on.
        MachinePerDay = cfg.BindSyncedEntry(Machine, "Free drinks per player per day", 1, RI("How many free drinks each player can get from the machine each day. A free drink is random (press any button twice).", 0, 10));
        // A weighting from 0 to 3 applied to price: 0 flattens the odds, higher values make pricey
        // drinks rarer.
        MachineRarity = cfg.BindSyncedEntry(Machine, "Rarity", 1f, R("Free random drink: how much rarer the pricier drinks are. 1 = the same odds as finding them in the facility (a $120 drink is half as likely as a $30 one; the $200 Pill bottle is the rarest). 0 = every drink is equally likely. 2 = pricier ones even rarer.", 0, 3));
        MachineSells = cfg.BindSyncedEntry(Machine, "Sell drinks", true, "After your free drink you can buy the drink you pick with the crew's credits. Off: free drinks only.");
        // At 50, a drink with a store price of 50 costs 25 from the machine.
        MachineDrinkPercent = cfg.BindSyncedEntry(Machine, "Drink price %", 50, RI("Drinks from the machine cost this much of their store price.", 1, 100));
        // Free drinks never use up stock; off means unlimited buying.
        MachineStock = cfg.BindSyncedEntry(Machine, "Limited stock", true, "Each drink can only be bought a few times a day from the machine (a random number between the two below, new every day). Then it's sold out until tomorrow. Off: never sold out. (Free drinks don't count.)");
        // Min and max are clamped to 0..50 each on their own.
        MachineStockMin = cfg.BindSyncedEntry(Machine, "Stock min", 2, RI("Fewest of each drink the machine has per day.", 0, 50));
        MachineStockMax = cfg.BindSyncedEntry(Machine, "Stock max", 5, RI("Most of each drink the machine has per day.", 0, 50));
        // Special drinks ignore StockMin/StockMax and use 0 up to this cap each day.
        MachineRareStock = cfg.BindSyncedEntry(Machine, "Special drinks stock max", 3, RI("Climate Soda, Cheesy Soda and Kosher Soda are special: each day the machine has 0 up to this many of each...", 0, 20));
        // The description's numbers come from weights 1, 0.6, 0.36 and 0.216 summing to 2.176,
        // giving about 46%, 28%, 17% and 10%.
        MachineRareChance = cfg.BindSyncedEntry(Machine, "Special drinks more stock odds", 0.6f, R("...and each higher amount is this many times as likely as the one below it. 0.6 with max 3: none 46%, 1 = 28%, 2 = 17%, 3 = 10%. 1 = every amount equally likely.", 0.05f, 1));
        MachineShowStock = cfg.BindSyncedEntry(Machine, "Show stock left", false, "The hover text shows how many of a drink are left. Off: you only find out when it's sold out.");
        // The machine charges MachineDrinkPercent of this instead of the store price: 80 at 50% is
        // 40.
        MachineBaseMorv = cfg.BindSyncedEntry(Machine, "Climate Soda machine base price", 80, RI("The machine sells Climate Soda at \"Drink price %\" of this (its store price is higher on purpose).", 1, 9999));
        MachineBaseCheese = cfg.BindSyncedEntry(Machine, "Cheesy Soda machine base price", 90, RI("The machine sells Cheesy Soda at \"Drink price %\" of this (its store price is higher on purpose).", 1, 9999));
        MachineBaseHarvest = cfg.BindSyncedEntry(Machine, "Kosher Soda machine base price", 100, RI("The machine sells Kosher Soda at \"Drink price %\" of this (its store price is higher on purpose).", 1, 9999));

        // Called last, once every synced field holds its bound entry, so each of them is included
        // in what the host sends.
        ConfigManager.Register(this); // syncs from the host so the whole lobby uses the same values
    }
}
