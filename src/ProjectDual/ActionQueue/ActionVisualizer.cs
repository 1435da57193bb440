/*
 * Turns each game action into on-board presentation. Visualize starts one coroutine per action,
 * and that coroutine dispatches on the action type to a routine that finds the affected UnitView
 * through the two board views, plays animation, FX and sound through BattleVFXManager and
 * AudioManager, and waits for a callback or a scaled delay. A cached spell card id and element,
 * filled from the game manager's CardPlayedFx event or from CardEffect actions, sets the colour of
 * spell, pattern and area FX. A flag records that pattern or area FX has played, and later damage
 * routines check it to skip their own impact FX. Initialize, SetGameManager and SetBoardViews, or
 * the polling started in Start, must supply the manager, boards and local side before any unit can
 * be found. IsPlaying, OnVisualizationComplete and the spawn, death and attack events tell the
 * caller when each step has finished.
 */
using UnityEngine;
using System;
using System.Collections;
using ProjectDual.Units;
using ProjectDual.Cards;
using ProjectDual.Net;
using ProjectDual.Audio;
using ProjectDual.UI.Battle;

namespace ProjectDual.ActionQueue
{
    /// <summary>
    /// GameAction 시각화 담당
    /// Actions를 VFX/애니메이션으로 변환
    /// </summary>
    public class ActionVisualizer : MonoBehaviour
    {
        /// <summary>
        /// Durations in seconds. Most fixed waits pass through D, so speed mode shortens them. The
        /// attack, hit and death durations are used unscaled, plus a fixed slack, as timeouts for
        /// animation callbacks.
        /// </summary>
        [Header("Animation Timing")]
        [SerializeField] private float attackAnimDuration = 0.4f;
        [SerializeField] private float hitAnimDuration = 0.25f;
        [SerializeField] private float deathAnimDuration = 0.5f;
        [SerializeField] private float summonAnimDuration = 0.3f;
        [SerializeField] private float preSummonFxDuration = 0.35f;
        [SerializeField] private float spellAnimDuration = 0.4f;
        [SerializeField] private float buffAnimDuration = 0.2f;
        [SerializeField] private float popupDuration = 0.3f;
        [SerializeField] private float testamentDelay = 0.3f;
        [SerializeField] private float areaSpellDelay = 0.3f;
        
        [Header("Debug")]
        [SerializeField] private bool log = true;
        
        [Header("Sound Sync")]
        [SerializeField] private float hitSoundMinDelay = 0.2f;
        [SerializeField] private float hitSoundMinDelayNonDeath = 0.15f;
        
        // Dependencies
        private IActionQueueContext _context;
        /// <summary>
        /// Source of the local side and of the CardPlayedFx subscription. It can be set by
        /// SetGameManager, by the DelayedAutoInit polling, or by the lookup in AutoFindBoardViews,
        /// whichever comes first.
        /// </summary>
        private BattleNetGameManager _gameManager;
        /// <summary>
        /// _boardView0 holds the Local board and _boardView1 the Enemy board. GetBoardView sends a
        /// side equal to _localSide to _boardView0 and every other side to _boardView1.
        /// </summary>
        private BoardWorldView _boardView0;
        private BoardWorldView _boardView1;
        private BattleVFXManager _vfx;
        
        // State
        private Coroutine _currentVisualization;
        /// <summary>
        /// Starts at 0 until a game manager or SetLocalSide provides it. It decides both which
        /// board a side maps to and which way units face.
        /// </summary>
        private int _localSide;
        /// <summary>
        /// Multiplier applied by D. It stays at 1 until Initialize runs, and becomes 0.35 in speed
        /// mode.
        /// </summary>
        private float _speedMul = 1f;

        // 시전자 카드 정보 캐시 (PatternFX/AreaFX/GrantKeyword에서 fallback 용)
        private CardId _currentSpellCardId;
        private Element _currentSpellElement;

        // PatternFX가 속성별 FX를 이미 처리했는지 여부 (중복 방지)
        private bool _hasPatternFXPlayed;
        
        // Events
        public event Action<int, int, int> OnUnitSpawned;  // side, index, unitType
        /// <summary>
        /// OnUnitSpawned fires after a SpawnVisual finishes. OnUnitDied fires after a death
        /// animation ends or times out, either from a lethal TakeDamage or from a Death action that
        /// started the death itself. OnAttackCompleted fires at the end of Attack and AttackBase.
        /// </summary>
        public event Action<int, int, int> OnUnitDied;     // side, index, unitType
        public event Action<int, int> OnAttackCompleted;   // attackerSide, attackerIndex
        /// <summary>
        /// Raised once per finished VisualizeCoroutine, after IsPlaying is cleared. It is not
        /// raised when Stop halts the coroutine.
        /// </summary>
        public event Action OnVisualizationComplete;
        
        /// <summary>
        /// True from the first step of a VisualizeCoroutine until it ends or Stop is called.
        /// </summary>
        public bool IsPlaying { get; private set; }
        
        /// <summary>
        /// Scales a base duration by the speed multiplier. For example, 0.4 s becomes 0.4 × 0.35 =
        /// 0.14 s in speed mode and stays 0.4 s otherwise.
        /// </summary>
        private float D(float baseDuration) => baseDuration * _speedMul;

        /// <summary>
        /// Starts the polling that wires the game manager in case no caller sets it explicitly.
        /// </summary>
        private void Start()
        {
            StartCoroutine(DelayedAutoInit());
        }
        
        /// <summary>
        /// Retries every D(0.1) seconds until a BattleNetGameManager exists, then waits frame by
        /// frame until its network object is spawned, because the local side is read only after
        /// that point. If Initialize has not run yet, _speedMul is still 1, so each retry waits 0.1
        /// s.
        /// </summary>
        private IEnumerator DelayedAutoInit()
        {
            // Wait for GameManager and NetworkObject
            while (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<BattleNetGameManager>();
                if (_gameManager == null) yield return new WaitForSeconds(D(0.1f));
            }
            
            // Wait for NetworkObject to be spawned
            while (!_gameManager.IsNetSpawned) yield return null;
            
            // Subscribe to CardPlayedFx for spell visual caching
            _gameManager.CardPlayedFx -= OnCardPlayedFx;
            // Removing the handler before adding it keeps a single subscription when
            // SetGameManager has already subscribed to the same manager.
            _gameManager.CardPlayedFx += OnCardPlayedFx;
            
            // Boards already assigned, for example through SetBoardViews, are kept because
            // AutoFindBoardViews returns early. The local side is read again on the next line
            // anyway.
            AutoFindBoardViews();
            _localSide = _gameManager.GetLocalSide();
            
            if (log) Debug.Log($"[ActionVisualizer] DelayedAutoInit complete: board0={_boardView0?.name}, board1={_boardView1?.name}, localSide={_localSide}, CardPlayedFx subscribed");
        }

        
        #region Initialization
        
