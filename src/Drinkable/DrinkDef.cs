/*
 * Holds the fixed catalogue of drinks. Each DrinkDef pairs a bottle name and asset key with
 * config-backed delegates for whether it is on, its price and, for some drinks, a machine base
 * value. Init rebuilds the shared list by adding every drink first and then marking six of them as
 * special. Find maps an item to its entry by name. The delegates read the config each time they
 * are called, so config changes take effect without rebuilding the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drinkable;

/// <summary>
/// Which drink a bottle is.
/// </summary>
public enum DrinkId
{
    RedSoda,   // the game's red soda
    Alt,
    Generic,
    Web,
    Jim,
    Sakura,
    Morv,
    Cheese,
    Harvest,
    Vanilla,
    Hush,
    Beer,
    Belch,
    Rocket,
    Lucky,
    Hunch,
    Buddy,
    Focus,
    Party,
    Pepper,
}

/// <summary>
/// Where each drink comes from.
/// </summary>
public class DrinkDef
{
    public DrinkId id;
    // The name the bottle goes by, and the asset key; the red soda has no key.
    public string itemName;
    public string key;
    /// <summary>
    /// These delegates go through SodaConfig.Instance on every call, so the config must exist when
    /// they run, though not when Init builds them.
    /// </summary>
    public Func<bool> enabled;
    public Func<int> price;
    public bool special;
    public Func<int> machineBase;
    /// <summary>
    /// Defaults to 1; Init raises it to 2 for the later drinks in the list.
    /// </summary>
    public int machine = 1;

    public const string Tip = "Drink : [LMB]";

    /// <summary>
    /// True for every drink except the red soda, which is added with a null key.
    /// </summary>
    public bool Custom => key != null;
}

internal static class DrinkDefs
{
    internal static readonly List<DrinkDef> All = new List<DrinkDef>();

    private static SodaConfig C => SodaConfig.Instance;

    internal static void Init()
    {
        // Clearing first stops a repeated Init from adding each drink twice.
        All.Clear();
        Add(DrinkId.RedSoda, "Red soda", null, () => C.OnRedSoda.Value, () => C.PriceRedSoda.Value);
        Add(DrinkId.Alt, "Peach Soda", "PeachSoda", () => C.OnAlt.Value, () => C.PriceAlt.Value);
        Add(DrinkId.Generic, "Mystery Soda", "MysterySoda", () => C.OnGeneric.Value, () => C.PriceGeneric.Value);
        Add(DrinkId.Web, "Bolt Cola", "BoltCola", () => C.OnWeb.Value, () => C.PriceWeb.Value);
        Add(DrinkId.Jim, "Sparkle Soda", "SparkleSoda", () => C.OnJim.Value, () => C.PriceJim.Value);
        Add(DrinkId.Sakura, "ACE Soda", "AceSoda", () => C.OnSakura.Value, () => C.PriceSakura.Value);
        Add(DrinkId.Morv, "Climate Soda", "ClimateSoda", () => C.OnMorv.Value, () => C.PriceMorv.Value);
        Add(DrinkId.Cheese, "Cheesy Soda", "CheesySoda", () => C.OnCheese.Value, () => C.PriceCheese.Value);
        Add(DrinkId.Harvest, "Kosher Soda", "KosherSoda", () => C.OnHarvest.Value, () => C.PriceHarvest.Value);
        Add(DrinkId.Vanilla, "Vanilla Soda", "VanillaSoda", () => C.OnVanilla.Value, () => C.PriceVanilla.Value);
        Add(DrinkId.Hush, "Hush Soda", "HushSoda", () => C.OnHush.Value, () => C.PriceHush.Value).machine = 2;
        Add(DrinkId.Beer, "Craft Beer", "CraftBeer", () => C.OnBeer.Value, () => C.PriceBeer.Value).machine = 2;
        Add(DrinkId.Belch, "Belch Cola", "BelchCola", () => C.OnBelch.Value, () => C.PriceBelch.Value).machine = 2;
        Add(DrinkId.Rocket, "Rocket Fizz", "RocketFizz", () => C.OnRocket.Value, () => C.PriceRocket.Value).machine = 2;
        Add(DrinkId.Lucky, "Lucky Lemonade", "LuckyLemonade", () => C.OnLucky.Value, () => C.PriceLucky.Value).machine = 2;
        Add(DrinkId.Hunch, "Hunch Soda", "HunchSoda", () => C.OnHunch.Value, () => C.PriceHunch.Value).machine = 2;
        Add(DrinkId.Buddy, "Buddy Spritz", "BuddySpritz", () => C.OnBuddy.Value, () => C.PriceBuddy.Value).machine = 2;
        Add(DrinkId.Focus, "Focus Fizz", "FocusFizz", () => C.OnFocus.Value, () => C.PriceFocus.Value).machine = 2;
        Add(DrinkId.Party, "Party Pop", "PartyPop", () => C.OnParty.Value, () => C.PriceParty.Value).machine = 2;
        Add(DrinkId.Pepper, "Ghost Pepper Pop", "GhostPepperPop", () => C.OnPepper.Value, () => C.PricePepper.Value).machine = 2;

        // These calls must come after the Add calls, because Special finds the drink through Get,
        // which returns null for an id that has not been added yet.
        Special(DrinkId.Morv, () => C.MachineBaseMorv.Value);
        Special(DrinkId.Cheese, () => C.MachineBaseCheese.Value);
        Special(DrinkId.Harvest, () => C.MachineBaseHarvest.Value);
        Special(DrinkId.Lucky, () => C.MachineBaseLucky.Value);
        Special(DrinkId.Hunch, () => C.MachineBaseHunch.Value);
        Special(DrinkId.Pepper, () => C.MachineBasePepper.Value);
    }

    private static DrinkDef Add(DrinkId id, string name, string key, Func<bool> on, Func<int> price)
    {
        DrinkDef d = new DrinkDef { id = id, itemName = name, key = key, enabled = on, price = price };
        All.Add(d);
        return d;
    }

    private static void Special(DrinkId id, Func<int> machineBase)
    {
        DrinkDef d = Get(id);
        d.special = true;
        // A null delegate still marks the drink special but leaves any existing machine base in
        // place.
        if (machineBase != null)
        {
            d.machineBase = machineBase;
        }
    }

    /// <summary>
    /// A linear search; if an id were added twice, the first entry would win.
    /// </summary>
    internal static DrinkDef Get(DrinkId id) => All.Find(d => d.id == id);

    /// <summary>
    /// The drink an item is, or null.
    /// </summary>
    internal static DrinkDef Find(Item item)
    {
        if (item == null || string.IsNullOrEmpty(item.itemName))
        {
            return null;
        }

        // Matching trims the item's name and ignores case, so " peach soda" finds Peach Soda; the
        // first match in list order is returned.
        string name = item.itemName.Trim();
        foreach (DrinkDef d in All)
        {
            if (string.Equals(d.itemName, name, StringComparison.OrdinalIgnoreCase))
            {
                return d;
            }
        }

        return null;
    }
}
