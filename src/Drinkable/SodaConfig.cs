/*
 * Declares every setting of the drinkable-soda add-on and binds them all in one constructor, so
 * the rest of the add-on reads values through the static Instance. Most settings are CSync
 * SyncedEntry fields tagged with SyncedEntryField, which makes them part of what CSync syncs. The
 * Display settings and the burp key are plain BepInEx ConfigEntry values that each player keeps in
 * their own file. The constructor first publishes Instance, then binds entries section by section,
 * using the R and RI helpers to attach allowed ranges. It registers the object with CSync's
 * ConfigManager only after every entry is bound. Section names come from string constants, and
 * several of them hold the same text, so entries bound under different constants can end up in one
 * section of the config file.
 */
using BepInEx.Configuration;
using CSync.Lib;
using CSync.Extensions;
using UnityEngine;

namespace Drinkable;

/// <summary>
/// The type argument is this class itself, so the CSync base works with SodaConfig directly. Every
/// entry field starts as null and gets its entry only in the constructor, so no field may be read
/// before construction finishes.
/// </summary>
public class SodaConfig : SyncedConfig2<SodaConfig>
{
    /// <summary>
    /// Assigned at the very start of the constructor. If the class is built a second time, the
    /// newer object replaces the older one here. The null! initializer only silences nullable
    /// warnings: before the constructor runs, this really is null.
    /// </summary>
    public static SodaConfig Instance { get; private set; } = null!;

    // ------------------------------------------------------------------ General
    private const string Gen = "General";

    /// <summary>
    /// The field: target puts the attribute on the property's backing field, so CSync treats this
    /// property the same way as the plain tagged fields below. The private setter means only this
    /// class can assign it.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<bool> StoreEnabled { get; private set; } = null!;
    // ------------------------------------------------------------------ Store price
    private const string Shop = "Store price";

    /// <summary>
    /// Store prices in credits, one per drink, 20 in all. Each is bound with RI to 1-9999, so a
    /// price can never be zero. Field names and drink keys differ (PriceWeb is bound to "Bolt
    /// Cola", PriceSakura to "ACE Soda"), so check the key in the constructor before editing a
    /// price.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> PriceHunch = null!, PriceBuddy = null!, PriceFocus = null!, PriceParty = null!, PricePepper = null!;
    [SyncedEntryField] public SyncedEntry<int> PriceHush = null!, PriceBeer = null!, PriceBelch = null!, PriceRocket = null!, PriceLucky = null!;
    [SyncedEntryField] public SyncedEntry<int> PriceRedSoda = null!, PriceAlt = null!, PriceGeneric = null!, PriceWeb = null!, PriceJim = null!, PriceSakura = null!;
    [SyncedEntryField] public SyncedEntry<int> PriceMorv = null!, PriceCheese = null!, PriceHarvest = null!, PriceVanilla = null!;

    // ------------------------------------------------------------------ Drinkable
    private const string Drinks = "Drinkable";

    /// <summary>
    /// One drinkable switch per drink, all on by default and all using SwitchInfo as their
    /// description. Their key texts repeat the price keys, but they live in the Drinkable section,
    /// so the keys do not clash.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<bool> OnHunch = null!, OnBuddy = null!, OnFocus = null!, OnParty = null!, OnPepper = null!;
    [SyncedEntryField] public SyncedEntry<bool> OnHush = null!, OnBeer = null!, OnBelch = null!, OnRocket = null!, OnLucky = null!;
    [SyncedEntryField] public SyncedEntry<bool> OnRedSoda = null!, OnAlt = null!, OnGeneric = null!, OnWeb = null!, OnJim = null!, OnSakura = null!;
    [SyncedEntryField] public SyncedEntry<bool> OnMorv = null!, OnCheese = null!, OnHarvest = null!, OnVanilla = null!;

    /// <summary>
    /// Whole percentage, 0-100, of a scrap drink's value that its empty can or bottle keeps. 100
    /// keeps the full value; 50 keeps half.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> EmptyValuePercent { get; private set; } = null!;

    // ------------------------------------------------------------------ Bolt Cola
    private const string Soda = "Sodas Buff 1";
    /// <summary>
    /// Soda and SodasSection hold the same text. The constructor binds all the buff-1 entries
    /// through SodasSection, so the file has one "Sodas Buff 1" section whichever constant is used.
    /// </summary>
    private const string SodasSection = "Sodas Buff 1";

    /// <summary>
    /// Times are seconds, limited to 1-600. Speed and jump are whole percentages, limited to 0-100,
    /// so 10 means 10% faster, not ten times faster.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> RushTime = null!, RushSpeed = null!, RushJump = null!;
    [SyncedEntryField] public SyncedEntry<float> WebTime = null!, WebSpeed = null!, WebJump = null!;
    /// <summary>
    /// SugarCrash switches the crash on or off. CrashTime follows Red soda and WebCrashTime follows
    /// Bolt Cola. CrashRefill is a percentage slower refill, capped at 90.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<bool> SugarCrash = null!;
    [SyncedEntryField] public SyncedEntry<float> CrashTime = null!, WebCrashTime = null!, CrashRefill = null!;

    /// <summary>
    /// Peach Soda: per its description, MendHeal is HP healed over time and MendTime is how long
    /// the buff lasts. With the defaults that is 35 HP across 90 s, and stamina refills 15% faster
    /// meanwhile.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> MendHeal = null!, MendTime = null!, MendRefill = null!;

    /// <summary>
    /// BrawnCarry is a percentage (0-100), but BrawnMelee is a damage multiplier limited to 1-5. So
    /// the default 2 doubles melee damage, and 1 leaves it unchanged.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> BrawnTime = null!, BrawnCarry = null!, BrawnMelee = null!;

    /// <summary>
    /// GenericCureChance is a 0-1 fraction, not a percentage. With 0.08, the other four buffs share
    /// the remaining 0.92 equally, per its description: 0.23 each. The refill and endurance
    /// percentages have wider ranges than speed and jump.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> GenericTime = null!, GenericSpeed = null!, GenericJump = null!, GenericRefill = null!, GenericEndurance = null!, GenericCureChance = null!;

    /// <summary>
    /// Hyponatremia comes from drinking another Mystery Soda while its buff still runs. HypoDrain
    /// may reach 200%, while HypoSlow stops at 90.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> HypoTime = null!, HypoSlow = null!, HypoDrain = null!;

    /// <summary>
    /// HydrationRefill is a multiplier from 1 to 10, where 1 leaves refill unchanged and the
    /// default 3 triples it. NoiseRange is in meters from 0 to 40, and 0 means monsters cannot hear
    /// the drinking at all.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> HydrationRefill { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> NoiseRange { get; private set; } = null!;

    /// <summary>
    /// Harvest and SodasB2 hold the same text. The constructor binds the buff-2 entries through
    /// SodasB2.
    /// </summary>
    private const string Harvest = "Sodas Buff 2";

    /// <summary>
    /// SharpFov is extra degrees of view (0-40). SharpLight is night-vision brightness from 0 to 3,
    /// and 0 turns it off. The Exquisite climb and refill percentages reach 200 and 300, wider than
    /// its speed and jump.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> SharpTime = null!, SharpFov = null!, SharpLight = null!;
    [SyncedEntryField] public SyncedEntry<float> ExqTime = null!, ExqSpeed = null!, ExqJump = null!, ExqClimb = null!, ExqRefill = null!;
    /// <summary>
    /// Durations in seconds for Cheese Sense, Adapted and Equilibrium, each limited to 1-600 with a
    /// default of 150.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> CheeseTime = null!, AdaptedTime = null!, EquiTime = null!;

