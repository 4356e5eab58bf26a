// Unity.Netcode stand-in: NetworkObject (spawn/despawn through the host's spawn table), NetworkBehaviour
// and NetworkObjectReference. A plain stand-in, not Unity Netcode.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        private static ulong lastId;
        private NetworkBehaviour[] behaviours = Array.Empty<NetworkBehaviour>();

        public bool AutoObjectParentSync = true;
        public bool DontDestroyWithOwner;
        /// <summary>Given at Spawn (from 1; 0 is never an object's id).</summary>
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; } = NetworkManager.ServerClientId;

        /// <summary>True while the spawn table maps this object's id to it (a clone of a spawned object is not spawned).</summary>
        public bool IsSpawned =>
            NetworkManager.Singleton?.SpawnManager != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && ReferenceEquals(o, this);
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>Server only: gives the object a new id, puts it in the spawn table and calls OnNetworkSpawn.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || !net.IsServer) throw new InvalidOperationException("Only a listening server can spawn " + name);
            if (IsSpawned) throw new InvalidOperationException(name + " is already spawned");
            NetworkObjectId = ++lastId;
            OwnerClientId = NetworkManager.ServerClientId;
            net.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (NetworkBehaviour b in behaviours) b.OnNetworkSpawn();
        }

        /// <summary>Takes the object out of the spawn table, calls OnNetworkDespawn and destroys it when asked.</summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException(name + " is not spawned");
            Unspawn();
            if (destroy) Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        private void Unspawn()
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (NetworkBehaviour b in behaviours) if (b != null) b.OnNetworkDespawn();
        }

        /// <summary>Destroying a spawned object despawns it.</summary>
        internal void OnStandInDestroyed()
        {
            if (IsSpawned) Unspawn();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        /// <summary>The NetworkObject on this GameObject or its nearest parent that has one.</summary>
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => LiveObject is NetworkObject o && o.IsOwner;
        public bool IsSpawned => LiveObject is NetworkObject o && o.IsSpawned;
        public ulong NetworkObjectId => LiveObject is NetworkObject o ? o.NetworkObjectId : 0;
        public ulong OwnerClientId => LiveObject is NetworkObject o ? o.OwnerClientId : NetworkManager.ServerClientId;
        /// <summary>NetworkObject, or a plain null when there is none (or it was destroyed).</summary>
        private NetworkObject LiveObject => NetworkObject is NetworkObject o && o != null ? o : null;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    /// <summary>A spawned object by id, as RPCs carry it.</summary>
    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException(networkObject.name + " must be spawned before it is referenced");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject)
            : this(gameObject == null ? throw new ArgumentNullException(nameof(gameObject)) : gameObject.GetComponent<NetworkObject>()) { }

        /// <summary>Finds the object in the spawn table (false when it is gone).</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            NetworkSpawnManager spawns = (networkManager ?? NetworkManager.Singleton)?.SpawnManager;
            return spawns != null && spawns.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
        public static implicit operator NetworkObject(NetworkObjectReference reference) => reference.TryGet(out NetworkObject o) ? o : null;
        public static implicit operator GameObject(NetworkObjectReference reference) => reference.TryGet(out NetworkObject o) ? o.gameObject : null;
    }
}
