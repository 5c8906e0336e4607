// Stand-in for LethalLib (content library): network prefabs made at load time and registered
// with the network manager.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules {
    public static class NetworkPrefabs {
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        private static GameObject container;
        private static NetworkManager registeredWith;

        /// <summary>
        /// A new prefab with a NetworkObject. It sits under an inactive holder kept across scenes,
        /// so it never wakes up itself; its copies do.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject CreateNetworkPrefab(string name) {
            if (container == null) {
                container = new GameObject("LethalLibNetworkPrefabContainer");
                container.SetActive(false);
                container.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(container);
            }
            var prefab = new GameObject(name);
            prefab.hideFlags = HideFlags.HideAndDontSave;
            prefab.transform.SetParent(container.transform, false);
            var netObj = prefab.AddComponent<NetworkObject>();
            netObj.GlobalObjectIdHash = Hash(Assembly.GetCallingAssembly().GetName().Name + name);
            prefabs.Add(prefab);
            if (NetworkManager.Singleton != null && registeredWith == NetworkManager.Singleton)
                NetworkManager.Singleton.AddNetworkPrefab(prefab);
            return prefab;
        }

        /// <summary>Registers every prefab with a network manager that hasn't got them yet.</summary>
        internal static void RegisterPending() {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm == registeredWith) return;
            registeredWith = nm;
            foreach (var prefab in prefabs)
                if (prefab != null) nm.AddNetworkPrefab(prefab);
        }

        private static uint Hash(string text) {
            byte[] bytes = MD5.HashData(Encoding.UTF8.GetBytes(text));
            return System.BitConverter.ToUInt32(bytes, 0);
        }
    }
}
