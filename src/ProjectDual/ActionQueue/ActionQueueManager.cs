/*
 * Runs board actions one at a time as a Unity coroutine queue. Callers enqueue GameAction objects;
 * ProcessQueue takes them in order, and ProcessAction dispatches each by type to an Execute
 * method. That method changes state through the IActionQueueContext and attaches follow-up work as
 * derived actions, which go to the back of the queue. Card effects, unit effects and reactive
 * triggers all pass through ResolveTargets, TryAddPatternFXAction and GenerateEffectActions to
 * become derived actions. Each executed action is handed to the ActionVisualizer and waited on
 * before the next one starts. When the queue drains, the host broadcasts the recorded stream,
 * victory is checked, and both board views resync after running with auto-sync off.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ProjectDual.Cards;
using ProjectDual.UI.Battle;
using ProjectDual.Units;

namespace ProjectDual.ActionQueue
{
    /// <summary>
    /// 액션 큐 시스템 (Command 패턴)
    /// </summary>
    public class ActionQueueManager : MonoBehaviour
    {
        // ================================================================
        // [Sync] 큐 동안 자동 동기화 끄기/켜기 + 큐 종료 시 SyncAll 한 번
        // ================================================================
        BoardWorldView _boardView0;
        /// <summary>
        /// The board views found by FindBoardViews: the 0 field holds the Local side's view and the
        /// 1 field the Enemy side's view. Either may stay null if no such view exists in the scene,
        /// which is why every use below goes through the null-conditional operator.
        /// </summary>
        BoardWorldView _boardView1;

        void FindBoardViews()
        {
            // Scans every BoardWorldView in the scene, unsorted. If several views share a side,
            // whichever is enumerated last is kept. Views whose Side is neither Local nor Enemy
            // are ignored.
            var views = FindObjectsByType<BoardWorldView>(FindObjectsSortMode.None);
            foreach (var v in views)
            {
                if (v.Side == BoardSide.Local) _boardView0 = v;
                else if (v.Side == BoardSide.Enemy) _boardView1 = v;
            }
            if (log) Debug.Log($"[ActionQueue] Found boards: local={_boardView0?.name}, enemy={_boardView1?.name}");
        }

        /// <summary>
        /// Attached to OnQueueStarted by Initialize, so it runs once each time an idle queue
        /// receives work. Freezing both views here pairs with HandleQueueEmpty, which is the only
        /// place in this class that turns auto-sync back on.
        /// </summary>
        void HandleQueueStarted()
        {
            // 큐 액션(이펙트/배치/사망/버프/덱재구성) 동안 보드 자동 동기화 끄기
            // → 명령 수신/처리 중 중간 상태가 화면에 노출되는 것 차단
            _boardView0?.DisableAutoSync();
            _boardView1?.DisableAutoSync();
            if (log) Debug.Log("[ActionQueue] ★ Queue started - AutoSync DISABLED");
        }

        /// <summary>
        /// Runs at the end of every ProcessQueue drain through OnQueueEmpty. SyncAll is called
        /// while auto-sync is still off, so each view catches up to the final state in a single
        /// pass before per-change syncing is re-enabled.
        /// </summary>
        void HandleQueueEmpty()
        {
            // 큐가 비는 순간 — 한 번에 모두 동기화 (배치/버프/사망/이펙트 누락 일소)
            _boardView0?.SyncAll();
            _boardView1?.SyncAll();
            _boardView0?.EnableAutoSync();
            _boardView1?.EnableAutoSync();
            if (log) Debug.Log("[ActionQueue] ★ Queue empty - AutoSync ENABLED + SyncAll");
        }

        // ================================================================
        // 싱글톤
        // ================================================================
        public static ActionQueueManager Instance { get; private set; }

        /// <summary>
        /// minActionDelay is the pause in seconds after every pass of the ProcessQueue loop,
        /// including the pass for the last action. A drain therefore lasts at least count × delay
        /// on top of the visualization time. With the default 0.2, five actions add at least one
        /// second.
        /// </summary>
        [Header("Settings")]
        [SerializeField] private float minActionDelay = 0.2f;
        /// <summary>
        /// Upper bound in seconds on how long VisualizeAction waits for the visualizer to stop
        /// playing. A visual that never reports completion therefore holds the queue for about this
        /// long per action and no longer.
        /// </summary>
        [SerializeField] private float maxVisualizationWait = 5f;
        /// <summary>
        /// Gates every Debug.Log and LogWarning in this class. An exception thrown by an action is
        /// always reported with LogError, whatever this flag says.
        /// </summary>
        [SerializeField] private bool log = true;

        /// <summary>
        /// Set in the inspector, by SetVisualizer, or by the scene lookup in Initialize when left
        /// empty. While it is null, actions execute with no visualization wait at all.
        /// </summary>
        [Header("References")]
        [SerializeField] private ActionVisualizer visualizer;

        // ================================================================
        // 상태
        // ================================================================
        private Queue<GameAction> _actionQueue = new Queue<GameAction>();
        /// <summary>
        /// Game-state backend assigned by Initialize. Every read and change of cells, hands, energy
        /// and bases goes through it, and HasAuthority is derived from it.
        /// </summary>
        private IActionQueueContext _context;
        /// <summary>
        /// The action being executed or visualized. It stays set across the coroutine's yields, so
        /// IsEmpty reports false until the action and its visualization have both finished.
        /// </summary>
        private GameAction _currentAction;
        /// <summary>
        /// True while a ProcessQueue coroutine is running. The enqueue methods start a new
        /// coroutine only while this is false, and ProcessQueue itself exits at once if it is
        /// already set.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// Checked only at the top of each loop pass. Pause lets the action in progress finish and
        /// then holds the next one until Resume.
        /// </summary>
        private bool _isPaused;

        // ================================================================
        // 프로퍼티
        // ================================================================
        public bool IsEmpty => _actionQueue.Count == 0 && _currentAction == null;
        public bool IsProcessing => _isProcessing;
        public GameAction CurrentAction => _currentAction;
        public int QueueCount => _actionQueue.Count;

        /// <summary>Host 전용: 액션 실행 권한 (Client는 Visualize만)</summary>
        public bool HasAuthority => _context != null && _context.HasStateAuthority;

        // ================================================================
        // 이벤트
        // ================================================================
        public event System.Action<GameAction> OnActionStarted;
        /// <summary>
        /// Raised only after the action has executed and its visualization wait has ended.
        /// </summary>
        public event System.Action<GameAction> OnActionCompleted;
        /// <summary>
        /// Raised once per drain, after the host stream broadcast and the victory check. Initialize
        /// attaches HandleQueueEmpty here.
        /// </summary>
        public event System.Action OnQueueEmpty;
        public event System.Action OnQueueStarted;  // 큐 처리 시작됨
        /// <summary>
        /// Raised for each action at the moment it is enqueued through the public enqueue methods.
        /// Derived actions are appended straight to the queue inside ProcessQueue, so listeners
        /// never receive them through this event.
        /// </summary>
        public event System.Action<GameAction> OnActionEnqueued;  // 큐 관전자 동기화용

        // ================================================================
        // Unity 라이프사이클
        // ================================================================
        private void Awake()
        {
            // A second instance destroys its whole GameObject, not only this component, and
            // returns before it can claim Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// Removes the handlers that Initialize attached; removing a handler that was never
        /// attached has no effect. Instance is cleared only when it points to this object, so a
        /// discarded duplicate cannot wipe out the live singleton.
        /// </summary>
        private void OnDestroy()
        {
            OnQueueStarted -= HandleQueueStarted;
            OnQueueEmpty -= HandleQueueEmpty;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Must run before any action that touches the board is queued, because most executors call
        /// _context without a null check. Sets the context, fills in a missing visualizer, caches
        /// the board views and attaches the two sync handlers to the queue events.
        /// </summary>
        public void Initialize(IActionQueueContext context)
        {
            _context = context;
            
            // ★ visualizer가 없으면 자동으로 찾아서 할당
            if (visualizer == null)
            {
                // Scene-wide fallback, used only when nothing was assigned in the inspector or
                // through SetVisualizer beforehand.
                visualizer = FindFirstObjectByType<ActionVisualizer>();
            }

            // Board views are looked up only here. A view created after Initialize is not picked
            // up unless Initialize runs again.
            FindBoardViews();
            OnQueueStarted += HandleQueueStarted;
            OnQueueEmpty += HandleQueueEmpty;
            if (log) Debug.Log("[ActionQueue] Initialized with AutoSync control");
        }
        
        /// <summary>외부에서 visualizer 설정</summary>
        public void SetVisualizer(ActionVisualizer vis)
        {
            visualizer = vis;
        }

        // ================================================================
        // 큐 조작
        // ================================================================
        public void EnqueueAction(GameAction action)
        {
            // A null action is dropped without raising any event and without starting the
            // coroutine.
            if (action == null) return;

            // Idle is captured before the enqueue: it is true only when no coroutine is running
            // and nothing was waiting. OnQueueStarted therefore fires once per burst of work, not
            // once per action.
            bool wasIdle = !_isProcessing && _actionQueue.Count == 0;
            _actionQueue.Enqueue(action);
            OnActionEnqueued?.Invoke(action);  // ★ 이벤트 발동
            
            if (log) Debug.Log($"[ActionQueue] Enqueued: {action}");

            // If a coroutine is already running, the new action simply waits. ProcessQueue
            // re-checks the queue count after every action, so it will reach this one.
            if (!_isProcessing)
            {
                if (wasIdle) OnQueueStarted?.Invoke();
                StartCoroutine(ProcessQueue());
            }
        }

        public void EnqueueActions(IEnumerable<GameAction> actions)
        {
            if (actions == null) return;

            // Batch form of EnqueueAction. Null entries are skipped, OnQueueStarted fires at most
            // once for the whole batch, and no coroutine starts when every entry was null.
            bool wasIdle = !_isProcessing && _actionQueue.Count == 0;
            foreach (var action in actions)
            {
                if (action != null)
                {
                    _actionQueue.Enqueue(action);
                    OnActionEnqueued?.Invoke(action);  // ★ 이벤트 발동
                }
            }

            if (!_isProcessing && _actionQueue.Count > 0)
            {
                if (wasIdle) OnQueueStarted?.Invoke();
                StartCoroutine(ProcessQueue());
            }
        }

        /// <summary>
        /// Drops all pending actions and resets the current, running and paused state in one step.
        /// It raises no event and does not touch the board views.
        /// </summary>
        public void Clear()
        {
            _actionQueue.Clear();
            _currentAction = null;
            _isProcessing = false;
            _isPaused = false;
            if (log) Debug.Log("[ActionQueue] Cleared");
        }

        /// <summary>
        /// Pause and Resume only flip the flag; see _isPaused for when it takes effect.
        /// </summary>
        public void Pause() => _isPaused = true;
        public void Resume() => _isPaused = false;

        // ================================================================
        // 큐 처리
        // ================================================================
        private IEnumerator ProcessQueue()
        {
            // Only one drain loop may run at a time. A second start exits at once, so actions are
            // never processed concurrently or out of order.
            if (_isProcessing) yield break;
            _isProcessing = true;

            // Loops until both the queue and the current slot are empty. Derived actions appended
            // during an action keep the loop alive, so a chain such as Attack → TakeDamage → Death
            // → CellClear resolves within one drain.
            while (_actionQueue.Count > 0 || _currentAction != null)
            {
                while (_isPaused) yield return null;

                // FIFO order: the oldest waiting action becomes the current one, but only when the
                // slot is free.
                if (_currentAction == null && _actionQueue.Count > 0)
                {
                    _currentAction = _actionQueue.Dequeue();
                }

                if (_currentAction != null)
                {
                    bool actionFailed = false;
                    System.Exception caughtEx = null;
                    // ProcessAction is stepped by hand instead of being yielded directly, because
                    // C# does not allow yield return inside a try block that has a catch clause.
                    // An exception thrown while advancing it ends only this action, and the queue
                    // carries on with the next.
                    var actionRoutine = ProcessAction(_currentAction);
                    while (true)
                    {
                        bool hasNext;
                        try { hasNext = actionRoutine.MoveNext(); }
                        catch (System.Exception ex) {
                            caughtEx = ex;
                            actionFailed = true;
                            break;
                        }
                        if (!hasNext) break;
                        // Each value that ProcessAction yields, such as a nested Execute or
                        // Visualize enumerator or null, is passed to Unity unchanged. Unity runs a
                        // yielded enumerator as a nested coroutine to completion before it
                        // advances this one again.
                        yield return actionRoutine.Current;
                    }
                    // A failed action has its flags marked as finished so it reads as done.
                    // OnActionCompleted is not raised for it, because the exception cut
                    // ProcessAction short before that point.
                    if (actionFailed)
                    {
                        Debug.LogError($"[ActionQueue] ❌ Action '{_currentAction.Type}' threw exception: {caughtEx.Message}\n{caughtEx.StackTrace}");
                        _currentAction.IsExecuted = true;
                        _currentAction.IsVisualized = true;
                    }

                    // 파생 액션 처리 (큐 뒤에 추가)
                    if (_currentAction.DerivedActions != null && _currentAction.DerivedActions.Count > 0)
                    {
                        // Derived actions go to the back of the queue, behind anything already
                        // waiting, so resolution is breadth-first. Example: with A current and B
                        // waiting, if A derives C and D, the order becomes B, C, D. This also runs
                        // for a failed action, keeping whatever it derived before it threw.
                        foreach (var derived in _currentAction.DerivedActions)
                        {
                            _actionQueue.Enqueue(derived);
                        }
                        _currentAction.DerivedActions.Clear();
                    }

                    // Frees the slot so the next pass dequeues a new action. IsEmpty can only
                    // become true after this.
                    _currentAction = null;
                }

                // 액션 간 딜레이
                yield return new WaitForSeconds(minActionDelay);
            }

            // Cleared before the end-of-drain callbacks. An action enqueued from an OnQueueEmpty
            // handler therefore counts as idle and starts a fresh coroutine, raising
            // OnQueueStarted again.
            _isProcessing = false;

            // ★ 스트림에 남은 액션 전송
            if (HasAuthority) _context?.BroadcastActionStream();

            // 승리 조건 체크
            _context?.CheckVictoryCondition();

            // Fires after the broadcast and the victory check, so HandleQueueEmpty's resync is the
            // last board update of the drain.
            OnQueueEmpty?.Invoke();
            // The visualizer's spell cache is emptied on every drain, after the board views have
            // resynced.
            visualizer?.ClearSpellCache();
            if (log) Debug.Log("[ActionQueue] Queue empty");
        }

        // ================================================================
        // 액션 처리
        // ================================================================
        private IEnumerator ProcessAction(GameAction action)
        {
            if (action == null) yield break;

            // Raised before any state change, so listeners still see the board as it was before
            // this action.
            OnActionStarted?.Invoke(action);

            // Each case runs its executor as a nested coroutine. An executor changes state through
            // _context and attaches any follow-up work as derived actions rather than running it
            // inline.
            switch (action.Type)
            {
                case GameActionType.Attack:
                    yield return ExecuteAttack(action);
                    break;

                case GameActionType.AttackBase:
                    yield return ExecuteAttackBase(action);
                    break;

                case GameActionType.TakeDamage:
                    yield return ExecuteTakeDamage(action);
                    break;

                case GameActionType.TakeHeal:
                    yield return ExecuteTakeHeal(action);
                    break;

                case GameActionType.Death:
                    yield return ExecuteDeath(action);
                    break;

                case GameActionType.CellClear:
                    yield return ExecuteCellClear(action);
                    break;

                case GameActionType.CardEffect:  // ★ 마법/버프카드 효과
                    yield return ExecuteCardEffect(action);
                    break;

                case GameActionType.PlayCard:
                    yield return ExecutePlayCard(action);
                    break;

                case GameActionType.Effect:  // ★ CommitAction용
                    {
                        // ★ 검색 관련 효과인지 확인
                        System.Collections.IEnumerator coroutine;
                        // Effect actions first try the deck and discard search family, which run
                        // inline against the networked manager. Every other effect type goes
                        // through ExecuteEffect's target-and-derive path.
                        if (TryHandleSearchEffect(action, out coroutine))
                        {
                            yield return coroutine;
                        }
                        else
                        {
                            yield return ExecuteEffect(action);
                        }
                    }
                    break;

                case GameActionType.SummonUnit:
                    yield return ExecuteSummon(action);
                    break;

                case GameActionType.DrawCard:
                    yield return ExecuteDrawCard(action);
                    break;

                case GameActionType.OnCardDrawTrigger:
                    yield return ExecuteOnCardDrawTrigger(action);
                    break;

                case GameActionType.ApplyBuff:
                    yield return ExecuteApplyBuff(action);
                    break;

                case GameActionType.TurnStart:
                    yield return ExecuteTurnStart(action);
                    break;

                case GameActionType.TurnEnd:
                    yield return ExecuteTurnEnd(action);
                    break;

                case GameActionType.GainEnergy:
                    yield return ExecuteGainEnergy(action);
                    break;

                case GameActionType.SpendEnergy:
                    yield return ExecuteSpendEnergy(action);
                    break;

                case GameActionType.DiscardCard:
                    yield return ExecuteDiscardCard(action);
                    break;

                case GameActionType.DiscardFromDeck:
                    yield return ExecuteDiscardFromDeck(action);
                    break;

                case GameActionType.DiscardFromHand:
                    yield return ExecuteDiscardFromHand(action);
                    break;

                case GameActionType.Silence:
                    yield return ExecuteSilence(action);
                    break;

                case GameActionType.Bounce:
                    yield return ExecuteBounce(action);
                    break;

                case GameActionType.Transform:
                    yield return ExecuteTransform(action);
                    break;

                case GameActionType.GrantKeyword:
                    yield return ExecuteGrantKeyword(action);
                    break;

                // ★ VFX Only 액션들 - 상태 변경 없이 VFX만 재생
                case GameActionType.SpawnVisual:
                // These three types change no state here. Like every other action, they are still
                // recorded to the stream and passed to VisualizeAction below, which is where they
                // are shown.
                case GameActionType.PatternFX:
                case GameActionType.AreaFX:
                    break;

                default:
                    // An unknown type is still recorded, marked executed and visualized below;
                    // only the state change is missing.
                    if (log) Debug.LogWarning($"[ActionQueue] Unhandled: {action.Type}");
                    break;
            }

            // ★ Host가 실행한 액션을 스트림에 기록
            if (HasAuthority) _context?.RecordActionToStream(action);

            // Set after the stream record but before the visualization wait. Between these two
            // points the action reads as executed but not yet visualized.
            action.IsExecuted = true;

            // ================================================================
            // Visualize (Host/Client 모두 동일하게 실행)
            // ================================================================
            yield return VisualizeAction(action);
            action.IsVisualized = true;

            OnActionCompleted?.Invoke(action);
        }

        /// <summary>
        /// Starts the visual, then checks IsPlaying once per frame while adding up Time.deltaTime.
        /// The loop ends when playback stops or maxVisualizationWait has elapsed. Example: with the
        /// 5 s cap and a visual that never stops, the wait ends on the first frame where the total
        /// reaches 5 s. If IsPlaying is already false right after Visualize, there is no wait.
        /// </summary>
        private IEnumerator VisualizeAction(GameAction action)
        {
            if (visualizer != null)
            {
                visualizer.Visualize(action);

                // 애니메이션 완료 대기
                float waitTime = 0f;
                while (visualizer.IsPlaying && waitTime < maxVisualizationWait)
                {
                    yield return null;
                    waitTime += Time.deltaTime;
                }
            }
        }

        /// <summary>
        /// PlayCard 액션 실행 - OnPlay 효과를 파생 액션으로 생성
        /// </summary>
        private IEnumerator ExecutePlayCard(GameAction action)
        {
            // Without a context the card derives nothing, but the PlayCard action is still
            // recorded, marked and visualized by ProcessAction.
            if (_context == null) yield break;

            int cardId = action.CardId;
            // ★ ExecutePlayCard에서는 효과만 생성

            int summonIndex = action.SummonIndex;
            int targetSide = action.SelectedTargetSide;
            int targetIndex = action.SelectedTargetIndex;
            
            // ★ v6: SO에서 효과 조회
            var effects = _context.GetCardEffects(cardId);
            // A card with no effect data still completes normally; it just derives nothing.
            if (effects == null || effects.Count == 0)
            {
                if (log) Debug.LogWarning($"[ActionQueue] PlayCard: no effects for cardId={cardId}");
                yield break;
            }

            if (log) Debug.Log($"[ActionQueue] ExecutePlayCard: cardId={cardId} summon={summonIndex} target=({targetSide},{targetIndex})");

            // Effects are handled in data order, and each appends its derived actions in that
            // order. A unit card's Summon therefore queues ahead of or behind its OnPlay effects
            // according to where it sits in the list. An entry that is neither a Summon nor an
            // OnPlay effect is ignored here.
            foreach (var effect in effects)
            {
                if (!effect.IsValid) continue;

                // ★ Summon 효과: 소환 위치 처리
                if (effect.type == EffectType.Summon)
                {
                    yield return ExecuteSummonEffect(action, effect, summonIndex, targetSide, targetIndex);
                }
                // ★ v2: OnPlay 효과 처리 (내장 효과 + 카드 효과 통합)
                else if (effect.trigger == EffectTrigger.OnPlay)
                {
                    yield return ExecuteOnPlayEffect(action, effect);
                }
            }
            
            yield return null;
        }

        /// <summary>
        /// ★ Summon 효과 처리 (v4: 파생 액션 생성)
        /// </summary>
        private IEnumerator ExecuteSummonEffect(GameAction action, CardEffectEntry effect, int summonIndex, int playTargetSide, int playTargetIndex)
        {
            // 유닛 소환 로직
            int side = action.SourceSide;
            // For a Summon entry, value is the unit type to place. The unit always goes on the
            // caster's own side, at the chosen summon index.
            int unitType = effect.value;
            
            // 소환 위치 검증
            if (summonIndex < 0 || summonIndex >= _context.CellCount)
            {
                if (log) Debug.LogWarning($"[ActionQueue] Invalid summon index: {summonIndex}");
                yield break;
            }
            
            // 해당 셀이 비어있는지 확인
            object cell = _context.GetCell(side, summonIndex);
            // This occupancy check is made at play time. ExecuteSummon checks again when the
            // derived Summon actually runs, because other queued actions may fill the cell in
            // between.
            if (_context.IsCellOccupied(cell))
            {
                if (log) Debug.LogWarning($"[ActionQueue] Summon failed - cell occupied");
                yield break;
            }
            
            // ★ 파생 액션 생성: Summon 실행 → Visualize가 소환 애니메이션 처리
            var summonAction = GameAction.Summon(side, summonIndex, unitType, action.CardId, playTargetSide, playTargetIndex);
            // The play selection is carried on the Summon action, so the summoned unit's own
            // Select-targeted OnPlay effects can use it when ExecuteSummon runs them.
            action.AddDerivedAction(summonAction);
            
            if (log) Debug.Log($"[ActionQueue] SummonEffect: queued Summon action ({side},{summonIndex}) type={unitType} btTarget=({playTargetSide},{playTargetIndex})");
            yield return null;
        }

        /// <summary>OnPlay 효과 처리 (새 구조: 루트는 Core 함수, 세부 타격은 파생)</summary>
        private IEnumerator ExecuteOnPlayEffect(GameAction action, CardEffectEntry effect)
        {
            // TargetingMode에 따른 타겟팅 방식 결정
            var targets = ResolveTargets(action, effect);

            // Null and empty are treated alike here. An untargeted effect in None mode still
            // derives its work from a single (-1, -1) entry. A targeting effect that found no one
            // only gets its pattern FX.
            if (targets == null || targets.Count == 0)
            {
                // 타겟 없는 효과 처리 (시전자 필요: 드로우/자원/검색/소환 등 → 세부는 파생)
                if (effect.targetingMode == TargetingMode.None)
                {
                    // ★ None 모드: GenerateEffectActions로 derived 액션 생성
                    GenerateEffectActions(action, effect, new List<(int, int)> { (-1, -1) });
                }
                else
                {
                    // Self/All → 시전자 위치, Select/Random → 선택된 타겟 위치
                    int fxOrigin = (effect.targetingMode == TargetingMode.Self || effect.targetingMode == TargetingMode.All)
                        ? action.SourceIndex : action.SelectedTargetIndex;

                    // The FX is added even with no targets, so a Damage or Kill area spell still
                    // shows its impact on empty cells. TryAddPatternFXAction ignores every other
                    // effect type.
                    TryAddPatternFXAction(action, effect,
                        action.SourceSide,
                        fxOrigin,
                        action.CardId);

                    if (log) Debug.Log($"[ActionQueue] No valid targets for effect {effect.type}");
                }
                yield break;
            }

            // ★ PatternFX 액션 생성
            int fxOriginIndex = (effect.targetingMode == TargetingMode.Self || effect.targetingMode == TargetingMode.All)
                ? action.SourceIndex : action.SelectedTargetIndex;
            // The FX is derived before the effect actions, so it is queued and visualized ahead of
            // the hits it accompanies.
            TryAddPatternFXAction(action, effect,
                action.SourceSide,
                fxOriginIndex,
                action.CardId);

            // 루트 액션: 효과 타입 + 소스/타겟 정보
            GenerateEffectActions(action, effect, targets);
            yield return null;
        }

        /// <summary>
        /// TargetingMode에 따른 타겟 목록 해상
        /// </summary>
        private List<(int side, int index)> ResolveTargets(GameAction action, CardEffectEntry effect)
        {
            // Every mode except None returns a list, which may be empty when nothing qualifies;
            // only None returns null. Callers tell "no targeting needed" from "no valid target" by
            // looking at the effect's targetingMode.
            var targets = new List<(int, int)>();
            int casterSide = action.SourceSide;

            switch (effect.targetingMode)
            {
                case TargetingMode.None:
                    // 타겟 없음 - null 반환 (호출자가 처리)
                    return null;

                case TargetingMode.Select:
                    // ★ 명시적 타겟 선택
                    if (action.SelectedTargetSide >= 0 && action.SelectedTargetIndex >= 0)
                    {
                        // A pattern effect ignores SelectedTargetSide: the filter decides which
                        // side's cells count, and the pattern is centered on the selected index.
                        // Example: EnemyUnit with a multi-cell pattern around index 5 collects the
                        // occupied enemy cells inside that mask, whichever side was clicked.
                        if (effect.pattern != PatternId.Single)
                        {
                            // AoE: 선택된 타겟을 중심으로 패턴 적용
                            targets.AddRange(GetPatternTargets(casterSide, action.SelectedTargetIndex, effect.targetFilter, effect.pattern));
                        }
                        else
                        {
                            targets.Add((action.SelectedTargetSide, action.SelectedTargetIndex));
                        }
                    }
                    break;

                // Self needs a placed source. An action with SourceIndex -1, as spells have, gets
                // an empty list.
                case TargetingMode.Self:
                    // ★ 자기 자신 대상 (패턴을 소스 중심으로 적용)
                    if (effect.pattern != PatternId.Single && action.SourceIndex >= 0)
                    {
                        targets.AddRange(GetPatternTargets(casterSide, action.SourceIndex, effect.targetFilter, effect.pattern));
                    }
                    else if (action.SourceIndex >= 0)
                    {
                        targets.Add((casterSide, action.SourceIndex));
                    }
                    break;

                case TargetingMode.Random:
                    // ★ 무작위 대상
                    {
                        // Only Damage uses value2 as a hit count. Each hit draws independently
                        // from the full candidate list, so the same unit can be hit more than
                        // once. Example: value2 = 3 against two enemies may return (1,2), (1,2),
                        // (1,0). With no candidates the list stays empty.
                        int repeat = (effect.type == EffectType.Damage && effect.value2 > 1) ? effect.value2 : 1;
                        for (int r = 0; r < repeat; r++)
                        {
                            var randomTarget = GetRandomTarget(casterSide, effect.targetFilter);
                            if (randomTarget.HasValue)
                            {
                                targets.Add(randomTarget.Value);
                            }
                        }
                        if (log && repeat > 1) Debug.Log($"[ActionQueue] ResolveTargets: Random ×{repeat} → {targets.Count} hits");
                    }
                    break;

                // A non-Single pattern limits All to the mask around the source cell. Without a
                // placed source, All falls back to every match of the filter.
                case TargetingMode.All:
                    // ★ 전체 대상
                    if (effect.pattern != PatternId.Single && action.SourceIndex >= 0)
                    {
                        targets.AddRange(GetPatternTargets(casterSide, action.SourceIndex, effect.targetFilter, effect.pattern));
                    }
                    else
                    {
                        targets.AddRange(GetAllTargets(casterSide, effect.targetFilter));
                    }
                    break;
            }

            return targets;
        }

        /// <summary>
        /// 무작위 대상 선택
        /// </summary>
        private (int side, int index)? GetRandomTarget(int casterSide, TargetFilter filter)
        {
            // A uniform pick over GetAllTargets. With int arguments, UnityEngine.Random.Range
            // excludes its upper bound, so every index from 0 to Count - 1 can be chosen.
            var candidates = GetAllTargets(casterSide, filter);
            if (candidates.Count == 0)
            {
                return null;
            }
            
            int randomIdx = UnityEngine.Random.Range(0, candidates.Count);
            return candidates[randomIdx];
        }

        /// <summary>
        /// 전체 대상 목록 반환
        /// </summary>
        private List<(int side, int index)> GetAllTargets(int casterSide, TargetFilter filter)
        {
            var targets = new List<(int, int)>();
            // Sides are 0 and 1, so the opposing side is 1 - casterSide. An index of -1 stands for
            // that side's base rather than a cell.
            int enemySide = 1 - casterSide;

            switch (filter)
            {
                case TargetFilter.AllyUnit:
                    for (int i = 0; i < _context.CellCount; i++)
                    {
                        object cell = _context.GetCell(casterSide, i);
                        if (_context.IsCellOccupied(cell))
                        {
                            targets.Add((casterSide, i));
                        }
                    }
                    break;

                case TargetFilter.EnemyUnit:
                    for (int i = 0; i < _context.CellCount; i++)
                    {
                        object cell = _context.GetCell(enemySide, i);
                        if (_context.IsCellOccupied(cell))
                        {
                            targets.Add((enemySide, i));
                        }
                    }
                    break;

                case TargetFilter.EnemyUnitOrBase:
                    for (int i = 0; i < _context.CellCount; i++)
                    {
                        object cell = _context.GetCell(enemySide, i);
                        if (_context.IsCellOccupied(cell))
                        {
                            targets.Add((enemySide, i));
                        }
                    }
                    // The enemy base is added after all units, so a random pick over this list
                    // treats it as one more candidate. With three enemy units, the base has a 1 in
                    // 4 chance.
                    targets.Add((enemySide, -1)); // 적 진영
                    break;

                // For each cell index the caster's unit comes before the enemy's, which fixes the
                // order of the resulting derived actions.
                case TargetFilter.AnyUnit:
                    for (int i = 0; i < _context.CellCount; i++)
                    {
                        object allyCell = _context.GetCell(casterSide, i);
                        object enemyCell = _context.GetCell(enemySide, i);
                        
                        if (_context.IsCellOccupied(allyCell))
                        {
                            targets.Add((casterSide, i));
                        }
                        if (_context.IsCellOccupied(enemyCell))
                        {
                            targets.Add((enemySide, i));
                        }
                    }
                    break;

                case TargetFilter.AllyEmpty:
                    for (int i = 0; i < _context.CellCount; i++)
                    {
                        object cell = _context.GetCell(casterSide, i);
                        if (!_context.IsCellOccupied(cell))
                        {
                            targets.Add((casterSide, i));
                        }
                    }
                    break;

                case TargetFilter.EnemyEmpty:
                    for (int i = 0; i < _context.CellCount; i++)
                    {
                        object cell = _context.GetCell(enemySide, i);
                        if (!_context.IsCellOccupied(cell))
                        {
                            targets.Add((enemySide, i));
                        }
                    }
                    break;

                // The cell filters list every cell on the side, empty or occupied, so effects
                // built from them can reach empty cells.
                case TargetFilter.AllyCell:
                    // ★ 모든 내 셀 (유닛 유무 무관)
                    for (int i = 0; i < _context.CellCount; i++)
                    {
                        targets.Add((casterSide, i));
                    }
                    break;

                case TargetFilter.EnemyCell:
                    // ★ 모든 적 셀 (유닛 유무 무관)
                    for (int i = 0; i < _context.CellCount; i++)
                    {
                        targets.Add((enemySide, i));
                    }
                    break;

                case TargetFilter.AnyCell:
                    // ★ 모든 셀 (양쪽 모두)
                    for (int i = 0; i < _context.CellCount; i++)
                    {
                        targets.Add((casterSide, i));
                        targets.Add((enemySide, i));
                    }
                    break;

                case TargetFilter.EnemyBase:
                    // ★ 적 본진만
                    targets.Add((enemySide, -1));
                    break;

                case TargetFilter.AllyBase:
                    // ★ 아군 본진만
                    targets.Add((casterSide, -1));
                    break;
            }

            // A filter with no case above yields an empty list.
            return targets;
        }

        /// <summary>
        /// ★ 조건부 효과 실행 가능 여부 평가
        /// </summary>
        private bool EvaluateEffectCondition(CardEffectEntry effect, int casterSide, 
            int targetSide, int targetIndex, bool prevKilled, bool prevDamaged, bool prevHealed = false)
        {
            // prevKilled, prevDamaged and prevHealed come from UpdatePreviousEffectResults for the
            // effect just before this one, so the IfPrevious conditions look exactly one effect
            // back.
            switch (effect.condition)
            {
                case EffectCondition.Always:
                    return true;
                    
                case EffectCondition.IfPreviousKilled:
                    if (log) Debug.Log($"[ActionQueue] Condition IfPreviousKilled: prevKilled={prevKilled}");
                    return prevKilled;
                    
                case EffectCondition.IfPreviousDamaged:
                    if (log) Debug.Log($"[ActionQueue] Condition IfPreviousDamaged: prevDamaged={prevDamaged}");
                    return prevDamaged;

                case EffectCondition.IfPreviousHealed:
                    if (log) Debug.Log($"[ActionQueue] Condition IfPreviousHealed: prevHealed={prevHealed}");
                    return prevHealed;
                    
                case EffectCondition.IfUnitCountLessThan:
                    // Count, hand and base conditions return false when there is no context, so
                    // the effect is skipped.
                    if (_context == null) return false;
                    int allyCount = _context.CountUnitsOnSide(casterSide);
                    // These comparisons are strict. With conditionValue 3, two allies pass
                    // IfUnitCountLessThan and three do not.
                    bool allyLess = allyCount < effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition IfAllyCountLess: {allyCount} < {effect.conditionValue} → {allyLess}");
                    return allyLess;
                    
                case EffectCondition.IfUnitCountGreaterThan:
                    if (_context == null) return false;
                    int allyCount2 = _context.CountUnitsOnSide(casterSide);
                    bool allyMore = allyCount2 > effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition IfAllyCountMore: {allyCount2} > {effect.conditionValue} → {allyMore}");
                    return allyMore;
                    
                case EffectCondition.IfEnemyUnitCountLessThan:
                    if (_context == null) return false;
                    int enemyCount = _context.CountUnitsOnSide(1 - casterSide);
                    bool enemyLess = enemyCount < effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition IfEnemyCountLess: {enemyCount} < {effect.conditionValue} → {enemyLess}");
                    return enemyLess;
                    
                case EffectCondition.IfEnemyUnitCountGreaterThan:
                    if (_context == null) return false;
                    int enemyCount2 = _context.CountUnitsOnSide(1 - casterSide);
                    bool enemyMore = enemyCount2 > effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition IfEnemyCountMore: {enemyCount2} > {effect.conditionValue} → {enemyMore}");
                    return enemyMore;
                    
                case EffectCondition.IfHandCountLessThan:
                    if (_context == null) return false;
                    int handLess = _context.GetHandCount(casterSide);
                    bool handLessRes = handLess < effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition IfHandCountLess: {handLess} < {effect.conditionValue} → {handLessRes}");
                    return handLessRes;
                    
                case EffectCondition.IfHandCountGreaterThan:
                    if (_context == null) return false;
                    int handMore = _context.GetHandCount(casterSide);
                    bool handMoreRes = handMore > effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition IfHandCountMore: {handMore} > {effect.conditionValue} → {handMoreRes}");
                    return handMoreRes;
                    
                case EffectCondition.IfHandEmpty:
                    if (_context == null) return false;
                    int handEmpty = _context.GetHandCount(casterSide);
                    bool isEmpty = handEmpty == 0;
                    if (log) Debug.Log($"[ActionQueue] Condition IfHandEmpty: count={handEmpty} → {isEmpty}");
                    return isEmpty;
                    
                case EffectCondition.IfBaseHpLess:
                    if (_context == null) return false;
                    int baseHpLess = _context.GetBaseHp(casterSide);
                    bool baseHpLessRes = baseHpLess < effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition IfBaseHpLess: HP={baseHpLess} < {effect.conditionValue} → {baseHpLessRes}");
                    return baseHpLessRes;
                    
                case EffectCondition.IfBaseHpMore:
                    if (_context == null) return false;
                    int baseHpMore = _context.GetBaseHp(casterSide);
                    bool baseHpMoreRes = baseHpMore > effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition IfBaseHpMore: HP={baseHpMore} > {effect.conditionValue} → {baseHpMoreRes}");
                    return baseHpMoreRes;
                    
                case EffectCondition.IfRandomChance:
                    // The roll is 0 to 99, so conditionValue works as a percentage. A value of 30
                    // passes on rolls 0 to 29, which is 30 in 100; 0 never passes, and 100 or more
                    // always does.
                    int random = UnityEngine.Random.Range(0, 100);
                    bool chanceResult = random < effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition IfRandomChance: roll={random} < {effect.conditionValue}% → {chanceResult}");
                    return chanceResult;

                // Unlike the count conditions, this comparison is inclusive: conditionValue 2
                // passes a target at exactly 2 HP. A base target (index -1) or an empty cell
                // fails. TargetAtkBelow below works the same way for attack.
                case EffectCondition.TargetHpBelow:
                    // 타겟 현재 HP 조건 (IfTargetHpBelow)
                    if (targetIndex < 0 || _context == null) return false;
                    object tgtCell = _context.GetCell(targetSide, targetIndex);
                    if (!_context.IsCellOccupied(tgtCell)) return false;
                    int tgtHp = _context.GetCellHp(tgtCell);
                    bool hpResult = tgtHp <= effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition TargetHpBelow: HP={tgtHp} <= {effect.conditionValue} → {hpResult}");
                    return hpResult;

                case EffectCondition.TargetAtkBelow:
                    // 타겟 ATK 조건 (IfTargetAtkBelow)
                    if (targetIndex < 0 || _context == null) return false;
                    object atkCell = _context.GetCell(targetSide, targetIndex);
                    if (!_context.IsCellOccupied(atkCell)) return false;
                    int tgtAtk = _context.GetCellAtk(atkCell);
                    bool atkResult = tgtAtk <= effect.conditionValue;
                    if (log) Debug.Log($"[ActionQueue] Condition TargetAtkBelow: ATK={tgtAtk} <= {effect.conditionValue} → {atkResult}");
                    return atkResult;

                // An unrecognized condition lets the effect run rather than blocking it.
                default:
                    if (log) Debug.LogWarning($"[ActionQueue] Unknown condition: {effect.condition}");
                    return true;
            }
        }
        
        /// <summary>
        /// 부모 액션의 파생 액션을 스캔해서 prevKilled/prevDamaged/prevHealed를 갱신
        /// </summary>
        private void UpdatePreviousEffectResults(GameAction parentAction, int derivedCountBefore,
            out bool killed, out bool damaged, out bool healed)
        {
            // Only actions added since derivedCountBefore are examined, so the results belong to
            // the current effect alone. When the parent has no derived list, all three results
            // stay false.
            killed = false;
            damaged = false;
            healed = false;
            
            if (parentAction.DerivedActions == null) return;
            
            // 이 효과 실행 후 새로 추가된 파생 액션만 검사
            for (int i = derivedCountBefore; i < parentAction.DerivedActions.Count; i++)
            {
                var derived = parentAction.DerivedActions[i];
                // Kills are read from the pre-resolved ResultsInDeath flag, because the derived
                // TakeDamage has not executed yet. Example: a 3-damage hit on a 3 HP unit already
                // counts as a kill here.
                if (derived.Type == GameActionType.TakeDamage)
                {
                    damaged = true;
                    if (derived.ResultsInDeath) killed = true;
                }
                else if (derived.Type == GameActionType.Death)
                {
                    killed = true;
                }
                else if (derived.Type == GameActionType.TakeHeal)
                {
                    healed = true;
                }
            }
            
            if (log) Debug.Log($"[ActionQueue] PrevEffectResults: killed={killed} damaged={damaged} healed={healed} (scanned {parentAction.DerivedActions.Count - derivedCountBefore} derived)");
        }

        /// <summary>
        /// ★ PatternFX / AreaFX 액션 생성 (Damage/Kill 효과만)
        /// </summary>
        private void TryAddPatternFXAction(GameAction parentAction, CardEffectEntry effect,
            int casterSide, int originCell, int cardId)
        {
            // Only Damage and Kill effects get area visuals. Buffs, heals and all other types
            // return immediately.
            if (effect.type != EffectType.Damage && effect.type != EffectType.Kill) return;

            // 속성 계산
            int element = 0;
            // The element comes from the card definition when a card id is given. Unit triggers
            // pass 0, so their FX use element 0.
            if (cardId > 0 && CardContent.TryGet((CardId)(ushort)cardId, out var cDef))
                element = (int)cDef.GetElement();

            // A board-wide effect, All with no pattern, gets a single AreaFX keyed by the filter
            // instead of a per-cell pattern.
            if (effect.targetingMode == TargetingMode.All && effect.pattern == PatternId.Single)
            {
                var afxApp = GameAction.AreaFX(casterSide, (int)effect.targetFilter, element);
                parentAction.AddDerivedAction(afxApp);
                if (log) Debug.Log($"[ActionQueue] ★ AreaFX added: caster={casterSide} filter={effect.targetFilter} element={(Element)element}");
                return;
            }

            // 그 외(Select + Pattern 등)는 PatternFX
            if (effect.pattern == PatternId.Single) return;
            // Random mode never gets PatternFX. Neither does a pattern with no anchored origin
            // cell, such as a spell with SourceIndex -1.
            if (effect.targetingMode != TargetingMode.Select
                && effect.targetingMode != TargetingMode.Self
                && effect.targetingMode != TargetingMode.All) return;
            if (originCell < 0) return;

            int fxSide;
            // The FX is drawn on one side only. Enemy-facing filters pick the opponent's side and
            // ally filters the caster's.
            switch (effect.targetFilter)
            {
                case TargetFilter.EnemyUnit:
                case TargetFilter.EnemyUnitOrBase:
                case TargetFilter.EnemyCell:
                    fxSide = 1 - casterSide;
                    break;
                case TargetFilter.AllyUnit:
                case TargetFilter.AllyCell:
                    fxSide = casterSide;
                    break;
                default: // AnyUnit, AnyCell, EnemyBase, AllyBase → 적 타일 우선
                    fxSide = 1 - casterSide;
                    break;
            }

            var fx = GameAction.PatternFX(fxSide, originCell, (int)effect.pattern, element);
            parentAction.AddDerivedAction(fx);

            if (log) Debug.Log($"[ActionQueue] ★ PatternFX added: side={fxSide} origin={originCell} pattern={effect.pattern} element={(Element)element}");
        }

        /// <summary>패턴 대상 계산 (중심 + 주변)</summary>
        private List<(int side, int index)> GetPatternTargets(int casterSide, int originIndex, 
            TargetFilter filter, PatternId pattern)
        {
            var targets = new List<(int, int)>();
            int enemySide = 1 - casterSide;
            int cols = _context.BoardCols;
            int rows = _context.BoardRows;
            int cellCount = _context.CellCount;

            // ★ bool 마스크로 패턴 셀 계산
            var mask = new bool[cellCount];
            // FillMask marks the cells the pattern covers around originIndex on a cols × rows
            // board. The mask is indexed by cell, and the filter switch below then decides which
            // sides count and whether the cell must be occupied.
            PatternResolver.FillMask(originIndex, pattern, cols, rows, mask);

            for (int i = 0; i < cellCount && i < mask.Length; i++)
            {
                // A filter with no case below adds nothing in pattern mode. This covers
                // EnemyUnitOrBase, the empty-cell filters and the base filters.
                if (!mask[i]) continue;

                // 필터에 따라 대상 추가
                switch (filter)
                {
                    case TargetFilter.EnemyUnit:
                        object enemyCell = _context.GetCell(enemySide, i);
                        if (_context.IsCellOccupied(enemyCell))
                            targets.Add((enemySide, i));
                        break;

                    case TargetFilter.AllyUnit:
                        object allyCell = _context.GetCell(casterSide, i);
                        if (_context.IsCellOccupied(allyCell))
                            targets.Add((casterSide, i));
                        break;

                    case TargetFilter.AnyUnit:
                        object ac = _context.GetCell(casterSide, i);
                        object ec = _context.GetCell(enemySide, i);
                        if (_context.IsCellOccupied(ac)) targets.Add((casterSide, i));
                        if (_context.IsCellOccupied(ec)) targets.Add((enemySide, i));
                        break;

                    case TargetFilter.EnemyCell:
                        targets.Add((enemySide, i));
                        break;

                    case TargetFilter.AllyCell:
                        targets.Add((casterSide, i));
                        break;

                    case TargetFilter.AnyCell:
                        targets.Add((casterSide, i));
                        targets.Add((enemySide, i));
                        break;
                }
            }

            if (log) Debug.Log($"[ActionQueue] GetPatternTargets: origin={originIndex} pattern={pattern} filter={filter} → {targets.Count} targets");
            return targets;
        }

        /// <summary>
        /// 효과별 파생 액션 생성 (시전자 = 부모 액션)
        /// </summary>
        private void GenerateEffectActions(GameAction parentAction, 
            CardEffectEntry effect, List<(int side, int index)> targets)
        {
            // Default form: the action that receives the derived actions is also treated as the
            // caster.
            GenerateEffectActions(parentAction, parentAction, effect, targets);
        }

        /// <summary>
        /// 리액티브 트리거 전용 오버로드
        /// parentAction: 리턴값(UnitDamaged 등) — DerivedActions에 액션 추가
        /// casterAction: 시전자(트리거 소유 유닛) — SourceSide/Index로 Damage 창시자 결정
        /// </summary>
        private void GenerateEffectActions(GameAction parentAction, GameAction casterAction,
            CardEffectEntry effect, List<(int side, int index)> targets)
        {
            // ★ 유닛 위치가 결정된 효과(소환토큰): 위치/개수 계산을 한 곳에서
            if (effect.type == EffectType.SummonToken)
            {
                // A token summon places its units from the caster's position and the pattern
                // targets, so it skips the per-target loop entirely.
                CreateSummonTokenActions(parentAction, casterAction.SourceSide, casterAction.SourceIndex, effect, targets);
                return;
            }

            // ★ 소환(인접 패턴): 인접 빈칸 계산 후 각각 소환 (버림더미/덱)
            if (effect.type == EffectType.SummonFromDiscard || effect.type == EffectType.SummonFromDeck)
            {
                // With an adjacency pattern, placement is decided here rather than by the targets.
                // Without one, SummonFromDiscard and SummonFromDeck fall through to the per-target
                // loop and CreateSearchAction.
                if (!string.IsNullOrEmpty(effect.summonAdjacent))
                {
                    int originCell = casterAction.SourceIndex;
                    int side = casterAction.SourceSide;
                    // value is the number of units to bring in, with a minimum of 1.
                    int count = Mathf.Max(1, effect.value);
                    var candidates = GetAdjacentEmptyCells(side, originCell, effect.summonAdjacent);
                    // Fisher–Yates shuffle from the top: each position i swaps with a random j in
                    // 0..i, so every order of the adjacent cells is equally likely.
                    for (int i = candidates.Count - 1; i > 0; i--)
                    {
                        int j = Random.Range(0, i + 1);
                        (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
                    }

                    // ★ 시전자 제외: 시전 카드 자신은 소환 대상에서 제외(재귀 부활 방지)
                    var adjFilter = effect.searchFilter;
                    if (casterAction.CardId > 0) adjFilter.excludeCardId = casterAction.CardId;

                    // Example: value 3 with one free adjacent cell produces one summon aimed at
                    // that cell here. The loop below then adds two more with cell -1.
                    int spawnable = Mathf.Min(count, candidates.Count);
                    for (int i = 0; i < spawnable; i++)
                    {
                        var resAct = (effect.type == EffectType.SummonFromDeck)
                            ? GameAction.SummonFromDeck(side, adjFilter, candidates[i], 1)
                            : GameAction.SummonFromDiscard(side, adjFilter, candidates[i], 1);
                        parentAction.AddDerivedAction(resAct);
                        if (log) Debug.Log($"[ActionQueue] AdjacentSummon: cell={candidates[i]} pattern={effect.summonAdjacent}");
                    }

                    // ★ 주변 칸을 다 채웠든, 주변에 빈 칸이 없든(targetIndex=-1 → 보드 전체 중 빈 칸 1곳 폴백)
                    // 요청한 개수만큼 소환을 시도한다.
                    for (int i = spawnable; i < count; i++)
                    {
                        var resExtra = (effect.type == EffectType.SummonFromDeck)
                            ? GameAction.SummonFromDeck(side, adjFilter, -1, 1)
                            : GameAction.SummonFromDiscard(side, adjFilter, -1, 1);
                        parentAction.AddDerivedAction(resExtra);
                        if (log) Debug.Log($"[ActionQueue] AdjacentSummon(fallback): random cell");
                    }
                    return;
                }
            }

            // Per-target path: one derived action per target, in target order. CreateEffectAction
            // may return null, for example for an empty cell or an unsupported type, and that
            // target is then dropped without a log.
            foreach (var (targetSide, targetIndex) in targets)
            {
                var derivedAction = CreateEffectAction(casterAction, effect, targetSide, targetIndex);
                if (derivedAction != null)
                {
                    parentAction.AddDerivedAction(derivedAction);
                }
            }
        }

        /// <summary>
        /// PatternFX 액션 추가 후 효과 액션 생성
        /// </summary>
        private void GenerateEffectWithPatternFX(GameAction parentAction, GameAction casterAction,
            CardEffectEntry effect, List<(int side, int index)> targets, int fxOriginCell,
            int cardId = 0)
        {
            // ★ 효과 대상이 없어도 PatternFX는 재생됨
            TryAddPatternFXAction(parentAction, effect, casterAction.SourceSide, fxOriginCell, cardId);

            // 타겟이 없으면 효과 생성을 건너뜀
            if (targets == null || targets.Count == 0) return;

            GenerateEffectActions(parentAction, casterAction, effect, targets);
        }

        /// <summary>유닛 트리거 전용 오버로드 (FX 원점 = 시전자 셀)</summary>
        private void GenerateEffectWithPatternFX(GameAction parentAction, GameAction casterAction,
            CardEffectEntry effect, List<(int side, int index)> targets)
        {
            // Unit-trigger form: the FX is centered on the caster's own cell and, with cardId left
            // at 0, uses element 0.
            int fxOriginCell = casterAction.SourceIndex;
            GenerateEffectWithPatternFX(parentAction, casterAction, effect, targets, fxOriginCell);
        }

        /// <summary>
        /// 효과 타입에 따른 파생 액션 생성
        /// </summary>
        private GameAction CreateEffectAction(GameAction parentAction, CardEffectEntry effect, 
            int targetSide, int targetIndex)
        {
            // Maps one effect entry and one target to one action. Caster-side effects such as
            // draw, discard, energy and search ignore the target, so calling this once per target
            // produces one copy per target; in None mode there is a single (-1, -1) entry.
            switch (effect.type)
            {
                case EffectType.Damage:
                    // A base target (index -1) turns Damage into an AttackBase against that side.
                    // This is how an EnemyUnitOrBase pick that lands on the base is resolved.
                    if (targetIndex < 0)
                        return CreateBaseDamageAction(parentAction, effect.value, targetSide);
                    return CreateDamageAction(parentAction, effect.value, targetSide, targetIndex);

                // Heal passes the index through unchanged. An index of -1 makes ExecuteTakeHeal
                // heal that side's base.
                case EffectType.Heal:
                    return GameAction.TakeHeal(targetSide, targetIndex, effect.value, 0);

                case EffectType.DamageBase:
                    // DamageBase ignores the target and picks a side from the filter. AllyBase
                    // hits the caster's own base; any other filter hits the opponent's.
                    int baseTargetSide = effect.targetFilter == TargetFilter.AllyBase 
                        ? parentAction.SourceSide 
                        : (1 - parentAction.SourceSide);
                    return CreateBaseDamageAction(parentAction, effect.value, baseTargetSide);

                case EffectType.HealBase:
                    // ★ 본진 회복: TargetFilter에 따라 시전자/상대 본진 결정
                    int healBaseSide = effect.targetFilter == TargetFilter.EnemyBase
                        ? (1 - parentAction.SourceSide)
                        : parentAction.SourceSide;
                    // HealBase defaults to the caster's base; only an EnemyBase filter heals the
                    // opponent's. This is the reverse of DamageBase's default.
                    return CreateBaseHealAction(healBaseSide, effect.value);

                // For the single buffs, value is the amount. BuffBoth and DebuffBoth take the
                // attack amount from value and the HP amount from value2.
                case EffectType.BuffAtk:
                    return GameAction.ApplyBuff(targetSide, targetIndex, effect.value, 0);

                case EffectType.BuffHp:
                    return GameAction.ApplyBuff(targetSide, targetIndex, 0, effect.value);

                case EffectType.BuffBoth:
                    return GameAction.ApplyBuff(targetSide, targetIndex, effect.value, effect.value2);

                case EffectType.DebuffAtk:
                    return GameAction.ApplyDebuff(targetSide, targetIndex, effect.value, 0);

                case EffectType.DebuffHp:
                    return GameAction.ApplyDebuff(targetSide, targetIndex, 0, effect.value);

                case EffectType.DebuffBoth:
                    return GameAction.ApplyDebuff(targetSide, targetIndex, effect.value, effect.value2);

                // Draw, discard and energy effects always act on the caster's side, with value as
                // the count or amount.
                case EffectType.Draw:
                    return GameAction.DrawCard(parentAction.SourceSide, effect.value);


                case EffectType.DiscardRandom:
                    return GameAction.DiscardCard(parentAction.SourceSide, effect.value);

                case EffectType.DiscardRandomFromDeck:
                    return GameAction.DiscardFromDeck(parentAction.SourceSide, effect.value);

                case EffectType.DiscardRandomFromHand:
                    return GameAction.DiscardFromHand(parentAction.SourceSide, effect.value);

                case EffectType.GainEnergy:
                    return GameAction.GainEnergy(parentAction.SourceSide, effect.value);

                case EffectType.Kill:
                    return CreateKillAction(targetSide, targetIndex);

                // ★ 검색 효과
                case EffectType.SearchDeck:
                case EffectType.SearchDiscard:
                case EffectType.SummonFromDeck:
                case EffectType.SummonFromDiscard:
                    // Without an adjacency pattern, the search and summon-from-pile types become
                    // one search action per target, and the executor decides where summons go.
                    return CreateSearchAction(parentAction.SourceSide, effect, parentAction.CardId);

                // ★ 리타기팅 효과들
                case EffectType.Silence:
                    return GameAction.Silence(targetSide, targetIndex);

                case EffectType.Bounce:
                    return GameAction.Bounce(targetSide, targetIndex);

                case EffectType.Transform:
                    return GameAction.Transform(targetSide, targetIndex, effect.value);

                case EffectType.GrantKeyword:
                    return GameAction.GrantKeyword(targetSide, targetIndex, effect.value);

                // ★ 완전 치유 (HP를 최대로)
                case EffectType.FullHeal:
                    // TakeHeal에 큰 값 전달
                    return GameAction.TakeHeal(targetSide, targetIndex, 9999, 0);

                // ★ 유닛 복사
                case EffectType.SummonCopy:
                    // Copies the target's unit type onto the caster's side, whichever side the
                    // target is on.
                    return CreateSummonCopyAction(parentAction, targetSide, targetIndex);

                // ★ 랜덤 유닛 소환
                case EffectType.SummonRandom:
                    return CreateSummonRandomAction(parentAction, effect);

                // ★ 소환토큰: 파생 액션을 직접 추가
                case EffectType.SummonToken:
                    // SummonToken adds its summons straight onto the parent and returns null, so
                    // the caller adds nothing more. GenerateEffectActions normally catches
                    // SummonToken before it reaches this method.
                    CreateSummonTokenActions(parentAction, effect);
                    return null;

                default:
                    if (log) Debug.LogWarning($"[ActionQueue] Unhandled effect type: {effect.type}");
                    return null;
            }
        }

        /// <summary>
        /// Damage 파생 액션 생성 (Pre-resolution)
        /// </summary>
        private GameAction CreateDamageAction(GameAction parentAction, int damage, int targetSide, int targetIndex)
        {
            // Pre-resolution: death is predicted now from current HP and stored on the TakeDamage,
            // because the damage itself is applied only when that action is dequeued. A base
            // target or an empty cell gives null.
            if (_context == null) return null;
            if (targetIndex < 0) return null;

            object targetCell = _context.GetCell(targetSide, targetIndex);
            if (!_context.IsCellOccupied(targetCell)) return null;

            // Example: 3 HP taking 3 damage gives willDie true; 4 HP taking 3 gives false.
            bool willDie = _context.GetCellHp(targetCell) <= damage;
            int unitType = _context.GetCellUnitType(targetCell);
            
            // The source position is carried so ExecuteTakeDamage can fire the source unit's
            // OnKill triggers if the hit kills.
            return GameAction.TakeDamage(targetSide, targetIndex, damage, unitType, willDie,
                parentAction.SourceSide, parentAction.SourceIndex);
        }

        /// <summary>
        /// Kill 파생 액션 생성
        /// </summary>
        private GameAction CreateKillAction(int targetSide, int targetIndex)
        {
            // Kill bypasses damage entirely. The target's OnDamaged triggers do not fire, and no
            // attacker's OnKill triggers are raised, because those are only checked in
            // ExecuteTakeDamage.
            if (_context == null) return null;
            if (targetIndex < 0) return null;

            object targetCell = _context.GetCell(targetSide, targetIndex);
            if (!_context.IsCellOccupied(targetCell)) return null;

            int unitType = _context.GetCellUnitType(targetCell);
            
            // ★ 즉사는 Death 액션으로 직접 생성
            // Damage 액션을 거치지 않음
            return GameAction.Death(targetSide, targetIndex, unitType);
        }

        /// <summary>
        /// 본진 피해 파생 액션 생성
        /// </summary>
        private GameAction CreateBaseDamageAction(GameAction parentAction, int damage, int targetSide)
        {
            // An AttackBase with no source unit (SourceIndex stays -1): ExecuteAttackBase applies it
            // to the TargetSide base as effect damage.
            var action = new GameAction(GameActionType.AttackBase);
            // ExecuteAttackBase reads SourceSide only when TargetSide is negative. TargetSide is
            // always set here, so the damaged base is exactly targetSide.
            action.SourceSide = parentAction.SourceSide;
            action.TargetSide = targetSide;
            action.Value = damage;
            return action;
        }
        
        /// <summary>
        /// 본진 회복 파생 액션 생성 (HealBase 효과용)
        /// ★ targetIndex = -1 이면 본진 회복
        /// </summary>
        private GameAction CreateBaseHealAction(int side, int healAmount)
        {
            // ★ 명시적으로 TargetSide와 TargetIndex 설정
            return new GameAction(GameActionType.TakeHeal)
            {
                TargetSide = side,
                TargetIndex = -1,  // 본진 표시
                Value = healAmount
            };
        }

        /// <summary>
        /// ★ v4: 검색 액션 생성 (덱/버림더미 검색)
        /// </summary>
        private GameAction CreateSearchAction(int sourceSide, CardEffectEntry effect, int sourceCardId = 0)
        {
            // ★ 소스 카드 자신을 검색 대상에서 제외
            var filter = effect.searchFilter;
            if (sourceCardId > 0) filter.excludeCardId = sourceCardId;
            switch (effect.type)
            {
                case EffectType.SearchDeck:
                    return GameAction.SearchDeck(sourceSide, filter, effect.value);
                    
                case EffectType.SearchDiscard:
                    return GameAction.SearchDiscard(sourceSide, filter, effect.value);
                    
                case EffectType.SummonFromDeck:
                    // Summons built here pass -1 as the cell, which leaves placement to the summon
                    // executor; value is the count.
                    return GameAction.SummonFromDeck(sourceSide, filter, -1, effect.value);
                    
                case EffectType.SummonFromDiscard:
                    return GameAction.SummonFromDiscard(sourceSide, filter, -1, effect.value);
                    
                case EffectType.AddTopCard:
                    return GameAction.AddTopCard(sourceSide, effect.value);
                    
                case EffectType.ShuffleIntoDeck:
                    // 이 케이스는 별도 처리 필요 (cardId 지정)
                    if (log) Debug.LogWarning("[ActionQueue] ShuffleIntoDeck requires specific cardId");
                    return null;
                    
                default:
                    if (log) Debug.LogWarning($"[ActionQueue] Unknown search effect type: {effect.type}");
                    return null;
            }
        }

        // ================================================================
        // Command 실행
        // ================================================================

        private IEnumerator ExecuteAttack(GameAction action)
        {
            int side = action.SourceSide;
            int index = action.SourceIndex;

            // Stealth breaks as soon as the attack starts, before any check on the attacker.
            _context.BreakStealth(side, index);

            object cell = _context.GetCell(side, index);

            // OnAttack 이펙트 (공격 전)
            if (_context.IsCellOccupied(cell))
            {
                // Everything below needs a live attacker. If the source cell is empty, the attack
                // derives nothing.
                int unitType = _context.GetCellUnitType(cell);
                var onAttackEffects = _context.GetUnitTriggerEffects(unitType, EffectTrigger.OnAttack);
                foreach (var effect in onAttackEffects)
                {
                    if (!effect.IsValid) continue;

                    // Targets resolve against the attack action itself. Self and pattern modes
                    // center on the attacker, and Select reads whatever selection the attack
                    // carries. OnAttack results are derived before the hits, so they queue ahead
                    // of the damage.
                    var targets = ResolveTargets(action, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        TryAddPatternFXAction(action, effect, action.SourceSide, index, 0);
                        GenerateEffectActions(action, effect, targets);
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        GenerateEffectActions(action, effect, new List<(int, int)> { (-1, -1) });
                    }
                }

                // The attacker's unit type decides the shape of the attack. Single hits only the
                // chosen cell; any other pattern hits every marked cell on the target side.
                PatternId pattern = _context.GetUnitAttackPattern(unitType);
                // Damage comes from the action's Value, not from the attacker's current stats.
                int damage = action.Value;

                if (pattern == PatternId.Single)
                {
                    // 단일 대상 공격
                    object targetCell = _context.GetCell(action.TargetSide, action.TargetIndex);
                    if (_context.IsCellOccupied(targetCell))
                    {
                        // ★ 이미 죽은 대상 방어
                        int preHp = _context.GetCellHp(targetCell);
                        // A unit at 0 HP or below is still on the board with its Death queued
                        // behind it. A further attack on it is skipped, so it takes no second hit
                        // and deals no counter.
                        if (preHp <= 0)
                        {
                            if (log) Debug.Log($"[ActionQueue] Attack SKIPPED: target ({action.TargetSide},{action.TargetIndex}) already dead (HP={preHp})");
                        }
                        else
                        {
                        // Both sides of the exchange are pre-resolved from HP before either hit
                        // applies. Example: an attacker with 2 HP and 3 ATK strikes a defender
                        // with 3 HP and 2 ATK. willDie is true for the defender and counterWillDie
                        // is true for the attacker, so both are queued to die.
                        bool willDie = preHp <= damage;
                        int targetType = _context.GetCellUnitType(targetCell);

                        var takeDamageAction = GameAction.TakeDamage(
                            action.TargetSide,
                            action.TargetIndex,
                            damage,
                            targetType,
                            willDie,
                            side,
                            index
                        );
                        action.AddDerivedAction(takeDamageAction);

                        // 반격 — CounterDamage는 대상 유닛 자신의 공격력 고정값
                        int counterDamage = _context.GetCellAtk(targetCell);
                        // A defender with 0 ATK deals no counter, and no counter action is queued.
                        if (counterDamage > 0)
                        {
                            bool counterWillDie = _context.GetCellHp(cell) <= counterDamage;
                            var counterAction = GameAction.TakeDamage(
                                side,
                                index,
                                counterDamage,
                                unitType,
                                counterWillDie,
                                action.TargetSide,
                                action.TargetIndex
                            );
                            action.AddDerivedAction(counterAction);
                            if (log) Debug.Log($"[ActionQueue] ★ Counterattack: ({action.TargetSide},{action.TargetIndex}) -> ({side},{index}) dmg={counterDamage}");
                        }
                        }
                    }
                }
                else
                {
                    // 범위 공격 (적 전체, 인접 등)
                    var pattern_targets_cells = new bool[_context.CellCount];
                    // The mask is centered on the chosen target index and applied to the target
                    // side.
                    PatternResolver.FillMask(action.TargetIndex, pattern,
                        _context.BoardCols, _context.BoardRows, pattern_targets_cells);

                    // Only the unit at the chosen target index strikes back, and only once; units
                    // hit by the splash deal no counter. If the chosen cell is empty, nobody
                    // counters.
                    bool counterApplied = false;
                    for (int i = 0; i < _context.CellCount; i++)
                    {
                        if (pattern_targets_cells[i])
                        {
                            object targetCell = _context.GetCell(action.TargetSide, i);
                            if (_context.IsCellOccupied(targetCell))
                            {
                                // ★ 이미 죽은 대상 방어
                                int preHp = _context.GetCellHp(targetCell);
                                if (preHp <= 0)
                                {
                                    if (log) Debug.Log($"[ActionQueue] Area attack SKIPPED: target ({action.TargetSide},{i}) already dead (HP={preHp})");
                                    continue;
                                }
                                bool willDie = preHp <= damage;
                                int targetType = _context.GetCellUnitType(targetCell);

                                var takeDamageAction = GameAction.TakeDamage(
                                    action.TargetSide,
                                    i,
                                    damage,
                                    targetType,
                                    willDie,
                                    side,
                                    index
                                );
                                action.AddDerivedAction(takeDamageAction);

                                // 반격 (메인 타겟에게만, 1회 적용) — CounterDamage는 대상 유닛 자신의 공격력 고정값
                                if (!counterApplied && i == action.TargetIndex)
                                {
                                    counterApplied = true;
                                    int counterDamage = _context.GetCellAtk(targetCell);
                                    if (counterDamage > 0)
                                    {
                                        bool counterWillDie = _context.GetCellHp(cell) <= counterDamage;
                                        var counterAction = GameAction.TakeDamage(
                                            side,
                                            index,
                                            counterDamage,
                                            unitType,
                                            counterWillDie,
                                            action.TargetSide,
                                            i
                                        );
                                        action.AddDerivedAction(counterAction);
                                        if (log) Debug.Log($"[ActionQueue] ★ Area counterattack: ({action.TargetSide},{i}) -> ({side},{index}) dmg={counterDamage}");
                                    }
                                }

                                if (log) Debug.Log($"[ActionQueue] Area attack target: ({action.TargetSide},{i}) dmg={damage}");
                            }
                        }
                    }
                }

                if (log) Debug.Log($"[ActionQueue] Attack: ({side},{index}) -> ({action.TargetSide},{action.TargetIndex}) pattern={pattern} dmg={damage}");
            }
            yield return null;
        }

        private IEnumerator ExecuteAttackBase(GameAction action)
        {
            int side = action.SourceSide;
            int index = action.SourceIndex;

            // 이 셀에 유닛이 있으면 유닛의 본진 공격, 없으면 효과에 의한 본진 피해
            bool hasUnit = index >= 0 && index < _context.CellCount && _context.IsCellOccupied(_context.GetCell(side, index));

            // Unit attack: records the attack use, breaks stealth, derives the OnAttack effects,
            // and then applies the base damage immediately through the context rather than through
            // a derived action.
            if (hasUnit)
            {
                _context.IncrementAttacksUsed(side, index);
                _context.BreakStealth(side, index);

                object cell = _context.GetCell(side, index);
                int unitType = _context.GetCellUnitType(cell);

                // OnAttack 이펙트 (OnPlay-style: 패턴 있으면 다중, 없으면 1회)
                var onAttackEffects = _context.GetUnitTriggerEffects(unitType, EffectTrigger.OnAttack);
                foreach (var effect in onAttackEffects)
                {
                    if (!effect.IsValid) continue;

                    var targets = ResolveTargets(action, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        TryAddPatternFXAction(action, effect, action.SourceSide, action.SourceIndex, 0);
                        GenerateEffectActions(action, effect, targets);
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        GenerateEffectActions(action, effect, new List<(int, int)> { (-1, -1) });
                    }
                }
                _context.ApplyBaseAttack(side, index, action.Value);
            }
            else
            {
                // 피해 받을 본진 = TargetSide (없으면 상대), 공격 측은 그 반대편
                int ownerSide = action.TargetSide >= 0 ? action.TargetSide : (1 - side);
                // ApplyBaseAttack is passed the attacking side, so the side opposite the damaged
                // base is given, with index -1. Example: TargetSide 1 calls ApplyBaseAttack(0, -1,
                // value), which damages side 1's base.
                _context.ApplyBaseAttack(1 - ownerSide, -1, action.Value);
                if (log) Debug.Log($"[ActionQueue] EffectBaseDamage: target base side={ownerSide} dmg={action.Value}");
            }

            if (log) Debug.Log($"[ActionQueue] AttackBase: ({side},{index}) dmg={action.Value} hasUnit={hasUnit}");

            // 반사 (Backlash): 유닛이 있으면 1 데미지
            if (hasUnit)
            {
                // Backlash: the attacking unit takes a fixed 1 damage after hitting the base. It
                // is queued as its own TakeDamage, with itself as source and no predicted death;
                // ExecuteTakeDamage still kills it if its HP actually reaches 0.
                object cell = _context.GetCell(side, index);
                if (_context.IsCellOccupied(cell))
                {
                    int unitType = _context.GetCellUnitType(cell);
                    var reflectAction = GameAction.TakeDamage(
                        side, index, 1, unitType, false, side, index
                    );
                    action.AddDerivedAction(reflectAction);
                    if (log) Debug.Log($"[ActionQueue] BaseReflect: 1 dmg to ({side},{index})");
                }
            }

            yield return null;
        }

        private IEnumerator ExecuteTakeDamage(GameAction action)
        {
            // The target comes from TargetSide and TargetIndex. The damage is applied here, when
            // the action is dequeued, not when it was created.
            int side = action.TargetSide;
            int index = action.TargetIndex;

            // 대상이 이미 사망 판정됐으면 skip
            object prevCell = _context.GetCell(side, index);
            // An empty cell means the unit has already been removed, so the hit is dropped with no
            // triggers.
            if (!_context.IsCellOccupied(prevCell)) yield break;
            int hpBefore = _context.GetCellHp(prevCell);
            // A unit at 0 HP is waiting on a Death that is already queued, so a further hit is
            // ignored and derives nothing.
            if (hpBefore <= 0)
            {
                if (log) Debug.Log($"[ActionQueue] TakeDamage SKIPPED: unit at ({side},{index}) already dead (HP={hpBefore})");
                yield break;
            }

            _context.BreakStealth(side, index);

            // The unit type is read before the cell is replaced, so the triggers and the Death
            // action use the type the unit had when it was hit.
            int unitTypeForTrigger = _context.GetCellUnitType(prevCell);

            // The context returns the damaged cell state, which is written back with SetCell
            // before any trigger runs.
            object updatedCell = _context.CreateCellWithDamage(prevCell, action.Value);
            _context.SetCell(side, index, updatedCell);

            // OnDamaged 트리거 처리
            var damagedEffects = _context.GetUnitTriggerEffects(unitTypeForTrigger, EffectTrigger.OnDamaged);
            // OnDamaged effects treat the damaged unit as their caster and derive onto this
            // TakeDamage, so their actions queue behind everything already waiting.
            foreach (var effect in damagedEffects)
            {
                if (!effect.IsValid) continue;

                // ★ 소스 기반 격발 — 피해 받은 유닛이 소스
                var reactiveSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = side, SourceIndex = index };
                var damagedTargets = ResolveTargets(reactiveSelfAction, effect);

                if (damagedTargets != null && damagedTargets.Count > 0)
                {
                    TryAddPatternFXAction(action, effect, side, index, 0);
                    GenerateEffectActions(action, reactiveSelfAction, effect, damagedTargets);
                }
                else if (effect.targetingMode == TargetingMode.None)
                {
                    GenerateEffectActions(action, reactiveSelfAction, effect, new List<(int, int)> { (-1, -1) });
                }
            }

            // 사망 체크: 사전 판정 또는 현재 HP
            int postHp = _context.GetCellHp(_context.GetCell(side, index));
            // Either the prediction or the actual HP can cause death. A unit flagged
            // ResultsInDeath when the hit was created still dies, even if it gained HP before the
            // hit executed.
            bool isDying = action.ResultsInDeath || postHp <= 0;

            if (isDying)
            {
                // Death is derived, not immediate: the unit stays on the board at 0 HP or below
                // until its Death action is dequeued.
                var deathAction = GameAction.Death(side, index, unitTypeForTrigger);
                action.AddDerivedAction(deathAction);

                // ★ OnKill: 공격 유닛(SourceSide/SourceIndex)의 트리거
                if (action.SourceSide >= 0 && action.SourceIndex >= 0)
                {
                    // OnKill fires only if a unit still stands at the recorded source cell. Effect
                    // damage with source index -1 never triggers it.
                    var killerCell = _context.GetCell(action.SourceSide, action.SourceIndex);
                    if (_context.IsCellOccupied(killerCell))
                    {
                        int killerType = _context.GetCellUnitType(killerCell);
                        var onKillTriggers = _context.GetUnitTriggerEffects(killerType, EffectTrigger.OnKill);
                        foreach (var effect in onKillTriggers)
                        {
                            if (!effect.IsValid) continue;
                            var killSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = action.SourceSide, SourceIndex = action.SourceIndex };
                            var killTargets = ResolveTargets(killSelfAction, effect);
                            if (killTargets != null && killTargets.Count > 0)
                            {
                                TryAddPatternFXAction(action, effect, action.SourceSide, action.SourceIndex, 0);
                                GenerateEffectActions(action, killSelfAction, effect, killTargets);
                            }
                            else if (effect.targetingMode == TargetingMode.None)
                            {
                                GenerateEffectActions(action, killSelfAction, effect, new List<(int, int)> { (-1, -1) });
                            }
                        }
                    }
                }
            }

            if (log) Debug.Log($"[ActionQueue] TakeDamage: ({side},{index}) dmg={action.Value} dies={action.ResultsInDeath}");
            yield return null;
        }

        private IEnumerator ExecuteTakeHeal(GameAction action)
        {
            int side = action.TargetSide;
            int index = action.TargetIndex;

            // BaseHeal: index == -1
            if (index < 0)
            {
                // Base heals need no occupied cell and fire no OnHealed triggers.
                _context.ApplyBaseHeal(side, action.Value);
                if (log) Debug.Log($"[ActionQueue] TakeHeal (Base): side={side} heal={action.Value}");
                yield break;
            }

            object cell = _context.GetCell(side, index);
            if (!_context.IsCellOccupied(cell)) yield break;

            // OnHealed 트리거 처리
            int unitType = _context.GetCellUnitType(cell);
            // The heal is applied before the triggers are gathered. OnHealed fires for any heal on
            // an occupied cell, whatever amount the context actually restores.
            _context.ApplyHeal(side, index, action.Value);
            var healedEffects = _context.GetUnitTriggerEffects(unitType, EffectTrigger.OnHealed);
            foreach (var effect in healedEffects)
            {
                if (!effect.IsValid) continue;
                
                // ★ OnPlay 스타일: SourceSide/SourceIndex 설정하여 회복받은 유닛을 소스로
                var reactiveSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = side, SourceIndex = index };
                var healedTargets = ResolveTargets(reactiveSelfAction, effect);
                
                if (healedTargets != null && healedTargets.Count > 0)
                {
                    TryAddPatternFXAction(action, effect, side, index, 0);
                    GenerateEffectActions(action, reactiveSelfAction, effect, healedTargets);
                }
                else if (effect.targetingMode == TargetingMode.None)
                {
                    GenerateEffectActions(action, reactiveSelfAction, effect, new List<(int, int)> { (-1, -1) });
                }
            }

            if (log) Debug.Log($"[ActionQueue] TakeHeal: ({side},{index}) heal={action.Value}");
            yield return null;
        }

        /// <summary>
        /// Death 액션 실행
        /// 유닛의 유언 능력(OnDeath)을 처리하고 파생 액션을 생성
        /// </summary>
        private IEnumerator ExecuteDeath(GameAction action)
        {
            // The dead unit's position arrives in SourceSide and SourceIndex, and its type in
            // UnitType, so the triggers below do not depend on the cell's contents.
            int deadSide = action.SourceSide;
            int deadIndex = action.SourceIndex;
            int unitType = action.UnitType;
            
            if (log) Debug.Log($"[ActionQueue] ExecuteDeath: deadSide={deadSide}, deadIndex={deadIndex}, unitType={unitType}");
            
            // ★ Pre-resolution: CellClear를 파생 액션으로 생성
            // 이렇게 하면 파괴 이펙트(CellClear)가 유언 효과(Testament) 전에 실행됨
            var cellClearAction = GameAction.CellClear(deadSide, deadIndex);
            action.AddDerivedAction(cellClearAction);
            
            // OnDeath 유언 능력 처리
            var deathEffects = _context.GetUnitTriggerEffects(unitType, EffectTrigger.OnDeath);
            // Testament effects resolve their targets from the dead unit's cell. That cell has not
            // been cleared yet, because CellClear is only queued as a derived action. After the
            // reactive triggers, the unit's card is pushed to its owner's discard pile immediately
            // rather than through the queue.
            foreach (var effect in deathEffects)
            {
                if (!effect.IsValid) continue;
                
                // ★ 소스 기반 격발: 사망 유닛이 소스
                var selfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = deadSide, SourceIndex = deadIndex };
                var effectTargets = ResolveTargets(selfAction, effect);
                
                if (effectTargets != null && effectTargets.Count > 0)
                {
                    // 리액티브 트리거 전용 오버로드: casterAction = selfAction(유닛 본체), parentAction = action(리턴값용)
                    TryAddPatternFXAction(action, effect, deadSide, deadIndex, 0);
                    GenerateEffectActions(action, selfAction, effect, effectTargets);
                    
                    if (log) Debug.Log($"[ActionQueue] Testament: effect={effect.type} targets={effectTargets.Count} casterSide={deadSide}");
                }
                else if (effect.targetingMode == TargetingMode.None)
                {
                    // 타겟 없는 글로벌 효과 - GenerateEffectActions가 None 처리
                    GenerateEffectActions(action, selfAction, effect, new List<(int, int)> { (-1, -1) });
                    if (log) Debug.Log($"[ActionQueue] Testament: effect={effect.type} (no target)");
                }
            }

            // ★ OnAllyDeath / OnEnemyDeath 리액티브 트리거 처리
            ProcessReactiveDeathTriggers(action, deadSide, deadIndex);

            // ★ 사망 유닛 카드 → 소유자 버림더미로
            _context.PushUnitCardToDiscard(deadSide, unitType);

            if (log) Debug.Log($"[ActionQueue] Death: ({deadSide},{deadIndex}) type={unitType}");
            yield return null;
        }

        /// <summary>OnAllyDeath / OnEnemyDeath 리액티브 트리거 - 사망 유닛의 파생 액션으로 추가</summary>
        private void ProcessReactiveDeathTriggers(GameAction parentAction, int deadSide, int deadIndex)
        {
            // ★ OnAllyDeath: 같은 사이드의 OnAllyDeath 유닛을 찾아 트리거
            var allyDeathTriggers = _context.GetUnitsWithTrigger(EffectTrigger.OnAllyDeath);
            // Ally watchers must be on the dead unit's side. The position check also excludes the
            // dead unit itself in case it is still listed, since its cell is cleared only later.
            foreach (var (watcherSide, watcherIndex, watcherUnitType) in allyDeathTriggers)
            {
                // 죽은 유닛 자신은 트리거하지 않음
                if (watcherSide == deadSide && watcherIndex == deadIndex) continue;
                // 같은 사이드(아군)만
                if (watcherSide != deadSide) continue;
                
                var effects = _context.GetUnitTriggerEffects(watcherUnitType, EffectTrigger.OnAllyDeath);
                foreach (var effect in effects)
                {
                    if (!effect.IsValid) continue;
                    // ★ OnDeath와 동일: 소스/타겟 정보 전달하여 Select 타겟팅 효과도 처리
                    var watcherSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = watcherSide, SourceIndex = watcherIndex };
                    var targets = ResolveTargets(watcherSelfAction, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        // ★ 리액티브 트리거: casterAction = watcher(트리거 소유 유닛)
                        TryAddPatternFXAction(parentAction, effect, watcherSide, watcherIndex, 0);
                        // Watcher effects derive onto the Death action, so they queue behind the
                        // CellClear and testament actions already added to it.
                        GenerateEffectActions(parentAction, watcherSelfAction, effect, targets);
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        GenerateEffectActions(parentAction, watcherSelfAction, effect, new List<(int, int)> { (-1, -1) });
                    }
                }
            }
            
            // ★ OnEnemyDeath: 반대 사이드의 OnEnemyDeath 유닛을 찾아 트리거
            var enemyDeathTriggers = _context.GetUnitsWithTrigger(EffectTrigger.OnEnemyDeath);
            // Enemy watchers are listed units on the other side from the dead unit.
            foreach (var (watcherSide, watcherIndex, watcherUnitType) in enemyDeathTriggers)
            {
                // 죽은 유닛과 같은 사이드면 스킵 (OnAllyDeath 대상)
                if (watcherSide == deadSide) continue;
                
                var effects = _context.GetUnitTriggerEffects(watcherUnitType, EffectTrigger.OnEnemyDeath);
                foreach (var effect in effects)
                {
                    if (!effect.IsValid) continue;
                    // ★ OnDeath와 동일: 소스/타겟 정보 전달하여 Select 타겟팅 효과도 처리
                    var watcherSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = watcherSide, SourceIndex = watcherIndex };
                    var targets = ResolveTargets(watcherSelfAction, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        TryAddPatternFXAction(parentAction, effect, watcherSide, watcherIndex, 0);
                        GenerateEffectActions(parentAction, watcherSelfAction, effect, targets);
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        GenerateEffectActions(parentAction, watcherSelfAction, effect, new List<(int, int)> { (-1, -1) });
                    }
                }
            }
        }

        /// <summary>
        /// OnAllyPlayed / OnEnemyPlayed 리액티브 트리거 (유닛 소환 시)
        /// </summary>
        private void ProcessReactiveSummonTriggers(GameAction parentAction, int summonedSide, int summonedIndex)
        {
            // ★ OnAllyPlayed: 소환된 유닛과 같은 사이드의 감시 유닛
            var allyPlayedTriggers = _context.GetUnitsWithTrigger(EffectTrigger.OnAllyPlayed);
            // The summoned unit is already on the board when this runs, so the position check
            // keeps it from reacting to its own arrival.
            foreach (var (watcherSide, watcherIndex, watcherUnitType) in allyPlayedTriggers)
            {
                // 소환된 유닛 자신은 트리거하지 않음
                if (watcherSide == summonedSide && watcherIndex == summonedIndex) continue;
                // 같은 사이드(아군)
                if (watcherSide != summonedSide) continue;

                var effects = _context.GetUnitTriggerEffects(watcherUnitType, EffectTrigger.OnAllyPlayed);
                foreach (var effect in effects)
                {
                    if (!effect.IsValid) continue;
                    var watcherSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = watcherSide, SourceIndex = watcherIndex };
                    var targets = ResolveTargets(watcherSelfAction, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        TryAddPatternFXAction(parentAction, effect, watcherSide, watcherIndex, 0);
                        GenerateEffectActions(parentAction, watcherSelfAction, effect, targets);
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        GenerateEffectActions(parentAction, watcherSelfAction, effect, new List<(int, int)> { (-1, -1) });
                    }
                }
            }

            // ★ OnEnemyPlayed: 소환된 유닛과 반대 사이드의 감시 유닛
            var enemyPlayedTriggers = _context.GetUnitsWithTrigger(EffectTrigger.OnEnemyPlayed);
            foreach (var (watcherSide, watcherIndex, watcherUnitType) in enemyPlayedTriggers)
            {
                // 소환된 유닛과 같은 사이드면 스킵 (OnAllyPlayed 대상)
                if (watcherSide == summonedSide) continue;

                var effects = _context.GetUnitTriggerEffects(watcherUnitType, EffectTrigger.OnEnemyPlayed);
                foreach (var effect in effects)
                {
                    if (!effect.IsValid) continue;
                    var watcherSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = watcherSide, SourceIndex = watcherIndex };
                    var targets = ResolveTargets(watcherSelfAction, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        TryAddPatternFXAction(parentAction, effect, watcherSide, watcherIndex, 0);
                        GenerateEffectActions(parentAction, watcherSelfAction, effect, targets);
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        GenerateEffectActions(parentAction, watcherSelfAction, effect, new List<(int, int)> { (-1, -1) });
                    }
                }
            }
        }

        private IEnumerator ExecuteCellClear(GameAction action)
        {
            // This is the point where a dead unit actually leaves the board: after every action
            // that was queued ahead of this CellClear.
            _context.ClearCell(action.SourceSide, action.SourceIndex);
            if (log) Debug.Log($"[ActionQueue] CellClear: ({action.SourceSide},{action.SourceIndex})");
            yield return null;
        }

        /// <summary>
        /// Summon 액션 실행 - OnPlay 효과 + 리액티브 소환 트리거 처리
        /// </summary>
        private IEnumerator ExecuteSummon(GameAction action)
        {
            int side = action.SourceSide;
            int index = action.SourceIndex;
            int unitType = action.UnitType;
            int selectedTargetSide = action.SelectedTargetSide;
            int selectedTargetIndex = action.SelectedTargetIndex;

            // 소환 실행 (Host 상태 변경)
            // ★ 셀이 이미 점유돼 있으면 소환 실패 → SpawnVisual 파생 생성 금지
            object cell = _context.GetCell(side, index);
            // If the cell was taken after the summon was queued, the whole summon does nothing: no
            // unit, no SpawnVisual, no play effects and no reactive triggers.
            if (_context.IsCellOccupied(cell))
            {
                if (log) Debug.LogWarning($"[ActionQueue] ExecuteSummon: cell occupied ({side},{index})");
                yield break;
            }

            // State changes first, so the play effects and watchers below see the new unit on the
            // board. The play effects are read from UnitContent rather than from the context.
            _context.SummonUnitForQueue(side, index, unitType);

            // *** SpawnVisual을 파생으로 → 소환 비주얼 연출 ***
            var spawnVisualAction = GameAction.SpawnVisual(side, index, unitType);
            // SpawnVisual is the first derived action, so the unit's appearance plays before any
            // effect its arrival causes.
            action.AddDerivedAction(spawnVisualAction);

            if (log) Debug.Log($"[ActionQueue] Summon: ({side},{index}) type={unitType}");

            // OnPlay 효과 처리 (TargetingMode에 따라 타겟 선택)
            var playEffects = ProjectDual.Units.UnitContent.GetPlayEffects(unitType);
            
            // ★ 이펙트 간 결과 추적 로컬 변수
            bool prevKilled = false;
            // Results of the previous effect, checked by the IfPrevious conditions of the next
            // one.
            bool prevDamaged = false;
            bool prevHealed = false;
            
            foreach (var effect in playEffects)
            {
                if (!effect.IsValid) continue;
                
                // ★ 조건부 효과 체크
                if (effect.IsConditional)
                {
                    // A skipped effect clears the carried results, so a chain of IfPreviousKilled
                    // effects stops at the first miss. Example: A deals damage, and B and C both
                    // need IfPreviousKilled. If A kills nothing, B is skipped, C then sees killed
                    // = false, and C is skipped too.
                    if (!EvaluateEffectCondition(effect, side, selectedTargetSide, selectedTargetIndex, prevKilled, prevDamaged, prevHealed))
                    {
                        if (log) Debug.Log($"[ActionQueue] Play effect SKIPPED: condition {effect.condition} not met for {effect.type}");
                        // 조건 불만족 시 결과 리셋
                        prevKilled = false;
                        prevDamaged = false;
                        prevHealed = false;
                        continue;
                    }
                }
                
                // 이전 파생 액션 개수 기록 (이번 효과가 새로 생성하는 파생만 스캔하기 위해)
                int derivedCountBefore = action.DerivedActions?.Count ?? 0;
                
                // TargetingMode에 따라 타겟 결정 및 즉시 derived action 생성
                var minimalAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = side, SourceIndex = index, CardId = action.CardId, SelectedTargetSide = selectedTargetSide, SelectedTargetIndex = selectedTargetIndex };
                // minimalAction carries the summoned unit's cell, its card id and the play
                // selection, so targeting and search exclusion behave as they would for a placed
                // caster.
                List<(int side, int index)> targets = null;

                switch (effect.targetingMode)
                {
                    case TargetingMode.Select:
                        // Select needs a real selection. Without one, targets stays null and the
                        // effect adds nothing, not even FX.
                        if (selectedTargetSide >= 0 && selectedTargetIndex >= 0)
                        {
                            targets = ResolveTargets(minimalAction, effect);
                        }
                        break;
                        
                    case TargetingMode.Self:
                        // A single-cell Self skips ResolveTargets and targets the summoned cell
                        // directly.
                        if (effect.pattern != PatternId.Single)
                        {
                            targets = ResolveTargets(minimalAction, effect);
                        }
                        else
                        {
                            var selfTargets = new List<(int, int)>();
                            selfTargets.Add((side, index));
                            targets = selfTargets;
                        }
                        break;
                        
                    case TargetingMode.Random:
                    case TargetingMode.All:
                        targets = ResolveTargets(minimalAction, effect);
                        break;
                        
                    case TargetingMode.None:
                        // ★ 타겟 없는 효과 (드로우, 에너지 등)
                        var noTargets = new List<(int, int)>();
                        noTargets.Add((-1, -1));
                        targets = noTargets;
                        break;
                }
                
                if (targets != null && targets.Count > 0)
                {
                    // ★ Self/All → 시전자 위치, Select/Random/None → 타겟 위치
                    int fxOriginForEffect = (effect.targetingMode == TargetingMode.Self || effect.targetingMode == TargetingMode.All)
                        ? index : selectedTargetIndex;
                    // FX origin: Self and All center on the summoned cell, and other modes on the
                    // selected index. TryAddPatternFXAction drops the FX when that index is -1.
                    TryAddPatternFXAction(action, effect, side, fxOriginForEffect, action.CardId);
                    GenerateEffectActions(action, minimalAction, effect, targets);
                    if (log) Debug.Log($"[ActionQueue] Play: effect={effect.type} mode={effect.targetingMode} targets={targets.Count}");
                }
                
                // ★ 이펙트 실행 후 파생 액션을 스캔해서 다음 이펙트의 조건 체크용 결과 갱신
                UpdatePreviousEffectResults(action, derivedCountBefore, out prevKilled, out prevDamaged, out prevHealed);
            }
            
            // ★ 리액티브 소환 트리거 처리 (OnAllyPlayed / OnEnemyPlayed)
            ProcessReactiveSummonTriggers(action, side, index);

            yield return null;
        }

        private IEnumerator ExecuteDrawCard(GameAction action)
        {
            int side = action.SourceSide;
            // ★ 한 번에 N장을 뽑고 각 장마다 OnCardDraw 트리거 처리.
            int drawCount = Mathf.Max(1, action.Value);
            // All cards are drawn in one call, then OnCardDraw triggers run once per card. A Value
            // of 0 or less still draws one card. Example: Value 3 draws 3 cards and runs each
            // watcher's effects 3 times.
            _context.DrawCards(side, drawCount);
            for (int i = 0; i < drawCount; i++)
                ProcessOnCardDrawTriggers(action, side);
            if (log) Debug.Log($"[ActionQueue] DrawCard: side={side} count={drawCount} (batch draw + per-card trigger)");
            yield return null;
        }

        /// <summary>
        /// ★ OnCardDraw 트리거만 처리 (드로우 없이)
        /// </summary>
        private IEnumerator ExecuteOnCardDrawTrigger(GameAction action)
        {
            // Same per-card trigger loop as ExecuteDrawCard, but DrawCards is never called.
            int side = action.SourceSide;
            int drawCount = Mathf.Max(1, action.Value);
            
            for (int i = 0; i < drawCount; i++)
            {
                ProcessOnCardDrawTriggers(action, side);
            }
            
            if (log) Debug.Log($"[ActionQueue] OnCardDrawTrigger: side={side} count={drawCount} (trigger only, no draw)");
            yield return null;
        }
        
        /// <summary>OnCardDraw 효과를 가진 유닛 처리</summary>
        private void ProcessOnCardDrawTriggers(GameAction parentAction, int drawSide)
        {
            var onCardDrawTriggers = _context.GetUnitsWithTrigger(EffectTrigger.OnCardDraw);
            
            // Only the drawing player's units react, and all their effects derive onto the draw
            // action.
            foreach (var (triggerSide, triggerIndex, unitType) in onCardDrawTriggers)
            {
                // 드로우한 플레이어의 유닛만 트리거
                if (triggerSide != drawSide) continue;
                
                var effects = _context.GetUnitTriggerEffects(unitType, EffectTrigger.OnCardDraw);
                
                foreach (var effect in effects)
                {
                    if (!effect.IsValid) continue;

                    // ★ Select/Random/All 타겟팅을 먼저 해결 (소스=유닛 위치)
                    var drawSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = triggerSide, SourceIndex = triggerIndex };
                    var drawTargets = ResolveTargets(drawSelfAction, effect);
                    
                    if (drawTargets != null && drawTargets.Count > 0)
                    {
                        // Select/Random/All 등 타겟이 있는 효과
                        // ★ 리액티브 트리거: casterAction = drawSelfAction(트리거 소유 유닛)
                        TryAddPatternFXAction(parentAction, effect, triggerSide, triggerIndex, 0);
                        GenerateEffectActions(parentAction, drawSelfAction, effect, drawTargets);
                        if (log) Debug.Log($"[ActionQueue] OnCardDraw trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type}");
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        // ★ 타겟 없는 효과 (None 모드만 여기로)
                        GenerateEffectActions(parentAction, drawSelfAction, effect, new List<(int, int)> { (-1, -1) });
                        if (log) Debug.Log($"[ActionQueue] OnCardDraw trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type} (no target)");
                    }
                }
            }
        }

        private IEnumerator ExecuteApplyBuff(GameAction action)
        {
            // Value is the attack amount and Value2 the HP amount. Unlike Silence or Bounce, this
            // method makes no occupancy check and passes the target to the context as-is.
            _context.ApplyBuff(action.TargetSide, action.TargetIndex, action.Value, action.Value2);
            if (log) Debug.Log($"[ActionQueue] ApplyBuff: ({action.TargetSide},{action.TargetIndex}) atk+{action.Value} hp+{action.Value2}");
            yield return null;
        }

        private IEnumerator ExecuteGainEnergy(GameAction action)
        {
            int side = action.SourceSide;
            int amount = action.Value;

            // Energy changes apply immediately to the source side; they create no derived action.
            _context.GainEnergy(side, amount);
            if (log) Debug.Log($"[ActionQueue] GainEnergy: side={side} amount={amount}");
            yield return null;
        }

        private IEnumerator ExecuteSpendEnergy(GameAction action)
        {
            int side = action.SourceSide;
            int amount = action.Value;

            _context.SpendEnergy(side, amount);
            if (log) Debug.Log($"[ActionQueue] SpendEnergy: side={side} amount={amount}");
            yield return null;
        }

        private IEnumerator ExecuteDiscardCard(GameAction action)
        {
            int side = action.SourceSide;
            int count = action.Value;

            // The count is passed through unchanged; how many cards actually leave the hand is
            // decided by the context.
            _context.DiscardRandomCards(side, count);
            if (log) Debug.Log($"[ActionQueue] DiscardCard: side={side} count={count}");
            yield return null;
        }

        private IEnumerator ExecuteDiscardFromDeck(GameAction action)
        {
            int side = action.SourceSide;
            int count = action.Value;

            _context.DiscardRandomFromDeck(side, count);
            if (log) Debug.Log($"[ActionQueue] DiscardFromDeck: side={side} count={count}");
            yield return null;
        }

        private IEnumerator ExecuteDiscardFromHand(GameAction action)
        {
            int side = action.SourceSide;
            int count = action.Value;

            _context.DiscardRandomFromHand(side, count);
            if (log) Debug.Log($"[ActionQueue] DiscardFromHand: side={side} count={count}");
            yield return null;
        }

        /// <summary>
        /// 침묵 액션 실행 - 유닛의 능력을 봉쇄
        /// </summary>
        private IEnumerator ExecuteSilence(GameAction action)
        {
            int side = action.TargetSide;
            int index = action.TargetIndex;

            // Base targets and empty cells are ignored without a log. Bounce, Transform and
            // GrantKeyword below use the same guard.
            if (_context == null || index < 0) yield break;

            object cell = _context.GetCell(side, index);
            if (!_context.IsCellOccupied(cell))
            {
                yield break;
            }

            _context.SilenceUnit(side, index);
            if (log) Debug.Log($"[ActionQueue] ExecuteSilence: ({side},{index})");
            yield return null;
        }

        /// <summary>
        /// 튕겨내기 액션 실행 - 유닛을 손으로 반환
        /// </summary>
        private IEnumerator ExecuteBounce(GameAction action)
        {
            int side = action.TargetSide;
            int index = action.TargetIndex;

            if (_context == null || index < 0) yield break;

            object cell = _context.GetCell(side, index);
            if (!_context.IsCellOccupied(cell))
            {
                yield break;
            }

            // The card id returned for the bounced unit is only used for logging here.
            int cardId = _context.BounceUnitToHand(side, index);
            if (log) Debug.Log($"[ActionQueue] ExecuteBounce: ({side},{index}) -> cardId={cardId}");
            yield return null;
        }

        /// <summary>
        /// 변환 액션 실행 - 유닛을 다른 유닛으로 변환
        /// </summary>
        private IEnumerator ExecuteTransform(GameAction action)
        {
            int side = action.TargetSide;
            int index = action.TargetIndex;
            int newUnitType = action.UnitType;

            // A non-positive new type is rejected along with base targets and empty cells. The new
            // type is read from UnitType.
            if (_context == null || index < 0 || newUnitType <= 0) yield break;

            object cell = _context.GetCell(side, index);
            if (!_context.IsCellOccupied(cell))
            {
                yield break;
            }

            _context.TransformUnit(side, index, newUnitType);
            if (log) Debug.Log($"[ActionQueue] ExecuteTransform: ({side},{index}) -> type={newUnitType}");
            yield return null;
        }

        /// <summary>
        /// 키워드 부여 액션 실행
        /// </summary>
        private IEnumerator ExecuteGrantKeyword(GameAction action)
        {
            int side = action.TargetSide;
            int index = action.TargetIndex;
            int keyword = action.Value;

            if (_context == null || index < 0) yield break;

            object cell = _context.GetCell(side, index);
            if (!_context.IsCellOccupied(cell))
            {
                yield break;
            }

            _context.GrantKeyword(side, index, keyword);
            if (log) Debug.Log($"[ActionQueue] ExecuteGrantKeyword: ({side},{index}) keyword={keyword}");
            yield return null;
        }

        /// <summary>
        /// ★ v4: OnTurnStart/OnEnemyTurnStart 유닛 효과 처리
        /// 각 효과는 파생 액션으로 생성됨
        /// </summary>
        private IEnumerator ExecuteTurnStart(GameAction action)
        {
            int side = action.SourceSide;
            
            // ★ 아군 OnTurnStart 트리거 처리
            var turnStartTriggers = _context.GetUnitsWithTrigger(EffectTrigger.OnTurnStart);
            
            // Own-side OnTurnStart effects are derived first and the other side's OnEnemyTurnStart
            // effects second, which is also their order in the queue.
            foreach (var (triggerSide, triggerIndex, unitType) in turnStartTriggers)
            {
                // 턴 진행 측 유닛만
                if (triggerSide != side) continue;
                
                var effects = _context.GetUnitTriggerEffects(unitType, EffectTrigger.OnTurnStart);
                
                foreach (var effect in effects)
                {
                    if (!effect.IsValid) continue;
                    
                    // ★ 소스 기반 격발
                    var turnStartSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = triggerSide, SourceIndex = triggerIndex };
                    var targets = ResolveTargets(turnStartSelfAction, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        // ★ 리액티브 트리거: casterAction = 트리거 소유 유닛 위치
                        TryAddPatternFXAction(action, effect, triggerSide, triggerIndex, 0);
                        GenerateEffectActions(action, turnStartSelfAction, effect, targets);
                        if (log) Debug.Log($"[ActionQueue] TurnStart trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type}");
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        GenerateEffectActions(action, turnStartSelfAction, effect, new List<(int, int)> { (-1, -1) });
                        if (log) Debug.Log($"[ActionQueue] TurnStart trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type} (no target)");
                    }
                }
            }
            
            // ★ 적 OnEnemyTurnStart 트리거 처리
            var enemyTurnStartTriggers = _context.GetUnitsWithTrigger(EffectTrigger.OnEnemyTurnStart);
            
            // Only the side not taking the turn reacts here.
            foreach (var (triggerSide, triggerIndex, unitType) in enemyTurnStartTriggers)
            {
                // OnEnemyTurnStart는 턴 진행 측이 아닌 쪽 소유 유닛만 트리거
                if (triggerSide == side) continue;
                
                var effects = _context.GetUnitTriggerEffects(unitType, EffectTrigger.OnEnemyTurnStart);
                
                foreach (var effect in effects)
                {
                    if (!effect.IsValid) continue;
                    
                    // ★ 소스 기반 격발 — 트리거 유닛(소스)의 위치 명시
                    var enemyTurnStartSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = triggerSide, SourceIndex = triggerIndex };
                    var targets = ResolveTargets(enemyTurnStartSelfAction, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        TryAddPatternFXAction(action, effect, triggerSide, triggerIndex, 0);
                        GenerateEffectActions(action, enemyTurnStartSelfAction, effect, targets);
                        if (log) Debug.Log($"[ActionQueue] EnemyTurnStart trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type}");
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        GenerateEffectActions(action, enemyTurnStartSelfAction, effect, new List<(int, int)> { (-1, -1) });
                        if (log) Debug.Log($"[ActionQueue] EnemyTurnStart trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type} (no target)");
                    }
                }
            }
            
            if (log) Debug.Log($"[ActionQueue] TurnStart: side={side}");
            yield return null;
        }

        /// <summary>
        /// ★ v4: OnTurnEnd/OnEnemyTurnEnd 유닛 효과 처리
        /// 각 효과는 파생 액션으로 생성됨
        /// </summary>
        private IEnumerator ExecuteTurnEnd(GameAction action)
        {
            int side = action.SourceSide;
            
            // ★ 아군 OnTurnEnd 트리거 처리
            var turnEndTriggers = _context.GetUnitsWithTrigger(EffectTrigger.OnTurnEnd);
            
            // Mirror of ExecuteTurnStart: the active side's OnTurnEnd effects are derived first,
            // then the other side's OnEnemyTurnEnd effects.
            foreach (var (triggerSide, triggerIndex, unitType) in turnEndTriggers)
            {
                // 턴 진행 측 유닛만
                if (triggerSide != side) continue;
                
                var effects = _context.GetUnitTriggerEffects(unitType, EffectTrigger.OnTurnEnd);
                
                foreach (var effect in effects)
                {
                    if (!effect.IsValid) continue;
                    
                    // ★ 소스 기반 격발
                    var turnEndSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = triggerSide, SourceIndex = triggerIndex };
                    var targets = ResolveTargets(turnEndSelfAction, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        // ★ 리액티브 트리거: casterAction = 트리거 소유 유닛 위치
                        TryAddPatternFXAction(action, effect, triggerSide, triggerIndex, 0);
                        GenerateEffectActions(action, turnEndSelfAction, effect, targets);
                        if (log) Debug.Log($"[ActionQueue] TurnEnd trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type}");
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        GenerateEffectActions(action, turnEndSelfAction, effect, new List<(int, int)> { (-1, -1) });
                        if (log) Debug.Log($"[ActionQueue] TurnEnd trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type} (no target)");
                    }
                }
            }
            
            // ★ 적 OnEnemyTurnEnd 트리거 처리
            var enemyTurnEndTriggers = _context.GetUnitsWithTrigger(EffectTrigger.OnEnemyTurnEnd);
            
            foreach (var (triggerSide, triggerIndex, unitType) in enemyTurnEndTriggers)
            {
                // OnEnemyTurnEnd는 턴 진행 측이 아닌 쪽 소유 유닛만 트리거
                if (triggerSide == side) continue;
                
                var effects = _context.GetUnitTriggerEffects(unitType, EffectTrigger.OnEnemyTurnEnd);
                
                foreach (var effect in effects)
                {
                    if (!effect.IsValid) continue;
                    
                    // ★ 소스 기반 격발 — 트리거 유닛(소스)의 위치 명시
                    var enemyTurnEndSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = triggerSide, SourceIndex = triggerIndex };
                    var targets = ResolveTargets(enemyTurnEndSelfAction, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        TryAddPatternFXAction(action, effect, triggerSide, triggerIndex, 0);
                        GenerateEffectActions(action, enemyTurnEndSelfAction, effect, targets);
                        if (log) Debug.Log($"[ActionQueue] EnemyTurnEnd trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type}");
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        GenerateEffectActions(action, enemyTurnEndSelfAction, effect, new List<(int, int)> { (-1, -1) });
                        if (log) Debug.Log($"[ActionQueue] EnemyTurnEnd trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type} (no target)");
                    }
                }
            }
            
            if (log) Debug.Log($"[ActionQueue] TurnEnd: side={side}");
            yield return null;
        }

        /// <summary>
        /// ★ 마법 시전 시 OnSpellCast 트리거 처리
        /// 마법 카드 (EffectSource.Card)가 발동되면 시전자 측 유닛들의 트리거 실행
        /// </summary>
        private void TriggerOnSpellCast(GameAction parentAction, int casterSide)
        {
            // 시전자 소유 유닛 중 OnSpellCast 트리거를 가진 유닛 찾기
            var spellCastTriggers = _context.GetUnitsWithTrigger(EffectTrigger.OnSpellCast);

            // Only the casting side's units react to its spell.
            foreach (var (triggerSide, triggerIndex, unitType) in spellCastTriggers)
            {
                // 시전자 소유 유닛만
                if (triggerSide != casterSide) continue;
                
                var effects = _context.GetUnitTriggerEffects(unitType, EffectTrigger.OnSpellCast);
                
                foreach (var effect in effects)
                {
                    if (!effect.IsValid) continue;
                    
                    // ★ 소스 기반 격발
                    var onSpellSelfAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = triggerSide, SourceIndex = triggerIndex };
                    var targets = ResolveTargets(onSpellSelfAction, effect);
                    if (targets != null && targets.Count > 0)
                    {
                        // ★ 리액티브 트리거: casterAction = 트리거 소유 유닛 위치
                        TryAddPatternFXAction(parentAction, effect, triggerSide, triggerIndex, 0);
                        GenerateEffectActions(parentAction, onSpellSelfAction, effect, targets);
                        if (log) Debug.Log($"[ActionQueue] OnSpellCast trigger: unit=({triggerSide},{triggerIndex}) type={unitType} effect={effect.type}");
                    }
                    else if (effect.targetingMode == TargetingMode.Self)
                    {
                        // ★ Self 효과는 트리거 유닛 위치에 직접 실행
                        var selfTargets = new List<(int, int)> { (triggerSide, triggerIndex) };
                        // A pattern Self effect that found no matching cells still hits the
                        // watcher itself through this branch. A single-cell Self never gets here,
                        // because ResolveTargets already returns the watcher's cell.
                        GenerateEffectActions(parentAction, onSpellSelfAction, effect, selfTargets);
                        if (log) Debug.Log($"[ActionQueue] OnSpellCast trigger (Self): unit=({triggerSide},{triggerIndex}) effect={effect.type}");
                    }
                    else if (effect.targetingMode == TargetingMode.None)
                    {
                        // None 효과는 타겟 없이 실행
                        GenerateEffectActions(parentAction, onSpellSelfAction, effect, new List<(int, int)> { (-1, -1) });
                        if (log) Debug.Log($"[ActionQueue] OnSpellCast trigger: unit=({triggerSide},{triggerIndex}) effect={effect.type} (no target)");
                    }
                }
            }
        }

        /// <summary>
        /// ★ 마법/버프카드 효과 실행 (v4: 파생 액션 생성)
        /// </summary>
        private IEnumerator ExecuteCardEffect(GameAction action)
        {
            if (_context == null) yield break;

            int cardId = action.CardId;
            int side = action.SourceSide;
            int targetSide = action.SelectedTargetSide;
            int targetIndex = action.SelectedTargetIndex;

            if (log) Debug.Log($"[ActionQueue] ExecuteCardEffect: cardId={cardId} source={action.EffectSource} " +
                              $"caster={side} target=({targetSide},{targetIndex})");

            // ★ v6: SO에서 효과 조회
            var effects = _context.GetCardEffects(cardId);
            if (effects == null || effects.Count == 0)
            {
                if (log) Debug.LogWarning($"[ActionQueue] CardEffect: no effects for cardId={cardId}");
                yield break;
            }

            // OnPlay 트리거만 실행
            bool prevKilled = false;
            bool prevDamaged = false;
            bool prevHealed = false;
            
            // Only the spell's OnPlay entries run, in data order, using the same previous-result
            // chain as ExecuteSummon.
            foreach (var entry in effects)
            {
                if (!entry.IsValid) continue;
                if (entry.trigger != EffectTrigger.OnPlay) continue;
                
                // ★ 조건부 효과 체크
                if (entry.IsConditional)
                {
                    if (!EvaluateEffectCondition(entry, side, targetSide, targetIndex, prevKilled, prevDamaged, prevHealed))
                    {
                        if (log) Debug.Log($"[ActionQueue] CardEffect SKIPPED: condition {entry.condition} not met for {entry.type}");
                        prevKilled = false;
                        prevDamaged = false;
                        prevHealed = false;
                        continue;
                    }
                }
                
                int derivedCountBefore = action.DerivedActions?.Count ?? 0;
                
                // Spells have no board position. SourceIndex -1 makes Self and source-centered
                // patterns unavailable, while All without a pattern falls back to every match of
                // the filter.
                var minimalAction = new GameAction(GameActionType.UnitDamaged) { SourceSide = side, SourceIndex = -1, SelectedTargetSide = targetSide, SelectedTargetIndex = targetIndex };
                List<(int side, int index)> targets = null;

                switch (entry.targetingMode)
                {
                    case TargetingMode.Select:
                        // Select requires both a side and a cell index, so selecting a base (index
                        // -1) never resolves here.
                        if (targetSide >= 0 && targetIndex >= 0)
                        {
                            targets = ResolveTargets(minimalAction, entry);
                        }
                        else if (log)
                        {
                            Debug.LogWarning($"[ActionQueue] Select effect missing target for {entry.type}");
                        }
                        break;
                        
                    case TargetingMode.Self:
                        // ★ 주문 카드(마법/버프)는 시전자 위치가 결정되어 있지 않음 (SourceIndex=-1).
                        if (log)
                            Debug.LogWarning("[ActionQueue] Spell card cannot use Self targeting");
                        break;
                        
                    case TargetingMode.Random:
                    case TargetingMode.All:
                        targets = ResolveTargets(minimalAction, entry);
                        break;
                        
                    case TargetingMode.None:
                        // ★ 타겟 없는 효과 (검색 효과 등)
                        if (entry.IsSearchEffect)
                        {
                            // 검색 효과는 derived action으로 추가
                            var searchAction = CreateSearchAction(side, entry, cardId);
                            // Search effects in None mode are derived directly as a single action,
                            // skipping GenerateEffectActions; a null result adds nothing.
                            if (searchAction != null)
                            {
                                action.AddDerivedAction(searchAction);
                            }
                        }
                        else
                        {
                            // 타겟 없는 효과는 pos(-1,-1)로 처리
                            var noTargetList = new List<(int, int)>();
                            noTargetList.Add((-1, -1));
                            targets = noTargetList;
                        }
                        break;
                }
                
                if (targets != null && targets.Count > 0)
                {
                    // For spells the FX is always centered on the selected index, whatever the
                    // targeting mode.
                    TryAddPatternFXAction(action, entry, side, targetIndex, cardId);
                    GenerateEffectActions(action, minimalAction, entry, targets);
                    if (log) Debug.Log($"[ActionQueue] CardEffect: {entry.type} mode={entry.targetingMode} targets={targets.Count} value={entry.value}");
                }
                else if (entry.targetingMode == TargetingMode.Select && targetIndex >= 0)
                {
                    // ★ 선택 위치에 대상이 없어도 PatternFX는 재생
                    TryAddPatternFXAction(action, entry, side, targetIndex, cardId);
                    if (log) Debug.Log($"[ActionQueue] CardEffect: {entry.type} no targets but PatternFX played at ({side},{targetIndex})");
                }
                
                // 이펙트 실행 후 파생 액션 스캔 → 다음 이펙트 조건 체크용
                UpdatePreviousEffectResults(action, derivedCountBefore, out prevKilled, out prevDamaged, out prevHealed);
            }

            // ★ OnSpellCast 트리거 처리 (마법 시전자 측 유닛들)
            if (action.EffectSource == EffectSource.Card)
            {
                // OnSpellCast watchers react only after all of the spell's own effects have been
                // derived, so their actions queue behind the spell's.
                TriggerOnSpellCast(action, side);
                if (log) Debug.Log($"[ActionQueue] OnSpellCast triggered for side {side}");
            }
            
            yield return null;
        }

        /// <summary>
        /// ★ 내장 효과 실행 (EffectType 매핑)
        /// ★ v4 수정: 즉시 실행하지 않고 파생 액션으로 생성
        /// </summary>
        private IEnumerator ExecuteEffect(GameAction action)
        {
            if (_context == null) yield break;

            // Effect actions carry their own effect type, value, targeting mode and filter instead
            // of reading card data. Their target fields also serve as the Select target.
            int targetSide = action.TargetSide;
            int targetIndex = action.TargetIndex;
            int effectValue = action.EffectValue;

            if (log) Debug.Log($"[ActionQueue] ExecuteEffect: {action.EffectType} " +
                              $"Src=({action.SourceSide},{action.SourceIndex}) Tgt=({targetSide},{targetIndex}) Val={effectValue}");

            // 타겟팅 로직: TargetingMode에 따라 타겟 결정
            var targets = ResolveEffectTargets(action);

            if (targets == null || targets.Count == 0)
            {
                // None 타겟 효과 (드로우, 에너지 등) - 타겟 없이 직접 처리
                if (action.TargetingMode == TargetingMode.None)
                {
                    // A no-target effect may change state inline, as energy does, or derive
                    // follow-up actions, as draw and base damage or heal do.
                    yield return ApplyEffectNoTarget(action);
                }
                else
                {
                    if (log) Debug.Log($"[ActionQueue] ExecuteEffect: No valid targets for {action.EffectType}");
                }
                yield break;
            }

            // ★ 파생 액션 생성 (즉시 실행하지 않음!)
            foreach (var (tSide, tIdx) in targets)
            {
                var derivedAction = CreateEffectDerivedAction(action, tSide, tIdx);
                if (derivedAction != null)
                {
                    action.AddDerivedAction(derivedAction);
                }
            }
            
            yield return null;
        }
        
        /// <summary>EffectType 매핑 - 타겟팅 해결</summary>
        private List<(int side, int index)> ResolveEffectTargets(GameAction action)
        {
            // Simpler than ResolveTargets: there are no patterns, and Select takes the target side
            // and index as given, on either side.
            var targets = new List<(int, int)>();
            int casterSide = action.SourceSide;
            
            switch (action.TargetingMode)
            {
                case TargetingMode.None:
                    // 타겟 없음 - null 반환 (ExecuteEffect에서 직접 처리)
                    return null;
                    
                case TargetingMode.Select:
                    if (action.TargetIndex >= 0)
                    {
                        targets.Add((action.TargetSide, action.TargetIndex));
                    }
                    break;
                    
                case TargetingMode.Self:
                    if (action.SourceIndex >= 0)
                    {
                        targets.Add((casterSide, action.SourceIndex));
                    }
                    break;
                    
                case TargetingMode.Random:
                    {
                        // Damage + Random: value2 = 타격 횟수, 각 타격마다 독립적으로 대상을 뽑음
                        int repeat = (action.EffectType == EffectType.Damage && action.EffectValue2 > 1) ? action.EffectValue2 : 1;
                        for (int r = 0; r < repeat; r++)
                        {
                            var rt = GetRandomTarget(casterSide, action.TargetFilter);
                            if (rt.HasValue) targets.Add(rt.Value);
                        }
                    }
                    break;
                    
                case TargetingMode.All:
                    // All returns every match of the filter, including the base entries for the
                    // base filters.
                    targets.AddRange(GetAllTargets(casterSide, action.TargetFilter));
                    break;
            }
            
            return targets;
        }
        
        /// <summary>None 타겟 효과 적용 (드로우, 에너지 등)</summary>
        private IEnumerator ApplyEffectNoTarget(GameAction action)
        {
            switch (action.EffectType)
            {
                case EffectType.Draw:
                    var drawAction = GameAction.DrawCard(action.SourceSide, action.EffectValue);
                    action.AddDerivedAction(drawAction);
                    break;
                    
                // A negative value spends the absolute amount. Example: EffectValue -2 calls
                // SpendEnergy with 2.
                case EffectType.GainEnergy:
                    // 즉시 상태 변경
                    if (action.EffectValue >= 0)
                        _context?.GainEnergy(action.SourceSide, action.EffectValue);
                    else
                        _context?.SpendEnergy(action.SourceSide, -action.EffectValue);
                    if (log) Debug.Log($"[ActionQueue] GainEnergy: side={action.SourceSide} delta={action.EffectValue}");
                    break;
                    
                case EffectType.SearchDeck:
                    // ★ 검색 효과: 덱에서 카드 찾아 손패로 (None 타겟)
                    yield return ExecuteSearchDeck(action);
                    break;
                    
                case EffectType.SearchDiscard:
                    // ★ 검색 효과: 버림더미에서 카드 찾아 손패로 (None 타겟)
                    yield return ExecuteSearchDiscard(action);
                    break;
                    
                case EffectType.SummonFromDeck:
                    // ★ 검색 효과: 덱에서 유닛 찾아 필드에 소환 (None 타겟)
                    yield return ExecuteSummonFromDeck(action);
                    break;
                    
                case EffectType.SummonFromDiscard:
                    // ★ 검색 효과: 버림더미에서 유닛 찾아 필드에 소환 (None 타겟)
                    yield return ExecuteSummonFromDiscard(action);
                    break;
                    
                case EffectType.AddTopCard:
                    // ★ 검색 효과: 덱 맨 위의 카드 손패로 (None 타겟)
                    yield return ExecuteAddTopCard(action);
                    break;
                    
                case EffectType.ShuffleIntoDeck:
                    // ★ 검색 효과: 카드를 덱에 섞기 (None 타겟)
                    yield return ExecuteShuffleIntoDeck(action);
                    break;
                    
                case EffectType.DamageBase:
                    // 본진 데미지 (Non-targeted)
                    int baseTargetSide = action.TargetFilter == TargetFilter.AllyBase 
                        ? action.SourceSide 
                        : (1 - action.SourceSide);
                    var baseDamageAction = CreateBaseDamageAction(action, action.EffectValue, baseTargetSide);
                    action.AddDerivedAction(baseDamageAction);
                    break;
                    
                case EffectType.HealBase:
                    // 본진 회복 (Non-targeted)
                    int healBaseTargetSide = action.TargetFilter == TargetFilter.EnemyBase
                        ? (1 - action.SourceSide)
                        : action.SourceSide;
                    var healBaseAction = CreateBaseHealAction(healBaseTargetSide, action.EffectValue);
                    action.AddDerivedAction(healBaseAction);
                    break;
                    
                default:
                    if (log) Debug.Log($"[ActionQueue] ApplyEffectNoTarget: Unhandled type {action.EffectType}");
                    break;
            }
            
            yield return null;
        }
        
        /// <summary>Effect 파생 액션 생성 (EffectType 매핑)</summary>
        private GameAction CreateEffectDerivedAction(GameAction action, int targetSide, int targetIndex)
        {
            // A smaller mapping than CreateEffectAction. Only the types listed here produce an
            // action; any other type logs a warning and returns null.
            switch (action.EffectType)
            {
                case EffectType.Damage:
                    return CreateDamageAction(action, action.EffectValue, targetSide, targetIndex);
                    
                case EffectType.Heal:
                    return GameAction.TakeHeal(targetSide, targetIndex, action.EffectValue, 0);
                    
                case EffectType.BuffAtk:
                    return GameAction.ApplyBuff(targetSide, targetIndex, action.EffectValue, 0);
                    
                case EffectType.BuffHp:
                    return GameAction.ApplyBuff(targetSide, targetIndex, 0, action.EffectValue);
                    
                case EffectType.BuffBoth:
                    return GameAction.ApplyBuff(targetSide, targetIndex, action.EffectValue, action.EffectValue2);
                    
                case EffectType.Kill:
                    return CreateKillAction(targetSide, targetIndex);
                    
                case EffectType.DamageBase:
                    int baseTargetSide = action.TargetFilter == TargetFilter.AllyBase 
                        ? action.SourceSide 
                        : (1 - action.SourceSide);
                    return CreateBaseDamageAction(action, action.EffectValue, baseTargetSide);
                    
                case EffectType.Summon:
                    // For Summon, the effect value is the unit type and the target cell is where
                    // the unit goes.
                    return CreateSummonAction(action, targetSide, targetIndex);
                    
                default:
                    if (log) Debug.LogWarning($"[ActionQueue] Unhandled effect type in ExecuteEffect: {action.EffectType}");
                    return null;
            }
        }
        
        /// <summary>Summon 액션 생성 (파생 액션용)</summary>
        private GameAction CreateSummonAction(GameAction action, int side, int cellIndex)
        {
            // cellIndex가 유효한지 확인
            if (cellIndex < 0) return null;
            
            // 해당 셀이 이미 점령되었는지 확인
            object cell = _context.GetCell(side, cellIndex);
            if (_context.IsCellOccupied(cell))
            {
                return null; // 점령 셀에는 소환 불가
            }
            
            // ★ TargetSide/Index = (-1,-1): 선택 타겟 없음
            return GameAction.Summon(side, cellIndex, action.EffectValue, 0, -1, -1);
        }

        /// <summary>유닛 복사 액션 생성 (대상의 unitType을 복제하여 소환)</summary>
        private GameAction CreateSummonCopyAction(GameAction parentAction, int targetSide, int targetIndex)
        {
            if (targetIndex < 0) return null;
            
            object targetCell = _context.GetCell(targetSide, targetIndex);
            if (!_context.IsCellOccupied(targetCell)) return null;
            
            int unitType = _context.GetCellUnitType(targetCell);
            // A unit type of 0 or less is treated as nothing to copy.
            if (unitType <= 0) return null;
            
            // 빈 셀 찾기 (시전자 사이드에)
            int emptyCell = _context.FindRandomEmptyCell(parentAction.SourceSide);
            // The copy goes to a random empty cell on the caster's side. If that side has no empty
            // cell, the result is null.
            if (emptyCell < 0) return null;
            
            if (log) Debug.Log($"[ActionQueue] SummonCopy: copying unitType={unitType} from ({targetSide},{targetIndex}) -> ({parentAction.SourceSide},{emptyCell})");
            
            return GameAction.Summon(parentAction.SourceSide, emptyCell, unitType, 0, -1, -1);
        }

        /// <summary>랜덤 유닛 소환 액션 생성 (검색 조건 필터 유지)</summary>
        private GameAction CreateSummonRandomAction(GameAction parentAction, CardEffectEntry effect)
        {
            // The search filter picks the unit type; placement is random on the caster's side.
            int randomUnitType = _context.GetRandomUnitType(effect.searchFilter);
            if (randomUnitType <= 0)
            {
                if (log) Debug.LogWarning($"[ActionQueue] SummonRandom: no matching unit found");
                return null;
            }
            
            // 빈 셀 찾기 (시전자 사이드에)
            int emptyCell = _context.FindRandomEmptyCell(parentAction.SourceSide);
            if (emptyCell < 0)
            {
                if (log) Debug.LogWarning($"[ActionQueue] SummonRandom: no empty cell");
                return null;
            }
            
            if (log) Debug.Log($"[ActionQueue] SummonRandom: unitType={randomUnitType} -> ({parentAction.SourceSide},{emptyCell})");
            
            return GameAction.Summon(parentAction.SourceSide, emptyCell, randomUnitType, 0, -1, -1);
        }

        /// <summary>
        /// 셀 + 소환 패턴으로 인접한 빈 셀 좌표 계산.
        /// pattern 예: "Adjacent4", "Adjacent2V", "Adjacent2H".
        /// originCell = 발동한 유닛의 셀 인덱스.
        /// </summary>
        private List<int> GetAdjacentEmptyCells(int side, int originCell, string pattern)
        {
            var result = new List<int>();
            if (originCell < 0 || originCell >= _context.CellCount) return result;

            // Uses a fixed 4 × 3 layout here. The first coordinate is cell / 4, bounded by 3, and
            // the second is cell % 4, bounded by 4. A cell index is first × 4 + second.
            int cols = 4;
            int rows = 3;
            int originCol = originCell / cols;
            int originRow = originCell % cols;

            // 인접 4칸(상하좌우)이 주된 패턴. Adjacent2V/2H는 그 부분집합.
            var deltas = new List<(int dCol, int dRow)>();
            // Adjacent2V moves the first coordinate by ±1, which is ±4 in index. Adjacent2H moves
            // the second, which is ±1 in index. An unknown pattern string returns no cells.
            switch (pattern)
            {
                case "Adjacent4":
                    deltas.Add((-1, 0)); deltas.Add((1, 0));
                    deltas.Add((0, -1)); deltas.Add((0, 1));
                    break;
                case "Adjacent2V":
                    deltas.Add((-1, 0)); deltas.Add((1, 0));
                    break;
                case "Adjacent2H":
                    deltas.Add((0, -1)); deltas.Add((0, 1));
                    break;
                default:
                    return result;
            }

            foreach (var (dCol, dRow) in deltas)
            {
                int c = originCol + dCol;
                int r = originRow + dRow;
                // Example: cell 5 gives (1, 1), so Adjacent4 checks cells 1, 9, 4 and 6. Cell 3
                // gives (0, 3); its +1 step in the second coordinate is out of range, so cell 4 on
                // the next row is not treated as adjacent.
                if (c < 0 || c >= rows || r < 0 || r >= cols) continue;
                int idx = c * cols + r;
                object cell = _context.GetCell(side, idx);
                if (!_context.IsCellOccupied(cell))
                    result.Add(idx);
            }

            return result;
        }

        /// <summary>소환토큰: 부모 액션의 소스 위치 기준으로 소환</summary>
        private void CreateSummonTokenActions(GameAction parentAction, CardEffectEntry effect)
            => CreateSummonTokenActions(parentAction, parentAction.SourceSide, parentAction.SourceIndex, effect, null);

        /// <summary>
        /// 소환토큰 공용: value=토큰 종류(unitType), value2=개수, 소환 위치 결정 로직을 한 곳에서 처리.
        ///  - patternTargets가 있으면: 패턴 범위 안의 빈 칸에 소환 (다중)
        ///  - casterCell 지정 시: 그 칸 → 주변 칸 → 전체 빈 칸 (각 토큰마다 독립)
        ///  - 그 외: 빈 칸 random
        /// 한 칸 최대 1마리 (빈 칸 없으면 중단).
        /// </summary>
        private void CreateSummonTokenActions(GameAction parentAction, int side, int casterCell, CardEffectEntry effect,
            List<(int side, int index)> patternTargets)
        {
            int tokenType = effect.value;
            int count = Mathf.Max(1, effect.value2);
            if (tokenType <= 0)
            {
                if (log) Debug.LogWarning($"[ActionQueue] SummonToken: invalid tokenType=0");
                return;
            }

            if (patternTargets != null && patternTargets.Count > 0)
            {
                // ★ 패턴 범위 안의 빈 칸에 소환 (다중)
                var emptyCells = new List<int>();
                foreach (var (s, idx) in patternTargets)
                {
                    // Only empty cells on the caster's side are kept from the pattern. Base
                    // entries and the other side's cells are dropped.
                    if (s == side && idx >= 0)
                    {
                        object c = _context.GetCell(s, idx);
                        if (!_context.IsCellOccupied(c)) emptyCells.Add(idx);
                    }
                }
                for (int i = 0; i < count && emptyCells.Count > 0; i++)
                {
                    // Cells are picked without replacement, so each gets at most one token and the
                    // loop ends early when cells run out. Example: count 3 with two empty cells in
                    // range places two tokens.
                    int pick = Random.Range(0, emptyCells.Count);
                    int cell = emptyCells[pick];
                    emptyCells.RemoveAt(pick);

                    var action = GameAction.Summon(side, cell, tokenType, 0, -1, -1);
                    parentAction.AddDerivedAction(action);
                    if (log) Debug.Log($"[ActionQueue] SummonToken(pattern): type={tokenType} at ({side},{cell}) [{i+1}/{count}]");
                }
                return;
            }

            bool fromCaster = casterCell >= 0;
            // Each iteration places one token. Only the first can take the caster's own cell, and
            // the first token that finds no cell stops the remaining ones.
            for (int i = 0; i < count; i++)
            {
                int cell = -1;
                if (fromCaster)
                {
                    // 1) 시전자 칸이 비어 있으면 그 칸
                    if (i == 0)
                    {
                        object c = _context.GetCell(side, casterCell);
                        if (!_context.IsCellOccupied(c)) cell = casterCell;
                    }
                    // 2) 인접 빈 칸
                    if (cell < 0)
                        cell = _context.FindRandomEmptyAdjacentCell(side, casterCell);
                    // 3) 전체 빈 칸
                    if (cell < 0)
                        cell = _context.FindRandomEmptyCell(side);
                }
                else
                {
                    cell = _context.FindRandomEmptyCell(side);
                }

                if (cell < 0)
                {
                    if (log) Debug.LogWarning($"[ActionQueue] SummonToken: no empty cell for token {i+1}/{count}");
                    break;
                }

                var action = GameAction.Summon(side, cell, tokenType, 0, -1, -1);
                parentAction.AddDerivedAction(action);
                if (log) Debug.Log($"[ActionQueue] SummonToken: type={tokenType} at ({side},{cell}) [{i+1}/{count}]");
            }
        }
        // ================================================================
        // v4: 검색 효과 처리 (덱/버림더미 검색)
        // ================================================================
        
        /// <summary>BattleNetGameManager인지 확인 (검색 기능 사용을 위해)</summary>
        private ProjectDual.Net.BattleNetGameManager SearchContext => _context as ProjectDual.Net.BattleNetGameManager;
        
        /// <summary>SearchDeck 실행 - 덱에서 카드 검색</summary>
        private IEnumerator ExecuteSearchDeck(GameAction action)
        {
            // Every search executor needs the networked battle manager. With any other context
            // they do nothing and leave Value unchanged.
            var netContext = SearchContext;
            if (netContext == null) yield break;
            
            int side = action.SourceSide;
            var filter = action.SearchFilter;
            // EffectValue is the number of attempts, at least 1. Each attempt either adds one
            // matching card or finds none.
            int count = Mathf.Max(1, action.EffectValue);
            
            if (log) Debug.Log($"[ActionQueue] ExecuteSearchDeck: side={side} count={count} filter={filter.GetDescription()}");
            
            int searchCount = 0;
            for (int i = 0; i < count; i++)
            {
                var foundCard = netContext.SearchDeckAndAddToHand(side, filter);
                if (foundCard != CardId.None)
                {
                    searchCount++;
                    if (log) Debug.Log($"[ActionQueue] SearchDeck found: {foundCard}");
                }
            }
            
            // Value is overwritten with the number of cards actually found. Example: 3 requested
            // with only 1 match gives Value 1.
            action.Value = searchCount;  // 결과 저장
            
            if (searchCount == 0 && log)
                Debug.Log($"[ActionQueue] SearchDeck: No matching cards found");
            
            yield return null;
        }
        
        /// <summary>SearchDiscard 실행 - 버림더미에서 카드 검색</summary>
        private IEnumerator ExecuteSearchDiscard(GameAction action)
        {
            var netContext = SearchContext;
            if (netContext == null) yield break;
            
            int side = action.SourceSide;
            var filter = action.SearchFilter;
            int count = Mathf.Max(1, action.EffectValue);
            
            if (log) Debug.Log($"[ActionQueue] ExecuteSearchDiscard: side={side} count={count} filter={filter.GetDescription()}");
            
            int searchCount = 0;
            for (int i = 0; i < count; i++)
            {
                var foundCard = netContext.SearchDiscardAndAddToHand(side, filter);
                if (foundCard != CardId.None)
                {
                    searchCount++;
                    if (log) Debug.Log($"[ActionQueue] SearchDiscard recovered: {foundCard}");
                }
            }
            
            action.Value = searchCount;
            
            if (searchCount == 0 && log)
                Debug.Log($"[ActionQueue] SearchDiscard: No matching cards found");
            
            yield return null;
        }
        
        /// <summary>SummonFromDeck 실행 - 덱에서 유닛 검색 후 소환</summary>
        private IEnumerator ExecuteSummonFromDeck(GameAction action)
        {
            var netContext = SearchContext;
            if (netContext == null) yield break;

            int side = action.SourceSide;
            var filter = action.SearchFilter;
            int count = Mathf.Max(1, action.EffectValue);
            int targetIndex = action.TargetIndex;

            if (log) Debug.Log($"[ActionQueue] ExecuteRecruitFromDeck: side={side} count={count} targetCell={targetIndex}");

            int summonCount = 0;
            for (int i = 0; i < count; i++)
            {
                // Only the first successful summon uses the requested cell; after a success, later
                // attempts pass -1. A failed attempt leaves the requested cell in place for the
                // next try.
                int unitType = netContext.SummonFromDeck(side, filter, targetIndex);
                if (unitType > 0)
                {
                    summonCount++;
                    if (log) Debug.Log($"[ActionQueue] Recruited from deck: unitType={unitType}");
                    targetIndex = -1; // 첫 유닛만 지정 셀, 이후는 랜덤
                }
            }

            action.Value = summonCount;

            if (summonCount == 0 && log)
                Debug.Log($"[ActionQueue] SummonFromDeck: No units recruited (no match or no empty cells)");

            yield return null;
        }
        
        /// <summary>SummonFromDiscard 실행 - 버림더미에서 유닛 소환</summary>
        private IEnumerator ExecuteSummonFromDiscard(GameAction action)
        {
            var netContext = SearchContext;
            if (netContext == null) yield break;
            
            int side = action.SourceSide;
            var filter = action.SearchFilter;
            int count = Mathf.Max(1, action.EffectValue);
            int targetIndex = action.TargetIndex;
            
            if (log) Debug.Log($"[ActionQueue] ExecuteRecruitFromDiscard: side={side} count={count} targetCell={targetIndex}");
            
            int summonCount = 0;
            for (int i = 0; i < count; i++)
            {
                // Same placement rule as ExecuteSummonFromDeck: the requested cell is kept until a
                // summon succeeds, and -1 is used after that.
                int unitType = netContext.SummonFromDiscard(side, filter, targetIndex);
                if (unitType > 0)
                {
                    summonCount++;
                    if (log) Debug.Log($"[ActionQueue] Resurrected from discard: unitType={unitType}");
                    targetIndex = -1; // 첫 유닛만 지정 셀
                }
            }
            
            action.Value = summonCount;
            
            if (summonCount == 0 && log)
                Debug.Log($"[ActionQueue] SummonFromDiscard: No units resurrected (no match or no empty cells)");
            
            yield return null;
        }
        
        /// <summary>AddTopCard 실행 - 덱 맨 위 카드 손패로</summary>
        private IEnumerator ExecuteAddTopCard(GameAction action)
        {
            var netContext = SearchContext;
            if (netContext == null) yield break;
            
            int side = action.SourceSide;
            int count = Mathf.Max(1, action.EffectValue);
            
            if (log) Debug.Log($"[ActionQueue] ExecuteAddTopCard: side={side} count={count}");
            
            int addedCount = 0;
            for (int i = 0; i < count; i++)
            {
                var topCard = netContext.AddTopCardToHand(side);
                if (topCard != CardId.None)
                {
                    addedCount++;
                    if (log) Debug.Log($"[ActionQueue] AddTopCard: {topCard}");
                }
            }
            
            action.Value = addedCount;
            yield return null;
        }
        
        /// <summary>ShuffleIntoDeck 실행 - 카드를 덱에 섞기</summary>
        private IEnumerator ExecuteShuffleIntoDeck(GameAction action)
        {
            var netContext = SearchContext;
            if (netContext == null) yield break;
            
            int side = action.SourceSide;
            // The card to shuffle in comes from CardId; CardId.None ends the action without
            // changes.
            CardId cardId = (CardId)action.CardId;
            
            if (cardId == CardId.None)
            {
                if (log) Debug.LogWarning($"[ActionQueue] ShuffleIntoDeck: Invalid cardId");
                yield break;
            }
            
            netContext.ShuffleCardIntoDeck(side, cardId);
            if (log) Debug.Log($"[ActionQueue] ShuffleIntoDeck: side={side} card={cardId}");
            
            yield return null;
        }
        
        /// <summary>검색 관련 효과인지 확인하고 처리</summary>
        private bool TryHandleSearchEffect(GameAction action, out System.Collections.IEnumerator coroutine)
        {
            // Takes the six deck and discard effect types for inline execution. Any other type
            // returns false, so ProcessAction falls back to ExecuteEffect. The coroutine is only
            // created here and runs when the caller yields it.
            coroutine = null;
            
            switch (action.EffectType)
            {
                case EffectType.SearchDeck:
                    coroutine = ExecuteSearchDeck(action);
                    return true;
                    
                case EffectType.SearchDiscard:
                    coroutine = ExecuteSearchDiscard(action);
                    return true;
                    
                case EffectType.SummonFromDeck:
                    coroutine = ExecuteSummonFromDeck(action);
                    return true;
                    
                case EffectType.SummonFromDiscard:
                    coroutine = ExecuteSummonFromDiscard(action);
                    return true;
                    
                case EffectType.AddTopCard:
                    coroutine = ExecuteAddTopCard(action);
                    return true;
                    
                case EffectType.ShuffleIntoDeck:
                    coroutine = ExecuteShuffleIntoDeck(action);
                    return true;
                    
                default:
                    return false;
            }
        }
    }
}
