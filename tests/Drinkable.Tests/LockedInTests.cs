// Focus Fizz's Locked In: the scanner and its wave reach farther, hands work faster, and traps
// don't notice a Locked In player.
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Drinkable.Tests
{
    public class LockedInTests
    {
        /// <summary>
        /// Returns a world point the given number of meters straight ahead of the local player's
        /// camera, where the tests place objects so that his view and the interact key find them.
        /// </summary>
        private static Vector3 Ahead(float meters)
        {
            Transform eye = Lobby.Local.gameplayCamera.transform;
            return eye.position + eye.forward * meters;
        }

        private static bool Scans(ScanNodeProperties node)
        {
            // Waiting first lets the previous call's scan run out, so two calls in a row can't
            // fall inside one cooldown. The result is whether this new scan picked up the node.
            Engine.Run(0.5f); // the scanner's cooldown
            InputSystem.Press("<Mouse>/rightButton");
            return HUDManager.Instance.scannedNodes.Contains(node);
        }

        // Seconds from pressing (or holding) the interact key until done() is true.
        private static float TimeUntil(System.Func<bool> done, bool hold)
        {
            if (hold) InputSystem.Hold("<Keyboard>/e");
            else InputSystem.Press("<Keyboard>/e");
            // The loop ends on done() or after 3 s, so an action that never finishes returns about
            // 3 instead of hanging. A held key is released only after the wait.
            float start = Time.time;
            while (!done() && Time.time - start < 3f) Engine.Frame();
            if (hold) InputSystem.Release("<Keyboard>/e");
            return Time.time - start;
        }

        /// <summary>
        /// Builds a 0.5 m box on the interactable layer 1.5 m ahead with a trigger that needs a 1 s
        /// hold, then times the hold until onInteract fires. The box is destroyed and a frame is
        /// run so it can't stand in the way of the next measurement.
        /// </summary>
        private static float HoldTime()
        {
            var go = new GameObject("Lever") { layer = LayerMask.NameToLayer("InteractableObject") };
            go.transform.position = Ahead(1.5f);
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
            var trigger = go.AddComponent<InteractTrigger>();
            trigger.holdInteraction = true;
            trigger.timeToHold = 1f;
            bool used = false;
            trigger.onInteract.AddListener(_ => used = true);
            float t = TimeUntil(() => used, true);
            Object.Destroy(go);
            Engine.Frame();
            return t;
        }

        /// <summary>
        /// Spawns the item list's Flashlight 1.5 m ahead and times one press until it is held.
        /// Despawning it afterwards empties the hand for the next grab.
        /// </summary>
        private static float GrabTime()
        {
            Item flashlight = StartOfRound.Instance.allItemsList.itemsList.Find(i => i.itemName == "Flashlight");
            var item = Object.Instantiate(flashlight.spawnPrefab, Ahead(1.5f), Quaternion.identity).GetComponent<GrabbableObject>();
            float t = TimeUntil(() => item.isHeld, false);
            Lobby.Local.DespawnHeldObject();
            Engine.Frame();
            return t;
        }

        [Fact]
        public void FocusFizzReachesFartherAndSpeedsUpHands()
        {
            Game.NewLobby();
            var node = new GameObject("Far").AddComponent<ScanNodeProperties>();
            node.requiresLineOfSight = false;
            node.transform.position = Ahead(17f); // past its 13 m range
            Assert.False(Scans(node));
            Assert.Equal(30f, HUDManager.Instance.scanWaveMaxRadius);
            // These unbuffed timings are the baselines that the Locked In checks divide by.
            float hold = HoldTime(), grab = GrabTime();

            // The drink goes into slot 0 and the left click uses it. The buff is only checked
            // after 3.4 s, giving the drinking time to finish.
            Lobby.Give(Lobby.Local, "Focus Fizz", 0);
            InputSystem.Press("<Mouse>/leftButton");
            Engine.Run(3.4f);
            Assert.True(Buffs.Has(BuffKind.LockedIn));

            Assert.True(Scans(node));                                        // 13 m + 50%
            Assert.Equal(75f, HUDManager.Instance.scanWaveMaxRadius);        // 30 m + 150%
            // The node's own maxRange stays 13 even though it is now scanned at 17 m, so the
            // longer reach is not written into the node.
            Assert.Equal(13, node.maxRange);
            // The hold must take the baseline divided by 1.5, within 50 ms either way: a 1.0 s
            // baseline allows 0.617 to 0.717 s. The grab only has to beat the baseline divided by
            // 1.4.
            Assert.InRange(HoldTime(), hold / 1.5f - 0.05f, hold / 1.5f + 0.05f);
            Assert.True(GrabTime() < grab / 1.4f);
        }

        /// <summary>
        /// Hands in a flag message as if another player's machine had sent it: his client id, then
        /// one flags byte. This sets his Locked In state without him drinking anything.
        /// </summary>
        private static void Flag(ulong player, byte flags)
        {
            using var w = new FastBufferWriter(16, Allocator.Temp);
            w.WriteValueSafe(player);
            w.WriteValueSafe(flags);
            NetworkManager.Singleton.CustomMessagingManager.HandIn("Corwin.Drinkable.Flags", player, w.ToArray());
        }

        /// <summary>
        /// Puts a turret with a 1 m detection range on the player, runs 0.2 s and returns the mode
        /// it reached. Detection means it never noticed him; Charging means it did.
        /// </summary>
        private static TurretMode TurretAt(PlayerControllerB p)
        {
            var turret = new GameObject("Turret").AddComponent<Turret>();
            turret.transform.position = p.transform.position;
            turret.detectionRange = 1f;
            Engine.Run(0.2f);
            TurretMode mode = turret.turretMode;
            Object.Destroy(turret.gameObject);
            Engine.Frame();
            return mode;
        }

        [Fact]
        public void TrapsIgnoreALockedInPlayerAndCatchOthers()
        {
            Game.NewLobby();
            Lobby.Land();
            PlayerControllerB me = Lobby.Local, mate = Lobby.Player(1);
            var mine = new GameObject("Mine").AddComponent<Landmine>();
            var spikes = new GameObject("Spikes").AddComponent<SpikeRoofTrap>();

            // The local player is Locked In through the buff and the mate through a flag message,
            // so both the local path and the remote path are covered.
            Buffs.Add(BuffKind.LockedIn, 60f);
            Flag(mate.playerClientId, Flags.Locked);
            Assert.Equal(TurretMode.Detection, TurretAt(me));
            Assert.Equal(TurretMode.Detection, TurretAt(mate));
            // A landmine is set off by stepping on and then off it, so both calls are needed
            // before hasExploded can show that nothing happened.
            mine.OnTriggerEnter(me.thisController);
            mine.OnTriggerExit(me.thisController);
            Assert.False(mine.hasExploded);
            spikes.OnTriggerStay(me.thisController);
            Assert.False(me.isPlayerDead);

            // With both buffs cleared, the mate's turret and the mine must catch them again, which
            // shows that Locked In was what kept them safe.
            Buffs.Remove(BuffKind.LockedIn);
            Flag(mate.playerClientId, 0);
            Assert.Equal(TurretMode.Charging, TurretAt(mate));
            mine.OnTriggerEnter(me.thisController);
            mine.OnTriggerExit(me.thisController);
            Assert.True(mine.hasExploded);
        }
    }
}
