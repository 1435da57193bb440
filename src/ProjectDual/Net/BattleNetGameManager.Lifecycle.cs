/*
 * Runs the match lifecycle of a networked two-player card battle on Fusion. It places joining
 * players into two slots and rebuilds the turn order, and when a player leaves it either ends the
 * match or passes the turn on. Shutdown and disconnect lead either to the lobby or to a win
 * result. Spawned sets up host state (HP, energy, boards, decks, timers, action queue); clients
 * ask for their hand and send their deck. FixedUpdateNetwork drives hand sync, card resolution,
 * lobby return, AI and turn timeout each tick, and Render resyncs board views when a board hash
 * changes. A turn ends in two steps: EndTurnInternal enqueues turn-end work and sets
 * _pendingTurnTransition, and CompleteTurnTransition, called once the queue finishes, moves to the
 * next player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Firebase.Functions;
using Fusion;
using Fusion.Sockets;
using ProjectDual.ActionQueue;
using ProjectDual.Cards;
using ProjectDual.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ProjectDual.Net
{
    public partial class BattleNetGameManager : NetworkBehaviour, IActionQueueContext, INetworkRunnerCallbacks, CardEffectExecutor.IGameContext
    {
        /// <summary>
        /// Walks _turnOrder cyclically: with order [A, B] and current B, idx 1 gives (1 + 1) % 2 =
        /// 0, so A is returned; an empty order yields PlayerRef.None.
        /// </summary>
        private PlayerRef GetNextPlayer(PlayerRef current)
        {
            if (_turnOrder.Count <= 0) return PlayerRef.None;

            int idx = _turnOrder.IndexOf(current);
            // A player not in the order, including PlayerRef.None, restarts at the first entry
            // instead of failing.
            if (idx < 0) return _turnOrder[0];

            int nextIdx = (idx + 1) % _turnOrder.Count;
            return _turnOrder[nextIdx];
        }
        
        // ★★★ NetworkRunnerCallbacks 구현 ★★★
        
        public void OnPlayerJoined(NetworkRunner runner, PlayerRef player)
        {
            // Only the state authority assigns slots; on clients joins change nothing here.
            if (!Object.HasStateAuthority) return;

            // The first joiner fills Player0 and a different second joiner fills Player1; a third
            // joiner or a repeated Player0 leaves both slots as they are, but the turn order is
            // still rebuilt.
            if (Player0 == PlayerRef.None)
            {
                Player0 = player;
            }
            else if (Player1 == PlayerRef.None && player != Player0)
            {
                Player1 = player;
            }

            RebuildTurnOrderFromPlayers();

            if (ActivePlayer == PlayerRef.None) ActivePlayer = Player0;

            // When the deck already exists as Player1 arrives, the hand is not sent now;
            // FixedUpdateNetwork adds up _pendingHandSyncTimer until PendingHandSyncDelay and then
            // sends it.
            if (_deckInited && player == Player1)
            {
                _pendingHandSyncForPlayer1 = true;
                _pendingHandSyncTimer = 0f;
                if (log) Debug.Log($"[OnPlayerJoined] Will send hand to {player} after {PendingHandSyncDelay}s delay");
            }

            if (log) Debug.Log($"[BattleNetGameManager] OnPlayerJoined: {player} (order={_turnOrder.Count}) Active={ActivePlayer}");
        }

        public void OnPlayerLeft(NetworkRunner runner, PlayerRef player)
        {
            // Slot and turn bookkeeping is done by the state authority only.
            if (!Object.HasStateAuthority) return;

            // Captured before the slots shift, because ActivePlayer is compared against the player
            // who just left.
            bool wasActive = (player == ActivePlayer);

            // If Player0 leaves, Player1 moves into slot 0, so slot 0 stays filled while anyone
            // remains.
            if (player == Player0)
            {
                Player0 = Player1;
                Player1 = PlayerRef.None;
            }
            else if (player == Player1)
            {
                Player1 = PlayerRef.None;
            }

            RebuildTurnOrderFromPlayers();

            if (log) Debug.LogWarning($"[BattleNetGameManager] OnPlayerLeft: {player} (order={_turnOrder.Count})");

            // After the match has ended, slots are still updated, but no winner is named and the
            // turn is not moved.
            if (MatchEnded) return;

            // If the rebuilt order holds a single player, that player wins; for example, with
            // order [A, B] and B leaving, the order becomes [A] and EndMatchInternal(A) is called.
            if (_turnOrder.Count == 1)
            {
                EndMatchInternal(_turnOrder[0], $"Opponent left: {player}");
                return;
            }

            // If the leaver held the turn and the match goes on, the turn goes to the first
            // remaining entry with a fresh timer, or to None when nobody remains.
            if (wasActive)
            {
                ActivePlayer = _turnOrder.Count > 0 ? _turnOrder[0] : PlayerRef.None;
                StartNewTurnTimer();
            }
        }

        public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason)
        {
            // A match that ended normally goes to the lobby. If HandleDisconnectMidMatch already
            // marked the match as a disconnect, the call falls through and returns at its guard,
            // so the result screen stays up.
            if ((MatchEnded || _matchEndedLocally) && !LastMatchWasDisconnect)
            {
                LoadLobbyLocal($"Shutdown: {shutdownReason}");
                return;
            }

            // In single player there is no opponent to lose, so the scene just returns to the
            // lobby.
            if (IsSinglePlayer)
            {
                LoadLobbyLocal($"Shutdown(SP): {shutdownReason}");
                return;
            }

            // ★★★ 수정: 상대 이탈 시 결과 화면 표시 ★★★
            HandleDisconnectMidMatch($"Shutdown: {shutdownReason}");
        }

        /// <summary>
        /// Uses the same three-way choice as OnShutdown: lobby after a normal end, lobby in single
        /// player, otherwise the mid-match disconnect path.
        /// </summary>
        public void OnDisconnectedFromServer(NetworkRunner runner, NetDisconnectReason reason)
        {
            if ((MatchEnded || _matchEndedLocally) && !LastMatchWasDisconnect)
            {
                LoadLobbyLocal($"Disconnected: {reason}");
                return;
            }

            if (IsSinglePlayer)
            {
                LoadLobbyLocal($"Disconnected(SP): {reason}");
                return;
            }

            // ★★★ 수정: 상대 이탈 시 결과 화면 표시 ★★★
            HandleDisconnectMidMatch($"Disconnected: {reason}");
        }
        
        // ★★★ 수정: 상대 이탈 시 결과 화면 이벤트로 처리 ★★★
        private void HandleDisconnectMidMatch(string reason)
        {
            // Shutdown and disconnect callbacks can both fire for one loss of connection; this
            // flag lets only the first one act.
            if (_matchEndedLocally) return;
            _matchEndedLocally = true;

            // 아직 게임이 시작되지 않았으면 (Lobby 단계) 그냥 Lobby로 이동
            if (CurrentPhase != GamePhase.Playing && CurrentPhase != GamePhase.Mulligan)
            {
                if (log) Debug.LogWarning($"[GM] Disconnect before match start ({CurrentPhase}): {reason}");
                LoadLobbyLocal(reason);
                return;
            }

            // 게임 중 이탈 = 승리
            LastMatchWasDisconnect = true;
            if (log) Debug.LogWarning($"[GM] ★ Opponent disconnect mid-match → granting win | reason={reason}");

            // UI에 승리 이벤트 발행 (DisplayResultUI가 처리)
            var localState = LocalPlayerState.Instance;
            // The win is announced only if the local state exists and has not already ended its
            // match; otherwise the lobby is loaded instead of a second result.
            if (localState != null && !localState.IsMatchEnded)
            {
                localState.NotifyMatchEnded(didIWin: true);
            }
            else
            {
                // LocalPlayerState가 없으면 fallback으로 로비 이동
                if (log) Debug.LogError("[GM] LocalPlayerState not found for disconnect handling → fallback to lobby");
                LoadLobbyLocal(reason);
            }
        }

        // Connection / Input / Session 관련 콜백 (미사용이지만 인터페이스 구현 필수)
        public void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token) { }
        public void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason) { }
        public void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message) { }
        
        /// <summary>
        /// Reads the first byte of the segment as the message type. A hand-sync message carries its
        /// side in the second byte, and the payload starts at offset + 2; other types are ignored.
        /// </summary>
        public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data)
        {
            // An empty segment is dropped before array[offset] is read, since that read would be
            // out of range.
            if (data.Array == null || data.Count <= 0) return;
            
            byte[] array = data.Array;
            // The segment can sit inside a larger buffer, so every read is relative to data.Offset
            // and not index 0.
            int offset = data.Offset;
            byte msgType = array[offset];
            
            if (log) Debug.Log($"[OnReliableDataReceived] type={msgType}, from={player}, count={data.Count}");
            
            if (msgType == ReliableMsg_HandSyncPrivate) // HandSyncPrivate
            {
                int expectedSize = ReliableHandMsgSize;
                // A hand message shorter than ReliableHandMsgSize is dropped whole instead of
                // being parsed in part.
                if (data.Count < expectedSize) 
                {
                    if (log) Debug.LogWarning($"[OnReliableDataReceived] HandSync data too short: {data.Count} < {expectedSize}");
                    return;
                }
                
                byte side = array[offset + 1];
                if (log) Debug.Log($"[OnReliableDataReceived] HandSyncPrivate: side={side}");
                ReceiveHandSyncPrivate(side, array, offset + 2);
            }
        }
        public void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, ReliableKey key, float progress) { }
        public void OnInput(NetworkRunner runner, NetworkInput input) { }
        public void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input) { }
        public void OnConnectedToServer(NetworkRunner runner) { }
        public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList) { }
        public void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data) { }
        public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken) { }
        public void OnSceneLoadDone(NetworkRunner runner) { }
        public void OnSceneLoadStart(NetworkRunner runner) { }
        public void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) { }
        public void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) { }

        // ==========================================================
        // UI/Local API
        // ==========================================================

        public void RequestEndTurn()
        {
            // Sender checks and turn-owner checks happen in RPC_EndTurn on the state authority,
            // not here.
            RPC_EndTurn();
        }

        public float? TurnRemainingSeconds(NetworkRunner runner)
        {
            // Gives null while TurnTimer is not running, so the UI can show no countdown.
            return TurnTimer.RemainingTime(runner);
        }

        public float? ReturnToLobbyRemainingSeconds(NetworkRunner runner)
        {
            // Null means no countdown: auto-return is off, or ReturnLobbyTimer was never started.
            if (!autoReturnToLobby) return null;

            if (!ReturnLobbyTimer.RemainingTicks(runner).HasValue)
                return null;

            return ReturnLobbyTimer.RemainingTime(runner);
        }

        /// <summary>
        /// 결과 UI에서 자동 로비 복귀가 필요 없을 때 호출.
        /// </summary>
        public void SuppressAutoReturn()
        {
            // Once this is false, FixedUpdateNetwork no longer loads the lobby when
            // ReturnLobbyTimer expires, so leaving the result screen is up to the UI.
            autoReturnToLobby = false;
            if (log) Debug.Log("[BattleNetGameManager] Auto-return suppressed by UI");
        }

        // ==========================================================
        // RPC
        // ==========================================================

        [Rpc(sources: RpcSources.All, targets: RpcTargets.StateAuthority)]
        void RPC_EndTurn(RpcInfo info = default)
        {
            if (!Object.HasStateAuthority) return;
            
            // A call with no remote source counts as coming from the local player, so the
            // active-player check below still has someone to compare.
            PlayerRef src = info.Source;
            if (src == PlayerRef.None && Runner != null)
                src = Runner.LocalPlayer;

            if (MatchEnded) return;

            // Only the active player may end the turn; when no player is active, any source is
            // accepted.
            if (ActivePlayer != PlayerRef.None && src != ActivePlayer)
            {
                if (log) Debug.LogWarning($"[BattleNetGameManager] EndTurn REJECTED source={src}, active={ActivePlayer}");
                return;
            }

            // Goes through the same path as a timeout, but with timeout false, so the turn is not
            // recorded as timed out.
            EndTurnInternal(false, PlayerRef.None);
        }

        // ★★★ 추가: 클라이언트가 핸드 동기화 요청하는 RPC ★★★
        [Rpc(sources: RpcSources.All, targets: RpcTargets.StateAuthority)]
        void RPC_RequestHandSync(RpcInfo info = default)
        {
            if (!Object.HasStateAuthority) return;
            if (Runner == null) return;
            
            PlayerRef requester = info.Source;
            // A request with no known sender has no one to reply to and is dropped.
            if (requester == PlayerRef.None) return;
            
            // ★★★ 추가: 덱이 초기화되지 않았으면 나중에 재시도하도록 로그 ★★★
            if (!_deckInited)
            {
                if (log) Debug.LogWarning($"[BattleNetGameManager] RPC_RequestHandSync from {requester} - deck not inited yet, client will retry");
                return;
            }
            
            // side and serverHandCount are only used in the log line.
            int side = GetSideOfPlayer(requester);
            int serverHandCount = CountHandCards(side);
            if (log) Debug.Log($"[BattleNetGameManager] RPC_RequestHandSync from {requester} (side={side}, serverHandCount={serverHandCount})");
            
            SendCurrentHandToPlayerIfAuthority(requester);
            
            if (log) Debug.Log($"[BattleNetGameManager] RPC_RequestHandSync from {requester} - sent hand sync");
        }
        
        // ★★★ 추가: 클라이언트에서 호스트로 핸드 동기화 요청 ★★★
        public void RequestHandSyncFromHost()
        {
            if (Runner == null) return;
            
            // Host should read from local authority state, not send an RPC to itself.
            if (Object.HasStateAuthority)
            {
                var localState = LocalPlayerState.Instance;
                // A negative MySide means the local side is not known yet, so nothing is sent.
                if (localState != null && localState.MySide >= 0)
                {
                    SendHandSyncPrivateToSideIfAuthority(localState.MySide);
                    return;
                }
                return;
            }
            
            if (log) Debug.Log($"[BattleNetGameManager] RequestHandSyncFromHost - sending RPC");
            RPC_RequestHandSync();
        }

        // ==========================================================
        // Lifecycle
        // ==========================================================

        public override void Spawned()
        {
            IsNetSpawned = true;
            LastMatchWasDisconnect = false; // ★ 새 매치 시작 시 플래그 초기화

            // _callbacksRegistered stops a second registration, and Despawned uses it to remove
            // the callbacks again.
            if (!_callbacksRegistered && Runner != null)
            {
                Runner.AddCallbacks(this);
                _callbacksRegistered = true;
            }

            var localState = LocalPlayerState.Instance;
            if (localState != null)
            {
                // Lets the local state reach this manager; Despawned undoes it through
                // OnGameManagerDespawned.
                localState.SetGameManager(this);
            }

            RebuildTurnOrderIfPlayersChanged();

            if (Object.HasStateAuthority)
            {
                // ★ Host는 먼저 Player1/Player0 할당을 확인 (OnPlayerJoined보다 먼저 호출될 수 있음)
                AssignPlayersFromRunnerIfAuthority();
                // Puts the host's own player into the turn order even if OnPlayerJoined has not
                // run for it yet.
                EnsureInTurnOrder(Runner.LocalPlayer);

                // Values above zero are kept, so networked state that is already set is not reset
                // on spawn.
                if (TurnCount <= 0) TurnCount = 1;
                if (ActivePlayer == PlayerRef.None) ActivePlayer = GetFirstPlayerFallback();

                // Base HP comes from the tutorial value first, then from the campaign value if it
                // is positive, else startingBaseHP. Side 0 reads PlayerBaseHp and side 1 reads
                // AiBaseHp.
                if (BaseHP0 <= 0)
                {
                    if (MatchContext.IsTutorial) BaseHP0 = tutorialBaseHP;
                    else if (MatchContext.IsCampaignStage && MatchContext.PlayerBaseHp > 0) BaseHP0 = MatchContext.PlayerBaseHp;
                    else BaseHP0 = startingBaseHP;
                }
                if (BaseHP1 <= 0)
                {
                    if (MatchContext.IsTutorial) BaseHP1 = tutorialBaseHP;
                    else if (MatchContext.IsCampaignStage && MatchContext.AiBaseHp > 0) BaseHP1 = MatchContext.AiBaseHp;
                    else BaseHP1 = startingBaseHP;
                }

                // Energy is raised to at least StartingEnergy here. After decks are set up, the
                // caps are raised to that floor too and energy is clamped into [0, cap]; for
                // example, StartingEnergy 3 with Energy0 0 and cap 0 ends as energy 3, cap 3.
                if (Energy0 < StartingEnergy) Energy0 = StartingEnergy;
                if (Energy1 < StartingEnergy) Energy1 = StartingEnergy;

                InitBoardsIfAuthority();
                // The phase is Setup while effects, the coin flip and decks are set up;
                // PhaseTransitionSequence, started last, moves it on.
                CurrentPhase = GamePhase.Setup;

                InitEffectSystem();
                FlipCoin();
                InitDecksAndHandsIfAuthority();

                if (EnergyCap0 < StartingEnergy) EnergyCap0 = StartingEnergy;
                if (EnergyCap1 < StartingEnergy) EnergyCap1 = StartingEnergy;
                Energy0 = Mathf.Clamp(Energy0, 0, EnergyCap0);
                Energy1 = Mathf.Clamp(Energy1, 0, EnergyCap1);
                
                // A TurnEventId of 0 is treated as not yet set; counting starts at 1.
                if (TurnEventId == 0) TurnEventId = 1;

                StartNewTurnTimer();

                InitActionQueueSystem();  // ★★★ 핸드 초기화 후로 이동 ★★★

                StartCoroutine(PhaseTransitionSequence());
            }
            else
            {
                 // Resets the retry state so FixedUpdateNetwork's hand-sync loop starts from zero
                 // for this spawn.
                 _handSyncRetryTimer = 0f;
                 _handSyncRetryCount = 0;
                 
                 // ★★★ 추가: 클라이언트도 ActionQueue 초기화 (시각화용) ★★★
                 InitActionVisualizerOnly();
                 
                 // ★★★ 추가: 클라이언트 스폰 시 즉시 핸드 동기화 요청 ★★★
                 // 증상: 클라이언트 접속 시 핸드에 카드가 나타나지 않음
                 // 원인: OnPlayerJoined에서의 핸드 동기화가 레이스 컨디션으로 실패할 수 있음
                 // 해결: 클라이언트가 스폰되면 즉시 호스트에 핸드 동기화 요청
                 if (Runner != null)
                 {
                     if (log) Debug.Log($"[BattleNetGameManager] Client spawned - requesting hand sync from host");
                     // FixedUpdateNetwork repeats this request while the hand stays empty, so a
                     // lost first request is covered.
                     RPC_RequestHandSync();
                     
                     // A deck is submitted to the host only in multiplayer.
                     if (!IsSinglePlayer)
                     {
                         SubmitLocalDeckToHost();
                     }
                 }
            }

            // Host and client both set up the action stream and cache the board views that Render
            // syncs.
            InitializeActionStream();
            CacheBoardViews();

            if (log) Debug.Log($"[BattleNetGameManager] Spawned authority={Object.HasStateAuthority} Turn={TurnCount} Active={ActivePlayer}");
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            // Clears the flag that Render checks, so no board sync runs after despawn.
            IsNetSpawned = false;
            
            // ★★★ 수정: LocalPlayerState.GameManager 참조 해제 (재연결 시 이벤트 누락 방지) ★★★
            var localState = LocalPlayerState.Instance;
            if (localState != null)
            {
                localState.OnGameManagerDespawned();
            }

            // Effect system, action stream and action queue are all torn down before callbacks are
            // removed.
            CleanupEffectSystem();
            CleanupActionStream();
            CleanupActionQueueSystem(); // ★★★ 추가: ActionQueue 정리 ★★★

            // Uses the runner passed in, and removes only callbacks that Spawned registered.
            if (_callbacksRegistered && runner != null)
            {
                runner.RemoveCallbacks(this);
                _callbacksRegistered = false;
            }
        }

        public override void FixedUpdateNetwork()
        {
            // Every step below reads the runner or its timers, so nothing runs without it.
            if (Runner == null) return;

            CheckPhaseChanged();

            RebuildTurnOrderIfPlayersChanged();
            
            // The delay is counted in simulation time; with a 0.5 s delay and a 1/60 s tick, the
            // send happens after about 30 ticks.
            if (Object.HasStateAuthority && _pendingHandSyncForPlayer1 && Player1 != PlayerRef.None)
            {
                _pendingHandSyncTimer += Runner.DeltaTime;
                if (_pendingHandSyncTimer >= PendingHandSyncDelay)
                {
                    _pendingHandSyncForPlayer1 = false;
                    SendCurrentHandToPlayerIfAuthority(Player1);
                    if (log) Debug.Log($"[FixedUpdateNetwork] Delayed hand sync sent to Player1");
                }
            }
            
            // The client retry loop runs until _handSyncRetryCount reaches MaxHandSyncRetries;
            // stopping is done by setting it to that value.
            if (!Object.HasStateAuthority && _handSyncRetryCount < MaxHandSyncRetries) 
            {
                // ★★★ FIX: 배치 완료 확인 로직 강화 ★★★
                if (TryApplyPendingHandSync())
                {
                     _handSyncRetryCount = MaxHandSyncRetries; // 적용 성공 시 재시도 중단
                     if (log) Debug.Log($"[FixedUpdateNetwork] Pending hand sync applied, stopping retries");
                }
                
                // The timer check below still runs in the same tick as a successful apply.
                _handSyncRetryTimer += Runner.DeltaTime;
                if (_handSyncRetryTimer >= HandSyncRetryInterval) 
                {
                    _handSyncRetryTimer = 0f;
                    
                    var battleState = BattleStateManager.Instance;
                    
                    // ★★★ 수정: BattleStateManager 없으면 재시도 중단하지 않고 계속 시도 ★★★
                    if (battleState == null)
                    {
                        if (log) Debug.LogWarning($"[BattleNetGameManager] BattleStateManager.Instance is null, waiting...");
                        // Returning here skips the card-play queue and every later step for this
                        // tick, and the retry count stays as it is, so the wait for
                        // BattleStateManager has no limit.
                        return; // 재시도 횟수 증가 없이 계속 대기
                    }
                    
                    // 내 핸드가 비어있으면 계속 요청 (멀리건 등으로 추가될 수 있으므로)
                    if (battleState.HandCount == 0)
                    {
                        _handSyncRetryCount++;
                        if (log) Debug.Log($"[BattleNetGameManager] Client hand empty, retrying sync ({_handSyncRetryCount}/{MaxHandSyncRetries})");
                        RPC_RequestHandSync();
                    }
                    else
                    {
                        _handSyncRetryCount = MaxHandSyncRetries; // 받았으면 중단
                        if (log) Debug.Log($"[BattleNetGameManager] Client hand received ({battleState.HandCount} cards), stopping retries");
                    }
                }
            }

            // Runs on host and client every tick, before any authority-only work.
            ProcessCardPlayQueue();

            if (Object.HasStateAuthority)
            {
                if (IsResolving)
                {
                    // ★★★ 수정: Timer가 없거나 만료되었으면 즉시 해결 ★★★
                    if (!ResolveTimer.RemainingTicks(Runner).HasValue || ResolveTimer.Expired(Runner))
                    {
                        ResolvePendingCardInternal();
                    }
                    // ★★★ 수정: 타이머 있고 만료 안 됐으면 대기 ★★★
                }
            }

            // After the match ends, every step below is skipped. The host loads the lobby through
            // Runner.LoadScene, a client loads it locally, and clearing autoReturnToLobby makes
            // this happen only once.
            if (MatchEnded)
            {
                // ★★★ 서버 오류 수정: autoReturnToLobby 체크를 먼저 해야 함 ★★★
                if (autoReturnToLobby)
                {
                    if (ReturnLobbyTimer.RemainingTicks(Runner).HasValue)
                    {
                        if (ReturnLobbyTimer.Expired(Runner))
                        {
                            if (Object.HasStateAuthority)
                            {
                                if (log) Debug.LogWarning($"[BattleNetGameManager] ReturnLobbyTimer expired (host) -> LoadScene");
                                Runner.LoadScene(SceneRef.FromIndex(lobbySceneBuildIndex), LoadSceneMode.Single);
                            }
                            else
                            {
                                LoadLobbyLocal("ReturnLobbyTimer expired (client)");
                            }
                            autoReturnToLobby = false;
                        }
                    }
                }
                // ★★★ 수정: autoReturnToLobby=false면 그냥 리턴 ★★★
                return;
            }

            // From here on only the authority in the Playing phase acts; Mulligan and Setup do
            // nothing.
            if (!Object.HasStateAuthority) return;

            // Mulligan/Setup 단계에서는 아무것도 하지 않음
            if (CurrentPhase != GamePhase.Playing)
            {
                return;
            }

            // ★★★ AI 턴 즉시 처리 - AI 중단 버그 수정 ★★★
            if (IsSinglePlayer && enableAI)
            {
                // The AI is checked every tick before the timeout, so its turn can go on within
                // the same tick.
                ProcessAITurnIfNeeded();
            }

            // A timer that was never started never ends the turn; once the timeout has queued the
            // TurnEnd, the transition waits for the queue instead of queueing it again each tick.
            if (TurnTimer.RemainingTicks(Runner).HasValue)
            {
                if (TurnTimer.Expired(Runner) && !_pendingTurnTransition)
                {
                    // 플레이어 턴 타이머 만료 시 턴 종료
                    EndTurnInternal(timeout: true, timeoutPlayer: ActivePlayer);
                    return;
                }
            }
        }

        public override void Render()
        {
            // Stops board syncs once Despawned has cleared the flag.
            if (!IsNetSpawned) return;
            
            // Host authority에서는 queue 완료 후 Render에서 보드 동기화
            if (!Object.HasStateAuthority) return;

            // ★★★ 보드 상태 변경 감지 ★★★
            int hash0 = ComputeBoardHash(0);
            int hash1 = ComputeBoardHash(1);
            
            bool boardChanged = false;
            if (hash0 != _lastBoardHash0)
            {
                _lastBoardHash0 = hash0;
                boardChanged = true;
            }
            if (hash1 != _lastBoardHash1)
            {
                _lastBoardHash1 = hash1;
                boardChanged = true;
            }
            
            // ★★★ 보드 변경이 있으면 동기화 예약 ★★★
            if (boardChanged)
            {
                // The pending mark survives frames in which the queue is busy, so a change made
                // during queue FX is still synced once the queue goes idle.
                _boardSyncPending = true;
            }
            
            // ★★★ FX 안정화: IsQueueProcessing 중에는 동기화하지 않음 ★★★
            if (IsQueueProcessing) return;
            
            // ★★★ 동기화가 예약되어 있으면 즉시 수행 ★★★
            if (_boardSyncPending)
            {
                _boardSyncPending = false;
                
                // Board views are cached lazily if Spawned has not cached them yet.
                if (_cachedBoards == null) CacheBoardViews();
                foreach (var boardView in _cachedBoards)
                {
                    // Every cached board view is fully resynced, not just the side that changed.
                    boardView.SyncAll();
                }
                
                if (log) Debug.Log($"[GM] ★ Render: SyncAll triggered (hash0={hash0}, hash1={hash1})");
            }
        }
        
        /// <summary>
        /// 보드 상태의 간단한 해시 계산 (변경 감지용)
        /// </summary>
        private int ComputeBoardHash(int side)
        {
            // Packs unitType, hp, atk and flags into one int by byte position, then folds in maxHp
            // and the cell index with multiplier 31; overflow wraps. The value is only compared
            // with the last one seen.
            int hash = 0;
            // Any side other than 0 reads Board1.
            var board = (side == 0) ? Board0 : Board1;
            for (int i = 0; i < CellCount; i++)
            {
                var cell = board.Get(i);
                hash += (cell.unitType << 24) | (cell.hp << 16) | (cell.atk << 8) | cell.flags;
                hash = hash * 31 + cell.maxHp;
                hash = hash * 31 + i; // 위치 정보 포함
            }
            return hash;
        }

        // ==========================================================
        // EndTurn / Match End
        // ==========================================================

        void EndTurnInternal(bool timeout, PlayerRef timeoutPlayer)
        {
            // Only the state authority ends turns.
            if (!Object.HasStateAuthority) return;

            // 카드 해결 중이면 타이머가 없거나 만료된 경우 즉시 해결
            if (IsResolving)
            {
                if (!ResolveTimer.RemainingTicks(Runner).HasValue || ResolveTimer.Expired(Runner))
                {
                    ResolvePendingCardInternal();
                }
                return;
            }

            // The end of turn waits while the queue resolves (the timer calls again each tick).
            if (IsQueueProcessing)
            {
                // The first blocked call starts _queueBlockTimer, and later blocked calls measure
                // against that same timer.
                if (!_queueBlockTimer.IsRunning)
                {
                    _queueBlockTimer = TickTimer.CreateFromSeconds(Runner, MaxQueueBlockBeforeForceReset);
                    if (log) Debug.Log($"[GM] EndTurnInternal blocked - queue still processing (waiting up to {MaxQueueBlockBeforeForceReset}s)");
                }

                // A queue still busy MaxQueueBlockBeforeForceReset seconds after the first blocked
                // end of turn is treated as stuck: it is cleared, resolving is ended and boards are
                // resynced and switched back to auto-sync, then the turn change goes ahead below.
                if (_queueBlockTimer.Expired(Runner))
                {
                    // 강제 해결: queue를 강제로 종료
                    Debug.LogError($"[GM] ❌ Queue stuck detected! Force-resetting queue after {MaxQueueBlockBeforeForceReset}s blocked");
                    if (ActionQueue != null)
                    {
                        ActionQueue.Clear();
                    }
                    IsQueueProcessing = false;
                    BattleStateManager.Instance?.EndResolving();
                    // ★★★ BUG FIX 18: EndTurnInternal 차단 후 캐시된 보드 SyncAll 강제 실행 ★★★
                    if (_cachedBoards != null)
                    {
                        foreach (var boardView in _cachedBoards)
                        {
                            boardView.SyncAll();
                            boardView.EnableAutoSync();
                        }
                    }
                }
                else
                {
                    // Until then the turn is left as it is; a later call (timer expiry or another
                    // EndTurn request) checks again.
                    return; // 아직 차단 유지
                }
            }

            // Clears the block timer, so the next time the queue blocks, the wait starts from
            // zero.
            _queueBlockTimer = default;

            if (MatchEnded) return;

            // Timeout details are kept for CompleteTurnTransition, which runs once the queue has
            // drained.
            _pendingTurnTimeout = timeout;
            _pendingTurnTimeoutPlayer = timeoutPlayer;
            // While this is true, FixedUpdateNetwork does not queue the timeout again, and
            // CompleteTurnTransition is allowed to go ahead.
            _pendingTurnTransition = true;

            // The side is taken from ActivePlayer, not from whoever asked for the end of turn.
            int sideToEnd = GetSideOfPlayer(ActivePlayer);
            
            // ★★★ 추가: 턴 종료 시 대기 중인 유닛 자동 공격 ★★★
            AutoAttackIdleUnits(sideToEnd);
            
            TriggerTurnEnd(sideToEnd);

            if (log) Debug.Log($"[GM] EndTurnInternal: TurnEnd enqueued for side={sideToEnd}, waiting for queue completion");
        }

        /// <summary>
        /// 큐 처리가 완료된 후 호출되는 턴 전환 완료 메서드
        /// ActionQueueManager에서 모든 처리가 끝난 후 호출해야 함
        /// </summary>
        public void CompleteTurnTransition()
        {
            // Does nothing unless EndTurnInternal set a pending transition; clearing the flag
            // first makes any repeat call a no-op.
            if (!_pendingTurnTransition) return;
            _pendingTurnTransition = false;
            
            if (_pendingTurnTimeout)
            {
                LastTurnWasTimeout = true;
                LastTurnPlayer = _pendingTurnTimeoutPlayer;
                if (log) Debug.LogWarning($"[BattleNetGameManager] Turn TIMEOUT by {_pendingTurnTimeoutPlayer}");
            }
            else
            {
                LastTurnWasTimeout = false;
                LastTurnPlayer = PlayerRef.None;
            }

            // 패배 조건 체크
            if (CheckAndEndMatchIfNeeded()) return;

            // Example: with TurnCount 4, order [A, B] and A active, this gives TurnCount 5, B
            // active, and CurrentTurnSide set to B's side.
            TurnCount++;
            TurnEventId++;   // 매 턴 전환마다 증가

            ActivePlayer = GetNextPlayer(ActivePlayer);
            CurrentTurnSide = GetSideOfPlayer(ActivePlayer);

            // Energy and the new timer are in place before draw FX and TriggerTurnStart run for
            // the new side.
            GrantStartTurnEnergy(ActivePlayer);
            StartNewTurnTimer();
            
            // ★★★ 추가: 턴 시작 시 드로우 이벤트 및 핸드 동기화 트리거 ★★★
            BroadcastTurnStartDrawHandFxIfAuthority();
            
            if (log) Debug.Log($"[BattleNetGameManager] EndTurn -> Turn={TurnCount} Active={ActivePlayer}");
            
            // 턴 전환이 완료된 후에 TriggerTurnStart 호출
            TriggerTurnStart(CurrentTurnSide);
        }
    }
}
