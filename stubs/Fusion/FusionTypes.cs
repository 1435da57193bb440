// Stand-in for Photon Fusion 2's value types and attributes: PlayerRef, SceneRef, NetworkSceneInfo, Tick,
// TickTimer, NetworkArray<T> (copies share one store), ReliableKey, NetworkId, RpcInfo, and the
// [Networked]/[Rpc]/[RpcTarget] attributes, which are plain metadata here: a [Networked] member is a plain
// auto-property and an [Rpc] method is called directly and runs on this peer.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace Fusion
{
    /// <summary>Marks a struct that may live in networked state.</summary>
    public interface INetworkStruct { }

    /// <summary>A player in the session; None (0) is no player. The local player is 1, the Shared mode remote player 2.</summary>
    public struct PlayerRef : INetworkStruct, IEquatable<PlayerRef>
    {
        private int _encoded;
        public static PlayerRef None => default;
        public static PlayerRef FromEncoded(int encoded) => new PlayerRef { _encoded = encoded };
        public int PlayerId => _encoded;
        public int RawEncoded => _encoded;
        public bool IsRealPlayer => _encoded > 0;
        public bool IsNone => _encoded == 0;
        public static bool operator ==(PlayerRef a, PlayerRef b) => a._encoded == b._encoded;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a._encoded != b._encoded;
        public bool Equals(PlayerRef other) => _encoded == other._encoded;
        public override bool Equals(object obj) => obj is PlayerRef p && p._encoded == _encoded;
        public override int GetHashCode() => _encoded;
        public override string ToString() => IsNone ? "[Player:None]" : $"[Player:{_encoded}]";
    }

    /// <summary>A scene of the build list, by index; None is not a scene.</summary>
    public struct SceneRef : IEquatable<SceneRef>
    {
        private uint _raw; // index + 1
        public static SceneRef None => default;
        public static SceneRef FromIndex(int index) => new SceneRef { _raw = index < 0 ? 0u : (uint)index + 1u };
        public uint RawValue => _raw;
        public bool IsValid => _raw != 0;
        public bool IsIndex => _raw != 0;
        public int AsIndex => (int)_raw - 1;
        public static bool operator ==(SceneRef a, SceneRef b) => a._raw == b._raw;
        public static bool operator !=(SceneRef a, SceneRef b) => a._raw != b._raw;
        public bool Equals(SceneRef other) => _raw == other._raw;
        public override bool Equals(object obj) => obj is SceneRef s && s._raw == _raw;
        public override int GetHashCode() => (int)_raw;
        public override string ToString() => IsValid ? $"[Scene:{AsIndex}]" : "[Scene:None]";
    }

    /// <summary>The scenes a session starts with (StartGameArgs.Scene); a SceneRef converts to one.</summary>
    public struct NetworkSceneInfo
    {
        private SceneRef[] _scenes;
        public int SceneCount => _scenes?.Length ?? 0;
        public SceneRef this[int index] => _scenes[index];
        public bool AddSceneRef(SceneRef sceneRef, LoadSceneMode loadSceneMode = LoadSceneMode.Single,
                                LocalPhysicsMode localPhysicsMode = LocalPhysicsMode.None, bool activeOnLoad = false)
        {
            if (!sceneRef.IsValid) return false;
            var list = new List<SceneRef>(_scenes ?? Array.Empty<SceneRef>()) { sceneRef };
            _scenes = list.ToArray();
            return true;
        }
        public static implicit operator NetworkSceneInfo(SceneRef sceneRef)
        {
            var info = new NetworkSceneInfo();
            info.AddSceneRef(sceneRef);
            return info;
        }
    }

    /// <summary>A simulation tick number.</summary>
    public readonly struct Tick : IEquatable<Tick>
    {
        public readonly int Raw;
        public Tick(int raw) { Raw = raw; }
        public static implicit operator int(Tick t) => t.Raw;
        public static implicit operator Tick(int raw) => new Tick(raw);
        public bool Equals(Tick other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is Tick t && t.Raw == Raw;
        public override int GetHashCode() => Raw;
        public override string ToString() => $"[Tick:{Raw}]";
    }

    /// <summary>A timer that ends at a target tick of the runner; default (None) is not running.</summary>
    public struct TickTimer : INetworkStruct
    {
        private int _target;
        public static TickTimer None => default;
        public bool IsRunning => _target > 0;
        public int? TargetTick => _target > 0 ? _target : (int?)null;

        public static TickTimer CreateFromTicks(NetworkRunner runner, int ticks)
            => runner == null || !runner.IsRunning ? default : new TickTimer { _target = runner.Tick.Raw + ticks };
        public static TickTimer CreateFromSeconds(NetworkRunner runner, float delayInSeconds)
            => runner == null ? default : CreateFromTicks(runner, (int)Math.Ceiling(Math.Round(delayInSeconds * (double)runner.TickRate, 4)));

        public bool Expired(NetworkRunner runner) => runner != null && runner.IsRunning && _target > 0 && runner.Tick.Raw >= _target;
        public bool ExpiredOrNotRunning(NetworkRunner runner) => !IsRunning || Expired(runner);
        public int? RemainingTicks(NetworkRunner runner)
            => runner == null || !runner.IsRunning || _target <= 0 ? (int?)null : Math.Max(0, _target - runner.Tick.Raw);
        public float? RemainingTime(NetworkRunner runner)
        {
            var ticks = RemainingTicks(runner);
            return ticks.HasValue ? ticks.Value * runner.DeltaTime : (float?)null;
        }
        public override string ToString() => IsRunning ? $"[TickTimer:{_target}]" : "[TickTimer:None]";
    }

    /// <summary>A fixed-length networked array: a struct over one shared store, so every copy sees the same elements.</summary>
    public readonly struct NetworkArray<T> : IEnumerable<T>
    {
        private readonly T[] _store;
        public NetworkArray(int length) { _store = new T[length]; }
        public int Length => _store?.Length ?? 0;
        public T Get(int index) => Store[index];
        public T Set(int index, T value) => Store[index] = value;
        public T this[int index] { get => Store[index]; set => Store[index] = value; }
        public T[] ToArray() => (T[])(_store?.Clone() ?? Array.Empty<T>());
        public void CopyFrom(T[] source, int sourceOffset, int sourceCount) => Array.Copy(source, sourceOffset, Store, 0, sourceCount);
        public void Clear() { if (_store != null) Array.Clear(_store, 0, _store.Length); }
        private T[] Store => _store ?? throw new InvalidOperationException("NetworkArray<" + typeof(T).Name + "> has no store (default value)");
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_store ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The 16-byte key sent with reliable data.</summary>
    public struct ReliableKey
    {
        private int _k0, _k1, _k2, _k3;
        public static ReliableKey FromInts(int key0 = 0, int key1 = 0, int key2 = 0, int key3 = 0)
            => new ReliableKey { _k0 = key0, _k1 = key1, _k2 = key2, _k3 = key3 };
        public void GetInts(out int key0, out int key1, out int key2, out int key3) { key0 = _k0; key1 = _k1; key2 = _k2; key3 = _k3; }
        public override string ToString() => $"[ReliableKey:{_k0},{_k1},{_k2},{_k3}]";
    }

    /// <summary>The id a spawned NetworkObject gets; default is not valid.</summary>
    public struct NetworkId : IEquatable<NetworkId>
    {
        public uint Raw;
        public bool IsValid => Raw != 0;
        public static bool operator ==(NetworkId a, NetworkId b) => a.Raw == b.Raw;
        public static bool operator !=(NetworkId a, NetworkId b) => a.Raw != b.Raw;
        public bool Equals(NetworkId other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is NetworkId n && n.Raw == Raw;
        public override int GetHashCode() => (int)Raw;
        public override string ToString() => $"[Id:{Raw}]";
    }

    // ---------------------------------------------------------------- attributes (metadata only)

    /// <summary>Networked state; here the member is a plain auto-property.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class NetworkedAttribute : Attribute { }

    [Flags] public enum RpcSources { StateAuthority = 1, InputAuthority = 2, Proxies = 4, All = StateAuthority | InputAuthority | Proxies }
    [Flags] public enum RpcTargets { StateAuthority = 1, InputAuthority = 2, Proxies = 4, All = StateAuthority | InputAuthority | Proxies }

    /// <summary>An RPC; here the method is called directly and runs on this peer.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RpcAttribute : Attribute
    {
        public RpcSources Sources { get; }
        public RpcTargets Targets { get; }
        public RpcAttribute() : this(RpcSources.All, RpcTargets.All) { }
        public RpcAttribute(RpcSources sources, RpcTargets targets) { Sources = sources; Targets = targets; }
    }

    /// <summary>Marks the PlayerRef parameter of an RPC that names its target player.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RpcTargetAttribute : Attribute { }

    /// <summary>What an RPC knows of its call; a direct call passes default (Source = PlayerRef.None).</summary>
    public struct RpcInfo
    {
        public Tick Tick;
        public PlayerRef Source;
        public bool IsInvokeLocal;
        public override string ToString() => $"[RpcInfo Source={Source} Tick={Tick.Raw}]";
    }
}
