/*
 * Connects the battle manager to the action queue and implements the callbacks the queue uses to
 * read and change the board. InitActionQueueSystem finds or creates the ActionQueueManager and
 * ActionVisualizer, passes this object to the queue as its IActionQueueContext, and subscribes to
 * the queue's start and empty events. When the queue starts, IsQueueProcessing is set, the battle
 * state begins resolving and board views stop auto-syncing. When the queue empties, all of this is
 * reversed with a full sync, and then any pending turn transition runs. The context methods check
 * cell indexes against CellCount and take cells as object, acting only on BoardCell values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Fusion;

using DG.Tweening;

using ProjectDual.Cards;
using ProjectDual.UI;
using ProjectDual.Units;

using ProjectDual.AI;

using ProjectDual.ActionQueue;
using ProjectDual.ActionQueue.Client;
using ProjectDual.ActionQueue.Stream;

namespace ProjectDual.Net
{
    public partial class BattleNetGameManager : NetworkBehaviour, IActionQueueContext, INetworkRunnerCallbacks, CardEffectExecutor.IGameContext
    {
        private ActionQueueManager _actionQueue;
        private ActionVisualizer _actionVisualizer;

        private const int AI_SIDE = 1;
        private Element _aiDeckElement;
        private bool _aiElementDetected;
        private int _aiTutorialTurn;
        private bool _aiSkillDetected;
        private AIStrategyType _activeStrategy;
        private bool _aiStrategyDetected;
        private bool _stageNoMisplay;
        private bool _stageNoEarlyEnd;
        private const int GOLD_FLOOR = 800;
        private const int DIAMOND_FLOOR = 1200;
        private int _playerRating;
        private bool _playerRatingDetected;
        private const float PlacementNoiseMin = 1.2f;
        private const float PlacementNoiseMax = 4f;
        private const float CardNoiseMin = 0.3f;
        private const float CardNoiseMax = 2f;
        private const int PoolSizeMin = 2;
        private const int PoolSizeMax = 5;

        public const int BoardCols = 4;
        public const int BoardRows = 3;
        /// <summary>
        /// Equals BoardCols × BoardRows (4 × 3). The context methods below treat 0..11 as the valid
        /// cell index range.
        /// </summary>
        public const int CellCount = 12;
        public const int MaxHandSize = 10;

        [Header("Deck Rules")]
        [SerializeField] private HandOverflowRule generatedCardOverflowRule;

        [Header("Second Player Coin (optional)")]
        [SerializeField] private bool giveCoinToSecondPlayer;
        [SerializeField] private CardId secondPlayerCoinCardId;

        private const byte DrawFxFlag_None = 0;
        private const byte DrawFxFlag_Burn = 1;
        private bool _deckInited;
        private CardId[] _pendingHandCards;
        private const int MaxQueueSize = 5;
        private const byte ReliableMsg_HandSyncPrivate = 1;
        private const int ReliableHandMsgSize = 22;

        [Tooltip("기지 직접 공격 가능 여부 (적 유닛 있어도 기지 공격 가능)")]
        [SerializeField] private bool allowDirectBaseAttack;

        private GamePhase _lastPhase;
        /// <summary>
        /// 255 is the largest byte value, so it cannot clash with a cell index in 0..11.
        /// </summary>
        private const byte TargetIndexNone = 255;
        /// <summary>
        /// Filled lazily by CacheBoardViews the first time either queue event handler runs. Both
        /// handlers loop over every cached board.
        /// </summary>
        private BoardWorldView[] _cachedBoards;

        [Tooltip("PvE에서 AI 덱을 스타터덱에서 로드할 때 사용")]
        [SerializeField] private StarterDeckConfigSO starterDeckConfig;

        [Tooltip("Silver+ AI가 사용할 덱 풀 (AIDeckPoolSO)")]
        [SerializeField] private AIDeckPoolSO aiDeckPool;

        private bool _isAITurn;
        private float _aiThinkTimer;
        private float _aiActionTimer;
        private bool _aiTurnProcessing;
        private int _aiActionsThisTurn;
        private const int MaxAIActionsPerTurn = 20;
        private const float AITurnEndMarginSeconds = 5f;

        private bool _callbacksRegistered;
        private bool _loadingLobby;
        private bool _matchEndedLocally;
        private bool _pendingTurnTransition;
        private bool _pendingTurnTimeout;

        private float _handSyncRetryTimer;
        private int _handSyncRetryCount;
        private const float HandSyncRetryInterval = 0.5f;
        private const int MaxHandSyncRetries = 5;
        private bool _pendingHandSyncForPlayer1;
        private float _pendingHandSyncTimer;
        private const float PendingHandSyncDelay = 0.3f;

        private int _lastBoardHash0;
        private int _lastBoardHash1;
        private bool _boardSyncPending;
        private TickTimer _queueBlockTimer;
        private const float MaxQueueBlockBeforeForceReset = 10f;

        private EffectQueueSystem _effectQueue;
        private const byte SearchSource_Deck = 0;
        private const byte SearchSource_Discard = 1;

        [Header("ActionStream System")]
        [SerializeField] private ActionStreamPlayer _streamPlayer;
        [SerializeField] private ClientGameState _clientGameState;
        private ActionStreamCollector _streamCollector;
        private const int MAX_RPC_PAYLOAD = 480;
        private bool _progressiveMode;
        private byte[] _pendingStreamData;
        private int _expectedChunkCount;
        private int _receivedChunkCount;
        private const int SNAPSHOT_SIZE = 150;

        public ActionQueueManager ActionQueue => _actionQueue;

        public event Action<int, int, int, int, TargetFilter> OnPlayTargetingRequired;
        /// <summary>
        /// Reuses the first ActionQueueManager and ActionVisualizer found in the scene and creates
        /// a new GameObject with the component only when none exists. Initialize(this) hands this
        /// object to the queue as its context, so every cell read and write the queue makes goes
        /// through the IActionQueueContext members below. The handlers subscribed here are removed
        /// in CleanupActionQueueSystem.
        /// </summary>
        private void InitActionQueueSystem()
        {
            _actionQueue = FindFirstObjectByType<ActionQueueManager>();
            if (_actionQueue == null)
            {
                GameObject managerObj = new GameObject("ActionQueueManager");
                _actionQueue = managerObj.AddComponent<ActionQueueManager>();
            }

            _actionVisualizer = FindFirstObjectByType<ActionVisualizer>();
            if (_actionVisualizer == null)
            {
                GameObject visualizerObj = new GameObject("ActionVisualizer");
                _actionVisualizer = visualizerObj.AddComponent<ActionVisualizer>();
            }

            _actionQueue.Initialize(this);
            _actionVisualizer.SetGameManager(this);
            // GetLocalSide is read once here. The visualizer keeps that value.
            _actionVisualizer.SetLocalSide(GetLocalSide());

            _actionQueue.OnQueueStarted += HandleQueueStarted;
            _actionQueue.OnQueueEmpty += HandleQueueEmpty;

            if (log) Debug.Log("[GM] ★ ActionQueue system initialized...");
        }
        /// <summary>
        /// Does nothing when the queue was never found or created. It removes both handlers and
        /// clears the queue, and leaves the visualizer untouched.
        /// </summary>
        private void CleanupActionQueueSystem()
        {
            if (_actionQueue != null)
            {
                _actionQueue.OnQueueStarted -= HandleQueueStarted;
                _actionQueue.OnQueueEmpty -= HandleQueueEmpty;
                _actionQueue.Clear();
            }
        }
        /// <summary>
        /// Paired with HandleQueueEmpty. Auto sync stays off on every board until that handler
        /// turns it back on. The battle state step is skipped when BattleStateManager.Instance is
        /// null.
        /// </summary>
        private void HandleQueueStarted()
        {
            IsQueueProcessing = true;

            var battleState = BattleStateManager.Instance;
            if (battleState != null)
            {
                battleState.BeginResolving();
            }

            if (_cachedBoards == null) CacheBoardViews();
            foreach (var board in _cachedBoards)
            {
                board.DisableAutoSync();
            }

            if (log) Debug.Log("[GM] ★ Queue started - IsQueueProcessing=TRUE, AutoSync DISABLED");
        }

        /// <summary>
        /// SyncAll runs before EnableAutoSync so each view catches up on all cell changes made
        /// while syncing was off. The turn transition is completed only after the boards have
        /// resynced.
        /// </summary>
        private void HandleQueueEmpty()
        {
            IsQueueProcessing = false;

            var battleState = BattleStateManager.Instance;
            if (battleState != null)
            {
                battleState.EndResolving();
            }

            if (_cachedBoards == null) CacheBoardViews();
            foreach (var board in _cachedBoards)
            {
                board.SyncAll();
                board.EnableAutoSync();
            }

            if (log) Debug.Log("[GM] ★ Queue empty - IsQueueProcessing=FALSE, AutoSync ENABLED + SyncAll");

            // A turn transition that was held back while actions were still resolving is finished
            // here, once the queue has drained.
            if (_pendingTurnTransition)
            {
                CompleteTurnTransition();
            }

        }
        #region Play Targeting

        [Obsolete("Use PlayCardViaQueue with Play target instead")]
        public void RequestPlayFromUnit(int side, int cellIndex, int unitType, CardEffectEntry effect)
        {
            Debug.LogWarning("[GM] RequestPlayFromUnit is obsolete. Use PlayCardViaQueue instead.");
        }
        /// <summary>
        /// Narrows the arguments for the RPC: side, cell and filter to byte, and card and unit type
        /// to ushort. In C#'s default unchecked context, values outside those ranges wrap instead
        /// of throwing.
        /// </summary>
        internal void InvokePlayTargeting(int side, int cellIndex, int cardId, int unitType, TargetFilter filter)
        {
            if (log) Debug.Log($"[GM] ★ InvokePlayTargeting: ({side},{cellIndex}) card={cardId} filter={filter}");
            RPC_RequestPlayTargeting((byte)side, (byte)cellIndex, (ushort)cardId, (ushort)unitType, (byte)filter);
        }

        [Obsolete("Use PlayCardViaQueue with Play target instead")]
        public void RequestCompletePlay(int targetSide, int targetIndex)
        {
            Debug.LogWarning("[GM] RequestCompletePlay is obsolete. Use PlayCardViaQueue instead.");
        }

        [Obsolete("Play skip is no longer needed")]
        public void RequestSkipPlay()
        {
            Debug.LogWarning("[GM] RequestSkipBPlay is obsolete.");
        }
        #endregion

        /// <summary>
        /// 클라이언트용: ActionVisualizer만 초기화하는 경량 버전
        /// </summary>
        private void InitActionVisualizerOnly()
        {
            _actionVisualizer = FindFirstObjectByType<ActionVisualizer>();
            if (_actionVisualizer == null)
            {
                GameObject visualizerObj = new GameObject("ActionVisualizer");
                _actionVisualizer = visualizerObj.AddComponent<ActionVisualizer>();
            }

            _actionVisualizer.SetGameManager(this);
            _actionVisualizer.SetLocalSide(GetLocalSide());

            if (log) Debug.Log($"[GM] ★ ActionVisualizer initialized (client, localSide={GetLocalSide()})");
        }
        bool IActionQueueContext.HasStateAuthority => HasStateAuthority;
        int IActionQueueContext.CellCount => CellCount;
        /// <summary>
        /// Only the index is checked, and the side is passed through as given. An out-of-range
        /// index returns an empty default BoardCell instead of throwing.
        /// </summary>
        object IActionQueueContext.GetCell(int side, int index)
        {
            if (index < 0 || index >= CellCount) return default(BoardCell);
            return GetCellInternal(side, index);
        }
        /// <summary>
        /// Silently ignores an out-of-range index and any object that is not a BoardCell.
        /// </summary>
        void IActionQueueContext.SetCell(int side, int index, object cell)
        {
            if (index < 0 || index >= CellCount) return;
            if (cell is BoardCell boardCell)
                SetCellInternal(side, index, boardCell);
        }
        /// <summary>
        /// Clearing means writing a freshly constructed BoardCell over the slot.
        /// </summary>
        void IActionQueueContext.ClearCell(int side, int index)
        {
            if (index < 0 || index >= CellCount) return;
            SetCellInternal(side, index, new BoardCell());
        }

        /// <summary>
        /// This getter and the three below return false or 0 when the object is not a BoardCell, so
        /// callers cannot tell a bad argument from an empty value.
        /// </summary>
        bool IActionQueueContext.IsCellOccupied(object cell)
        {
            if (cell is BoardCell board) return IsOccupied(board);
            return false;
        }

        int IActionQueueContext.GetCellHp(object cell)
        {
            if (cell is BoardCell board) return board.hp;
            return 0;
        }

        int IActionQueueContext.GetCellAtk(object cell)
        {
            if (cell is BoardCell board) return board.atk;
            return 0;
        }

        int IActionQueueContext.GetCellUnitType(object cell)
        {
            if (cell is BoardCell board) return board.unitType;
            return 0;
        }

        /// <summary>
        /// Builds a new BoardCell, copying unitType, owner, atk, maxHp and flags, rather than
        /// changing the one passed in. HP is floored at zero: for example, hp 5 with damage 8 gives
        /// Max(0, -3) = 0. A non-BoardCell argument is returned unchanged.
        /// </summary>
        object IActionQueueContext.CreateCellWithDamage(object cell, int damage)
        {
            if (cell is BoardCell board)
            {
                int newHp = Mathf.Max(0, board.hp - damage);
                return new BoardCell
                {
                    unitType = board.unitType,
                    owner = board.owner,
                    hp = (byte)newHp,
                    atk = board.atk,
                    maxHp = board.maxHp,
                    flags = board.flags
                };
            }
            return cell;
        }

        int IActionQueueContext.GetUnitMaxHp(int unitType)
        {
            return UnitContent.GetMaxHp(unitType);
        }

        /// <summary>
        /// Returns without any signal when the index is out of range, the unit type is invalid, or
        /// the target cell is already occupied. An existing unit is never replaced.
        /// </summary>
        void IActionQueueContext.SummonUnitForQueue(int side, int cellIndex, int unitType)
        {
            if (cellIndex < 0 || cellIndex >= CellCount) return;
            if (!UnitContent.IsValid(unitType)) return;

            var target = GetCellInternal(side, cellIndex);
            if (IsOccupied(target))
            {
                return;
            }

            BoardCell unit = MakeUnit((byte)side, (ushort)unitType);
            SetCellInternal(side, cellIndex, unit);

            if (log) Debug.Log($"[GM] SummonUnitForQueue: side={side} cell={cellIndex} type={unitType}");
        }

        /// <summary>
        /// Returns 0 for an out-of-range index, an empty cell, or a unit type that has no matching
        /// card. Callers therefore read 0 as "no card".
        /// </summary>
        int IActionQueueContext.GetUnitCardId(int side, int cellIndex)
        {
            if (cellIndex < 0 || cellIndex >= CellCount) return 0;

            var cell = GetCellInternal(side, cellIndex);
            if (!IsOccupied(cell)) return 0;

            if (CardContent.TryGetByUnitType(cell.unitType, out CardDef cardDef))
            {
                return cardDef.cardId;
            }
            return 0;
        }


        /// <summary>
        /// A read-modify-write through GetAttacksUsed and SetAttacksUsed, with no index check at
        /// this level.
        /// </summary>
        void IActionQueueContext.IncrementAttacksUsed(int side, int index)
        {
            int current = GetAttacksUsed(side, index);
            SetAttacksUsed(side, index, current + 1);
        }

        /// <summary>
        /// The defender is 1 - attackerSide, so attacker 0 damages BaseHP1 and attacker 1 damages
        /// BaseHP0. Any other side value falls into the else branch. HP is floored at zero: BaseHP1
        /// = 3 with damage 5 gives 0. The local event fires before the RPC. The RPC sends damage as
        /// a byte, so amounts above 255 wrap in the effect payload while the HP change uses the
        /// full int.
        /// </summary>
        void IActionQueueContext.ApplyBaseAttack(int attackerSide, int attackerIndex, int damage)
        {
            int defenderSide = 1 - attackerSide;
            if (defenderSide == 0)
            {
                BaseHP0 = Mathf.Max(0, BaseHP0 - damage);
            }
            else
            {
                BaseHP1 = Mathf.Max(0, BaseHP1 - damage);
            }

            OnBaseAttacked?.Invoke(attackerSide, attackerIndex, damage);
            RPC_BaseAttackFx((byte)attackerSide, (byte)attackerIndex, (byte)damage);

            if (log) Debug.Log($"[GM] ApplyBaseAttack: ({attackerSide},{attackerIndex}) dmg={damage} -> Base{defenderSide} HP={(defenderSide == 0 ? BaseHP0 : BaseHP1)}");
        }
    }
}