        /// <summary>
        /// Context와 함께 초기화 (ActionQueuePlayer에서 호출)
        /// </summary>
        public void Initialize(IActionQueueContext context)
        {
            // Initialize does not subscribe to CardPlayedFx. That subscription comes from
            // SetGameManager or DelayedAutoInit.
            _context = context;
            _vfx = BattleVFXManager.Instance;
            // Fixed here for the rest of the match. Every D-scaled wait after this point uses 0.35
            // in speed mode and 1 otherwise.
            _speedMul = MatchContext.IsSpeedMode ? 0.35f : 1f;
            
            // Board views auto-find
            AutoFindBoardViews();
            
            if (log) Debug.Log($"[ActionVisualizer] Initialized (speedMul={_speedMul:F2})");
        }
        
        /// <summary>
        /// GameManager 직접 설정
        /// </summary>
        public void SetGameManager(BattleNetGameManager gm)
        {
            // Unsubscribe from old GM
            if (_gameManager != null)
            {
                // Detaching from the old manager stops its card events from overwriting the spell
                // cache once a different manager is in use.
                _gameManager.CardPlayedFx -= OnCardPlayedFx;
            }
            
            _gameManager = gm;
            if (gm != null)
            {
                // Read right away, without the IsNetSpawned check used in AutoFindBoardViews.
                _localSide = gm.GetLocalSide();
                
                // Subscribe to CardPlayedFx for spell visual caching
                gm.CardPlayedFx += OnCardPlayedFx;
                
                if (log) Debug.Log($"[ActionVisualizer] LocalSide from GM: {_localSide}, CardPlayedFx subscribed");
            }
        }
        
        /// <summary>
        /// Detaches from the manager so it no longer calls into this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            // Unsubscribe from CardPlayedFx
            if (_gameManager != null)
            {
                _gameManager.CardPlayedFx -= OnCardPlayedFx;
            }
        }
        
        /// <summary>
        /// CardPlayedFx 이벤트에서 카드 정보 캐싱
        /// </summary>
        private void OnCardPlayedFx(byte casterSide, byte handIndex, ushort cardId)
        {
            // Always cache the latest card info (for spell card FX)
            // Even if handIndex is invalid, we need cardId for element info
            if (cardId > 0)
            {
                // A cardId of 0 leaves the cache untouched, and casterSide and handIndex are not
                // used. The id is stored before the lookup, so if CardContent has no definition
                // the id changes while _currentSpellElement keeps the previous card's element.
                _currentSpellCardId = (CardId)cardId;
                if (CardContent.TryGet(_currentSpellCardId, out var cardDef))
                {
                    _currentSpellElement = cardDef.GetElement();
                    if (log) Debug.Log($"[ActionVisualizer] ★ OnCardPlayedFx: Cached spell info - card={_currentSpellCardId}, element={_currentSpellElement}");
                }
            }
        }
        
        /// <summary>
        /// 보드 뷰 직접 설정
        /// </summary>
        public void SetBoardViews(BoardWorldView board0, BoardWorldView board1)
        {
            // board0 must be the local player's board, because GetBoardView pairs it with
            // _localSide.
            _boardView0 = board0;
            _boardView1 = board1;
            
            if (log) Debug.Log($"[ActionVisualizer] BoardViews set: {board0?.name}, {board1?.name}");
        }
        
        /// <summary>
        /// LocalSide 강제 설정 (필요 시)
        /// </summary>
        public void SetLocalSide(int side)
        {
            // A later AutoFindBoardViews call with a spawned manager, or the end of
            // DelayedAutoInit, can overwrite this value.
            _localSide = side;
            if (log) Debug.Log($"[ActionVisualizer] LocalSide set: {side}");
        }
        
        void AutoFindBoardViews()
        {
            // When both boards are already present, this early return also skips the manager
            // lookup and the local-side refresh below.
            if (_boardView0 != null && _boardView1 != null) return;
            
            var boards = FindObjectsByType<BoardWorldView>(FindObjectsSortMode.None);
            foreach (var b in boards)
            {
                // The first Local board found becomes board0 and the first Enemy board becomes
                // board1. Any extra boards are ignored.
                if (b.Side == BoardSide.Local && _boardView0 == null) _boardView0 = b;
                else if (b.Side == BoardSide.Enemy && _boardView1 == null) _boardView1 = b;
            }
            
            // Manager lookup falls back to a scene search when neither SetGameManager nor
            // DelayedAutoInit has provided one yet.
            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<BattleNetGameManager>();
            
            // Until the network object is spawned, _localSide keeps its current value, which is 0
            // by default.
            if (_gameManager != null && _gameManager.IsNetSpawned)
                _localSide = _gameManager.GetLocalSide();
            
            if (log) Debug.Log($"[ActionVisualizer] AutoFind: board0={_boardView0?.name}, board1={_boardView1?.name}, localSide={_localSide}");
        }
        
        #endregion
        
        #region VFX Helpers (Delegate to BattleVFXManager)
        
        /// <summary>BattleVFXManager lazy getter</summary>
        private BattleVFXManager VFX => _vfx ??= BattleVFXManager.Instance;
        
        /// <summary>
        /// These popup and FX helpers forward to BattleVFXManager and do nothing when no instance
        /// exists. The lazy VFX getter retries Instance on each call while it is null.
        /// </summary>
        private void SpawnDamagePopup(Vector3 pos, int damage) 
        {
            VFX?.SpawnDamagePopup(pos, damage, false);
        }
        
        private void SpawnHealPopup(Vector3 pos, int amount) 
        {
            VFX?.SpawnHealPopup(pos, amount);
        }
        
        private void SpawnCustomPopup(Vector3 pos, string text, Color color) 
        {
            VFX?.SpawnCustomPopup(pos, text, color);
        }
        
        /// <summary>
        /// 피격 시 타격 FX 출력
        /// 유닛 속성(Tribe/Element)에 따라 색상 변경
        /// 유닛이 아닌 대상(Direct Damage 마법)은 스펠 임팩트 사용
        /// </summary>
        private void PlayImpactFX(GameAction action, UnitView target)
        {
            // Picks one of three hit effects. For example, a source unit whose def gives
            // Element.Fire gets the element impact FX. A source unit whose def is missing, or
            // whose tribe and element are both None, gets the plain hit FX. An action with no unit
            // at its source, such as a SourceIndex of -1, gets spell FX coloured by
            // GetEffectElementFromAction.
            if (target == null || VFX == null) return;
            
            // 시전자(Source) 정보로 EFX 색상 결정
            Tribe sourceTribe = Tribe.None;
            Element sourceElement = Element.None;
            
            // 시전자가 유닛인 경우 UnitDef에서 정보 가져오기
            UnitView sourceUnit = GetUnitView(action.SourceSide, action.SourceIndex);
            // Counts as a source unit even when its UnitType is 0, which sends it to the plain hit
            // FX rather than the spell branch.
            bool hasSourceUnit = sourceUnit != null;
            if (sourceUnit != null && sourceUnit.UnitType > 0)
            {
                if (UnitContent.TryGetDef(sourceUnit.UnitType, out var unitDef))
                {
                    // UnitDef(유닛 자체 속성) 사용
                    sourceTribe = unitDef.tribe;
                    sourceElement = unitDef.element;
                }
            }
            
            // Either a tribe or an element alone is enough to pick the element impact FX.
            if (sourceTribe != Tribe.None || sourceElement != Element.None)
            {
                // 유닛 공격 (속성 FX)
                VFX.PlayImpactFX(target, sourceTribe, sourceElement);
                if (log) Debug.Log($"[ActionVisualizer] PlayImpactFX: tribe={sourceTribe}, element={sourceElement} on {target.name}");
            }
            else if (hasSourceUnit)
            {
                // 유닛이지만 defs 조회 실패 (EFX 없음)
                VFX.PlayHitFX(target);
                if (log) Debug.Log($"[ActionVisualizer] PlayHitFX (no def) on {target.name}");
            }
            else
            {
                // !hasSourceUnit: 시전자가 유닛이 아님 = 즉시 마법 또는 증표
                
                // CardPlayedFx 이벤트로 캐싱된 카드의 속성을 사용
                Element effectElement = GetEffectElementFromAction(action);
                VFX.PlaySpellFX(target, effectElement);
                if (log) Debug.Log($"[ActionVisualizer] PlaySpellFX (Testament/Spell) element={effectElement} on {target.name}");
            }
        }
        
