// Stand-in for TerminalFormatter: its plugin, which sends the store page through its own table layout.
using BepInEx;
using HarmonyLib;
using TerminalFormatter.Nodes;

namespace TerminalFormatter {
    [BepInPlugin("TerminalFormatter", "TerminalFormatter", "0.2.20")]
    [BepInDependency("MrovLib")]
    public class Plugin : BaseUnityPlugin {
        private void Awake() {
            new Harmony("TerminalFormatter").PatchAll(typeof(Plugin).Assembly);
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TextPostProcess))]
    internal static class TextPatch {
        // The store page (the node that lists the buyable items) is replaced by the table.
        private static void Postfix(Terminal __instance, TerminalNode node, ref string __result) {
            if (node == null || node.displayText == null || !node.displayText.Contains("[buyableItemsList]")) return;
            __result = Store.GetNodeText(node, __instance);
        }
    }
}
