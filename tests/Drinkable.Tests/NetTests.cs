// Drink state between players and in saves: the named messages between the host and the other
// clients, the players' effect flags, and part-drunk bottles kept in the save.
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Drinkable.Tests
{
    /// <summary>
    /// Checks the mod's named network messages by handing raw payloads to the messaging manager as
    /// if another client sent them, then reading what this machine put in the Outbox. Payloads are
    /// built with Bytes and State and compared byte for byte, so the order of the fields written
    /// here must match what the mod reads and writes. The tests cover relaying from the host to
    /// every client, state held for a bottle that has not spawned yet, the sync that a joining
    /// client requests and receives, periodic resending of the player flag mask, and part-drunk
    /// bottles restored from a save.
    /// </summary>
    public class NetTests
    {
        /// <summary>
        /// Outbox entries and HandIn calls are matched on these exact strings, so a message renamed
        /// in the mod makes every check that uses it fail.
        /// </summary>
        private const string DrinkMsg = "Corvel.Drinkable.Drink", StateMsg = "Corvel.Drinkable.State",
            SyncMsg = "Corvel.Drinkable.SyncReq", FlagsMsg = "Corwin.Drinkable.Flags";

        /// <summary>
        /// HandIn delivers a payload as if it came from the given client id, and Outbox records
        /// each message this machine sends, with its name, its target client and its bytes.
        /// </summary>
        private static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

        private static byte[] Bytes(System.Action<FastBufferWriter> write)
        {
            // 64 bytes covers the largest payload here: an int, a ulong and two ints take 4 + 8 +
            // 4 + 4 = 20 bytes.
            var w = new FastBufferWriter(64, Allocator.Temp);
            write(w);
            // ToArray copies only the bytes actually written, so two payloads with the same fields
            // compare equal.
            return w.ToArray();
        }

        /// <summary>
        /// The layout is a leading int 1, the bottle's network id, its used count and its scrap
        /// value; the same helper builds both the input payloads and the expected relayed bytes.
        /// </summary>
        private static byte[] State(ulong id, int used, int value) => Bytes(w =>
        {
            w.WriteValueSafe(1); w.WriteValueSafe(id); w.WriteValueSafe(used); w.WriteValueSafe(value);
        });

        /// <summary>
        /// Sorting makes the result independent of send order; duplicates are kept, so Length
        /// counts sends rather than distinct clients.
        /// </summary>
        private static ulong[] SentTo(string name) =>
            Messages.Outbox.Where(m => m.Name == name).Select(m => m.ClientId).OrderBy(c => c).ToArray();

        /// <summary>
        /// The true argument searches inactive children as well, so the header is found even while
        /// the scan node is switched off.
        /// </summary>
        private static string Header(GrabbableObject g) => g.GetComponentInChildren<ScanNodeProperties>(true).headerText;

        [Fact]
        public void AnotherPlayersDrinkAndEmptiedBottleReachEveryone()
        {
            // Three players: the host is id 0 and the clients are ids 1 and 2, which is why the
            // relay lists below are { 1, 2 }.
            Game.NewLobby(3);
            PlayerControllerB other = Lobby.Player(1);
            GrabbableObject bottle = Lobby.Give(other, "Sparkle Soda", 80);
            ulong id = bottle.NetworkObjectId;

            Messages.HandIn(DrinkMsg, 1, Bytes(w => { w.WriteValueSafe(1UL); w.WriteValueSafe(id); }));
            Messages.HandIn(StateMsg, 1, State(id, 1, 40));

            Assert.Equal("Empty Sparkle Soda", Header(bottle));
            Assert.Equal(40, bottle.scrapValue);
            // The host relays to both clients, including client 1 that sent the message, and never
            // to itself.
            Assert.Equal(new ulong[] { 1, 2 }, SentTo(DrinkMsg));
            Assert.Equal(new ulong[] { 1, 2 }, SentTo(StateMsg));
            Assert.Equal(State(id, 1, 40), Messages.Outbox.First(m => m.Name == StateMsg).Data);
        }

        [Fact]
        public void StateThatArrivesBeforeItsBottleIsAppliedWhenTheBottleSpawns()
        {
            Game.NewLobby();
            var probe = new GameObject("Probe").AddComponent<NetworkObject>();
            probe.Spawn();
            ulong next = probe.NetworkObjectId + 1;   // ids are handed out in order

            // The state names an id that nothing holds yet, so the mod has to keep it until an
            // object with that id appears.
            Messages.HandIn(StateMsg, 1, State(next, 1, 25));
            GrabbableObject bottle = Lobby.Give(Lobby.Player(1), "Sparkle Soda", 80);
            Engine.Frame(); // its Start

            // Confirms the id guess made above; if this fails, the two asserts below prove
            // nothing.
            Assert.Equal(next, bottle.NetworkObjectId);
            Assert.Equal("Empty Sparkle Soda", Header(bottle));
            Assert.Equal(25, bottle.scrapValue);
        }

        [Fact]
        public void JoiningClientIsSentThePartDrunkBottles()
        {
            Game.NewLobby(3);
            GrabbableObject drunk = Lobby.Give(Lobby.Local, "Sparkle Soda", 80);
            // Holding the button for 3.4 s finishes one drink, leaving the bottle with used 1 and
            // its value of 80 unchanged.
            InputSystem.Press("<Mouse>/leftButton");
            Engine.Run(3.4f);
            Lobby.Give(Lobby.Player(1), "Sparkle Soda", 60); // untouched: not listed
            Messages.Outbox.Clear();

            // Client 2 asks with an empty payload, and Assert.Single below proves only the drunk
            // bottle is answered, to client 2 only.
            Messages.HandIn(SyncMsg, 2, new byte[0]);

            var answer = Assert.Single(Messages.Outbox);
            Assert.Equal((StateMsg, 2UL), (answer.Name, answer.ClientId));
            Assert.Equal(State(drunk.NetworkObjectId, 1, 80), answer.Data);
        }

        [Fact]
        public void ClientThatJoinsAsksForThePartDrunkBottlesAndTakesTheAnswer()
        {
            Game.NewLobby(3);
            GrabbableObject bottle = Lobby.Give(Lobby.Player(1), "Sparkle Soda", 80);
            Engine.Frame();
            NetworkManager.Singleton.StartClient(2); // this machine joins as client 2
            StartOfRound.Instance.Start();           // and its ship scene starts

            // On Start the client sends exactly one request, and only to the host, id 0.
            Assert.Equal(new ulong[] { 0 }, SentTo(SyncMsg));
            Messages.HandIn(StateMsg, 0, State(bottle.NetworkObjectId, 1, 40));
            Assert.Equal("Empty Sparkle Soda", Header(bottle));
            Assert.Equal(40, bottle.scrapValue);
            Assert.Empty(SentTo(StateMsg)); // a client does not relay
        }

        [Fact]
        public void LocalEffectsGoOutAsFlagsAndAreResentWhileOn()
        {
            Game.NewLobby();
            // The mask layout is the player id followed by one byte of flags; zero means no
            // effects.
            byte[] none = Bytes(w => { w.WriteValueSafe(0UL); w.WriteValueSafe((byte)0); });
            Assert.Equal(none, Messages.Outbox.Single(m => m.Name == FlagsMsg).Data); // clears what the slot's last player sent
            Lobby.Give(Lobby.Local, "Hush Soda", 0);
            InputSystem.Press("<Mouse>/leftButton");
            Engine.Run(3.4f);
            Assert.True(Buffs.Has(BuffKind.Silent));

            byte[] silent = Bytes(w => { w.WriteValueSafe(0UL); w.WriteValueSafe(Flags.Silent); });
            Assert.Equal(silent, Messages.Outbox.Last(m => m.Name == FlagsMsg).Data);
            // With no resend in the next 2 s and exactly one in the 3.5 s after that, the resend
            // interval falls in that window.
            int sent = SentTo(FlagsMsg).Length;
            Engine.Run(2f);
            Assert.Equal(sent, SentTo(FlagsMsg).Length);   // unchanged: not sent again yet
            Engine.Run(3.5f);
            Assert.Equal(sent + 1, SentTo(FlagsMsg).Length);
        }

        [Fact]
        public void AnotherPlayersSilentFlagQuietsTheirFootstepsAndIsRelayed()
        {
            Game.NewLobby(3);
            Lobby.Land(); // the doors open: monsters near the ship can hear
            PlayerControllerB other = Lobby.Player(1);
            var bug = new GameObject("Bug").AddComponent<HoarderBugAI>();
            // At 12 m the bug is beyond the 8.5 m that the halved range leaves, yet within the
            // normal 17 m.
            bug.transform.position = other.transform.position + Vector3.forward * 12f;
            Vector3 before = bug.lastNoisePosition;
            Messages.Outbox.Clear(); // our own empty mask went out at the start

            Messages.HandIn(FlagsMsg, 1, Bytes(w => { w.WriteValueSafe(1UL); w.WriteValueSafe(Flags.Silent); }));
            other.PlayFootstepServer();

            Assert.Equal(before, bug.lastNoisePosition);   // 17 m footsteps reach only half as far
            // The host's own mask may also be in the Outbox, so id 0 is filtered out before
            // comparing.
            Assert.Equal(new ulong[] { 1, 2 }, SentTo(FlagsMsg).Where(c => c != 0).ToArray());
            Messages.HandIn(FlagsMsg, 1, Bytes(w => { w.WriteValueSafe(1UL); w.WriteValueSafe((byte)0); }));
            other.PlayFootstepServer();
            // Once the mask is cleared, footsteps reach the bug again and it records the player's
            // position.
            Assert.Equal(other.transform.position, bug.lastNoisePosition);
        }

        [Fact]
        public void HalfDrunkBottleInTheShipIsBackAfterLoadingTheSave()
        {
            Game.NewLobby();
            // A unique save name keeps this test from loading another test's bottle; the finally
            // below puts the usual name back.
            GameNetworkManager.Instance.currentSaveFileName = "NetTests-" + System.Guid.NewGuid().ToString("N");
            try
            {
                Lobby.Open();
                Engine.Frame();
                PlayerControllerB me = Lobby.Local;
                GrabbableObject bottle = Lobby.Give(me, "Sparkle Soda", 80);
                InputSystem.Press("<Mouse>/leftButton");
                Engine.Run(3.4f);
                // The bottle is dropped so that it lies loose in the ship, where the save keeps
                // it.
                me.DiscardHeldObject();
                Engine.Run(1f);
                Vector3 at = bottle.transform.position;
                Lobby.EndDay();

                // Opening again loads the save that EndDay wrote.
                Lobby.Open();
                Engine.Frame();
                var loaded = Object.FindObjectsOfType<GrabbableObject>().Single(g => g.itemProperties.itemName == "Sparkle Soda");
                Assert.True(Vector3.Distance(at, loaded.transform.position) < 0.05f);
                Assert.Equal("Empty Sparkle Soda", Header(loaded));
                Assert.Equal(1, loaded.GetComponent<DrinkItem>().used);
            }
            finally { GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile1"; }
        }
    }
}