        /// <summary>
        /// 액션의 CardId로 스펠 카드 정보를 캐싱
        /// </summary>
        void CacheSpellCardInfo(GameAction action)
        {
            // Clears the pattern flag whenever a CardEffect arrives, so area FX from an earlier
            // spell stops suppressing the impact FX of the next one. A CardId of 0 keeps the
            // previous cached card and element.
            _hasPatternFXPlayed = false;
            if (action.CardId > 0)
            {
                _currentSpellCardId = (CardId)(ushort)action.CardId;
                if (CardContent.TryGet(_currentSpellCardId, out var cardDef))
                {
                    _currentSpellElement = cardDef.GetElement();
                    if (log) Debug.Log($"[ActionVisualizer] ★ Cached spell info: card={_currentSpellCardId}, element={_currentSpellElement}");
                }
            }
        }
        
        /// <summary>
        /// 캐시된 스펠 정보 초기화
        /// </summary>
        public void ClearSpellCache()
        {
            // Public so outside callers can drop the cached spell. Internally it runs at each
            // Attack and CellClear, so unit attacks and later damage do not inherit a finished
            // spell's element or pattern flag.
            _currentSpellCardId = CardId.None;
            _currentSpellElement = Element.None;
            _hasPatternFXPlayed = false;
        }
        
        /// <summary>
        /// CardEffect 액션에서 Element 추출
        /// 우선순위: 1. 캐싱된 카드 속성 -> 2. 액션에 포함된 CardId -> 3. 시전자 유닛 속성
        /// </summary>
        Element GetEffectElementFromAction(GameAction action)
        {
            // 1순위: CardPlayedFx 이벤트로 캐싱된 카드 속성
            if (_currentSpellElement != Element.None)
            {
                // Order of lookup: cached spell element, then the action's own card, then the
                // source unit's def. For example, a cached Water element wins even if
                // action.CardId points to a Fire card.
                if (log) Debug.Log($"[ActionVisualizer] Using cached spell element: {_currentSpellElement}");
                return _currentSpellElement;
            }
            
            // 2순위: 액션 자체에 포함된 카드 ID (Direct Damage 마법 등)
            if (action.CardId > 0)
            {
                // CardId is narrowed to ushort before the cast, the same width the CardPlayedFx
                // event carries. A card whose element is None is returned as None here, without
                // going on to the source unit.
                if (CardContent.TryGet((CardId)(ushort)action.CardId, out var cardDef))
                {
                    return cardDef.GetElement();
                }
            }
            
            // 3순위: 시전자(Source) 유닛의 속성
            if (action.SourceSide >= 0 && action.SourceIndex >= 0)
            {
                // Reached only with a non-negative source side and index. A negative index would
                // already make GetUnitView return null.
                UnitView sourceUnit = GetUnitView(action.SourceSide, action.SourceIndex);
                if (sourceUnit != null && sourceUnit.UnitType > 0)
                {
                    if (UnitContent.TryGetDef(sourceUnit.UnitType, out var unitDef))
                    {
                        if (log) Debug.Log($"[ActionVisualizer] Element from source unit: {unitDef.element}");
                        return unitDef.element;
                    }
                }
            }
            
            // No cached element, no card and no resolvable source unit gives None, which
            // PlaySpellFX receives as is.
            return Element.None;
        }
        
        /// <summary>
        /// 힐 효과 FX (BattleVFXManager 위임)
        /// </summary>
        private void PlayHealFX(UnitView unit)
        {
            VFX?.PlayHealFX(unit);
        }
        
        /// <summary>
        /// 사망 FX (BattleVFXManager 위임)
        /// </summary>
        private void PlayDeathFX(UnitView unit)
        {
            VFX?.PlayDeathFX(unit);
        }
        
        /// <summary>
        /// 버프 효과 FX (BattleVFXManager 위임)
        /// </summary>
        private void PlayBuffFX(UnitView unit)
        {
            VFX?.PlayBuffFX(unit);
        }
        
        /// <summary>
        /// 디버프 효과 FX (BattleVFXManager 위임)
        /// </summary>
        private void PlayDebuffFX(UnitView unit)
        {
            VFX?.PlayDebuffFX(unit);
        }
        
        /// <summary>
        /// 스펠 효과 FX (BattleVFXManager 위임)
        /// </summary>
        private void PlaySpellFX(UnitView unit)
        {
            VFX?.PlaySpellFX(unit);
        }
        
        #endregion
        
        #region Visualization
        
        /// <summary>
        /// 단일 액션 시각화 시작
        /// </summary>
        public void Visualize(GameAction action)
        {
            // A null action returns without starting a coroutine, so IsPlaying stays unchanged and
            // OnVisualizationComplete is not raised.
            if (action == null)
            {
                if (log) Debug.LogWarning("[ActionVisualizer] Visualize called with null action");
                return;
            }
            
            // Board views refresh if needed
            if (_boardView0 == null || _boardView1 == null)
            {
                // Boards are searched again lazily, in case they were created after
                // initialization.
                AutoFindBoardViews();
            }
            
            if (log) Debug.Log($"[ActionVisualizer] ★ Visualize: {action.Type}");
            
            // Starting a new coroutine does not stop one already running. _currentVisualization
            // then refers only to the newest coroutine, which is the only one Stop can halt.
            _currentVisualization = StartCoroutine(VisualizeCoroutine(action));
        }

        /// <summary>
        /// 현재 시각화 중단 (Mulligan 등에서 호출)
        /// </summary>
        public void Stop()
        {
            // Stopping does not set IsVisualized or raise OnVisualizationComplete. FX and
            // animations already handed to units keep playing.
            if (_currentVisualization != null)
            {
                StopCoroutine(_currentVisualization);
                _currentVisualization = null;
            }
            IsPlaying = false;
        }
        
