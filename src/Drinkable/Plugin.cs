/*
 * Loads the mod through BepInEx. Awake sets the static instance and logger, builds the config,
 * applies the migrations, and then installs the Harmony patches and the optional integrations in a
 * fixed order. Runner gives static code a hidden object that survives scene loads, to run
 * coroutines on.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Drinkable
{
    /// <summary>
    /// Soft dependencies only affect load order; the hard one must be present at the required
    /// version or BepInEx won't load the plugin.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("Chaos.Frailty", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.sigurd.csync", "5.0.0")]   // only read by the migration
    [BepInDependency("me.eladnlg.customhud", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TerminalFormatter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.potatoepet.AdvancedCompany", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MrovLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "Fizzwright.Drinkable";
        public const string NAME = "Drinkable";
        public const string VERSION = "1.3.2";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            try
            {
                ConfigOrder.Ours = Config;
                Migration.ReadOldConfig(Config);        // before OUR file exists
                new SodaConfig(Config);
                Migration.ApplyOldConfig(Config);       // settings changed in the old menu
                Migration.RenameKeys(Config);           // ...from the old key names
                Migration.ApplyNewDefaults(Config);     // ...and the new defaults
                DrinkDefs.Init();
                if (FrailtyBridge.Installed) FrailtyBridge.Hook();
                else Log.LogInfo("FrailtyPlus 1.2.0+ isn't installed: drinks work without its injuries (Equivalence then only comes from the infection).");
                var harmony = new Harmony(GUID);
                // PatchAll applies every HarmonyPatch class in this assembly, ItemPatches and
                // LobbyPatches among them; the later patches are applied by hand.
                harmony.PatchAll(typeof(Plugin).Assembly);
                // Writes the config file with every entry bound so far; a failure here doesn't
                // stop loading.
                try { Config.Save(); } catch { }
                Kosher.TryPatch(harmony);
                NewDrinks.Patch(harmony);
                Burp.Init();                            // the burp key
                EladsTint.TryPatch(harmony);            // Custom HUD's heart tint
                StoreSections.TryPatchTerminalFormatter(harmony);   // Terminal Formatter's buy page
                Diagnostics.TryPatch(harmony);
                ToolPatches.PatchAdvancedCompany(harmony);
                StoreSections.TryHookAdvancedCompany();
                MachineSetup.Init();
                Log.LogInfo(NAME + " " + VERSION + " loaded.");
            }
            catch (Exception e) { Log.LogError("Drinkable failed to load: " + e); }
        }
    }

    // Just to run coroutines from static code.
    internal sealed class Runner : MonoBehaviour
    {
        private static Runner instance;
        internal static Coroutine Run(System.Collections.IEnumerator routine)
        {
            // Created on first use, hidden and kept across scene loads so its coroutines keep
            // running.
            if (instance == null)
            {
                var go = new GameObject("Drinkable.Runner");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Runner>();
            }
            return instance.StartCoroutine(routine);
        }
    }
}