    /// <summary>
    /// A fraction of a full stamina bar lost each second, not a percentage. The default 0.15
    /// empties a full bar in about 6.7 s (1 / 0.15).
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> DehydrationDrain = null!;

    [SyncedEntryField] public SyncedEntry<float> AdrenalineStep = null!, AdrenalineSpeedLow = null!, AdrenalineSpeedHigh = null!, AdrenalineTimeLow = null!, AdrenalineTimeHigh = null!;
    /// <summary>
    /// Equivalence heals EquivalenceHeal HP every EquivalenceHealEvery seconds; the defaults 2 HP
    /// every 5 s give 0.4 HP per second. EquivalenceHealEvery cannot go below 0.5 s.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> EquivalenceDebuffTime = null!, EquivalenceReduction = null!, EquivalenceHeal = null!, EquivalenceHealEvery = null!;

    private const string Display = "Display";
    /// <summary>
    /// Plain BepInEx entries bound with cfg.Bind, not synced. Each player's own config file decides
    /// these values, so hosts cannot change them for others. They carry no null! initializer,
    /// unlike the synced fields.
    /// </summary>
    public ConfigEntry<bool> ShowIconsWithoutEladsHud, TintStamina, TintHealth, SectionsInItemList, LogTypeSearches, CompassAtTop;
    /// <summary>
    /// Offsets shift positions on screen, with + meaning right or up. IconsSize is a scale from 0.5
    /// to 2, where 1 matches FrailtyPlus' icons.
    /// </summary>
    public ConfigEntry<float> IconsOffsetX, IconsOffsetY, IconsSize, CompassOffsetX, CompassOffsetY;

    private const string SodasB2 = "Sodas Buff 2";
    /// <summary>
    /// Although declared after SodasB2, these entries are bound through SodasB3 ("Sodas Buff 3").
    /// Where a field sits in the class never decides its section; only the constant passed to the
    /// bind call does.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> SilentTime = null!, SilentNoise = null!, SilentVolume = null!;
    [SyncedEntryField] public SyncedEntry<float> FizzJumpTime = null!;
    /// <summary>
    /// LuckyMiss is a 0-1 fraction, so 0.25 means one hit in four misses. LuckyGiantStun is in
    /// seconds, and 0 means the giant is not stunned.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> LuckyTime = null!, LuckyMiss = null!, LuckyGiantStun = null!;
    /// <summary>
    /// Bound in the General section through Gen.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<bool> SpeedBalance = null!;
    /// <summary>
    /// Unlike LuckyMiss, this one is a percentage from 0 to 100. The default 100 means a killing
    /// blow is always stopped once, after which Lucky ends.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> LuckySaveChance = null!;

    /// <summary>
    /// Machine and DrinkMachine hold the same text. The burp fields declared just below are not
    /// machine settings: they are bound in "Sodas Buff 3", and BurpKey in Display.
    /// </summary>
    private const string Machine = "Machine";
    private const string DrinkMachine = "Machine";
    [SyncedEntryField] public SyncedEntry<float> BurpTime = null!, BurpCooldown = null!, BurpRange = null!, BurpScare = null!;
    /// <summary>
    /// Int count from 1 to 20, so Belch Cola always gives at least one burp.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> Burps = null!;
    /// <summary>
    /// A Unity Input System control path, stored as text in the player's own file and never synced.
    /// Its description says a change needs a restart.
    /// </summary>
    public ConfigEntry<string> BurpKey;

    // ------------------------------------------------------------------ Beer
    private const string SodasB3 = "Sodas Buff 3";
    /// <summary>
    /// BeerSection and SodasB3 both hold "Sodas Buff 3", so the beer entries and the Hush, Rocket,
    /// Lucky and Belch entries share one section.
    /// </summary>
    private const string BeerSection = "Sodas Buff 3";
    /// <summary>
    /// ColdOneRefill is a multiplier from 1 to 20 while drinking a beer; 5 means five times the
    /// refill. BeerReduction is a damage cut in percent, capped at 90.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> BeerTime = null!, ColdOneRefill = null!, BeerReduction = null!;
    /// <summary>
    /// Tipsy gets half of the Drunk speed, jump, carry and voice values, per their descriptions.
    /// For example, DrunkSpeed 15 means Drunk is 15% faster and Tipsy is 7.5% faster. DrunkMelee is
    /// a multiplier from 1 to 5.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> TipsyParanoia = null!, DrunkMelee = null!, DrunkSpeed = null!, DrunkJump = null!, DrunkCarry = null!, DrunkVoice = null!;
    /// <summary>
    /// Slip strengths from 0 to 1: 0 is not slippery at all, 1 is very slippery.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> WobblyStrength = null!, StaggerStrength = null!;

    /// <summary>
    /// Bound under Finding, which holds "General", so these sit in the same section as
    /// StoreEnabled. Any new key in that section must differ from all the keys already there.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<bool> ScrapSpawn = null!;
    /// <summary>
    /// 0-100, default 8. Per its description, pricier drinks come out somewhat rarer than this
    /// number.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> ScrapRarity = null!;

    /// <summary>
    /// MachineSold hides the Soda Machine from the store when off, but a machine already owned
    /// stays. MachineSells off leaves free drinks only. MachineStock off means drinks never sell
    /// out. MachineShowStock adds the count left to the hover text.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<bool> MachineSold = null!, MachineSells = null!, MachineStock = null!, MachineShowStock = null!;
    /// <summary>
    /// MachineBase values are exact machine prices for the high-value drinks, used instead of the
    /// Drink price % rule. Climate, Cheesy and Kosher belong to the Soda Machine; Lucky, Hunch and
    /// Ghost Pepper belong to the Drink Machine.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> MachineRareStock = null!, MachineBaseMorv = null!, MachineBaseCheese = null!, MachineBaseHarvest = null!;
    [SyncedEntryField] public SyncedEntry<int> MachineBaseLucky = null!, MachineBaseHunch = null!, MachineBasePepper = null!;
    /// <summary>
    /// MachineRareChance is the ratio between each stock amount and the amount below it. Worked
    /// through with 0.6 and max 3: weights 1, 0.6, 0.36, 0.216 sum to 2.176, giving about 46%, 28%,
    /// 17% and 10%. MachineRarity ranges from 0 to 3, where 0 makes every free drink equally
    /// likely.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> MachineRareChance = null!, MachineRarity = null!;
    /// <summary>
    /// The Drink Machine's own store switch. Like MachineSold, turning it off does not remove a
    /// machine already owned.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<bool> DrinkMachineSold = null!;

