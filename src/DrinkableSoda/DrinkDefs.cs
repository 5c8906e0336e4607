using System;
using System.Collections.Generic;

namespace DrinkableSoda
{
    // What each drink is. The first two are the game's own Red soda and Pill bottle, which
    // stay the game's items; the rest are bottles this mod adds, each with its own key.

    public enum DrinkId
    {
        RedSoda,   // the game's red soda
        Pills,     // the game's pill bottle
        Alt,
        Generic,
        Web,
        Jim,
        Sakura,
        Morv,
        Cheese,
        Harvest,
        Vanilla,
    }

    /// <summary>
    /// One drink: what it is called, which part of the config controls it, and its price.
    /// </summary>
    public class DrinkDef
    {
        public DrinkId id;

        /// <summary>What it is called, in the store and on the ship's screen.</summary>
        public string itemName;

        /// <summary>The game's pill bottle: taken as pills, with several uses.</summary>
        public bool pill;

        /// <summary>The name of a bottle this mod adds: Assets.CanIcon, Assets.CanTexture and the
        /// prefab's name use it. Null for the game's own bottles.</summary>
        public string key;

        /// <summary>Whether the config has it switched on.</summary>
        public Func<bool> enabled;
        public Func<int> price;
        public bool Custom => key != null;

        /// <summary>Set for the drinks that have a machine base in the config.</summary>
        public bool special;
        public Func<int> machineBase;

        /// <summary>The words on the screen, as it is picked up and used.</summary>
        public string Tip(int usesLeft)
        {
            return pill ? $"Take a pill ({usesLeft} left) : [LMB]" : "Drink : [LMB]";
        }

        /// <summary>How many uses it has in all: the pills' from the config, one for every other drink.</summary>
        public int MaxUses
        {
            get { return pill ? Math.Max(1, SodaConfig.Instance.PillUses.Value) : 1; }
        }
    }

    internal static class DrinkDefs
    {
        private static SodaConfig C => SodaConfig.Instance;

        internal static readonly List<DrinkDef> All = new List<DrinkDef>();

        internal static void Init()
        {
            All.Clear();
            Add(DrinkId.RedSoda, "Red soda", false, null, () => C.OnRedSoda.Value, () => C.PriceRedSoda.Value);
            Add(DrinkId.Pills, "Pill bottle", true, null, () => C.OnPills.Value && !FrailtyBridge.MedicalInstalled, () => C.PricePills.Value);
            Add(DrinkId.Alt, "Peach Soda", false, "PeachSoda", () => C.OnAlt.Value, () => C.PriceAlt.Value);
            Add(DrinkId.Generic, "Mystery Soda", false, "MysterySoda", () => C.OnGeneric.Value, () => C.PriceGeneric.Value);
            Add(DrinkId.Web, "Bolt Cola", false, "BoltCola", () => C.OnWeb.Value, () => C.PriceWeb.Value);
            Add(DrinkId.Jim, "Sparkle Soda", false, "SparkleSoda", () => C.OnJim.Value, () => C.PriceJim.Value);
            Add(DrinkId.Sakura, "ACE Soda", false, "AceSoda", () => C.OnSakura.Value, () => C.PriceSakura.Value);
            Add(DrinkId.Morv, "Climate Soda", false, "ClimateSoda", () => C.OnMorv.Value, () => C.PriceMorv.Value);
            Add(DrinkId.Cheese, "Cheesy Soda", false, "CheesySoda", () => C.OnCheese.Value, () => C.PriceCheese.Value);
            Add(DrinkId.Harvest, "Kosher Soda", false, "KosherSoda", () => C.OnHarvest.Value, () => C.PriceHarvest.Value);
            Add(DrinkId.Vanilla, "Vanilla Soda", false, "VanillaSoda", () => C.OnVanilla.Value, () => C.PriceVanilla.Value);
            Special(DrinkId.Morv, () => C.MachineBaseMorv.Value);
            Special(DrinkId.Cheese, () => C.MachineBaseCheese.Value);
            Special(DrinkId.Harvest, () => C.MachineBaseHarvest.Value);
        }

        private static void Add(DrinkId id, string name, bool pill, string key, Func<bool> on, Func<int> price)
        {
            All.Add(new DrinkDef { id = id, itemName = name, pill = pill, key = key, enabled = on, price = price });
        }

        private static void Special(DrinkId id, Func<int> machineBase)
        {
            var def = Get(id);
            def.special = true;
            def.machineBase = machineBase;
        }

        internal static DrinkDef Get(DrinkId id)
        {
            return All.Find(d => d.id == id);
        }

        /// <summary>
        /// The drink an item is, by its name. Null for every item that is not one of ours.
        /// </summary>
        internal static DrinkDef Find(Item item)
        {
            if (item == null || string.IsNullOrEmpty(item.itemName))
            {
                return null;
            }
            var name = item.itemName.Trim();
            foreach (var def in All)
            {
                if (string.Equals(def.itemName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return def;
                }
            }
            return null;
        }
    }
}
