// Stand-in for Unity Netcode for GameObjects: the network manager (a host by default, switchable
// to a client), spawned network objects, network behaviours and named messages. Nothing goes over
// a wire: messages for this machine are handled at once, the rest wait in CustomMessagingManager.Outbox.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public const ulong ServerClientId = 0;

        public bool IsServer { get; private set; } = true;
        public bool IsHost { get; private set; } = true;
        public bool IsClient { get; private set; } = true;
        public bool IsListening { get; private set; } = true;
        public ulong LocalClientId { get; private set; } = ServerClientId;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();

        // A network manager woke; this machine started as a client; another client joined the host.
        public static event Action<NetworkManager> OnInstantiated;
        public event Action OnClientStarted;
        public event Action<ulong> OnClientConnectedCallback;

        readonly List<ulong> connected = new List<ulong> { ServerClientId };
        // Every client id in the session: the server's, this machine's and the others'.
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;

        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        void Awake()
        {
            if (Singleton == null) Singleton = this;
            OnInstantiated?.Invoke(this);
        }

        void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        // Stand-in: (re)starts the session as host; a new session gets a new messaging manager.
        public bool StartHost()
        {
            // This returns true even when a session is already running, where Netcode refuses and
            // returns false. Neither start here raises OnClientConnectedCallback, which Netcode
            // raises for the host's own id and on a client once it connects.
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            connected.Clear();
            connected.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        // Stand-in: (re)starts the session as a client with the given id, connected to the host.
        public bool StartClient(ulong localClientId)
        {
            IsServer = IsHost = false;
            IsClient = IsListening = true;
            LocalClientId = localClientId;
            connected.Clear();
            connected.Add(ServerClientId);
            if (localClientId != ServerClientId) connected.Add(localClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            OnClientStarted?.Invoke();
            return true;
        }

        // Stand-in: another client joins the session.
        public void ConnectClient(ulong id)
        {
            if (connected.Contains(id)) return;
            connected.Add(id);
            OnClientConnectedCallback?.Invoke(id);
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            var no = prefab.GetComponent<NetworkObject>();
            if (no == null) throw new Exception("The network prefab " + prefab.name + " has no NetworkObject");
            foreach (var p in NetworkConfig.Prefabs.Prefabs)
            {
                var other = p.Prefab != null ? p.Prefab.GetComponent<NetworkObject>() : null;
                if (other != null && other.GlobalObjectIdHash == no.GlobalObjectIdHash) return;
            }
            NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabList Prefabs = new NetworkPrefabList();
    }

    // The network manager's prefab list (the engine's own class has a name the plugin can't import twice).
    public class NetworkPrefabList
    {
        readonly List<NetworkPrefab> list = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => list;
        public void Add(NetworkPrefab prefab) => list.Add(prefab);
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong nextId = 1;
    }

    public class NetworkObject : MonoBehaviour
    {
        /// <summary>
        /// This is a plain field that stays 0 unless set, where Netcode generates a hash for each
        /// prefab. Here, prefabs left at 0 look alike, and AddNetworkPrefab keeps only the first.
        /// </summary>
        public uint GlobalObjectIdHash;
        // Session state: a copy of a spawned object starts unspawned.
        [NonSerialized] ulong id;
        [NonSerialized] bool spawned;
        [NonSerialized] ulong owner;

        public ulong NetworkObjectId => id;
        public bool IsSpawned => spawned;
        public ulong OwnerClientId => owner;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening) throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            id = nm.SpawnManager.nextId++;
            owner = NetworkManager.ServerClientId;
            spawned = true;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            // Every NetworkBehaviour below this object gets the call, even one under a nested
            // NetworkObject, where Netcode calls only those whose nearest NetworkObject is this
            // one. The same holds for OnNetworkDespawn in Despawn.
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only server can despawn objects");
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            spawned = false;
            if (destroy) Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only the server can change ownership");
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            // Only the id changes and no behaviour is told, where Netcode calls OnLostOwnership
            // and OnGainedOwnership.
            owner = newOwnerClientId;
        }

        void OnDestroy()
        {
            var nm = NetworkManager;
            // Destroying a spawned object only drops it from SpawnedObjects, with no
            // OnNetworkDespawn call. Netcode despawns it first and runs that hook.
            if (IsSpawned && nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && o == this)
                nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            spawned = false;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public class NotServerException : Exception { public NotServerException(string m) : base(m) { } }
    public class NotListeningException : Exception { public NotListeningException(string m) : base(m) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string m) : base(m) { } }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // Stand-in: one message sent to another machine.
        public sealed class SentMessage
        {
            public string Name;
            public ulong ClientId;
            public byte[] Data;
            public NetworkDelivery Delivery;
        }

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        // Stand-in: messages sent to other clients, in send order.
        public readonly List<SentMessage> Outbox = new List<SentMessage>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!manager.IsServer) throw new NotServerException("Only the server can send a named message to all clients");
            SendNamedMessage(messageName, manager.ConnectedClientsIds, messageStream, networkDelivery);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Send(messageName, clientId, messageStream.ToArray(), networkDelivery);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var data = messageStream.ToArray();
            foreach (var id in new List<ulong>(clientIds)) Send(messageName, id, data, networkDelivery);
        }

        void Send(string name, ulong clientId, byte[] data, NetworkDelivery delivery)
        {
            if (!manager.IsListening) return;
            if (clientId == manager.LocalClientId) Handle(name, manager.LocalClientId, data);
            else Outbox.Add(new SentMessage { Name = name, ClientId = clientId, Data = data, Delivery = delivery });
        }

        // Stand-in: delivers a message here as if client fromClientId had sent it.
        public void HandIn(string name, ulong fromClientId, byte[] data) => Handle(name, fromClientId, data);

        void Handle(string name, ulong sender, byte[] data)
        {
            if (!handlers.TryGetValue(name, out var handler)) return;
            using var reader = new FastBufferReader(data, Allocator.None);
            handler(sender, reader);
        }
    }
}

namespace Unity.Netcode.Components
{
    // Syncs a transform over the network in the engine; here it only marks the object.
    public class NetworkTransform : NetworkBehaviour { }
}
