/*
 * BepInEx entry point that sets up config, drink definitions, optional integrations and every
 * Harmony patch when the plugin loads.
 */
using BepInEx;
using HarmonyLib;

namespace DrinkableSoda
{
    // Optional: the drinks still work without Frailty, just without its injuries.
    [BepInDependency("Chaos.Frailty", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.sigurd.csync", "5.0.0")]
    [BepInDependency("me.eladnlg.customhud", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TerminalFormatter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.potatoepet.AdvancedCompany", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MrovLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "Verrow.DrinkableSoda";
        public const string NAME = "Drinkable";
        public const string VERSION = "1.1.0";

        /// <summary>
        /// Set in Awake; other classes log through Log.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Config and drink definitions are set up before any patching, and the Frailty hook runs
        /// only when that mod is installed. PatchAll applies every attribute patch in the assembly,
        /// and the calls after it handle the optional integrations. An exception at any step skips
        /// the remaining steps and is logged.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            try
            {
                // The new object isn't stored; only the constructor call matters here.
                new SodaConfig(Config);
                DrinkDefs.Init();
                if (FrailtyBridge.Installed)
                    FrailtyBridge.Hook();
                else
                    Log.LogInfo("FrailtyPlus isn't installed: drinks work without its injuries (Equivalence and shorter injuries need it).");
                var harmony = new Harmony(GUID);
                harmony.PatchAll(typeof(Plugin).Assembly);
                EladsTint.TryPatch(harmony);
                StoreSections.TryPatchTerminalFormatter(harmony);
                Diagnostics.TryPatch(harmony);
                ToolPatches.PatchAdvancedCompany(harmony);
                StoreSections.TryHookAdvancedCompany();
                MachineSetup.Init();
                Log.LogInfo(NAME + " " + VERSION + " loaded.");
            }
            catch (System.Exception e) { Log.LogError("DrinkableSoda failed to load: " + e); }
        }
    }
}