    /// <summary>
    /// Senses and Spicy both hold "Sodas Buff 4". The Hunch, Buddy, Focus, Party and Ghost Pepper
    /// entries are all bound through Senses.
    /// </summary>
    private const string Senses = "Sodas Buff 4";
    private const string Finding = "General";
    /// <summary>
    /// DangerRange is in meters (5-100). DangerEvery is the gap between pings and DangerShow is how
    /// long marks stay, both in seconds. With the defaults, a mark stays 2.5 s of every 5 s.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> HunchTime = null!, DangerRange = null!, DangerEvery = null!, DangerShow = null!;
    /// <summary>
    /// CrewRange, in meters, is the single distance used for both Chill (a living teammate nearby)
    /// and We'll Make It (a dead teammate's body nearby).
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> CrewTime = null!, LockedTime = null!, LockedScanRange = null!, LockedScanWave = null!, LockedHands = null!, LockedClimb = null!, CrewRange = null!;
    /// <summary>
    /// Chill heals ChillHeal HP every ChillHealEvery seconds until health reaches ChillHealMax.
    /// With the defaults, 2 HP every 2.5 s is 0.8 HP per second, so going from 10 HP to the 50 HP
    /// cap takes 50 s. ChillCalm lowers paranoia each second.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> ChillCalm = null!, ChillRefill = null!, ChillHeal = null!, ChillHealEvery = null!, ChillHealMax = null!;
    /// <summary>
    /// BodyReduction applies near a dead teammate's body and CarryBodyReduction while carrying one,
    /// both capped at 90%.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> BodyReduction = null!, CarryBodyReduction = null!;
    /// <summary>
    /// PartyRange, in meters, decides who receives Party when the drink is drunk. PartySpeed and
    /// PartyRefill are the base tier: alone or with one teammate near.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> PartyTime = null!, PartySpeed = null!, PartyRefill = null!, PartyRange = null!;
    /// <summary>
    /// Tiers for 2 and for 3 or more teammates near, with defaults 12/20 for speed and 35/50 for
    /// refill. Each value is bound on its own, so nothing forces a higher tier to give more.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> PartySpeed2 = null!, PartySpeed3 = null!, PartyRefill2 = null!, PartyRefill3 = null!;
    /// <summary>
    /// HotStun and HotStunCooldown are in seconds, and the cooldown applies per monster. HotSkin is
    /// a percentage, but HotBurnBack is a 0-1 chance that the hitting monster takes 1 damage back.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<float> HotTime = null!, HotStun = null!, HotStunCooldown = null!, HotSkin = null!, HotBurnBack = null!;
    /// <summary>
    /// Burn Through switch for Bunker Spider webs, on by default.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<bool> HotWebs = null!;
    private const string Spicy = "Sodas Buff 4";

    /// <summary>
    /// Wraps a description with an inclusive float range, for float entries only. BepInEx clamps
    /// values outside the range to its ends. It rejects a range whose value type differs from the
    /// entry's type, and a minimum above the maximum, so use RI for int entries.
    /// </summary>
    private static ConfigDescription R(string description, float min, float max) => new ConfigDescription(description, new AcceptableValueRange<float>(min, max));
    /// <summary>
    /// The int counterpart of R, for int entries such as prices and stock counts.
    /// </summary>
    private static ConfigDescription RI(string description, int min, int max) => new ConfigDescription(description, new AcceptableValueRange<int>(min, max));

    // ------------------------------------------------------------------ Soda Machine
    [SyncedEntryField] public SyncedEntry<int> DrinkMachinePrice = null!;
    /// <summary>
    /// MachineDrinkPercent is a whole percentage of the store price; 50 makes a 60-credit drink
    /// cost 30 from a machine. MachineStockMin and MachineStockMax are each clamped to 0-50 on
    /// their own, and this class does not relate the two. StoreMaxSale is bound in General.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> MachinePrice = null!, MachinePerDay = null!, MachineDrinkPercent = null!, MachineStockMin = null!, MachineStockMax = null!, StoreMaxSale = null!;