        private IEnumerator VisualizeCoroutine(GameAction action)
        {
            // Set at the start, before the first yield, so IsPlaying is already true when
            // Visualize returns.
            IsPlaying = true;
            
            // 스펠 카드 효과(데미지, 버프 등) 시각화 시 스펠 속성 정보 캐싱
            if (action.Type == GameActionType.CardEffect)
            {
                // CardEffect has no case of its own in the switch below, so for that type this
                // caching plus the one-frame default wait is the whole visualization.
                CacheSpellCardInfo(action);
            }
            
            switch (action.Type)
            {
                case GameActionType.Attack:
                    yield return VisualizeAttack(action);
                    break;
                    
                case GameActionType.AttackBase:
                    yield return VisualizeAttackBase(action);
                    break;
                    
                case GameActionType.TakeDamage:
                    yield return VisualizeTakeDamage(action);
                    break;
                    
                case GameActionType.TakeHeal:
                    yield return VisualizeTakeHeal(action);
                    break;
                    
                case GameActionType.Death:
                    yield return VisualizeDeath(action);
                    break;

                case GameActionType.CellClear:
                    yield return VisualizeCellClear(action);
                    break;
                    
                case GameActionType.SummonUnit:
                    yield return VisualizeSummon(action);
                    break;

                case GameActionType.SpawnVisual:
                    yield return VisualizeSpawnVisual(action);
                    break;
                    
                case GameActionType.ApplyBuff:
                    yield return VisualizeApplyBuff(action);
                    break;
                    
                case GameActionType.DrawCard:
                    yield return VisualizeDrawCard(action);
                    break;
                    
                case GameActionType.Effect:
                    yield return VisualizeEffect(action);
                    break;

                case GameActionType.Silence:
                    yield return VisualizeSilence(action);
                    break;

                case GameActionType.Bounce:
                    yield return VisualizeBounce(action);
                    break;

                case GameActionType.Transform:
                    yield return VisualizeTransform(action);
                    break;

                case GameActionType.GrantKeyword:
                    yield return VisualizeGrantKeyword(action);
                    break;

                case GameActionType.PatternFX:
                    yield return VisualizePatternFX(action);
                    break;

                case GameActionType.AreaFX:
                    yield return VisualizeAreaFX(action);
                    break;

                default:
                    // Any other action type still waits one frame, so it completes asynchronously
                    // and is marked visualized like the rest.
                    yield return null;
                    break;
            }
            
            // Cleared before the completion event, so a handler that starts the next action sees
            // IsPlaying as false.
            IsPlaying = false;
            action.IsVisualized = true;
            OnVisualizationComplete?.Invoke();
        }
        
        private IEnumerator VisualizeAttack(GameAction action)
        {
            // A unit attack drops any cached spell element and pattern flag, so impact FX after it
            // uses the attacker's own tribe and element.
            ClearSpellCache();
            UnitView attacker = GetUnitView(action.SourceSide, action.SourceIndex);
            UnitView target = GetUnitView(action.TargetSide, action.TargetIndex);
            
            if (attacker == null)
            {
                if (log) Debug.LogWarning("[ActionVisualizer] Attack: attacker not found");
                yield break;
            }
            
            // ★ FlipX: 공격 방향으로 즉시 설정 (서버 시뮬레이션은 이미 완료됨)
            if (target != null)
            {
                // Faces the attacker toward the target by comparing world x positions. A target to
                // the left sets flip to true.
                bool attackingLeft = target.transform.position.x < attacker.transform.position.x;
                attacker.SetFlipX(attackingLeft);
            }
            
            // ★ CRITICAL: 공격 순서 보장을 위한 애니메이션 완료 대기
            // 이전 공격의 FlipX 리셋이 현재 공격에 영향을 주지 않도록
            bool animComplete = false;
            // Without a target unit, the animation is aimed one unit forward along world z from
            // the attacker.
            Vector3 attackTargetPos = target != null ? target.transform.position : attacker.transform.position + Vector3.forward;
            
            // 공격 애니메이션 재생
            attacker.PlayAttackAnimation(attackTargetPos, onComplete: () => animComplete = true);
            
            // ★ 공격 사운드 재생 (근접/원거리 자동 판별)
            attacker.PlayAttackSound();
            
            // 공격 애니메이션이 끝날 때까지 대기 (타임아웃 포함)
            float startTime = Time.time;
            // Waits for the animation callback but gives up after 0.4 + 0.3 = 0.7 s at default
            // settings. This timeout is not scaled by speed mode.
            while (!animComplete && Time.time - startTime < attackAnimDuration + 0.3f)
            {
                yield return null;
            }
            
            // ★ 원래 방향으로 복귀 (팀 기본 방향)
            bool defaultFlip = action.SourceSide != _localSide;
            // Restores team facing: units on the non-local side stay flipped, matching the facing
            // set in SpawnVisual and Transform.
            attacker.SetFlipX(defaultFlip);
            
            // Raised even when the wait timed out. A missing attacker never reaches this line, so
            // no event is raised for it.
            OnAttackCompleted?.Invoke(action.SourceSide, action.SourceIndex);
        }
        
        private IEnumerator VisualizeAttackBase(GameAction action)
        {
            // A base attack comes from the source slot only. Without an attacker unit, as for
            // effect damage to the base, it waits D(0.2) s instead of an animation.
            UnitView attacker = GetUnitView(action.SourceSide, action.SourceIndex);
            
            if (attacker != null)
            {
                if (log) Debug.Log($"[ActionVisualizer] AttackBase: attacker={attacker.name}, damage={action.Value}");
                
                // 1) 공격 애니메이션 재생 및 피격 시점 대기
                bool animComplete = false;
                attacker.PlayAttackAnimation(onComplete: () => animComplete = true);
                
                // 공격 SFX도 재생
                attacker.PlayAttackSound();
                
                float startTime = Time.time;
                while (!animComplete && Time.time - startTime < attackAnimDuration + 0.3f)
                {
                    yield return null;
                }
            }
            else
            {
                if (log) Debug.Log($"[ActionVisualizer] AttackBase (effect): no attacker unit, damage={action.Value}");
                // 유닛이 없을 경우만 대기
                yield return new WaitForSeconds(D(0.2f));
            }
            
            // 2) 피격 시점 즉시 사운드 + 카메라
            AudioManager.Play(SFXType.PlayerDamage, 1f);
            // The camera shake is skipped when no CameraZoomController instance exists.
            CameraControl.CameraZoomController.Instance?.ShakeOnBaseHit();
            
            if (log) Debug.Log($"[ActionVisualizer] AttackBase complete: dmg={action.Value}");
            OnAttackCompleted?.Invoke(action.SourceSide, action.SourceIndex);
        }
        
