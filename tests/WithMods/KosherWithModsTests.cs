// Kosher Soda with Frailty: an injury under Equilibrium starts Equivalence, which works on Frailty's injuries.
using System.Linq;
using Frailty;
using Frailty.Manager;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Drinkable.Tests
{
    public class KosherWithModsTests
    {
        private static Condition Injury(ConditionType type) =>
            FrailtyApi.Local.conditions.Single(c => c.type == type);

        [Fact]
        public void InjuryStartsEquivalenceShortensRunningOnesAndScalesNewOnes()
        {
            Game.NewLobby();
            Buffs.Clear();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            me.DamagePlayer(12); // a slipping wound, before the drink
            Lobby.Give(me, "Kosher Soda", 0);
            InputSystem.Press("<Mouse>/leftButton");
            Engine.Run(3.4f);
            Assert.True(Buffs.Has(BuffKind.Equilibrium));
            Assert.False(Buffs.Has(BuffKind.Equivalence));
            Condition slipping = Injury(ConditionType.Slipping);
            float slipLeft = slipping.TimeLeft, bleedTime = slipping.bleedTime;

            me.DamagePlayer(24); // bleeding: 30 s, at "Equivalence debuff time %" (50) as it is new
            Condition bleeding = Injury(ConditionType.Bleeding);
            Assert.Equal(15f, bleeding.duration, 2);
            Assert.Equal(6f, bleeding.damageLeft, 2);
            Assert.True(Buffs.Has(BuffKind.Equivalence));
            Assert.Equal(slipLeft / 2f, slipping.TimeLeft, 2); // the running one is halved
            Assert.Equal(bleedTime / 2f, slipping.bleedTime, 2);
            Assert.Equal(2, Buffs.Get(BuffKind.Adrenaline).tier); // the hit came through Frailty

            // Equivalence lasts as long as the longest injury.
            Engine.Frame();
            Assert.Equal(bleeding.TimeLeft, Buffs.Get(BuffKind.Equivalence).Left, 2);
            Engine.Run(bleeding.TimeLeft + 0.1f);
            Assert.False(Buffs.Has(BuffKind.Equivalence));
        }
    }
}
