// With EladsHUD+ installed: the buffs go to its status row instead of the own row, and its bars take
// the buffs' colours.
using CustomHUD;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Drinkable.Tests
{
    public class HudWithModsTests
    {
        [Fact]
        public void EladsHudShowsTheBuffsInsteadOfTheOwnRow()
        {
            Game.NewLobby();
            Game.Drink("Sparkle Soda");

            Buff brawn = Buffs.Get(BuffKind.Brawn);
            Status s = StatusApi.Shown["Drinkable.Brawn"];
            Assert.Equal(Visuals.FormatTime(brawn.Left), s.time);
            Assert.Equal("Brawn", s.title);
            Assert.Equal(BuffInfo.Description(BuffKind.Brawn), s.description);
            Assert.True(s.positive);
            Assert.Equal(new Color(BuffInfo.Gold.r, BuffInfo.Gold.g, BuffInfo.Gold.b, 0.5f), s.background);
            Assert.False(StatusApi.Shown.ContainsKey("Drinkable.Hydration")); // gone with the drink
            Transform row = HUDManager.Instance.HUDContainer.transform.Find("Drinkable_StatusRow");
            Assert.True(row == null || !row.gameObject.activeSelf);
        }

        [Fact]
        public void EladsHudBarsTakeTheHealingBuffsColour()
        {
            Game.NewLobby();
            Game.Drink("Peach Soda"); // Sugar Mend: a stamina buff that heals
            Engine.Run(2f);

            var hud = Object.FindObjectOfType<CustomHUD_Mono>();
            Color pink = BuffInfo.Color(BuffKind.SugarMend);
            foreach (Color bar in new[] { hud.staminaBar.color, hud.healthBar.color })
            {
                Assert.Equal(pink.r, bar.r, 2);
                Assert.Equal(pink.g, bar.g, 2);
                Assert.Equal(pink.b, bar.b, 2);
            }
            Assert.Equal(1f, hud.healthGroup.alpha); // shown while tinted, though health is full
        }
    }
}
