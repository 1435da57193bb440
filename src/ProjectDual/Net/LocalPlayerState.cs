/*
 * Keeps a per-client copy of the player's side, turn, match-end flag, energy and base HP by
 * polling the injected BattleNetGameManager. Each change raises an event for views and is
 * forwarded to BattleStateManager when that singleton exists. SetGameManager must run first: it
 * resolves the side, does an initial poll and restores the last hand snapshot, and Update then
 * keeps polling while the manager is network-spawned. Hand and cost queries go to
 * BattleStateManager when present and fall back to the local hand array otherwise. UI input goes
 * through RequestPlayCard, RequestSummon and RequestEndTurn, which check local state before
 * passing the request to the game manager.
 */
using ProjectDual.Cards;
using UnityEngine;

namespace ProjectDual.Net
{
    public class LocalPlayerState : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the first instance and cleared in OnDestroy only if it still points at
        /// this object.
        /// </summary>
        public static LocalPlayerState Instance { get; private set; }

        // ============================================
        // 상수
        // ============================================
        public const int MaxHandSize = 10;

        // ============================================
        // Serialized Fields
        // ============================================

        [Header("Debug")]
        [SerializeField] private bool logStateChanges = true;

        /// <summary>
        /// Seconds between polls; zero or negative polls every frame. With 0.2 and 0.1-second
        /// frames, polling happens every second frame, and the accumulator resets to zero, so
        /// leftover time is dropped.
        /// </summary>
        [Header("Polling")]
        [Tooltip("폴링 간격 (0이면 매 프레임)")]
        [SerializeField] private float pollInterval = 0f;

        /// <summary>
        /// These fields mirror the game manager's values and are serialized only for inspection; a
        /// side of -1 means not yet resolved, which IsSideConfirmed tests.
        /// </summary>
        [Header("Runtime State (Read-Only)")]
        [SerializeField] private int _mySide = -1;
        [SerializeField] private bool _isMyTurn = false;
        [SerializeField] private bool _isMatchEnded = false;
        [SerializeField] private int _handCount = 0;
        [SerializeField] private int _energy = 0;
        [SerializeField] private int _energyCap = 0;
        [SerializeField] private int _myBaseHP = 0;
        [SerializeField] private int _enemyBaseHP = 0;

        /// <summary>
        /// Local hand copy used as the fallback when BattleStateManager.Instance is null;
        /// UpdateHand and ResetState write CardId.None into empty slots.
        /// </summary>
        [System.Obsolete("Phase 2: BattleStateManager.GetCard() 사용")]
        private readonly CardId[] _hand = new CardId[MaxHandSize];

        [System.Obsolete("Phase 2: 제거됨 - 사용하지 않음")]
        private bool _hasQueuedHand = false;

        [System.Obsolete("Phase 2: 제거됨 - 사용하지 않음")]
        private readonly CardId[] _queuedHand = new CardId[MaxHandSize];

        /// <summary>
        /// Reused buffer for TryRestoreHandFromSnapshot, so restoring a snapshot allocates no new
        /// array.
        /// </summary>
        private readonly CardId[] _tmpRestore = new CardId[MaxHandSize];

        // ============================================
        // 런타임 상태 (Private - 외부는 GM 직접 사용)
        // ============================================
        [SerializeField] private BattleNetGameManager _gm;
        /// <summary>
        /// Time since the last poll; only used when pollInterval is positive.
        /// </summary>
        private float _pollAccum = 0f;

        // ============================================
        // 공개 프로퍼티 (필요한 것만)
        // ============================================
        public int MySide => _mySide;
        public bool IsSideConfirmed => _mySide >= 0;

        public bool IsMyTurn => _isMyTurn;   // BattleStateManager.IsMyTurn 사용 권장
        public bool IsMatchEnded => _isMatchEnded;
        public int HandCount => _handCount;  // BattleStateManager.HandCount 사용 권장
        public int Energy => _energy;        // BattleStateManager.Energy 사용 권장
        public int EnergyCap => _energyCap;  // BattleStateManager.EnergyCap 사용 권장
        public int MyBaseHP => _myBaseHP;    // BattleStateManager.MyBaseHP 사용 권장
        public int EnemyBaseHP => _enemyBaseHP; // BattleStateManager.EnemyBaseHP 사용 권장
        /// <summary>
        /// True only with an injected manager that is currently network-spawned, which is the same
        /// gate Update checks before polling.
        /// </summary>
        public bool IsConnected => _gm != null && _gm.IsNetSpawned;
        public BattleNetGameManager GM => _gm;

