// Stand-in for FrailtyPlus (injury mod): its plugin, listed by the loader under "Chaos.Frailty".
using BepInEx;
using Frailty.Manager;
using HarmonyLib;

namespace Frailty {
    [BepInPlugin("Chaos.Frailty", "FrailtyPlus", "1.2.0")]
    public class FrailtyPlugin : BaseUnityPlugin {
        private void Awake() {
            new Harmony("Chaos.Frailty").PatchAll(typeof(FrailtyPlugin).Assembly);
            // Ticks the local player's conditions every frame.
            gameObject.AddComponent<ConditionManager>();
            Logger.LogInfo("FrailtyPlus loaded.");
        }
    }
}