        private IEnumerator VisualizeTakeDamage(GameAction action)
        {
            // Damage targets the Target side and index. Value is the damage shown in the popup.
            UnitView target = GetUnitView(action.TargetSide, action.TargetIndex);
            
            if (target == null)
            {
                if (log) Debug.LogWarning($"[ActionVisualizer] TakeDamage: target not found - TargetSide={action.TargetSide}, TargetIndex={action.TargetIndex}");
                yield break;
            }
            
            // ★ 유니트 타입 검증: 다른 유니트면 애니메이션 스킵
            if (action.UnitType > 0 && target.UnitType != action.UnitType)
            {
                // Reached when the slot now holds a different unit type than the action recorded,
                // for example 12 expected but 15 present. An action UnitType of 0 turns this check
                // off.
                if (log) Debug.LogWarning($"[ActionVisualizer] TakeDamage: unit type mismatch! Expected={action.UnitType}, Actual={target.UnitType} - SKIPPING");
                yield break;
            }
            
            // ★ IMPORTANT: Skip if unit is already dying (prevents duplicate animations)
            if (target.IsDying)
            {
                // A unit flagged dying by an earlier lethal hit or Death action gets no second
                // popup or animation.
                if (log) Debug.Log($"[ActionVisualizer] TakeDamage SKIPPED: {target.name} is already dying");
                yield break;
            }
            
            // The popup appears even for lethal hits. Only the impact FX depends on the pattern
            // flag.
            if (log) Debug.Log($"[ActionVisualizer] TakeDamage: target={target.name}, damage={action.Value}, resultsInDeath={action.ResultsInDeath}");
            
            // 데미지 팝업 (항상 표시)
            SpawnDamagePopup(target.transform.position, action.Value);
            
            // 이펙트 계층이 최우선: PatternFX가 이미 속성별 FX를 재생했으면 임팩트 스킵
            // (PatternFX + ImpactFX 동시 재생 시 두 배로 겹치는 문제 방지)
            if (_hasPatternFXPlayed)
            {
                // The flag stays set until the next CardEffect or ClearSpellCache. Every
                // TakeDamage after one area spell therefore skips impact FX, not just the first.
                if (log) Debug.Log($"[ActionVisualizer] TakeDamage: ImpactFX skipped (PatternFX already played element FX)");
            }
            else
            {
                PlayImpactFX(action, target);
            }
            
            // 피격 사운드 재생
            target.PlayHitSound();
            
            // The dying state is set before any yield, so a Death or TakeDamage action for the
            // same unit that runs meanwhile takes the skip or wait path instead of animating it
            // again.
            if (action.ResultsInDeath)
            {
                // 1. 사망잠정 상태 설정
                target.SetDyingState(true);
                if (log) Debug.Log($"[ActionVisualizer] ★ Set dying state for {target.name}");
                
                bool hitAnimComplete = false;
                bool deathAnimComplete = false;
                
                // 2. 히트 애니메이션 먼저 재생
                target.PlayHitAnimation(() => {
                    hitAnimComplete = true;
                    if (log) Debug.Log($"[ActionVisualizer] ★ Hit anim complete for {target.name}");
                });
                
                float startTime = Time.time;
                // The hit callback is waited for up to 0.25 + 0.3 = 0.55 s at default settings,
                // then a D(0.2) pause separates hit and death.
                while (!hitAnimComplete && Time.time - startTime < hitAnimDuration + 0.3f)
                {
                    yield return null;
                }
                
                yield return new WaitForSeconds(D(0.2f));

                // 3. 사망 애니메이션 재생
                if (log) Debug.Log($"[ActionVisualizer] ★ Starting death for {target.name}");
                
                PlayDeathFX(target);
                target.PlayDeathSound();
                
                target.PlayDeathAnimation(() => { 
                    deathAnimComplete = true;
                    if (log) Debug.Log($"[ActionVisualizer] ★ Death animation complete for {target.name}");
                });
                
                // 사망 애니메이션 완료 대기
                startTime = Time.time;
                // Death gets the longest timeout, 0.5 + 1 = 1.5 s at default settings. OnUnitDied
                // follows whether the callback fired or the wait timed out.
                float maxWait = deathAnimDuration + 1f;
                while (!deathAnimComplete && Time.time - startTime < maxWait)
                {
                    yield return null;
                }
                
                // Reports the unit type read from the view after the animation, not the type
                // recorded in the action.
                OnUnitDied?.Invoke(action.TargetSide, action.TargetIndex, target.UnitType);
            }
            else
            {
                // 일반 히트 애니메이션 재생
                bool animComplete = false;
                // A non-lethal hit waits for the hit callback or the same 0.55 s timeout, then
                // D(0.15) more.
                target.PlayHitAnimation(() => animComplete = true);

                // 히트 애니메이션 대기
                float maxWait = Time.time;
                while (!animComplete && Time.time - maxWait < hitAnimDuration + 0.3f)
                {
                    yield return null;
                }
                yield return new WaitForSeconds(D(0.15f));
            }
            
            if (log) Debug.Log($"[ActionVisualizer] TakeDamage complete: ({action.TargetSide},{action.TargetIndex}) dmg={action.Value}");
        }
        
        private IEnumerator VisualizeTakeHeal(GameAction action)
        {
            UnitView target = GetUnitView(action.TargetSide, action.TargetIndex);
            // Heals skip silently when the target slot has no unit view.
            if (target == null) yield break;
            
            SpawnHealPopup(target.transform.position, action.Value);
            PlayHealFX(target);
            
            // A fixed D(0.3) wait, 0.105 s in speed mode.
            yield return new WaitForSeconds(D(0.3f));
        }
        
        private IEnumerator VisualizeDeath(GameAction action)
        {
            // Death reads the Source side and index, unlike TakeDamage, which reads Target.
            UnitView unit = GetUnitView(action.SourceSide, action.SourceIndex);
            
            if (unit == null)
            {
                // Unit already disappeared (probably killed by another action)
                if (log) Debug.Log($"[ActionVisualizer] Death: unit already removed ({action.SourceSide},{action.SourceIndex}) - skipping");
                yield break;
            }
            
            // If unit is already dying (from TakeDamage), just wait for it to complete
            if (unit.IsDying)
            {
                if (log) Debug.Log($"[ActionVisualizer] Death: already dying ({action.SourceSide},{action.SourceIndex}) - waiting for completion");
                
                // Wait for the dying unit to be hidden (death animation complete)
                float startTime = Time.time;
                // Waits until the dying unit's GameObject is inactive, or at most 0.5 + 0.5 = 1.0
                // s. It raises no OnUnitDied, because the lethal TakeDamage path that set the
                // dying state already raises it.
                while (unit != null && unit.gameObject.activeInHierarchy && Time.time - startTime < deathAnimDuration + 0.5f)
                {
                    yield return null;
                }
                
                yield break;
            }
            
            // Normal death - play animation
            unit.SetDyingState(true);
            
            if (log) Debug.Log($"[ActionVisualizer] Death: starting death animation for {unit.name}");
            
            // This path plays death FX and animation only, with no hit animation and no death
            // sound.
            PlayDeathFX(unit);
            
            bool animComplete = false;
            unit.PlayDeathAnimation(() => { animComplete = true; });

            float waitStart = Time.time;
            while (!animComplete && Time.time - waitStart < deathAnimDuration + 0.5f)
            {
                yield return null;
            }
            
            // Raised after the callback or after the 1.0 s timeout.
            OnUnitDied?.Invoke(action.SourceSide, action.SourceIndex, unit.UnitType);
            
            if (log) Debug.Log($"[ActionVisualizer] Death complete: ({action.SourceSide},{action.SourceIndex})");
        }


        private IEnumerator VisualizeCellClear(GameAction action)
        {
            // The unit slot is not touched here. The spell cache is simply reset.
            if (log) Debug.Log($"[ActionVisualizer] CellClear: ({action.SourceSide},{action.SourceIndex})");

            // 여기서는 유닛을 찾지 않고 스펠 캐시만 초기화한다.
            // 실제 유닛 제거(OnUnitDied 이벤트)는 Death 액션이 별도로 처리한다.

            ClearSpellCache();
            yield break;
        }
        
