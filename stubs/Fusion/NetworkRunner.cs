// Stand-in for Photon Fusion 2's NetworkRunner: a local runner standing in for the game's server.
// StartGame runs a session in GameMode.Single or GameMode.Shared with the local player (PlayerRef 1, the
// master client, state authority of the scene objects); in Shared mode one remote player (PlayerRef 2)
// joins after 1 s of simulation and sends nothing (SimulateRemotePlayerLeft makes it leave: the test hook).
// Each frame (EngineLoop.BeforeUpdate) a running runner advances Tick at TickRate 60 by the accumulated
// Time.deltaTime (at most 10 ticks a frame) and calls FixedUpdateNetwork on each spawned NetworkBehaviour;
// after Update (EngineLoop.AfterUpdate) it calls Render. LoadScene loads through SceneManager (at the end of
// the frame) and on the next frame, after the scene's Start calls, spawns its NetworkObjects (Spawned), then
// raises OnSceneLoadDone. Reliable data to the local player arrives at the start of the next frame; to
// anyone else it goes nowhere. Shutdown raises OnShutdown, then Despawned on each object. A runner
// destroyed with its GameObject, and every runner at EngineLoop.Reset, stops at once without callbacks.
// Tick starts at Time.realtimeSinceStartup counted at TickRate (the host's loop runs in real time), so, as
// with a real runner, the tick a scene spawns at depends on when its session started.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fusion
{
    /// <summary>What LoadScene returns: done once the scene is loaded and its objects spawned; awaitable.</summary>
    public readonly struct NetworkSceneAsyncOp
    {
        private readonly TaskCompletionSource<bool> _done;
        internal NetworkSceneAsyncOp(TaskCompletionSource<bool> done) { _done = done; }
        public bool IsValid => _done != null;
        public bool IsDone => _done == null || _done.Task.IsCompleted;
        public TaskAwaiter GetAwaiter() => ((Task)_done?.Task ?? Task.CompletedTask).GetAwaiter();
    }

    public class NetworkRunner : MonoBehaviour
    {
        /// <summary>
        /// The tick rate is fixed at 60 here, while a real runner takes its tick rate from the
        /// project's network configuration.
        /// </summary>
        private const int Rate = 60;
        private const int MaxTicksPerFrame = 10;
        private static readonly List<NetworkRunner> _running = new List<NetworkRunner>();

        private enum RunState { Idle, Running, Stopped }
        private RunState _state;
        private readonly List<INetworkRunnerCallbacks> _callbacks = new List<INetworkRunnerCallbacks>();
        private readonly List<PlayerRef> _players = new List<PlayerRef>();
        private readonly List<NetworkObject> _spawned = new List<NetworkObject>();
        private readonly Dictionary<PlayerRef, NetworkObject> _playerObjects = new Dictionary<PlayerRef, NetworkObject>();
        private readonly List<(PlayerRef from, ReliableKey key, byte[] data)> _reliable = new List<(PlayerRef, ReliableKey, byte[])>();
        private double _accumulator;
        private bool _localJoinRaised;
        private int _remoteJoinTick;
        private uint _lastId;
        private int _loadingIndex = -1;
        private TaskCompletionSource<bool> _loadingDone;
        private Scene? _loadedScene;
        private SessionInfo _session;

        internal string SessionName;
        internal int MaxPlayers;
        internal bool SessionOpen, SessionVisible;
        internal int PlayerCountNow => _players.Count;

        static NetworkRunner()
        {
            EngineLoop.BeforeUpdate += () => { foreach (var r in _running.ToArray()) r.SimulateFrame(); };
            EngineLoop.AfterUpdate += () => { foreach (var r in _running.ToArray()) r.RenderFrame(); };
            EngineLoop.Resetting += () => { foreach (var r in _running.ToArray()) r.Stop(ShutdownReason.Ok, false); _running.Clear(); };
        }

        // ---------------------------------------------------------------- state

        public bool IsRunning => _state == RunState.Running;
        public GameMode GameMode { get; private set; }
        public bool IsServer => IsRunning && GameMode == GameMode.Single;
        public bool IsClient => IsRunning && GameMode == GameMode.Shared;
        /// <summary>The local player is the master client in both modes.</summary>
        public bool IsSharedModeMasterClient => IsRunning;
        public PlayerRef LocalPlayer { get; private set; }
        public IEnumerable<PlayerRef> ActivePlayers => _players.ToArray();
        public SessionInfo SessionInfo => _session ??= new SessionInfo(this);
        public Tick Tick { get; private set; }
        public int TickRate => Rate;
        public float DeltaTime => 1f / Rate;

        public bool IsPlayerValid(PlayerRef player) => IsRunning && _players.Contains(player);
        public bool Exists(NetworkObject obj) => obj != null && obj._spawned && obj.Runner == this;
        public void SetPlayerObject(PlayerRef player, NetworkObject obj)
        {
            if (obj == null) _playerObjects.Remove(player); else _playerObjects[player] = obj;
        }
        public NetworkObject GetPlayerObject(PlayerRef player) => TryGetPlayerObject(player, out var obj) ? obj : null;
        public bool TryGetPlayerObject(PlayerRef player, out NetworkObject obj)
        {
            if (_playerObjects.TryGetValue(player, out obj) && Exists(obj)) return true;
            obj = null;
            return false;
        }

        public void AddCallbacks(params INetworkRunnerCallbacks[] callbacks)
        {
            foreach (var cb in callbacks)
                if (cb != null && !_callbacks.Contains(cb)) _callbacks.Add(cb);
        }

        public void RemoveCallbacks(params INetworkRunnerCallbacks[] callbacks)
        {
            foreach (var cb in callbacks) _callbacks.Remove(cb);
        }

        // ---------------------------------------------------------------- start / stop

        public Task<StartGameResult> StartGame(StartGameArgs args)
        {
            if (this == null) return Result(ShutdownReason.Error, "The runner's GameObject was destroyed");
            if (_state != RunState.Idle)
                return Result(IsRunning ? ShutdownReason.AlreadyRunning : ShutdownReason.Error,
                              IsRunning ? "The runner is already running" : "A runner that was shut down can't be started again");
            // Only these two modes run here; the real runner also starts in the Server, Host,
            // Client and AutoHostOrClient modes, which this stub turns away with InvalidArguments.
            if (args.GameMode != GameMode.Single && args.GameMode != GameMode.Shared)
                return Result(ShutdownReason.InvalidArguments, $"GameMode.{args.GameMode} is not supported by the local runner (Single and Shared only)");

            _state = RunState.Running;
            GameMode = args.GameMode;
            SessionName = string.IsNullOrEmpty(args.SessionName) ? Guid.NewGuid().ToString() : args.SessionName;
            MaxPlayers = GameMode == GameMode.Single ? 1 : Math.Max(2, args.PlayerCount ?? 2);
            SessionOpen = args.IsOpen ?? true;
            SessionVisible = args.IsVisible ?? true;
            Tick = (int)(Time.realtimeSinceStartup * Rate);
            _accumulator = 0;
            LocalPlayer = PlayerRef.FromEncoded(1);
            _players.Add(LocalPlayer);
            if (GameMode == GameMode.Shared) _remoteJoinTick = Tick.Raw + Rate;
            AddCallbacks(GetComponents<INetworkRunnerCallbacks>());
            if (transform.parent == null) DontDestroyOnLoad(gameObject);
            _running.Add(this);
            SceneManager.sceneLoaded += OnUnitySceneLoaded;
            Debug.Log($"[Fusion] Runner started: {GameMode} session '{SessionName}', local player {LocalPlayer}");

            if (args.Scene.HasValue && args.Scene.Value.SceneCount > 0 && args.Scene.Value[0].IsValid)
            {
                var scene = args.Scene.Value[0];
                var active = SceneManager.GetActiveScene();
                if (active.isLoaded && active.buildIndex == scene.AsIndex)
                {
                    BeginLoad(scene.AsIndex);
                    _loadedScene = active;
                }
                else LoadScene(scene);
            }
            try { args.OnGameStarted?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
            // The task is already complete when it is returned, and no connection is made; a real
            // runner's StartGame task completes only once the session has started, after
            // connecting in the networked modes.
            return Result(ShutdownReason.Ok, null);
        }

        private static Task<StartGameResult> Result(ShutdownReason reason, string error)
        {
            if (error != null) Debug.LogWarning("[Fusion] StartGame failed: " + error);
            return Task.FromResult(new StartGameResult { ShutdownReason = reason, ErrorMessage = error });
        }

        public Task Shutdown(bool destroyGameObject = true, ShutdownReason shutdownReason = ShutdownReason.Ok, bool forceShutdownProcedure = false)
        {
            if (IsRunning)
            {
                Debug.Log($"[Fusion] Runner shutdown: {shutdownReason}");
                Stop(shutdownReason, true);
            }
            if (destroyGameObject && this != null) Destroy(gameObject);
            return Task.CompletedTask;
        }

        /// <summary>Stops the session: OnShutdown to the listeners, then Despawned on each object (when callbacks is set).</summary>
        internal void Stop(ShutdownReason reason, bool callbacks)
        {
            if (_state != RunState.Running) return;
            _state = RunState.Stopped;
            _running.Remove(this);
            SceneManager.sceneLoaded -= OnUnitySceneLoaded;
            if (callbacks) Raise(cb => cb.OnShutdown(this, reason));
            foreach (var obj in _spawned.ToArray())
            {
                if (callbacks) DespawnNow(obj, false);
                else Detach(obj);
            }
            _spawned.Clear(); _players.Clear(); _playerObjects.Clear(); _callbacks.Clear(); _reliable.Clear();
            _loadingDone?.TrySetResult(false);
            _loadingDone = null; _loadingIndex = -1; _loadedScene = null; _remoteJoinTick = 0;
            LocalPlayer = PlayerRef.None;
        }

        // Unity message (found by reflection): a runner destroyed while running stops at once, without callbacks.
        private void OnDestroy() => Stop(ShutdownReason.Ok, false);

        // ---------------------------------------------------------------- players (Shared mode)

        /// <summary>Test hook: the Shared mode remote player (PlayerRef 2) leaves the session (OnPlayerLeft). False if it is not in the session.</summary>
        public bool SimulateRemotePlayerLeft()
        {
            var remote = PlayerRef.FromEncoded(2);
            if (!IsRunning || GameMode != GameMode.Shared) return false;
            _remoteJoinTick = 0;
            if (!_players.Remove(remote)) return false;
            _playerObjects.Remove(remote);
            Raise(cb => cb.OnPlayerLeft(this, remote));
            return true;
        }

        // ---------------------------------------------------------------- frame

        private void SimulateFrame()
        {
            if (!IsRunning) return;
            if (!_localJoinRaised)
            {
                _localJoinRaised = true;
                Raise(cb => cb.OnPlayerJoined(this, LocalPlayer));
            }
            if (_loadedScene.HasValue) FinishLoad();
            var arrived = _reliable.ToArray();
            _reliable.Clear();
            foreach (var (from, key, data) in arrived)
                if (IsRunning) Raise(cb => cb.OnReliableDataReceived(this, from, key, new ArraySegment<byte>(data)));

            _accumulator += Time.deltaTime;
            double dt = 1.0 / Rate;
            for (int steps = 0; IsRunning && _accumulator >= dt - 1e-6; steps++)
            {
                if (steps == MaxTicksPerFrame) { _accumulator = 0; break; }
                _accumulator -= dt;
                Tick = Tick.Raw + 1;
                if (_remoteJoinTick > 0 && Tick.Raw >= _remoteJoinTick)
                {
                    _remoteJoinTick = 0;
                    var remote = PlayerRef.FromEncoded(2);
                    _players.Add(remote);
                    Raise(cb => cb.OnPlayerJoined(this, remote));
                }
                ForEachBehaviour(b => b.FixedUpdateNetwork());
            }
        }

        private void RenderFrame()
        {
            if (IsRunning) ForEachBehaviour(b => b.Render());
        }

        private void ForEachBehaviour(Action<NetworkBehaviour> call)
        {
            foreach (var obj in _spawned.ToArray())
                foreach (var b in obj._behaviours.ToArray())
                {
                    if (!IsRunning || !obj._spawned || obj.Runner != this || b == null || !b.isActiveAndEnabled) continue;
                    try { call(b); } catch (Exception e) { Debug.LogException(e); }
                }
        }

        private void Raise(Action<INetworkRunnerCallbacks> call)
        {
            foreach (var cb in _callbacks.ToArray())
            {
                if (cb is UnityEngine.Object o && o == null) continue;
                try { call(cb); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---------------------------------------------------------------- reliable data

        public void SendReliableDataToPlayer(PlayerRef player, ReliableKey key, byte[] data)
        {
            // Data for any player other than the local one is dropped here, whereas a real runner
            // sends it over the network to that player.
            if (!IsRunning || data == null || player != LocalPlayer) return;
            _reliable.Add((LocalPlayer, key, (byte[])data.Clone()));
        }

        // ---------------------------------------------------------------- scenes

        public NetworkSceneAsyncOp LoadScene(SceneRef sceneRef, LoadSceneMode loadSceneMode = LoadSceneMode.Single,
                                             LocalPhysicsMode localPhysicsMode = LocalPhysicsMode.None, bool setActiveOnLoad = false)
        {
            if (!IsRunning) { Debug.LogError("[Fusion] LoadScene: the runner is not running"); return default; }
            if (!sceneRef.IsValid || sceneRef.AsIndex >= SceneManager.sceneCountInBuildSettings)
            {
                Debug.LogError($"[Fusion] LoadScene: {sceneRef} is not in the build list");
                return default;
            }
            if (_loadingDone != null && _loadingIndex == sceneRef.AsIndex && !_loadedScene.HasValue) return new NetworkSceneAsyncOp(_loadingDone);
            var op = BeginLoad(sceneRef.AsIndex);
            // The scene is loaded straight through SceneManager, and localPhysicsMode and
            // setActiveOnLoad are ignored; a real runner loads through its scene manager, which
            // applies both.
            SceneManager.LoadScene(sceneRef.AsIndex, loadSceneMode);
            return op;
        }

        private NetworkSceneAsyncOp BeginLoad(int buildIndex)
        {
            _loadingDone?.TrySetResult(false);
            _loadingIndex = buildIndex;
            _loadedScene = null;
            _loadingDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var op = new NetworkSceneAsyncOp(_loadingDone);
            Raise(cb => cb.OnSceneLoadStart(this));
            return op;
        }

        private void OnUnitySceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (IsRunning && _loadingDone != null && scene.buildIndex == _loadingIndex) _loadedScene = scene;
        }

        /// <summary>On the frame after the load (after the scene's Start calls, as in the engine): spawn, then OnSceneLoadDone.</summary>
        private void FinishLoad()
        {
            var scene = _loadedScene.Value;
            var done = _loadingDone;
            _loadedScene = null; _loadingDone = null; _loadingIndex = -1;
            SpawnSceneObjects(scene);
            done?.TrySetResult(true);
            Raise(cb => cb.OnSceneLoadDone(this));
        }

        /// <summary>Spawns the scene's NetworkObjects (inactive ones too): all are attached first, then Spawned is called.</summary>
        private void SpawnSceneObjects(Scene scene)
        {
            var objs = new List<NetworkObject>();
            foreach (var root in scene.GetRootGameObjects())
            {
                foreach (var obj in root.GetComponentsInChildren<NetworkObject>(true))
                    if (!obj._spawned) { Attach(obj, PlayerRef.None, true); objs.Add(obj); }
                foreach (var b in root.GetComponentsInChildren<NetworkBehaviour>(true))
                    if (b.Object == null) Debug.LogWarning($"[Fusion] {b.GetType().Name} on '{b.name}' has no NetworkObject: not spawned");
            }
            foreach (var obj in objs) CallSpawned(obj);
        }

        private void Attach(NetworkObject obj, PlayerRef inputAuthority, bool sceneObject)
        {
            obj.Runner = this;
            obj.Id = new NetworkId { Raw = ++_lastId };
            obj.StateAuthority = LocalPlayer;
            obj.InputAuthority = inputAuthority;
            obj.IsSceneObject = sceneObject;
            obj._spawned = true;
            obj.CollectBehaviours();
            foreach (var b in obj._behaviours) { b.Runner = this; b.Object = obj; }
            _spawned.Add(obj);
        }

        private void CallSpawned(NetworkObject obj)
        {
            foreach (var b in obj._behaviours.ToArray())
            {
                if (!IsRunning || !obj._spawned || b == null) return;
                try { b.Spawned(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---------------------------------------------------------------- despawn

        /// <summary>Despawns the object (Despawned on its behaviours) and destroys its GameObject.</summary>
        public void Despawn(NetworkObject obj)
        {
            if (!Exists(obj)) return;
            DespawnNow(obj, true);
            Destroy(obj.gameObject);
        }

        internal void DespawnNow(NetworkObject obj, bool hasState)
        {
            if (!_spawned.Remove(obj)) return;
            foreach (var b in obj._behaviours.ToArray())
            {
                if (b == null) continue;
                try { b.Despawned(this, hasState); } catch (Exception e) { Debug.LogException(e); }
            }
            Detach(obj);
        }

        private void Detach(NetworkObject obj)
        {
            _spawned.Remove(obj);
            obj._spawned = false;
            obj.Runner = null;
            foreach (var b in obj._behaviours) if (!ReferenceEquals(b, null)) b.Runner = null;
            foreach (var kv in new List<KeyValuePair<PlayerRef, NetworkObject>>(_playerObjects))
                if (kv.Value == obj) _playerObjects.Remove(kv.Key);
        }
    }
}
