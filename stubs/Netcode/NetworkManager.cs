// Unity.Netcode stand-in: NetworkManager as one host that is server and client at once (client id 0),
// its spawn table and named messages. A plain stand-in, not Unity Netcode.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct NetworkTime
    {
        public double Time { get; }
        public NetworkTime(double time) => Time = time;
    }

    public class NetworkTransport
    {
        /// <summary>Round trip to a client in ms; zero, as every client is this process.</summary>
        public ulong GetCurrentRtt(ulong clientId) => 0;
    }

    public class NetworkConfig
    {
        /// <summary>Prefabs that may be spawned over the network (filled by LethalLib's NetworkPrefabs).</summary>
        public List<GameObject> Prefabs { get; } = new List<GameObject>();
        public NetworkTransport NetworkTransport { get; set; } = new NetworkTransport();
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    /// <summary>Named messages: one handler per name; a message sent to this host reaches its handler at once.</summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>Only this host's own client (id 0) exists; messages to other ids are dropped.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId != manager.LocalClientId || !manager.IsListening || !handlers.TryGetValue(messageName, out var handler)) return;
            using var reader = new FastBufferReader(messageStream, Allocator.Temp);
            handler(manager.LocalClientId, reader);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong client in manager.ConnectedClientsIds.ToArray()) SendNamedMessage(messageName, client, messageStream, networkDelivery);
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private readonly List<ulong> clients = new List<ulong>();

        /// <summary>The last NetworkManager added to a GameObject (cleared when it is destroyed).</summary>
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId => ServerClientId;
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        /// <summary>Both exist only while the host runs (a new pair per session).</summary>
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public NetworkTime ServerTime => new NetworkTime(Time.time);

        internal void OnStandInAdded() => Singleton = this;

        internal void OnStandInDestroyed()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Starts this process as server and its own client 0; false when already running.</summary>
        public bool StartHost()
        {
            if (IsListening) return false;
            IsServer = IsClient = IsHost = IsListening = true;
            clients.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            return true;
        }

        /// <summary>Despawns (and destroys) every spawned object and ends the session.</summary>
        public void Shutdown()
        {
            if (!IsListening) return;
            foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values.ToArray())
                if (o != null && o.IsSpawned) o.Despawn(true);
            IsServer = IsClient = IsHost = IsListening = false;
            clients.Clear();
            CustomMessagingManager = null;
            SpawnManager = null;
        }
    }
}