        private IEnumerator VisualizeSummon(GameAction action)
        {
            // Takes no time, so the summon itself finishes at once and the matching SpawnVisual
            // action does the visible work.
            if (log) Debug.Log($"[ActionVisualizer] SummonUnit: ({action.SourceSide},{action.SourceIndex}) type={action.UnitType}");
            yield break; // Actual visual handled by SpawnVisual
        }

        private IEnumerator VisualizeSpawnVisual(GameAction action)
        {
            // Hides the unit first so the summon FX plays over an empty cell before the unit
            // appears.
            UnitView unit = GetUnitView(action.SourceSide, action.SourceIndex);
            
            if (unit == null) 
            {
                if (log) Debug.LogWarning($"[ActionVisualizer] SpawnVisual: unit not found ({action.SourceSide},{action.SourceIndex})");
                yield break;
            }

            // 비주얼 숨김
            unit.HideVisual();

            // ★ FX를 먼저 재생 후 유닛 표시 (FX가 안 보이는 문제 해결)
            int unitType = action.UnitType;
            Element element = Element.None;
            
            // The lookup's return value is not used. A unit type of 0, or a def whose maxHp is not
            // positive, counts as having no def, which leaves the element None and skips unit
            // setup.
            UnitContent.TryGetDef(unitType, out var unitDef);
            bool hasUnitDef = unitType > 0 && unitDef.maxHp > 0;
            if (hasUnitDef)
            {
                element = unitDef.element;
            }
            
            // When the manager has no clip for the element, or no manager exists, there is no
            // pre-summon wait.
            AnimationClip summonClip = VFX?.GetSummonClip(element);
            if (summonClip != null)
            {
                unit.PlayFX(summonClip);
                if (log) Debug.Log($"[ActionVisualizer] PreSummonFX: element={element} at ({action.SourceSide},{action.SourceIndex})");
                // Waits 0.35 s, or 0.1225 s in speed mode, so the FX is visible before the unit is
                // shown.
                yield return new WaitForSeconds(D(preSummonFxDuration));
            }
            
            // ★ FX 완료 후 유닛 설정 + 표시
            if (hasUnitDef)
            {
                // The type and source card are set before Setup, and the card id lets hovering
                // preview the card's pattern.
                unit.SetUnitType(unitType);
                
                // Set source CardId for Pattern Preview on hover
                var cardId = CardContent.GetCardIdByUnitType(unitType);
                unit.SetSourceCardId(cardId);
                
                // sprite와 animatorOverride 명시적으로 전달
                Sprite sprite = unitDef.sprite != null ? unitDef.sprite : null;
                AnimatorOverrideController animOverride = unitDef.animatorOverride != null ? unitDef.animatorOverride : null;
                
                // Current and base stats both start from the def, so a fresh unit shows maxHp and
                // atk with no buff. Show comes after Setup so the first visible frame already has
                // the new sprite.
                unit.Setup(
                    sprite: sprite,
                    hp: unitDef.maxHp, 
                    atk: unitDef.atk, 
                    baseHp: unitDef.maxHp, 
                    baseAtk: unitDef.atk,
                    spriteCellSize: 100f,  // Default cell size
                    animOverride: animOverride
                );
                unit.Show();
                
                if (log) Debug.Log($"[ActionVisualizer] SpawnVisual: Setup unit type={unitType} sprite={(sprite != null ? sprite.name : "NULL")} animOverride={(animOverride != null ? animOverride.name : "NULL")}");
            }

            // ★ 팀별 유닛 방향 설정 (로컬 시점 기준: 자신=오른쪽, 상대=왼쪽)
            bool flip = action.SourceSide != _localSide;
            // Flips every unit whose side is not the local one, whether or not a def was found.
            unit.SetFlipX(flip);
            if (log) Debug.Log($"[ActionVisualizer] SpawnVisual: FlipX={flip} (side={action.SourceSide}, local={_localSide})");

            // 유닛 등장 연출
            unit.PlaySpawnAnimation();
            unit.PlaySummonSound();
            // D-scaled wait after the spawn animation and sound, 0.3 s by default.
            yield return new WaitForSeconds(D(summonAnimDuration));
            
            // Reports action.UnitType, which can be 0 or a type that has no def.
            OnUnitSpawned?.Invoke(action.SourceSide, action.SourceIndex, action.UnitType);
            
            if (log) Debug.Log($"[ActionVisualizer] SpawnVisual complete: ({action.SourceSide},{action.SourceIndex})");
        }
        
        private IEnumerator VisualizeApplyBuff(GameAction action)
        {
            // Buff actions skip silently when the target slot has no unit view.
            UnitView target = GetUnitView(action.TargetSide, action.TargetIndex);
            if (target == null) yield break;
            
            // 버프/디버프 이펙트
            if (action.Value > 0 || action.Value2 > 0)
            {
                // Any positive component counts as a buff. For example, Value -1 with Value2 +2
                // plays buff FX, and both values zero plays debuff FX.
                PlayBuffFX(target);
            }
            else
            {
                PlayDebuffFX(target);
            }
            
            // 스탯 수치 연출
            target.ApplyBuff(action.Value2, action.Value);
            // Per the log line below, Value is the ATK change and Value2 the HP change, passed to
            // ApplyBuff as Value2 then Value.
            yield return new WaitForSeconds(D(buffAnimDuration));
            
            if (log) Debug.Log($"[ActionVisualizer] ApplyBuff complete: ({action.TargetSide},{action.TargetIndex}) ATK+{action.Value}/HP+{action.Value2}");
        }
        
        private IEnumerator VisualizeDrawCard(GameAction action)
        {
            // Plays only the draw sound, once per action whatever the count in Value.
            AudioManager.Play(SFXType.CardDraw, 1f);
            if (log) Debug.Log($"[ActionVisualizer] DrawCard: side={action.SourceSide}, count={action.Value}");
            yield break; // No explicit visual delay for draw
        }
        
        private IEnumerator VisualizeEffect(GameAction action)
        {
            // Effects use EffectValue and EffectValue2 rather than Value and Value2.
            if (log) Debug.Log($"[ActionVisualizer] Effect: {action.EffectType}, CardId={action.CardId}");
            
            GetEffectElement(action);
            switch (action.EffectType)
            {
                case EffectType.Heal:
                    UnitView healTarget = GetUnitView(action.TargetSide, action.TargetIndex);
                    if (healTarget != null)
                    {
                        SpawnHealPopup(healTarget.transform.position, action.EffectValue);
                        PlayHealFX(healTarget);
                    }
                    break;
                    
                case EffectType.BuffAtk:
                case EffectType.BuffHp:
                case EffectType.BuffBoth:
                    UnitView buffTarget = GetUnitView(action.TargetSide, action.TargetIndex);
                    if (buffTarget != null)
                    {
                        PlayBuffFX(buffTarget);
                        buffTarget.ApplyBuff(action.EffectValue2, action.EffectValue);
                    }
                    break;
                    
                case EffectType.DebuffAtk:
                case EffectType.DebuffHp:
                case EffectType.DebuffBoth:
                    UnitView debuffTarget = GetUnitView(action.TargetSide, action.TargetIndex);
                    if (debuffTarget != null)
                    {
                        PlayDebuffFX(debuffTarget);
                        // Debuffs pass both amounts negated. For example, EffectValue 2 and
                        // EffectValue2 1 become ApplyBuff(-1, -2).
                        debuffTarget.ApplyBuff(-action.EffectValue2, -action.EffectValue);
                    }
                    break;
                    
                // Damage and any effect type without a case touch no unit and only take the shared
                // wait below.
                case EffectType.Damage:
                    break;
            }
            
            // Every effect type, including those with no visual, waits D(spellAnimDuration), 0.4 s
            // by default.
            yield return new WaitForSeconds(D(spellAnimDuration));
        }
        
