// Lucky Lemonade, Craft Beer and Belch Cola, drunk and then met with the game's own hits, grabs,
// monsters and keys.
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Drinkable.Tests
{
    public class LuckyBeerBurpTests
    {
        /// <summary>
        /// These are the names of the plugin's custom messages. The tests hand them in as if
        /// another machine had sent them and look for them in the outbox.
        /// </summary>
        private const string LuckyMsg = "Exampledev.Drinkable.LuckyEscape";
        private const string BurpMsg = "Fizzwright.Drinkable.Burp";
        private const string FlagsMsg = "Corwin.Drinkable.Flags";

        private static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

        /// <summary>
        /// Creates a bare enemy with an empty EnemyType, placed the given distance along world +z
        /// from the player. It is spawned on the network so that it gets the NetworkObjectId that
        /// escape messages carry.
        /// </summary>
        private static T Enemy<T>(PlayerControllerB near, float distance) where T : EnemyAI
        {
            var enemy = new GameObject(typeof(T).Name).AddComponent<T>();
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemy.transform.position = near.transform.position + Vector3.forward * distance;
            enemy.NetworkObject.Spawn();
            return enemy;
        }

        /// <summary>
        /// The player's own collider, which is the body an enemy's OnCollideWithPlayer receives.
        /// </summary>
        private static Collider Body(PlayerControllerB p) => p.GetComponent<Collider>();

        // Another player's drink flags, as his machine sends them.
        private static void FlagsOf(ulong player, byte flags)
        {
            // The message holds the player's client id as a ulong, then one flags byte. Sending 0
            // clears every flag, which is how the tests end a remote buff.
            using var w = new FastBufferWriter(16, Allocator.Temp);
            w.WriteValueSafe(player);
            w.WriteValueSafe(flags);
            Messages.HandIn(FlagsMsg, player, w.ToArray());
        }

        // ---- Lucky Lemonade ----

        [Fact]
        public void LuckyMakesAHitMissOnAPinnedRoll()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Lucky Lemonade");
            Assert.True(Buffs.Has(BuffKind.Lucky));

            Random.InitState(6); // first draw 0.07, under the 0.25 miss chance
            me.DamagePlayer(30, true, true, CauseOfDeath.Mauling);
            // Health stays at 100, the HUD reports the miss, and a miss from the roll does not use
            // up the buff.
            Assert.Equal(100, me.health);
            Assert.Equal("Lucky!", HUDManager.Instance.tipsPanelHeader.text);
            Assert.True(Buffs.Has(BuffKind.Lucky));

            Random.InitState(1); // first draw 0.99: the hit lands
            me.DamagePlayer(30, true, true, CauseOfDeath.Mauling);
            // The same 30-point hit now lands, taking 100 down to 70.
            Assert.Equal(70, me.health);
        }

        [Fact]
        public void LuckyStopsAKillingBlowOnce()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Lucky Lemonade");
            // A miss chance of 0 takes the roll out of play, so only the killing-blow save can
            // act. The finally block restores 0.25 because the setting outlives the test.
            SodaConfig.Instance.LuckyMiss.Entry.Value = 0f;
            try
            {
                // A 150-point hit would kill from 100 health. Instead Lucky leaves him at 5, shows
                // the capitalised header and is used up, so the next killing blow goes through.
                me.DamagePlayer(150, true, true, CauseOfDeath.Mauling);
                Assert.False(me.isPlayerDead);
                Assert.Equal(5, me.health);
                Assert.Equal("LUCKY!", HUDManager.Instance.tipsPanelHeader.text);
                Assert.False(Buffs.Has(BuffKind.Lucky));

                me.DamagePlayer(150, true, true, CauseOfDeath.Mauling);
                Assert.True(me.isPlayerDead);
            }
            finally { SodaConfig.Instance.LuckyMiss.Entry.Value = 0.25f; }
        }

        [Fact]
        public void LuckyNeverStopsAFallOrAStrangling()
        {
            Game.NewLobby();
            Lobby.Land();
            Game.Drink("Lucky Lemonade");
            PlayerControllerB me = Lobby.Local;
            // A fall is not saved, and the buff is still there afterwards.
            me.DamagePlayer(150, true, true, CauseOfDeath.Gravity, 0, true);
            Assert.True(me.isPlayerDead);
            Assert.True(Buffs.Has(BuffKind.Lucky));

            // A second lobby starts the strangling case with a living player and a fresh drink.
            Game.NewLobby();
            Lobby.Land();
            Game.Drink("Lucky Lemonade");
            Lobby.Local.KillPlayer(Vector3.zero, true, CauseOfDeath.Strangulation);
            Assert.True(Lobby.Local.isPlayerDead);
        }

        [Fact]
        public void LuckySlipsOutOfABrackenGrabAndTellsEveryMachine()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Lucky Lemonade");
            // The outbox count taken here lets the later check look only at messages sent after
            // this point.
            var bracken = Enemy<FlowermanAI>(me, 1f);
            int sent = Messages.Outbox.Count;

            // The grab first takes hold, putting him in the Bracken's animation. On the next frame
            // he slips free: he leaves both the enemy animation and the special interact
            // animation, and the kill animation is cancelled.
            bracken.OnCollideWithPlayer(Body(me));
            Assert.Equal(bracken, me.inAnimationWithEnemy);
            Engine.Frame();

            Assert.Null(me.inAnimationWithEnemy);
            Assert.False(me.inSpecialInteractAnimation);
            Assert.False(bracken.inKillAnimation);
            Assert.False(Buffs.Has(BuffKind.Lucky));
            // Exactly one escape message is sent, here to client 1. Its payload is the escaping
            // player's id, the enemy's NetworkObjectId and a snatched flag, which is false for
            // this grab.
            var escape = Messages.Outbox.Skip(sent).Single(m => m.Name == LuckyMsg);
            Assert.Equal(1UL, escape.ClientId);
            using (var r = new FastBufferReader(escape.Data, Allocator.None))
            {
                r.ReadValueSafe(out ulong player);
                r.ReadValueSafe(out ulong enemy);
                r.ReadValueSafe(out bool snatched);
                Assert.Equal(0UL, player);
                Assert.Equal(bracken.NetworkObjectId, enemy);
                Assert.False(snatched);
            }

            // The grace: the same Bracken can't grab him again for a while.
            bracken.OnCollideWithPlayer(Body(me));
            // The second touch catches nothing, and he is still alive and free 2 s later.
            Assert.Null(me.inAnimationWithEnemy);
            Engine.Run(2f);
            Assert.Null(me.inAnimationWithEnemy);
            Assert.False(me.isPlayerDead);
        }

        [Fact]
        public void LuckyGetsOutOfAForestGiantAfterItHoldsOn()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Lucky Lemonade");
            var giant = Enemy<ForestGiantAI>(me, 2f);
            // The giant needs an Animator so that its stunned flag can be read back.
            giant.creatureAnimator = giant.gameObject.AddComponent<Animator>();

            giant.OnCollideWithPlayer(Body(me));
            // At 0.9 s he is still held. By 3.1 s he is free, the giant is stunned instead of
            // eating, and the buff is spent.
            Engine.Run(0.9f);
            Assert.Equal(giant, me.inAnimationWithEnemy); // held up 1-3 s first
            Engine.Run(2.2f);

            Assert.Null(me.inAnimationWithEnemy);
            Assert.False(giant.inEatingPlayerAnimation);
            Assert.True(giant.stunNormalizedTimer > 0f);
            Assert.True(giant.creatureAnimator.GetBool("stunned"));
            Assert.False(Buffs.Has(BuffKind.Lucky));
            // He is still alive 4 s after the escape.
            Engine.Run(4f);
            Assert.False(me.isPlayerDead);
        }

        [Fact]
        public void AnotherPlayersEscapeFreesHimHere()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB other = Lobby.Player(1);
            var masked = Enemy<MaskedPlayerEnemy>(other, 1f);
            // The masked enemy starts its kill on player 1 through the server RPC, the way it
            // would for a client's player.
            masked.KillPlayerAnimationServerRpc(1);
            int sent = Messages.Outbox.Count;

            // Builds the escape as client 1's machine would send it: player 1, the masked enemy's
            // id, not snatched. Handing it in makes the host free its copy of player 1.
            using (var w = new FastBufferWriter(32, Allocator.Temp))
            {
                w.WriteValueSafe(1UL);
                w.WriteValueSafe(masked.NetworkObjectId);
                w.WriteValueSafe(false);
                Messages.HandIn(LuckyMsg, 1, w.ToArray());
            }

            Assert.Null(other.inAnimationWithEnemy);
            Assert.False(masked.inKillAnimation);
            // The host passes it on to every machine.
            Assert.Contains(Messages.Outbox.Skip(sent), m => m.Name == LuckyMsg && m.ClientId == 1);
        }

        [Fact]
        public void LuckyLetsADogsLungeGoPast()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Lucky Lemonade");
            var dog = Enemy<MouthDogAI>(me, 1f);
            // The enemy is put into behaviour state 3 before the touch. The buff is then spent,
            // and the tip text says the lunge missed.
            dog.SwitchToBehaviourState(3);

            dog.OnCollideWithPlayer(Body(me));
            Assert.False(me.isPlayerDead);
            Assert.False(Buffs.Has(BuffKind.Lucky));
            Assert.Equal("It lunged right past you.", HUDManager.Instance.tipsPanelBody.text);
        }

        // ---- Craft Beer ----

        [Fact]
        public void BeerMakesTipsyThenDrunkAndParanoiaFollows()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            // One beer gives Tipsy and Wobbly but not Drunk.
            Game.Drink("Craft Beer");
            Assert.True(Buffs.Has(BuffKind.Tipsy));
            Assert.True(Buffs.Has(BuffKind.Wobbly));
            Assert.False(Buffs.Has(BuffKind.Drunk));

            // Alone in the facility fear rises at 0.3 a second; Tipsy keeps TipsyParanoia % of it.
            me.isInsideFactory = true;
            // Moving player 1 50 m away leaves the local player alone in the facility.
            Lobby.Player(1).transform.position = me.transform.position + Vector3.right * 50f;
            float before = me.insanityLevel;
            Engine.Run(2f);
            // Alone for 2 s, fear would rise by 0.6. The expected rise keeps TipsyParanoia percent
            // of that, so a setting of 50 gives 0.3, with 10% allowed either way.
            float expected = 0.6f * SodaConfig.Instance.TipsyParanoia.Value / 100f;
            Assert.InRange(me.insanityLevel - before, expected * 0.9f, expected * 1.1f);

            // A second beer replaces Tipsy and Wobbly with Drunk and Staggering, and while Drunk,
            // fear does not rise at all.
            Game.Drink("Craft Beer");
            Assert.True(Buffs.Has(BuffKind.Drunk));
            Assert.True(Buffs.Has(BuffKind.Staggering));
            Assert.False(Buffs.Has(BuffKind.Tipsy));
            Assert.False(Buffs.Has(BuffKind.Wobbly));
            before = me.insanityLevel;
            Engine.Run(2f);
            Assert.Equal(before, me.insanityLevel);
        }

        // Walks backwards for half a second; returns how far he got back and to the side.
        // How far half a second's walk goes, with x the widest sway along the way.
        private static Vector3 Walk(PlayerControllerB p)
        {
            Vector3 start = p.transform.position;
            // The input is straight backwards, so any change in x is sideways drift. The 30 frames
            // make up the half second, and the widest x offset is kept instead of the final one
            // because a sway can swing back.
            p.moveInputVector = new Vector2(0f, -1f);
            float sway = 0f;
            for (int i = 0; i < 30; i++)
            {
                Engine.Frame();
                sway = Mathf.Max(sway, Mathf.Abs(p.transform.position.x - start.x));
            }
            p.moveInputVector = Vector2.zero;
            Vector3 moved = p.transform.position - start;
            // He is put back at his starting spot so each Walk measures from the same place.
            p.transform.position = start;
            return new Vector3(sway, moved.y, moved.z);
        }

        [Fact]
        public void TipsyWalkSwaysWithoutKeepingPoisonAndIsQuicker()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            // The sober walk is the baseline. After one beer the sway must exceed 5 cm, while the
            // sober sway stays under 1 mm.
            Vector3 sober = Walk(me);
            Game.Drink("Craft Beer");
            Vector3 tipsy = Walk(me);

            Assert.True(Mathf.Abs(tipsy.x) > 0.05f);
            Assert.True(Mathf.Abs(sober.x) < 0.001f);
            // Poison stays at 0 even though the walk sways, and the speed ratio allowed afterwards
            // is a gain of about 7.5%, give or take 1%.
            Assert.Equal(0f, me.poison);
            // Tipsy walks DrunkSpeed / 2 % faster, the poison's slowing made up for.
            Assert.InRange(tipsy.z / sober.z, 1.065f, 1.085f);
        }

        [Fact]
        public void AnotherDrunkPlayersVoiceCarriesFartherAndLowerAndHiccups()
        {
            Game.NewLobby();
            PlayerControllerB other = Lobby.Player(1);
            AudioSource voice = other.currentVoiceChatAudioSource;
            // The voice range is read before the flag so the test can check that it grows and
            // later returns exactly.
            float far = voice.maxDistance;
            // Player 1 is made Drunk from outside, through a flag message.
            FlagsOf(1, Flags.Drunk);
            Engine.Frame();

            Assert.True(voice.maxDistance > far);
            // Slot 1 of the pitch targets belongs to player 1. It is 0.82 while he is drunk and
            // goes back to 1 once the flags are cleared.
            Assert.Equal(0.82f, SoundManager.Instance.playerVoicePitchTargets[1]);
            // 16 s leaves room for a hiccup, seen as a DuckSqueak one-shot on his DrinkableSounds
            // source and the Damage flag on his animator.
            Engine.Run(16f);
            AudioSource sounds = other.movementAudio.transform.Find("DrinkableSounds").GetComponent<AudioSource>();
            Assert.Contains(sounds.OneShots, s => s.clip.name == "DuckSqueak");
            Assert.True(other.playerBodyAnimator.GetBool("Damage"));

            // Clearing the flags must restore his range and pitch.
            FlagsOf(1, 0);
            Engine.Frame();
            Assert.Equal(far, voice.maxDistance);
            Assert.Equal(1f, SoundManager.Instance.playerVoicePitchTargets[1]);
        }

        // ---- Belch Cola ----

        [Fact]
        public void BurpKeyCalmsBugsInRangeAndCountsDown()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Belch Cola");
            // Belch Cola gives three big burps.
            Assert.Equal(3, Buffs.Get(BuffKind.BigBurp).count);
            // One bug is placed 5 m away and one 30 m away, both angry at the local player and in
            // state 2. Player 1 is moved 50 m off.
            var near = Enemy<HoarderBugAI>(me, 5f);
            var far = Enemy<HoarderBugAI>(me, 30f);
            Lobby.Player(1).transform.position = me.transform.position + Vector3.right * 50f;
            foreach (var bug in new[] { near, far })
            {
                bug.angryAtPlayer = me;
                bug.angryTimer = 10f;
                bug.targetPlayer = me;
                bug.SwitchToBehaviourState(2);
            }
            int sent = Messages.Outbox.Count;

            // One R press uses a burp. The near bug calms to state 1 and forgets him, the far one
            // stays angry, the burp is sent on to client 1, and Fart1 plays once locally.
            InputSystem.Press("<Keyboard>/r");
            Assert.Equal(2, Buffs.Get(BuffKind.BigBurp).count);
            Assert.Null(near.angryAtPlayer);
            Assert.Equal(1, near.currentBehaviourStateIndex);
            Assert.False(near.IsHoarderBugAngry());
            Assert.Equal(me, far.angryAtPlayer);
            Assert.Equal(2, far.currentBehaviourStateIndex);
            Assert.Contains(Messages.Outbox.Skip(sent), m => m.Name == BurpMsg && m.ClientId == 1);
            AudioSource sounds = me.movementAudio.transform.Find("DrinkableSounds").GetComponent<AudioSource>();
            Assert.Single(sounds.OneShots, s => s.clip.name == "Fart1");

            // Within the scare time the near bug doesn't chase or bite him.
            Engine.Run(3f);
            Assert.Equal(1, near.currentBehaviourStateIndex);
            // Touching him during the scare time does no damage: his health stays at 100.
            near.OnCollideWithPlayer(Body(me));
            Assert.Equal(100, me.health);

            // The cooldown, then typing, hold the key back.
            InputSystem.Press("<Keyboard>/r");
            Assert.Equal(2, Buffs.Get(BuffKind.BigBurp).count);
            Engine.Run(1.5f);
            me.isTypingChat = true;
            InputSystem.Press("<Keyboard>/r");
            Assert.Equal(2, Buffs.Get(BuffKind.BigBurp).count);
            me.isTypingChat = false;
            InputSystem.Press("<Keyboard>/r");
            InputSystem.Press("<Keyboard>/r");
            Assert.Equal(1, Buffs.Get(BuffKind.BigBurp).count);
        }

        [Fact]
        public void AClientsBurpPlaysOnceOnTheHostAndIsRelayedOnce()
        {
            // Three players, so that besides the sender, client 1, there is a client 2 to relay
            // to.
            Game.NewLobby(3);
            PlayerControllerB other = Lobby.Player(1);
            int sent = Messages.Outbox.Count;
            using var w = new FastBufferWriter(16, Allocator.Temp);
            w.WriteValueSafe(other.playerClientId);

            // Client 1's burp plays Fart1 once on player 1 here, and exactly one copy of it goes
            // out to client 2.
            Messages.HandIn(BurpMsg, 1, w.ToArray());
            AudioSource sounds = other.movementAudio.transform.Find("DrinkableSounds").GetComponent<AudioSource>();
            Assert.Single(sounds.OneShots, s => s.clip.name == "Fart1");
            Assert.Single(Messages.Outbox.Skip(sent), m => m.Name == BurpMsg && m.ClientId == 2);
        }

        [Fact]
        public void BurpFreesTheSnareFleaAndScaresTheLizard()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Belch Cola");
            var flea = Enemy<CentipedeAI>(me, 0.5f);
            // Before the burp, the flea is clinging to him and, after 0.5 s near him, the lizard
            // is in state 2.
            flea.ClingToPlayer(me);
            var lizard = Enemy<PufferAI>(me, 3f);
            Engine.Run(0.5f);
            Assert.Equal(2, lizard.currentBehaviourStateIndex);

            // The burp drops the flea at once, and within a second the lizard is in state 1.
            InputSystem.Press("<Keyboard>/r");
            Assert.Null(flea.clingingToPlayer);
            Engine.Run(1f);
            Assert.Equal(1, lizard.currentBehaviourStateIndex);
        }

        [Fact]
        public void BugsLeaveATipsyPlayerAlone()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB other = Lobby.Player(1);
            // The local player is moved 50 m away so that only player 1 is near the bug.
            Lobby.Local.transform.position = other.transform.position + Vector3.right * 50f;
            var bug = Enemy<HoarderBugAI>(other, 3f);
            // Tipsy on player 1, set through his flag message, keeps the bug calm for 4 s. Once
            // the flag is cleared, another 4 s is enough to anger it.
            FlagsOf(1, Flags.Tipsy);

            Engine.Run(4f); // long enough to get annoyed
            Assert.False(bug.IsHoarderBugAngry());
            Assert.NotEqual(2, bug.currentBehaviourStateIndex);

            FlagsOf(1, 0);
            Engine.Run(4f);
            Assert.True(bug.IsHoarderBugAngry());
        }
    }
}
