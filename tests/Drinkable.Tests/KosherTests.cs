// Kosher Soda without Frailty: Equilibrium turns hits into Adrenaline and an infection into Equivalence.
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Drinkable.Tests
{
    /// <summary>
    /// Checks Kosher Soda's Equilibrium on a landed lobby: non-fall hits add up into tiered
    /// Adrenaline, and a cadaver growth infection that becomes visible under it starts Equivalence.
    /// Landed clears buffs and lands, optionally adding a CadaverGrowthAI. DrinkKosher drinks a
    /// zero-value Kosher Soda all the way through, and each test then damages the player or sets
    /// the infection meters directly and reads back the buffs and meters.
    /// </summary>
    public class KosherTests
    {
        // A fresh lobby on a moon (damage only lands there), with the level's cadaver growth if asked.
        private static CadaverGrowthAI Landed(bool growth = false)
        {
            Game.NewLobby();
            // Clearing buffs after NewLobby makes each test start with none.
            Buffs.Clear();
            Lobby.Land();
            if (!growth) return null;
            var g = new GameObject("CadaverGrowth").AddComponent<CadaverGrowthAI>();
            // One frame lets the new growth set up its playerInfections before the tests index
            // into it.
            Engine.Frame();
            return g;
        }

        private static PlayerControllerB DrinkKosher()
        {
            Lobby.Give(Lobby.Local, "Kosher Soda", 0);
            InputSystem.Press("<Mouse>/leftButton");
            Engine.Run(3.4f);
            Assert.True(Buffs.Has(BuffKind.Equilibrium));
            return Lobby.Local;
        }

        [Fact]
        public void HitsUnderEquilibriumGiveTieredAdrenaline()
        {
            Landed();
            PlayerControllerB me = DrinkKosher();

            me.DamagePlayer(10);
            Buff adrenaline = Buffs.Get(BuffKind.Adrenaline);
            Assert.Equal(1, adrenaline.tier);
            // 10 damage gives tier 1 with 1.5 s.
            Assert.Equal(1.5f, adrenaline.Left, 2); // tier I time

            Engine.Run(1f);
            // Damage adds up, so 10 + 35 = 45 reaches tier 3, and the timer restarts at 2.5 s.
            me.DamagePlayer(35); // 45 in all: tier 3, the timer starts over
            Assert.Equal(3, adrenaline.tier);
            Assert.Equal(2.5f, adrenaline.Left, 2);

            // Faster, and sprinting costs no stamina.
            me.moveInputVector = new Vector2(0f, 1f);
            me.isSprinting = true;
            me.sprintMeter = 0.5f;
            Vector3 from = me.transform.position;
            float speed = me.movementSpeed;
            Engine.Frame();
            // The expected one-frame step is movementSpeed × 2.25 × 1.35 over a 1/60 s frame,
            // compared to 3 decimal places.
            Assert.Equal(speed * 2.25f * 1.35f / 60f, Vector3.Distance(from, me.transform.position), 3);
            Engine.Run(1f);
            Assert.Equal(0.5f, me.sprintMeter);

            // 85 in total stays capped at tier 4, with 3 s.
            me.DamagePlayer(40); // 85: capped at tier 4
            Assert.Equal(4, adrenaline.tier);
            Assert.Equal(3f, adrenaline.Left, 2);
            me.moveInputVector = Vector2.zero;
            me.isSprinting = false;
        }

        [Fact]
        public void FallsAndHitsWithoutEquilibriumGiveNoAdrenaline()
        {
            Landed();
            PlayerControllerB me = DrinkKosher();
            // Fall damage, even under Equilibrium, gives no Adrenaline.
            me.DamagePlayer(20, fallDamage: true);
            Assert.False(Buffs.Has(BuffKind.Adrenaline));

            Buffs.Remove(BuffKind.Equilibrium);
            me.DamagePlayer(20);
            Assert.False(Buffs.Has(BuffKind.Adrenaline));
        }

        [Fact]
        public void InfectionUnderEquilibriumStartsEquivalenceAndSlowsGrowth()
        {
            CadaverGrowthAI growth = Landed(true);
            PlayerControllerB me = DrinkKosher();
            PlayerInfection mine = growth.playerInfections[0];
            mine.infected = true;
            mine.infectionMeter = 0.5f;
            Engine.Run(1f);
            // At 0.5 the infection is not yet showing, so Equivalence has not started.
            Assert.False(Buffs.Has(BuffKind.Equivalence)); // not showing yet

            mine.infectionMeter = 0.6f;
            Engine.Frame();
            // Once it shows at 0.6, Equivalence starts with the same time left as Equilibrium.
            Assert.Equal(Buffs.Get(BuffKind.Equilibrium).Left, Buffs.Get(BuffKind.Equivalence).Left, 2);

            // Growth runs at "Equivalence debuff time %" (50) of its speed.
            float infection = mine.infectionMeter, burst = mine.burstMeter;
            Engine.Run(2f);
            // Worked: two seconds at half speed add one second's worth of infectionSpeed and of
            // burstSpeed.
            Assert.Equal(infection + growth.infectionSpeed, mine.infectionMeter, 3);
            Assert.Equal(burst + growth.burstSpeed, mine.burstMeter, 3);

            // 10% less damage, and 2 HP back every 5 s.
            me.DamagePlayer(30);
            // 30 damage cut by 10% is 27, so health goes from 100 to 73.
            Assert.Equal(73, me.health);
            Engine.Run(5f);
            // Five seconds later, 2 HP have come back.
            Assert.Equal(75, me.health);
        }

        [Fact]
        public void InfectionAlreadyShownWhenDrinkingGivesNoEquivalence()
        {
            CadaverGrowthAI growth = Landed(true);
            growth.playerInfections[0].infected = true;
            growth.playerInfections[0].infectionMeter = 0.7f;
            // The infection was already showing before the drink, so no Equivalence follows.
            DrinkKosher();
            Engine.Run(1f);
            Assert.False(Buffs.Has(BuffKind.Equivalence));
        }
    }
}
