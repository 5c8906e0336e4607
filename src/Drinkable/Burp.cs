/*
 * Runs the burp key for the local player. Start grants a BigBurp buff whose count holds the burps
 * left, and the key's callback spends one through TryBurp. Each burp plays here first and then
 * goes out as a named message. A client sends it only to the server, which plays it and relays it
 * to everyone, and every receiver skips a message naming its own player. Happen is the shared end
 * point that plays the sound and hands the player to Pals. Init must run before the key works, and
 * Register must run before messages can arrive.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace Drinkable
{
    internal static class Burp
    {
        /// <summary>
        /// Name the handler is registered under and the messages are sent with, so it must be the
        /// same on every machine.
        /// </summary>
        private const string Msg = "Fizzwright.Drinkable.Burp";
        private static InputAction action;
        private static float nextBurp;
        private static SodaConfig C { get { return SodaConfig.Instance; } }
        /// <summary>
        /// Shows the action's first binding in brackets, falls back to R before Init has built the
        /// action, and uses a generic phrase if reading the binding throws.
        /// </summary>
        internal static string KeyName { get { try { return "[" + (action != null ? action.GetBindingDisplayString(0) : "R") + "]"; } catch { return "[the burp key]"; } } }

        internal static void Init()
        {
            try
            {
                var bind = SodaConfig.Instance.BurpKey.Value;
                // A blank BurpKey setting falls back to the keyboard R key; any other value is
                // trimmed and used as an Input System binding path, and an exception anywhere here
                // is only logged.
                action = new InputAction("Drinkable Burp", InputActionType.Button,
                                        string.IsNullOrWhiteSpace(bind) ? "<Keyboard>/r" : bind.Trim());
                action.performed += _ => TryBurp();
                action.Enable();
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Burp key: " + e.Message); }
        }

        internal static void Register(CustomMessagingManager cmm) => cmm.RegisterNamedMessageHandler(Msg, OnBurp);

        // The big belch grants a few burps, used from the key.
        internal static void Start()
        {
            // Removed first so that Add starts the buff over from a full timer and count.
            Buffs.Remove(BuffKind.BigBurp);
            var b = Buffs.Add(BuffKind.BigBurp, C.BurpTime.Value);
            // Burps below 1 are raised to 1, so a setting of 0 still grants one burp. If Add
            // returns null, no count is set and the key does nothing.
            if (b != null) b.count = Mathf.Max(1, C.Burps.Value);           // remaining burps (buff count)
            try { HUDManager.Instance.DisplayTip("Belch Cola", "Press " + KeyName +
                " to burp (" + Mathf.Max(1, C.Burps.Value) + " burps).", false, false, "LC_Tip1"); } catch { }
        }

        internal static void Tick() { }                                     // nothing held now

        private static void TryBurp()
        {
            try
            {
                var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                var b = Buffs.Get(BuffKind.BigBurp);
                // The key is ignored without a local player or burps left, or while the player is
                // dead, not in control, typing, at the terminal, in the quick menu or inside the
                // cooldown.
                if (p == null || b == null || b.count <= 0 || p.isPlayerDead || !p.isPlayerControlled
                    || p.isTypingChat || p.inTerminalMenu
                    || (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen)
                    || Time.time < nextBurp) return;
                // The cooldown is clamped at zero; with 1.5, a burp at time 10 allows the next one
                // at 11.5.
                nextBurp = Time.time + Mathf.Max(0f, C.BurpCooldown.Value);
                b.count--;
                if (b.count <= 0) Buffs.Remove(BuffKind.BigBurp);          // the last burp ends it
                // Centipedes holding us on the neck let go when we burp.
                foreach (var c in Object.FindObjectsOfType<CentipedeAI>())
                {
                    if (c != null && c.clingingToPlayer == p && !c.isEnemyDead) c.ReactBehaviourToBeingHurt();
                }
                // Called directly because OnBurp drops messages that name the local player.
                Happen(p.playerClientId);                                   // here first
                Send(p.playerClientId);                                     // then on the other clients
            }
            catch (System.Exception e) { BuffPatches.Once("burp", e); }
        }

        // Tells the others; the server passes it on to everyone.
        private static void Send(ulong player)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null || !nm.IsListening) return;
            // 16 bytes leave room for the single 8-byte client id.
            using (var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(ref player);
                // The host sends to everyone at once; a client sends only to the server, whose
                // OnBurp relays it. With unreliable delivery, a lost message skips that burp on
                // the machines that miss it.
                if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(Msg, w, NetworkDelivery.Unreliable);
                else nm.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w, NetworkDelivery.Unreliable);
            }
        }
        private static void OnBurp(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out ulong player);
                var nm = NetworkManager.Singleton;
                // Only the server relays, and never a message whose sender is itself. The copy
                // the relay hands to the server itself plays it here.
                if (nm.IsServer && sender != nm.LocalClientId) { Send(player); return; }    // pass it on
                var me = GameNetworkManager.Instance?.localPlayerController;
                if (me != null && me.playerClientId == player) return;          // the burper did it already
                Happen(player);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Burp message: " + e.Message); }
        }

        // The belch itself: the sound, and the bugs and lizards it reaches.
        private static void Happen(ulong playerId)
        {
            var sor = StartOfRound.Instance;
            // An id past the end of the player array is ignored.
            if (sor == null || playerId >= (ulong)sor.allPlayerScripts.Length) return;
            var p = sor.allPlayerScripts[playerId];
            // Pitch is near 1 when GameSounds.OwnBurp is set, and lowered to about two thirds
            // otherwise.
            GameSounds.At(p, GameSounds.Burp, 1f,
                GameSounds.OwnBurp ? Random.Range(0.94f, 1.04f) : Random.Range(0.62f, 0.72f));
            Pals.Burped(p, C.BurpRange.Value, C.BurpScare.Value);
        }
    }
}