    /// <summary>
    /// Must receive the ConfigFile the entries are written to. The base call hands CSync this
    /// config's identifier string, and every synced entry below is bound to that same file.
    /// </summary>
    public SodaConfig(ConfigFile cfg) : base("Fizzwright.Drinkable")
    {
        // Runs before any bind call, so Instance already points at this object while the rest of
        // the constructor is still binding.
        Instance = this;

        // Bool entries pass a plain description string, since no range applies. Per its
        // description, a change takes effect only when the next lobby loads.
        StoreEnabled = cfg.BindSyncedEntry(Gen, "Sell drinks in the store", true,
            "Every drinkable soda can be bought in the terminal store. Bought ones are tools: worth nothing and gone after use. Takes effect the next time you load a lobby.");

        // Int 0-90, default 20: drinks never get more than 20% off, even on a day with a bigger
        // vanilla sale.
        StoreMaxSale = cfg.BindSyncedEntry(Gen, "Store sale max %", 20,
            RI("The terminal store's daily sales take at most this much off drinks (vanilla sales go up to 80%). The Soda Machine is the cheap way to get them.", 0, 90));

        EmptyValuePercent = cfg.BindSyncedEntry(Gen, "Empty value %", 100f,
            R("Scrap drinks become an empty can / bottle after use and keep this much of their value.", 0f, 100f));
        HydrationRefill = cfg.BindSyncedEntry(Gen, "Hydration refill", 3f,
            R("While drinking (Hydration), stamina refills this many times faster.", 1f, 10f));
        NoiseRange = cfg.BindSyncedEntry(Gen, "Drinking noise range", 10f,
            R("Monsters within this many meters can hear you drink (0 = silent to them).", 0f, 40f));

        // For example, with a 10% and a 20% speed buff active, On keeps only the 20% and Off
        // applies both. Per its description, slowdowns count either way.
        SpeedBalance = cfg.BindSyncedEntry(Gen, "Speed Balance", false,
            "Off: speed buffs stack (each one makes you faster on top of the others). On: only the fastest speed buff you have counts. Slowdowns always count.");

        // The key text, not the field name, identifies each setting in the file. Changing a key
        // makes BepInEx treat it as a new setting with its default value. The bind order here
        // differs from the field order.
        PriceRedSoda = cfg.BindSyncedEntry(Shop, "Red soda", 30, RI("Store price.", 1, 9999));
        PriceAlt = cfg.BindSyncedEntry(Shop, "Peach Soda", 70, RI("Store price.", 1, 9999));
        PriceGeneric = cfg.BindSyncedEntry(Shop, "Mystery Soda", 50, RI("Store price.", 1, 9999));
        PriceWeb = cfg.BindSyncedEntry(Shop, "Bolt Cola", 50, RI("Store price.", 1, 9999));
        PriceJim = cfg.BindSyncedEntry(Shop, "Sparkle Soda", 60, RI("Store price.", 1, 9999));
        PriceSakura = cfg.BindSyncedEntry(Shop, "ACE Soda", 70, RI("Store price.", 1, 9999));
        PriceMorv = cfg.BindSyncedEntry(Shop, "Climate Soda", 100, RI("Store price.", 1, 9999));
        PriceCheese = cfg.BindSyncedEntry(Shop, "Cheesy Soda", 150, RI("Store price.", 1, 9999));
        PriceHarvest = cfg.BindSyncedEntry(Shop, "Kosher Soda", 150, RI("Store price.", 1, 9999));
        PriceVanilla = cfg.BindSyncedEntry(Shop, "Vanilla Soda", 120, RI("Store price.", 1, 9999));
        PriceHush = cfg.BindSyncedEntry(Shop, "Hush Soda", 120, RI("Store price.", 1, 9999));
        PriceBeer = cfg.BindSyncedEntry(Shop, "Craft Beer", 80, RI("Store price.", 1, 9999));
        PriceBelch = cfg.BindSyncedEntry(Shop, "Belch Cola", 60, RI("Store price.", 1, 9999));
        PriceRocket = cfg.BindSyncedEntry(Shop, "Rocket Fizz", 80, RI("Store price.", 1, 9999));
        PriceLucky = cfg.BindSyncedEntry(Shop, "Lucky Lemonade", 150, RI("Store price.", 1, 9999));
        PriceHunch = cfg.BindSyncedEntry(Shop, "Hunch Soda", 100, RI("Store price.", 1, 9999));
        PriceBuddy = cfg.BindSyncedEntry(Shop, "Buddy Spritz", 70, RI("Store price.", 1, 9999));
        PriceFocus = cfg.BindSyncedEntry(Shop, "Focus Fizz", 60, RI("Store price.", 1, 9999));
        PriceParty = cfg.BindSyncedEntry(Shop, "Party Pop", 80, RI("Store price.", 1, 9999));
        PricePepper = cfg.BindSyncedEntry(Shop, "Ghost Pepper Pop", 120, RI("Store price.", 1, 9999));

        // SwitchInfo is a const declared at the end of the class; a const can be used before its
        // declaration in the text.
        OnRedSoda = cfg.BindSyncedEntry(Drinks, "Red soda", true, SwitchInfo); OnAlt = cfg.BindSyncedEntry(Drinks, "Peach Soda", true, SwitchInfo);
        OnGeneric = cfg.BindSyncedEntry(Drinks, "Mystery Soda", true, SwitchInfo); OnWeb = cfg.BindSyncedEntry(Drinks, "Bolt Cola", true, SwitchInfo);
        OnJim = cfg.BindSyncedEntry(Drinks, "Sparkle Soda", true, SwitchInfo); OnSakura = cfg.BindSyncedEntry(Drinks, "ACE Soda", true, SwitchInfo);
        OnMorv = cfg.BindSyncedEntry(Drinks, "Climate Soda", true, SwitchInfo); OnCheese = cfg.BindSyncedEntry(Drinks, "Cheesy Soda", true, SwitchInfo);
        OnHarvest = cfg.BindSyncedEntry(Drinks, "Kosher Soda", true, SwitchInfo); OnVanilla = cfg.BindSyncedEntry(Drinks, "Vanilla Soda", true, SwitchInfo);
        OnHush = cfg.BindSyncedEntry(Drinks, "Hush Soda", true, SwitchInfo);
        OnBeer = cfg.BindSyncedEntry(Drinks, "Craft Beer", true, SwitchInfo);
        OnBelch = cfg.BindSyncedEntry(Drinks, "Belch Cola", true, SwitchInfo);
        OnRocket = cfg.BindSyncedEntry(Drinks, "Rocket Fizz", true, SwitchInfo);
        OnLucky = cfg.BindSyncedEntry(Drinks, "Lucky Lemonade", true, SwitchInfo);
        OnHunch = cfg.BindSyncedEntry(Drinks, "Hunch Soda", true, SwitchInfo); OnBuddy = cfg.BindSyncedEntry(Drinks, "Buddy Spritz", true, SwitchInfo);
        OnFocus = cfg.BindSyncedEntry(Drinks, "Focus Fizz", true, SwitchInfo); OnParty = cfg.BindSyncedEntry(Drinks, "Party Pop", true, SwitchInfo);
        OnPepper = cfg.BindSyncedEntry(Drinks, "Ghost Pepper Pop", true, SwitchInfo);

        // Bound through SodasSection; the other constant, Soda, holds the same "Sodas Buff 1"
        // text.
        RushTime = cfg.BindSyncedEntry(SodasSection, "Sugar Rush time", 60f, R("Red soda: seconds of Sugar Rush.", 1f, 600f));
        RushSpeed = cfg.BindSyncedEntry(SodasSection, "Sugar Rush speed %", 10f, R("Red soda: faster walking and running.", 0f, 100f));
        RushJump = cfg.BindSyncedEntry(SodasSection, "Sugar Rush jump %", 15f, R("Red soda: higher jumps.", 0f, 100f));

        WebTime = cfg.BindSyncedEntry(SodasSection, "Bolt Cola Sugar Rush time", 90f, R("Bolt Cola: seconds of its stronger Sugar Rush.", 1f, 600f));
        WebSpeed = cfg.BindSyncedEntry(SodasSection, "Bolt Cola speed %", 15f, R("Bolt Cola: faster walking and running.", 0f, 100f));
        WebJump = cfg.BindSyncedEntry(SodasSection, "Bolt Cola jump %", 20f, R("Bolt Cola: higher jumps.", 0f, 100f));

        // SugarCrash only switches the crash on or off. CrashTime and WebCrashTime keep their
        // values even while it is off.
        SugarCrash = cfg.BindSyncedEntry(SodasSection, "Sugar Crash", true, "After a Sugar Rush ends you get a short Sugar Crash (slower stamina refill).");
        CrashTime = cfg.BindSyncedEntry(SodasSection, "Sugar Crash time", 20f, R("Seconds of Sugar Crash after Red soda.", 1f, 600f));
        WebCrashTime = cfg.BindSyncedEntry(SodasSection, "Bolt Cola Sugar Crash time", 40f, R("Seconds of Sugar Crash after Bolt Cola.", 1f, 600f));
        CrashRefill = cfg.BindSyncedEntry(SodasSection, "Sugar Crash refill %", 25f, R("Stamina refills this much slower during Sugar Crash.", 0f, 90f));

        MendHeal = cfg.BindSyncedEntry(SodasSection, "Sugar Mend HP", 35f, R("Peach Soda: health healed over time.", 0f, 200f));
        MendTime = cfg.BindSyncedEntry(SodasSection, "Sugar Mend time", 90f, R("Peach Soda: seconds of Sugar Mend.", 1f, 600f));
        MendRefill = cfg.BindSyncedEntry(SodasSection, "Sugar Mend refill %", 15f, R("Peach Soda: stamina refills this much faster.", 0f, 200f));

        BrawnTime = cfg.BindSyncedEntry(SodasSection, "Brawn time", 75f, R("Sparkle Soda: seconds of Brawn.", 1f, 600f));
        BrawnCarry = cfg.BindSyncedEntry(SodasSection, "Brawn carry weight %", 50f, R("Sparkle Soda: carried weight slows you and drains stamina this much less.", 0f, 100f));
        BrawnMelee = cfg.BindSyncedEntry(SodasSection, "Brawn melee damage", 2f, R("Sparkle Soda: melee hits (shovel, knife, signs) deal this many times more damage.", 1f, 5f));

        // Mystery Soda: GenericTime is how long the random buff lasts, and the four values after
        // it size each possible buff.
        GenericTime = cfg.BindSyncedEntry(SodasSection, "Mystery Soda time", 180f, R("Mystery Soda: seconds of its random buff.", 1f, 600f));
        GenericSpeed = cfg.BindSyncedEntry(SodasSection, "Mystery Swift speed %", 20f, R("Mystery Soda buff Swift: faster walking and running.", 0f, 100f));
        GenericJump = cfg.BindSyncedEntry(SodasSection, "Mystery Spring jump %", 25f, R("Mystery Soda buff Spring: higher jumps.", 0f, 100f));
        GenericRefill = cfg.BindSyncedEntry(SodasSection, "Mystery Second Wind refill %", 40f, R("Mystery Soda buff Second Wind: stamina refills faster.", 0f, 300f));
        GenericEndurance = cfg.BindSyncedEntry(SodasSection, "Mystery Endurance drain %", 35f, R("Mystery Soda buff Endurance: sprinting drains this much less stamina.", 0f, 90f));
        GenericCureChance = cfg.BindSyncedEntry(SodasSection, "Mystery Cure All chance", 0.08f, R("Chance (0 to 1) the Mystery Soda removes all your debuffs instead. The other 4 buffs share the rest equally.", 0f, 1f));

        // HypoTime is limited to 1-600 like the buff times, so Hyponatremia always lasts at least
        // one second when triggered.
        HypoTime = cfg.BindSyncedEntry(SodasSection, "Hyponatremia time", 60f, R("Drinking a Mystery Soda while its buff is still on gives Hyponatremia for this many seconds.", 1f, 600f));
        HypoSlow = cfg.BindSyncedEntry(SodasSection, "Hyponatremia slow %", 15f, R("Slower running and lower jumps.", 0f, 90f));
        HypoDrain = cfg.BindSyncedEntry(SodasSection, "Hyponatremia drain %", 25f, R("Sprinting costs this much more stamina.", 0f, 200f));

        // All the buff-2 entries use SodasB2, not Harvest, although both give "Sodas Buff 2".
        SharpTime = cfg.BindSyncedEntry(SodasB2, "Sharp Sight time", 90f, R("ACE Soda: seconds of Sharp Sight.", 1f, 600f));
        SharpFov = cfg.BindSyncedEntry(SodasB2, "Sharp Sight FOV", 12f, R("ACE Soda: wider field of view (degrees).", 0f, 40f));
        SharpLight = cfg.BindSyncedEntry(SodasB2, "Sharp Sight light", 1f, R("ACE Soda: how bright your night vision is (0 = off).", 0f, 3f));

        ExqTime = cfg.BindSyncedEntry(SodasB2, "Exquisite time", 90f, R("Vanilla Soda: seconds of Exquisite.", 1f, 600f));
        ExqSpeed = cfg.BindSyncedEntry(SodasB2, "Exquisite speed %", 20f, R("Vanilla Soda: faster walking and running.", 0f, 100f));
        ExqJump = cfg.BindSyncedEntry(SodasB2, "Exquisite jump %", 20f, R("Vanilla Soda: higher jumps.", 0f, 100f));
        ExqClimb = cfg.BindSyncedEntry(SodasB2, "Exquisite climb %", 30f, R("Vanilla Soda: faster ladder climbing.", 0f, 200f));
        ExqRefill = cfg.BindSyncedEntry(SodasB2, "Exquisite refill %", 30f, R("Vanilla Soda: stamina refills faster.", 0f, 300f));

        CheeseTime = cfg.BindSyncedEntry(SodasB2, "Cheese Sense time", 150f, R("Cheesy Soda: seconds of Cheese Sense.", 1f, 600f));
        AdaptedTime = cfg.BindSyncedEntry(SodasB2, "Adapted time", 150f, R("Climate Soda: seconds of Adapted.", 1f, 600f));
        EquiTime = cfg.BindSyncedEntry(SodasB2, "Equilibrium time", 150f, R("Seconds of Equilibrium. While it lasts, getting hit gives Adrenaline, and getting an injury (FrailtyPlus) or the infection gives Equivalence.", 1f, 600f));
        // The range 0-1 matches the description's scale of one full bar per second at 1.
        DehydrationDrain = cfg.BindSyncedEntry(SodasB2, "Dehydration drain", 0.15f, R("Stamina lost per second while drinking Kosher Soda (1 = a full bar).", 0f, 1f));

        // Limited to 1-100, so a tier always takes at least 1 damage. Per its description, damage
        // adds up while Adrenaline lasts, and each hit restarts the timer at the new tier.
        AdrenalineStep = cfg.BindSyncedEntry(SodasB2, "Adrenaline damage per tier", 20f,
            R("Getting hit (not fall damage) during Equilibrium gives Adrenaline: faster, and sprinting costs no stamina. The damage adds up while it lasts; every this much damage is one tier higher (I to IV). Each hit starts it over at its tier.", 1f, 100f));
        AdrenalineSpeedLow = cfg.BindSyncedEntry(SodasB2, "Adrenaline speed % (tier I)", 15f, R("Faster walking and running at tier I (tiers II and III are in between I and IV).", 0f, 100f));
        AdrenalineSpeedHigh = cfg.BindSyncedEntry(SodasB2, "Adrenaline speed % (tier IV)", 45f, R("Faster walking and running at tier IV.", 0f, 150f));
        AdrenalineTimeLow = cfg.BindSyncedEntry(SodasB2, "Adrenaline seconds (tier I)", 1.5f, R("How long Adrenaline lasts at tier I.", 0.1f, 30f));
        AdrenalineTimeHigh = cfg.BindSyncedEntry(SodasB2, "Adrenaline seconds (tier IV)", 3f, R("How long Adrenaline lasts at tier IV.", 0.1f, 30f));
        // Equivalence scales down the time left on injuries, and on new ones while it lasts, to
        // this percentage. 0 would leave none and 100 changes nothing.
        EquivalenceDebuffTime = cfg.BindSyncedEntry(SodasB2, "Equivalence debuff time %", 50f,
            R("Getting an injury (FrailtyPlus) or the infection during Equilibrium gives Equivalence: your injuries' time left goes down to this much, and so does every new one's while it lasts; the infection grows at this speed. It lasts as long as your injuries (the infection: as long as Equilibrium).", 0f, 100f));
        EquivalenceReduction = cfg.BindSyncedEntry(SodasB2, "Equivalence damage reduction %", 10f, R("You take this much less damage during Equivalence.", 0f, 90f));
        EquivalenceHeal = cfg.BindSyncedEntry(SodasB2, "Equivalence heal HP", 2f, R("Equivalence heals this much health (even while you bleed)...", 0f, 50f));
        EquivalenceHealEvery = cfg.BindSyncedEntry(SodasB2, "Equivalence heal every (s)", 5f, R("...every this many seconds.", 0.5f, 60f));

        // From here on, the Display entries use cfg.Bind, not BindSyncedEntry, so CSync never
        // sends them to other players.
        ShowIconsWithoutEladsHud = cfg.Bind(Display, "Show buff icons without EladsHUD+", true,
            "Client side only. Without EladsHUD+ installed, your drink buffs and debuffs show as icons with the time left in the bottom-left corner, like TZPPlus and Frailty's injury icons (on the same line after theirs; more lines when there are many).");
        // Pixel-style offsets limited to ±400 horizontally and ±300 vertically; 0 keeps the
        // default spot.
        IconsOffsetX = cfg.Bind(Display, "Buff icons offset X", 0f, R("Client side only. Move the buff icons (without EladsHUD+) right (+) or left (-).", -400f, 400f));
        IconsOffsetY = cfg.Bind(Display, "Buff icons offset Y", 0f, R("Client side only. Move the buff icons (without EladsHUD+) up (+) or down (-).", -300f, 300f));
        IconsSize = cfg.Bind(Display, "Buff icon scale", 1f, R("Client side only. Size of the buff icons (without EladsHUD+). 1 = the same as FrailtyPlus' icons.", 0.5f, 2f));
        LogTypeSearches = null!;
        // Off by default, which gives the drinks their own DRINKS section in the store listing.
        SectionsInItemList = cfg.Bind(Display, "Drinks in the normal item list", false,
            "Client side only. Off: the drinks get their own DRINKS section in the store (vanilla page, TerminalFormatter and AdvancedCompany's mobile terminal; after FrailtyMedical's MEDICAL section). On: they stay in the normal item list.");
        TintStamina = cfg.Bind(Display, "Tint stamina bar", true, "Client side only. The stamina bar (EladsHUD+'s, or the game's own stamina meter) fades to the color of your stamina / run speed buff (EladsHUD+'s still turns red when low).");
        TintHealth = cfg.Bind(Display, "Tint EladsHUD+ health bar", true, "Client side only. With EladsHUD+: the health bar takes the healing buff's color (Sugar Mend pink, Equivalence cyan) while a drink is healing you.");
        // The compass moves to the top only while Cheese Sense or Crew Sense is on; its offsets
        // below also apply only then.
        CompassAtTop = cfg.Bind(Display, "Compass at the top", false, "Client side only. While Cheese Sense or Crew Sense is on, the game's compass (with its markers) moves to the top middle of your screen, and back when it ends.");
        CompassOffsetX = cfg.Bind(Display, "Compass offset X", 0f, R("Client side only. Move the game's compass right (+) or left (-) while Cheese Sense or Crew Sense is on.", -800f, 800f));
        CompassOffsetY = cfg.Bind(Display, "Compass offset Y", 0f, R("Client side only. Move the game's compass up (+) or down (-) while Cheese Sense or Crew Sense is on.", -500f, 500f));

        // SodasB3 marks "Sodas Buff 3"; the Hush, Rocket, Lucky and Belch entries all go there.
        SilentTime = cfg.BindSyncedEntry(SodasB3, "Silent time", 150f, R("Hush Soda: seconds of Silent.", 1f, 600f));
        // Two separate effects: SilentNoise scales how far monsters hear you, and SilentVolume
        // scales how loud you sound to players.
        SilentNoise = cfg.BindSyncedEntry(SodasB3, "Silent noise range %", 50f,
            R("Hush Soda: monsters hear your footsteps, landings and dropped items from only this much of the normal distance. (Opening and drinking it never alerts monsters.)", 0f, 100f));
        SilentVolume = cfg.BindSyncedEntry(SodasB3, "Silent volume %", 50f, R("Hush Soda: how loud your footsteps, landings and dropped items sound to players.", 0f, 100f));
        FizzJumpTime = cfg.BindSyncedEntry(SodasB3, "Fizz Jump time", 120f, R("Rocket Fizz: seconds of Fizz Jump (jump once more in mid-air).", 1f, 600f));

        LuckyTime = cfg.BindSyncedEntry(SodasB3, "Lucky time", 150f, R("Lucky Lemonade: seconds of Lucky.", 1f, 600f));
        LuckyMiss = cfg.BindSyncedEntry(SodasB3, "Lucky miss chance", 0.25f, R("Lucky Lemonade: chance (0 to 1) that a hit (not fall damage) misses you completely.", 0f, 1f));
        // Per its description, each kill, grab or lunge gets one roll against this percentage, and
        // a success ends Lucky.
        LuckySaveChance = cfg.BindSyncedEntry(SodasB3, "Lucky save chance %", 100f,
            R("Lucky Lemonade: chance that something that would kill you doesn't (then Lucky ends). Also gets you out of a Bracken's, Forest Giant's, Masked's or Old Bird's grab (and SnatchinBrackenFORK's drag) the moment it grabs you (a Forest Giant first holds you up for 1-3 s), and an Eyeless Dog's lunge goes right past you. One try per kill, grab or lunge. Not falling into a pit, drowning or being left behind. 0 = never.", 0f, 100f));
        LuckyGiantStun = cfg.BindSyncedEntry(SodasB3, "Lucky Forest Giant stun", 5f,
            R("Lucky Lemonade: when Lucky gets you out of a Forest Giant's grab (after it held you up for 1-3 s), the giant is stunned for this many seconds (it stops eating and stands still), so you can run. 0 = not stunned.", 0f, 30f));

        // BurpTime is the window for using the Burps count; BurpCooldown can be 0, which allows
        // burps back to back.
        BurpTime = cfg.BindSyncedEntry(SodasB3, "Big Burp time", 150f, R("Belch Cola: seconds you have to use your burps.", 1f, 600f));
        Burps = cfg.BindSyncedEntry(SodasB3, "Burps", 3, RI("Belch Cola: how many burps you get.", 1, 20));
        BurpCooldown = cfg.BindSyncedEntry(SodasB3, "Burp cooldown", 4f, R("Belch Cola: seconds between burps.", 0f, 60f));
        BurpRange = cfg.BindSyncedEntry(SodasB3, "Burp range", 10f, R("Belch Cola: Hoarding Bugs and Spore Lizards within this many meters react to a burp.", 1f, 40f));
        BurpScare = cfg.BindSyncedEntry(SodasB3, "Burp scare time", 10f, R("Belch Cola: seconds Hoarding Bugs leave you alone and Spore Lizards keep away after a burp.", 1f, 60f));
        // Bound in Display, not SodasB3, because it is a per-player key. The default path is
        // "<Keyboard>/r".
        BurpKey = cfg.Bind(Display, "Burp key", "<Keyboard>/r",
            "Client side only. The key for Belch Cola's burps (Unity input path, e.g. <Keyboard>/r, <Mouse>/middleButton, <Mouse>/backButton = mouse button 4, <Mouse>/forwardButton = mouse button 5). Takes effect after a restart.");

        // Per its description, a second beer while Tipsy lasts makes the player Drunk, and any
        // beer restarts the timer.
        BeerTime = cfg.BindSyncedEntry(BeerSection, "Craft Beer time", 120f, R("Seconds of Tipsy / Drunk (and Wobbly / Staggering). Another beer starts it over; a second one while it lasts makes you Drunk.", 1f, 600f));
        ColdOneRefill = cfg.BindSyncedEntry(BeerSection, "Cold One refill", 5f, R("While you drink a Craft Beer, stamina refills this many times faster, and it's full when you finish.", 1f, 20f));
        BeerReduction = cfg.BindSyncedEntry(BeerSection, "Tipsy damage reduction %", 10f, R("Tipsy and Drunk: you take this much less damage.", 0f, 90f));
        TipsyParanoia = cfg.BindSyncedEntry(BeerSection, "Tipsy paranoia speed %", 50f, R("Tipsy: paranoia (the game's insanity) builds up at this speed. Drunk: it doesn't build up at all.", 0f, 100f));
        DrunkMelee = cfg.BindSyncedEntry(BeerSection, "Drunk melee damage", 1.5f, R("Drunk: melee hits deal this many times more damage (with Brawn, the bigger one counts).", 1f, 5f));
        DrunkSpeed = cfg.BindSyncedEntry(BeerSection, "Drunk speed %", 15f, R("Drunk: faster walking and running (Tipsy: half of it). Stamina refill isn't changed.", 0f, 100f));
        DrunkJump = cfg.BindSyncedEntry(BeerSection, "Drunk jump %", 15f, R("Drunk: higher jumps (Tipsy: half of it).", 0f, 100f));
        DrunkCarry = cfg.BindSyncedEntry(BeerSection, "Drunk carry weight %", 30f, R("Drunk: carried weight slows you and drains stamina this much less (Tipsy: half of it; with Brawn, the bigger one counts).", 0f, 100f));
        DrunkVoice = cfg.BindSyncedEntry(BeerSection, "Drunk voice range %", 50f, R("Drunk: the others hear your voice from this much further away (Tipsy: half of it).", 0f, 200f));
        WobblyStrength = cfg.BindSyncedEntry(BeerSection, "Wobbly slip", 0.5f, R("How slippery Wobbly is (0 = not at all, 1 = very).", 0f, 1f));
        StaggerStrength = cfg.BindSyncedEntry(BeerSection, "Staggering slip", 0.8f, R("How slippery Staggering is (0 = not at all, 1 = very).", 0f, 1f));

        // Finding resolves to "General"; these two scrap entries share that section with
        // StoreEnabled and the other general settings.
        ScrapSpawn = cfg.BindSyncedEntry(Finding, "Find drinks as scrap", true,
            "Bolt Cola, Peach Soda and the other sodas can be found as scrap inside the facility on every moon.");
        // 0-100; the vanilla range quoted in the description (about 5-60) is for comparison only.
        ScrapRarity = cfg.BindSyncedEntry(Finding, "Scrap rarity", 8, RI("How often they're found (vanilla scrap is around 5 to 60). Pricier drinks are a bit rarer than this.", 0, 100));

        // Both machine switches say they need LethalLib. Off hides a machine from the store but
        // leaves one already bought.
        MachineSold = cfg.BindSyncedEntry(Machine, "Sell the Soda Machine", true, "The Soda Machine can be bought in the store (ship upgrades). Needs LethalLib. Off: it's hidden from the store (one you already have stays).");
        MachinePrice = cfg.BindSyncedEntry(Machine, "Soda Machine price", 500, RI("Store price of the Soda Machine.", 1, 9999));
        DrinkMachineSold = cfg.BindSyncedEntry(Machine, "Sell the Drink Machine", true, "The Drink Machine (Company After Hours) can be bought in the store (ship upgrades). Needs LethalLib. It has the drinks the Soda Machine doesn't (update 2's ten). Off: it's hidden from the store (one you already have stays).");
        // The machine settings after this one apply to both machines, as its description says.
        DrinkMachinePrice = cfg.BindSyncedEntry(Machine, "Drink Machine price", 500, RI("Store price of the Drink Machine. The other settings here (free drinks per day, drink price %, stock...) count for both machines; the free drink is one per player per day from each machine.", 1, 9999));
        // 0-10 per player, per machine, per day; 0 means no free drinks.
        MachinePerDay = cfg.BindSyncedEntry(Machine, "Free drinks per player per day", 1, RI("How many free drinks each player can get from each machine (Soda Machine, Drink Machine) each day. A free drink is random (press any button twice).", 0, 10));
        // 0 makes every free drink equally likely, 1 matches facility scrap odds, and values up to
        // 3 make pricier drinks rarer still.
        MachineRarity = cfg.BindSyncedEntry(Machine, "Rarity", 1f, R("Free random drink: how much rarer the pricier drinks are. 1 = the same odds as finding them in the facility (a $120 drink is half as likely as a $30 one). 0 = every drink is equally likely. 2 = pricier ones even rarer.", 0f, 3f));
        MachineSells = cfg.BindSyncedEntry(Machine, "Sell drinks", true, "After your free drink you can buy the drink you pick with the crew's credits. Off: free drinks only.");
        // High-value drinks ignore this and use their MachineBase price instead.
        MachineDrinkPercent = cfg.BindSyncedEntry(Machine, "Drink price %", 50, RI("Drinks from the machines cost this much of their store price (high value drinks have their own set price, below).", 1, 100));
        // Free drinks never use up stock.
        MachineStock = cfg.BindSyncedEntry(Machine, "Limited stock", true, "Each drink can only be bought a few times a day from the machine (a random number between the two below, new every day). Then it's sold out until tomorrow. Off: never sold out. (Free drinks don't count.)");
        // Each day's stock per drink is a random number between these two, as the Limited stock
        // description says.
        MachineStockMin = cfg.BindSyncedEntry(Machine, "Stock min", 2, RI("Fewest of each drink the machine has per day.", 0, 50));
        MachineStockMax = cfg.BindSyncedEntry(Machine, "Stock max", 5, RI("Most of each drink the machine has per day.", 0, 50));
        // Special drinks use this cap together with MachineRareChance instead of Stock min and
        // Stock max.
        MachineRareStock = cfg.BindSyncedEntry(Machine, "Special drinks stock max", 3, RI("Climate Soda, Cheesy Soda, Kosher Soda, Lucky Lemonade, Hunch Soda and Ghost Pepper Pop are special (high value): each day the machine has 0 up to this many of each...", 0, 20));
        MachineRareChance = cfg.BindSyncedEntry(Machine, "Special drinks more stock odds", 0.6f, R("...and each higher amount is this many times as likely as the one below it. 0.6 with max 3: none 46%, 1 = 28%, 2 = 17%, 3 = 10%. 1 = every amount equally likely.", 0.05f, 1f));
        MachineShowStock = cfg.BindSyncedEntry(Machine, "Show stock left", false, "The hover text shows how many of a drink are left. Off: you only find out when it's sold out.");
        // Exact machine prices in credits, 1-9999. The first three are Soda Machine drinks, the
        // last three Drink Machine drinks.
        MachineBaseMorv = cfg.BindSyncedEntry(Machine, "Climate Soda machine price", 80, RI("High value drink: the Soda Machine sells Climate Soda for exactly this (not \"Drink price %\").", 1, 9999));
        MachineBaseCheese = cfg.BindSyncedEntry(Machine, "Cheesy Soda machine price", 90, RI("High value drink: the Soda Machine sells Cheesy Soda for exactly this (not \"Drink price %\").", 1, 9999));
        MachineBaseHarvest = cfg.BindSyncedEntry(Machine, "Kosher Soda machine price", 100, RI("High value drink: the Soda Machine sells Kosher Soda for exactly this (not \"Drink price %\").", 1, 9999));
        MachineBaseLucky = cfg.BindSyncedEntry(Machine, "Lucky Lemonade machine price", 100, RI("High value drink: the Drink Machine sells Lucky Lemonade for exactly this (not \"Drink price %\").", 1, 9999));
        MachineBaseHunch = cfg.BindSyncedEntry(Machine, "Hunch Soda machine price", 70, RI("High value drink: the Drink Machine sells Hunch Soda for exactly this (not \"Drink price %\").", 1, 9999));
        MachineBasePepper = cfg.BindSyncedEntry(Machine, "Ghost Pepper Pop machine price", 90, RI("High value drink: the Drink Machine sells Ghost Pepper Pop for exactly this (not \"Drink price %\").", 1, 9999));

        // Senses holds "Sodas Buff 4", the last buff section.
        HunchTime = cfg.BindSyncedEntry(Senses, "Danger Sense time", 150f, R("Hunch Soda: seconds of Danger Sense.", 1f, 600f));
        DangerRange = cfg.BindSyncedEntry(Senses, "Danger Sense range", 50f, R("Hunch Soda: monsters, turrets, landmines, spike traps and steam leaks within this many meters are marked, through walls.", 5f, 100f));
        DangerEvery = cfg.BindSyncedEntry(Senses, "Danger Sense every", 5f, R("Hunch Soda: seconds between pings.", 1f, 30f));
        DangerShow = cfg.BindSyncedEntry(Senses, "Danger Sense marks stay", 2.5f, R("Hunch Soda: seconds the marks stay on screen after a ping.", 0.5f, 10f));

        // Crew Sense puts teammates and dead bodies on the compass; CrewRange also decides when
        // Chill and We'll Make It apply.
        CrewTime = cfg.BindSyncedEntry(Senses, "Crew Sense time", 150f, R("Buddy Spritz: seconds of Crew Sense (teammates and dead bodies on your compass).", 1f, 600f));
        CrewRange = cfg.BindSyncedEntry(Senses, "Crew Sense nearby range", 20f, R("Buddy Spritz: a teammate within this many meters gives you Chill; a dead teammate's body this close gives you We'll Make It.", 2f, 100f));
        ChillCalm = cfg.BindSyncedEntry(Senses, "Chill calm", 0.5f, R("Buddy Spritz, Chill: your paranoia (the game's insanity) drops this much every second.", 0f, 10f));
        ChillRefill = cfg.BindSyncedEntry(Senses, "Chill stamina refill %", 5f, R("Buddy Spritz, Chill: stamina refills this much faster.", 0f, 100f));
        ChillHeal = cfg.BindSyncedEntry(Senses, "Chill heal HP", 2f, R("Buddy Spritz, Chill: HP healed each time...", 0f, 20f));
        ChillHealEvery = cfg.BindSyncedEntry(Senses, "Chill heal every", 2.5f, R("...every this many seconds...", 0.5f, 30f));
        ChillHealMax = cfg.BindSyncedEntry(Senses, "Chill heal up to HP", 50f, R("...until you have this much health.", 1f, 100f));
        BodyReduction = cfg.BindSyncedEntry(Senses, "We Will Make It damage reduction %", 15f, R("Buddy Spritz: near a dead teammate's body you take this much less damage.", 0f, 90f));
        CarryBodyReduction = cfg.BindSyncedEntry(Senses, "We Will Make It carrying %", 30f, R("Buddy Spritz: carrying a dead teammate's body you take this much less damage.", 0f, 90f));

        // Locked In: scan range, scan wave, hands and climb are all percentages faster or farther.
        // The wave may go up to 500%.
        LockedTime = cfg.BindSyncedEntry(Senses, "Locked In time", 120f, R("Focus Fizz: seconds of Locked In.", 1f, 600f));
        LockedScanRange = cfg.BindSyncedEntry(Senses, "Locked In scan range %", 50f, R("Focus Fizz: your scanner reaches this much farther. Turrets, landmines and spike traps don't notice you.", 0f, 200f));
        LockedScanWave = cfg.BindSyncedEntry(Senses, "Locked In bright wave %", 150f, R("Focus Fizz: the scan's bright wave (the glow that lights up the walls) reaches this much farther. It travels at the normal speed, so it also lasts this much longer.", 0f, 500f));
        LockedHands = cfg.BindSyncedEntry(Senses, "Locked In hands %", 50f, R("Focus Fizz: picking things up and hold-to-use actions (doors, levers...) are this much faster.", 0f, 200f));
        LockedClimb = cfg.BindSyncedEntry(Senses, "Locked In climb %", 30f, R("Focus Fizz: you climb ladders this much faster.", 0f, 200f));

        // Party goes to everyone within PartyRange at the moment of drinking; the speed and refill
        // tiers depend on how many teammates are near.
        PartyTime = cfg.BindSyncedEntry(Senses, "Party time", 90f, R("Party Pop: seconds of Party (for everyone near you when you drink it).", 1f, 600f));
        PartySpeed = cfg.BindSyncedEntry(Senses, "Party speed %", 7f, R("Party Pop: with Party you walk and run this much faster (alone, or 1 teammate within the Party range)...", 0f, 100f));
        PartySpeed2 = cfg.BindSyncedEntry(Senses, "Party speed % with 2 near", 12f, R("...with 2 teammates near you...", 0f, 100f));
        PartySpeed3 = cfg.BindSyncedEntry(Senses, "Party speed % with 3 near", 20f, R("...with 3 or more.", 0f, 100f));
        PartyRefill = cfg.BindSyncedEntry(Senses, "Party stamina refill %", 15f, R("Party Pop: with Party your stamina comes back this much faster (alone, or 1 teammate within the Party range)...", 0f, 300f));
        PartyRefill2 = cfg.BindSyncedEntry(Senses, "Party stamina refill % with 2 near", 35f, R("...with 2 teammates near you...", 0f, 300f));
        PartyRefill3 = cfg.BindSyncedEntry(Senses, "Party stamina refill % with 3 near", 50f, R("...with 3 or more.", 0f, 300f));
        PartyRange = cfg.BindSyncedEntry(Senses, "Party range", 15f, R("Party Pop: teammates within this many meters when you drink it get Party too.", 1f, 60f));

        // Hot Stuff: stun and cooldown are in seconds, HotSkin is a percentage, and the burn-back
        // chance is a 0-1 fraction.
        HotTime = cfg.BindSyncedEntry(Senses, "Hot Stuff time", 120f, R("Ghost Pepper Pop: seconds of Hot Stuff.", 1f, 600f));
        HotStun = cfg.BindSyncedEntry(Senses, "Hot Stuff stun", 2f, R("Ghost Pepper Pop: seconds a monster that hits you is stunned (monsters the game can't stun aren't).", 0f, 10f));
        HotStunCooldown = cfg.BindSyncedEntry(Senses, "Hot Stuff stun cooldown", 5f, R("Ghost Pepper Pop: the same monster can't be stunned again for this many seconds.", 0f, 60f));
        HotSkin = cfg.BindSyncedEntry(Senses, "Hot Skin damage reduction %", 10f, R("Ghost Pepper Pop: a monster's hit does this much less damage.", 0f, 90f));
        HotBurnBack = cfg.BindSyncedEntry(Senses, "Hot Skin burn back chance", 0.5f, R("Ghost Pepper Pop: chance (0 to 1) that a monster that hits you takes 1 damage back (one shovel hit).", 0f, 1f));
        HotWebs = cfg.BindSyncedEntry(Senses, "Burn Through", true, "Ghost Pepper Pop: Bunker Spider webs don't slow you, you burn through them and they break.");

        // Comes last, after every synced field holds its bound entry, so CSync is handed the
        // complete set of entries.
        ConfigManager.Register(this);
    }

    /// <summary>
    /// One shared description for all 20 drinkable switches. Editing it changes the text shown for
    /// every drink at once.
    /// </summary>
    private const string SwitchInfo = "Can it be drunk? Off = it's plain scrap again (and not sold in the store).";
}
