// Lucky Lemonade against the Snatchin Bracken mod's drag: one roll per drag, released through
// that mod's stun handler on the host.
using GameNetcodeStuff;
using SnatchinBracken.Patches.data;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Drinkable.Tests
{
    /// <summary>
    /// Plays the Snatchin Bracken drag against the Lucky buff in a host lobby. Bracken spawns a
    /// networked bracken one unit in front of a player, and LuckyLocal lands and drinks Lucky
    /// Lemonade before returning the local player. The tests then start a drag and check
    /// SharedData's BindedDrags, the player's animation state and the Lucky buff. The last test
    /// instead hands the host a hand-built LuckyEscape message and checks that the other player's
    /// drag is released.
    /// </summary>
    public class SnatchinWithModsTests
    {
        private static FlowermanAI Bracken(PlayerControllerB near)
        {
            var bracken = new GameObject("Flowerman").AddComponent<FlowermanAI>();
            bracken.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            bracken.transform.position = near.transform.position + Vector3.forward;
            bracken.NetworkObject.Spawn();
            return bracken;
        }

        private static PlayerControllerB LuckyLocal()
        {
            Game.NewLobby();
            Lobby.Land();
            Lobby.Give(Lobby.Local, "Lucky Lemonade", 0);
            InputSystem.Press("<Mouse>/leftButton");
            Engine.Run(3.4f);
            Assert.True(Buffs.Has(BuffKind.Lucky));
            return Lobby.Local;
        }

        [Fact]
        public void LuckyFreesTheLocalPlayerFromADrag()
        {
            PlayerControllerB me = LuckyLocal();
            var bracken = Bracken(me);
            // The collision starts the drag, and the roll only frees the player on the next frame,
            // so the dictionary must still hold the bracken before it.
            bracken.OnCollideWithPlayer(me.GetComponent<Collider>());
            Assert.True(SharedData.Instance.BindedDrags.ContainsKey(bracken));
            Engine.Frame();

            Assert.False(SharedData.Instance.BindedDrags.ContainsKey(bracken));
            Assert.Null(me.inAnimationWithEnemy);
            Assert.False(Buffs.Has(BuffKind.Lucky));
            Assert.Equal("LUCKY!", HUDManager.Instance.tipsPanelHeader.text);
            // Running past the drag's full length would strangle a player who was never released,
            // so staying alive shows the release held.
            Engine.Run(SharedData.Instance.DragTime + 1f);
            Assert.False(me.isPlayerDead);
        }

        [Fact]
        public void AMissedRollIsNotTriedAgainDuringTheDrag()
        {
            PlayerControllerB me = LuckyLocal();
            // At 50 % the seeded draws miss, and the finally block puts 100 back even on failure
            // because later tests in this process share the config.
            SodaConfig.Instance.LuckySaveChance.Entry.Value = 50f;
            try
            {
                var bracken = Bracken(me);
                Random.InitState(1); // draws 0.99, 0.77, 0.68: misses at 50 %
                bracken.OnCollideWithPlayer(me.GetComponent<Collider>());
                Engine.Run(SharedData.Instance.DragTime + 1f);
                // Strangled at the end of the drag: no second roll freed him.
                Assert.True(me.isPlayerDead);
                Assert.Equal(CauseOfDeath.Strangulation, me.deadBody.causeOfDeath);
            }
            finally { SodaConfig.Instance.LuckySaveChance.Entry.Value = 100f; }
        }

        [Fact]
        public void AClientsEscapeMessageReleasesHisDragOnTheHost()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB other = Lobby.Player(1);
            var bracken = Bracken(other);
            bracken.KillPlayerAnimationServerRpc(1);
            Assert.True(SharedData.Instance.BindedDrags.ContainsKey(bracken));

            // The payload is an unsigned long, the bracken's network object id and a bool, in that
            // order; the 32-byte temporary writer holds them and is disposed after the hand-in.
            using (var w = new FastBufferWriter(32, Allocator.Temp))
            {
                w.WriteValueSafe(1UL);
                w.WriteValueSafe(bracken.NetworkObjectId);
                w.WriteValueSafe(true);
                NetworkManager.Singleton.CustomMessagingManager.HandIn("Exampledev.Drinkable.LuckyEscape", 1, w.ToArray());
            }

            Assert.False(SharedData.Instance.BindedDrags.ContainsKey(bracken));
            Assert.Null(other.inAnimationWithEnemy);
            Assert.False(bracken.carryingPlayerBody);
        }
    }
}
