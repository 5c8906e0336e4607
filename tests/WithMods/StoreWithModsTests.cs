// Drinks in the store with the optional mods: TerminalFormatter's store table gets a [DRINKS]
// section, and AdvancedCompany's loot keeping still keeps store-bought drinks.
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace Drinkable.Tests
{
    public class StoreWithModsTests
    {
        [Fact]
        public void TerminalFormatterTableHasADrinksSection()
        {
            Game.NewLobby();
            Engine.Run(2f); // the store reads what is sold at most every two seconds
            string page = Object.FindObjectOfType<Terminal>().Type("store");
            int items = page.IndexOf("[ITEMS]");
            int flashlight = page.IndexOf("* Flashlight ");
            int drinks = page.IndexOf("[DRINKS]");
            int peach = page.IndexOf("* Peach Soda ");
            Assert.True(items >= 0 && items < flashlight && flashlight < drinks && drinks < peach, page);
            Assert.Contains("* Peach Soda", page.Substring(drinks));
            Assert.DoesNotContain("* Peach Soda", page.Substring(0, drinks));
            Assert.DoesNotContain("DRINKS:", page); // not the vanilla block as well
        }

        [Fact]
        public void AdvancedCompanyLootCheckKeepsStoreDrinks()
        {
            Game.NewLobby(players: 1);
            float saveLoot = AdvancedCompany.Plugin.SaveLoot.Value;
            AdvancedCompany.Plugin.SaveLoot.Value = 0f; // no scrap is saved
            try
            {
                Lobby.Land();
                PlayerControllerB me = Lobby.Local;
                GrabbableObject bought = Lobby.Give(me, "Peach Soda", 0);
                GrabbableObject found = Lobby.Give(me, "Sparkle Soda", 50);
                me.KillPlayer(Vector3.zero);
                Lobby.EndDay();
                Engine.Frame();
                Assert.True(found == null);
                Assert.True(bought != null);
            }
            finally { AdvancedCompany.Plugin.SaveLoot.Value = saveLoot; }
        }
    }
}