        /// <summary>
        /// CardPattern 기반 범위 FX (PatternFX 액션)
        /// </summary>
        private IEnumerator VisualizePatternFX(GameAction action)
        {
            if (VFX == null) yield break;
            
            // The pattern origin comes from the Target fields. Value holds the pattern id and
            // Value2 the element, each narrowed to a byte before the enum cast.
            int sourceSide = action.TargetSide;
            int originIndex = action.TargetIndex;
            PatternId patternId = (PatternId)(byte)action.Value;
            Element element = (Element)(byte)action.Value2;
            
            // CardPlayedFx 이벤트에서 캐시된 속성이 있으면 우선 사용
            if (_currentSpellElement != Element.None) element = _currentSpellElement;

            // The cached spell element, when not None, has already replaced the element sent in
            // the action.
            VFX.PlayPatternFX(sourceSide, originIndex, patternId, element, false);
            // Tells the following TakeDamage actions to skip their own impact FX.
            _hasPatternFXPlayed = true;
            
            // 속성별 스펠 사운드
            SFXType sfx = element switch
            {
                Element.Fire => SFXType.SpellFire,
                Element.Water => SFXType.SpellWater,
                Element.Light => SFXType.SpellLight,
                Element.Dark => SFXType.SpellDark,
                Element.Nature => SFXType.SpellNature,
                _ => SFXType.CardSpell
            };
            // Fire, Water, Light, Dark and Nature each have their own spell sound. None and any
            // other element fall back to the generic spell sound.
            AudioManager.Play(sfx, 1f);
            
            if (log) Debug.Log($"[ActionVisualizer] ★ PatternFX: side={sourceSide} origin={originIndex} pattern={patternId} element={element}");
            
            // The area wait, 0.3 s by default, is D-scaled like the other fixed waits.
            yield return new WaitForSeconds(D(areaSpellDelay));
        }
        
        /// <summary>
        /// TargetFilter 기반 즉시 마법 범위 FX (AreaFX 액션)
        /// </summary>
        private IEnumerator VisualizeAreaFX(GameAction action)
        {
            if (VFX == null) yield break;
            
            // The caster comes from the Source side. Value carries the target filter and Value2
            // the element, each narrowed to a byte.
            int casterSide = action.SourceSide;
            TargetFilter targetFilter = (TargetFilter)(byte)action.Value;
            Element element = (Element)(byte)action.Value2;
            
            // CardPlayedFx 이벤트에서 캐시된 속성이 있으면 우선 사용
            if (_currentSpellElement != Element.None) element = _currentSpellElement;

            VFX.PlayFilteredAreaFX(casterSide, targetFilter, element, false);
            // Sets the same flag as PatternFX, so damage after an area spell also skips impact FX.
            _hasPatternFXPlayed = true;
            
            SFXType sfx = element switch
            {
                Element.Fire => SFXType.SpellFire,
                Element.Water => SFXType.SpellWater,
                Element.Light => SFXType.SpellLight,
                Element.Dark => SFXType.SpellDark,
                Element.Nature => SFXType.SpellNature,
                _ => SFXType.CardSpell
            };
            AudioManager.Play(sfx, 1f);
            
            if (log) Debug.Log($"[ActionVisualizer] ★ AreaFX: caster={casterSide} filter={targetFilter} element={element}");
            
            yield return new WaitForSeconds(D(areaSpellDelay));
        }
        
        /// <summary>
        /// Silence: 침묵 이펙트 - ATK/HP를 기본 DB 값으로 리셋
        /// UnitDef가 있으면 def의 base 스탯 사용.
        /// </summary>
        private IEnumerator VisualizeSilence(GameAction action)
        {
            // Silence skips silently when the target slot has no unit view.
            UnitView target = GetUnitView(action.TargetSide, action.TargetIndex);
            if (target == null) yield break;
            
            // 침묵 시각 연출: 회색 디버프 이펙트
            PlayDebuffFX(target);
            SpawnCustomPopup(target.transform.position, "Silence", Color.gray);
            
            // ATK/HP를 기본 DB 값으로 리셋 (UnitDef의 raw 값)
            int unitType = target.UnitType;
            // Without a def, the popup and FX still play but the stats stay as they were.
            if (unitType > 0 && UnitContent.TryGetDef(unitType, out var def))
            {
                target.UpdateStats(def.maxHp, def.atk, animate: true);
            }
            
            AudioManager.Play(SFXType.SpellDebuff, 1f);
            yield return new WaitForSeconds(D(buffAnimDuration));
            
            if (log) Debug.Log($"[ActionVisualizer] Silence: ({action.TargetSide},{action.TargetIndex})");
        }
        
        /// <summary>
        /// Bounce: 유닛 제거 후 손패 반환 (제거 애니메이션만 재생)
        /// </summary>
        private IEnumerator VisualizeBounce(GameAction action)
        {
            // Bounce skips silently when the target slot has no unit view.
            UnitView target = GetUnitView(action.TargetSide, action.TargetIndex);
            if (target == null) yield break;
            
            // 제거 팝업
            SpawnCustomPopup(target.transform.position, "Bounce", new Color(0.3f, 0.6f, 1f));
            AudioManager.Play(SFXType.CardDraw, 1f);
            
            // 축소 애니메이션으로 손패 반환 느낌
            Transform tf = target.transform;
            float elapsed = 0f;
            // The shrink lasts a fixed 0.3 s that speed mode does not shorten. On the last frame t
            // reaches 1 or more, and Lerp clamps it, so the scale ends at zero.
            float duration = 0.3f;
            Vector3 origScale = tf.localScale;
            
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                tf.localScale = Vector3.Lerp(origScale, Vector3.zero, t);
                yield return null;
            }
            
            // The original scale is restored after hiding, so a reused view shows at full size
            // again.
            target.ForceHide();
            
            // 스케일 리셋 (오브젝트 풀링 등에서 재사용될 수 있으므로)
            tf.localScale = origScale;
            
            yield return new WaitForSeconds(D(0.1f));
            
