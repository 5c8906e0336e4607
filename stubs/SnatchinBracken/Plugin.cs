// Stand-in for Snatchin Bracken: its plugin. The Bracken drags a grabbed player off instead of
// killing them at once, and kills at the end of the drag unless stunned first.
using BepInEx;
using HarmonyLib;
using SnatchinBracken.Patches;

namespace SnatchinBracken {
    [BepInPlugin("Otherdev.SnatchinBracken.Main", "Snatchin Bracken", "1.3.3")]
    public class Plugin : BaseUnityPlugin {
        private void Awake() {
            new Harmony("Otherdev.SnatchinBracken.Main").PatchAll(typeof(Plugin).Assembly);
        }

        private void Update() {
            BrackenAIPatch.TickDrags();
        }
    }
}
