// The start: the plugin loads through the host's loader with its patches and settings file.
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Xunit;

namespace Drinkable.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsPatchesAndWritesItsSettings()
        {
            // Every check below reads what a fresh lobby leaves behind, so the lobby has to be
            // started first.
            Game.NewLobby();
            Assert.Contains(BepInEx.Logging.Logger.Messages, l => l.Message == "Drinkable 1.3.2 loaded.");
            Assert.Empty(Game.Errors);
            // Harmony.GetPatchInfo lists in Owners the Harmony ids that patched a method, so
            // finding the plugin's GUID there shows that its patches on item use and on the
            // player's Update are in place.
            Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(GrabbableObject), "UseItemOnClient")).Owners);
            Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "Update")).Owners);
            // Each section header is found by plain substring search, so neither their order nor
            // the keys under them are checked.
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "Fizzwright.Drinkable.cfg"));
            foreach (string section in new[] { "[General]", "[Drinkable]", "[Store price]", "[Machine]", "[Display]" })
                Assert.Contains(section, cfg);
        }
    }
}
