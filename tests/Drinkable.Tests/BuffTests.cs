// Buffs change the player: the game's own Update, LateUpdate, damage, melee, noise and jump code
// runs with the local player's buffs, which the first ten sodas give.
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
    /// Drives the game's own player code through the test engine and checks what each buff changes:
    /// movement, jumping, stamina, damage, healing, noise, melee, field of view and light. Each
    /// test opens a fresh lobby with Game.NewLobby, then drinks a soda or adds a buff directly
    /// through Buffs. It runs frames with Engine.Run or Engine.Frame and compares measured values
    /// (distance walked, jump height, health, sprint meter) with a baseline taken before the buff
    /// or with numbers worked out from config values. Config entries changed by a test are put back
    /// in a finally block, because SodaConfig.Instance is shared by every test.
    /// </summary>
    public class BuffTests
    {
        private static SodaConfig C => SodaConfig.Instance;

        /// <summary>
        /// Presses space through the input system, so the jump goes through the game's own input
        /// handling rather than a direct call.
        /// </summary>
        private static void Jump() => InputSystem.Press("<Keyboard>/space");

        // Walks right for half a second; the distance walked.
        private static float Walk(PlayerControllerB p)
        {
            // Walk measures movement along x only, so it is used both for the baseline and after a
            // buff, and the ratio of the two isolates the buff's effect.
            float x = p.transform.position.x;
            p.moveInputVector = new Vector2(1f, 0f);
            Engine.Run(0.5f);
            // Clearing the input stops the player drifting into later measurements taken in the
            // same test.
            p.moveInputVector = Vector2.zero;
            return p.transform.position.x - x;
        }

        // Jumps from the ground; the height reached.
        private static float JumpHeight(PlayerControllerB p)
        {
            // top starts at ground, so a jump that never leaves the ground returns 0 rather than a
            // negative height.
            float ground = p.transform.position.y, top = ground;
            Jump();
            // Samples every one of 120 frames and keeps the highest y, so the result is the peak
            // of the arc, not wherever the player is on the last frame.
            for (int i = 0; i < 120; i++)
            {
                Engine.Frame();
                top = Mathf.Max(top, p.transform.position.y);
            }
            return top - ground;
        }

        private static EnemyAI Listener(Vector3 at)
        {
            // A bare EnemyAI at a chosen point, used as a probe: tests read lastNoiseLoudness,
            // lastNoisePosition or enemyHP from it.
            var e = new GameObject("Listener").AddComponent<EnemyAI>();
            e.transform.position = at;
            return e;
        }

        private static T Weapon<T>(PlayerControllerB p) where T : GrabbableObject
        {
            // The NetworkObject is added and a fresh Item asset set before Spawn and Hold, so the
            // weapon is a spawned network object with non-null itemProperties by the time the
            // player holds it.
            var go = new GameObject(typeof(T).Name);
            go.AddComponent<NetworkObject>();
            T w = go.AddComponent<T>();
            w.itemProperties = ScriptableObject.CreateInstance<Item>();
            go.GetComponent<NetworkObject>().Spawn();
            p.Hold(w);
            return w;
        }

        [Fact]
        public void RedSodaRushIsWhatTheGamesUpdateMovesWithAndIsPutBackAfter()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            // Baselines taken with no buffs, in the same lobby and from the same spot, so the
            // buffed runs below differ only by the buff.
            float walked = Walk(me);
            float jumped = JumpHeight(me);

            Game.Drink("Red soda");
            Assert.True(Buffs.Has(BuffKind.SugarRush));
            // Sugar Rush walks 10% farther in the same half second, matched to 3 decimal places.
            Assert.Equal(walked * 1.1f, Walk(me), 3);
            // 15% more jump: the force is scaled by its root, the height by about 15%.
            Assert.InRange(JumpHeight(me) / jumped, 1.13f, 1.18f);
            // After the buffed walk and jump, the game's fields still hold unbuffed values, so the
            // buff is applied only while the game's code runs and is restored afterwards.
            Assert.Equal(4.6f, me.movementSpeed);
            Assert.Equal(13f, me.jumpForce);
            Assert.Equal(4f, me.climbSpeed);
        }

        [Fact]
        public void StaminaChangeIsRescaledAndDehydrationDrains()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Peach Soda"); // Sugar Mend: refills 15% faster
            me.sprintMeter = 0.5f;
            Engine.Run(1f);
            // Worked: the base refill of 1/15 a second is scaled by 1.15, so 0.5 + 1.15 / 15 ≈
            // 0.5767 after one second.
            Assert.Equal(0.5f + 1.15f / 15f, me.sprintMeter, 3);

            // Sprinting under Adrenaline costs nothing.
            Buffs.Add(BuffKind.Adrenaline, 10f);
            me.isSprinting = true;
            // A small move input is enough for the game to treat him as sprinting and moving.
            me.moveInputVector = new Vector2(0.05f, 0f);
            Engine.Run(0.5f);
            // The meter stays at exactly 0.5767 through half a second of sprinting, so Adrenaline
            // makes the sprint free.
            Assert.Equal(0.5f + 1.15f / 15f, me.sprintMeter, 3);
            me.isSprinting = false;
            me.moveInputVector = Vector2.zero;
            // Adrenaline is removed here, or it would hide the Kosher drain measured below.
            Buffs.Remove(BuffKind.Adrenaline);

            // Kosher Soda dehydrates while drunk: 0.15 a second off the (still faster) refill.
            me.sprintMeter = 0.5f;
            Lobby.Give(me, "Kosher Soda", 0);
            InputSystem.Press("<Mouse>/leftButton");
            Engine.Run(1f);
            // Worked: 0.5 + 0.0767 − 0.15 ≈ 0.4267, accepted within ±0.005.
            Assert.InRange(me.sprintMeter, 0.5f + 1.15f / 15f - 0.15f - 0.005f, 0.5f + 1.15f / 15f - 0.15f + 0.005f);
        }

        [Fact]
        public void DamageIsCutNeverBelowOneAndAdaptedShrugsOffLightningAndQuicksand()
        {
            Game.NewLobby();
            // Landing first, because damage only lands on a moon.
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            C.EquivalenceReduction.Entry.Value = 90f;
            try
            {
                Buffs.Add(BuffKind.Equivalence, 30f);
                me.DamagePlayer(20);
                // Worked: 20 damage cut by 90% leaves 2, so health goes from 100 to 98.
                Assert.Equal(98, me.health);
                me.DamagePlayer(1);
                // 1 damage cut by 90% would be 0.1, but the floor of one point still takes 1,
                // giving 97.
                Assert.Equal(97, me.health);
            }
            finally { C.EquivalenceReduction.Entry.Value = 10f; }
            Buffs.Remove(BuffKind.Equivalence);

            Game.Drink("Climate Soda");
            Assert.True(Buffs.Has(BuffKind.Adapted));
            var storm = new GameObject("Storm").AddComponent<StormyWeather>();
            // One strike on him and one 3 units to his side: neither hurts him, so health stays at
            // 97.
            storm.LightningStrike(me.transform.position, false);
            storm.LightningStrike(me.transform.position + Vector3.right * 3f, false);
            Assert.False(me.isPlayerDead);
            Assert.Equal(97, me.health);
            me.DamagePlayer(10); // any other hit still hurts
            Assert.Equal(87, me.health);

            // Standing on open ground outside the ship, quicksand would take him.
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.size = new Vector3(40f, 1f, 40f);
            // The box is 1 unit tall and centred at −30.5, so its top is at −30 and he stands 0.1
            // above it, well away from the ship.
            ground.transform.position = new Vector3(0f, -30.5f, 0f);
            me.transform.position = new Vector3(0f, -29.9f, 0f);
            // Running 0.2 s lets the game settle and ground him before the quicksand check.
            Engine.Run(0.2f);
            Assert.False(me.CheckConditionsForSinkingInQuicksand());
            Buffs.Remove(BuffKind.Adapted);
            // Same spot and same ground, so the only thing that changes the answer is the Adapted
            // buff.
            Assert.True(me.CheckConditionsForSinkingInQuicksand());

            // A dead player keeps no buffs.
            Buffs.Add(BuffKind.Brawn, 30f);
            // With Equivalence and Adapted gone, 100 damage from 87 health kills him outright; one
            // frame later the buff list must be empty.
            me.DamagePlayer(100);
            Engine.Frame();
            Assert.True(me.isPlayerDead);
            Assert.Empty(Buffs.All);
        }

        [Fact]
        public void SugarCrashFollowsTheRushWhenSwitchedOn()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            // A 2 s rush lets the 2.1 s run below carry it past its end.
            C.RushTime.Entry.Value = 2f;
            try
            {
                Game.Drink("Red soda");
                Engine.Run(2.1f);
                Assert.False(Buffs.Has(BuffKind.SugarRush));
                // The crash starts with its full 20 s as soon as the rush runs out.
                Assert.Equal(20f, Buffs.Get(BuffKind.SugarCrash).length);

                // Another rush takes the crash away; with the crash off, none follows.
                C.SugarCrash.Entry.Value = false;
                Game.Drink("Red soda");
                // A new rush removes the running crash immediately, before the SugarCrash switch
                // is ever consulted.
                Assert.False(Buffs.Has(BuffKind.SugarCrash));
                Engine.Run(2.1f);
                Assert.False(Buffs.Has(BuffKind.SugarRush));
                Assert.False(Buffs.Has(BuffKind.SugarCrash));
            }
            finally
            {
                C.RushTime.Entry.Value = 60f;
                C.SugarCrash.Entry.Value = true;
            }
        }

        [Fact]
        public void PeachSodaHealsInWholePointsAndASecondSwigAddsToWhatIsLeft()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local;
            me.DamagePlayer(90);
            Assert.True(me.criticallyInjured);
            // 10 HP over 10 s heals 1 HP a second.
            C.MendHeal.Entry.Value = 10f;
            C.MendTime.Entry.Value = 10f;
            try
            {
                Game.Drink("Peach Soda");
                Engine.Run(1f);
                // He starts at 10 (100 − 90); after one second he is 11, or 12, but always a whole
                // number.
                Assert.InRange(me.health, 11, 12);
                Game.Drink("Peach Soda");
                Engine.Run(10.5f);
                // Worked: after one second 9 HP of the first swig is still owed; the second adds
                // 10 to that, giving 19; after 10.5 s everything is paid, so 10 + 10 + 10 = 30.
                Assert.Equal(30, me.health);
                Assert.False(me.criticallyInjured);
                Assert.Equal(0.7f, HUDManager.Instance.selfRedCanvasGroup.alpha, 3); // the HUD shows it
            }
            finally
            {
                C.MendHeal.Entry.Value = 35f;
                C.MendTime.Entry.Value = 90f;
            }
        }

        [Fact]
        public void MysterySodaGivesOneOfItsFourBuffsHyponatremiaOnTopAndSometimesACure()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            // With this seed the drink's random choice lands on Swift, and no cure or extra buff
            // comes with it.
            Random.InitState(MysterySwiftSeed);
            Game.Drink("Mystery Soda");
            Assert.Equal(new[] { BuffKind.Swift }, Buffs.All.Select(b => b.kind));
            Assert.Equal(180f, Buffs.Get(BuffKind.Swift).length);
            // Swift alone: speed ×1.2.
            Assert.Equal(1.2f, Buffs.SpeedMul(), 4);

            Random.InitState(MysterySpringSeed);
            Game.Drink("Mystery Soda");
            Assert.True(Buffs.Has(BuffKind.Spring));
            Assert.True(Buffs.Has(BuffKind.Hyponatremia)); // drunk on top of Swift
            // Worked: Spring's 1.25 jump multiplier cut by Hyponatremia's 0.85 gives about 1.0625.
            Assert.Equal(1.25f * 0.85f, Buffs.JumpMul(), 4);

            // A sure cure takes the debuffs and the drunkness away.
            C.GenericCureChance.Entry.Value = 1f;
            try
            {
                me.drunkness = 0.5f;
                Game.Drink("Mystery Soda");
                Assert.False(Buffs.Has(BuffKind.Hyponatremia));
                Assert.Equal(0f, me.drunkness);
                // The cure removes debuffs only; Swift, a boost, stays.
                Assert.True(Buffs.Has(BuffKind.Swift));
            }
            finally { C.GenericCureChance.Entry.Value = 0.08f; }
        }

        /// <summary>
        /// These seeds only produce Swift and Spring while the drink makes the same number and
        /// order of Random draws before choosing; changing that sequence can change which buff each
        /// seed gives.
        /// </summary>
        private const int MysterySwiftSeed = 4, MysterySpringSeed = 2;

        [Fact]
        public void BrawnSwingsHarderAndLightensTheLoad()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Sparkle Soda");
            // One unit in front of him, inside the melee reach.
            var target = Listener(me.transform.position + me.transform.forward);
            target.enemyHP = 10;

            Shovel shovel = Weapon<Shovel>(me);
            InputSystem.Press("<Mouse>/leftButton");
            Assert.Equal(8, target.enemyHP); // force 1, twice as hard
            // The shovel's own force is back at 1 after the swing, so Brawn doubles the hit only
            // while it lands.
            Assert.Equal(1, shovel.shovelHitForce);
            KnifeItem knife = Weapon<KnifeItem>(me);
            InputSystem.Press("<Mouse>/leftButton");
            // The knife takes the target from 8 to 6 in the same way.
            Assert.Equal(6, target.enemyHP);
            Assert.Equal(1, knife.knifeHitForce);

            // Half the weight above 1 counts while the game walks him, and it is back after.
            Lobby.Give(me, "Large axle", 30);
            float carry = me.carryWeight;
            // Worked for an example weight: if carryWeight were 1.4, he walks 4.6 / (1 + 0.4 ×
            // 0.5) × 0.5 ≈ 1.917 in half a second.
            Assert.Equal(4.6f / (1f + (carry - 1f) * 0.5f) * 0.5f, Walk(me), 3);
            // The real carryWeight is unchanged after the walk.
            Assert.Equal(carry, me.carryWeight);
        }

        [Fact]
        public void HushSodaQuietsFootstepsAndDropsAndOtherSilentPlayers()
        {
            Game.NewLobby();
            Lobby.Land(); // the doors open: noises carry
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Hush Soda");
            // One listener at 3 units and one at 12, on either side of the halved hearing range.
            EnemyAI near = Listener(me.transform.position + Vector3.forward * 3f);
            EnemyAI far = Listener(me.transform.position + Vector3.forward * 12f);

            Walk(me); // one footstep: range 17 and loudness 0.4, halved
            Assert.Equal(0.2f, near.lastNoiseLoudness, 4);
            // Worked: halving the range of 17 gives 8.5, so the listener at 12 never hears
            // anything and keeps its zero position.
            Assert.Equal(Vector3.zero, far.lastNoisePosition);
            Assert.Equal(0.5f, me.movementAudio.OneShots.Last().sourceVolume);
            // The one-shot plays at 0.5 while the source's own volume stays at 1, so only each
            // sound is quieted, not the source.
            Assert.Equal(1f, me.movementAudio.volume);

            GrabbableObject axle = Lobby.Give(me, "Large axle", 30);
            me.DiscardHeldObject();
            Engine.Run(0.5f);
            // Dropping the axle reaches the near listener at 0.25.
            Assert.Equal(0.25f, near.lastNoiseLoudness, 4);
            Assert.Equal(0.5f, axle.GetComponent<AudioSource>().OneShots.Last().sourceVolume);

            // Another player is silent through the flag his machine sends.
            PlayerControllerB other = Lobby.Player(1);
            EnemyAI byOther = Listener(other.transform.position + Vector3.back * 3f);
            var w = new FastBufferWriter(16, Allocator.Temp);
            // A ulong of 1 followed by a flag byte of 1 is the layout the plugin's flags message
            // reads; it is handed in as if sent by client 1.
            w.WriteValueSafe(1UL);
            w.WriteValueSafe((byte)1);
            NetworkManager.Singleton.CustomMessagingManager.HandIn("Corwin.Drinkable.Flags", 1UL, w.ToArray());
            other.PlayFootstepServer();
            // The other player's footstep is halved to 0.2, as the local player's was, with no
            // buff on this machine.
            Assert.Equal(0.2f, byOther.lastNoiseLoudness, 4);
        }

        [Fact]
        public void RocketFizzJumpsOnceMoreInMidAirPerLanding()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("Rocket Fizz");
            // Two rounds show the air jump comes back after each landing.
            for (int landing = 0; landing < 2; landing++)
            {
                Jump();
                Engine.Run(0.3f);
                float stamina = me.sprintMeter;
                Jump();
                // The air jump sets his fall speed to 13, the base jumpForce seen in the Red Soda
                // test, and costs 0.08 stamina.
                Assert.Equal(13f, me.fallValue);
                Assert.Equal(stamina - 0.08f, me.sprintMeter, 4);
                Engine.Frame();
                float falling = me.fallValue;
                Jump(); // only one per landing
                Assert.Equal(falling, me.fallValue);
                // Two seconds is enough to land, which re-arms the air jump for the next round.
                Engine.Run(2f);
                Assert.True(me.thisController.isGrounded);
            }
        }

        [Fact]
        public void AceSodaWidensTheViewGentlyAndLightsTheDark()
        {
            Game.NewLobby();
            PlayerControllerB me = Lobby.Local;
            Game.Drink("ACE Soda");
            Engine.Run(0.5f);
            // Half a second after drinking, the view is widened to 78.
            Assert.Equal(78f, me.gameplayCamera.fieldOfView, 3);
            Light light = me.nightVision.transform.parent.Find("Drinkable Sharp Sight").GetComponent<Light>();
            Assert.True(light.enabled);
            Assert.Equal(360f * 6f, light.intensity);
            Assert.Equal(25f, light.range);

            // Setting the time left to 0 ends Sharp Sight on the next frame.
            Buffs.SetLeft(Buffs.Get(BuffKind.SharpSight), 0f);
            Engine.Run(0.2f); // eased back at 30 degrees a second
            // Worked: 78 − 0.2 × 30 = 72, and the light goes out at once.
            Assert.Equal(72f, me.gameplayCamera.fieldOfView, 3);
            Assert.False(light.enabled);
            Engine.Run(0.3f);
            // 0.3 s more would give 63, but easing stops at 66.
            Assert.Equal(66f, me.gameplayCamera.fieldOfView, 3);
        }

        [Fact]
        public void SodaGivesItsBuff()
        {
            Game.NewLobby();
            Game.Drink("Bolt Cola");
            // One plain mapping from soda to buff: Bolt Cola gives Web Rush for 90 s.
            Assert.Equal(90f, Buffs.Get(BuffKind.WebRush).length);
        }
    }
}
