// Stand-in for LethalLib (content library): its plugin, which applies its game patches and
// registers its network prefabs with each new network manager.
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;

namespace LethalLib {
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.1")]
    public class Plugin : BaseUnityPlugin {
        private void Awake() {
            new Harmony("evaisa.lethallib").PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("LethalLib loaded.");
        }

        private void Update() {
            NetworkPrefabs.RegisterPending();
        }
    }
}
