// Hunch Soda, Buddy Spritz, Party Pop and Ghost Pepper Pop, drunk and met as the game drives them.
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Drinkable.Tests
{
    /// <summary>
    /// Tests Hunch Soda, Buddy Spritz, Party Pop and Ghost Pepper Pop by drinking them with
    /// Game.Drink, advancing game time with Engine.Run, and then reading health, buffs, HUD
    /// elements and outbound messages. Enemies are real AI components spawned through Enemy, and
    /// messages from other players are simulated with HandIn and counted with Sent. Any config
    /// value that a test changes is restored in a finally block, so later tests see the defaults.
    /// </summary>
    public class SensesTests
    {
        /// <summary>
        /// Each enemy gets a fresh EnemyType carrying the given name, which is the text that the
        /// Hunch Soda marker shows.
        /// </summary>
        private static T Enemy<T>(string name, Vector3 at) where T : EnemyAI
        {
            var go = new GameObject(name);
            go.transform.position = at;
            T ai = go.AddComponent<T>();
            ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            ai.enemyType.enemyName = name;
            ai.NetworkObject.Spawn();
            return ai;
        }

        // A message from another machine: player id then what follows.
        private static void HandIn(string name, ulong from, System.Action<FastBufferWriter> write)
        {
            // The writer is disposed after ToArray has copied out the bytes, which releases its
            // temp allocation.
            using var w = new FastBufferWriter(64, Allocator.Temp);
            write(w);
            NetworkManager.Singleton.CustomMessagingManager.HandIn(name, from, w.ToArray());
        }

        /// <summary>
        /// Counts sends of one message name to one client id.
        /// </summary>
        private static int Sent(string name, ulong to) =>
            NetworkManager.Singleton.CustomMessagingManager.Outbox.Count(m => m.Name == name && m.ClientId == to);

        [Fact]
        public void HunchSodaMarksAnEnemyInRangeOnScreenAndNotOneOutOfRange()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            // One enemy 10 m straight ahead and one 80 m ahead; only the near one should be
            // marked.
            Enemy<HoarderBugAI>("Hoarding bug", me.transform.position + me.transform.forward * 10f);
            Enemy<FlowermanAI>("Bracken", me.transform.position + me.transform.forward * 80f);
            Game.Drink("Hunch Soda");
            Engine.Run(1f);

            HUDManager hud = HUDManager.Instance;
            TextMeshProUGUI[] shown = hud.scanElements[0].parent.GetComponentsInChildren<TextMeshProUGUI>();
            // The marker text is the enemy name, a newline, then the distance in metres, here 10m.
            Assert.Equal(new[] { "Hoarding bug\n10m" }, shown.Select(t => t.text).ToArray());
            // Straight ahead: the middle of the player's screen, across.
            Vector3[] c = hud.playerScreenCorners;
            // The last argument is a decimal-place precision, so both x values are compared after
            // rounding to one decimal place.
            Assert.Equal((c[0].x + c[3].x) / 2f, shown[0].transform.parent.position.x, 1);
            Assert.True(shown[0].GetComponentInParent<CanvasGroup>().alpha > 0.9f);
            Assert.Contains(hud.UIAudio.OneShots, s => s.clip == hud.scanSFX);
        }

        [Fact]
        public void BuddySpritzChillsNearATeammateAndWellMakeItNearAndCarryingABody()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local, buddy = Lobby.Player(1);
            // The player starts at 100 health, so this leaves 30, and one Chill heal of 2 then
            // gives the 32 checked below.
            me.DamagePlayer(70);
            Game.Drink("Buddy Spritz");
            Engine.Run(3f);
            Assert.True(Buffs.Has(BuffKind.Chill));
            Assert.Equal(32, me.health); // ChillHeal 2 after ChillHealEvery 2.5 s

            buddy.KillPlayerClientRpc(1, true, Vector3.zero, 0, 0, Vector3.zero);
            Engine.Run(0.6f);
            // A dead teammate nearby gives tier 1 of We'll Make It, while Chill lingers on instead
            // of ending.
            Assert.Equal(1, Buffs.Get(BuffKind.WellMakeIt).tier);
            Assert.True(Buffs.Get(BuffKind.Chill).linger);
            me.DamagePlayer(20);
            Assert.Equal(15, me.health); // 20 less 15 %

            me.Hold(buddy.deadBody.grabBodyObject);
            Engine.Run(0.6f);
            // Carrying the teammate's body raises the buff to tier 2, which doubles the cut from
            // 15 % to 30 %.
            Assert.Equal(2, Buffs.Get(BuffKind.WellMakeIt).tier);
            me.DamagePlayer(10);
            Assert.Equal(8, me.health); // 10 less 30 %
        }

        [Fact]
        public void PartyPopHostsAPartyAndCallsTheTeammates()
        {
            Game.NewLobby();
            Game.Drink("Party Pop");
            // The player who drinks it hosts the party and gets tier 2; a confetti object appears
            // and one party call goes to client 1.
            Assert.Equal(2, Buffs.Get(BuffKind.Party).tier);
            Assert.NotNull(GameObject.Find("Drinkable.Confetti"));
            Assert.Equal(1, Sent("Tinker.Drinkable.Party", 1));
        }

        [Fact]
        public void ATeammatesPartyJoinsTheLocalPlayerAndTheCrowdSpeedsHimUp()
        {
            Game.NewLobby(3);
            Lobby.Land();
            PlayerControllerB me = Lobby.Local, host = Lobby.Player(1);
            // Player 1's flag mask is delivered before the party call that carries the host's
            // position.
            HandIn("Corwin.Drinkable.Flags", 1, w => { w.WriteValueSafe(1UL); w.WriteValueSafe((byte)8); });
            HandIn("Tinker.Drinkable.Party", 1, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(host.transform.position); });
            // Joining another player's party gives tier 1.
            Assert.Equal(1, Buffs.Get(BuffKind.Party).tier);
            Assert.Equal("You joined the party.", HUDManager.Instance.tipsPanelBody.text);

            // Two others near: the "2" tier, 12 % faster.
            Engine.Run(0.6f);
            Vector3 from = me.transform.position;
            me.moveInputVector = new Vector2(0f, -1f);
            Engine.Run(0.5f);
            me.moveInputVector = Vector2.zero;
            // Moving backwards for 0.5 s at 12 % above base speed should cover movementSpeed ×
            // 1.12 × 0.5, with a tolerance of 3 cm.
            Assert.Equal(me.movementSpeed * 1.12 * 0.5, Vector3.Distance(from, me.transform.position), 0.03);

            // A blob that sees the partying host stays tamed: its touch doesn't hurt.
            BlobAI blob = Enemy<BlobAI>("Hygrodere", me.transform.position + Vector3.right);
            Engine.Run(0.3f);
            blob.OnTriggerStay(me.thisController);
            Assert.Equal(100, me.health);
        }

        [Fact]
        public void GhostPepperPopCutsAHitAndStunsTheBiterOncePerCooldown()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Ghost Pepper Pop");
            var bug = Enemy<HoarderBugAI>("Hoarding bug", me.transform.position + Vector3.right);
            bug.angryAtPlayer = me;
            bug.angryTimer = 30f;
            // A burn-back of 1 is set for this test; the finally block restores 0.5.
            SodaConfig.Instance.HotBurnBack.Entry.Value = 1f;
            try
            {
                Engine.Run(0.5f);
                bug.OnCollideWithPlayer(me.thisController);
                // A 30 damage hit cut by 10 % is 27, and 100 − 27 = 73.
                Assert.Equal(73, me.health); // 30 less 10 %
                Assert.Equal(2f, bug.stunNormalizedTimer, 2);
                Assert.Equal(2, bug.enemyHP); // burned back
                Assert.Equal(1, Sent("Tinker.Drinkable.HotStun", 1));

                // Up again 2.5 s later, still within the 5 s cooldown: cut, not stunned.
                Engine.Run(2.6f);
                bug.OnCollideWithPlayer(me.thisController);
                // The second hit is cut the same way, 73 − 27 = 46, but it stuns nothing.
                Assert.Equal(46, me.health);
                Assert.Equal(0f, bug.stunNormalizedTimer);
            }
            finally { SodaConfig.Instance.HotBurnBack.Entry.Value = 0.5f; }
        }

        [Fact]
        public void GhostPepperPopBurnsThroughASpiderWeb()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Ghost Pepper Pop");
            var web = new GameObject("SpiderWeb").AddComponent<SandSpiderWebTrap>();
            web.OnTriggerEnter(me.thisController);
            Engine.Frame();
            Assert.Equal(0, me.isMovementHindered);
            // Unity's overloaded == reports a destroyed object as null, so this checks that the
            // web was destroyed.
            Assert.True(web == null);
        }
    }
}
