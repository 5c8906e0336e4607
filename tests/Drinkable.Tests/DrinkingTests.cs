// Drinking a bottle: the local player holds a drink and clicks, as the game drives it.
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Drinkable.Tests
{
    /// <summary>
    /// Drives a whole drink the way the game does: Lobby.Give puts a soda in the local player's
    /// hand, and a left click pressed through the input system starts it. While drinking, the
    /// player gets Hydration (Dehydration for Kosher Soda), a body animation and a noise; the
    /// drink's own buff lands after about 3.4 s. A bottle given a scrap value stays in hand emptied
    /// and revalued, while one given 0 is despawned. Dropping it mid-drink or switching the drink
    /// off in config gives no buff and leaves the bottle as it was.
    /// </summary>
    public class DrinkingTests
    {
        private static void Click() => InputSystem.Press("<Mouse>/leftButton");

        [Fact]
        public void FoundDrinkGivesItsBuffAndIsLeftEmptyWithItsValue()
        {
            Game.NewLobby();
            Lobby.Land(); // the doors open: monsters near the ship can hear
            PlayerControllerB me = Lobby.Local;
            var bug = new GameObject("Bug").AddComponent<HoarderBugAI>();
            bug.transform.position = me.transform.position + Vector3.forward * 5f;
            GrabbableObject bottle = Lobby.Give(me, "Sparkle Soda", 80);
            // Holding a drinkable bottle shows DrinkDef.Tip on the second control tip line.
            Assert.Equal(DrinkDef.Tip, HUDManager.Instance.controlTipLines[1].text);

            // 25% of the value is kept once the bottle is empty.
            SodaConfig.Instance.EmptyValuePercent.Entry.Value = 25f;
            try
            {
                Click();
                // One frame after the click, the drink has already started: Hydration, the
                // animation flag and a noise the bug five units away hears.
                Engine.Frame();
                Assert.True(Buffs.Has(BuffKind.Hydration));
                Assert.True(me.playerBodyAnimator.GetBool("useTZPItem"));
                Assert.True(Vector3.Distance(bug.lastNoisePosition, me.transform.position) < 3f); // heard it
                // 3.4 s covers the whole drink; the assertions after the finally block check its
                // end state.
                Engine.Run(3.4f);
            }
            finally { SodaConfig.Instance.EmptyValuePercent.Entry.Value = 100f; }

            Assert.True(Buffs.Has(BuffKind.Brawn));
            Assert.False(Buffs.Has(BuffKind.Hydration));
            Assert.False(me.playerBodyAnimator.GetBool("useTZPItem"));
            Assert.Equal(bottle, me.currentlyHeldObjectServer);
            Assert.Equal("Empty Sparkle Soda", bottle.GetComponentInChildren<ScanNodeProperties>(true).headerText);
            Assert.Equal(20, bottle.scrapValue); // a quarter of 80
            // An empty bottle no longer offers the drink tip.
            Assert.DoesNotContain(DrinkDef.Tip, HUDManager.Instance.controlTipLines[1].text);

            // An empty bottle can't be drunk again.
            Buffs.Clear();
            Click();
            Engine.Run(3.4f);
            Assert.False(Buffs.Has(BuffKind.Brawn));
        }

        [Fact]
        public void StoreDrinkIsDespawnedAfterDrinking()
        {
            Game.NewLobby();
            GrabbableObject bottle = Lobby.Give(Lobby.Local, "Peach Soda", 0);
            Click();
            Engine.Run(3.4f);
            Assert.True(Buffs.Has(BuffKind.SugarMend));
            // The check uses Unity's == operator, which reports a destroyed object as null;
            // Assert.Null would see the C# reference as still set.
            Assert.True(bottle == null);
            Assert.Null(Lobby.Local.currentlyHeldObjectServer);
        }

        [Fact]
        public void DroppingTheBottleCancelsTheDrink()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            GrabbableObject bottle = Lobby.Give(me, "Sparkle Soda", 50);
            Click();
            Engine.Run(1f);
            // Dropped one second into the drink, before the buff would land.
            me.DiscardHeldObject();
            Engine.Run(3f);
            Assert.False(Buffs.Has(BuffKind.Brawn));
            Assert.False(Buffs.Has(BuffKind.Hydration));
            Assert.Equal("Sparkle Soda", bottle.GetComponentInChildren<ScanNodeProperties>(true).headerText);
            // Drinking.Busy is cleared, so the player can start another drink.
            Assert.False(Drinking.Busy);
        }

        [Fact]
        public void KosherSodaDehydratesWhileDrunk()
        {
            Game.NewLobby();
            Lobby.Give(Lobby.Local, "Kosher Soda", 0);
            Click();
            Engine.Frame();
            // Kosher Soda gives Dehydration in place of Hydration while it is being drunk, and
            // both are gone when it ends.
            Assert.True(Buffs.Has(BuffKind.Dehydration));
            Assert.False(Buffs.Has(BuffKind.Hydration));
            Engine.Run(3.4f);
            Assert.True(Buffs.Has(BuffKind.Equilibrium));
            Assert.False(Buffs.Has(BuffKind.Dehydration));
        }

        [Fact]
        public void SwitchedOffDrinkIsPlainScrapAgain()
        {
            Game.NewLobby();
            // With OnJim off, the Sparkle Soda gets no tip, no drink and no rename.
            SodaConfig.Instance.OnJim.Entry.Value = false;
            try
            {
                GrabbableObject bottle = Lobby.Give(Lobby.Local, "Sparkle Soda", 50);
                Assert.NotEqual(DrinkDef.Tip, HUDManager.Instance.controlTipLines[1].text);
                Click();
                Engine.Run(3.4f);
                Assert.False(Buffs.Has(BuffKind.Brawn));
                Assert.False(Buffs.Has(BuffKind.Hydration));
                Assert.Equal("Sparkle Soda", bottle.GetComponentInChildren<ScanNodeProperties>(true).headerText);
            }
            finally { SodaConfig.Instance.OnJim.Entry.Value = true; }
        }
    }
}