        [System.Obsolete("Phase 2: BattleStateManager.GetCard() 사용")]
        public bool HasQueuedHand => _hasQueuedHand;

        /// <summary>
        /// With BattleStateManager present the index goes to it unchecked; otherwise the local
        /// array is read, and an index outside 0 to 9 returns CardId.None.
        /// </summary>
        [System.Obsolete("Phase 2: BattleStateManager.GetCard() 사용")]
        public CardId GetCard(int index)
        {
            // BattleStateManager로 위임
            var bsm = BattleStateManager.Instance;
            if (bsm != null)
            {
                return bsm.GetCard(index);
            }

            // Fallback: 인라인 데이터
            if (index < 0 || index >= MaxHandSize) return CardId.None;
            return _hand[index];
        }

        [System.Obsolete("Phase 2: 사용하지 않음")]
        public void CopyHandTo(CardId[] dst)
        {
            if (dst == null) return;
            // Copies up to MaxHandSize slots and pads the rest of dst with CardId.None: a 4-slot
            // dst gets slots 0 to 3, and a 12-slot dst gets all 10 plus two None entries.
            int n = Mathf.Min(dst.Length, MaxHandSize);
            for (int i = 0; i < n; i++) dst[i] = _hand[i];
            for (int i = n; i < dst.Length; i++) dst[i] = CardId.None;
        }

        [System.Obsolete("Phase 2: 사용하지 않음")]
        public void GetHandSnapshot(CardId[] dst) => CopyHandTo(dst);

        [System.Obsolete("Phase 2: BattleStateManager.CanAfford() 사용")]
        public bool CanAfford(CardId id)
        {
            // BattleStateManager로 위임
            var bsm = BattleStateManager.Instance;
            if (bsm != null)
            {
                return bsm.CanAfford(id);
            }

            // Fallback: 인라인 데이터
            if (!CardContent.TryGet(id, out var def)) return false;
            return _energy >= def.cost;
        }

        [System.Obsolete("Phase 2: BattleStateManager.CanAfford() 사용")]
        public bool CanPlayCard(int handIndex)
        {
            // BattleStateManager로 위임
            var bsm = BattleStateManager.Instance;
            // The manager path checks turn, slot and cost; the local path below also refuses once
            // the match has ended and for an index outside the hand.
            if (bsm != null)
            {
                if (!bsm.IsMyTurn) return false;
                CardId cid = bsm.GetCard(handIndex);
                if (cid == CardId.None) return false;
                return bsm.CanAfford(cid);
            }

            // Fallback: 인라인 데이터
            if (!_isMyTurn) return false;
            if (_isMatchEnded) return false;
            if (handIndex < 0 || handIndex >= MaxHandSize) return false;

            CardId id = _hand[handIndex];
            if (id == CardId.None) return false;

            return CanAfford(id);
        }

        // ============================================
        // 이벤트 (View가 구독)
        // ============================================
        public event System.Action<int> OnSideConfirmed;
        public event System.Action OnHandChanged;
        public event System.Action<bool> OnMyTurnChanged;
        public event System.Action<int, int> OnEnergyChanged;
        public event System.Action<int, int> OnBaseHPChanged;
        public event System.Action<bool> OnMatchEnded;

        // FX 이벤트
        public event System.Action<bool> OnDrawFxRequested;
        public event System.Action<int, CardId> OnCardPlayedFx;

        // 연결 상태 이벤트
        public event System.Action OnConnected;
        public event System.Action OnDisconnected;

        // ============================================
        // Unity Lifecycle
        // ============================================

