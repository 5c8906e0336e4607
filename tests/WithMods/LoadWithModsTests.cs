// The start with every optional mod: the plugin loads after them with no error.
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace Drinkable.Tests
{
    /// <summary>
    /// Opens a lobby with every optional mod and checks the plugin's loaded line, an empty error
    /// log and a live instance of each mod's plugin.
    /// </summary>
    public class LoadWithModsTests
    {
        [Fact]
        public void PluginLoadsAfterTheOptionalMods()
        {
            Game.NewLobby();
            Assert.Contains(BepInEx.Logging.Logger.Messages, l => l.Message == "Drinkable 1.3.2 loaded.");
            Assert.Empty(Game.Errors);
            // Indexing PluginInfos throws on an absent GUID, so a mod that never loaded fails here
            // too.
            foreach (string guid in new[] { "Chaos.Frailty", "me.eladnlg.customhud", "TerminalFormatter", "MrovLib", "com.potatoepet.AdvancedCompany", "Otherdev.SnatchinBracken.Main" })
                Assert.NotNull(Chainloader.PluginInfos[guid].Instance);
            Assert.True(FrailtyBridge.Installed);
        }
    }
}
