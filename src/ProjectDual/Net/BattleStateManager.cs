using System;
using UnityEngine;
using ProjectDual.Cards;
using ProjectDual.Audio;

namespace ProjectDual.Net
{
    /// <summary>
    /// BattleStateManager - FSM-based state manager for battle UI and input.
    /// 
    /// Design Principles:
    /// 1. Perspective Normalization: 상대 시점 변환은 GM에서 처리, BSM은 정규화된 데이터만 수신
    /// 2. Strict FSM: 모드 전환은 명확한 공개 메서드로만 가능
    /// 3. Turn-based Safety: 여기선 IsMyTurn만 사용
    /// 4. Single Responsibility: UI 데이터 브로드캐스팅 + 입력 FSM. GM은 규칙 처리.
    /// </summary>
    public class BattleStateManager : MonoBehaviour
    {
        // Singleton
        private static BattleStateManager _instance;

        /// <summary>
        /// Singleton accessor. Falls back to a scene search if not yet registered.
        /// </summary>
        public static BattleStateManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // While nothing is registered, every access runs a scene search, and it keeps
                    // searching until an instance is found.
                    _instance = FindFirstObjectByType<BattleStateManager>();
                    if (_instance == null)
                        Debug.LogError("[BattleStateManager] Instance not found!");
                }
                return _instance;
            }
        }

        /// <summary>True if an instance exists (registered or in scene).</summary>
        public static bool HasInstance => _instance != null || FindFirstObjectByType<BattleStateManager>() != null;

        // ========================================================================
        // INPUT MODE (FSM States)
        // ========================================================================

        /// <summary>
        /// Input mode controlling what actions are allowed.
        /// 
        /// IMPORTANT: This is separate from TargetingType!
        /// - InputMode = WHO can do WHAT (permission/lock state)
        /// - TargetingType = WHAT is being selected (UI intent state)
        /// 
        /// For example:
        /// - MyTurn + Ready = can interact
        /// - MyTurn + Resolving = cannot interact (animation running)
        /// - MyTurn + Ready + TargetingType.Play = selecting summon position
        /// </summary>
        public enum InputMode
        {
            /// <summary>Not my turn or initial state. No interactions allowed.</summary>
            Idle,

            /// <summary>My turn, waiting for input. Hand/Board/EndTurn interactions allowed.</summary>
            Ready,

            /// <summary>Processing event/animation. All interactions blocked.</summary>
            Resolving
        }

        /// <summary>
        /// Animation states for queue-based playback.
        /// </summary>
        public enum AnimationState
        {
            None,
            Drawing,
            Discarding,
            Summoning,
            Attacking,
            SpellCasting,
            Effect,
            Resolving
        }

        // ========================================================================
        // REFERENCES
        // ========================================================================
        
        [Header("References")]
        [SerializeField] private BattleNetGameManager _gm;

        // ========================================================================
        // INPUT MODE STATE
        // ========================================================================
        
        [Header("Debug")]
        [SerializeField] private bool _logStateChanges = true;
        [SerializeField] private InputMode _currentMode = InputMode.Idle;

        /// <summary>
        /// Current input mode. Controls what actions are allowed.
        /// </summary>
        public InputMode CurrentMode => _currentMode;

        /// <summary>
        /// Fired when input mode changes.
        /// </summary>
        public event Action<InputMode> OnModeChanged;

        // ========================================================================
        // IDENTITY
        // ========================================================================

        /// <summary>My side (0=A, 1=B). -1 = not yet confirmed by server.</summary>
        private int _mySide = -1;
        public int MySide => _mySide;

        // ========================================================================
        // SELECTION STATE - Typed!
        // ========================================================================

        [SerializeField] private SelectionContext _selection = new SelectionContext();

        /// <summary>Current selection context.</summary>
        public SelectionContext Selection => _selection;

        /// <summary>
        /// Fired when selection context changes.
        /// UI components should listen to this, NOT poll selection state.
        /// </summary>
        public event Action OnSelectionChanged;

        // ========================================================================
        // DERIVED PROPERTIES ("Intent" Aggregation)
        // ========================================================================

        private bool _isMyTurn = false;
        public bool IsMyTurn => _isMyTurn;
        public bool IsResolving => _currentMode == InputMode.Resolving;
        public bool CanInteract => _currentMode == InputMode.Ready;

        /// <summary>Fired when turn starts/ends for local player.</summary>
        public event Action<bool> OnMyTurnChanged;

        // ========================================================================
        // HAND (Normalized View)
        // ========================================================================

        public const int MaxHandSize = 10;
        
        /// <summary>Cards in hand as CardId array.</summary>
        private readonly CardId[] _hand = new CardId[MaxHandSize];
        private int _handCount = 0;
        
        /// <summary>Number of cards in hand.</summary>
        public int HandCount => _handCount;

        /// <summary>Get CardId at hand index.</summary>
        public CardId GetCard(int index)
        {
            // An out-of-range index returns CardId.None, the same value an empty slot holds.
            if (index < 0 || index >= MaxHandSize) return CardId.None;
            return _hand[index];
        }

        /// <summary>Get hand snapshot - copies current hand to destination array.</summary>
        public void GetHandSnapshot(CardId[] dest)
        {
            if (dest == null) return;
            // Copies at most MaxHandSize entries. A shorter destination gets only its leading
            // slots, and a longer one keeps its extra entries unchanged.
            int count = Mathf.Min(dest.Length, MaxHandSize);
            for (int i = 0; i < count; i++)
                dest[i] = _hand[i];
        }

        /// <summary>Fired when hand changes. UI should rebuild hand display.</summary>
        public event Action OnHandChanged;

        // ========================================================================
        // DRAW FX EVENT
        // ========================================================================

        /// <summary>
        /// Fired when local player draws cards (for UI FX).
        /// handCount = hand count after the draw, count = number of cards drawn.
        /// </summary>
        public event Action<int, int> OnDrawFx; // (handCount, count)

        // ========================================================================
        // CARD PLAYED EVENT (for ASAP animations)
        // ========================================================================

        /// <summary>
        /// Fired when a card is played from hand by local player.
        /// Used for immediate animations (e.g., hand card → graveyard) without waiting for server snapshot.
        /// </summary>
        public event Action<int, CardId> OnCardPlayedFx;  // (handIndex, cardId)

        // ========================================================================
        // ENERGY
        // ========================================================================

        private int _energy = 0;
        private int _energyCap = 0;
        
        public int Energy => _energy;
        public int EnergyCap => _energyCap;
        /// <summary>
        /// A side counts as confirmed once it is 0 or greater, and -1 marks the unconfirmed start.
        /// </summary>
        public bool IsSideConfirmed => _mySide >= 0;

        /// <summary>Fired when side is confirmed by server.</summary>
        public event Action<int> OnSideConfirmed;

        /// <summary>Fired when player's energy changes.</summary>
        public event Action<int, int> OnEnergyChanged;

        // ========================================================================
        // ANIMATION LOCK
        // ========================================================================

        private bool _animationLocked = false;
        private float _animationLockTimer = 0f;
        
        /// <summary>
        /// Locked while either the flag or the timer is set. BeginAnimation sets only the flag, so
        /// that lock lasts until EndAnimation, UnlockAnimation, EndResolving or the start of my
        /// turn.
        /// </summary>
        public bool IsAnimationLocked => _animationLocked || _animationLockTimer > 0;

        // Current animation state
        private AnimationState _currentAnimState = AnimationState.None;
        public AnimationState CurrentAnimationState => _currentAnimState;
        public event Action<AnimationState> OnAnimationStateChanged;

        // ========================================================================
        // TARGETING MASKS (from GM)
        // ========================================================================

        public const int MaxBoardCellCount = 12;  // 6x2
        /// <summary>
        /// Cell indices from 0 to 11 are valid for the mask and the targeting queries.
        /// </summary>
        public static int BoardCellCount => MaxBoardCellCount;
        private readonly bool[] _targetableMask = new bool[MaxBoardCellCount];
        private bool _hasTargetableMask = false;
        
        public bool HasTargetableMask => _hasTargetableMask;

        /// <summary>Fired when targeting masks change.</summary>
        public event Action OnMasksChanged;

        // ========================================================================
        // UNITY LIFECYCLE
        // ========================================================================

        private void Awake()
        {
            // Only the first instance to wake keeps the singleton. Later copies destroy their
            // whole GameObject.
            if (_instance != null && _instance != this)
            {
                Debug.LogWarning("[BattleStateManager] Duplicate instance destroyed");
                Destroy(gameObject);
                return;
            }
            // Registered before the selection hookup so that Instance resolves to this object from
            // here on.
            _instance = this;
            
            // Initialize selection context logging
            _selection.SetLogging(_logStateChanges);
            
            // Subscribe to selection changes
            SubscribeSelectionEvents();
        }

        private void OnDestroy()
        {
            if (_instance == this) 
                _instance = null;
            
            UnsubscribeSelectionEvents();
        }

        private void Update()
        {
            // Unlock animation after timer
            if (_animationLockTimer > 0)
            {
                _animationLockTimer -= Time.deltaTime;
                // When the countdown reaches zero it clears the flag as well. This also ends a
                // lock that BeginAnimation set if a timed lock was running at the same time.
                if (_animationLockTimer <= 0)
                {
                    _animationLockTimer = 0;
                    _animationLocked = false;
                }
            }
        }

        // ========================================================================
        // SELECTION EVENT SUBSCRIPTIONS
        // ========================================================================

        private void SubscribeSelectionEvents()
        {
            // The handler is a lambda, so it cannot be removed with -=. It lives as long as
            // _selection's event holds it.
            _selection.OnChanged += () => OnSelectionChanged?.Invoke();
        }

        private void UnsubscribeSelectionEvents()
        {
            // Events auto-cleanup when object destroyed
        }

        // ========================================================================
        // INITIALIZATION
        // ========================================================================

        /// <summary>
        /// Subscribe to network events from GM.
        /// GM is the source of truth; BSM is the UI-facing normalized state.
        /// </summary>
        public void Initialize(BattleNetGameManager gm)
        {
            if (gm == null)
            {
                Debug.LogError("[BattleStateManager] Initialize with null GM!");
                return;
            }
            
            _gm = gm;
            
            // Subscribe to GM events
            _gm.DrawHandFx += OnGM_DrawHandFx;
            _gm.CardPlayedFx += OnGM_CardPlayedFx;

            // Runs after the GM subscriptions, so the mode reflects the GM's turn at
            // initialization time.
            SyncInitialTurnState();
            
            if (_logStateChanges)
                Debug.Log($"[BattleStateManager] Initialized, Mode={_currentMode}");
        }

        private void SyncInitialTurnState()
        {
            if (_gm == null)
                return;

            bool isMyTurn = _gm.IsLocalPlayerTurn;
            _isMyTurn = isMyTurn;
            // Sets the fields directly, so no OnModeChanged or OnMyTurnChanged event fires for the
            // initial state.
            _currentMode = isMyTurn ? InputMode.Ready : InputMode.Idle;
        }


        /// <summary>
        /// Clear all state (for game restart).
        /// </summary>
        public void ClearAllState()
        {
            // Fields are reset directly, and no change events fire. Listeners must refresh on
            // their own after a restart.
            _currentMode = InputMode.Idle;
            _isMyTurn = false;
            
            _selection.Clear();
            
            // Clear hand
            for (int i = 0; i < MaxHandSize; i++)
                _hand[i] = CardId.None;
            _handCount = 0;
            
            ClearTargetableMask();
            
            _animationLocked = false;
            _animationLockTimer = 0;
            
            // -1 returns to the unconfirmed state, so IsSideConfirmed becomes false and
            // side-filtered FX are dropped until a side is set.
            _mySide = -1;
            _energy = 0;
            _energyCap = 0;
        }

        // ========================================================================
        // PUBLIC API - Mode Management
        // ========================================================================

        private void SetMode(InputMode newMode)
        {
            // No event fires when the mode is unchanged, so repeated calls with the same mode are
            // silent.
            if (_currentMode == newMode) return;
            
            var oldMode = _currentMode;
            _currentMode = newMode;
            
            if (_logStateChanges)
                Debug.Log($"[FSM] {oldMode} -> {newMode}");
            
            OnModeChanged?.Invoke(newMode);
        }

        /// <summary>
        /// Set whether it's my turn.
        /// </summary>
        public void SetTurn(bool isMyTurn)
        {
            // A repeated call with the same turn value returns early. Selection and masks are then
            // left untouched, and no event fires.
            if (_isMyTurn == isMyTurn) return;
            
            _isMyTurn = isMyTurn;
            
            if (_logStateChanges)
                Debug.Log($"[FSM] Turn changed: isMyTurn={isMyTurn}");
            
            // Clear animation lock when turn STARTS
            if (isMyTurn)
            {
                // Safety: ensure animation lock is cleared at my turn start
                _animationLocked = false;
                // A new turn always starts unlocked, even if an earlier animation never ended its
                // lock.
                _animationLockTimer = 0f;
                
                if (_logStateChanges)
                    Debug.Log($"[FSM] Animation lock cleared on my turn start");
            }
            
            // Clear selection on turn change
            _selection.Clear();
            // Selection and targeting are cleared on both turn start and turn end, so no stale
            // choice carries over.
            ClearTargetableMask();
            
            // Update FSM state
            SetMode(isMyTurn ? InputMode.Ready : InputMode.Idle);
            
            // Raised after the mode is updated, so listeners already see Ready or Idle.
            OnMyTurnChanged?.Invoke(isMyTurn);
        }

        /// <summary>
        /// Begin resolving (animation/event processing). Blocks all interactions.
        /// FSM: InputMode = Resolving
        /// </summary>
        public void BeginResolving()
        {
            // Already in Resolving - no-op to avoid double processing
            if (_currentMode == InputMode.Resolving)
                return;
            
            // Entering Resolving drops any selection and targets, because input is blocked until
            // EndResolving.
            if (_logStateChanges)
                Debug.Log("[FSM] Begin Resolving");
            
            _selection.Clear();
            ClearTargetableMask();
            
            SetMode(InputMode.Resolving);
        }

        /// <summary>
        /// End resolving. Restores appropriate mode based on turn.
        /// FSM: InputMode = Resolving -> Ready or Idle
        /// </summary>
        public void EndResolving()
        {
            // Only leaves Resolving. In any other mode the call does nothing, and the lock is not
            // cleared.
            if (_currentMode != InputMode.Resolving)
                return;
            
            if (_logStateChanges)
                Debug.Log("[FSM] End Resolving");
            
            // Clear animation lock when resolving ends
            _animationLocked = false;
            // Clears the animation lock but leaves CurrentAnimationState as it was.
            _animationLockTimer = 0f;
            
            _selection.Clear();
            
            // Restore mode based on turn
            SetMode(_isMyTurn ? InputMode.Ready : InputMode.Idle);
        }

        /// <summary>
        /// Select a card from hand for playing.
        /// FSM: InputMode.Ready -> TargetingType.SelectCard (not a mode change!)
        /// </summary>
        public void SelectCard(int handIndex)
        {
            // Card selection is only accepted in Ready. Idle and Resolving reject it without
            // changing the selection.
            if (_currentMode != InputMode.Ready)
            {
                if (_logStateChanges)
                    Debug.Log($"[BSM] SelectCard rejected: not Ready ({_currentMode})");
                return;
            }
            
            // An index out of range or an empty slot clears the current card selection instead of
            // being ignored.
            if (handIndex < 0 || handIndex >= MaxHandSize)
            {
                _selection.DeselectCard();
                return;
            }
            
            CardId cardId = _hand[handIndex];
            if (cardId == CardId.None)
            {
                _selection.DeselectCard();
                return;
            }
            
            // Toggle: click same card to deselect
            if (_selection.CardIndex == handIndex)
            {
                // Clicking the selected card again toggles it off and drops its targeting mask.
                _selection.DeselectCard();
                ClearTargetableMask();
            }
            else
            {
                // Choosing a different card replaces the selection. The existing mask is left for
                // the caller to reset.
                _selection.SelectCard(handIndex, cardId);
            }
        }

        /// <summary>
        /// Deselect current card selection.
        /// </summary>
        public void DeselectCard()
        {
            _selection.DeselectCard();
            ClearTargetableMask();
        }

        /// <summary>
        /// Cancel current action. Clears all pending state.
        /// </summary>
        public void CancelCurrentAction()
        {
            if (_logStateChanges)
                Debug.Log("[BSM] CancelCurrentAction");
            
            _selection.Clear();
            ClearTargetableMask();
        }

        /// <summary>
        /// Set summon position (for CardSelected mode).
        /// </summary>
        public void SetSummonPosition(int cellIndex, bool needsPlay, TargetFilter playFilter = TargetFilter.None)
        {
            _selection.SetSummonPosition(cellIndex, needsPlay, playFilter);
        }

        /// <summary>
        /// Begin spell targeting.
        /// </summary>
        public void BeginSpellTargeting(TargetFilter filter)
        {
            _selection.BeginSpellTargeting(filter);
        }

        /// <summary>
        /// Set target for Play or Spell.
        /// </summary>
        public void SetTarget(int side, int cellIndex)
        {
            _selection.SetTarget(side, cellIndex);
        }

        /// <summary>
        /// Select attacker for battle.
        /// FSM: InputMode.Ready -> TargetingType.SelectAttacker
        /// </summary>
        public void SelectAttacker(int cellIndex)
        {
            if (_currentMode != InputMode.Ready)
                return;
            
            // CanUnitAttack로 일원화
            if (_gm != null && _mySide >= 0 && !_gm.CanUnitAttack(_mySide, cellIndex))
            {
                Debug.Log($"[BSM] SelectAttacker blocked: CanUnitAttack=false (cellIndex={cellIndex})");
                return;
            }
            
            _selection.SelectAttacker(cellIndex);
        }

        /// <summary>
        /// Set attack target (after SelectAttacker).
        /// </summary>
        public void SetAttackTarget(int cellIndex)
        {
            _selection.SetAttackTarget(cellIndex);
        }

        // ========================================================================
        // PUBLIC API - Hand
        // ========================================================================

        /// <summary>
        /// Set hand from CardId array.
        /// Called when receiving ServerSnapshot or GameStateSnapshot.
        /// </summary>
        /// <param name="cards">Card IDs to set as hand. Missing entries are treated as CardId.None.</param>
        public void SetHand(CardId[] cards)
        {
            // A null array leaves the hand unchanged and fires no event. An empty array clears the
            // hand.
            if (cards == null) return;

            int validCount = 0;
            for (int i = 0; i < MaxHandSize; i++)
            {
                // Shorter input is padded with CardId.None, and entries past MaxHandSize are
                // dropped.
                CardId newCard = (i < cards.Length) ? cards[i] : CardId.None;
                _hand[i] = newCard;
                if (_hand[i] != CardId.None) validCount++;
            }
            // Counts non-empty slots rather than the highest used index. With gaps such as [A,
            // None, B], the count is 2 while B sits at index 2.
            _handCount = validCount;
            
            if (_logStateChanges)
                Debug.Log($"[BSM] Hand updated: count={_handCount}");

            // Fires on every call, even if the contents did not change.
            OnHandChanged?.Invoke();
        }

        /// <summary>
        /// Set hand from byte array (legacy compatibility).
        /// Converts byte values to CardId.
        /// </summary>
        /// <param name="cardIds">Byte array of card IDs</param>
        /// <param name="offset">Offset in the array to start reading from</param>
        /// <param name="count">Number of cards to read (max MaxHandSize)</param>
        public void SetHand(byte[] cardIds, int offset = 0, int count = MaxHandSize)
        {
            if (cardIds == null) return;
            
            CardId[] converted = new CardId[MaxHandSize];
            // Reads at most MaxHandSize entries starting at offset. Positions past the end of the
            // source become CardId.None.
            count = Mathf.Min(count, MaxHandSize);
            
            for (int i = 0; i < count; i++)
            {
                int srcIndex = offset + i;
                // Each byte is cast straight to CardId, so only values 0 through 255 can arrive
                // this way.
                converted[i] = (srcIndex < cardIds.Length) 
                    ? (CardId)cardIds[srcIndex] 
                    : CardId.None;
            }
            
            SetHand(converted);
        }

        /// <summary>
        /// Force refresh hand UI even if count is same.
        /// Used when Draw FX + Reorder happened within same frame.
        /// </summary>
        public void ForceHandRefresh()
        {
            // OnHandChanged also fires here without any state change, so listeners must tolerate
            // redundant rebuilds.
            OnHandChanged?.Invoke();
        }

        // ========================================================================
        // PUBLIC API - Energy
        // ========================================================================

        public void SetEnergy(int energy, int cap)
        {
            // The event fires only when either value actually changes.
            if (_energy == energy && _energyCap == cap) return;
            
            _energy = energy;
            _energyCap = cap;
            
            OnEnergyChanged?.Invoke(energy, cap);
        }

        /// <summary>
        /// Check if player can afford a card by CardId.
        /// </summary>
        public bool CanAfford(CardId id)
        {
            CardDef def;
            // A card with no definition counts as unaffordable. CardId.None is treated the same
            // way whenever it has no definition.
            if (!CardContent.TryGet(id, out def)) return false;
            return _energy >= def.cost;
        }

        /// <summary>
        /// Check if player can afford a card at hand index.
        /// </summary>
        public bool CanAfford(int handIndex)
        {
            // An index out of range is unaffordable rather than an error.
            if (handIndex < 0 || handIndex >= MaxHandSize) return false;
            return CanAfford(_hand[handIndex]);
        }

        // ========================================================================
        // PUBLIC API - Side & Masks
        // ========================================================================

        public void SetMySide(int side)
        {
            // Setting the same side again fires no event, so OnSideConfirmed fires once per
            // distinct value.
            if (_mySide == side) return;
            _mySide = side;
            
            if (_logStateChanges)
                Debug.Log($"[BSM] MySide confirmed: {side}");
            
            OnSideConfirmed?.Invoke(side);
        }

        /// <summary>
        /// Confirm side (called from BattleNetGameManager).
        /// </summary>
        public void ConfirmSide(int side)
        {
            SetMySide(side);
        }

        public void SetTargetableMask(bool[] mask)
        {
            // A null or empty mask means no targeting, and the mask is cleared rather than set to
            // all false.
            if (mask == null || mask.Length == 0)
            {
                ClearTargetableMask();
                return;
            }
            
            int count = Mathf.Min(mask.Length, MaxBoardCellCount);
            for (int i = 0; i < count; i++)
                _targetableMask[i] = mask[i];
            // Cells beyond the supplied mask are marked not targetable, so a shorter mask never
            // leaves stale true values.
            for (int i = count; i < MaxBoardCellCount; i++)
                _targetableMask[i] = false;
            
            // Any non-empty mask counts as present, even if every entry is false, and the event
            // fires on every call.
            _hasTargetableMask = true;
            OnMasksChanged?.Invoke();
        }

        public void ClearTargetableMask()
        {
            // No event fires when there is no mask already. This lets the many callers clear
            // freely.
            if (!_hasTargetableMask) return;
            
            for (int i = 0; i < MaxBoardCellCount; i++)
                _targetableMask[i] = false;
            
            _hasTargetableMask = false;
            OnMasksChanged?.Invoke();
        }

        public void GetTargetableMask(bool[] outMask)
        {
            if (outMask == null) return;
            
            // Copies only the overlap. Extra entries in a longer output array are left as they
            // were.
            int len = Mathf.Min(outMask.Length, _targetableMask.Length);
            for (int i = 0; i < len; i++)
                outMask[i] = _targetableMask[i];
        }

        public bool IsTargetable(int cellIndex)
        {
            if (cellIndex < 0 || cellIndex >= MaxBoardCellCount) return false;
            // Without a mask, every cell reports not targetable, whatever the array holds.
            return _hasTargetableMask && _targetableMask[cellIndex];
        }

        // ========================================================================
        // PUBLIC API - Animation Lock
        // ========================================================================

        public void LockAnimation(float duration = 0.5f)
        {
            _animationLocked = true;
            // A new call replaces any remaining time rather than adding to it.
            _animationLockTimer = duration;
        }

        public void UnlockAnimation()
        {
            _animationLocked = false;
            _animationLockTimer = 0f;
        }

        public void BeginAnimation(AnimationState state)
        {
            // No timer is set, so this lock does not expire by itself.
            _animationLocked = true;
            _currentAnimState = state;
            
            if (_logStateChanges)
                Debug.Log($"[StateManager] Animation started: {state}");
            
            OnAnimationStateChanged?.Invoke(state);
        }

        public void EndAnimation()
        {
            _animationLocked = false;
            _animationLockTimer = 0f;
            
            var oldState = _currentAnimState;
            _currentAnimState = AnimationState.None;
            
            if (_logStateChanges)
                Debug.Log($"[StateManager] Animation ended: {oldState}");
            
            // Listeners receive None here, not the state that ended.
            OnAnimationStateChanged?.Invoke(AnimationState.None);
        }

        // ========================================================================
        // GM EVENT SUBSCRIPTIONS
        // ========================================================================

        /// <summary>
        /// GM DrawHandFx → BSM OnDrawFx (UI FX for draw highlight).
        /// </summary>
        private void OnGM_DrawHandFx(byte side, byte drawCount, byte prevHandCount, byte drawFxFlag)
        {
            // Only for my side
            if (side != _mySide) return;
            
            // Listeners compute: newCardIndex = handCount - drawCount
            // For FIFO (오른쪽에서 추가), newCardIndex = prevHandCount (new cards start right after existing)
            // So passing prevHandCount + drawCount makes `handCount - drawCount = prevHandCount`
            int fakeHandCount = prevHandCount + drawCount;

            // Listeners compute the first new card's index as handCount - drawCount, so this
            // passes the hand count after the draw, built from the count before it. For example,
            // prevHandCount 3 and drawCount 2 give 5, and listeners get 5 - 2 = 3, the slot right
            // after the existing cards.
            OnDrawFx?.Invoke(fakeHandCount, drawCount);
        }

        /// <summary>
        /// GM CardPlayedFx → BSM OnCardPlayedFx (for ASAP animations like hand card → graveyard).
        /// </summary>
        private void OnGM_CardPlayedFx(byte casterSide, byte handIndex, ushort cardId)
        {
            // SFX를 side 분기 전에 먼저 재생, 상대 카드 플레이도 듣도록
            AudioManager.Play(SFXType.CardPlay, 1f);

            // Only for my side (effect/animation is side-locked)
            if (casterSide != _mySide) return;

            // The card-play sound above plays before the side check, so the opponent's plays are
            // heard too. Only the local side's plays raise this event, and the hand index refers
            // to the local hand.
            OnCardPlayedFx?.Invoke(handIndex, (CardId)cardId);
        }

        // ========================================================================
        // INPUT GATES (Query Methods)
        // ========================================================================

        public bool CanInteractWithHand()
        {
            // Needs Ready, my turn and no animation lock. Ready alone does not guarantee the lock
            // is clear.
            return _currentMode == InputMode.Ready 
                && _isMyTurn 
                && !IsAnimationLocked;
        }

        public bool CanViewBoardInfo()
        {
            return _gm != null;
        }

        public bool IsSummonPlacingMode()
        {
            // Summon placement needs a card-selected context that actually holds a card.
            return _currentMode == InputMode.Ready 
                && _selection.Type == SelectionType.CardSelected
                && _selection.HasCard;
        }

        public bool IsPlayTargetingMode()
        {
            // Both targeting queries also require Ready, so a targeting type left over during
            // Resolving or Idle reads as false.
            return _currentMode == InputMode.Ready && _selection.TargetingType == TargetingType.Play;
        }

        public bool IsSpellTargetingMode()
        {
            return _currentMode == InputMode.Ready && _selection.TargetingType == TargetingType.Spell;
        }

        // ========================================================================
        // RICH API (for new UI code)
        // ========================================================================

        /// <summary>Selected card index (-1 if none). Convenience accessor.</summary>
        public int SelectedCardIndex => _selection.CardIndex;
        
        /// <summary>Selected card ID. Convenience accessor.</summary>
        public CardId SelectedCardId => _selection.CardId;
        
        /// <summary>Summon position (-1 if not set). Convenience accessor.</summary>
        public int SummonPosition => _selection.SummonPosition;
        
        /// <summary>Has summon position set. Convenience accessor.</summary>
        public bool HasSummonPosition => _selection.HasSummonPosition;
        
        /// <summary>Play target filter. Convenience accessor.</summary>
        public TargetFilter PlayFilter => _selection.TargetFilter;

        /// <summary>All-in-one clear helper.</summary>
        public void ClearAllSelections()
        {
            // Same effect as CancelCurrentAction, including its log line.
            CancelCurrentAction();
        }

        /// <summary>Switch to card selection mode (deselect tiles).</summary>
        public void SwitchToCardMode()
        {
            CancelCurrentAction();
        }
    }
}
