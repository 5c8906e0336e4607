// Stand-in for FrailtyPlus (injury mod): shares a player's health with the other machines.
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;

namespace Frailty.Manager {
    public static class HealthSync {
        private const string Msg = "Frailty.HealthSync";
        private static CustomMessagingManager registeredOn;

        /// <summary>Registers the handler on each new messaging manager.</summary>
        internal static void Register() {
            var nm = NetworkManager.Singleton;
            var cmm = nm != null ? nm.CustomMessagingManager : null;
            if (cmm == null || cmm == registeredOn) return;
            registeredOn = cmm;
            cmm.RegisterNamedMessageHandler(Msg, OnHealth);
        }

        /// <summary>Sends the player's health: to everyone from the host, to the host from a client.</summary>
        public static void Send(PlayerControllerB player) {
            Register();
            var nm = NetworkManager.Singleton;
            if (player == null || nm == null || nm.CustomMessagingManager == null) return;
            Write(nm, player.playerClientId, player.health);
        }

        private static void Write(NetworkManager nm, ulong id, int health) {
            using var w = new FastBufferWriter(16, Allocator.Temp);
            w.WriteValueSafe(id);
            w.WriteValueSafe(health);
            if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(Msg, w, NetworkDelivery.Reliable);
            else nm.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
        }

        private static void OnHealth(ulong sender, FastBufferReader r) {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int health);
            var nm = NetworkManager.Singleton;
            var start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null || id >= (ulong)start.allPlayerScripts.Length) return;
            var p = start.allPlayerScripts[id];
            // This machine's own player keeps the health it has.
            if (p != null && (GameNetworkManager.Instance == null || p != GameNetworkManager.Instance.localPlayerController))
                p.health = health;
            // The host passes a client's health on to everyone.
            if (nm != null && nm.IsServer && sender != nm.LocalClientId) Write(nm, id, health);
        }
    }
}
