/*
 * Reassembles the host's action stream on clients and replays it. The state authority sends the
 * stream in chunks by RPC; each client appends them in order and hands the full byte array to the
 * stream player. Board auto-sync is switched off when a stream or session starts. It is switched
 * back on only in HandleClientStreamCompleted, after the boards are resynced and energy and hand
 * are refreshed. Progressive sessions are wrapped in Begin/End RPCs. A one-off snapshot of base
 * HP, energy and per-cell board values can also be sent to a single player. The class-level fields
 * and inspector settings below are shared with the other parts of the class.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Fusion;
using ProjectDual.ActionQueue;
using ProjectDual.ActionQueue.Client;
using ProjectDual.ActionQueue.Stream;
using ProjectDual.Cards;
using ProjectDual.Data;
using ProjectDual.UI;

namespace ProjectDual.Net
{
    /// <summary>
    /// 실시간 양손(남/북) 배틀 로직 매니저 (Fusion Networked) 
    /// </summary>
    public partial class BattleNetGameManager : NetworkBehaviour, IActionQueueContext, INetworkRunnerCallbacks, CardEffectExecutor.IGameContext
    {
        // ─────────────────── Action Stream ───────────────────
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_ActionStreamChunk(byte[] chunk, int chunkIndex, int totalChunks, bool isLast)
        {
            // The RPC targets All, so the host receives its own chunks too; it built the stream
            // and skips reassembly.
            if (HasStateAuthority) return;

            if (log)
                Debug.Log($"[GM_ActionStream] Received chunk {chunkIndex + 1}/{totalChunks} ({chunk.Length} bytes)");

            // Chunk 0 always starts a fresh buffer. If an earlier stream stopped partway (for
            // example 2 of 4 chunks received), its partial data is dropped with a warning.
            if (chunkIndex == 0)
            {
                if (_receivedChunkCount > 0 && _receivedChunkCount < _expectedChunkCount)
                    Debug.LogWarning($"[GM_ActionStream] Previous stream incomplete: {_receivedChunkCount}/{_expectedChunkCount} chunks received");

                _pendingStreamData = chunk;
                _expectedChunkCount = totalChunks;
                _receivedChunkCount = 1;
            }
            else
            {
                // A later chunk is appended by allocating the combined length. For example, a
                // 1000-byte buffer plus a 400-byte chunk gives 1400 bytes, with the new chunk
                // copied at offset 1000.
                _receivedChunkCount++;
                var merged = new byte[_pendingStreamData.Length + chunk.Length];
                Array.Copy(_pendingStreamData, merged, _pendingStreamData.Length);
                Array.Copy(chunk, 0, merged, _pendingStreamData.Length, chunk.Length);
                _pendingStreamData = merged;
            }

            // Completion is decided by the isLast flag alone; the received count is not checked
            // against totalChunks before the data is enqueued.
            if (isLast)
            {
                if (log)
                    Debug.Log($"[GM_ActionStream] All chunks received: {_pendingStreamData.Length} bytes total");

                // Board views are cached lazily on first use. Auto-sync stays off from here until
                // HandleClientStreamCompleted turns it back on after playback.
                if (_cachedBoards == null) CacheBoardViews();
                foreach (BoardWorldView board in _cachedBoards)
                    board.DisableAutoSync();

                _streamPlayer?.EnqueueFromBytes(_pendingStreamData);

                // Resetting the counters keeps the next chunk 0 from reporting the finished stream
                // as incomplete.
                _pendingStreamData = null;
                _expectedChunkCount = 0;
                _receivedChunkCount = 0;
            }
        }

        /// <summary>
        /// Host only: it sets progressive mode, then tells clients to open a session on their
        /// stream player.
        /// </summary>
        public void BeginActionStreamSession()
        {
            if (!HasStateAuthority) return;

            _progressiveMode = true;
            RPC_ActionStreamBegin();

            if (log)
                Debug.Log("[GM_ActionStream] ★ Stream session BEGIN (progressive)");
        }

        public void EndActionStreamSession()
        {
            if (!HasStateAuthority) return;

            // Progressive mode is cleared first, then BroadcastActionStream runs, and only after
            // that are clients told the session has ended.
            _progressiveMode = false;
            BroadcastActionStream();
            RPC_ActionStreamEnd();

            if (log)
                Debug.Log("[GM_ActionStream] ★ Stream session END");
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_ActionStreamBegin()
        {
            if (HasStateAuthority) return;

            if (log)
                Debug.Log("[GM_ActionStream] Session BEGIN received");

            // Same lazy caching and auto-sync shutdown as on the last chunk, so the boards are
            // frozen for the whole session.
            if (_cachedBoards == null) CacheBoardViews();
            foreach (BoardWorldView board in _cachedBoards)
                board.DisableAutoSync();

            _streamPlayer?.BeginSession();
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_ActionStreamEnd()
        {
            if (HasStateAuthority) return;

            if (log)
                Debug.Log("[GM_ActionStream] Session END received");

            _streamPlayer?.EndSession();
        }

        /// <summary>
        /// Puts the battle state into resolving while client playback runs. If there is no
        /// BattleStateManager instance, only the log line runs.
        /// </summary>
        private void HandleClientStreamStarted()
        {
            var stateManager = BattleStateManager.Instance;
            if (stateManager != null)
                stateManager.BeginResolving();

            if (log)
                Debug.Log("[GM_ActionStream] ★ Client stream started - Resolving");
        }

        /// <summary>
        /// Reverses HandleClientStreamStarted. Once playback finishes, views, energy and hand are
        /// brought back in line with networked state.
        /// </summary>
        private void HandleClientStreamCompleted()
        {
            var stateManager = BattleStateManager.Instance;
            if (stateManager != null)
                stateManager.EndResolving();

            if (_cachedBoards == null) CacheBoardViews();
            foreach (BoardWorldView board in _cachedBoards)
            {
                // Each board is fully synced before auto-sync is re-enabled, so it resumes from
                // the current state.
                board.SyncAll();
                board.EnableAutoSync();
            }

            if (_clientGameState != null)
            {
                // Client energy is copied from the networked Energy/EnergyCap properties for side
                // 0 and side 1.
                _clientGameState.SetEnergy(0, Energy0, EnergyCap0);
                _clientGameState.SetEnergy(1, Energy1, EnergyCap1);
            }

            // A deferred hand sync is applied first, and then the hand UI is forced to refresh so
            // it shows the result.
            TryApplyPendingHandSync();

            if (stateManager != null)
                stateManager.ForceHandRefresh();

            if (log)
                Debug.Log("[GM_ActionStream] ★ Client stream completed - SyncAll + AutoSync ON + Energy + Hand synced");
        }

        /// <summary>
        /// Host only. The snapshot is built on demand, and the RPC delivers it only to the given
        /// player.
        /// </summary>
        public void SendStateSnapshotToPlayer(PlayerRef player)
        {
            if (!HasStateAuthority) return;

            ushort[] snapshot = CreateStateSnapshot();
            RPC_FullStateSnapshot(player, snapshot);

            if (log)
                Debug.Log($"[GM_ActionStream] Sent state snapshot to {player} ({snapshot.Length} bytes)");
        }

        /// <summary>
        /// The RpcTarget parameter limits delivery to that one player, even though the RPC declares
        /// All.
        /// </summary>
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_FullStateSnapshot([RpcTarget] PlayerRef target, ushort[] snapshotData)
        {
            if (HasStateAuthority) return;

            if (log)
                Debug.Log($"[GM_ActionStream] Received state snapshot: {snapshotData.Length} bytes");

            _clientGameState?.LoadSnapshot(snapshotData);
        }

        /// <summary>
        /// Layout: six header values (HP, energy and max energy for sides 0 and 1), then five
        /// values per cell for side 0 followed by side 1. Side s, cell i starts at 6 + (s *
        /// CellCount + i) * 5, so side 0 cell 1 occupies indices 11 to 15. SNAPSHOT_SIZE must be at
        /// least 6 + 10 * CellCount.
        /// </summary>
        private ushort[] CreateStateSnapshot()
        {
            var data = new ushort[SNAPSHOT_SIZE];
            int idx = 0;

            data[idx++] = (ushort)BaseHP0;
            data[idx++] = (ushort)BaseHP1;
            data[idx++] = (ushort)GetEnergy(0);
            data[idx++] = (ushort)GetEnergy(1);
            data[idx++] = (ushort)GetMaxEnergy(0);
            data[idx++] = (ushort)GetMaxEnergy(1);

            for (int side = 0; side < 2; side++)
            {
                for (int i = 0; i < CellCount; i++)
                {
                    BoardCell cell = GetCell(side, i);
                    data[idx++] = cell.unitType;
                    data[idx++] = cell.hp;
                    data[idx++] = cell.atk;
                    data[idx++] = cell.maxHp;
                    // Stealth is stored as 1 or 0 in the fifth slot of each cell.
                    data[idx++] = (ushort)(IsCellStealthed(side, i) ? 1 : 0);
                }
            }

            return data;
        }

        // ─────────────────── AI 인스턴스 ───────────────────
        /// <summary>AI 스킬 레벨 (0.0 = 완전 랜덤, 0.5 = 그리디, 1.0 = 완벽한 그리디)</summary>
        private float _aiSkillLevel = 1f;

        // AI 배치 후보 버퍼 재사용
        private readonly List<(int cellIdx, float score)> _placementCandidates =
            new List<(int cellIdx, float score)>(CellCount);

        // ★ Host AI 카드 후보 버퍼
        private readonly List<(int index, ProjectDual.Cards.CardId cardId, float score)> _cardCandidates =
            new List<(int, ProjectDual.Cards.CardId, float)>(MaxHandSize);

        /// <summary>
        /// The first player starts with 6 cards and the second with 5.
        /// </summary>
        [Header("Deck/Hand")]
        [SerializeField] private int startingHandFirst = 6;
        [SerializeField] private int startingHandSecond = 5;
        [SerializeField] private int turnStartDrawCount = 1; // 턴 시작마다 카드 1장씩 드로우

        /// <summary>
        /// Deck settings: maximum deck size, whether to build a default deck when the list is
        /// empty, the repeat count for that default deck, and whether discards are reshuffled when
        /// the draw pile runs out.
        /// </summary>
        [SerializeField] private int maxDeckSize = 30;
        [SerializeField] private bool buildDefaultDeckIfEmpty = true;
        [SerializeField] private int defaultDeckRepeat = 6;
        [SerializeField] private bool reshuffleDiscardWhenEmpty = true;

        [Header("Deck Lists")]
        [SerializeField] private List<CardId> startingDeck = new List<CardId>();
        [SerializeField] private List<CardId> opponentStartingDeck = new List<CardId>();
        /// <summary>
        /// When set, the opponent takes the starting deck instead of opponentStartingDeck.
        /// </summary>
        [SerializeField] private bool mirrorDeckToOpponent = true;

        /// <summary>
        /// Hand slots are indexed [side, slot]. _lastHand and _hasLastHand keep a per-side ushort
        /// copy alongside a flag saying whether that copy is set.
        /// </summary>
        private readonly CardId[,] _hand = new CardId[2, MaxHandSize];
        private readonly bool[] _hasLastHand = new bool[2];
        private readonly ushort[,] _lastHand = new ushort[2, MaxHandSize];

        /// <summary>
        /// Per-side draw and discard piles. The live size of each pile is held in _drawCount and
        /// _discardCount rather than in the array length.
        /// </summary>
        private readonly CardId[][] _drawStack = new CardId[2][];
        private readonly CardId[][] _discardStack = new CardId[2][];

        private readonly int[] _drawCount = new int[2];
        private readonly int[] _discardCount = new int[2];

        // ─────────────────── PlayCardWithPlay 전용 필드 ───────────────────
        /// <summary>강제 뽑기 대상 손패 인덱스 (0-9) — -1이면 대기 없음. HandUI 동기화용.</summary>
        private int _pendingHandSide = -1;

        // 직렬화 요청 큐 — _isQueueProcessing=true 시 이후 PlayCardWithPlay 요청을 보류
        private readonly Queue<PendingPlayRequest> _playQueue = new Queue<PendingPlayRequest>();

        /// <summary>
        /// Manual is the default.
        /// </summary>
        [Header("Combat Mode")]
        [Tooltip("Auto: 턴 종료 시 자동 공격 / Manual: 유닛 선택 후 공격")]
        [SerializeField] private AttackMode attackMode = AttackMode.Manual;

        [Tooltip("유닛당 턴당 공격 횟수 (1이면 1회, 2면 2회)")]
        [SerializeField] private int attacksPerUnitPerTurn = 1;

        /// <summary>
        /// Starts at -1 until a turn side has been assigned.
        /// </summary>
        [Networked] private int CurrentTurnSide { get; set; } = -1;

        [Header("Resolve")]
        [SerializeField] private float resolveDelaySeconds = 1.0f;

        [Header("Turn")]
        [SerializeField] private float turnDurationSeconds = 15f;

        /// <summary>
        /// A 24 HP base normally, and 12 in the tutorial.
        /// </summary>
        [Header("Base HP")]
        [SerializeField] private int startingBaseHP = 24;
        [SerializeField] private int tutorialBaseHP = 12;

        /// <summary>
        /// After the match, the lobby scene at build index 1 is loaded following a 3-second delay,
        /// when enabled.
        /// </summary>
        [Header("Auto Return To Lobby")]
        [SerializeField] private bool autoReturnToLobby = true;
        [SerializeField] private float returnToLobbyDelaySeconds = 3f;
        [SerializeField] private int lobbySceneBuildIndex = 1;

        [Header("Log")]
        [SerializeField] private bool log = true;

        /// <summary>
        /// Energy starts at 1, grows by 1 per turn and is capped at 10.
        /// </summary>
        [Header("Energy")]
        [SerializeField] private int startingEnergy = 1;
        [SerializeField] private int energyPerTurn = 1;
        [SerializeField] private int maxEnergy = 10;

        [Header("AI (Single Player)")]
        [SerializeField] private bool enableAI = true;

        /// <summary>
        /// The AI waits a random think time between the min and max, plus a fixed delay between
        /// actions.
        /// </summary>
        [SerializeField] private float aiThinkDelayMin = 0.5f;

        [SerializeField] private float aiThinkDelayMax = 1.5f;

        [SerializeField] private float aiActionDelay = 0.3f;

        [Tooltip("true면 AI가 플레이어와 같은 덱 사용, false면 Inspector의 opponentStartingDeck 사용")]
        [SerializeField] private bool aiUsesPlayerDeck = true;

        private PlayerRef _prevPlayer0 = PlayerRef.None;
        private PlayerRef _prevPlayer1 = PlayerRef.None;

        // Fusion 내부의 임시 리스트 할당을 방지하기 위해 재사용용 리스트 필드 캐싱
        private readonly List<PlayerRef> _turnOrder = new List<PlayerRef>();
        /// <summary>
        /// Cached player references, plus the player whose turn timeout is pending; None means
        /// unset.
        /// </summary>
        private PlayerRef _cachedPlayer0 = PlayerRef.None;
        private PlayerRef _cachedPlayer1 = PlayerRef.None;
        private PlayerRef _pendingTurnTimeoutPlayer = PlayerRef.None;

        /// <summary>
        /// Timings for setup, the draw animation, the mulligan limit and the mulligan display
        /// delay, all in seconds.
        /// </summary>
        [Header("Phase Timing")]
        [SerializeField] private float setupDuration = 1.0f;
        [SerializeField] private float drawAnimationDuration = 1.0f;
        [SerializeField] private float mulliganTimeLimit = 60.0f;
        [SerializeField] private float mulliganDisplayDelay = 0.5f;
        [Networked] public int FirstPlayerSide { get; private set; } = -1; // 0=Player0, 1=Player1
    }
}
