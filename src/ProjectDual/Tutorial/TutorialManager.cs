/*
 * Runs a fixed six-step guided tutorial during a tutorial match, driving an overlay of page
 * modals, mission toasts and highlights from one chain of coroutines. Initialize must run first:
 * it stores the game manager, turns the object off outside tutorial matches, builds the steps and
 * subscribes to game-manager and battle-state events. StartTutorial then launches AdvanceStepCo,
 * which starts itself again after each step until the index passes the end. Each step waits on two
 * flags: _modalClosed, set by the overlay's close event, and _actionCompleted, set by event
 * handlers or NotifyEndTurn when the step's trigger matches. Input code can ask IsActionAllowed
 * whether an action fits the current step's mask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ProjectDual.Net;

namespace ProjectDual.Tutorial
{
    /// <summary>
    /// Tutorial Manager - 스텝 기반 튜토리얼
    ///
    /// [Flow]
    /// 1. 튜토리얼 시작 시 고정 스텝 시퀀스 실행
    /// 2. 필요한 스텝은 아군 턴이 될 때까지 대기
    /// 3. 페이지 모달 → 행동 가이드 → 트리거 충족 시 다음 스텝
    /// 4. 모든 스텝 완료 → OnTutorialCompleted 발생
    ///
    /// 상대 턴 종료 감지: BattleStateManager.OnModeChanged(InputMode.Ready) 구독
    /// </summary>
    public class TutorialManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton set in Awake; a second instance destroys its own GameObject rather than
        /// replacing the first.
        /// </summary>
        public static TutorialManager Instance { get; private set; }

        // ==================== 이벤트 ====================
        public event Action OnTutorialCompleted;
        /// <summary>
        /// Raised with the new index after the pre-step delay, the turn wait and any trigger
        /// rewrite, just before the modal opens; it is not raised when the index runs past the last
        /// step.
        /// </summary>
        public event Action<int> OnStepChanged;

        // ==================== Inspector ====================
        [Header("UI")]
        [SerializeField] private TutorialOverlayUI overlayUI;

        /// <summary>
        /// stepTransitionDelay is the pause in seconds after a step finishes and before the next
        /// one starts.
        /// </summary>
        [Header("Settings")]
        [SerializeField] private float stepTransitionDelay = 0.3f;
        /// <summary>
        /// How long the completed mission toast stays on screen before it is hidden.
        /// </summary>
        [SerializeField] private float checkmarkDisplayTime = 0.8f;

        // ==================== 상태 ====================
        private int _currentStepIndex = -1;
        /// <summary>
        /// Stays null until Initialize runs in a tutorial match; StartTutorial checks for null and
        /// empty before using it.
        /// </summary>
        private List<TutorialStep> _steps;
        private bool _isActive;
        /// <summary>
        /// Every trigger handler returns early once this is set, so only the first matching event
        /// completes a step; AdvanceStepCo clears it for each new step.
        /// </summary>
        private bool _actionCompleted;
        private bool _modalClosed;

        /// <summary>
        /// May be null; the subscription, turn and board helpers all check for null and fall back
        /// to doing nothing or returning false.
        /// </summary>
        private BattleNetGameManager _gm;

        // ==================== 프로퍼티 ====================
        public bool IsActive => _isActive;
        public int CurrentStepIndex => _currentStepIndex;
        /// <summary>
        /// Null when inactive or when the index is out of range, for example -1 before the first
        /// advance; handlers read it with ?. so events arriving then match no trigger.
        /// </summary>
        public TutorialStep CurrentStep => _isActive && _currentStepIndex >= 0 && _currentStepIndex < _steps.Count
            ? _steps[_currentStepIndex] : null;

        // ==================== 라이프사이클 ====================

        private void Awake()
        {
            // Keeps the existing instance and removes the newcomer's whole GameObject, so the
            // return stops it from claiming Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// The game manager, battle state manager and overlay can outlive this object, so handlers
        /// are detached here to stop them calling into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            UnsubscribeEvents();

            if (overlayUI != null)
            {
                overlayUI.OnModalClosed -= HandleModalClosed;
            }

            // Clears Instance only when it still points here, so destroying a rejected duplicate
            // leaves the real singleton in place.
            if (Instance == this) Instance = null;
        }

        // ==================== 초기화 ====================

        /// <summary>BattleGameInitializer에서 호출</summary>
        public void Initialize(BattleNetGameManager gm)
        {
            _gm = gm;

            // Outside a tutorial the object is switched off and _steps stays null, so a later
            // StartTutorial call returns without doing anything.
            if (!MatchContext.IsTutorial)
            {
                gameObject.SetActive(false);
                return;
            }

            _steps = BuildSteps();
            SubscribeEvents();

            if (overlayUI != null)
            {
                // The overlay is cleared before the close handler is attached, so no leftover
                // modal or toast shows before the first step.
                overlayUI.HideAll();
                overlayUI.OnModalClosed += HandleModalClosed;
            }

            Debug.Log($"[Tutorial] Initialized with {_steps.Count} steps");
        }

        /// <summary>
        /// 튜토리얼 시작 — 튜토리얼 매치이고 스텝이 준비된 경우에만 진행
        /// </summary>
        public void StartTutorial()
        {
            // Starts nothing unless this is a tutorial match and Initialize has built a non-empty
            // step list.
            if (!MatchContext.IsTutorial || _steps == null || _steps.Count == 0)
                return;

            _isActive = true;
            // Set to -1 because AdvanceStepCo increments before reading, so the first run shows
            // step 0.
            _currentStepIndex = -1;

            StartCoroutine(AdvanceStepCo());
            Debug.Log("[Tutorial] Started");
        }

        // ==================== 스텝 시퀀스 정의 ====================

        private List<TutorialStep> BuildSteps()
        {
            // Flags are combined with bitwise OR, and IsActionAllowed tests them with bitwise AND
            // against each step's allowedActions.
            var allExceptEndTurn = TutorialAction.PlayCard | TutorialAction.EndTurn | TutorialAction.SelectCard;
            var allActions = TutorialAction.All;

            // Step order is the list order, indexed 0 to 5. Steps 2 and 3 set waitForMyTurn, so
            // the coroutine polls IsMyTurn before showing them; step 3's AttackExecuted trigger
            // may be rewritten at runtime when nothing can attack.
            return new List<TutorialStep>
            {
                // ===== Step 0: 게임 소개 =====
                new TutorialStep
                {
                    pages = new List<TutorialPage>
                    {
                        TutorialPage.Create(Loc.Get("tut.p1.welcome"), "tut_board_start", Loc.Get("tut.p1.welcome_title")),
                        TutorialPage.Create(Loc.Get("tut.p1.board"), "tut_board_empty", Loc.Get("tut.p1.board_title")),
                        TutorialPage.Create(Loc.Get("tut.p1.win"), "tut_board_battle", Loc.Get("tut.p1.win_title")),
                        TutorialPage.Create(Loc.Get("tut.p1.hand"), "tut_hand_cards", Loc.Get("tut.p1.hand_title")),
                        TutorialPage.Create(Loc.Get("tut.p1.mana"), "tut_mana_bar", Loc.Get("tut.p1.mana_title")),
                    },
                    trigger = TutorialTrigger.Manual,
                    allowedActions = TutorialAction.None,
                    delayBefore = 0.5f,
                    waitForMyTurn = false
                },

                // ===== Step 1: 유닛 소환 + 턴 종료 =====
                new TutorialStep
                {
                    pages = new List<TutorialPage>
                    {
                        TutorialPage.Create(Loc.Get("tut.p1.summon_title"), "tut_summon_result", Loc.Get("tut.p1.summon")),
                        TutorialPage.Create(Loc.Get("tut.p1.summon_tip1"), "tut_summon_detail", Loc.Get("tut.p1.summon")),
                        TutorialPage.Create(Loc.Get("tut.p1.summon_tip2"), "tut_board_start", Loc.Get("tut.p1.summon")),
                        TutorialPage.Create(Loc.Get("tut.p1.end_turn_title"), "tut_summon_end", Loc.Get("tut.p1.summon")),
                    },
                    missionText = Loc.Get("tut.p1.mission"),
                    trigger = TutorialTrigger.TurnEnded,
                    allowedActions = allExceptEndTurn,
                    highlightTarget = HighlightTarget.HandArea,
                    blockSpells = true,
                    delayBefore = 0.3f,
                    waitForMyTurn = false
                },

                // ===== Step 2: 적 유닛 소개 =====
                new TutorialStep
                {
                    pages = new List<TutorialPage>
                    {
                        TutorialPage.Create(Loc.Get("tut.p2.enemy"), "tut_enemy_appear", Loc.Get("tut.p2.enemy_title")),
                        TutorialPage.Create(Loc.Get("tut.p2.info"), "tut_enemy_select", Loc.Get("tut.p2.info_title")),
                    },
                    trigger = TutorialTrigger.Manual,
                    allowedActions = TutorialAction.None,
                    highlightTarget = HighlightTarget.EnemyUnit,
                    delayBefore = 0.5f,
                    waitForMyTurn = true
                },

                // ===== Step 3: 공격 =====
                new TutorialStep
                {
                    pages = new List<TutorialPage>
                    {
                        TutorialPage.Create(Loc.Get("tut.p2.attack"), "tut_attack_mode", Loc.Get("tut.p2.attack_title")),
                        TutorialPage.Create(Loc.Get("tut.p2.execute"), "tut_attack_mode", Loc.Get("tut.p2.execute_title")),
                        TutorialPage.Create(Loc.Get("tut.p2.counter"), "tut_attack", Loc.Get("tut.p2.counter_title")),
                        TutorialPage.Create(Loc.Get("tut.p2.tip"), "tut_attack_counter", Loc.Get("tut.p2.tip_title")),
                    },
                    missionText = Loc.Get("tut.p2.mission"),
                    trigger = TutorialTrigger.AttackExecuted,
                    allowedActions = allActions,
                    highlightTarget = HighlightTarget.MyUnit,
                    delayBefore = 0.3f,
                    waitForMyTurn = true
                },

                // ===== Step 4: 스펠 소개 =====
                new TutorialStep
                {
                    pages = new List<TutorialPage>
                    {
                        TutorialPage.Create(Loc.Get("tut.p3.spell"), "tut_spell_use", Loc.Get("tut.p3.spell_title")),
                        TutorialPage.Create(Loc.Get("tut.p3.spell_use"), "tut_spell_use", Loc.Get("tut.p3.spell_use_title")),
                    },
                    trigger = TutorialTrigger.Manual,
                    allowedActions = TutorialAction.None,
                    delayBefore = 0.3f,
                    waitForMyTurn = false
                },

                // ===== Step 5: 기지 공격 + 마무리 =====
                new TutorialStep
                {
                    pages = new List<TutorialPage>
                    {
                        TutorialPage.Create(Loc.Get("tut.p4.base"), "tut_base_arrow", Loc.Get("tut.p4.base_title")),
                        TutorialPage.Create(Loc.Get("tut.p4.base_how"), "tut_base_arrow_touch", Loc.Get("tut.p4.base_how_title")),
                        TutorialPage.Create(Loc.Get("tut.p4.base_counter"), "tut_base_arrow_counter", Loc.Get("tut.p4.base_counter_title")),
                        TutorialPage.Create(Loc.Get("tut.p5.go"), "tut_victory", Loc.Get("tut.p5.go_title")),
                    },
                    trigger = TutorialTrigger.Manual,
                    allowedActions = TutorialAction.None,
                    delayBefore = 0.3f,
                    waitForMyTurn = false
                },
            };
        }

        // ==================== 코루틴: 스텝 진행 ====================

        private IEnumerator AdvanceStepCo()
        {
            // Incremented first so each coroutine run handles exactly one step; with six steps,
            // the run that reaches index 6 finishes the tutorial instead.
            _currentStepIndex++;

            if (_currentStepIndex >= _steps.Count)
            {
                CompleteTutorial();
                yield break;
            }

            var step = _steps[_currentStepIndex];
            // Both flags are cleared for the new step so a completion or close left over from the
            // previous step cannot carry over.
            _actionCompleted = false;
            _modalClosed = false;

            Debug.Log($"[Tutorial] Step {_currentStepIndex}: trigger={step.trigger} pages={step.PageCount} mission={step.HasMission}");

            // 1. 스텝 전 딜레이
            yield return new WaitForSeconds(step.delayBefore);

            // 2. 서버 sync 대기 (내 턴 확인)
            if (step.waitForMyTurn && _gm != null)
            {
                // Polls IsMyTurn once per frame; when _gm is null this wait is skipped entirely
                // rather than looping forever.
                Debug.Log($"[Tutorial] Step {_currentStepIndex}: waiting for my turn...");
                while (!IsMyTurn()) yield return null;
                Debug.Log($"[Tutorial] Step {_currentStepIndex}: my turn confirmed");
            }

            // 3. AttackExecuted 트리거: 공격할 대상이 없으면 자동 스킵 → EndTurn으로
            if (step.trigger == TutorialTrigger.AttackExecuted)
            {
                // Both helpers scan board slots 0 to 11. If no own unit can attack or the enemy
                // board is empty, the step object stored in _steps is edited in place: its mission
                // text changes and its trigger becomes TurnEnded, so ending the turn completes it.
                bool hasTarget = HasAttackableUnits() && HasEnemyUnits();
                if (!hasTarget)
                {
                    Debug.Log($"[Tutorial] Step {_currentStepIndex} auto-skip: no targets");
                    step.missionText = Loc.Get("tut.mission.summon_end");
                    step.trigger = TutorialTrigger.TurnEnded;
                    step.highlightTarget = HighlightTarget.None;
                }
            }

            // Fired after the possible rewrite, so listeners reading CurrentStep see the trigger
            // that will actually complete this step.
            OnStepChanged?.Invoke(_currentStepIndex);

            // 4. 페이지 모달 표시
            if (step.HasModal)
            {
                Debug.Log($"[Tutorial] Step {_currentStepIndex}: ShowModal({step.PageCount} pages), overlayUI={(overlayUI != null ? "OK" : "NULL")}");
                // The overlay receives an array copy of the page list together with the step index
                // and total step count.
                var pages = step.pages.ToArray();
                overlayUI?.ShowModal(pages, _currentStepIndex, _steps.Count);

                // Cleared again right before waiting, so a close event raised during the delay or
                // the turn wait does not count for this modal.
                _modalClosed = false;
                while (!_modalClosed)
                    yield return null;

                Debug.Log($"[Tutorial] Step {_currentStepIndex}: modal closed");
                // Short fixed pause between the modal closing and the mission guidance appearing.
                yield return new WaitForSeconds(0.15f);
            }
            else
            {
                Debug.Log($"[Tutorial] Step {_currentStepIndex}: no modal (pages={step.PageCount})");
            }

            // 5. 행동 가이드
            if (step.IsActionStep)
            {
                // 미션 토스트 표시 (하이라이트보다 먼저)
                if (step.HasMission)
                {
                    // The mission toast goes up before the highlight, in the order the player
                    // should read them.
                    overlayUI?.ShowToast(step.missionText);
                }
                
                // 대상 하이라이트
                if (step.highlightTarget != HighlightTarget.None)
                {
                    overlayUI?.ShowHighlight(step.highlightTarget, step.highlightIndex);
                }

                // Cleared once more here, so any matching event that arrived while the modal was
                // open or during the delays is discarded and the player must act after seeing the
                // guidance.
                _actionCompleted = false;

                // 완료 대기
                while (!_actionCompleted)
                    yield return null;

                // Removed as soon as the action completes, before the checkmark delay, so the
                // highlight does not linger over the next step.
                overlayUI?.HideHighlight();

                // 체크마크 표시 후 삭제
                if (step.HasMission)
                {
                    // The toast switches to its completed state and stays for checkmarkDisplayTime
                    // seconds before it is hidden.
                    overlayUI?.CompleteToast();
                    yield return new WaitForSeconds(checkmarkDisplayTime);
                    overlayUI?.HideToast();
                }
            }

            // 다음 스텝
            yield return new WaitForSeconds(stepTransitionDelay);
            // The next step runs in a fresh coroutine; the chain ends only when the index passes
            // the last step and CompleteTutorial runs.
            StartCoroutine(AdvanceStepCo());
        }

        /// <summary>
        /// Marks the tutorial inactive, so IsActionAllowed then permits every action and all
        /// trigger handlers ignore further events.
        /// </summary>
        private void CompleteTutorial()
        {
            _isActive = false;
            overlayUI?.HideAll();
            // Detaches game events here as well as in OnDestroy; removing a handler that is no
            // longer attached does nothing in C#, so running both is harmless.
            UnsubscribeEvents();

            if (overlayUI != null)
                overlayUI.OnModalClosed -= HandleModalClosed;

            OnTutorialCompleted?.Invoke();
            Debug.Log("[Tutorial] Completed!");
        }

        private void HandleModalClosed()
        {
            // Only raises the flag; the wait loop in AdvanceStepCo reacts to it on its next frame.
            _modalClosed = true;
        }

        // ==================== 이벤트 구독 ====================

        private void SubscribeEvents()
        {
            // With no game manager, neither the game events nor the battle state subscription are
            // attached.
            if (_gm == null) return;
            _gm.CardPlayedFx += OnCardPlayed;
            _gm.OnAttackExecuted += OnAttackExecuted;
            _gm.OnBaseAttacked += OnBaseAttacked;
            // The mode listener is attached only if BattleStateManager.Instance already exists
            // when Initialize runs.
            _gm.OnPhaseChanged += OnPhaseChanged;

            // 상대 턴 종료 감지: BSM.OnModeChanged(InputMode.Ready)
            if (BattleStateManager.Instance != null)
                BattleStateManager.Instance.OnModeChanged += OnBSMModeChanged;
        }

        private void UnsubscribeEvents()
        {
            if (_gm == null) return;
            _gm.CardPlayedFx -= OnCardPlayed;
            _gm.OnAttackExecuted -= OnAttackExecuted;
            _gm.OnBaseAttacked -= OnBaseAttacked;
            _gm.OnPhaseChanged -= OnPhaseChanged;

            if (BattleStateManager.Instance != null)
                BattleStateManager.Instance.OnModeChanged -= OnBSMModeChanged;
        }

        private void OnCardPlayed(byte side, byte handIndex, ushort cardId)
        {
            if (!_isActive || _actionCompleted) return;
            // Cards played by the opponent are ignored; only the local side can complete the step.
            if (!IsMyAction(side)) return;

            if (CurrentStep?.trigger == TutorialTrigger.CardPlayed)
            {
                _actionCompleted = true;
                Debug.Log($"[Tutorial] Step {_currentStepIndex} completed: CardPlayed");
            }
        }

        private void OnAttackExecuted(int aSide, int aIdx, int tSide, int tIdx, int dmg, bool killed, int unitType)
        {
            if (!_isActive || _actionCompleted) return;

            // The attacker's side is narrowed to byte so it can be compared with the local side
            // the same way as in OnCardPlayed.
            if (CurrentStep?.trigger == TutorialTrigger.AttackExecuted && IsMyAction((byte)aSide))
            {
                _actionCompleted = true;
                Debug.Log($"[Tutorial] Step {_currentStepIndex} completed: AttackExecuted");
            }
        }

        private void OnBaseAttacked(int aSide, int aIdx, int dmg)
        {
            if (!_isActive || _actionCompleted) return;

            if (CurrentStep?.trigger == TutorialTrigger.BaseAttacked && IsMyAction((byte)aSide))
            {
                _actionCompleted = true;
                Debug.Log($"[Tutorial] Step {_currentStepIndex} completed: BaseAttacked");
            }
        }

        /// <summary>
        /// Completes TurnEnded and EnemyTurnEnd steps when the phase changes to Playing while the
        /// local player is active. A TurnEnded step can therefore finish here or through
        /// NotifyEndTurn, whichever comes first.
        /// </summary>
        private void OnPhaseChanged(BattleNetGameManager.GamePhase phase)
        {
            if (!_isActive || _actionCompleted) return;

            var step = CurrentStep;
            if (step == null) return;

            if (phase == BattleNetGameManager.GamePhase.Playing && IsMyTurn())
            {
                // 상대 턴 종료 감지: TurnEnded 또는 EnemyTurnEnd 트리거
                if (step.trigger == TutorialTrigger.TurnEnded || step.trigger == TutorialTrigger.EnemyTurnEnd)
                {
                    _actionCompleted = true;
                    Debug.Log($"[Tutorial] Step {_currentStepIndex} completed: {step.trigger} (phase)");
                }
            }
        }

        /// <summary>
        /// 상대 턴 종료 감지: BSM.OnModeChanged(InputMode.Ready)
        /// = 입력 가능 상태로 전환
        /// </summary>
        private void OnBSMModeChanged(BattleStateManager.InputMode mode)
        {
            // A second route for EnemyTurnEnd: the input mode switching to Ready completes it,
            // independently of the phase event.
            if (!_isActive || _actionCompleted) return;

            if (CurrentStep?.trigger == TutorialTrigger.EnemyTurnEnd
                && mode == BattleStateManager.InputMode.Ready)
            {
                _actionCompleted = true;
                Debug.Log($"[Tutorial] Step {_currentStepIndex} completed: EnemyTurnEnd (BSM)");
            }
        }

        public void OnManualAdvance()
        {
        }

        /// <summary>카드 선택 통지</summary>
        public void NotifyCardSelected() { }

        /// <summary>카드 선택 해제 통지</summary>
        public void NotifyCardDeselected() { }

        /// <summary>턴 종료 통지</summary>
        public void NotifyEndTurn()
        {
            // Ending the turn completes TurnEnded, CardPlayed and AttackExecuted steps. For
            // example, in step 3 a player who ends the turn without attacking still moves on;
            // Manual and other triggers are unaffected.
            if (!_isActive || _actionCompleted) return;

            var step = CurrentStep;
            switch (step?.trigger)
            {
                case TutorialTrigger.TurnEnded:
                    _actionCompleted = true;
                    Debug.Log($"[Tutorial] Step {_currentStepIndex} completed by EndTurn (was {step?.trigger})");
                    break;
                case TutorialTrigger.CardPlayed:
                case TutorialTrigger.AttackExecuted:
                    // 미션 도중 턴 종료 시에도 스텝 완료 처리
                    _actionCompleted = true;
                    Debug.Log($"[Tutorial] Step {_currentStepIndex} completed by EndTurn (was {step?.trigger})");
                    break;
                default:
                    break;
            }
        }

        /// <summary>현재 스텝의 액션 허용 여부 확인</summary>
        public bool IsActionAllowed(TutorialAction action)
        {
            // Restrictions apply only while a step is current; before start, after completion or
            // with an out-of-range index every action is allowed.
            if (!_isActive) return true;
            var step = CurrentStep;
            if (step == null) return true;
            // A single shared flag is enough, so an action value combining several flags passes if
            // any one of them is in the step's mask.
            return (step.allowedActions & action) != 0;
        }

        private bool IsMyTurn()
        {
            if (_gm == null) return false;
            var mySide = LocalPlayerState.Instance;
            if (mySide == null) return false;
            // A local side of 0 maps to Player0 and any other value to Player1; missing game or
            // local-player state reports false, which keeps a waitForMyTurn step waiting.
            return _gm.ActivePlayer == (mySide.MySide == 0 ? _gm.Player0 : _gm.Player1);
        }

        private bool IsMyAction(byte side)
        {
            var mySide = LocalPlayerState.Instance;
            return mySide != null && side == mySide.MySide;
        }

        private bool HasAttackableUnits()
        {
            if (_gm == null) return false;
            var mySide = LocalPlayerState.Instance;
            if (mySide == null) return false;

            // Checks own board slots 0 to 11 and returns on the first unit the game manager says
            // can attack.
            for (int i = 0; i < 12; i++)
            {
                if (_gm.CanUnitAttack(mySide.MySide, i))
                    return true;
            }
            return false;
        }

        private bool HasEnemyUnits()
        {
            if (_gm == null) return false;
            var mySide = LocalPlayerState.Instance;
            if (mySide == null) return false;

            // Opponent side is the other of 0 and 1: local side 0 checks side 1, and local side 1
            // checks side 0.
            int enemySide = 1 - mySide.MySide;
            for (int i = 0; i < 12; i++)
            {
                if (_gm.IsOccupied(enemySide, i))
                    return true;
            }
            return false;
        }
    }
}
