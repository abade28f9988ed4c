// Stand-in for the networking library: a single player who hosts, so IsServer is true;
// Spawn marks a NetworkObject spawned and Despawn destroys it.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; internal set; }
        public bool IsServer => true;
        void Awake() => Singleton = this;
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong nextId;
        public bool IsSpawned { get; private set; }
        public ulong NetworkObjectId { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            IsSpawned = true;
            NetworkObjectId = ++nextId;
            foreach (NetworkBehaviour behaviour in GetComponents<NetworkBehaviour>()) behaviour.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Called by NetworkObject.Spawn, before it returns.</summary>
        public virtual void OnNetworkSpawn() { }
    }
}
