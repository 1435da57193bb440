// Stand-in for Photon Fusion 2's NetworkObject, SimulationBehaviour and NetworkBehaviour: a NetworkObject
// is spawned by the local runner (scene objects when the runner loads their scene) and owns the
// NetworkBehaviours on its GameObject and children; the runner calls Spawned, FixedUpdateNetwork each tick,
// Render each frame and Despawned. A spawned object destroyed with its GameObject is despawned first.
using System.Collections.Generic;
using UnityEngine;

namespace Fusion
{
    public sealed class NetworkObject : MonoBehaviour
    {
        internal readonly List<NetworkBehaviour> _behaviours = new List<NetworkBehaviour>();
        internal bool _spawned;

        public NetworkRunner Runner { get; internal set; }
        public NetworkId Id { get; internal set; }
        public PlayerRef StateAuthority { get; internal set; }
        public PlayerRef InputAuthority { get; internal set; }
        public bool IsSceneObject { get; internal set; }
        /// <summary>Spawned on a running runner.</summary>
        public bool IsValid => _spawned && Runner != null && Runner.IsRunning;
        public bool HasStateAuthority => IsValid && StateAuthority.IsRealPlayer && StateAuthority == Runner.LocalPlayer;
        public bool HasInputAuthority => IsValid && InputAuthority.IsRealPlayer && InputAuthority == Runner.LocalPlayer;
        public override string ToString() => $"{name} {Id}";

        /// <summary>The NetworkBehaviours this object owns: on its GameObject and children, up to a nested NetworkObject.</summary>
        internal void CollectBehaviours()
        {
            _behaviours.Clear();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.GetComponentInParent<NetworkObject>(true) == this) _behaviours.Add(b);
        }

        // Unity message (found by reflection): a spawned object destroyed with its GameObject is despawned.
        private void OnDestroy()
        {
            if (_spawned && Runner != null) Runner.DespawnNow(this, true);
        }
    }

    /// <summary>A script the runner simulates: FixedUpdateNetwork each tick, Render each frame.</summary>
    public abstract class SimulationBehaviour : MonoBehaviour
    {
        public NetworkRunner Runner { get; internal set; }
        public virtual void FixedUpdateNetwork() { }
        public virtual void Render() { }
    }

    public abstract class NetworkBehaviour : SimulationBehaviour
    {
        public NetworkObject Object { get; internal set; }
        public bool HasStateAuthority => Object != null && Object.HasStateAuthority;
        public bool HasInputAuthority => Object != null && Object.HasInputAuthority;
        public virtual void Spawned() { }
        public virtual void Despawned(NetworkRunner runner, bool hasState) { }
    }
}
