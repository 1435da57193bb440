using System;
using System.Linq;
using System.Threading.Tasks;
using Fusion;
using UnityEngine;

namespace ProjectDual.Net
{
    /// <summary>
    /// Starts and holds the Fusion runner (AppRoot.I.Net). Single-player matches (AI, tutorial,
    /// campaign) run in GameMode.Single and the caller loads the battle itself; ranked matches join
    /// a Shared session by name, and OnPlayersReady fires once both players are in, so the lobby
    /// loads the battle through the runner.
    /// </summary>
    public class NetRunnerController : MonoBehaviour
    {
        private const int SharedPlayerCount = 2;

        [SerializeField] private bool log = true;

        public NetworkRunner Runner { get; private set; }

        public event Action OnMatchStarted;
        public event Action<string> OnMatchFailed;
        public event Action<int, int> OnPlayerCountChanged;
        public event Action OnPlayersReady;

        private int _lastPlayerCount = -1;
        private bool _readyRaised;

        public Task<bool> StartSinglePlayerAsync()
            => StartAsync(GameMode.Single, "AI_" + Guid.NewGuid().ToString("N"));

        public Task<bool> StartSharedSessionAsync(string sessionName)
            => StartAsync(GameMode.Shared, sessionName);

        private async Task<bool> StartAsync(GameMode mode, string sessionName)
        {
            await ShutdownAsync();

            var go = new GameObject("NetworkRunner");
            Runner = go.AddComponent<NetworkRunner>();
            _lastPlayerCount = -1;
            _readyRaised = false;

            var result = await Runner.StartGame(new StartGameArgs
            {
                GameMode = mode,
                SessionName = sessionName,
                PlayerCount = mode == GameMode.Shared ? SharedPlayerCount : 1,
            });

            if (!result.Ok)
            {
                if (log) Debug.LogWarning($"[NetRunnerController] StartGame failed: {result.ShutdownReason} {result.ErrorMessage}");
                await ShutdownAsync();
                OnMatchFailed?.Invoke(result.ShutdownReason.ToString());
                return false;
            }

            if (log) Debug.Log($"[NetRunnerController] {mode} session started: {sessionName}");
            OnMatchStarted?.Invoke();
            return true;
        }

        /// <summary>Stops the running session, if any, and drops its runner.</summary>
        public async Task ShutdownAsync()
        {
            var runner = Runner;
            Runner = null;
            if (runner != null)
                await runner.Shutdown();
        }

        private void Update()
        {
            if (Runner == null || !Runner.IsRunning || Runner.GameMode != GameMode.Shared)
                return;

            int count = Runner.ActivePlayers.Count();
            if (count != _lastPlayerCount)
            {
                _lastPlayerCount = count;
                OnPlayerCountChanged?.Invoke(count, SharedPlayerCount);
            }

            if (!_readyRaised && count >= SharedPlayerCount)
            {
                _readyRaised = true;
                if (log) Debug.Log("[NetRunnerController] All players joined");
                OnPlayersReady?.Invoke();
            }
        }
    }
}
