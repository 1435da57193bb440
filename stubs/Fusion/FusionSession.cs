// Stand-in for Photon Fusion 2's session types: GameMode, StartGameArgs/StartGameResult, ShutdownReason,
// SessionInfo, INetworkRunnerCallbacks with its argument types, the scene manager / object provider
// interfaces StartGameArgs names, and Fusion.Sockets' address and reason types. No network is involved:
// the session is the local runner (see NetworkRunner.cs).
using System;
using System.Collections.Generic;
using Fusion.Sockets;

namespace Fusion.Sockets
{
    public struct NetAddress
    {
        /// <summary>
        /// Always prints the same fixed text because no address exists here, while Fusion's
        /// NetAddress stands for an actual network endpoint.
        /// </summary>
        public override string ToString() => "[NetAddress:local]";
    }

    public enum NetConnectFailedReason { Timeout = 1, ServerFull = 2, ServerRefused = 3 }

    public enum NetDisconnectReason { Unknown, Requested, Timeout, ByRemote, SequenceOutOfBounds, SendWindowFull }
}

namespace Fusion
{
    public enum GameMode { Single = 1, Shared, Server, Host, Client, AutoHostOrClient }

    public enum ShutdownReason
    {
        Ok, Error, IncompatibleConfiguration, ServerInRoom, DisconnectedByPluginLogic, GameClosed, GameNotFound,
        MaxCcuReached, InvalidRegion, GameIdAlreadyExists, GameIsFull, InvalidAuthentication, CustomAuthenticationFailed,
        AuthenticationTicketExpired, PhotonCloudTimeout, AlreadyRunning, InvalidArguments, HostMigration,
        ConnectionTimeout, ConnectionRefused, OperationTimeout, OperationCanceled,
    }

    /// <summary>Loads scenes for a runner; the stand-in runner loads through SceneManager itself, so an instance passed is kept and not called.</summary>
    public interface INetworkSceneManager { }

    /// <summary>Makes instances for Spawn; kept if passed, not called.</summary>
    public interface INetworkObjectProvider { }

    public struct StartGameArgs
    {
        public GameMode GameMode;
        public string SessionName;
        public NetworkSceneInfo? Scene;
        public INetworkSceneManager SceneManager;
        public INetworkObjectProvider ObjectProvider;
        public int? PlayerCount;
        public bool? IsOpen;
        public bool? IsVisible;
        public string CustomLobbyName;
        public byte[] ConnectionToken;
        public Action<NetworkRunner> OnGameStarted;
    }

    public class StartGameResult
    {
        public bool Ok => ShutdownReason == ShutdownReason.Ok;
        public ShutdownReason ShutdownReason { get; internal set; }
        public string ErrorMessage { get; internal set; }
        public string StackTrace { get; internal set; }
        public override string ToString() => Ok ? "[StartGameResult: Ok]" : $"[StartGameResult: {ShutdownReason} {ErrorMessage}]";
    }

    /// <summary>The running session, read live from its runner.</summary>
    public class SessionInfo
    {
        private readonly NetworkRunner _runner;
        internal SessionInfo(NetworkRunner runner) { _runner = runner; }
        public bool IsValid => _runner != null && _runner.IsRunning;
        public string Name => IsValid ? _runner.SessionName : null;
        public int PlayerCount => IsValid ? _runner.PlayerCountNow : 0;
        public int MaxPlayers => IsValid ? _runner.MaxPlayers : 0;
        public bool IsOpen => IsValid && _runner.SessionOpen;
        public bool IsVisible => IsValid && _runner.SessionVisible;
        /// <summary>
        /// Fixed to "local" while running, while in Fusion this is the Photon region the session
        /// runs in.
        /// </summary>
        public string Region => IsValid ? "local" : null;
        public override string ToString() => $"[SessionInfo: {Name} {PlayerCount}/{MaxPlayers} valid={IsValid}]";
    }

    public class HostMigrationToken
    {
        public GameMode GameMode { get; internal set; }
    }

    public struct SimulationMessagePtr { }

    public struct NetworkInput { }

    public class NetworkRunnerCallbackArgs
    {
        public class ConnectRequest
        {
            public NetAddress RemoteAddress { get; internal set; }
        }
    }

    /// <summary>What a runner tells its listeners (AddCallbacks, or components on the runner's GameObject).</summary>
    public interface INetworkRunnerCallbacks
    {
        void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player);
        void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player);
        void OnPlayerJoined(NetworkRunner runner, PlayerRef player);
        void OnPlayerLeft(NetworkRunner runner, PlayerRef player);
        void OnInput(NetworkRunner runner, NetworkInput input);
        void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input);
        void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason);
        void OnConnectedToServer(NetworkRunner runner);
        void OnDisconnectedFromServer(NetworkRunner runner, NetDisconnectReason reason);
        void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token);
        void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason);
        void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message);
        void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList);
        void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data);
        void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken);
        void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data);
        void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, ReliableKey key, float progress);
        void OnSceneLoadDone(NetworkRunner runner);
        void OnSceneLoadStart(NetworkRunner runner);
    }
}
