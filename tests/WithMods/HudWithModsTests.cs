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
            Engine.Run(10.5f); // 64.3 s of Brawn left

            Status s = StatusApi.Shown["Drinkable.Brawn"];
            Assert.Equal("1:05", s.time);
            Assert.Equal("Brawn", s.title);
            Assert.Equal(BuffInfo.Description(BuffKind.Brawn), s.description);
            Assert.True(s.positive);
            Assert.Equal(new Color(BuffInfo.Gold.r, BuffInfo.Gold.g, BuffInfo.Gold.b, 0.5f), s.background);
            Assert.False(StatusApi.Shown.ContainsKey("Drinkable.Hydration")); // gone with the drink
            Transform row = HUDManager.Instance.HUDContainer.transform.Find("Drinkable_StatusRow");
            Assert.True(row == null || !row.gameObject.activeSelf);
        }

        [Fact]
        public void EladsHudBarsTakeTheirBuffsColours()
        {
            Game.NewLobby();
            Game.Drink("Peach Soda"); // Sugar Mend: a stamina buff that heals, pink
            Game.Drink("Vanilla Soda"); // Exquisite: the first stamina buff, purple
            Engine.Run(2f);

            var hud = Object.FindObjectOfType<CustomHUD_Mono>();
            Color stamina = hud.staminaBar.color, health = hud.healthBar.color;
            Assert.Equal(0.75f, stamina.r, 2);
            Assert.Equal(0.5f, stamina.g, 2);
            Assert.Equal(1f, stamina.b, 2);
            Assert.Equal(1f, health.r, 2);
            Assert.Equal(0.55f, health.g, 2);
            Assert.Equal(0.75f, health.b, 2);
            Assert.Equal(1f, hud.healthGroup.alpha); // shown while tinted, though health is full
        }
    }
}