        private void Awake()
        {
            // Keeps the first instance; a later copy destroys its whole GameObject and returns
            // before touching Instance.
            if (Instance != null && Instance != this)
            {
                if (logStateChanges)
                    Debug.LogWarning("[LocalPlayerState] Duplicate instance in scene, destroying self.");
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        private void Update()
        {
            // No polling until a manager is injected and network-spawned, so the fields keep their
            // last values meanwhile.
            if (_gm == null) return;
            if (!_gm.IsNetSpawned) return;

            // 폴링 간격 처리
            if (pollInterval > 0f)
            {
                _pollAccum += Time.deltaTime;
                if (_pollAccum < pollInterval) return;
                _pollAccum = 0f;
            }

            PollGameState();
        }

        private void OnDestroy()
        {
            // Only clears the static reference if this object owns it, so destroying a rejected
            // duplicate leaves the live instance registered.
            if (Instance == this)
                Instance = null;

            // 이벤트 정리
            OnSideConfirmed = null;
            OnHandChanged = null;
            OnMyTurnChanged = null;
            OnEnergyChanged = null;
            OnBaseHPChanged = null;
            OnMatchEnded = null;
            OnDrawFxRequested = null;
            OnCardPlayedFx = null;
            OnConnected = null;
            OnDisconnected = null;
        }

        // ============================================
        // GM 주입
        // ============================================

        public void SetGameManager(BattleNetGameManager gm)
        {
            // A null manager is rejected with an error and no state changes.
            if (gm == null)
            {
                Debug.LogError("[LocalPlayerState] SetGameManager called with null GM!");
                return;
            }

            // Re-injecting the same manager is a no-op, so repeated calls neither re-raise
            // OnConnected nor call Initialize again.
            if (_gm == gm) return;  // 이미 설정됨

            if (_gm != null && logStateChanges)
            {
                Debug.Log($"[LocalPlayerState] Replacing GM: {_gm.name} → {gm.name}");
            }

            // The order below matters: the side must be resolved before polling, so that energy
            // and HP are read for the right side, and before restoring the hand, whose snapshot is
            // looked up by side.
            _gm = gm;

            // Side 확인 시도
            DetermineSide();

            // 초기 상태 동기화
            PollGameState();

            // 캐시된 핸드 복원 시도
            TryRestoreHandFromSnapshot();

            if (logStateChanges)
                Debug.Log($"[LocalPlayerState] ✅ GM injected. Side={_mySide}");

            // Raised before BattleStateManager.Initialize, so OnConnected handlers run before that
            // manager has been given the new game manager.
            OnConnected?.Invoke();

            // ⭐ BattleStateManager 직접 초기화
            var bsm = BattleStateManager.Instance;
            if (bsm != null)
            {
                bsm.Initialize(gm);
                // The side is passed again after Initialize because the ConfirmSide reached
                // through DetermineSide forwarded it before Initialize ran, or skipped forwarding
                // when the side was unchanged.
                if (_mySide >= 0)
                {
                    bsm.ConfirmSide(_mySide);
                }
            }
        }

        public void OnGameManagerDespawned()
        {
            // Ignored when no manager is injected, so a repeated despawn call raises
            // OnDisconnected only once per injection.
            if (_gm == null) return;

            if (logStateChanges)
                Debug.Log("[LocalPlayerState] GM despawned, cleaning up...");

            // Clearing the reference stops Update from polling; side, energy and HP fields are
            // kept, unlike in ResetState.
            _gm = null;

            // ⭐ BattleStateManager 상태 초기화
            var bsm = BattleStateManager.Instance;
            if (bsm != null)
            {
                bsm.ClearAllState();
            }

            OnDisconnected?.Invoke();
        }

        // ============================================
        // 상태 동기화 (GM → Local)
        // ============================================

        private void PollGameState()
        {
            if (_gm == null) return;

            // Side 확인
            if (_mySide < 0)
            {
                // Retried on every poll until the runner reports a local player whose side the
                // manager can resolve.
                DetermineSide();
            }

            // 턴 판정 (GM의 로직 사용!)
            int activeSide = -1;
            bool isMyTurn = false;
            
            // With no active player the turn counts as nobody's; isMyTurn is also false while the
            // local side is unknown.
            if (_gm.ActivePlayer != Fusion.PlayerRef.None)
            {
                activeSide = _gm.GetSideOfPlayer(_gm.ActivePlayer);
                isMyTurn = (_mySide >= 0 && _mySide == activeSide);
            }

            // Logged only when the turn flag is about to flip, not on every poll.
            if (logStateChanges && _isMyTurn != isMyTurn)
            {
                var localPlayer = _gm.Runner?.LocalPlayer ?? Fusion.PlayerRef.None;
                Debug.Log($"[LocalPlayerState] Turn判定: mySide={_mySide}, activeSide={activeSide}, " +
                          $"localPlayer={localPlayer}, activePlayer={_gm.ActivePlayer}, " +
                          $"Player0={_gm.Player0}, Player1={_gm.Player1}, isMyTurn={isMyTurn}");
            }

            // Match end is passed along with the turn flag because UpdateTurnState decides whether
            // OnMatchEnded fires.
            UpdateTurnState(isMyTurn, _gm.MatchEnded);

            // 에너지
            if (_mySide >= 0)
            {
                // Side 0 reads Energy0, EnergyCap0 and BaseHP0, with BaseHP1 as the enemy; side 1
                // reads the mirrored fields. Nothing here updates before the side is known.
                int energy = _mySide == 0 ? _gm.Energy0 : _gm.Energy1;
                int cap = _mySide == 0 ? _gm.EnergyCap0 : _gm.EnergyCap1;
                UpdateEnergy(energy, cap);

                // 체력
                int myHP = _mySide == 0 ? _gm.BaseHP0 : _gm.BaseHP1;
                int enemyHP = _mySide == 0 ? _gm.BaseHP1 : _gm.BaseHP0;
                UpdateBaseHP(myHP, enemyHP);
            }
        }

        private void DetermineSide()
        {
            // Needs both the manager and its runner; a runner with no local player yet leaves the
            // side for the next poll.
            if (_gm == null || _gm.Runner == null) return;

            var localPlayer = _gm.Runner.LocalPlayer;
            if (localPlayer == Fusion.PlayerRef.None) return;

            int side = _gm.GetSideOfPlayer(localPlayer);
            // A negative result means the local player has no side yet and is ignored.
            if (side >= 0)
            {
                ConfirmSide(side);
            }
        }

        private void TryRestoreHandFromSnapshot()
        {
            // Nothing to restore without a side, because the snapshot is selected by side.
            if (_gm == null || _mySide < 0) return;

            // ✅ Snapshot을 CardId[10]로 직접 복사 (원본 미변경)
            if (_gm.CopyLastHandTo((byte)_mySide, _tmpRestore))
            {
                // The hand is applied only when CopyLastHandTo reports success.
                UpdateHand(_tmpRestore);
            }
        }

        public void ConfirmSide(int side)
        {
            // The same side is a no-op, so the per-poll retry never re-raises OnSideConfirmed.
            if (_mySide == side) return;

            _mySide = side;

            if (logStateChanges)
                Debug.Log($"[LocalPlayerState] Side confirmed: {_mySide}");

            // ⭐ BattleStateManager에 Side 전달
            var bsm = BattleStateManager.Instance;
            if (bsm != null)
            {
                bsm.ConfirmSide(_mySide);
            }

            OnSideConfirmed?.Invoke(_mySide);
        }

        [System.Obsolete("Phase 2: BattleStateManager.SetHand()가 직접 호출됨")]
        public void UpdateHand(CardId[] cards)
        {
            // A null array leaves the hand unchanged and raises no event.
            if (cards == null)
            {
                return;
            }

            // 복사 및 카운트
            int count = 0;
            var debugCards = new System.Text.StringBuilder();
            
            // All 10 slots are rewritten: entries past cards.Length become CardId.None, and the
            // count includes every non-None entry wherever it sits, so [A, None, B] gives a count
            // of 2.
            for (int i = 0; i < MaxHandSize; i++)
            {
                if (i < cards.Length)
                {
                    _hand[i] = cards[i];
                    if (cards[i] != CardId.None)
                    {
                        count++;
                        debugCards.Append($"{cards[i]}, ");
                    }
                }
                else
                {
                    _hand[i] = CardId.None;
                }
            }

            _handCount = count;

            if (logStateChanges)
                Debug.Log($"[LocalPlayerState.UpdateHand] ✅ count={count}, cards=[{debugCards}]");
            
            // OnHandChanged handlers run before SetHand is called on BattleStateManager.
            OnHandChanged?.Invoke();

            // ⭐ BattleStateManager에 핸드 전달 (직접 호출)
            var bsm = BattleStateManager.Instance;
            if (bsm != null)
            {
                // The manager receives a reference to the internal hand array.
                bsm.SetHand(_hand);
                if (logStateChanges)
                    Debug.Log($"[LocalPlayerState.UpdateHand] ✅ StateManager.SetHand called");
            }
        }

        /// <summary>핸드를 큐에 저장 (deferApply용, 내부 버퍼만 갱신)</summary>
        [System.Obsolete("deferApply 기능 미사용 - Phase 2에서 제거 예정")]
        public void QueueHand(CardId[] cards)
        {
            if (cards == null) return;
            for (int i = 0; i < MaxHandSize; i++)
            {
                // Slots past the source length are padded with CardId.None.
                _queuedHand[i] = (i < cards.Length) ? cards[i] : CardId.None;
            }
            _hasQueuedHand = true;

            if (logStateChanges)
                Debug.Log($"[LocalPlayerState] Hand QUEUED (deferApply): waiting for CommitQueuedHand()");
        }

        [System.Obsolete("deferApply 기능 미사용 - Phase 2에서 제거 예정")]
        public void QueueHand(byte[] cardIds, int offset = 0, int count = MaxHandSize)
        {
            if (cardIds == null) return;
            // Reads count entries starting at offset: with offset 2, count 3 and a 4-byte array,
            // slots 0 and 1 take bytes 2 and 3, and slots 2 to 9 become None.
            count = Mathf.Min(count, MaxHandSize);

            for (int i = 0; i < count; i++)
            {
                int srcIndex = offset + i;
                _queuedHand[i] = (srcIndex < cardIds.Length) ? (CardId)cardIds[srcIndex] : CardId.None;
            }
            for (int i = count; i < MaxHandSize; i++)
            {
                _queuedHand[i] = CardId.None;
            }
            _hasQueuedHand = true;

            if (logStateChanges)
                Debug.Log($"[LocalPlayerState] Hand QUEUED (deferApply byte[]): waiting for CommitQueuedHand()");
        }

        /// <summary>큐에 있던 핸드를 UI에 반영 (OnHandChanged 발행)</summary>
        [System.Obsolete("deferApply 기능 미사용 - Phase 2에서 제거 예정. 어디서도 호출되지 않음!")]
        public bool CommitQueuedHand()
        {
            if (!_hasQueuedHand) return false;
            // The flag is cleared before applying, so a call made from within UpdateHand's events
            // finds nothing queued and returns false.
            _hasQueuedHand = false;

            UpdateHand(_queuedHand);

            if (logStateChanges)
                Debug.Log($"[LocalPlayerState] ✅ Queued hand COMMITTED");

            return true;
        }

        [System.Obsolete("deferApply 기능 미사용 - Phase 2에서 제거 예정")]
        public void ClearQueuedHand()
        {
            _hasQueuedHand = false;
            for (int i = 0; i < MaxHandSize; i++) _queuedHand[i] = CardId.None;
        }

        public void UpdateTurnState(bool isMyTurn, bool matchEnded)
        {
            // turnChanged is taken before the overwrite. OnMatchEnded fires only on the
            // false-to-true edge of matchEnded; later polls with matchEnded still true take the
            // else branch and keep the flag set.
            bool turnChanged = (_isMyTurn != isMyTurn);
            _isMyTurn = isMyTurn;

            // matchEnded가 true가 되는 순간에만 MatchEnded 발행
            if (matchEnded && !_isMatchEnded)
            {
                // 누가 이겼는지 판단: Winner vs mySide
                bool didIWin = false;
                // The winner is compared by side; with no winner set, didIWin stays false.
                if (_gm != null && _gm.Winner != Fusion.PlayerRef.None)
                {
                    int winnerSide = _gm.GetSideOfPlayer(_gm.Winner);
                    didIWin = (winnerSide == _mySide);
                }

                if (logStateChanges)
                    Debug.Log($"[LocalPlayerState] ★ MatchEnded detected: winner={_gm?.Winner}, mySide={_mySide}, didIWin={didIWin}");

                NotifyMatchEnded(didIWin);
                // After a match end with an unchanged turn there is nothing left to do; a turn
                // change in the same poll still reaches the block below.
                if (!turnChanged) return;
            }
            else
            {
                // A matchEnded of false clears the flag again without raising any event.
                _isMatchEnded = matchEnded;
            }

            if (turnChanged)
            {
                // ⭐ BattleStateManager 업데이트
                var bsm = BattleStateManager.Instance;
                if (bsm != null)
                {
                    bsm.SetTurn(_isMyTurn);
                }

                OnMyTurnChanged?.Invoke(_isMyTurn);
            }
        }

        public void UpdateEnergy(int current, int cap)
        {
            // The fields are always written, but BattleStateManager and OnEnergyChanged are only
            // notified when current or cap differs from the stored value.
            bool changed = (_energy != current || _energyCap != cap);
            _energy = current;
            _energyCap = cap;

            if (changed)
            {
                // ⭐ BattleStateManager 업데이트
                var bsm = BattleStateManager.Instance;
                if (bsm != null)
                {
                    bsm.SetEnergy(_energy, _energyCap);
                }

                OnEnergyChanged?.Invoke(_energy, _energyCap);
            }
        }

        public void UpdateBaseHP(int myHP, int enemyHP)
        {
            // HP changes only raise OnBaseHPChanged; unlike energy and turn, they are not
            // forwarded to BattleStateManager.
            bool changed = (_myBaseHP != myHP || _enemyBaseHP != enemyHP);
            _myBaseHP = myHP;
            _enemyBaseHP = enemyHP;

            if (changed)
            {
                OnBaseHPChanged?.Invoke(_myBaseHP, _enemyBaseHP);
            }
        }

        public void NotifyMatchEnded(bool didIWin)
        {
            // Sets the flag and raises OnMatchEnded on every call, unlike the edge-triggered path
            // in UpdateTurnState.
            _isMatchEnded = true;
            OnMatchEnded?.Invoke(didIWin);
        }

        /// <summary>
        /// Effect requests only relay to subscribers and change no state.
        /// </summary>
        public void RequestDrawFx(bool isBurn)
        {
            OnDrawFxRequested?.Invoke(isBurn);
        }

        public void RequestCardPlayedFx(int handIndex, CardId cardId)
        {
            OnCardPlayedFx?.Invoke(handIndex, cardId);
        }

        // ============================================
        // 입력 명령 (UI → GM)
        // ============================================

        public bool RequestPlayCard(int handIndex, int targetCellIndex)
        {
            // CanPlayCard covers turn, slot and affordability, so a refused card never reaches the
            // game manager.
            if (!CanPlayCard(handIndex))
            {
                Debug.LogWarning($"[LocalPlayerState] Cannot play card at index {handIndex}");
                return false;
            }

            // BattleStateManager에서 카드 ID 가져오기
            var bsm = BattleStateManager.Instance;
            // Same source as CanPlayCard used: the manager's hand when present, otherwise the
            // local array, whose index CanPlayCard has already range-checked.
            CardId cid = bsm != null ? bsm.GetCard(handIndex) : _hand[handIndex];
            if (cid == CardId.None) return false;

            if (_gm == null)
            {
                Debug.LogError("[LocalPlayerState] GM not injected");
                return false;
            }

            if (logStateChanges)
                Debug.Log($"[LocalPlayerState] RequestPlayCard: idx={handIndex}, card={cid}, target={targetCellIndex}");

            // The card id is narrowed to ushort and the hand index to byte for the manager's
            // request.
            _gm.RequestPlayCard((ushort)cid, targetCellIndex, (byte)handIndex);
            return true;
        }

        public bool RequestSummon(int cellIndex, int unitType)
        {
            // Only the local turn and match flags are checked; cell and unit type are passed on as
            // given.
            if (!_isMyTurn || _isMatchEnded)
            {
                Debug.LogWarning("[LocalPlayerState] Cannot summon: not my turn or match ended");
                return false;
            }

            if (_gm == null)
            {
                Debug.LogError("[LocalPlayerState] GM not injected");
                return false;
            }

            _gm.RequestSummon(cellIndex, unitType);
            return true;
        }

        public void RequestEndTurn()
        {
            // Uses the same local turn and match-end gate as RequestSummon, but returns nothing to
            // the caller.
            if (!_isMyTurn || _isMatchEnded)
            {
                Debug.LogWarning("[LocalPlayerState] Cannot end turn");
                return;
            }

            if (_gm == null)
            {
                Debug.LogError("[LocalPlayerState] GM not injected");
                return;
            }

            _gm.RequestEndTurn();
        }

        // ============================================
        // Utility
        // ============================================

        public void ResetState()
        {
            // Resets the fields without raising any event or touching BattleStateManager, so no
            // subscriber is notified.
            _mySide = -1;
            _isMyTurn = false;
            _isMatchEnded = false;
            _handCount = 0;
            _energy = 0;
            _energyCap = 0;
            _myBaseHP = 0;
            _enemyBaseHP = 0;
            
            // 핸드 초기화 (호환성 유지)
            for (int i = 0; i < MaxHandSize; i++)
            {
                _hand[i] = CardId.None;
                _queuedHand[i] = CardId.None;
            }

            _hasQueuedHand = false;
            // With the manager cleared, polling stops until SetGameManager is called again.
            _gm = null;

            if (logStateChanges)
                Debug.Log("[LocalPlayerState] Reset");
        }

        public override string ToString()
        {
            return $"[LocalPlayerState Side={_mySide} Turn={_isMyTurn} Hand={_handCount} Energy={_energy}/{_energyCap}]";
        }

        [ContextMenu("Log Current State")]
        public void LogCurrentState()
        {
            Debug.Log(ToString());
            Debug.Log($"  IsConnected={IsConnected}, GM={(_gm != null ? _gm.name : "null")}");
            // Prints the local fallback hand array.
            Debug.Log($"  Hand: [{string.Join(", ", _hand)}]");
        }
    }
}