            if (log) Debug.Log($"[ActionVisualizer] Bounce: ({action.TargetSide},{action.TargetIndex})");
        }
        
        /// <summary>
        /// Transform: 대상 유닛을 다른 유닛으로 변환
        /// 기존 유닛의 ATK/HP/스프라이트를 새 유닛(UnitType = 새 UnitType)으로 교체
        /// </summary>
        private IEnumerator VisualizeTransform(GameAction action)
        {
            // Transform skips silently when the target slot has no unit view.
            UnitView target = GetUnitView(action.TargetSide, action.TargetIndex);
            if (target == null) yield break;
            
            // Here UnitType carries the type to transform into, not the unit's current type.
            int newUnitType = action.UnitType; // UnitType 필드에 새 유닛 타입 ID 저장
            
            // 변환 연출: 보라색 디버프 + 팝업
            SpawnCustomPopup(target.transform.position, "Transform", new Color(0.8f, 0.4f, 1f));
            PlayDebuffFX(target);
            yield return new WaitForSeconds(D(0.2f));
            
            // With no valid new type, the unit keeps its old type and stats, yet the buff FX and
            // spawn animation below still play.
            if (newUnitType > 0 && UnitContent.TryGetDef(newUnitType, out var newDef))
            {
                target.SetUnitType(newUnitType);
                
                // Transform 시 sourceCardId 업데이트
                var cardId = CardContent.GetCardIdByUnitType(newUnitType);
                target.SetSourceCardId(cardId);
                
                target.Setup(
                    sprite: newDef.sprite,
                    hp: newDef.maxHp,
                    atk: newDef.atk,
                    baseHp: newDef.maxHp,
                    baseAtk: newDef.atk,
                    spriteCellSize: 100f,
                    animOverride: newDef.animatorOverride
                );
                target.Show();
                
                // 방향 설정 (로컬 시점 기준)
                bool flip = action.TargetSide != _localSide;
                // Restores team facing the same way SpawnVisual does, flipped for the non-local
                // side.
                target.SetFlipX(flip);
            }
            
            // 연출: 새 등장
            PlayBuffFX(target);
            target.PlaySpawnAnimation();
            yield return new WaitForSeconds(D(summonAnimDuration));
            
            if (log) Debug.Log($"[ActionVisualizer] Transform: ({action.TargetSide},{action.TargetIndex}) -> type={newUnitType}");
        }
        
        /// <summary>
        /// GrantKeyword: 대상 유닛에 키워드 부여 (팝업 + 이펙트)
        /// Value = 키워드 값
        /// </summary>
        private IEnumerator VisualizeGrantKeyword(GameAction action)
        {
            // GrantKeyword skips silently when the target slot has no unit view.
            UnitView target = GetUnitView(action.TargetSide, action.TargetIndex);
            if (target == null) yield break;
            
            // 키워드 이름 표시
            string keywordName = action.Value switch
            {
                1 => "Charge",
                2 => "Taunt",
                3 => "Stealth",
                4 => "Overflow",
                _ => $"Keyword#{action.Value}"
            };
            
            // Values 1 to 4 get fixed names, and any other value is shown as Keyword# followed by
            // the number.
            SpawnCustomPopup(target.transform.position, keywordName, new Color(0.2f, 0.8f, 0.6f));
            PlayBuffFX(target);
            
            yield return new WaitForSeconds(D(popupDuration));
            
            if (log) Debug.Log($"[ActionVisualizer] GrantKeyword: ({action.TargetSide},{action.TargetIndex}) keyword={keywordName}");
        }
        
        /// <summary>
        /// CardEffect에서 Element 추출
        /// CardId → CardDef에서 Element 정보를 추출
        /// </summary>
        Element GetEffectElement(GameAction action)
        {
            // 1순위: CardId로 카드 정보 조회 (마법/증표 등 Element가 있는 카드)
            if (action.CardId > 0)
            {
                // Unlike GetEffectElementFromAction, this ignores the cached spell element, and a
                // card whose element is None falls through to the unit checks instead of
                // returning.
                if (CardContent.TryGet((CardId)(ushort)action.CardId, out var cardDef))
                {
                    var el = cardDef.GetElement();
                    if (el != Element.None)
                    {
                        if (log) Debug.Log($"[ActionVisualizer] Effect element from card: {el}");
                        return el;
                    }
                }
            }
            
            // 2순위: 유닛이 효과를 사용한 경우 유닛의 Element
            if (action.UnitType > 0 && UnitContent.TryGetDef(action.UnitType, out var unitDef))
            {
                if (log) Debug.Log($"[ActionVisualizer] Effect element from unit: {unitDef.element}");
                // The unit type recorded in the action is tried before the unit standing in the
                // source slot.
                return unitDef.element;
            }
            
            // 3순위: Source 위치의 유닛 정보
            UnitView sourceUnit = GetUnitView(action.SourceSide, action.SourceIndex);
            // The last resort reads the live view at the source slot, which may already hold a
            // different unit.
            if (sourceUnit != null && sourceUnit.UnitType > 0)
            {
                if (UnitContent.TryGetDef(sourceUnit.UnitType, out var def))
                {
                    if (log) Debug.Log($"[ActionVisualizer] Effect element from source: {def.element}");
                    return def.element;
                }
            }
            
            return Element.None;
        }
        
        /// <summary>
        /// 스펠 데미지 FX (Element별 색상/이펙트)
        /// </summary>
        void PlaySpellDamageFX(UnitView target, Element element)
        {
            // Returns without FX when the manager or the target is missing.
            if (VFX == null || target == null) return;
            
            // Element 기반 스펠 FX 재생
            VFX.PlaySpellFX(target, element);
            
            if (log) Debug.Log($"[ActionVisualizer] PlaySpellDamageFX: element={element} on {target.name}");
        }
        
        #endregion
        
        #region Helper Methods

        /// <summary>
        /// 로컬/상대 공통 함수: 유닛 뷰 가져오기
        /// </summary>
        UnitView GetUnitView(int side, int index)
        {
            // A negative index returns null without a warning. A missing board or cell logs a
            // warning, and a found cell may still hold a null UnitView.
            if (index < 0) return null;
            
            // The side decides the board: the local side maps to _boardView0, every other side to
            // _boardView1.
            BoardWorldView board = GetBoardView(side);
            if (board == null) 
            {
                if (log) Debug.LogWarning($"[ActionVisualizer] GetUnitView: board is NULL for side={side} (localSide={_localSide}, board0={_boardView0?.name}, board1={_boardView1?.name})");
                return null;
            }
            
            // The index is a data index, which the board maps to its cell.
            var cell = board.GetCellByDataIndex(index);
            if (cell == null)
            {
                if (log) Debug.LogWarning($"[ActionVisualizer] GetUnitView: cell is NULL for dataIndex={index} on board={board.name}");
                return null;
            }
            
            return cell.UnitView;
        }
        
        /// <summary>
        /// Side 기반 보드 뷰 획득 (로컬/상대 자동 판별)
        /// </summary>
        BoardWorldView GetBoardView(int side)
        {
            // side == _localSide -> board0(Self)
            // side != _localSide -> board1(Enemy)
            return (side == _localSide) ? _boardView0 : _boardView1;
        }
        
        /// <summary>
        /// 셀 위치 가져오기 (Side 기반)
        /// </summary>
        Vector3? GetCellPosition(int side, int index)
        {
            // Same board and cell lookup as GetUnitView, but returns the cell's world position, or
            // null when any step fails.
            if (index < 0) return null;
            
            BoardWorldView board = GetBoardView(side);
            if (board == null) return null;
            
            var cell = board.GetCellByDataIndex(index);
            if (cell == null) return null;
            return cell.transform.position;
        }
        
        #endregion
    }
}
