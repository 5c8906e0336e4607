// Stand-in for AdvancedCompany: its plugin, with the Save Loot perk's share and its game patches.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace AdvancedCompany {
    [BepInPlugin("com.potatoepet.AdvancedCompany", "AdvancedCompany", "1.1.20")]
    public class Plugin : BaseUnityPlugin {
        /// <summary>Save Loot perk: share (0 to 1) of the ship's scrap kept when the whole crew dies.</summary>
        public static ConfigEntry<float> SaveLoot;

        private void Awake() {
            SaveLoot = Config.Bind("Perks", "Save loot", 0.5f,
                new ConfigDescription("Share of the ship's scrap kept when the whole crew dies.", new AcceptableValueRange<float>(0f, 1f)));
            new Harmony("com.potatoepet.AdvancedCompany").PatchAll(typeof(Plugin).Assembly);
        }
    }
}
