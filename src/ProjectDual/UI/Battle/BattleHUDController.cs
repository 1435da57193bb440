/*
 * Drives the battle screen's heads-up display. It resolves the network game manager, the local
 * player state and the input state manager, subscribes to their events, and turns hand, energy,
 * turn, base HP and board data into widgets, cell masks and tweens. Startup runs as coroutines
 * that wait for the manager to spawn and sync, then play the coin flip and the mulligan, and only
 * then reveal the hand and enter play. During play, hand-slot clicks and board-cell clicks are
 * routed by the state manager's current selection type into summon, spell, targeting and attack
 * handlers; each sends a request to the game manager and then cancels the selection. Shared flags
 * such as _localSequenceStarted, _isInMulligan, _handRevealed, _pendingDiscardCompact and the
 * subscription flags decide which refreshes run and keep handlers from being added twice. At match
 * end, results and rewards are recorded asynchronously, then a result panel routes the player back
 * to the lobby or into another campaign stage.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Fusion;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;

using ProjectDual.App;
using ProjectDual.Net;
using ProjectDual.Cards;
using ProjectDual.Tutorial;
using ProjectDual.Units;
using ProjectDual.UI;
using ProjectDual.Backend;
using ProjectDual.Audio;
using ProjectDual.Localization;
using ProjectDual.Data;
using ProjectDual.Campaign;
using ProjectDual.Achievement;
using ProjectDual.ActionQueue;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 배틀 HUD 컨트롤러
    /// 
    /// [핵심 원칙]
    /// - BoardView는 "배치/교체"만 함 (카드 로직 0)
    /// - HUD가 Local/Enemy 보드 데이터를 읽어서 HP 표시 갱신
    /// - 카드 1번째 클릭 = 선택
    /// - 카드 2번째 클릭 = 취소 또는 즉시 사용
    /// - 연타/잘못된 동작 방지
    /// </summary>
    public class BattleHUDController : MonoBehaviour
    {
        /// <summary>
        /// Resolved with FindFirstObjectByType in InitCombatMode and in both board binders when the
        /// inspector slot is empty. The HUD forwards enemy-base clicks, attack-mode entry, forced
        /// idle and board views to it, and reads CanClickEnemyBase from it to color the base
        /// button.
        /// </summary>
        [Header("Combat Mode")]
        [SerializeField] private CombatInputController combatController;

        [Header("Unit Info (Combat)")]
        [SerializeField] private UnitSelectionManager unitSelectionManager;
        /// <summary>
        /// No listener is attached to this button in this class, and InitCombatMode hides it at
        /// startup.
        /// </summary>
        [SerializeField] private Button attackModeButton;
        [SerializeField] private TMP_Text attackModeButtonText;
        /// <summary>
        /// Replaced at runtime by BindEnemyBoardView. It receives targetable, attack,
        /// pattern-preview and base-attack masks for the opponent's cells, plus the single-cell
        /// selection used to mark an attack target.
        /// </summary>
        [SerializeField] private BoardWorldView enemyBoardWorldView;
        /// <summary>
        /// Shown by EnterAttackMode and hidden by InitCombatMode and ClearAllSelections, so it is
        /// visible only while an attack selection started from this HUD is open.
        /// </summary>
        [SerializeField] private Button combatCancelButton;
        [Header("Base Attack UI")]
        [SerializeField] private Button enemyBaseButton;
        /// <summary>
        /// Used by RefreshEnemyBaseHighlight as the button's normal color when the base can be
        /// clicked; every other time the normal color is set back to plain white.
        /// </summary>
        [SerializeField] private Color baseAttackableColor = new Color(1f, 0.3f, 0.3f, 0.8f);

        // 전투 모드 이벤트 구독 상태
        private bool _isSubscribedToCombat;

        // 손패 슬라이드 (전투 모드)
        private bool _wasInAttackMode;
        /// <summary>
        /// Captured once by SaveHandOriginalPositions. The slide tweens move relative to these
        /// anchored positions, and ResetHandSlideImmediate snaps back to them.
        /// </summary>
        private Vector2 _handOriginalPos;
        /// <summary>
        /// Same role as _handOriginalPos, but for the opponent's hand, which slides upward instead
        /// of down.
        /// </summary>
        private Vector2 _enemyHandOriginalPos;
        /// <summary>
        /// Latched to true after the first capture, so a later call made mid-slide never records a
        /// displaced position as the resting one. It also keeps ResetHandSlideImmediate from
        /// writing the default zero vector before any capture has happened.
        /// </summary>
        private bool _handPositionsSaved;
        /// <summary>
        /// Each slide method kills the running tween before starting a new one, so two tweens never
        /// drive the same RectTransform at once.
        /// </summary>
        private Tweener _handSlideTween;
        private Tweener _enemyHandSlideTween;
        [Header("Hand Slide Animation (Combat)")]
        [Tooltip("전투 모드 시 손패가 내려가는 거리")]
        [SerializeField] private float handSlideOffset = 200f;
        [Tooltip("적 손패가 올라가는 거리")]
        [SerializeField] private float enemyHandSlideOffset = 100f;
        /// <summary>
        /// Shared by all four slide tweens (mine and the enemy's, down and back), so both hands
        /// move in step.
        /// </summary>
        [SerializeField] private float handSlideDuration = 0.3f;
        [SerializeField] private Ease handSlideEase = Ease.OutQuad;

        // ActionQueue 이벤트 구독
        private ActionVisualizer _actionVisualizer;

        /// <summary>
        /// Any of these three left empty in the inspector is filled by ResolveRefs from
        /// FindFirstObjectByType or the singleton instances. DelayedRefreshCo keeps polling for the
        /// game manager if it spawns late.
        /// </summary>
        [Header("Refs (bind or auto-find)")]
        [SerializeField] private BattleNetGameManager gm;
        [SerializeField] private LocalPlayerState local;
        [SerializeField] private BattleStateManager stateManager;

        /// <summary>
        /// When assigned, it supplies the slot views (see ResolveSlots), and its fan layout, draw,
        /// discard and reveal animations are driven from the hand refresh and the FX handlers.
        /// </summary>
        [SerializeField] private BattleHandView handView;
        /// <summary>
        /// Read only when handView is not assigned; ResolveSlots then uses this inspector array
        /// directly as the slot list.
        /// </summary>
        [SerializeField] private BattleCardView[] handSlotViews;
        /// <summary>
        /// handSlotCount is clamped to 3..10 in ResolveSlots. It caps both the hand refresh loop
        /// and the mulligan spawn loop, so hand indices beyond it are never shown.
        /// </summary>
        [Header("Hand UI")]
        [Range(3, 10)]
        [SerializeField] private int handSlotCount = 10;

        /// <summary>
        /// The opponent's hand shows only card counts. RefreshEnemyHandUI and OnGM_DrawHandFx
        /// activate slots and set their backs, and Awake mirrors its fan layout on the X axis.
        /// </summary>
        [Header("Enemy Hand FX")]
        [SerializeField] private BattleHandView enemyHandView;

        [Header("Discard Pile")]
        [SerializeField] private DiscardPileView discardPileView;

        [Header("Buttons")]
        [SerializeField] private Button endTurnButton;
        /// <summary>
        /// Its text switches between endTurnActiveText and endTurnInactiveText in RefreshTurnUI,
        /// depending on whose turn it is.
        /// </summary>
        [SerializeField] private TMP_Text endTurnButtonText;
        /// <summary>
        /// Its color is either set outright or tweened by the glow loop in UpdateEndTurnButtonGlow.
        /// </summary>
        [SerializeField] private Image endTurnButtonImage;
        [Header("End Turn Button Colors")]
        [SerializeField] private Color endTurnActiveColor = new Color(0.2f, 0.8f, 0.3f, 1f);
        [SerializeField] private Color endTurnActiveGlowColor = new Color(0.4f, 1f, 0.5f, 1f);
        [SerializeField] private Color endTurnInactiveColor = new Color(0.3f, 0.3f, 0.3f, 1f);
        /// <summary>
        /// The inspector value is overwritten in Awake with the localized end-turn string, then
        /// again by InitCombatMode with the attack-mode string in speed mode. OnLocaleChanged makes
        /// the same choice when the language changes.
        /// </summary>
        [SerializeField] private string endTurnActiveText = "End Turn";
        [SerializeField] private string endTurnInactiveText = "Enemy Turn";

        [Header("Board Turn Indicator")]
        [SerializeField] private Image myBoardGlowOverlay;
        [SerializeField] private Color boardActiveColor = new Color(0.3f, 1f, 0.5f, 0.15f);
        [SerializeField] private Color boardInactiveColor = new Color(0f, 0f, 0f, 0f);
        [SerializeField] private float boardGlowFadeDuration = 0.3f;

        [Header("Texts")]
        [SerializeField] private TMP_Text energyText;
        [SerializeField] private TMP_Text turnText;
        [SerializeField] private TMP_Text baseHpText;

        [Header("Board Views")]
        [SerializeField] private BoardWorldView localBoardWorldView;
        [SerializeField] private BoardSelectionManager boardSelectionManager;

        /// <summary>
        /// One image per energy point. RefreshManaSlots shows indices below the energy cap, colors
        /// them filled or empty by current energy, and hides the rest.
        /// </summary>
        [Tooltip("Mana slot images")]
        [SerializeField] private Image[] manaSlots;
        [Tooltip("Mana slot images")]
        [SerializeField] private Color manaFilledColor = new Color(0.2f, 0.6f, 1f, 1f);
        [Tooltip("Mana slot images")]
        [SerializeField] private Color manaEmptyColor = new Color(0.2f, 0.2f, 0.3f, 0.5f);
        [Tooltip("Mana slot images")]
        [SerializeField] private GameObject manaSlotsContainer;

        [Header("Toast")]
        [SerializeField] private CanvasGroup toastGroup;
        [SerializeField] private TMP_Text toastText;
        [SerializeField] private float toastFadeIn = 0.08f;
        [SerializeField] private float toastHold = 0.9f;
        [SerializeField] private float toastFadeOut = 0.12f;

        [Header("Turn Notification Images")]
        [Tooltip("My turn image")]
        [SerializeField] private GameObject playerTurnImage;
        [Tooltip("...")]
        [SerializeField] private GameObject enemyTurnImage;
        [Tooltip("Turn notification duration")]
        [SerializeField] private float turnNotificationDuration = 1f;

        [Header("Turn Timer")]
        [SerializeField] private TurnTimerView turnTimerView;

        [Header("Loading UI")]
        [SerializeField] private GameObject loadingPanel;
        [SerializeField] private Slider loadingBar;
        [SerializeField] private TMP_Text loadingStatusText;

        [Header("Game Start / CoinFlip UI")]
        [Tooltip("...")]
        [SerializeField] private CoinFlipEffect coinFlipEffect;
        [Tooltip("...")]
        [SerializeField] private GameObject coinFlipFirstImage;
        [Tooltip("Second player image")]
        [SerializeField] private GameObject coinFlipSecondImage;
        [Tooltip("...")]
        [SerializeField] private float coinFlipDisplayDuration = 1.8f;

        [Header("Mulligan UI")]
        [Tooltip("Mulligan panel")]
        [SerializeField] private GameObject mulliganPanel;
        [Tooltip("Mulligan confirm button")]
        [SerializeField] private Button mulliganConfirmButton;
        [Tooltip("...")]
        [SerializeField] private TMP_Text mulliganTimerText;
        [Tooltip("Mulligan guide text")]
        [SerializeField] private TMP_Text mulliganGuideText;
        [Tooltip("...")]
        [SerializeField] private Transform mulliganCardRoot;
        [Tooltip("...")]
        [SerializeField] private BattleCardView mulliganCardPrefab;
        /// <summary>
        /// Holds hand indices, not view indices, of cards marked for replacement.
        /// OnMulliganConfirmClicked sends them to the game manager as bytes, and it is cleared
        /// whenever the mulligan view is rebuilt or finished.
        /// </summary>
        private HashSet<int> _mulliganSelectedIndices = new HashSet<int>();
        /// <summary>
        /// Parallel to _mulliganHandIndices: entry i of both lists describes the same spawned card.
        /// SpawnMulliganCards appends to both together, and ClearMulliganCards empties both
        /// together.
        /// </summary>
        private List<BattleCardView> _mulliganCardViews = new List<BattleCardView>();
        private List<int> _mulliganHandIndices = new List<int>();

        [Header("Card Display (통합)")]
        [SerializeField] private UnitInfoCardView cardDisplayView;

        [Header("Hand Card Preview (롱프레스)")]
        [SerializeField] private UnitInfoCardView handCardPreview;

        [Header("Game Result")]
        [SerializeField] private GameResultPanel gameResultPanel;

        [Header("★ Battle Settings")]
        [SerializeField] private Button settingsButton;
        [SerializeField] private BattleSettingsPanel battleSettingsPanel;

        [Header("Player Portraits")]
        [SerializeField] private PlayerPortraitView myPortraitView;
        [SerializeField] private PlayerPortraitView enemyPortraitView;
        // 기존 텍스트 방식 (폴백용)
        [SerializeField] private TMP_Text myNameText;
        /// <summary>
        /// The name texts are filled in SetupPlayerPortraits from MatchContext display names,
        /// alongside the portrait sprites.
        /// </summary>
        [SerializeField] private TMP_Text enemyNameText;

        [Header("Profile Icons")]
        [SerializeField] private ProfileIconDatabaseSO profileIconDatabase;
        /// <summary>
        /// In single-player matches this sprite replaces the opponent portrait when the icon
        /// database has no sprite for the opponent's icon id.
        /// </summary>
        [SerializeField] private Sprite aiDefaultPortrait;

        /// <summary>
        /// Resolved once in ResolveSlots from handView or handSlotViews; every hand refresh and
        /// slot binding goes through this array.
        /// </summary>
        private BattleCardView[] _slots;
        /// <summary>
        /// Holds the running toast so ShowToast can stop it before starting another; only one
        /// ToastCo runs at a time.
        /// </summary>
        private Coroutine _toastCo;
        /// <summary>
        /// A new card-played event stops the previous reveal coroutine, so only the latest played
        /// card finishes its reveal and animation release.
        /// </summary>
        private Coroutine _revealCo;
        private Coroutine _coinFlipCo;
        private bool _isSubscribedToEffectTargeting;
        private bool _isSubscribedToStateManager;
        private bool _isSubscribedToGM;
        private bool _isSubscribedToBoardSelectionManager;

        // 상대 손패 수 캐시 (변화 없으면 갱신 생략)
        private int _lastEnemyHandCount = -1;

        // Hand Preview
        private int _previewedUnitCellIndex = -1;

        // Spell Targeting Preview
        private int _previewedSpellTargetIndex = -1;
        /// <summary>
        /// Paired with _previewedSpellTargetIndex, so ClearSpellTargetPreview clears the selection
        /// on the same board the preview was drawn on.
        /// </summary>
        private BoardSide _previewedSpellTargetSide = BoardSide.Local;
        /// <summary>
        /// Set from the selected card's definition on the first hand-slot click and read by
        /// MeetsSpellTargetCondition. It is reset to Always on deselect, cancel, no-valid-target
        /// and after a card is played.
        /// </summary>
        private EffectCondition _spellTargetCondition = EffectCondition.Always;
        /// <summary>
        /// Threshold compared inclusively against the target's hp or atk; meaningful only while
        /// _spellTargetCondition is not Always.
        /// </summary>
        private int _spellTargetConditionValue;

        // Card click debounce (prevents double-click flicker on card selection)
        private float _lastCardClickTime = -1f;
        /// <summary>
        /// RefreshEnemyHandUI also passes this same value as the duration of the enemy hand layout
        /// animation.
        /// </summary>
        private const float CardClickDebounceTime = 0.15f;

        // Discard 애니메이션 후 손패 정렬 대기 중
        private bool _pendingDiscardCompact;

        // Discard 중인 슬롯 인덱스 (-1 = 없음). RefreshHandUI 덮어쓰기 방지용
        private int _discardingSlotIndex = -1;

        // Mulligan 진행 상황
        private bool _isInMulligan;
        /// <summary>
        /// True once this player's own mulligan is done (or skipped), even while the panel stays up
        /// waiting for the other player. Hand-slot clicks and mulligan card clicks are blocked
        /// while _isInMulligan is true and this is false.
        /// </summary>
        private bool _mulliganDone;
        /// <summary>
        /// Keeps SpawnMulliganCards from starting a second RetrySpawnMulliganCards while one is
        /// running; the retry and HideMulliganUI clear it.
        /// </summary>
        private bool _mulliganRetryRunning;

        // Hand 공개 제어 (서버 동기화 후에만 가시화)
        private bool _handRevealed;
        /// <summary>
        /// When true, the next OnHandChanged reveals the hand instead of doing a normal refresh.
        /// HandRevealTimeoutCo forces the same reveal if no hand data arrives in time.
        /// </summary>
        private bool _pendingHandReveal;
        /// <summary>
        /// Stopped and cleared by DoHandRevealAfterSync, so the timeout cannot reveal a second time
        /// after hand data has already triggered the reveal.
        /// </summary>
        private Coroutine _handRevealTimeoutCo;

        // 게임 시작 시퀀스 진행 중 (코인플립/멀리건)
        private bool _localSequenceStarted = false;

        // The portraits' max HP is set from the first base HP read
        private bool _portraitMaxHpSet;

        // ★ Campaign 결과 캐시
        private StageResult _campaignResult;
        /// <summary>
        /// Kept so the retry handler can restart the same stage after the result panel is shown;
        /// _campaignResult likewise provides NextStageId for the next-stage handler.
        /// </summary>
        private string _campaignStageId;

        // Turn UI Effects
        private Tween _endTurnGlowTween;
        /// <summary>
        /// The glow loop runs forever (-1 loops) until killed, so it is killed before every restyle
        /// of the button and in OnDestroy.
        /// </summary>
        private Tween _boardGlowTween;
        /// <summary>
        /// Lets ShowTurnNotification stop an older notification before starting a new one; the
        /// coroutine nulls it when it finishes.
        /// </summary>
        private Coroutine _turnNotificationCo;

        // Card Click Debounce
        private float _lastClickTime;

        // 더블 클릭 감지 (보드 카드 직접 공격용)
        [Header("Input Settings")]
        [SerializeField] private float doubleClickThreshold = 0.3f;
        /// <summary>
        /// Together with _lastClickTime, these record the previous enemy-cell click for
        /// CheckDoubleClick; -1 means no earlier click.
        /// </summary>
        private int _lastClickedCell = -1;
        private int _lastClickedSide = -1;

        // 스펠 패턴 프리뷰 상태
        private int _spellPreviewCell = -1;
        /// <summary>
        /// Set by ShowPatternPreview and reset by ClearSpellPatternPreview. A second click on the
        /// same cell and side while _patternPreviewActive is true is what executes a pattern card
        /// instead of redrawing the preview.
        /// </summary>
        private int _spellPreviewSide = -1;
        private bool _patternPreviewActive;

        /// <summary>
        /// Runs last in Awake, after the localized button texts are assigned, so the speed-mode
        /// label below overrides the end-turn label. It wires the base and cancel buttons, captures
        /// the hands' resting positions and draws the first HP values.
        /// </summary>
        private void InitCombatMode()
        {
            if (combatController == null)
            {
                // Only fills the reference when the inspector slot is empty; BindBoardView and
                // BindEnemyBoardView do the same lookup if this one finds nothing.
                combatController = FindFirstObjectByType<CombatInputController>();
            }

            if (attackModeButton != null)
            {
                attackModeButton.gameObject.SetActive(false); // 비활성 상태로 시작
            }

            // ★ Speed 모드: End Turn 버튼 텍스트를 "Attack" 으로 변경
            if (MatchContext.IsSpeedMode)
            {
                // In speed mode the active end-turn label uses the attack-mode string. Because
                // Awake assigned the end-turn string just before this call, this assignment is the
                // one that sticks.
                endTurnActiveText = Loc.Get("battle.btn.attack_mode");
            }

            // 상대 본진 버튼
            if (enemyBaseButton != null)
            {
                enemyBaseButton.onClick.AddListener(OnEnemyBaseButtonClicked);
            }

            // 전투 모드 취소 버튼
            if (combatCancelButton != null)
            {
                combatCancelButton.onClick.AddListener(OnCombatCancelButtonClicked);
                // Starts hidden; EnterAttackMode shows it and ClearAllSelections hides it again.
                combatCancelButton.gameObject.SetActive(false);
            }

            // 손패 원본 위치 저장
            SaveHandOriginalPositions();

            // Awake resolved references just before, so if the local player state exists, the
            // portraits get their first HP values here; otherwise the method returns without doing
            // anything.
            RefreshBaseHpUI_Split();
        }

        /// <summary>
        /// 손패 원본 위치 저장 (슬라이드 복귀용)
        /// </summary>
        private void SaveHandOriginalPositions()
        {
            // Captures only once. Later calls, including the one at the start of every
            // SlideHandsForCombat, keep the first recorded positions.
            if (_handPositionsSaved) return;

            if (handView != null)
            {
                var rt = handView.GetComponent<RectTransform>();
                if (rt != null)
                    _handOriginalPos = rt.anchoredPosition;
            }

            if (enemyHandView != null)
            {
                var rt = enemyHandView.GetComponent<RectTransform>();
                if (rt != null)
                    _enemyHandOriginalPos = rt.anchoredPosition;
            }

            _handPositionsSaved = true;
        }

        /// <summary>
        /// 전투 모드 취소 버튼 클릭
        /// </summary>
        private void OnCombatCancelButtonClicked()
        {
            Debug.Log("[HUD/Combat] Cancel button clicked");
            // Cancelling here goes through the full ClearAllSelections path, so the combat
            // controller is forced idle and all board masks and selections are cleared, not just
            // the attack.
            ClearAllSelections();
        }

        /// <summary>
        /// 상대 본진 버튼 클릭 (공격 가능한 유닛이 선택된 상태에서)
        /// </summary>
        private void OnEnemyBaseButtonClicked()
        {
            Debug.Log("[HUD/Combat] Enemy base button clicked");

            // 스킬 타겟 지정 중이면 (EnemyUnitOrBase) → base target(255)
            if (stateManager != null)
            {
                // While a card is targeting with the EnemyUnitOrBase filter, the base button acts
                // like a click on the enemy portrait, which sends the base as the target. In every
                // other state the click goes to the combat controller as an attack on the base.
                var sel = stateManager.Selection;
                if (sel.Type == SelectionType.Targeting && sel.TargetFilter == TargetFilter.EnemyUnitOrBase)
                {
                    OnEnemyPortraitClicked();
                    return;
                }
            }

            // 기존: 공격 실행
            combatController?.OnEnemyBaseClicked();
        }

        /// <summary>
        /// Base HP UI 갱신 - 내 HP / 상대 HP 분리
        /// </summary>
        private void RefreshBaseHpUI_Split()
        {
            // Both HP values are read from the local player state, not from the event arguments,
            // so any caller gets the current numbers.
            if (local == null) return;

            int myHp = local.MyBaseHP;
            int enemyHp = local.EnemyBaseHP;

            // The first HP read above 0 is each base's HP at the match start: the portraits' max.
            if (!_portraitMaxHpSet && myHp > 0)
            {
                // The latch makes the max HP apply once per HUD instance. Only myHp is checked, so
                // the enemy max is taken from the same read. Example: a first read of 24/24 sets
                // both maxima to 24, and a later read of 18 shows 18 out of 24.
                _portraitMaxHpSet = true;
                if (myPortraitView != null) myPortraitView.SetMaxHp(myHp);
                if (enemyPortraitView != null) enemyPortraitView.SetMaxHp(enemyHp);
            }

            // 초상화 시스템 업데이트
            if (myPortraitView != null)
                myPortraitView.SetHp(myHp);
            // Each portrait receives its side's value on every refresh; the enemy base button
            // highlight is then recomputed, since targeting or attacker changes may have changed
            // whether the base can be clicked.
            if (enemyPortraitView != null)
                enemyPortraitView.SetHp(enemyHp);

            // 상대 본진 버튼 하이라이트 갱신
            RefreshEnemyBaseHighlight();
        }

        /// <summary>
        /// 상대 본진 버튼 하이라이트 갱신
        /// </summary>
        private void RefreshEnemyBaseHighlight()
        {
            // Sets only the normal color of the base button; interactability is left alone, so the
            // button can always be clicked and OnEnemyBaseButtonClicked decides what happens.
            if (enemyBaseButton == null) return;

            // canAttack is true when the combat controller reports the base as clickable, or when
            // a card is targeting with EnemyUnitOrBase (checked only if the first test failed).
            bool canAttack = combatController != null && combatController.CanClickEnemyBase();

            // 스킬 타겟 지정 중이면 (EnemyUnitOrBase) → 하이라이트 활성화
            if (!canAttack && stateManager != null)
            {
                var sel = stateManager.Selection;
                if (sel.Type == SelectionType.Targeting && sel.TargetFilter == TargetFilter.EnemyUnitOrBase)
                {
                    canAttack = true;
                }
            }

            // ColorBlock is a struct, so the copy is changed and then assigned back; changing
            // normalColor on the copy alone would not reach the button.
            var colors = enemyBaseButton.colors;
            colors.normalColor = canAttack ? baseAttackableColor : Color.white;
            enemyBaseButton.colors = colors;
        }

        /// <summary>
        /// 전투 모드 이벤트 구독
        /// </summary>
        private void BindCombatModeEvents()
        {
            // The flag keeps this handler from being added twice, since SubscribeToEvents runs
            // from OnEnable, DelayedRefreshCo and Bind.
            if (!_isSubscribedToCombat && combatController != null)
            {
                combatController.OnAttackerSelected += OnCombatAttackerSelected;
                _isSubscribedToCombat = true;
            }
        }

        /// <summary>
        /// 전투 모드 이벤트 해제
        /// </summary>
        private void UnbindCombatModeEvents()
        {
            // If the combat controller reference has become null, the flag stays true and the
            // handler is not removed.
            if (_isSubscribedToCombat && combatController != null)
            {
                combatController.OnAttackerSelected -= OnCombatAttackerSelected;
                _isSubscribedToCombat = false;
            }
        }

        /// <summary>
        /// 모든 선택 해제
        /// </summary>
        private void ClearAllSelections()
        {
            // Cancels the state manager's action first, so the hand refresh at the end already
            // sees no selection. It then clears the spell preview, the card view, the combat
            // controller and both boards' attack, pattern and selection state, and hides the
            // cancel button.
            if (stateManager == null) return;

            // BattleStateManager 리셋 (손패 + 전투 모두)
            stateManager.CancelCurrentAction();

            _previewedUnitCellIndex = -1;

            // 스펠 preview 정리
            ClearSpellTargetPreview();

            // UI 정리
            unitSelectionManager?.HideCardView();
            // ForceIdle on the combat controller keeps its own attack state in step with the
            // cancelled state-manager selection.
            combatController?.ForceIdle();

            // Both boards get the same three clears. Targetable masks are not touched here;
            // OnStateManager_SelectionChanged clears them when the cancelled selection has no
            // mask.
            if (enemyBoardWorldView != null)
            {
                enemyBoardWorldView.ClearAttackTargetMask();
                enemyBoardWorldView.ClearPatternPreviewMask();
                enemyBoardWorldView.ClearSelection();
            }
            if (localBoardWorldView != null)
            {
                localBoardWorldView.ClearAttackTargetMask();
                localBoardWorldView.ClearPatternPreviewMask();
                localBoardWorldView.ClearSelection();
            }

            if (combatCancelButton != null)
            {
                combatCancelButton.gameObject.SetActive(false);
            }

            RefreshAttackModeButton();
            // The hand is redrawn after the cancel so card selection highlights and
            // interactability reflect the cleared state.
            RefreshHandUI();

            Debug.Log("[HUD/Combat] ClearAllSelections completed");
        }

        /// <summary>
        /// 공격 모드 진입 (손패에서 공격 모드로 전환)
        /// </summary>
        public void EnterAttackMode()
        {
            // Four guards in order: a state manager must exist, it must be my turn, the input mode
            // must be Ready, and attack mode must not already be active. Only then is the current
            // card action cancelled and combat mode started.
            if (stateManager == null) return;

            // 1. 내 턴이 아니면 return
            if (!stateManager.IsMyTurn)
            {
                Debug.Log("[HUD/Combat] EnterAttackMode blocked - not my turn");
                return;
            }

            // 2. Ready 모드가 아니면 (Resolving/Animating) return
            if (stateManager.CurrentMode != BattleStateManager.InputMode.Ready)
            {
                Debug.Log($"[HUD/Combat] EnterAttackMode blocked - not Ready ({stateManager.CurrentMode})");
                return;
            }

            // 3. 이미 공격 모드면 return
            if (stateManager.Selection.Type == SelectionType.AttackReady)
            {
                Debug.Log("[HUD/Combat] Already in AttackReady");
                return;
            }

            // 4. 손패 선택 해제(기존 모드 정리)
            stateManager.CancelCurrentAction();

            // 5. 보드 하이라이트 정리
            localBoardWorldView?.ClearTargetableMask();
            // Both boards lose their targetable masks and selections before combat mode starts, so
            // card targeting highlights do not linger under the attack highlights.
            localBoardWorldView?.ClearSelection();
            enemyBoardWorldView?.ClearTargetableMask();
            enemyBoardWorldView?.ClearSelection();

            // 6. 전투 모드 시작
            combatController?.EnterCombatMode();

            // 7. 취소 버튼 표시
            if (combatCancelButton != null)
            {
                // Shown only after the guards passed, so a blocked entry never shows a cancel
                // button.
                combatCancelButton.gameObject.SetActive(true);
            }

            // 8. UI 갱신
            RefreshAttackModeButton();
            // The hand is redrawn because cancelling the card action may have deselected a hand
            // card.
            RefreshHandUI();

            Debug.Log("[HUD/Combat] EnterAttackMode completed");
        }

        /// <summary>
        /// 공격 모드 토글 (버튼 클릭 시)
        /// </summary>
        private void ToggleAttackMode()
        {
            // Having an attacker chosen counts as attack mode just like AttackReady does, so the
            // toggle cancels both; otherwise it goes through all of EnterAttackMode's guards.
            if (stateManager == null) return;

            if (stateManager.Selection.Type == SelectionType.AttackReady || stateManager.Selection.HasAttacker)
            {
                ClearAllSelections();
            }
            else
            {
                EnterAttackMode();
            }
        }

        /// <summary>
        /// 카드 선택 모드로 전환 (외부에서 호출 가능)
        /// </summary>
        public void SwitchToCardMode()
        {
            // Public entry that drops every selection, including any attack in progress, and
            // returns the HUD to card-selection state.
            ClearAllSelections();
        }

        /// <summary>
        /// 전투 모드로 전환 (외부에서 호출 가능)
        /// </summary>
        public void SwitchToCombatMode()
        {
            // Public entry with the same guards as EnterAttackMode: not my turn, not Ready, or
            // already in AttackReady makes it a no-op.
            EnterAttackMode();
        }

        /// <summary>
        /// 공격 모드 버튼 클릭
        /// </summary>
        private void OnAttackModeButtonClicked()
        {
            // Both the turn check and the animation lock are tested before the toggle, so a click
            // during an animation does nothing at all.
            if (stateManager == null || !stateManager.IsMyTurn) return;
            if (stateManager.IsAnimationLocked) return;

            ToggleAttackMode();
        }

        // 공격 모드 버튼 표시는 사용하지 않음
        private void RefreshAttackModeButton()
        {
        }

        /// <summary>
        /// Subscribed through BindCombatModeEvents. When the combat controller picks an attacker,
        /// the base button color is recomputed so it follows the new attacker.
        /// </summary>
        private void OnCombatAttackerSelected(int attackerIndex)
        {
            RefreshAttackModeButton();
            RefreshEnemyBaseHighlight();
        }

        /// <summary>
        /// 턴 변경 시 전투 모드 시각 효과 리셋
        /// </summary>
        private void OnMyTurnChangedCombat(bool isMyTurn)
        {
            // The selection is cleared only when the turn passes to the opponent. The hand slide
            // reset, portrait emphasis and actionable refresh run for both directions.
            if (!isMyTurn)
            {
                ClearAllSelections();
            }

            // Snaps both hands straight back to rest and clears the slide state, so a hand never
            // stays lowered into the next turn.
            ResetHandSlideImmediate();
            RefreshAttackModeButton();

            // ★ 초상화 하단 "Your Turn" 강조
            if (myPortraitView != null)
                myPortraitView.SetMyTurn(isMyTurn);
            // The two portraits always get opposite flags: the enemy's emphasis is on exactly when
            // mine is off.
            if (enemyPortraitView != null)
                enemyPortraitView.SetMyTurn(!isMyTurn);

            // Charge 유닛 actionable 갱신
            RefreshActionableUnitsOnTurnChange(isMyTurn);
        }

        /// <summary>
        /// 턴이 바뀔 때 유닛의 actionable 상태를 갱신합니다.
        /// </summary>
        private void RefreshActionableUnitsOnTurnChange(bool isMyTurn)
        {
            // Falls back to side 0 when the state manager is missing. The local board's actionable
            // state follows the turn, while the enemy board's is always cleared.
            int localSide = stateManager?.MySide ?? 0;

            // Local 보드 → isMyTurn과 연동
            if (localBoardWorldView != null && gm != null)
            {
                // The game manager must exist too, since the board reads unit state from it to
                // decide which units can still act.
                localBoardWorldView.RefreshActionableUnits(gm, isMyTurn, localSide);
            }

            // Enemy 보드 → 항상 해제
            if (enemyBoardWorldView != null)
            {
                enemyBoardWorldView.ClearActionableUnits();
            }

            Debug.Log($"[HUD/Combat] RefreshActionableUnits: isMyTurn={isMyTurn}, localSide={localSide}");
        }

        /// <summary>
        /// 손패 카드 선택 시 전투 모드 해제
        /// </summary>
        private void EnsureCardModeOnCardSelection()
        {
            // Called before a hand-card click is processed, so picking a card drops any chosen
            // attacker even if the click is rejected later.
            if (stateManager != null && stateManager.Selection.HasAttacker)
            {
                stateManager.CancelCurrentAction();
            }
        }

        /// <summary>
        /// 공격 실행 후 처리
        /// </summary>
        public void OnAttackExecuted(int attackerIndex)
        {
            // 공격한 유닛의 actionable 상태 즉시 갱신 (공격권 1회 소모)
            if (localBoardWorldView != null && gm != null && stateManager != null)
            {
                // Refreshes just the attacker's cell, using the current turn, so its actionable
                // mark drops after the attack without redrawing the whole board.
                int localSide = stateManager.MySide;
                localBoardWorldView.RefreshUnitActionable(gm, attackerIndex, stateManager.IsMyTurn, localSide);
            }
        }

        // Hook call (when Battle scene binds View)
        public void BindBoardView(BoardWorldView view)
        {
            // Replaces the local board view, passes it to the combat controller (looked up if
            // still empty), then subscribes to ActionVisualizer events; only this binder does that
            // subscription.
            if (view == null) return;

            // 뷰어 자신의 보드를 바인딩
            localBoardWorldView = view;

            // A null view returns early above, so a failed bind keeps the previous view and
            // subscriptions unchanged.
            if (combatController == null)
                combatController = FindFirstObjectByType<CombatInputController>();

            combatController?.SetLocalBoardView(view);
            Debug.Log($"[HUD/Combat] BindBoardView: {view.name}");

            // ActionQueue 이벤트 구독
            SubscribeToVisualizerEvents();
        }

        // Enemy Board View bind
        public void BindEnemyBoardView(BoardWorldView view)
        {
            // Mirror of BindBoardView for the opponent's board; it does not subscribe to
            // visualizer events.
            if (view == null) return;

            enemyBoardWorldView = view;

            if (combatController == null)
                combatController = FindFirstObjectByType<CombatInputController>();

            combatController?.SetEnemyBoardView(view);
            Debug.Log($"[HUD/Combat] BindEnemyBoardView: {view.name}");
        }

        /// <summary>
        /// ActionVisualizer의 OnUnitSpawned/OnAttackCompleted 이벤트 구독
        /// </summary>
        private void SubscribeToVisualizerEvents()
        {
            // _actionVisualizer doubles as the subscribed flag. If no visualizer is found it stays
            // null, so the next BindBoardView tries again.
            if (_actionVisualizer != null) return; // 이미 구독됨

            _actionVisualizer = FindFirstObjectByType<ActionVisualizer>();
            if (_actionVisualizer != null)
            {
                _actionVisualizer.OnUnitSpawned += OnVisualizerUnitSpawned;
                _actionVisualizer.OnAttackCompleted += OnVisualizerAttackCompleted;
                Debug.Log("[HUD/Combat] Subscribed to ActionVisualizer events");
            }
        }

        /// <summary>
        /// ActionVisualizer 이벤트 구독 해제
        /// </summary>
        private void UnsubscribeFromVisualizerEvents()
        {
            // Nulling the reference after removing the handlers lets a later BindBoardView
            // subscribe again, for example after OnDisable and OnEnable.
            if (_actionVisualizer != null)
            {
                _actionVisualizer.OnUnitSpawned -= OnVisualizerUnitSpawned;
                _actionVisualizer.OnAttackCompleted -= OnVisualizerAttackCompleted;
                _actionVisualizer = null;
            }
        }

        /// <summary>
        /// ActionVisualizer.OnUnitSpawned 핸들러
        /// Charge 유닛 소환 시 actionable 상태 갱신
        /// </summary>
        private void OnVisualizerUnitSpawned(int side, int cellIndex, int unitType)
        {
            // Reacts only to spawns on my side during my turn, and only for units whose type has
            // Charge; those are marked actionable right away.
            if (gm == null || stateManager == null) return;

            int localSide = stateManager.MySide;
            bool isLocalSide = (side == localSide);
            bool isMyTurn = stateManager.IsMyTurn;

            // Spawns on the opponent's side return here, so the enemy board's actionable state is
            // left to the turn-change refresh that clears it.
            if (!isLocalSide) return; // 상대 보드는 무시

            // Charge 유닛이면 actionable 상태 설정 (내 턴일 때만)
            if (isMyTurn && UnitContent.HasCharge(unitType) && localBoardWorldView != null)
            {
                // Passes true for the turn flag because isMyTurn was already checked in the
                // condition above.
                localBoardWorldView.RefreshUnitActionable(gm, cellIndex, true, localSide);
                Debug.Log($"[HUD/Combat] Charge unit spawned - Actionable: side={side} cell={cellIndex}");
            }
        }

        /// <summary>
        /// ActionVisualizer.OnAttackCompleted 핸들러
        /// 공격 완료 후 공격 유닛의 actionable 상태 갱신
        /// </summary>
        private void OnVisualizerAttackCompleted(int attackerSide, int attackerIndex)
        {
            // Refreshes the attacking cell on my side with the current turn flag, so a unit that
            // has used its attack loses its actionable mark.
            if (gm == null || stateManager == null) return;

            int localSide = stateManager.MySide;
            bool isLocalSide = (attackerSide == localSide);

            // Attacks by the opponent's units return here; their board is not refreshed.
            if (!isLocalSide) return; // 상대 보드는 무시

            // 공격한 유닛의 actionable 상태 즉시 갱신 (공격권 소모)
            if (localBoardWorldView != null)
            {
                localBoardWorldView.RefreshUnitActionable(gm, attackerIndex, stateManager.IsMyTurn, localSide);
                Debug.Log($"[HUD/Combat] Attack completed - RefreshActionable: cell={attackerIndex}");
            }
        }

        /// <summary>
        /// 전투 모드 상태 변화에 따른 손패 슬라이드
        /// </summary>
        private void UpdateHandSlideForCombatMode()
        {
            // Called on every selection change but acts only on edges. Example: None → AttackReady
            // slides the hands; AttackReady → attacker chosen stays in attack mode and does
            // nothing; attacker chosen → None slides them back.
            bool inAttackMode = IsInAttackMode();

            // 상태 변화 감지
            if (inAttackMode != _wasInAttackMode)
            {
                _wasInAttackMode = inAttackMode;

                if (inAttackMode)
                {
                    SlideHandsForCombat();
                }
                else
                {
                    SlideHandsToOriginal();
                }
            }
        }

        /// <summary>
        /// 전투 모드 진입 시 손패 슬라이드
        /// </summary>
        private void SlideHandsForCombat()
        {
            // Captures the resting positions if InitCombatMode could not; once captured, the call
            // does nothing.
            SaveHandOriginalPositions();

            // 내 손패: 아래로
            if (handView != null)
            {
                var rt = handView.GetComponent<RectTransform>();
                if (rt != null)
                {
                    _handSlideTween?.Kill();
                    // With the defaults, my hand moves to 200 units below its resting position and
                    // the enemy hand to 100 above, both over 0.3 s with OutQuad.
                    Vector2 targetPos = _handOriginalPos + new Vector2(0f, -handSlideOffset);
                    _handSlideTween = rt.DOAnchorPos(targetPos, handSlideDuration).SetEase(handSlideEase);
                }
            }

            // 적 손패: 위로
            if (enemyHandView != null)
            {
                var rt = enemyHandView.GetComponent<RectTransform>();
                if (rt != null)
                {
                    _enemyHandSlideTween?.Kill();
                    Vector2 targetPos = _enemyHandOriginalPos + new Vector2(0f, enemyHandSlideOffset);
                    _enemyHandSlideTween = rt.DOAnchorPos(targetPos, handSlideDuration).SetEase(handSlideEase);
                }
            }

            Debug.Log("[HUD/Combat] Hands sliding for combat mode");
        }

        /// <summary>
        /// 카드 모드 복귀 시 손패 슬라이드
        /// </summary>
        private void SlideHandsToOriginal()
        {
            // 내 손패: 원위치
            if (handView != null)
            {
                var rt = handView.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // Killing first means a return started mid-slide tweens from wherever the hand
                    // currently is, back to rest.
                    _handSlideTween?.Kill();
                    _handSlideTween = rt.DOAnchorPos(_handOriginalPos, handSlideDuration).SetEase(handSlideEase);
                }
            }

            // 적 손패: 원위치
            if (enemyHandView != null)
            {
                var rt = enemyHandView.GetComponent<RectTransform>();
                if (rt != null)
                {
                    _enemyHandSlideTween?.Kill();
                    _enemyHandSlideTween = rt.DOAnchorPos(_enemyHandOriginalPos, handSlideDuration).SetEase(handSlideEase);
                }
            }

            Debug.Log("[HUD/Combat] Hands sliding back to original");
        }

        /// <summary>
        /// 손패 슬라이드 즉시 리셋 (턴 변경 시)
        /// </summary>
        private void ResetHandSlideImmediate()
        {
            // Clearing _wasInAttackMode makes the next selection change into attack mode count as
            // a change, so the hands slide again on the new turn.
            _wasInAttackMode = false;

            _handSlideTween?.Kill();
            _enemyHandSlideTween?.Kill();

            // Both snaps depend on _handPositionsSaved, so a hand is never moved to a default zero
            // position before a capture has happened.
            if (handView != null && _handPositionsSaved)
            {
                var rt = handView.GetComponent<RectTransform>();
                if (rt != null)
                    rt.anchoredPosition = _handOriginalPos;
            }

            if (enemyHandView != null && _handPositionsSaved)
            {
                var rt = enemyHandView.GetComponent<RectTransform>();
                if (rt != null)
                    rt.anchoredPosition = _enemyHandOriginalPos;
            }
        }

        /// <summary>
        /// 현재 공격 모드 상태 확인
        /// </summary>
        private bool IsInAttackMode()
        {
            // Same test ToggleAttackMode uses: AttackReady or any selection that already holds an
            // attacker.
            if (stateManager == null) return false;
            return stateManager.Selection.Type == SelectionType.AttackReady || stateManager.Selection.HasAttacker;
        }

        /// <summary>
        /// Order matters: the loading panel shows first, references and slots are resolved before
        /// slots are bound, the localized texts are set before InitCombatMode may replace the
        /// active one for speed mode, and the settings panel events are subscribed last.
        /// </summary>
        private void Awake()
        {
            if (loadingPanel != null)
            {
                // Shown at once so nothing behind it is visible until the startup coroutines have
                // found and synced the game manager.
                loadingPanel.SetActive(true);
            }
            ResolveRefs();
            // Slots are resolved and deactivated here, before binding, so the loop below always
            // sees the final slot array.
            ResolveSlots();

            if (endTurnButton != null) endTurnButton.onClick.AddListener(OnEndTurnClicked);
            if (mulliganConfirmButton != null) mulliganConfirmButton.onClick.AddListener(OnMulliganConfirmClicked);

            // Hand slots
            if (_slots != null)
            {
                for (int i = 0; i < _slots.Length; i++)
                {
                    int slotIndex = i;
                    // Each slot learns its own index, so its click, long-press and release
                    // callbacks report which hand index was touched. RefreshHandUI binds them
                    // again on every redraw of an occupied slot.
                    _slots[i].Bind(slotIndex, OnHandSlotClicked, OnHandSlotLongPress, OnHandSlotLongPressRelease);
                }
            }

            // toast
            if (toastGroup != null)
            {
                // Alpha and active state both start at zero/off, so the first FadeCanvasGroup
                // always begins from a hidden group.
                toastGroup.alpha = 0f;
                toastGroup.gameObject.SetActive(false);
            }

            // Languages
            endTurnActiveText = Loc.Get("battle.btn.end_turn");
            endTurnInactiveText = Loc.Get("battle.btn.enemy_turn");

            // turn image
            if (playerTurnImage) playerTurnImage.SetActive(false);
            if (enemyTurnImage) enemyTurnImage.SetActive(false);

            // ★ 적 손패 좌우 반전
            if (enemyHandView != null && enemyHandView.FanLayout != null)
            {
                // The enemy hand's fan is mirrored on the X axis so it reads as the opposite
                // player's hand.
                enemyHandView.FanLayout.MirrorX = true;
            }

            // 2.5D 전투 모드 초기화
            InitCombatMode();

            // Battle Settings
            if (settingsButton != null)
                settingsButton.onClick.AddListener(OnSettingsButtonClicked);

            // These three handlers are removed in OnDestroy, not in OnDisable, so they stay
            // attached across disable and enable.
            if (battleSettingsPanel != null)
            {
                battleSettingsPanel.OnSurrenderConfirmed += OnBattleSurrender;
                battleSettingsPanel.OnCampaignForfeitConfirmed += OnBattleCampaignForfeit;
                battleSettingsPanel.OnLeaveConfirmed += OnBattleLeave;
            }
        }

        /// <summary>
        /// Update()에서 TurnTimer 갱신
        /// </summary>
        private void Update()
        {
            // Runs every frame; the timer call returns quietly until the game manager and its
            // runner exist.
            UpdateTurnTimer();
        }

        private void OnEnable()
        {
            // Resolves, subscribes and refreshes with whatever exists now, then starts
            // DelayedRefreshCo to repeat this once a late-spawning game manager is found and
            // synced.
            ResolveRefs();
            SubscribeToEvents();
            RefreshAll();
            // Removed again in OnDisable, so the two calls stay paired.
            LocaleManager.OnLocaleChanged += OnLocaleChanged;

            StartCoroutine(DelayedRefreshCo());
        }

        /// <summary>
        /// GM이 늦게 스폰될 수 있으니 잠깐 대기 후 새로고침
        /// </summary>
        private IEnumerator DelayedRefreshCo()
        {
            // ★ 로딩 UI 즉시 표시 (게임 준비 중)
            ShowLoadingUI("Loading...", 0f);

            // Phase 1: GM 스폰 대기 (최대 10초)
            float timeout = 10f;
            // The loading bar moves through fixed bands: 0–0.3 while finding the manager, 0.3–0.6
            // while it spawns, 0.6–0.9 while both players are assigned, then 0.9 and 1.0. Example:
            // 5 s into the 10 s first phase the bar reads 0.5 × 0.3 = 0.15.
            float elapsed = 0f;

            // The lookup repeats every frame after the first wait, so a manager that appears
            // within the 10 s is picked up the next frame.
            while (gm == null && elapsed < timeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
                UpdateLoadingUI("Loading...", Mathf.Clamp01(elapsed / timeout) * 0.3f);

                // 아직 못 찾았으면 다시 시도
                if (gm == null)
                {
                    gm = FindFirstObjectByType<BattleNetGameManager>();
                }
            }

            // Failure path: the bar drops to 0, the error is logged and the panel stays up 2 s
            // before hiding; the coroutine then stops and the start sequence never runs.
            if (gm == null)
            {
                UpdateLoadingUI("Loading...", 0f);
                Debug.LogError("[HUD] GM not found after timeout!");
                yield return new WaitForSeconds(2f);
                HideLoadingUI();
                yield break;
            }

            // Phase 2: 네트워크 동기화 대기
            UpdateLoadingUI("Loading...", 0.3f);
            elapsed = 0f;
            // Waits for the network spawn flag with a fresh 10 s budget; timing out takes the same
            // 2 s failure path as a missing manager.
            while (!gm.IsNetSpawned && elapsed < timeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
                UpdateLoadingUI("Loading...", 0.3f + Mathf.Clamp01(elapsed / timeout) * 0.3f);
            }

            if (!gm.IsNetSpawned)
            {
                UpdateLoadingUI("Loading...", 0.3f);
                Debug.LogError("[HUD] GM not spawned after timeout!");
                yield return new WaitForSeconds(2f);
                HideLoadingUI();
                yield break;
            }

            // Phase 3: Player 정보 대기 (최대 5초)
            UpdateLoadingUI("Loading...", 0.6f);
            elapsed = 0f;
            float playerTimeout = 5f;
            // The player wait has its own 5 s budget and no failure exit; after it, the coroutine
            // continues even if one player is still PlayerRef.None.
            while ((gm.Player0 == PlayerRef.None || gm.Player1 == PlayerRef.None) && elapsed < playerTimeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
                UpdateLoadingUI("Loading...", 0.6f + Mathf.Clamp01(elapsed / playerTimeout) * 0.3f);
            }

            // Phase 4: 스테이트 매니저 & 로컬 플레이어 확인
            UpdateLoadingUI("Loading...", 0.9f);
            // The state manager and local player state are fetched from their singletons here, in
            // case they did not exist when OnEnable ran.
            if (stateManager == null)
            {
                stateManager = BattleStateManager.Instance;
            }

            if (local == null)
            {
                local = LocalPlayerState.Instance;
            }

            // Subscribing again picks up managers found during the waits; the flags and the
            // remove-then-add pairs keep existing handlers from being added twice.
            SubscribeToEvents();
            RefreshAll();

            UpdateLoadingUI("Loading...", 1f);
            yield return new WaitForSeconds(0.3f);

            // ★ 로딩 UI 숨기기
            HideLoadingUI();

            // Only Loading, Setup, Mulligan and Playing get a branch here; any other phase leaves
            // the start to OnGM_PhaseChanged and the mulligan events.
            if (gm != null && gm.IsNetSpawned)
            {
                var phase = gm.CurrentPhase;
                Debug.Log($"[HUD] DelayedRefresh: Phase={phase}, FirstPlayerSide={gm.FirstPlayerSide}, mySide={local?.MySide}");

                switch (phase)
                {
                    // Still loading: WaitForGameStartPhase polls for Setup, Mulligan or Playing
                    // and starts the matching path.
                    case BattleNetGameManager.GamePhase.Loading:
                        // 아직 Loading이면 Setup/Mulligan 전환까지 대기 후 시작
                        Debug.Log($"[HUD] Phase is Loading, waiting for Setup/Mulligan...");
                        StartCoroutine(WaitForGameStartPhase());
                        break;

                    case BattleNetGameManager.GamePhase.Setup:
                    case BattleNetGameManager.GamePhase.Mulligan:
                        // 이미 시작됨
                        StartCoroutine(LocalGameStartSequence());
                        break;

                    // Joining during Playing skips the coin flip and mulligan entirely: the
                    // mulligan panel is hidden, portraits are set and the hand is revealed
                    // directly.
                    case BattleNetGameManager.GamePhase.Playing:
                        // 클라이언트가 늦게 들어온 경우: 이미 Playing 상태
                        Debug.Log($"[HUD] Late join - game already playing");
                        HideMulliganUI();
                        SetupPlayerPortraits();
                        // This comes after the SubscribeToEvents call above, which resets the
                        // flag, so this late-join reveal is the value that stays.
                        _handRevealed = true;
                        StartCoroutine(EnsureHandSyncOnPlayingPhase());
                        break;
                }
            }

            Debug.Log($"[HUD] DelayedRefresh: IsMyTurn={stateManager?.IsMyTurn}, " +
                      $"Mode={stateManager?.CurrentMode}, " +
                      $"AnimLocked={stateManager?.IsAnimationLocked}, " +
                      $"gm={gm != null}, gmSpawned={gm?.IsNetSpawned}");
        }

        /// <summary>
        /// GamePhase 변경 대기 후 시작 시퀀스 실행
        /// 서버가 Setup/Mulligan으로 전환할 때까지 기다림
        /// </summary>
        private IEnumerator WaitForGameStartPhase()
        {
            // Polls the phase every frame for up to 10 s. A null manager also ends the loop, and a
            // timeout only logs a warning without starting anything.
            Debug.Log("[HUD] WaitForGameStartPhase started");
            float timeout = 10f;
            float elapsed = 0f;

            while (gm != null && elapsed < timeout)
            {
                var phase = gm.CurrentPhase;

                if (phase == BattleNetGameManager.GamePhase.Setup ||
                    phase == BattleNetGameManager.GamePhase.Mulligan)
                {
                    Debug.Log($"[HUD] Phase changed to {phase}, starting LocalGameStartSequence");
                    StartCoroutine(LocalGameStartSequence());
                    yield break;
                }

                // 혹시 이미 Playing이면 바로 진행
                if (phase == BattleNetGameManager.GamePhase.Playing)
                {
                    Debug.Log($"[HUD] Already in Playing phase during wait");
                    HideMulliganUI();
                    SetupPlayerPortraits();
                    _handRevealed = true;
                    StartCoroutine(EnsureHandSyncOnPlayingPhase());
                    yield break;
                }

                yield return null;
                elapsed += Time.deltaTime;
            }

            Debug.LogWarning($"[HUD] WaitForGameStartPhase timeout! CurrentPhase={gm?.CurrentPhase}");
        }

        // ------------------------------------------------------------
        // Loading UI
        // ------------------------------------------------------------
        private void ShowLoadingUI(string status, float progress)
        {
            // Activates the panel and then writes status and progress, so the first frame of the
            // loading UI already shows the given values.
            if (loadingPanel != null)
                loadingPanel.SetActive(true);

            UpdateLoadingUI(status, progress);
        }

        private void UpdateLoadingUI(string status, float progress)
        {
            // Bar and text are each optional; a missing one is skipped without affecting the
            // other.
            if (loadingBar != null)
                loadingBar.value = progress;

            if (loadingStatusText != null)
                loadingStatusText.text = status;
        }

        private void HideLoadingUI()
        {
            if (loadingPanel != null)
                loadingPanel.SetActive(false);
        }

        // ------------------------------------------------------------
        // Player Portraits
        // ------------------------------------------------------------
        private void SetupPlayerPortraits()
        {
            // Called at the start sequence, on late join and after both mulligans are done; each
            // call overwrites the same sprites and texts, so repeated calls leave the same result.
            if (profileIconDatabase == null)
                profileIconDatabase = ProfileIconDatabaseSO.Instance;

            if (profileIconDatabase == null)
            {
                Debug.LogWarning("[HUD] ProfileIconDatabase not found");
                return;
            }

            // 내 초상화
            int myIconId = MatchContext.MyProfileIconId;
            if (myPortraitView != null)
            {
                Sprite mySprite = profileIconDatabase.GetSprite(myIconId);
                myPortraitView.SetPortrait(mySprite);
            }

            // 상대 초상화
            if (enemyPortraitView != null)
            {
                // Single-player matches fall back to aiDefaultPortrait when the database has no
                // sprite for the opponent icon id; multiplayer sets whatever the database returns.
                if (MatchContext.IsSinglePlayer)
                {
                    // AI 전용 아이콘
                    Sprite aiSprite = profileIconDatabase.GetSprite(MatchContext.OpponentProfileIconId);
                    enemyPortraitView.SetPortrait(aiSprite != null ? aiSprite : aiDefaultPortrait);
                }
                else
                {
                    // 상대 프로필 아이콘
                    int enemyIconId = MatchContext.OpponentProfileIconId;
                    enemyPortraitView.SetPortrait(profileIconDatabase.GetSprite(enemyIconId));
                }
            }

            // 이름 텍스트 (폴백)
            if (myNameText != null)
            {
                // Name texts are filled from MatchContext even when the portrait views are
                // missing.
                myNameText.text = MatchContext.MyDisplayName;
            }
            if (enemyNameText != null)
            {
                enemyNameText.text = MatchContext.OpponentDisplayName;
            }

            Debug.Log($"[HUD] Portraits set: me=icon{MatchContext.MyProfileIconId}, " +
                      $"enemy=icon{MatchContext.OpponentProfileIconId} (SP={MatchContext.IsSinglePlayer})");
        }

        // 동전 숨김 기능은 비활성화됨
        private void ForceHideCoinFlip()
        {
            Debug.Log("[HUD] ForceHideCoinFlip called (DISABLED)");
        }

        /// <summary>
        /// 로컬 시작 시퀀스: 동전 던지기 → 멀리건
        /// </summary>
        private IEnumerator LocalGameStartSequence()
        {
            // The flag is not cleared when this coroutine ends; StartPlayingPhase and
            // OnGM_MulliganAllDone clear it. While it is set, CanInteractHand refuses hand input
            // and turn-change notifications are skipped.
            if (_localSequenceStarted)
            {
                Debug.Log("[HUD] LocalGameStartSequence already running, skip");
                yield break;
            }
            _localSequenceStarted = true;

            Debug.Log("[HUD] LocalGameStartSequence started");

            // 손패 강제 숨김 (서버 동기화 전까지)
            if (handView != null)
                handView.HideAllCards();

            // 초상화 설정
            SetupPlayerPortraits();

            // FirstPlayerSide / MySide가 설정될 때까지 대기
            float timeout = 3f;
            // Two separate waits, each up to 3 s: first for FirstPlayerSide, then for MySide, so
            // the worst case is about 6 s before the coin flip starts.
            float elapsed = 0f;

            while (gm.FirstPlayerSide < 0 && elapsed < timeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }

            elapsed = 0f;
            // A missing local player state skips this wait entirely.
            while (local != null && local.MySide < 0 && elapsed < timeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }

            if (local != null && local.MySide < 0)
            {
                Debug.LogWarning("[HUD] MySide not confirmed in time, using fallback");
            }

            // ★ 동전 던지기 전에 핸드 동기화 요청 (멀리건에 핸드 데이터 필요)
            if (gm != null && gm.Runner != null && !gm.HasStateAuthority)
            {
                // Clients ask the host for hand data before the coin flip, so the cards are more
                // likely to be present when the mulligan view spawns.
                gm.RequestHandSyncFromHost();
                Debug.Log($"[HUD] Pre-coinflip: requested hand sync from host");
            }

            if (gm.FirstPlayerSide < 0)
            {
                Debug.LogWarning($"[HUD] FirstPlayerSide not synced, using fallback");
            }

            // Fallbacks: no local state means side 0, an unsynced first player means side 0.
            // Example: local exists with MySide still -1 and FirstPlayerSide -1 → mySide -1,
            // firstSide 0, isFirst false.
            int mySide = local != null ? local.MySide : 0;
            int firstSide = gm.FirstPlayerSide >= 0 ? gm.FirstPlayerSide : 0;
            bool isFirst = (firstSide == mySide);

            Debug.Log($"[HUD] Coin flip: mySide={mySide}, firstSide={firstSide}, isFirst={isFirst}");

            // ★ 튜토리얼: 코인플립/멀리건 스킵
            if (MatchContext.IsTutorial)
            {
                // The tutorial marks the mulligan as done and the hand as revealed without showing
                // either screen; _localSequenceStarted stays set until StartPlayingPhase clears
                // it.
                Debug.Log("[HUD] Tutorial: skipping coin flip & mulligan UI");
                _isInMulligan = false;
                _mulliganDone = true;
                _handRevealed = true;
                HideMulliganUI();
                Debug.Log("[HUD] Tutorial: LocalGameStartSequence completed");
                yield break;
            }

            // 동전 던지기 애니메이션
            if (coinFlipEffect != null)
            {
                // 동전 이펙트 비활성화 상태면 활성화
                if (!coinFlipEffect.gameObject.activeSelf)
                {
                    Debug.Log("[HUD] CoinFlipEffect was inactive, activating...");
                    // An inactive effect object is switched on first; the one-frame yield that
                    // follows lets that activation take hold before PlayCoinFlip is called.
                    coinFlipEffect.gameObject.SetActive(true);
                }

                // 활성화 반영을 위해 한 프레임 대기
                yield return null;

                Debug.Log($"[HUD] Starting coin flip effect, IsPlaying before: {coinFlipEffect.IsPlaying}");
                // The result passed is only whether this client moves first; the effect gets no
                // side numbers.
                coinFlipEffect.PlayCoinFlip(isFirst);

                // 재생 상태 반영을 위해 한 프레임 대기
                yield return null;

                Debug.Log($"[HUD] After PlayCoinFlip, IsPlaying: {coinFlipEffect.IsPlaying}");

                // 애니메이션 완료 대기 (최대 5초)
                timeout = 5f;
                elapsed = 0f;
                // Polls IsPlaying for up to 5 s; after that the sequence moves on to the mulligan
                // even if the effect still reports playing.
                while (coinFlipEffect.IsPlaying && elapsed < timeout)
                {
                    yield return null;
                    elapsed += Time.deltaTime;
                }

                Debug.Log($"[HUD] Coin flip completed in {elapsed:F2}s");
            }
            else if (coinFlipFirstImage != null || coinFlipSecondImage != null)
            {
                // 기존 방식 (폴백)
                Debug.Log("[HUD] Using legacy coin flip");
                // The legacy path is awaited inline, so the mulligan starts only after its image
                // has been shown for the full display time.
                yield return StartCoroutine(CoinFlipCo_Legacy(isFirst));
            }
            else
            {
                Debug.LogWarning("[HUD] No coin flip effect assigned!");
            }

            // ★ 멀리건 시작 - 핸드 동기화 확보 후 진행
            Debug.Log("[HUD] Starting Mulligan UI");
            // Reads the done flag for this side from the manager. Any mySide other than 0,
            // including the -1 fallback, reads Mulligan1Done.
            bool alreadyDone = mySide == 0 ? gm.Mulligan0Done : gm.Mulligan1Done;

            if (!alreadyDone)
            {
                // Normal path: open the mulligan with an empty selection, then spawn the cards
                // once hand data is there and start the countdown, each in its own coroutine.
                _isInMulligan = true;
                _mulliganDone = false;
                _mulliganSelectedIndices.Clear();

                ShowMulliganUI();

                // 핸드 동기화 확인 후 카드 스폰 (Hand 데이터 보장)
                StartCoroutine(EnsureHandForMulligan());

                // 타이머 표시 시작
                StartCoroutine(UpdateMulliganTimer());
            }
            else
            {
                Debug.Log("[HUD] Mulligan already done");
                // 이미 멀리건을 완료한 경우: 확인 버튼 비활성화
                _isInMulligan = true;
                _mulliganDone = true;
                ShowMulliganUI();
                if (mulliganConfirmButton != null) mulliganConfirmButton.interactable = false;
                if (mulliganGuideText != null) mulliganGuideText.text = "";
            }

            Debug.Log("[HUD] LocalGameStartSequence completed");
        }

        // ------------------------------------------------------------
        // Unsubscribe
        // ------------------------------------------------------------
        private void OnDisable()
        {
            // Board, state-manager, manager and visualizer handlers are removed on disable, and
            // OnEnable adds them again.
            UnsubscribeFromEvents();
            UnsubscribeFromVisualizerEvents();
            LocaleManager.OnLocaleChanged -= OnLocaleChanged;
        }

        private void OnLocaleChanged(GameLanguage lang)
        {
            // Only the stored strings change here; the button text changes the next time
            // RefreshTurnUI runs.
            endTurnActiveText = MatchContext.IsSpeedMode ? Loc.Get("battle.btn.attack_mode") : Loc.Get("battle.btn.end_turn");
            endTurnInactiveText = Loc.Get("battle.btn.enemy_turn");
        }

        private void OnDestroy()
        {
            // Besides unsubscribing, it kills the infinite glow tween and removes the
            // settings-panel handlers added in Awake.
            UnsubscribeFromEvents();
            UnsubscribeFromVisualizerEvents();
            StopEndTurnButtonGlow();

            if (battleSettingsPanel != null)
            {
                battleSettingsPanel.OnSurrenderConfirmed -= OnBattleSurrender;
                battleSettingsPanel.OnCampaignForfeitConfirmed -= OnBattleCampaignForfeit;
                battleSettingsPanel.OnLeaveConfirmed -= OnBattleLeave;
            }
        }

        /// <summary>
        /// Every call sets _handRevealed to false, so the hand slots stay hidden until a reveal
        /// path sets it again; this includes the second call from DelayedRefreshCo and calls from
        /// Bind.
        /// </summary>
        private void SubscribeToEvents()
        {
            // 신규 게임 시 핸드 숨김 상태 리셋 (Rematch에서 이전 게임 상태 잔존 방지)
            _handRevealed = false;

            // The state manager's seven handlers are added only once per subscription, guarded by
            // their flag.
            if (!_isSubscribedToStateManager && stateManager != null)
            {
                stateManager.OnHandChanged += OnStateManager_HandChanged;
                stateManager.OnSelectionChanged += OnStateManager_SelectionChanged;
                stateManager.OnMyTurnChanged += OnStateManager_TurnChanged;
                stateManager.OnEnergyChanged += OnStateManager_EnergyChanged;
                stateManager.OnModeChanged += OnStateManager_ModeChanged;
                stateManager.OnDrawFx += OnStateManager_DrawFx;
                stateManager.OnCardPlayedFx += OnStateManager_CardPlayedFx;

                _isSubscribedToStateManager = true;
            }

            // The local player handlers use remove-then-add instead of a flag, which keeps exactly
            // one copy of each even across repeated calls.
            if (local != null)
            {
                // Avoid duplicate handlers
                local.OnSideConfirmed -= OnLocal_SideConfirmed;
                local.OnSideConfirmed += OnLocal_SideConfirmed;

                local.OnBaseHPChanged -= OnLocal_BaseHPChanged;
                local.OnBaseHPChanged += OnLocal_BaseHPChanged;

                local.OnMatchEnded -= OnLocal_MatchEnded;
                local.OnMatchEnded += OnLocal_MatchEnded;
            }

            // The game manager's FX, phase and mulligan handlers are guarded by their own flag,
            // and Bind removes them before switching managers.
            if (!_isSubscribedToGM && gm != null)
            {
                gm.DrawHandFx += OnGM_DrawHandFx;
                gm.CardPlayedFx += OnGM_CardPlayedFx;

                gm.OnCoinFlipResult += OnGM_CoinFlipResult;
                gm.OnPhaseChanged += OnGM_PhaseChanged;
                gm.OnMulliganStart += OnGM_MulliganStart;
                gm.OnMulliganComplete += OnGM_MulliganComplete;
                gm.OnMulliganAllDone += OnGM_MulliganAllDone;
                gm.OverflowFx += OnOverflowFx;
                gm.SearchFailedFx += OnGM_SearchFailedFx;

                _isSubscribedToGM = true;
            }

            // Board input events (BoardSelectionManager)
            SubscribeToBoardInput();

            // hand view anim complete
            if (handView != null)
            {
                // Remove-then-add keeps a single animation-complete handler on the hand view.
                handView.OnAnimComplete -= OnHandView_AnimComplete;
                handView.OnAnimComplete += OnHandView_AnimComplete;
            }

            // The combat subscription is last, so it uses the combat controller resolved by
            // InitCombatMode or a board binder.
            BindCombatModeEvents();
        }

        private void UnsubscribeFromEvents()
        {
            // Each group is removed only if its flag says it was added and the reference still
            // exists; the local player handlers are removed without a flag, since removing an
            // absent handler does nothing.
            if (_isSubscribedToStateManager && stateManager != null)
            {
                stateManager.OnHandChanged -= OnStateManager_HandChanged;
                stateManager.OnSelectionChanged -= OnStateManager_SelectionChanged;
                stateManager.OnMyTurnChanged -= OnStateManager_TurnChanged;
                stateManager.OnEnergyChanged -= OnStateManager_EnergyChanged;
                stateManager.OnModeChanged -= OnStateManager_ModeChanged;
                stateManager.OnDrawFx -= OnStateManager_DrawFx;
                stateManager.OnCardPlayedFx -= OnStateManager_CardPlayedFx;
                _isSubscribedToStateManager = false;
            }

            if (local != null)
            {
                local.OnSideConfirmed -= OnLocal_SideConfirmed;
                local.OnBaseHPChanged -= OnLocal_BaseHPChanged;
                local.OnMatchEnded -= OnLocal_MatchEnded;
            }

            if (_isSubscribedToGM && gm != null)
            {
                gm.DrawHandFx -= OnGM_DrawHandFx;
                gm.CardPlayedFx -= OnGM_CardPlayedFx;

                gm.OnCoinFlipResult -= OnGM_CoinFlipResult;
                gm.OnPhaseChanged -= OnGM_PhaseChanged;
                gm.OnMulliganStart -= OnGM_MulliganStart;
                gm.OnMulliganComplete -= OnGM_MulliganComplete;
                gm.OnMulliganAllDone -= OnGM_MulliganAllDone;
                gm.OverflowFx -= OnOverflowFx;
                gm.SearchFailedFx -= OnGM_SearchFailedFx;
                _isSubscribedToGM = false;
            }

            if (handView != null)
                handView.OnAnimComplete -= OnHandView_AnimComplete;

            // Unsubscribe from board input events
            UnsubscribeFromBoardInput();
            UnbindCombatModeEvents();
        }

        // ------------------------------------------------------------
        // Board Input Subscription (BoardSelectionManager)
        // ------------------------------------------------------------

        private void SubscribeToBoardInput()
        {
            // The board selection manager comes from the inspector or its singleton, and its four
            // cell and empty-space click events route into the board click handlers below.
            if (_isSubscribedToBoardSelectionManager) return;

            if (boardSelectionManager == null)
                boardSelectionManager = BoardSelectionManager.Instance;

            if (boardSelectionManager != null)
            {
                boardSelectionManager.OnLocalCellClicked += OnBSM_LocalCellClicked;
                boardSelectionManager.OnEnemyCellClicked += OnBSM_EnemyCellClicked;
                boardSelectionManager.OnEmptyClicked += OnBSM_EmptyClicked;
                boardSelectionManager.OnEmptyCellClicked += OnBSM_EmptyCellClicked;
                _isSubscribedToBoardSelectionManager = true;
                Debug.Log("[HUD] Subscribed to BoardSelectionManager");
            }
            else
            {
                // The flag stays false on failure, so the next SubscribeToEvents call tries the
                // lookup again.
                Debug.LogError("[HUD] BoardSelectionManager not found!");
            }
        }

        private void UnsubscribeFromBoardInput()
        {
            if (!_isSubscribedToBoardSelectionManager) return;

            if (boardSelectionManager != null)
            {
                boardSelectionManager.OnLocalCellClicked -= OnBSM_LocalCellClicked;
                boardSelectionManager.OnEnemyCellClicked -= OnBSM_EnemyCellClicked;
                boardSelectionManager.OnEmptyClicked -= OnBSM_EmptyClicked;
                boardSelectionManager.OnEmptyCellClicked -= OnBSM_EmptyCellClicked;
            }

            // The flag is cleared even when the manager has gone null, so a later subscribe starts
            // fresh.
            _isSubscribedToBoardSelectionManager = false;
        }

        /// <summary>
        /// The game manager sends this to every client; only the player whose side matches shows
        /// the toast.
        /// </summary>
        private void OnGM_SearchFailedFx(byte side, string message)
        {
            // ★ SearchFailed는 모두에게 브로드캐스트됨
            // 해당 side의 플레이어만 처리
            if (stateManager == null || stateManager.MySide < 0)
                return;

            int mySide = stateManager.MySide;
            if (side == mySide)
            {
                ShowToast(message, 1.2f);
            }
        }

        // ------------------------------------------------------------
        // Bind from Manager (optional)
        // ------------------------------------------------------------
        public void Bind(BattleNetGameManager newGm, LocalPlayerState newLocal)
        {
            // Old handlers are removed before the references are replaced, so the previous manager
            // stops calling into this HUD.
            UnsubscribeFromEvents();

            gm = newGm;
            local = newLocal;

            ResolveRefs();
            SubscribeToEvents();
            RefreshAll();
        }

        public void ClearSelection()
        {
            // Public wrapper that clears only the state manager's selections; it does not touch
            // board masks or the combat controller the way ClearAllSelections does.
            if (stateManager != null)
                stateManager.ClearAllSelections();
        }

        // ------------------------------------------------------------
        // Public API
        // ------------------------------------------------------------
        public void ShowToast(string msg, float seconds = 1.2f)
        {
            // Both the group and the text must exist. A new toast stops the running one mid-fade
            // and starts again from alpha 0.
            if (toastGroup == null || toastText == null) return;

            if (_toastCo != null) StopCoroutine(_toastCo);
            _toastCo = StartCoroutine(ToastCo(msg, seconds));
        }

        /// <summary>
        /// 스킬/피해 카드 타겟 지정 중 프리뷰: 대상 셀 선택 표시
        /// </summary>
        private void SetSpellTargetPreview(int cellIndex, BoardSide side)
        {
            ClearSpellTargetPreview();
            _previewedSpellTargetIndex = cellIndex;
            _previewedSpellTargetSide = side;
            BoardWorldView view = side == BoardSide.Local ? localBoardWorldView : enemyBoardWorldView;
            if (view != null) view.SelectCell(cellIndex);
            ShowToast("Action required", 1.2f);
        }

        /// <summary>
        /// 스킬 타겟 프리뷰 해제
        /// </summary>
        private void ClearSpellTargetPreview()
        {
            // Returns at once when no preview cell is stored, so calling it from every selection
            // change and from ClearAllSelections costs little and leaves the card view alone.
            if (_previewedSpellTargetIndex < 0) return;
            BoardWorldView view = _previewedSpellTargetSide == BoardSide.Local ? localBoardWorldView : enemyBoardWorldView;
            if (view != null)
            {
                view.ClearSelection();
            }
            if (unitSelectionManager != null)
            {
                unitSelectionManager.HideCardView();
            }
            _previewedSpellTargetIndex = -1;
            _previewedSpellTargetSide = BoardSide.Local;
        }

        public void OnBoardCellSelected(int cellIndex)
        {
            Debug.LogWarning("[HUD] OnBoardCellSelected called (legacy) - FSM should handle this via OnBSM_LocalCellClicked");
        }

        // ------------------------------------------------------------
        // Event handlers
        // ------------------------------------------------------------
        private void OnStateManager_HandChanged()
        {
            // ★ 핸드 공개 대기 중 → 데이터 도착 시 공개
            if (_pendingHandReveal)
            {
                // A pending reveal consumes this hand update: DoHandRevealAfterSync redraws and
                // reveals, so the normal refresh below is skipped.
                DoHandRevealAfterSync();
                return;
            }

            // ★ 멀리건 중에는 멀리건 카드도 갱신
            if (_isInMulligan && !_mulliganDone)
            {
                // During an unfinished mulligan, the spawned mulligan cards are rebuilt or updated
                // from the new hand data as well.
                RefreshMulliganCardsFromHand();
            }

            // ★ Discard 정렬 진행 중에는 RefreshHandUI() 보류 → Discard 완료 콜백에서 갱신
            if (_pendingDiscardCompact)
            {
                // While a played card's discard animation runs, redrawing would re-lay the fan
                // under it; the discard callback in TryPlaySelectedCard does the refresh instead.
                return;
            }
            RefreshHandUI();
        }

        private void OnStateManager_SelectionChanged()
        {
            // Redraws the hand and checks the slide edge first; then, when no card is selected,
            // clears any spell preview before the masks are recomputed.
            RefreshHandUI();
            UpdateHandSlideForCombatMode();

            if (stateManager == null || stateManager.SelectedCardIndex < 0)
            {
                ClearSpellTargetPreview();
            }

            // 타겟팅 마스크 표시
            // 전투 모드(AttackReady)에서는 공격 마스크 유지
            int targetSide = stateManager?.Selection.TargetSide ?? -1;
            // The local side comes from the local player state, while the target side comes from
            // the selection; a targetSide of -1 with a mask present changes neither board.
            int localSide = local?.MySide ?? -1;

            if (stateManager != null && stateManager.HasTargetableMask)
            {
                // The state manager copies its mask into a fresh array sized to its board cell
                // count.
                bool[] mask = new bool[BattleStateManager.BoardCellCount];
                stateManager.GetTargetableMask(mask);

                // targetSide 기준으로 보드 마스크 결정
                if (targetSide == localSide)
                {
                    // Targeting my own side highlights my board and clears the enemy's targetable
                    // mask, so only one board ever shows targetable cells for a single-side
                    // target.
                    if (localBoardWorldView != null) localBoardWorldView.SetTargetableMask(mask);
                    if (enemyBoardWorldView != null) enemyBoardWorldView.ClearTargetableMask();
                }
                else if (targetSide >= 0) // 상대 보드 타겟팅
                {
                    if (localBoardWorldView != null) localBoardWorldView.ClearTargetableMask();

                    if (enemyBoardWorldView != null)
                    {
                        enemyBoardWorldView.ClearTargetableMask();

                        // Play/Spell 타겟팅: targetable mask
                        // 그 외 (Attack 등): attack mask
                        var targetingType = stateManager.Selection.TargetingType;
                        // Play and Spell targeting mark enemy cells as targetable; any other
                        // targeting type, such as an attack, uses the attack mask instead.
                        if (targetingType == TargetingType.Play || targetingType == TargetingType.Spell)
                        {
                            enemyBoardWorldView.SetTargetableMask(mask);
                        }
                        else
                        {
                            enemyBoardWorldView.SetAttackTargetMask(mask);
                        }
                    }
                }
            }
            else
            {
                // 마스크 없음: targetable mask 초기화
                if (localBoardWorldView != null)
                    localBoardWorldView.ClearTargetableMask();

                if (enemyBoardWorldView != null)
                {
                    enemyBoardWorldView.ClearTargetableMask();

                    // AttackReady 모드가 아닌 경우에만 attack mask 초기화
                    if (stateManager?.Selection.Type != SelectionType.AttackReady)
                    {
                        // With no mask, AttackReady keeps the enemy attack mask so the attack
                        // highlight survives selection changes that carry no targeting mask.
                        enemyBoardWorldView.ClearAttackTargetMask();
                    }
                }
            }
        }

        /// <summary>
        /// 턴 변경 시 정리
        /// Play 타겟팅(위치 정했는데 대상 없음) 중이면 즉시 취소
        /// </summary>
        private void OnStateManager_TurnChanged(bool isMyTurn)
        {
            // Any half-finished summon with a chosen position is cancelled first, whatever the
            // turn direction. During the coin flip or mulligan the method then returns, skipping
            // the timer, turn UI and notification.
            Debug.Log($"[HUD] OnStateManager_TurnChanged: isMyTurn={isMyTurn}, localSeq={_localSequenceStarted}, inMulligan={_isInMulligan}");

            // Play 타겟팅 중이면 취소 (소환 위치만 정하고 타겟 안 고른 상태)
            if (stateManager != null && stateManager.HasSummonPosition)
            {
                Debug.Log("[HUD] Play targeting cancelled (turn changed)");
                stateManager.CancelCurrentAction();
            }

            // ★ 게임 시작 시퀀스(CoinFlip/Mulligan) 진행 중이면 턴 알림 생략
            if (_localSequenceStarted || _isInMulligan)
            {
                Debug.Log("[HUD] Skipping turn notification during coin flip / mulligan");
                return;
            }

            // 턴 시작 시 DiscardPile UI 숨기기
            if (discardPileView != null)
            {
                // The discard pile view is hidden at every turn start that gets past the
                // start-sequence check.
                discardPileView.Hide();
            }

            // Initialize TurnTimer at turn start
            InitializeTurnTimer(isMyTurn);

            // Turn UI first, then the hand, then the combat reset, so the combat reset's selection
            // clear runs after the end-turn button and hand already show the new turn; the
            // notification comes last.
            RefreshTurnUI();
            RefreshHandUI();
            OnMyTurnChangedCombat(isMyTurn);

            // ▶ 턴 시작 알림 UI 표시
            ShowTurnNotification(isMyTurn);
        }

        /// <summary>
        /// Initialize TurnTimer at turn start
        /// </summary>
        private void InitializeTurnTimer(bool isMyTurn)
        {
            // The full turn duration comes from the game manager each turn, together with whose
            // turn it is.
            if (turnTimerView == null || gm == null) return;

            float turnDuration = gm.TurnDurationSeconds;
            turnTimerView.Initialize(turnDuration, isMyTurn);
        }

        /// <summary>
        /// Update TurnTimer display (call every frame from Update)
        /// </summary>
        private void UpdateTurnTimer()
        {
            // Runs every frame. Outside Playing it hides the timer; when the manager reports no
            // remaining time, the last shown value stays.
            if (turnTimerView == null || gm == null || gm.Runner == null) return;

            // Only show timer during Playing phase
            if (gm.CurrentPhase != BattleNetGameManager.GamePhase.Playing)
            {
                turnTimerView.Hide();
                return;
            }

            float? remaining = gm.TurnRemainingSeconds(gm.Runner);
            if (remaining.HasValue)
            {
                turnTimerView.UpdateTime(remaining.Value);
            }
        }

        private void OnStateManager_EnergyChanged(int current, int cap)
        {
            // The hand is redrawn too, because each slot's interactability depends on whether its
            // card is affordable with the new energy.
            RefreshEnergyUI();
            RefreshHandUI();
        }

        private void OnStateManager_ModeChanged(BattleStateManager.InputMode mode)
        {
            // Each mode change redraws the turn UI and hand. Ready then restores selection
            // highlights, while Resolving and Idle clear every selection; other modes only get the
            // redraws.
            RefreshTurnUI();
            RefreshAttackModeButton();
            RefreshHandUI();

            switch (mode)
            {
                case BattleStateManager.InputMode.Ready:
                    // 모드 변경 시 선택 하이라이트 복원
                    RefreshSelectionHighlights();
                    Debug.Log("[HUD] Mode changed to Ready");
                    break;

                case BattleStateManager.InputMode.Resolving:
                case BattleStateManager.InputMode.Idle:
                    // 모드 변경 시 모든 하이라이트 정리
                    ClearAllSelections();
                    Debug.Log($"[HUD] Mode changed to {mode}");
                    break;
            }
        }

        /// <summary>
        /// 현재 선택 상태에 맞는 하이라이트 복원
        /// </summary>
        private void RefreshSelectionHighlights()
        {
            // Rebuilds highlights after returning to Ready. Play and Spell masks go to the board
            // chosen by the target filter, Attack masks go to the enemy board as attack
            // highlights, and with no mask nothing changes.
            if (stateManager == null) return;

            var sel = stateManager.Selection;

            // 타겟팅 중
            if (stateManager.HasTargetableMask)
            {
                bool[] mask = new bool[BattleStateManager.BoardCellCount];
                stateManager.GetTargetableMask(mask);

                var targetingType = sel.TargetingType;
                if (targetingType == TargetingType.Play || targetingType == TargetingType.Spell)
                {
                    ApplyTargetMaskByFilter(sel.TargetFilter, mask);
                }
                else if (targetingType == TargetingType.Attack)
                {
                    if (enemyBoardWorldView != null) enemyBoardWorldView.SetAttackTargetMask(mask);
                }
            }
        }

        private void ApplyTargetMaskByFilter(TargetFilter filter, bool[] mask)
        {
            // Any filter not listed here, such as EnemyUnitOrBase or None, leaves both boards
            // unchanged; the Any filters put the same mask on both boards.
            switch (filter)
            {
                case TargetFilter.AllyUnit:
                case TargetFilter.AllyEmpty:
                case TargetFilter.AllyCell:
                    if (localBoardWorldView != null) localBoardWorldView.SetTargetableMask(mask);
                    break;

                case TargetFilter.EnemyUnit:
                case TargetFilter.EnemyEmpty:
                case TargetFilter.EnemyCell:
                    if (enemyBoardWorldView != null) enemyBoardWorldView.SetTargetableMask(mask);
                    break;

                case TargetFilter.AnyUnit:
                case TargetFilter.AnyCell:
                    if (localBoardWorldView != null) localBoardWorldView.SetTargetableMask(mask);
                    if (enemyBoardWorldView != null) enemyBoardWorldView.SetTargetableMask(mask);
                    break;
            }
        }

        /// <summary>
        /// Runs when the hand view finishes an animation, so slot states and layout are recomputed
        /// once the motion is over.
        /// </summary>
        private void OnHandView_AnimComplete()
        {
            // 애니 끝나면 상태 정리
            RefreshHandUI();
        }

        // ------------------------------------------------------------
        // Draw / Play FX
        // ------------------------------------------------------------
        private void OnStateManager_DrawFx(int newCount, int drawCount)
        {
            // Forwards the state manager's draw FX to the hand view with the new hand size and the
            // number of cards drawn.
            if (handView != null)
                handView.PlayDrawSingle(newCount, drawCount);
        }

        private void OnStateManager_CardPlayedFx(int handIndex, CardId cardId)
        {
            // no-op
        }

        private void OnLocal_SideConfirmed(int side)
        {
            // The confirmed side is passed to the state manager before the full refresh, so the
            // refresh already uses the right side.
            if (stateManager != null)
                stateManager.ConfirmSide(side);

            RefreshAll();
        }

        private void OnLocal_BaseHPChanged(int myHp, int enemyHp)
        {
            // The event arguments are ignored; RefreshBaseHpUI reads both values again from the
            // local player state.
            RefreshBaseHpUI();
        }

        /// <summary>
        /// Flow: suppress the manager's automatic return when a result panel exists, close the
        /// settings panel, then record tutorial completion, a campaign result, or rating and
        /// rewards, then check achievements and show the result. Every await is inside a try except
        /// the campaign handler.
        /// </summary>
        private async void OnLocal_MatchEnded(bool didIWin)
        {
            Debug.Log($"[HUD] Match ended - didIWin={didIWin}");

            // ★ 게임 결과 패널이 있으면 자동 귀환 차단
            if (gameResultPanel != null && gm != null)
            {
                // The result panel's confirm button is what returns to the lobby, so the manager's
                // automatic return is turned off only when that panel exists.
                gm.SuppressAutoReturn();
            }

            // ★ BattleSettingsPanel이 표시 중이면 숨김 (중복 표시 방지)
            if (battleSettingsPanel != null && battleSettingsPanel.IsShowing)
            {
                battleSettingsPanel.Hide();
            }

            // 레이팅 변동 / 골드 보상
            int ratingChange = 0;
            // Both values stay 0 when recording or granting fails, so the panel or toast still
            // shows with zero changes.
            int goldReward = 0;

            var ud = UserDataManager.Instance;

            // ★ 튜토리얼 완주 플래그 설정
            if (MatchContext.IsTutorial)
            {
                // A tutorial match only saves completion: no rating, reward or achievement is
                // recorded, and the result panel shows with zero values.
                if (ud != null)
                {
                    try
                    {
                        await ud.SetTutorialCompletedAsync();
                        Debug.Log("[HUD] Tutorial completed and saved");
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[HUD] SetTutorialCompleted error: {e.Message}");
                    }
                }
            }
            else
            {
                // ★ 캠페인 모드 체크 (최우선)
                if (MatchContext.IsCampaignStage)
                {
                    // Campaign stages return here, so the rating, reward, achievement and
                    // result-panel code below never runs for them; HandleCampaignResult does its
                    // own version.
                    await HandleCampaignResult(didIWin);
                    return;
                }

                var mm = MatchmakingManager.Instance;
                int opponentRating = 0;

                // The opponent rating is taken from the matchmaking result only when that result
                // reports success; otherwise it stays 0.
                if (mm != null && mm.Result.Success)
                {
                    opponentRating = mm.Result.OpponentRating;
                }

                if (ud != null && opponentRating > 0)
                {
                    try
                    {
                        // A rated result is recorded only with a positive opponent rating, and its
                        // return value becomes the rating change shown to the player.
                        ratingChange = await ud.RecordGameResultAsync(didIWin, opponentRating);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[HUD] RecordGameResult error: {e.Message}");
                    }
                }
                else if (ud != null)
                {
                    try
                    {
                        // Without an opponent rating, the game is still recorded but the return
                        // value is discarded, so ratingChange stays 0.
                        await ud.RecordGameResultAsync(didIWin, 0); // 상대 정보 없으면 레이팅 없이 기록만
                    }
                    catch
                    {
                        // 기록 실패는 무시
                    }
                }

                // 보상 지급
                if (ud != null)
                {
                    try
                    {
                        // Three reward paths: single player with a positive AI difficulty uses the
                        // PvE reward by deck element and difficulty; other single-player games use
                        // the match reward flagged true; everything else, including a missing
                        // manager, uses the match reward flagged false.
                        if (gm != null && gm.IsSinglePlayer && MatchContext.AiDifficulty > 0)
                        {
                            // ★ AI 난이도별 PvE 보상
                            goldReward = await ud.GrantPveRewardAsync(
                                MatchContext.AiDeckElement,
                                MatchContext.AiDifficulty,
                                didIWin);
                        }
                        else if (gm != null && gm.IsSinglePlayer)
                        {
                            goldReward = await ud.GrantMatchRewardAsync(true, didIWin);
                        }
                        else
                        {
                            goldReward = await ud.GrantMatchRewardAsync(false, didIWin);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[HUD] GrantReward error: {e.Message}");
                    }
                }
            }

            // 승리 시 업적 체크
            if (didIWin && !MatchContext.IsTutorial)
            {
                // Achievement input: PvP means a manager exists and the game is not single player,
                // turns come from the manager (0 without one), and damage taken comes from
                // CalcDamageTaken.
                bool isPvp = gm != null && !gm.IsSinglePlayer;
                int turns = gm != null ? gm.TurnCount : 0;
                int damageTaken = CalcDamageTaken();
                AchievementManager.Instance?.OnBattleWon(turns, isPvp, damageTaken);

                // Rating achievements fire only when the rating changed, so unrated recordings
                // never trigger them.
                if (ratingChange != 0)
                {
                    int rating = ud?.Profile?.Rating ?? 0;
                    AchievementManager.Instance?.OnRatingChanged(rating);
                }
            }

            // ★ 결과 패널 표시
            bool isRemoteWin = BattleNetGameManager.LastMatchWasDisconnect;
            // Whether the opponent disconnected comes from a static flag on the game manager, and
            // is passed to the panel or added to the toast.
            if (gameResultPanel != null)
            {
                gameResultPanel.Show(didIWin, goldReward, 0, ratingChange, -1f, isRemoteWin);
                // 중복 구독 방지 후 다시 구독
                gameResultPanel.OnConfirmClicked -= OnResultConfirmClicked;
                // Removing first keeps exactly one confirm handler even if the panel was already
                // subscribed.
                gameResultPanel.OnConfirmClicked += OnResultConfirmClicked;
            }
            else
            {
                // GameResultPanel 없으면 기존 토스트 폴백
                string disconnectTag = isRemoteWin ? " (상대 탈주)" : "";
                // Examples: +15 gives " (Rating +15)"; -12 gives " (Rating -12)", since a negative
                // number already carries its own sign; 0 adds nothing. Gold shows as " +50G" only
                // when positive.
                string ratingChangeText = ratingChange != 0 ? $" (Rating {(ratingChange > 0 ? "+" : "")}{ratingChange})" : "";
                string rewardText = goldReward > 0 ? $" +{goldReward}G" : "";
                // On a defeat, the disconnect tag is not added to the toast.
                ShowToast((didIWin ? "Victory!" + disconnectTag + ratingChangeText + rewardText : "Defeat..." + ratingChangeText + rewardText), 1.2f);
            }

            // 턴 UI 갱신
            RefreshTurnUI();
        }

        /// <summary>
        /// 결과 패널 확인 버튼 클릭
        /// </summary>
        private void OnResultConfirmClicked()
        {
            // Removes its own handler before hiding, so a reused panel does not fire twice, then
            // loads the lobby through the scene router or falls back to build index 1.
            Debug.Log("[HUD] Result confirm clicked - returning to lobby");

            if (gameResultPanel != null)
            {
                gameResultPanel.OnConfirmClicked -= OnResultConfirmClicked;
                gameResultPanel.Hide();
            }

            if (AppRoot.I?.SceneRouter != null)
            {
                AppRoot.I.SceneRouter.LoadLobby();
            }
            else
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(1);
            }
        }

        /// <summary>
        /// ★ 캠페인 결과 처리 (클리어/실패 모두)
        /// </summary>
        private async System.Threading.Tasks.Task HandleCampaignResult(bool didIWin)
        {
            // 결과 표시용 스테이지 ID 저장
            _campaignStageId = MatchContext.CampaignStageId;
            // The cached result is reset first, so a defeat or a failed record passes null to the
            // panel and to the next-stage handler.
            _campaignResult = null;
            // Formatted once up front, so the panel gets a readable stage name for wins and losses
            // alike.
            string stageDisplayName = FormatStageDisplayName(_campaignStageId);

            if (didIWin)
            {
                CampaignManager cm = CampaignManager.Instance;
                if (cm != null)
                {
                    try
                    {
                        int turns = gm != null ? gm.TurnCount : 0;
                        // The stage clear is recorded with the manager's turn count (0 without a
                        // manager); the returned result feeds the panel and provides the next
                        // stage id.
                        _campaignResult = await cm.RecordStageClear(_campaignStageId, turns);

                        Debug.Log($"[HUD] Campaign clear: {_campaignResult}");

                        // 업적 체크
                        int damageTaken = CalcDamageTaken();
                        // Campaign wins always report isPvp false; the stage-clear achievement is
                        // added only when a result came back.
                        AchievementManager.Instance?.OnBattleWon(turns, false, damageTaken);
                        if (_campaignResult != null)
                        {
                            AchievementManager.Instance?.OnStageClear(_campaignStageId, _campaignResult.Stars);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[HUD] Campaign RecordStageClear error: {e.Message}");
                    }
                }
            }
            else
            {
                Debug.Log($"[HUD] Campaign defeat: {_campaignStageId}");
            }

            // 캠페인 전용 결과 패널 표시
            if (gameResultPanel != null)
            {
                // The campaign panel replaces the generic one, and its three buttons are wired to
                // retry, next stage and map, each handler removed first so it is attached only
                // once.
                gameResultPanel.ShowCampaign(didIWin, _campaignResult, stageDisplayName);

                // ★ 버튼 이벤트 재등록 (HUD 쪽 콜백 연결)
                gameResultPanel.OnRetryClicked -= OnCampaignRetry;
                gameResultPanel.OnRetryClicked += OnCampaignRetry;

                gameResultPanel.OnNextStageClicked -= OnCampaignNextStage;
                gameResultPanel.OnNextStageClicked += OnCampaignNextStage;

                gameResultPanel.OnCampaignMapClicked -= OnCampaignMap;
                gameResultPanel.OnCampaignMapClicked += OnCampaignMap;
            }
            else
            {
                // Toast fallback, for example "Stage Clear! *3" on a win, or "*0" when no result
                // was recorded.
                ShowToast(didIWin
                    ? $"Stage Clear! *{_campaignResult?.Stars ?? 0}"
                    : "Defeat...", 1.2f);
            }

            RefreshTurnUI();
        }


        /// <summary>캠페인 재도전</summary>
        private void OnCampaignRetry()
        {
            // Each campaign button handler first removes all three handlers and hides the panel,
            // so a second click cannot start two stage transitions.
            Debug.Log($"[HUD] Campaign retry: {_campaignStageId}");

            UnsubscribeCampaignEvents();

            if (gameResultPanel != null)
            {
                gameResultPanel.Hide();
            }

            CampaignManager cm = CampaignManager.Instance;
            // StartStage must accept the stored stage id; on refusal, or without a campaign
            // manager, the player goes to the lobby instead.
            if (cm != null && cm.StartStage(_campaignStageId))
            {
                AppRoot.I.Net.StartSinglePlayerAsync();
                if (AppRoot.I?.SceneRouter != null)
                    AppRoot.I.SceneRouter.LoadBattle();
            }
            else
            {
                Debug.LogWarning("[HUD] Campaign retry failed, returning to lobby");
                ReturnToLobby();
            }
        }

        /// <summary>캠페인 다음 스테이지</summary>
        private void OnCampaignNextStage()
        {
            // A null result or one with no NextStageId leads to the lobby, the same as a refused
            // StartStage call.
            string nextId = _campaignResult?.NextStageId;
            Debug.Log($"[HUD] Campaign next stage: {nextId}");

            UnsubscribeCampaignEvents();

            if (gameResultPanel != null)
            {
                gameResultPanel.Hide();
            }

            if (!string.IsNullOrEmpty(nextId))
            {
                CampaignManager cm = CampaignManager.Instance;
                if (cm != null && cm.StartStage(nextId))
                {
                    AppRoot.I.Net.StartSinglePlayerAsync();
                    if (AppRoot.I?.SceneRouter != null)
                        AppRoot.I.SceneRouter.LoadBattle();
                    return;
                }
            }

            // 다음 스테이지 없으면 로비로
            ReturnToLobby();
        }

        /// <summary>캠페인 맵으로 돌아가기</summary>
        private void OnCampaignMap()
        {
            // Going back to the map loads the lobby scene through the same helper as the other
            // exits.
            Debug.Log("[HUD] Campaign map - returning to lobby");
            UnsubscribeCampaignEvents();

            if (gameResultPanel != null)
            {
                gameResultPanel.Hide();
            }

            ReturnToLobby();
        }

        private void UnsubscribeCampaignEvents()
        {
            // Removes all three campaign button handlers together; the generic confirm handler is
            // managed separately.
            if (gameResultPanel == null) return;
            gameResultPanel.OnRetryClicked -= OnCampaignRetry;
            gameResultPanel.OnNextStageClicked -= OnCampaignNextStage;
            gameResultPanel.OnCampaignMapClicked -= OnCampaignMap;
        }

        // ============================================================
        // ★ 설정 버튼 & BattleSettingsPanel 이벤트
        // ============================================================

        private void OnSettingsButtonClicked()
        {
            // The button toggles: a second click hides an open panel. Mode priority: PvP when a
            // manager exists and is not single player, otherwise Campaign if a stage is active,
            // otherwise SinglePlayer, which also covers a missing manager outside campaigns.
            if (battleSettingsPanel == null) return;

            if (battleSettingsPanel.IsShowing)
            {
                battleSettingsPanel.Hide();
                return;
            }

            // 전투 모드 감지
            BattleSettingsPanel.BattleMode mode;
            if (gm != null && !gm.IsSinglePlayer)
                mode = BattleSettingsPanel.BattleMode.PvP;
            else if (MatchContext.IsCampaignStage)
                mode = BattleSettingsPanel.BattleMode.Campaign;
            else
                mode = BattleSettingsPanel.BattleMode.SinglePlayer;

            battleSettingsPanel.Show(mode);
        }

        private void OnBattleSurrender()
        {
            Debug.Log("[HUD] Surrender confirmed via BattleSettingsPanel");

            // 서버에 항복 요청
            if (gm != null)
            {
                // Surrender is only requested from the manager here; with no manager the HUD goes
                // straight to the lobby.
                gm.RequestSurrender();
            }
            else
            {
                // GM이 없으면 즉시 로비로
                ReturnToLobby();
            }
        }

        private void OnBattleCampaignForfeit()
        {
            Debug.Log("[HUD] Campaign forfeit confirmed via BattleSettingsPanel");
            if (gm != null)
            {
                // A campaign forfeit and a plain leave both send the same leave request to the
                // manager, and both fall back to a direct lobby load without one.
                gm.RequestLeaveToLobby();
            }
            else
            {
                ReturnToLobby();
            }
        }

        private void OnBattleLeave()
        {
            Debug.Log("[HUD] Leave confirmed via BattleSettingsPanel");
            if (gm != null)
            {
                gm.RequestLeaveToLobby();
            }
            else
            {
                ReturnToLobby();
            }
        }

        /// <summary>
        /// 로비로 복귀
        /// </summary>
        private void ReturnToLobby()
        {
            // Prefers the app's scene router; without it, build index 1 is loaded directly.
            if (AppRoot.I?.SceneRouter != null)
            {
                AppRoot.I.SceneRouter.LoadLobby();
            }
            else
            {
                SceneManager.LoadScene(1);
            }
        }

        // ------------------------------------------------------------
        // Campaign Helpers
        // ------------------------------------------------------------

        /// <summary>
        /// 스테이지 ID를 보기 좋은 이름으로 변환 (ch1_s5 → "Ch.1 - 5")
        /// </summary>
        private static string FormatStageDisplayName(string stageId)
        {
            // Traces: "ch2_s10" → "Ch.2 - 10". "bonus" has no second part, so indexing throws and
            // the catch returns "bonus". Replace removes every "s" in the second part, and any
            // parse failure also returns the raw id.
            if (string.IsNullOrEmpty(stageId)) return "???";

            // ch1_s5 → chapter=1, stage=5
            try
            {
                string[] parts = stageId.Split('_');
                int ch = int.Parse(parts[0].Replace("ch", ""));
                int st = int.Parse(parts[1].Replace("s", ""));
                return $"Ch.{ch} - {st}";
            }
            catch
            {
                return stageId;
            }
        }

        /// <summary>
        /// 받은 피해 계산 (기본 체력 24 기준)
        /// </summary>
        private int CalcDamageTaken()
        {
            // Reads LocalPlayerState.Instance rather than the field, and base HP from the manager
            // by side. Example: 17 HP left → 24 − 17 = 7; 30 left → clamped to 0. A missing
            // manager or an unknown side gives 0.
            if (gm == null) return 0;
            
            var local = LocalPlayerState.Instance;
            if (local == null || local.MySide < 0) return 0;
            
            int remainHp = (local.MySide == 0) ? gm.BaseHP0 : gm.BaseHP1;
            return Mathf.Max(0, 24 - remainHp);
        }

        // ------------------------------------------------------------
        // GM draw FX
        // ------------------------------------------------------------
        private void OnGM_DrawHandFx(byte side, byte drawCount, byte prevHandCount, byte drawFxFlag)
        {
            // The event goes to every client; my side plays the hand draw FX, the other side only
            // updates the enemy hand backs and count.
            if (stateManager == null || stateManager.MySide < 0)
                return;

            if (side == stateManager.MySide)
            {
                // Drawing 애니메이션 상태 진입
                if (stateManager.CurrentAnimationState != BattleStateManager.AnimationState.Drawing)
                {
                    // Drawing starts before any redraw, so the hand refresh skips the fan layout
                    // and keeps new slots transparent until the draw FX shows them.
                    stateManager.BeginAnimation(BattleStateManager.AnimationState.Drawing);
                }
                // prevHandCount = 드로우 전 손패 수
                int expectedCount = prevHandCount + drawCount;

                // Discard 정렬 중이면 완료 후 DrawFx 실행
                if (_pendingDiscardCompact)
                {
                    // While a discard animation is running, the draw waits for it to finish so the
                    // two fan animations do not overlap.
                    StartCoroutine(DeferredDrawFxUntilCompactDoneCo(expectedCount, drawCount, prevHandCount));
                    return;
                }

                // Client에서 손패 데이터가 아직 안 왔으면 대기 후 DrawFx
                if (gm != null && !gm.HasStateAuthority && stateManager.HandCount < expectedCount)
                {
                    // A client whose hand data has not reached the expected size waits for it,
                    // instead of animating cards it cannot show yet; the host always has the data
                    // and draws at once.
                    StartCoroutine(DeferredMyDrawFxCo(expectedCount, drawCount, prevHandCount));
                    return;
                }

                // Example: 3 cards before and 2 drawn gives an expected 5; the slots are
                // refreshed, then the draw FX animates the last 2 of 5.
                RefreshHandUI();
                if (handView != null)
                {
                    handView.PlayDrawSingle(expectedCount, drawCount);
                }
                Debug.Log($"[HUD] My hand DrawFx: drawCount={drawCount}, prevCount={prevHandCount}, total={expectedCount}");
                return;
            }

            // ---- 상대 손패: 뒷면 설정 후 드로우 FX ----
            int enemyExpectedCount = prevHandCount + drawCount;
            // The first slots up to the new count get their backs set before the draw FX plays on
            // the enemy hand.
            if (enemyHandView != null)
            {
                SetEnemyHandBack(enemyHandView, enemyExpectedCount);
                enemyHandView.PlayDrawSingle(enemyExpectedCount, drawCount);
            }
            // Storing the count here makes the next RefreshEnemyHandUI see no change and skip
            // rebuilding the hand this FX just animated.
            _lastEnemyHandCount = enemyExpectedCount;
        }

        private IEnumerator DeferredMyDrawFxCo(int expectedCount, int drawCount, int prevHandCount)
        {
            // Polls each frame for up to 1.5 s; after a timeout the FX still plays with the
            // expected count even if fewer cards arrived.
            Debug.Log($"[HUD] Deferring DrawFx: waiting for HandCount >= {expectedCount} (current={stateManager?.HandCount ?? -1})");
            float timeout = 1.5f;
            float elapsed = 0f;
            while (stateManager != null && stateManager.HandCount < expectedCount && elapsed < timeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }
            RefreshHandUI();
            if (handView != null)
            {
                handView.PlayDrawSingle(expectedCount, drawCount);
            }
            Debug.Log($"[HUD] Deferred DrawFx done: waited {elapsed:F2}s, HandCount={stateManager?.HandCount ?? -1}");
        }

        private IEnumerator DeferredDrawFxUntilCompactDoneCo(int expectedCount, int drawCount, int prevHandCount)
        {
            // Waits up to 2 s for the discard to finish, then a client waits up to 1.5 s more for
            // hand data, so the worst case is 3.5 s before the FX plays.
            Debug.Log($"[HUD] Deferring DrawFx: waiting for discard compact to finish");
            float timeout = 2f;
            float elapsed = 0f;
            while (_pendingDiscardCompact && elapsed < timeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }

            // compact 완료 후 클라이언트 HandCount 부족하면 추가 대기
            if (gm != null && !gm.HasStateAuthority && stateManager != null && stateManager.HandCount < expectedCount)
            {
                float syncTimeout = 1.5f;
                float syncElapsed = 0f;
                while (stateManager != null && stateManager.HandCount < expectedCount && syncElapsed < syncTimeout)
                {
                    yield return null;
                    syncElapsed += Time.deltaTime;
                }
                elapsed += syncElapsed;
            }

            RefreshHandUI();
            if (handView != null)
            {
                handView.PlayDrawSingle(expectedCount, drawCount);
            }
            Debug.Log($"[HUD] Deferred DrawFx (after compact): waited {elapsed:F2}s, HandCount={stateManager?.HandCount ?? -1}");
        }

        private void OnGM_CardPlayedFx(byte casterSide, byte handIndex, ushort cardId)
        {
            // Runs for cards played by either side. The hand index is not used, and a newer event
            // stops the older reveal, so only the latest card's reveal releases the animation
            // lock.
            if (stateManager == null || stateManager.MySide < 0)
                return;

            CardId id = (CardId)cardId;

            bool isMine = (casterSide == stateManager.MySide);
            // Stopping the earlier reveal before starting a new one leaves only one EndAnimation
            // call pending at a time.
            if (_revealCo != null) StopCoroutine(_revealCo);
            _revealCo = StartCoroutine(CardPlayedRevealCo(id, isMine));
        }

        private void OnHandSlotLongPress(int uiIndex)
        {
            // Needs the state manager and a preview view; an empty slot (card id 0) or an unknown
            // card shows nothing.
            if (stateManager == null || handCardPreview == null)
                return;

            // 손패에 있는 카드 즉시 미리보기
            CardId cardId = stateManager.GetCard(uiIndex);
            if (cardId == 0) return;

            CardDef def;
            if (!CardContent.TryGet(cardId, out def)) return;

            Debug.Log($"[HUD] Long press → preview: [{uiIndex}] {cardId}");
            // The preview ignores turn, selection and mulligan state, so cards can be inspected at
            // any time.
            handCardPreview.ShowInstant(in def);
        }

        private void OnHandSlotLongPressRelease()
        {
            // 롱프레스 해제 시 미리보기 즉시 숨김
            if (handCardPreview != null)
            {
                // Hidden immediately rather than faded, so releasing always removes the preview at
                // once.
                handCardPreview.HideImmediate();
            }
        }

        // ------------------------------------------------------------
        // Hand slot click
        // ★ 클릭 = 선택/스펠타겟만. 유닛 소환은 보드 배치 클릭.
        // ------------------------------------------------------------
        private void OnHandSlotClicked(int uiIndex)
        {
            // Order of checks: debounce, mulligan, attack cleanup, hand interactability, empty
            // slot; then a click on the already-selected card confirms or cancels, and a click on
            // any other card selects it.
            if (stateManager == null) return;

            // 연속 클릭 방지 (0.15초 debounce)
            if (Time.time - _lastCardClickTime < CardClickDebounceTime)
            {
                Debug.Log($"[HUD] Card click debounced: index={uiIndex}, elapsed={Time.time - _lastCardClickTime:F3}s");
                return;
            }
            // The time is recorded only after the debounce passes. Example: clicks at 10.00 and
            // 10.10 → the second is dropped (0.10 < 0.15) and the record stays 10.00, so a click
            // at 10.20 is accepted.
            _lastCardClickTime = Time.time;

            // ★ 멀리건 중이면 카드 클릭 무시 (멀리건 전용)
            if (_isInMulligan && !_mulliganDone) return;

            // ★ 손패 카드 클릭 진입 시 전투 모드 해제
            EnsureCardModeOnCardSelection();

            // This comes after the attack cleanup, so a click refused for turn or mode still
            // cancels a chosen attacker.
            if (!CanInteractHand()) return;

            CardId cardId = stateManager.GetCard(uiIndex);
            // Card id 0 marks an empty slot and is ignored.
            if (cardId == 0) return;

            // ---- 2번째 클릭: 취소 또는 즉시 사용 ----
            if (stateManager.SelectedCardIndex == uiIndex)
            {
                // 1) 즉시 사용 스펠 → 2회 연속 클릭 = 사용 확정
                if (CardContent.TryGet(cardId, out CardDef instantSpell)
                    && !instantSpell.IsSummonCard
                    && !instantSpell.RequiresSelection)
                {
                    // A card that neither summons nor needs a target is played by clicking it
                    // twice; TryPlaySelectedCard runs its own turn, lock and mana checks.
                    Debug.Log($"[HUD] Instant-cast spell confirmed: {cardId}");
                    TryPlaySelectedCard();
                    return;
                }

                // 2) 타겟 필요 카드 → 선택 취소
                stateManager.DeselectCard();
                // Deselecting a targeting card also resets the target condition and clears every
                // board highlight, and tells the tutorial about the deselect.
                _spellTargetCondition = EffectCondition.Always;
                _spellTargetConditionValue = 0;
                ClearTargetHighlights();
                if (TutorialManager.Instance != null)
                    TutorialManager.Instance.NotifyCardDeselected();
                RefreshHandUI();
                return;
            }

            // ---- 1번째 클릭: 카드 선택 ----
            if (!stateManager.CanAfford(cardId))
            {
                // Mana is checked before anything is selected, so an unaffordable card leaves the
                // previous selection as it was.
                ShowToast(Loc.Get("battle.toast.not_enough_mana"), 1.2f);
                return;
            }

            // Earlier unit preview state, target condition and highlights are cleared before the
            // new card is selected, so nothing from the previous card carries over.
            _previewedUnitCellIndex = -1;
            _spellTargetCondition = EffectCondition.Always;
            _spellTargetConditionValue = 0;
            ClearTargetHighlights();
            stateManager.SelectCard(uiIndex);
            if (TutorialManager.Instance != null)
                TutorialManager.Instance.NotifyCardSelected();

            // The card is already selected at this point; when its definition cannot be found, the
            // click ends with the selection in place and no highlights.
            if (!CardContent.TryGet(cardId, out CardDef def))
                return;

            // ---- [유닛 카드] → 소환 위치(빈 셀)만 선택 ----
            // ★ 클릭 = 선택만. 소환은 보드 배치 클릭에서.
            // 소환 타겟(Play Effect)은 보드 클릭 시 HandleSummonCardClick에서 확인.
            if (def.IsSummonCard)
            {
                // Summon cards only mark empty cells on my board here; the summon itself happens
                // on the board click.
                ShowSummonableCells();
                ShowToast(Loc.Get("battle.toast.select_summon_pos"), 1.2f);
                return;
            }

            // ---- [타겟 지정 스펠] → 타겟 선택 ----
            if (def.RequiresSelection)
            {
                // 타겟 필터/조건 결정
                TargetFilter filter = def.GetTargetFilter();
                // Condition and threshold are stored before the target check, because
                // HasValidSpellTargets and the mask builder both read them through
                // MeetsSpellTargetCondition.
                _spellTargetCondition = def.GetTargetCondition();
                _spellTargetConditionValue = def.GetTargetConditionValue();

                if (_spellTargetCondition != EffectCondition.Always)
                {
                    Debug.Log($"[HUD] Spell target condition: {_spellTargetCondition} ≤ {_spellTargetConditionValue}");
                }

                // 유효 타겟 존재 여부 체크 (대상 조건 포함)
                if (!HasValidSpellTargets(filter))
                {
                    // With no valid target, the selection is cancelled and the condition reset, so
                    // the card never enters targeting.
                    ShowToast(Loc.Get("battle.toast.no_valid_target"), 1.2f);
                    stateManager.CancelCurrentAction();
                    _spellTargetCondition = EffectCondition.Always;
                    _spellTargetConditionValue = 0;
                    Debug.Log($"[HUD] No valid spell targets for filter={filter}");
                    return;
                }

                // Targeting starts on the state manager before the masks are drawn; any stale
                // pattern preview is dropped so the first board click shows a fresh one.
                stateManager.BeginSpellTargeting(filter);

                ClearSpellPatternPreview();
                ShowSpellTargetableCells(filter);
                ShowToast(Loc.Get("battle.toast.select_target"), 1.2f);
                return;
            }

            // ---- [즉시 사용 스펠] → 2번째 클릭으로 확정 ----
            ShowToast(Loc.Get("battle.toast.confirm_use"), 1.2f);
        }

        // ============================================================
        // ★ Spell Target Condition 판정
        // ============================================================

        /// <summary>
        /// 스펠 대상 조건 충족 여부 판정
        /// 대상의 상태(HP/ATK)가 조건에 맞는지 확인
        /// </summary>
        private bool MeetsSpellTargetCondition(BattleNetGameManager.BoardCell cell)
        {
            // Always passes everything; hp and atk comparisons are inclusive, and any other
            // condition value also passes. Example: TargetHpBelow with 3 → hp 3 passes, hp 4
            // fails.
            if (_spellTargetCondition == EffectCondition.Always) return true;

            bool meets;
            switch (_spellTargetCondition)
            {
                case EffectCondition.TargetHpBelow:
                    meets = cell.hp <= _spellTargetConditionValue;
                    break;
                case EffectCondition.TargetAtkBelow:
                    meets = cell.atk <= _spellTargetConditionValue;
                    break;
                default:
                    meets = true;
                    break;
            }
            return meets;
        }

        // ============================================================
        // 스펠 타겟 존재 체크
        // ============================================================

        private bool HasValidSpellTargets(TargetFilter filter)
        {
            // A unit counts when unitType > 0 and hp > 0; enemy units that are stealthed are
            // skipped, my own never are. AnyUnit checks my side first. Filters not listed,
            // including EnemyUnitOrBase and the cell filters, are treated as having a target.
            if (gm == null || local == null) return false;
            int mySide = local.MySide;
            int enemySide = 1 - mySide;

            switch (filter)
            {
                case TargetFilter.EnemyUnit:
                {
                    for (int i = 0; i < BattleStateManager.BoardCellCount; i++)
                    {
                        var cell = gm.GetCell(enemySide, i);
                        if (cell.unitType > 0 && cell.hp > 0 && !gm.IsCellStealthed(enemySide, i)
                            && MeetsSpellTargetCondition(cell))
                            return true;
                    }
                    return false;
                }

                case TargetFilter.AllyUnit:
                {
                    for (int i = 0; i < BattleStateManager.BoardCellCount; i++)
                    {
                        var cell = gm.GetCell(mySide, i);
                        if (cell.unitType > 0 && cell.hp > 0 && MeetsSpellTargetCondition(cell))
                            return true;
                    }
                    return false;
                }

                case TargetFilter.AnyUnit:
                {
                    for (int i = 0; i < BattleStateManager.BoardCellCount; i++)
                    {
                        var cell = gm.GetCell(mySide, i);
                        if (cell.unitType > 0 && cell.hp > 0 && MeetsSpellTargetCondition(cell))
                            return true;
                    }
                    for (int i = 0; i < BattleStateManager.BoardCellCount; i++)
                    {
                        var cell = gm.GetCell(enemySide, i);
                        if (cell.unitType > 0 && cell.hp > 0 && !gm.IsCellStealthed(enemySide, i)
                            && MeetsSpellTargetCondition(cell))
                            return true;
                    }
                    return false;
                }

                default:
                    // Returning true lets cell and empty-cell filters enter targeting even when
                    // the board is full or empty.
                    return true; // EmptyCell, Cell 등은 항상 유효
            }
        }

        private void ShowSpellTargetableCells(TargetFilter filter)
        {
            // Builds a mask for each board cell by cell and then pushes both masks, so the side
            // with nothing targetable gets an all-false mask that clears older highlights. Filters
            // not listed, such as EnemyUnitOrBase, leave both masks all false.
            if (gm == null || stateManager == null || local == null) return;

            int mySide = local.MySide;
            int enemySide = 1 - mySide;

            bool[] localMask = new bool[BattleStateManager.BoardCellCount];
            bool[] enemyMask = new bool[BattleStateManager.BoardCellCount];

            for (int i = 0; i < BattleStateManager.BoardCellCount; i++)
            {
                var myCell = gm.GetCell(mySide, i);
                var enemyCell = gm.GetCell(enemySide, i);
                bool myOccupied = myCell.unitType > 0 && myCell.hp > 0;
                bool enemyOccupied = enemyCell.unitType > 0 && enemyCell.hp > 0;

                switch (filter)
                {
                    case TargetFilter.EnemyUnit:
                        enemyMask[i] = enemyOccupied
                                       && !gm.IsCellStealthed(enemySide, i)
                                       && MeetsSpellTargetCondition(enemyCell);
                        break;
                    case TargetFilter.AllyUnit:
                        // AllyUnit: 유닛이 있는 칸만
                        localMask[i] = myOccupied && MeetsSpellTargetCondition(myCell);
                        break;
                    case TargetFilter.AnyUnit:
                        localMask[i] = myOccupied && MeetsSpellTargetCondition(myCell);
                        enemyMask[i] = enemyOccupied
                                       && !gm.IsCellStealthed(enemySide, i)
                                       && MeetsSpellTargetCondition(enemyCell);
                        break;
                    case TargetFilter.EnemyCell:
                        enemyMask[i] = true; // 빈칸 포함 모든 셀 (Cell 필터)
                        break;
                    case TargetFilter.AllyCell:
                        localMask[i] = true;
                        break;
                    case TargetFilter.AnyCell:
                        localMask[i] = true;
                        enemyMask[i] = true;
                        break;
                    case TargetFilter.EnemyEmpty:
                        // Empty-cell filters mark the complement of occupied, so a cell whose unit
                        // has hp 0 counts as empty.
                        enemyMask[i] = !enemyOccupied;
                        break;
                    case TargetFilter.AllyEmpty:
                        localMask[i] = !myOccupied;
                        break;
                }
            }

            if (localBoardWorldView != null) localBoardWorldView.SetTargetableMask(localMask);
            if (enemyBoardWorldView != null) enemyBoardWorldView.SetTargetableMask(enemyMask);

            Debug.Log($"[HUD] Showing spell targetable cells (filter={filter})");
        }

        /// <summary>
        /// 빈 슬롯만 녹색 하이라이트 표시 (유닛 소환 위치 선택용)
        /// </summary>
        private void ShowSummonableCells()
        {
            // A cell counts as empty unless it holds a unit type above 0 with hp above 0; only my
            // board is marked, and the enemy board is left as it was.
            if (gm == null || stateManager == null || local == null) return;

            int mySide = local.MySide;
            bool[] mask = new bool[BattleStateManager.BoardCellCount];

            for (int i = 0; i < BattleStateManager.BoardCellCount; i++)
            {
                var cell = gm.GetCell(mySide, i);
                // 빈 슬롯만 표시
                mask[i] = !(cell.unitType > 0 && cell.hp > 0);
            }

            if (localBoardWorldView != null) localBoardWorldView.SetTargetableMask(mask);
            Debug.Log("[HUD] Showing summonable cells (green highlight)");
        }

        // ------------------------------------------------------------
        // Play selected card
        // ------------------------------------------------------------
        private void TryPlaySelectedCard()
        {
            // Reached by the second click on an instant spell. It checks turn and animation lock,
            // then the card, the target (the summon position for unit cards) and mana, before
            // locking the input and sending the play request.
            if (stateManager == null || gm == null) return;

            if (!stateManager.IsMyTurn) return;

            if (stateManager.IsAnimationLocked) return;

            int handIndex = stateManager.SelectedCardIndex;
            CardId cardId = stateManager.SelectedCardId;
            // For unit cards with a chosen summon position, that position replaces the selection's
            // target index.
            int targetIndex = stateManager.Selection.TargetIndex;

            if (handIndex < 0 || cardId == 0) return;

            CardDef def;
            if (!CardContent.TryGet(cardId, out def))
                return;

            if (def.IsSummonCard)
            {
                // 유닛 카드: 소환 위치가 설정돼 있으면 사용
                if (stateManager.HasSummonPosition)
                {
                    targetIndex = stateManager.SummonPosition;
                }
            }

            // ★ 타겟 필수 체크
            if (def.RequiresSelection || def.IsSummonCard)
            {
                // Cards that need a target or summon fail quietly here when none has been chosen;
                // no toast is shown.
                if (targetIndex < 0)
                {
                    Debug.Log("[HUD] TryPlaySelectedCard: targeting required but no target");
                    return;
                }
            }

            // 마나 부족 시 사용 차단
            if (!stateManager.CanAfford(cardId))
            {
                ShowToast(Loc.Get("battle.toast.not_enough_mana_long"), 1.2f);
                return;
            }

            // Input is locked in Resolving before the request goes out. CardPlayedRevealCo,
            // started by the card-played event, ends this animation state.
            stateManager.BeginAnimation(BattleStateManager.AnimationState.Resolving);

            // 타겟 지정 마스크 정리
            if (localBoardWorldView != null)
            {
                localBoardWorldView.ClearTargetableMask();
            }

            if (enemyBoardWorldView != null)
            {
                enemyBoardWorldView.ClearTargetableMask();
            }

            if (handView != null)
            {
                // ★ Discard 중인 슬롯 기억 → 완료 전까지 RefreshHandUI가 건드리지 않음
                _discardingSlotIndex = handIndex;
                // The slot index and the pending flag are set before the request, so hand updates
                // that arrive during the discard do not touch that slot or re-lay the fan.
                _pendingDiscardCompact = true;

                // When the discard finishes: if cards remain, the used slot is snapped to its fan
                // position for the new count; then both discard markers are cleared and the hand
                // is redrawn once.
                handView.PlayDiscardAndHide(handIndex, () =>
                {
                    // Reads the hand size at completion time, which by then may already reflect
                    // the server's update.
                    int newCount = stateManager?.HandCount ?? 0;
                    if (newCount > 0)
                    {
                        // 사용한 슬롯을 부채꼴 목표 위치로 스냅
                        handView.SnapSlotToFanTarget(handIndex, newCount);
                    }
                    // ★ Discard 완료 → _pendingDiscardCompact 해제 후 손패 갱신
                    _discardingSlotIndex = -1;
                    // Clearing this flag also releases any DeferredDrawFxUntilCompactDoneCo that
                    // is waiting on it.
                    _pendingDiscardCompact = false;
                    RefreshHandUI();
                });
            }

            // Sends the card id, the target or summon position, and the hand index; the id and
            // index are cast to ushort and byte.
            gm.RequestPlayCard(
                (ushort)cardId,
                targetIndex,
                (byte)handIndex
            );

            // Selections are cleared right after sending, without waiting for the server to
            // resolve the play.
            stateManager.ClearAllSelections();

            // 조건형 필터 초기화
            _spellTargetCondition = EffectCondition.Always;
            _spellTargetConditionValue = 0;
        }

        /// <summary>
        /// Shows the played card (when it is defined and a display view exists), waits one frame,
        /// then ends the animation state and redraws the turn UI and the hand.
        /// </summary>
        private IEnumerator CardPlayedRevealCo(CardId id, bool isMine = true)
        {
            CardDef def;
            
            if (cardDisplayView != null && CardContent.TryGet(id, out def))
            {
                cardDisplayView.ShowAsPlayedCard(in def, true);
            }

            // The one-frame yield means the animation lock outlasts the event frame by exactly one
            // frame.
            yield return null;

            if (stateManager != null)
            {
                stateManager.EndAnimation();
            }
            
            RefreshTurnUI();
            RefreshHandUI();
        }

        private void OnEndTurnClicked()
        {
            // Guards: a manager and state manager, my turn, and no animation lock; the turn-end
            // sound plays only after all of them pass.
            if (gm == null || stateManager == null) return;

            if (!stateManager.IsMyTurn) return;

            if (stateManager.IsAnimationLocked) return;

            AudioManager.Play(SFXType.TurnEnd);

            // ★ 튜토리얼: 턴 종료 알림 (gm.RequestEndTurn()보다 먼저)
            if (TutorialManager.Instance != null)
            {
                // The tutorial hears about the end turn before the request is sent and before
                // selections are cleared.
                TutorialManager.Instance.NotifyEndTurn();
            }

            // 턴 종료 시 모든 선택 해제
            ClearSelection();
            // Selections are cleared first, so no highlight or hand selection carries into the
            // opponent's turn.
            gm.RequestEndTurn();
        }

        // ------------------------------------------------------------
        // Resolve refs
        // ------------------------------------------------------------
        private void ResolveRefs()
        {
            // Only empty references are filled; inspector assignments and earlier results are
            // kept.
            if (gm == null)
                gm = FindFirstObjectByType<BattleNetGameManager>();

            if (local == null)
                local = LocalPlayerState.Instance;

            if (stateManager == null)
                stateManager = BattleStateManager.Instance;

            if (boardSelectionManager == null)
                boardSelectionManager = BoardSelectionManager.Instance;
        }

        /// <summary>
        /// HandView가 있으면 HandView에서 슬롯 가져오고, 없으면 인스펙터 배열 사용
        /// </summary>
        private void ResolveSlots()
        {
            // The hand view's own slot list wins over the inspector array, so handSlotViews is
            // used only when no hand view is assigned.
            if (handView != null)
            {
                _slots = handView.GetSlotViews();
            }
            else
            {
                _slots = handSlotViews;
            }

            // With no slots the count is left unclamped. Otherwise, e.g., 12 becomes 10 and 1
            // becomes 3, and every slot starts inactive until the first hand refresh.
            if (_slots == null) return;

            // 슬롯 수 제한 (3~10)
            handSlotCount = Mathf.Clamp(handSlotCount, 3, 10);

            // 슬롯 초기 비활성화
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] != null)
                    _slots[i].gameObject.SetActive(false);
            }
        }

        private void RefreshHandUI()
        {
            if (stateManager == null || _slots == null) return;

            // Redraws every visible slot from the state manager: hidden before the reveal, skipped
            // while discarding, deactivated when empty, and otherwise given the card, selection
            // and interactability, followed by the fan layout.
            int selected = stateManager.SelectedCardIndex;
            // Computed once per redraw; each slot then combines it with its own affordability.
            bool interactable = CanInteractHand();

            // ★ 핸드 공개 전 (멀리건 완료/동기화 대기) → 슬롯 숨김
            bool handNotRevealed = !_handRevealed;

            // Loops up to the smaller of handSlotCount and the slot array length, so slots beyond
            // the count keep their last state.
            for (int i = 0; i < handSlotCount && i < _slots.Length; i++)
            {
                var slot = _slots[i];
                if (slot == null) continue;

                // ★ Discard 애니메이션 중인 슬롯은 건드리지 않음
                if (i == _discardingSlotIndex)
                {
                    continue;
                }

                // Before the reveal every slot is switched off, even one holding a card.
                if (handNotRevealed)
                {
                    if (slot.gameObject.activeSelf) slot.gameObject.SetActive(false);
                    continue;
                }

                // A missing card id (0) is what deactivates a slot, so gaps in the hand appear as
                // missing slots.
                CardId cardId = stateManager.GetCard(i);
                bool isSelected = (i == selected);
                bool canAfford = stateManager.CanAfford(cardId);

                // 빈 슬롯 → 비활성화
                if (cardId == 0)
                {
                    if (slot.gameObject.activeSelf)
                        slot.gameObject.SetActive(false);
                    continue;
                }

                // 비활성 슬롯이면 활성화
                bool wasInactive = !slot.gameObject.activeSelf;
                // Slots that were off are switched on here; whether they were off decides the draw
                // transparency below.
                if (wasInactive)
                    slot.gameObject.SetActive(true);

                if (CardContent.TryGet(cardId, out var def))
                {
                    // 손패 표시
                    slot.ClearMulliganState();
                    bool finalInteractable = interactable && canAfford;
                    slot.SetCard(in def, isSelected, finalInteractable, canAfford);

                    // Each redraw rebinds the slot to its current index with the same three
                    // callbacks Awake used.
                    slot.Bind(i, OnHandSlotClicked, OnHandSlotLongPress, OnHandSlotLongPressRelease);
                }

                // ★ 드로우 애니메이션 중 새로 켜진 슬롯은 투명하게 시작 (드로우 FX가 표시)
                if (wasInactive && stateManager.CurrentAnimationState == BattleStateManager.AnimationState.Drawing)
                {
                    // Slots that come on during a draw start fully transparent; the draw FX is
                    // what makes them visible.
                    var cg = slot.GetComponent<CanvasGroup>();
                    if (cg != null) cg.alpha = 0f;
                }
            }
            
            // ★ 손패 레이아웃 갱신 (Discard/드로우 애니메이션 중에는 생략)
            if (handView != null && !handNotRevealed)
            {
                // The fan layout runs only when no discard is animating and no draw is running,
                // over 0.12 s, with the selected index so the selected card can be laid out
                // differently.
                bool isDrawing = stateManager.CurrentAnimationState == BattleStateManager.AnimationState.Drawing;
                if (_discardingSlotIndex < 0 && !isDrawing)
                    handView.RefreshLayout(true, 0.12f, selected);
            }
        }

        /// <summary>
        /// 상대 손패 UI 갱신 - enemyHandView가 있을 때만 사용
        /// 카드 내용은 보이지 않고 뒷면만 보여줌
        /// </summary>
        private void RefreshEnemyHandUI()
        {
            if (enemyHandView == null) return;

            // 초기화되지 않았으면 스킵
            if (gm == null || stateManager == null || stateManager.MySide < 0)
                return;

            // Returns until my side is known, since the enemy side is computed as 1 − mySide.
            int enemySide = 1 - stateManager.MySide;
            int currentEnemyHandCount = gm.GetHandCount(enemySide);

            // ★ 핸드 개수가 변하지 않았으면 패스
            if (currentEnemyHandCount == _lastEnemyHandCount)
                return;

            // The cache skips unchanged counts. Example: 5 then 5 does nothing; 5 then 6 turns
            // slots 0–5 on and the rest off, then re-lays the fan.
            _lastEnemyHandCount = currentEnemyHandCount;

            // 슬롯들 가져오기
            var slots = enemyHandView.GetSlotViews();
            if (slots == null) return;

            // 상대 손패 카드 수만큼 슬롯 활성화
            for (int i = 0; i < slots.Length; i++)
            {
                var slot = slots[i];
                if (slot == null) continue;

                // Slots below the count are switched on with their back set; slots at or past it
                // are switched off.
                if (i < currentEnemyHandCount)
                {
                    slot.gameObject.SetActive(true);
                    slot.SetBack(false);
                }
                else
                {
                    slot.gameObject.SetActive(false);
                }
            }

            // ★ 상대 손패 레이아웃 갱신
            enemyHandView.RefreshLayout(true, CardClickDebounceTime);
        }

        private void RefreshEnergyUI()
        {
            if (stateManager == null) return;

            int current = stateManager.Energy;
            int cap = stateManager.EnergyCap;

            // Shown as "current/cap", e.g. "3/5".
            if (energyText) energyText.text = $"{current}/{cap}";

            // Mana slot UI
            RefreshManaSlots(current, cap);
        }

        /// <summary>
        /// 마나 슬롯 UI 갱신
        /// </summary>
        private void RefreshManaSlots(int current, int cap)
        {
            // Example: cap 5 and current 3 → slots 0–2 get the filled color, 3–4 the empty color,
            // and slots 5 and up are hidden.
            if (manaSlots == null || manaSlots.Length == 0) return;

            for (int i = 0; i < manaSlots.Length; i++)
            {
                if (manaSlots[i] == null) continue;

                // Slots are switched on or off every call, so a lower cap hides slots shown
                // earlier.
                if (i < cap)
                {
                    manaSlots[i].gameObject.SetActive(true);
                    manaSlots[i].color = (i < current) ? manaFilledColor : manaEmptyColor;
                }
                else
                {
                    manaSlots[i].gameObject.SetActive(false);
                }
            }
        }

        private void RefreshAll()
        {
            // ★ GM이 없거나 Spawned되지 않았으면 일부만 갱신
            if (gm == null || !gm.IsNetSpawned)
            {
                // Before the manager is spawned, only the hand and energy, which come from the
                // state manager, are redrawn; turn, HP and enemy hand need the manager.
                RefreshHandUI();
                RefreshEnergyUI();
                return;
            }
            
            RefreshHandUI();
            RefreshEnergyUI();
            RefreshTurnUI();
            RefreshBaseHpUI();
            RefreshEnemyHandUI();  // 상대 손패 뒷면 표시
        }

        /// <summary>
        /// Each call plays the turn-start sound. This method also runs on mode changes, hand
        /// reveals, card reveals and match end, not just turn changes.
        /// </summary>
        private void RefreshTurnUI()
        {
            if (stateManager == null) return;

            bool isMyTurn = stateManager.IsMyTurn;

            // Turn notification sound
            AudioManager.Play(SFXType.TurnStart);

            // ★ GM이 없거나 Spawned되지 않았으면 기본값 처리
            bool isPlaying = false;
            // Phase read failures that throw InvalidOperationException are treated as not playing,
            // so the HUD shows the waiting state instead of failing.
            if (gm != null && gm.IsNetSpawned)
            {
                try { isPlaying = gm.CurrentPhase == BattleNetGameManager.GamePhase.Playing; }
                catch (System.InvalidOperationException) { isPlaying = false; }
            }

            if (turnText)
            {
                if (!isPlaying)
                {
                    turnText.text = "WAITING...";
                }
                else
                {
                    turnText.text = isMyTurn ? "MY TURN" : "ENEMY TURN";
                }
            }

            if (endTurnButton != null)
            {
                // The end-turn button can be clicked only in Playing, on my turn, without an
                // animation lock; the glow runs only when clicking is possible.
                bool can = isPlaying && isMyTurn && !stateManager.IsAnimationLocked;
                endTurnButton.interactable = can;

                if (endTurnButtonText)
                    endTurnButtonText.text = isMyTurn ? endTurnActiveText : endTurnInactiveText;

                // Label and color follow the turn alone, so during a lock on my turn the button
                // keeps its active label and color but cannot be clicked.
                if (endTurnButtonImage)
                    endTurnButtonImage.color = isMyTurn ? endTurnActiveColor : endTurnInactiveColor;

                // Play glow during my turn
                UpdateEndTurnButtonGlow(isMyTurn && can);
            }

            // Glow my board
            UpdateBoardTurnIndicator(isMyTurn);
        }

        /// <summary>
        /// End Turn button glow effect
        /// </summary>
        private void UpdateEndTurnButtonGlow(bool active)
        {
            // The old tween is always killed before restyling. When active, the color loops back
            // and forth to the glow color over 0.8 s each way, forever; when inactive, it is set
            // straight to the inactive color, replacing any halfway glow color.
            _endTurnGlowTween?.Kill();

            if (endTurnButtonImage == null) return;

            if (active)
            {
                // Active → repeat glow
                _endTurnGlowTween = endTurnButtonImage
                    .DOColor(endTurnActiveGlowColor, 0.8f)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
            }
            else
            {
                endTurnButtonImage.color = endTurnInactiveColor;
            }
        }

        /// <summary>
        /// Board turn indicator - green glow during my turn
        /// </summary>
        private void UpdateBoardTurnIndicator(bool isMyTurn)
        {
            if (myBoardGlowOverlay == null) return;

            _boardGlowTween?.Kill();

            // Fades to the active tint on my turn and to the inactive color otherwise, killing any
            // fade still running.
            Color targetColor = isMyTurn ? boardActiveColor : boardInactiveColor;
            _boardGlowTween = myBoardGlowOverlay
                .DOColor(targetColor, boardGlowFadeDuration)
                .SetEase(Ease.OutQuad);
        }

        /// <summary>
        /// Stop board glow effect
        /// </summary>
        private void StopBoardGlowEffect()
        {
            _boardGlowTween?.Kill();
            _boardGlowTween = null;
        }

        /// <summary>
        /// Stop End Turn button glow
        /// </summary>
        private void StopEndTurnButtonGlow()
        {
            // Nulling after the kill makes a second call a no-op.
            _endTurnGlowTween?.Kill();
            _endTurnGlowTween = null;
        }

        private void RefreshBaseHpUI()
        {
            // The text reads my HP first, e.g. "BaseHP 20 : 17"; the portrait refresh that follows
            // also updates the enemy base highlight.
            if (local == null) return;
            if (baseHpText)
            {
                baseHpText.text = $"BaseHP {local.MyBaseHP} : {local.EnemyBaseHP}";
            }

            // Update player portraits
            RefreshBaseHpUI_Split();
        }

        // ------------------------------------------------------------
        // Guards
        // ------------------------------------------------------------
        private bool CanInteractHand()
        {
            if (stateManager == null)
            {
                Debug.LogWarning("[HUD] CanInteractHand: stateManager is null!");
                return false;
            }

            // Checks in priority order: start sequence, my turn, animation lock, Ready mode; only
            // the first failing reason is logged.
            bool result = true;
            string reason = "";

            // 게임 시작 시퀀스 진행 중엔 손패 못 건드림
            if (_localSequenceStarted)
            {
                result = false;
                reason = "Game start sequence in progress";
            }
            else if (!stateManager.IsMyTurn)
            {
                result = false;
                reason = "Not my turn";
            }
            else if (stateManager.IsAnimationLocked)
            {
                result = false;
                reason = "Animation locked";
            }
            else if (stateManager.CurrentMode != BattleStateManager.InputMode.Ready)
            {
                result = false;
                reason = $"Wrong mode ({stateManager.CurrentMode})";
            }

            if (!result)
            {
                Debug.Log($"[HUD] CanInteractHand=false: {reason}");
            }

            return result;
        }

        private void SetEnemyHandBack(BattleHandView view, int activeCount)
        {
            if (view == null) return;

            var slots = view.GetSlotViews();
            if (slots == null) return;

            // Only the first activeCount slots get their backs set; no slot is switched on or off
            // here.
            for (int i = 0; i < slots.Length && i < activeCount; i++)
            {
                var slot = slots[i];
                if (slot != null) slot.SetBack(false);
            }
        }

        // ------------------------------------------------------------
        // Toast coroutine
        // ------------------------------------------------------------
        private IEnumerator ToastCo(string msg, float seconds)
        {
            toastGroup.gameObject.SetActive(true);
            toastText.text = msg;

            yield return FadeCanvasGroup(toastGroup, 0f, 1f, toastFadeIn);
            // Hold and fades use unscaled or realtime waits, so a paused timeScale does not freeze
            // a toast; the hold is at least 0.05 s.
            yield return new WaitForSecondsRealtime(Mathf.Max(0.05f, seconds));
            yield return FadeCanvasGroup(toastGroup, 1f, 0f, toastFadeOut);

            toastGroup.gameObject.SetActive(false);
        }

        private IEnumerator FadeCanvasGroup(CanvasGroup cg, float from, float to, float dur)
        {
            if (cg == null) yield break;

            // The start value is written first. A zero or negative duration jumps straight to the
            // end value; otherwise unscaled time drives the lerp, and the last assignment lands
            // exactly on the end value. Example: 0.08 s at 60 fps takes about five steps.
            cg.alpha = from;
            if (dur <= 0f)
            {
                cg.alpha = to;
                yield break;
            }

            float t = 0f;
            while (t < dur)
            {
                t += Time.unscaledDeltaTime;
                cg.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(t / dur));
                yield return null;
            }
            cg.alpha = to;
        }

        // ============================================================
        // ★ Turn Notification Image (▶ 플레이어/상대 턴 시작 알림)
        // ============================================================

        /// <summary>
        /// 턴 변경 시 턴 알림 이미지 표시
        /// </summary>
        public void ShowTurnNotification(bool isMyTurn)
        {
            // A newer notification stops the older one midway, which can leave the older one's
            // image showing; the new one only hides the other side's image.
            if (_turnNotificationCo != null)
                StopCoroutine(_turnNotificationCo);

            _turnNotificationCo = StartCoroutine(TurnNotificationCo(isMyTurn));
        }

        private IEnumerator TurnNotificationCo(bool isMyTurn)
        {
            if (toastGroup == null) yield break;

            // ★ 플레이어/상대 턴 이미지 전환
            var activeImage = isMyTurn ? playerTurnImage : enemyTurnImage;
            // Exactly one of the two images is shown, and the other is hidden at the start.
            var inactiveImage = isMyTurn ? enemyTurnImage : playerTurnImage;

            if (activeImage != null)
                activeImage.SetActive(true);
            if (inactiveImage != null)
                inactiveImage.SetActive(false);

            // 기존 텍스트 비활성화 (이미지로 대체)
            if (toastText != null)
                toastText.gameObject.SetActive(false);

            // 알림 표시
            toastGroup.gameObject.SetActive(true);

            // Uses the same group and fade times as the toast, while the text is hidden so only
            // the image shows; the text is turned back on after the fade-out.
            yield return FadeCanvasGroup(toastGroup, 0f, 1f, toastFadeIn);
            yield return new WaitForSecondsRealtime(turnNotificationDuration);
            yield return FadeCanvasGroup(toastGroup, 1f, 0f, toastFadeOut);

            toastGroup.gameObject.SetActive(false);

            // 이미지 정리
            if (activeImage != null)
                activeImage.SetActive(false);

            // 텍스트 복원 (다음 알림에 사용)
            if (toastText != null)
                toastText.gameObject.SetActive(true);

            _turnNotificationCo = null;
        }

        // ------------------------------------------------------------
        // Coin flip / Mulligan event handlers
        // ------------------------------------------------------------

        private void OnGM_CoinFlipResult(int firstPlayerSide)
        {
            // 코인플립 표시는 LocalGameStartSequence()에서 처리
            Debug.Log($"[HUD] CoinFlip result received (ignored): firstPlayerSide={firstPlayerSide}");
        }

        private void OnGM_PhaseChanged(BattleNetGameManager.GamePhase phase)
        {
            Debug.Log($"[HUD] Phase changed: {phase}");

            switch (phase)
            {
                // Every handled phase hides the loading panel. Setup also refreshes everything,
                // and Mulligan leaves spawning cards to EnsureHandForMulligan.
                case BattleNetGameManager.GamePhase.Setup:
                    HideLoadingImages();
                    RefreshAll();
                    break;

                case BattleNetGameManager.GamePhase.CoinFlip:
                    HideLoadingImages();
                    break;

                case BattleNetGameManager.GamePhase.Mulligan:
                    // ★ 멀리건 카드 스폰은 EnsureHandForMulligan()에서 Hand 데이터 확인 후 수행
                    Debug.Log($"[HUD] Mulligan phase, localSeq={_localSequenceStarted}");
                    
                    HideLoadingImages();
                    break;

                // Playing starts only after the coin effect stops, so the mulligan panel is not
                // hidden and play does not begin under a running coin flip.
                case BattleNetGameManager.GamePhase.Playing:
                    Debug.Log($"[HUD] Playing phase started, coinPlaying={coinFlipEffect?.IsPlaying}");
                    HideLoadingImages();

                    // ★ 동전 던지기 애니메이션이 아직 재생 중이면 끝날 때까지 대기
                    if (coinFlipEffect != null && coinFlipEffect.IsPlaying)
                    {
                        Debug.Log($"[HUD] Coin still playing, waiting for completion...");
                        StartCoroutine(WaitForCoinThenStartPlaying());
                        break;
                    }

                    HideMulliganUI();
                    StartPlayingPhase();
                    break;
            }
        }

        private IEnumerator WaitForCoinThenStartPlaying()
        {
            Debug.Log($"[HUD] WaitForCoinThenStartPlaying started");

            float timeout = 5f;
            float elapsed = 0f;

            // Waits up to 5 s for the effect, then hides the mulligan panel and starts play
            // regardless.
            while (coinFlipEffect != null && coinFlipEffect.IsPlaying && elapsed < timeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }

            Debug.Log($"[HUD] Coin completed after {elapsed:F2}s, starting Playing phase");
            HideMulliganUI();
            StartPlayingPhase();
        }

        /// <summary>
        /// Playing 페이즈 시작 시 공통 처리
        /// </summary>
        private void StartPlayingPhase()
        {
            // Clearing the start flag here lets hand input and turn notifications work again. Card
            // mode is then selected, everything is refreshed, a hand check is scheduled, and in
            // the tutorial the tutorial manager is started.
            _localSequenceStarted = false;

            if (stateManager != null)
                stateManager.SwitchToCardMode();

            RefreshAll();

            // ★ Playing 진입 시 핸드 동기화 확인
            StartCoroutine(EnsureHandSyncOnPlayingPhase());

            // ★ 튜토리얼 시작
            if (MatchContext.IsTutorial)
            {
                // The tutorial manager gets the game manager first, and starts 0.15 s later in a
                // coroutine, after the Playing setup has run.
                var tm = TutorialManager.Instance;
                if (tm != null)
                {
                    // ★ 먼저 Initialize로 GM 연결
                    tm.Initialize(gm);
                    // 그리고 StartTutorial 호출
                    StartCoroutine(DelayedTutorialStart(tm));
                }
                else
                {
                    Debug.LogWarning("[HUD] TutorialManager not found in scene!");
                }
            }
        }

        /// <summary>
        /// 튜토리얼 지연 시작
        /// </summary>
        private IEnumerator DelayedTutorialStart(TutorialManager tm)
        {
            // Scaled seconds, so a paused timeScale also pauses the tutorial start.
            yield return new WaitForSeconds(0.15f);
            
            tm.StartTutorial();
            Debug.Log("[HUD] Tutorial started");
        }

        private void HideLoadingImages()
        {
            // Only the loading panel is hidden; the coin-flip images are left alone.
            if (loadingPanel != null)
                loadingPanel.SetActive(false);
        }

        /// <summary>
        /// 멀리건 시작 처리
        /// </summary>
        private void OnGM_MulliganStart()
        {
            // ★ 방어: LocalGameStartSequence/Mulligan UI가 이미 시작됐으면 중복 호출 무시
            if (_localSequenceStarted || _isInMulligan)
            {
                Debug.Log($"[HUD] Mulligan RPC ignored - localSeq={_localSequenceStarted}, inMulligan={_isInMulligan}");
                return;
            }

            Debug.Log($"[HUD] Mulligan started via RPC!");
            // This RPC path opens the mulligan like the local sequence does, but only when neither
            // the local sequence nor a mulligan has started, so the two never open it twice.
            _isInMulligan = true;
            _mulliganDone = false;
            _mulliganSelectedIndices.Clear();

            ShowMulliganUI();

            // ★ 카드 스폰 전 Hand 데이터 보장 (Client에서 Hand가 비어있을 수 있음)
            StartCoroutine(EnsureHandForMulligan());

            // 타이머 표시 시작
            StartCoroutine(UpdateMulliganTimer());
        }

        /// <summary>
        /// 멀리건 카드 스폰 전 Hand 데이터 보장
        /// 핸드가 이미 있으면 즉시 스폰, 없으면 서버 동기화 대기
        /// </summary>
        private IEnumerator EnsureHandForMulligan()
        {
            // Spawns at once when the hand already has cards. Otherwise a client requests a sync,
            // and the method polls for up to 5 s, asking again about every 0.3 s, then spawns
            // whatever is there.
            float timeout = 5f;
            float elapsed = 0f;
            float retryInterval = 0.3f;

            // 이미 핸드가 있으면 즉시 스폰
            if (stateManager != null && stateManager.HandCount > 0)
            {
                // Host or client with data already present: cards spawn in the same frame, without
                // any sync request.
                Debug.Log($"[HUD] EnsureHand: Hand already available ({stateManager.HandCount} cards), spawning immediately");
                SpawnMulliganCards();
                Debug.Log($"[HUD] EnsureHandForMulligan complete. HandCount={stateManager?.HandCount ?? -1}");
                yield break;
            }

            // Client라면 초기 핸드 동기화 요청
            if (gm != null && gm.Runner != null && !gm.HasStateAuthority)
            {
                gm.RequestHandSyncFromHost();
                Debug.Log("[HUD] EnsureHand: immediate sync request sent");
            }

            // 아직 Hand가 없으면 폴링해서 대기
            yield return null;
            // One frame passes after the first request before polling begins.
            elapsed += Time.deltaTime;

            // Repeat check: when elapsed moves from 0.29 to 0.31, floor(0.31/0.3) = 1 is greater
            // than floor(0.29/0.3) = 0, so a new request is sent once per 0.3 s boundary crossed.
            while (stateManager != null && stateManager.HandCount == 0 
                   && elapsed < timeout)
            {
                // 주기적으로 핸드 재요청
                if (gm != null && gm.Runner != null && !gm.HasStateAuthority 
                    && Mathf.FloorToInt(elapsed / retryInterval) > Mathf.FloorToInt((elapsed - Time.deltaTime) / retryInterval))
                {
                    gm.RequestHandSyncFromHost();
                    Debug.Log($"[HUD] EnsureHand: requesting sync... elapsed={elapsed:F1}s");
                }

                yield return null;
                elapsed += Time.deltaTime;
            }

            if (stateManager != null && stateManager.HandCount == 0)
            {
                Debug.LogError($"[HUD] ❌ Hand still empty after {timeout}s timeout! Mulligan will show defaults.");
            }

            // After a timeout the spawn still runs; finding no cards, it starts the retry
            // coroutine as a second chance.
            SpawnMulliganCards();
            Debug.Log($"[HUD] EnsureHandForMulligan complete. HandCount={stateManager?.HandCount ?? -1}");
        }

        /// <summary>
        /// 멀리건 완료 처리
        /// </summary>
        private void OnGM_MulliganComplete(int side)
        {
            // Completion arrives per side; only my side's completion locks the confirm button and
            // turns the cards into plain, unclickable cards. The panel stays open until both
            // players are done.
            Debug.Log($"[HUD] Mulligan complete for side {side}");

            int mySide = local != null ? local.MySide : -1;

            if (side == mySide)
            {
                // Mulligan UI는 전체 완료까지 유지

                _mulliganDone = true;
                // The selection is cleared before the swapped cards are redrawn, so no card shows
                // as marked afterwards.
                _mulliganSelectedIndices.Clear();

                // 확인 버튼 비활성화
                if (mulliganConfirmButton != null) mulliganConfirmButton.interactable = false;
                if (mulliganGuideText != null) mulliganGuideText.text = "";

                // Swap 완료 후 카드를 정상 상태로 갱신 (클릭 불가)
                StartCoroutine(UpdateMulliganCardsAfterSwap());
            }
        }

        private IEnumerator UpdateMulliganCardsAfterSwap()
        {
            // The 0.1 s wait gives the replaced cards time to arrive before the views are read
            // again.
            yield return new WaitForSeconds(0.1f);

            for (int i = 0; i < _mulliganCardViews.Count; i++)
            {
                var view = _mulliganCardViews[i];
                if (view == null) continue;

                // Each view reads the card at its recorded hand index, passing the same positions
                // RefreshHandUI uses for selected, interactable and affordable (false, false,
                // true); the button is then disabled as well.
                int handIndex = _mulliganHandIndices[i];
                CardId cardId = stateManager.GetCard(handIndex);

                if (cardId != 0 && CardContent.TryGet(cardId, out var def))
                {
                    view.SetCard(in def, false, false, true);
                    view.ClearMulliganState();
                }

                // 클릭만 막기: 버튼 비활성화
                if (view.Button != null)
                    view.Button.interactable = false;
            }
        }

        /// <summary>
        /// 멀리건 전체 완료 처리
        /// </summary>
        private void OnGM_MulliganAllDone()
        {
            Debug.Log("[HUD] Mulligan all done!");
            // Both players are done: the mulligan and start-sequence flags clear, the panel and
            // cards are removed, card mode is selected and portraits are set, before the hand
            // reveal starts.
            _isInMulligan = false;
            _mulliganDone = true;
            _localSequenceStarted = false;  // 게임 시작 시퀀스 완료

            // Mulligan UI 숨김 + 카드 정리
            _mulliganSelectedIndices.Clear();
            HideMulliganUI();
            ClearMulliganCards();

            // 카드 모드로 전환하여 손패 사용 가능하게
            if (stateManager != null)
                stateManager.SwitchToCardMode();

            SetupPlayerPortraits();

            // ★ Client: 핸드 동기화 확보 후 공개
            if (gm != null && !gm.HasStateAuthority)
            {
                Debug.Log("[HUD] Client: waiting for hand sync before reveal...");
                // A client waits for fresh hand data: the pending flag makes the next hand update
                // perform the reveal, and a 2 s timeout forces it if no data comes; the host
                // reveals at once.
                _pendingHandReveal = true;
                gm.RequestHandSyncFromHost();
                // 최대 2초 대기, 그 안에 데이터 안 오면 강제 공개
                _handRevealTimeoutCo = StartCoroutine(HandRevealTimeoutCo(2f));
            }
            else
            {
                // ★ [Host] 즉시 공개
                DoHandRevealAfterSync();
            }
        }

        /// <summary>
        /// 핸드 데이터 수신 후 손패 UI 공개
        /// OnStateManager_HandChanged / HandRevealTimeoutCo에서 호출
        /// </summary>
        private void DoHandRevealAfterSync()
        {
            // Clears the pending flag and stops the timeout first, so the hand-change path and the
            // timeout path can never both reveal.
            _pendingHandReveal = false;
            if (_handRevealTimeoutCo != null)
            {
                StopCoroutine(_handRevealTimeoutCo);
                _handRevealTimeoutCo = null;
            }

            _handRevealed = true;
            RefreshHandUI();
            RefreshTurnUI();

            // ★ 손패 카드 전체 드로우 FX (멀리건 완료 뒤 한 번만)
            if (handView != null && stateManager != null)
            {
                int totalHand = stateManager.HandCount;
                // Every card in the hand gets the draw FX once here, at the end of the mulligan.
                handView.RevealAllCardsWithDrawFx(totalHand);
                Debug.Log($"[HUD] Mulligan done - RevealAllCards: {totalHand} cards (synced)");
            }
        }

        /// <summary>
        /// 핸드 동기화 실패 시 강제 공개 (네트워크 지연 대비 타임아웃)
        /// </summary>
        private System.Collections.IEnumerator HandRevealTimeoutCo(float timeout)
        {
            // Scaled seconds; the reveal is forced only if no hand update has cleared the pending
            // flag during the wait.
            yield return new WaitForSeconds(timeout);
            if (_pendingHandReveal)
            {
                Debug.LogWarning($"[HUD] Hand reveal timeout ({timeout}s), forcing reveal");
                DoHandRevealAfterSync();
            }
        }

        /// <summary>
        /// 멀리건 UI 표시
        /// </summary>
        private void ShowMulliganUI()
        {
            if (mulliganPanel != null)
                mulliganPanel.SetActive(true);

            // Reopening always re-enables confirm and restores the guide text; callers that open
            // an already-finished mulligan disable them right after.
            if (mulliganConfirmButton != null)
                mulliganConfirmButton.interactable = true;

            // The end-turn button is hidden while the panel is up and shown again by
            // HideMulliganUI.
            if (mulliganGuideText != null)
                mulliganGuideText.text = Loc.Get("battle.mulligan.guide");

            // 멀리건 중 End Turn 버튼 숨김
            if (endTurnButton != null)
                endTurnButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// 멀리건 UI 숨김
        /// </summary>
        private void HideMulliganUI()
        {
            _isInMulligan = false;
            // Clearing _isInMulligan ends the mulligan timer loop and the retry loop on their next
            // check; the retry flag is reset so a later mulligan could retry again.
            _mulliganRetryRunning = false;

            if (mulliganPanel != null)
                mulliganPanel.SetActive(false);

            // End Turn 버튼 복원
            if (endTurnButton != null)
                endTurnButton.gameObject.SetActive(true);
        }

        /// <summary>
        /// 멀리건 카드 스폰 (Hand에서 직접)
        /// </summary>
        private void SpawnMulliganCards()
        {
            // Old cards are destroyed first, so the lists always describe only the cards spawned
            // by this call.
            ClearMulliganCards();

            if (mulliganCardRoot == null || mulliganCardPrefab == null)
            {
                Debug.LogWarning("[HUD] MulliganCardRoot or MulliganCardPrefab is null!");
                return;
            }

            if (stateManager == null)
            {
                Debug.LogWarning("[HUD] StateManager is null!");
                return;
            }

            int handCount = stateManager.HandCount;
            Debug.Log($"[HUD] SpawnMulliganCards: handCount={handCount}");

            // Hand에서 직접 카드 표시
            for (int i = 0; i < handSlotCount; i++)
            {
                // Walks hand indices up to handSlotCount and skips empty and unknown cards; the
                // handCount logged above does not limit the loop.
                CardId cardId = stateManager.GetCard(i);
                if (cardId == 0) continue;

                if (!CardContent.TryGet(cardId, out var def))
                {
                    Debug.LogError($"[HUD] ❌ Mulligan: CardId={cardId} ({((int)cardId)}) NOT FOUND in CardContent!");
                    continue;
                }

                var cardView = Instantiate(mulliganCardPrefab, mulliganCardRoot);
                cardView.gameObject.SetActive(true);
                cardView.SetCard(in def, false, true, true);

                int capturedHandIndex = i;
                // The view index passed to Bind is the position in the lists, not the hand index.
                // Example: cards at hand 0 and 2 with hand 1 empty give views 0 and 1, mapped to
                // hand 0 and 2.
                _mulliganHandIndices.Add(capturedHandIndex);
                _mulliganCardViews.Add(cardView);

                int viewIndex = _mulliganCardViews.Count - 1;
                cardView.Bind(viewIndex, OnMulliganCardClicked, null, null);

                Debug.Log($"[HUD] Spawned mulligan card: index={i}, cardId={cardId}");
            }

            Debug.Log($"[HUD] Total mulligan cards spawned: {_mulliganCardViews.Count}");

            // ★ Safety: 카드 스폰에 실패한 경우 재시도
            if (_mulliganCardViews.Count == 0 && _isInMulligan && !_mulliganDone && !_mulliganRetryRunning)
            {
                Debug.LogWarning($"[HUD] ⚠ 0 mulligan cards spawned, starting retry...");
                // With no card spawned during an open mulligan, one retry coroutine is started;
                // the flag blocks a second one.
                _mulliganRetryRunning = true;
                StartCoroutine(RetrySpawnMulliganCards());
            }
        }

        /// <summary>
        /// Safety 재시도: 핸드 데이터가 나중에 도착한 경우 카드 다시 스폰
        /// </summary>
        private IEnumerator RetrySpawnMulliganCards()
        {
            float timeout = 3f;
            float elapsed = 0f;

            while (_isInMulligan && !_mulliganDone && elapsed < timeout)
            {
                yield return new WaitForSeconds(0.3f);
                // A fixed 0.3 s step per pass, so the 3 s budget allows about ten checks; each
                // check either respawns the cards or, on a client, asks the host again.
                elapsed += 0.3f;

                // 핸드 데이터가 도착했으면 재시도
                if (stateManager != null && stateManager.HandCount > 0)
                {
                    Debug.Log($"[HUD] ★ Retry: Hand data arrived ({stateManager.HandCount} cards), re-spawning mulligan cards");
                    // The flag is cleared before respawning, so a respawn that still finds nothing
                    // could start a new retry.
                    _mulliganRetryRunning = false;
                    SpawnMulliganCards();
                    yield break;
                }

                // Client라면 핸드 재요청
                if (gm != null && gm.Runner != null && !gm.HasStateAuthority)
                {
                    gm.RequestHandSyncFromHost();
                }
            }

            _mulliganRetryRunning = false;
            
            // 최종: 여전히 카드가 없으면 로그
            if (_mulliganCardViews.Count == 0)
            {
                Debug.LogError($"[HUD] ❌ Retry failed: still 0 mulligan cards after timeout");
            }
        }

        /// <summary>
        /// 멀리건 카드 정리
        /// </summary>
        private void ClearMulliganCards()
        {
            // Destroys the card objects, then empties both parallel lists together.
            foreach (var card in _mulliganCardViews)
            {
                if (card != null) Destroy(card.gameObject);
            }
            _mulliganCardViews.Clear();
            _mulliganHandIndices.Clear();
        }

        /// <summary>
        /// 멀리건 카드 클릭 (토글)
        /// </summary>
        private void OnMulliganCardClicked(int viewIndex)
        {
            if (!_isInMulligan || _mulliganDone) return;
            if (viewIndex < 0 || viewIndex >= _mulliganHandIndices.Count) return;

            // The view index is mapped back to its hand index, and the selection set stores hand
            // indices, so a toggle survives a rebuild only when the indices match.
            int handIndex = _mulliganHandIndices[viewIndex];

            if (_mulliganSelectedIndices.Contains(handIndex))
            {
                _mulliganSelectedIndices.Remove(handIndex);
                Debug.Log($"[HUD] Mulligan deselect: handIndex={handIndex}");
            }
            else
            {
                _mulliganSelectedIndices.Add(handIndex);
                Debug.Log($"[HUD] Mulligan select: handIndex={handIndex}");
            }

            RefreshMulliganCards();

            if (mulliganGuideText != null)
            {
                int count = _mulliganSelectedIndices.Count;
                // With a nonzero count the guide shows the formatted "selected" string with that
                // count, e.g. 2; with none it returns to the base guide.
                mulliganGuideText.text = (count > 0) ? Loc.Format("battle.mulligan.selected", count) : Loc.Get("battle.mulligan.guide");
            }
        }

        /// <summary>
        /// 손패 오버플로우 연출
        /// </summary>
        private void OnOverflowFx(byte side, ushort cardId)
        {
            // 내 오버플로우인지 확인
            int mySide = stateManager?.MySide ?? 0;
            // Falls back to side 0 without a state manager; overflows of the other side are
            // ignored.
            if (side != mySide) return;

            // 오버플로우된 카드 정보 가져오기
            if (!CardContent.TryGet((CardId)cardId, out var def))
                return;

            // 토스트 메시지 + 카드 표시
            ShowToast(Loc.Get("battle.toast.hand_full"), 1.2f);

            // 카드 정보 패널로 표시 (통합된 cardDisplayView)
            if (cardDisplayView != null)
            {
                // The toast and the overflowed card are shown together, the card in the shared
                // display panel.
                cardDisplayView.ShowAsOverflow(in def);
            }

            Debug.Log($"[HUD] Overflow: {def.name}");
        }

        /// <summary>
        /// 멀리건 카드 상태 갱신
        /// </summary>
        private void RefreshMulliganCards()
        {
            // Only the selected flag of each view is updated; card data stays as spawned.
            for (int i = 0; i < _mulliganCardViews.Count; i++)
            {
                var view = _mulliganCardViews[i];
                if (view == null) continue;

                int handIndex = _mulliganHandIndices[i];
                bool isSelected = _mulliganSelectedIndices.Contains(handIndex);

                view.SetMulliganSelected(isSelected);
            }
        }

        /// <summary>
        /// 멀리건 중 핸드 데이터 도착 시 카드 갱신
        /// 카드 수 변화: 카드 리빌드
        /// 카드 수 동일: 제자리 데이터 갱신
        /// </summary>
        private void RefreshMulliganCardsFromHand()
        {
            if (stateManager == null) return;

            int handCount = stateManager.HandCount;
            // An empty hand is ignored, so a sync that briefly reports 0 cards does not wipe the
            // spawned views.
            if (handCount == 0) return;

            if (handCount != _mulliganCardViews.Count)
            {
                // ★ 핸드 카드 수 다름 → 카드 리빌드
                Debug.Log($"[HUD] ★ Mulligan cards refresh (count changed): {_mulliganCardViews.Count} → {handCount}");
                // A different count rebuilds the views from scratch and drops the selection, since
                // old view positions may no longer match the new hand. Example: 0 views and 4
                // cards → rebuild.
                _mulliganSelectedIndices.Clear();
                ClearMulliganCards();
                SpawnMulliganCards();
                return;
            }

            // ★ 핸드 카드 수 동일: 카드 데이터+표시 갱신 (제자리 set)
            bool refreshed = false;
            // With equal counts each view gets its card data again at the same hand index, and
            // keeps its selected flag.
            for (int i = 0; i < _mulliganCardViews.Count && i < _mulliganHandIndices.Count; i++)
            {
                int handIndex = _mulliganHandIndices[i];
                CardId cardId = stateManager.GetCard(handIndex);
                if (cardId != 0 && CardContent.TryGet(cardId, out var def))
                {
                    var view = _mulliganCardViews[i];
                    if (view != null)
                    {
                        bool isSelected = _mulliganSelectedIndices.Contains(handIndex);
                        view.SetCard(in def, false, true, true);
                        view.SetMulliganSelected(isSelected);
                        refreshed = true;
                    }
                }
            }

            if (refreshed)
            {
                Debug.Log($"[HUD] ★ Mulligan cards refreshed in-place (handCount={handCount})");
            }
        }

        /// <summary>
        /// 멀리건 타이머 갱신
        /// </summary>
        private IEnumerator UpdateMulliganTimer()
        {
            while (_isInMulligan && !_mulliganDone && gm != null && gm.Runner != null)
            {
                float? remaining = gm.MulliganTimer.RemainingTime(gm.Runner);

                if (remaining.HasValue)
                {
                    // Rounded up, so 2.1 s left shows 3 and 0.2 s shows 1; the text changes only
                    // when the manager reports a value.
                    int seconds = Mathf.CeilToInt(remaining.Value);
                    if (mulliganTimerText != null)
                    {
                        mulliganTimerText.text = $"{seconds}";
                    }
                }

                // Polls every 0.1 s while the mulligan is open and my side is not done; the
                // manager and runner must both exist.
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// 멀리건 확인 버튼 클릭
        /// </summary>
        private void OnMulliganConfirmClicked()
        {
            if (!_isInMulligan || _mulliganDone) return;
            if (gm == null) return;

            // 선택된 인덱스 배열로 변환
            byte[] indices = new byte[_mulliganSelectedIndices.Count];
            int i = 0;
            foreach (int idx in _mulliganSelectedIndices)
            {
                // Hand indices stay below handSlotCount (at most 10), so the byte cast keeps them.
                // An empty selection sends an empty array, meaning keep all cards.
                indices[i++] = (byte)idx;
            }

            Debug.Log($"[HUD] Mulligan confirm: replacing {indices.Length} cards");
            // _mulliganDone is not set here; it is set when the manager reports completion for
            // this side. Until then the confirm button is disabled but the cards can still be
            // toggled.
            gm.RequestMulligan(indices);

            // ★ 버튼 즉시 비활성화 + 안내 텍스트 비움 (중복 클릭 방지)
            if (mulliganConfirmButton != null)
                mulliganConfirmButton.interactable = false;
            if (mulliganGuideText != null)
                mulliganGuideText.text = "";
        }

        /// <summary>
        /// 카드 선택 토글
        /// </summary>
        private void ToggleMulliganCardSelection(int handIndex)
        {
            // 하위 호환성 유지
        }

        /// <summary>
        /// Playing 페이즈 핸드 동기화 확인
        /// 핸드가 비어있으면 서버에서 동기화 요청
        /// </summary>
        private IEnumerator EnsureHandSyncOnPlayingPhase()
        {
            yield return new WaitForSeconds(0.1f);

            // Checks the hand 0.1 s after play starts. If it is empty, the client requests a sync
            // and checks again 0.3 s later, then once more after 0.5 s and another 0.3 s, about
            // 1.2 s in all.
            RefreshAll();

            // 핸드가 비어있으면 서버에서 다시 받기
            if (stateManager != null && stateManager.HandCount == 0)
            {
                Debug.LogWarning("[HUD] Hand is empty on Playing phase! Requesting hand sync...");

                if (gm != null && gm.Runner != null && !gm.HasStateAuthority)
                {
                    // Client라면 서버에 다시 요청
                    gm.RequestHandSyncFromHost();
                }

                // 0.3초 대기 후 한 번 더 체크
                yield return new WaitForSeconds(0.3f);
                // Each check refreshes everything, so whatever data has arrived is drawn even when
                // the hand stays empty.
                RefreshAll();

                if (stateManager.HandCount == 0)
                {
                    Debug.LogWarning("[HUD] Hand still empty! Retrying...");
                    yield return new WaitForSeconds(0.5f);

                    if (gm != null && gm.Runner != null && !gm.HasStateAuthority)
                    {
                        gm.RequestHandSyncFromHost();
                    }

                    yield return new WaitForSeconds(0.3f);
                    RefreshAll();
                }
            }

            Debug.Log($"[HUD] EnsureHandSync complete. HandCount={stateManager?.HandCount ?? -1}");
        }

        // ------------------------------------------------------------
        // ★ 레거시 코인플립 애니메이션 (이미지 전환 방식)
        // ------------------------------------------------------------
        private IEnumerator CoinFlipCo_Legacy(bool isFirst)
        {
            // Shows the first or second image, waits coinFlipDisplayDuration in scaled time (1.8 s
            // by default), then hides both images and the loading panel.
            Debug.Log($"[HUD] CoinFlip legacy animation: isFirst={isFirst}");

            // 두 이미지 초기화
            if (coinFlipFirstImage != null) coinFlipFirstImage.SetActive(false);
            if (coinFlipSecondImage != null) coinFlipSecondImage.SetActive(false);

            // 간단한 이미지 표시
            if (isFirst)
            {
                if (coinFlipFirstImage != null)
                {
                    coinFlipFirstImage.SetActive(true);
                    Debug.Log($"[HUD] Showing FIRST player image");
                }
                else
                {
                    Debug.LogWarning($"[HUD] coinFlipFirstImage is null!");
                }
            }
            else
            {
                if (coinFlipSecondImage != null)
                {
                    coinFlipSecondImage.SetActive(true);
                    Debug.Log($"[HUD] Showing SECOND player image");
                }
                else
                {
                    Debug.LogWarning($"[HUD] coinFlipSecondImage is null!");
                }
            }

            // 디스플레이 시간만큼 대기
            yield return new WaitForSeconds(coinFlipDisplayDuration);

            // 이미지 숨기기
            HideAllStartImages();
            _coinFlipCo = null;
        }

        /// <summary>
        /// 게임 시작 이미지 숨김
        /// </summary>
        private void HideAllStartImages()
        {
            // Also hides the loading panel, so the legacy coin flip removes it even if no phase
            // change has yet.
            if (loadingPanel != null) loadingPanel.SetActive(false);
            
            if (coinFlipFirstImage != null)
                coinFlipFirstImage.SetActive(false);
            if (coinFlipSecondImage != null)
                coinFlipSecondImage.SetActive(false);
        }

        // ============================================================
        // 입력 처리 (FSM 통합) : 셀 클릭 진입점들
        // ============================================================

        /// <summary>
        /// 내 보드 셀 클릭
        /// </summary>
        public void OnMyBoardClicked(int cellIndex)
        {
            // Without a side nothing happens. When input is blocked, tapping an occupied cell on
            // my board only shows its info, if the state manager allows board info; otherwise the
            // click goes to the selection-based dispatcher.
            int mySide = stateManager?.MySide ?? -1;
            if (mySide < 0) return;

            // 입력 차단 상태면 정보 표시만
            if (!CanProcessInput())
            {
                // 상대 턴이어도 자기 카드 정보는 볼 수 있음
                if (stateManager.CanViewBoardInfo())
                {
                    // Board info is shown only for occupied cells, so tapping an empty cell while
                    // blocked does nothing.
                    var cell = gm.GetCell(mySide, cellIndex);
                    if (IsOccupied(cell))
                        ShowUnitInfo(mySide, cellIndex);
                }
                return;
            }

            HandleBoardClick(mySide, cellIndex, isMyBoard: true);
        }

        /// <summary>
        /// 적 보드 셀 클릭
        /// </summary>
        public void OnEnemyBoardClicked(int cellIndex)
        {
            int mySide = stateManager?.MySide ?? -1;
            if (mySide < 0) return;
            // The enemy side is derived as 1 − mySide, which needs the side check above to have
            // passed.
            int enemySide = 1 - mySide;

            // 입력 차단 상태면 정보 표시만
            if (!CanProcessInput())
            {
                if (stateManager.CanViewBoardInfo())
                {
                    var cell = gm.GetCell(enemySide, cellIndex);
                    if (IsOccupied(cell))
                        ShowUnitInfo(enemySide, cellIndex);
                }
                return;
            }

            // Same dispatcher as my board, with isMyBoard false so the handlers treat the cell as
            // the opponent's.
            HandleBoardClick(enemySide, cellIndex, isMyBoard: false);
        }

        // ------------------------------------------------------------
        // Board Click Handler (FSM 기반)
        // ------------------------------------------------------------
        private void HandleBoardClick(int boardSide, int cellIndex, bool isMyBoard)
        {
            if (stateManager == null) return;

            // Dispatches by selection type; any type not listed here makes the click do nothing.
            var selectionType = stateManager.Selection.Type;

            switch (selectionType)
            {
                case SelectionType.None:
                    HandleNoneStateClick(boardSide, cellIndex, isMyBoard);
                    break;

                case SelectionType.CardSelected:
                    HandleCardSelectedClick(boardSide, cellIndex, isMyBoard);
                    break;

                case SelectionType.Targeting:
                    HandleTargetingClick(boardSide, cellIndex, isMyBoard);
                    break;

                case SelectionType.AttackReady:
                    HandleAttackReadyClick(boardSide, cellIndex, isMyBoard);
                    break;
            }
        }

        // ------------------------------------------------------------
        // Selection Handlers
        // ------------------------------------------------------------

        /// <summary>
        /// 아무 것도 선택하지 않은 상태에서의 보드 클릭
        /// </summary>
        private void HandleNoneStateClick(int boardSide, int cellIndex, bool isMyBoard)
        {
            int mySide = stateManager.MySide;

            if (isMyBoard)
            {
                // 내 보드: 공격 가능한 유닛이면 공격 준비, 아니면 정보 표시
                var cell = gm.GetCell(mySide, cellIndex);
                // With nothing selected, an occupied cell of mine becomes the attacker when it can
                // attack, and otherwise shows its info; empty cells do nothing.
                if (IsOccupied(cell))
                {
                    if (CanUnitAttack(mySide, cellIndex))
                    {
                        SelectAttacker(cellIndex);
                    }
                    else
                    {
                        // 공격 불가능(이미 공격함/소환 턴 등) → 정보 표시
                        ShowUnitInfo(mySide, cellIndex);
                    }
                }
            }
            else
            {
                // 적 보드: 정보 표시
                var cell = gm.GetCell(1 - mySide, cellIndex);
                // Occupied enemy cells only show info; there is no attack without a chosen
                // attacker.
                if (IsOccupied(cell))
                {
                    ShowUnitInfo(1 - mySide, cellIndex);
                }
            }
        }

        /// <summary>
        /// 카드 선택 상태에서 보드 클릭 (소환 또는 타겟 선택)
        /// </summary>
        private void HandleCardSelectedClick(int boardSide, int cellIndex, bool isMyBoard)
        {
            // A selected card id with no definition cancels the whole action instead of leaving a
            // broken selection.
            if (!CardContent.TryGet(stateManager.Selection.CardId, out var def))
            {
                stateManager.CancelCurrentAction();
                return;
            }

            if (def.IsSummonCard)
            {
                HandleSummonCardClick(boardSide, cellIndex, isMyBoard, def);
            }
            else
            {
                HandleSpellCardClick(boardSide, cellIndex, isMyBoard, def);
            }
        }

        /// <summary>
        /// 소환 카드 선택 상태에서 보드 클릭
        /// </summary>
        private void HandleSummonCardClick(int boardSide, int cellIndex, bool isMyBoard, CardDef def)
        {
            // Summons happen only on empty cells of my board. A unit whose first selectable play
            // effect has a valid target enters play targeting; otherwise it is summoned at once.
            int mySide = stateManager.MySide;

            // 내 보드에만 소환 가능
            if (!isMyBoard)
            {
                Debug.Log("[Input] Summon only on my board");
                return;
            }

            // 빈 칸인지 확인
            var cell = gm.GetCell(mySide, cellIndex);
            // Occupied cells are refused quietly; the card stays selected for another try.
            if (IsOccupied(cell))
            {
                Debug.Log("[Input] Cell occupied");
                return;
            }

            // 소환 유닛의 Play 타겟 필요 여부 확인
            int unitType = def.SummonUnitType;
            bool needsTarget = false;
            TargetFilter playTargetFilter = TargetFilter.None;

            // The first play effect with Select targeting decides the filter; later effects are
            // not checked. A unit with no definition is summoned without targeting.
            if (UnitContent.TryGetDef(unitType, out var unitDef))
            {
                // Play 효과 중 선택형(Select)인 것이 있는지 확인
                foreach (var play in unitDef.GetPlayEffects())
                {
                    if (play.targetingMode == TargetingMode.Select)
                    {
                        needsTarget = true;
                        playTargetFilter = play.targetFilter;
                        Debug.Log($"[Input] Found Play requiring selection: type={play.type}, filter={playTargetFilter}");
                        break;
                    }
                }

                if (unitDef.HasPlay && !needsTarget)
                {
                    Debug.Log("[Input] Unit has Play but no selection required (auto-targeting)");
                }
            }
            else
            {
                Debug.LogWarning($"[Input] UnitContent.TryGetDef failed for unitType={unitType}");
            }

            // A required target with no valid candidate summons anyway, skipping targeting, so the
            // card is not stuck unplayable.
            if (needsTarget && HasValidTargets(unitType, playTargetFilter))
            {
                // 소환 위치만 설정 (카드는 유지) - 유효 타겟이 있을 때만
                stateManager.SetSummonPosition(cellIndex, true, playTargetFilter);
                // The pattern preview state is reset before the play-targeting mask appears, so
                // the first target click shows a fresh preview.
                ClearSpellPatternPreview();
                ShowTargetingMask(playTargetFilter);
                Debug.Log($"[Input] Summon position set: {cellIndex}, entering Play targeting (filter={playTargetFilter})");
            }
            else
            {
                // 타겟 지정 불필요 또는 유효 타겟 없음 - 즉시 실행
                stateManager.SetSummonPosition(cellIndex, false, TargetFilter.None);
                // The summon position is recorded without targeting and the card is sent at once
                // through ExecuteSummonCard.
                ExecuteSummonCard();

                if (needsTarget)
                {
                    Debug.Log($"[Input] Summon position set: {cellIndex}, no valid targets for Play - summoning anyway");
                }
                else
                {
                    Debug.Log($"[Input] Summon position set: {cellIndex}, no Play - executing immediately");
                }
            }
        }

        /// <summary>
        /// 마법 카드 선택 상태에서 보드 클릭
        /// </summary>
        private void HandleSpellCardClick(int boardSide, int cellIndex, bool isMyBoard, CardDef def)
        {
            // ★ 즉시 사용형 스펠: 카드 2회 클릭으로 사용. 보드 클릭은 타겟이 필요한 카드만.
            if (!def.RequiresSelection)
            {
                // Instant spells ignore board clicks and are cast only by clicking the card again.
                Debug.Log("[Input] Instant-cast spell: click card again to cast");
                return; 
            }

            TargetFilter filter = def.GetTargetFilter();

            // 필터 검증
            if (!IsValidSpellTarget(boardSide, cellIndex, filter))
            {
                Debug.Log($"[Input] Invalid spell target: filter={filter}");
                return;
            }

            // ★ 패턴이 설정된 경우 프리뷰 표시
            PatternId pattern = def.GetSelectPattern();
            if (pattern != PatternId.Single)
            {
                // For a pattern card, the first click on a cell starts targeting and draws the
                // pattern there; a second click on the same cell and side clears the preview and
                // falls through to execute.
                if (_patternPreviewActive && _spellPreviewCell == cellIndex && _spellPreviewSide == boardSide)
                {
                    // 같은 셀 2회 클릭: 프리뷰 해제 → 실행
                    ClearSpellPatternPreview();
                }
                else
                {
                    // 1회 클릭: 패턴 프리뷰 표시
                    stateManager.BeginSpellTargeting(filter);
                    // The return keeps the card in preview state; clicking a different cell draws
                    // the preview again centered on that cell.
                    ShowPatternPreview(boardSide, cellIndex, pattern,
                        filter, def.IsSelectEffectDamageType());
                    return; // 프리뷰 상태로 멈춤
                }
            }

            // 직접 실행 경로 (패턴 없는 카드 또는 2회 클릭)
            // EnemyUnitOrBase: 유닛이 없으면 base(255)로, 있으면 유닛 타겟
            int actualTargetIndex = cellIndex;
            // With the EnemyUnitOrBase filter, clicking an empty enemy cell turns into a base
            // target (255), while an occupied cell targets the unit.
            if (filter == TargetFilter.EnemyUnitOrBase)
            {
                var cell = gm.GetCell(boardSide, cellIndex);
                if (!IsOccupied(cell))
                {
                    actualTargetIndex = 255;
                    Debug.Log($"[Input] Spell EnemyUnitOrBase: base target (255)");
                }
            }

            // The spell goes out with the clicked side and the possibly converted index.
            ExecuteSpellCard(boardSide, actualTargetIndex);
        }

        /// <summary>
        /// 타겟 지정 상태에서 보드 클릭
        /// </summary>
        private void HandleTargetingClick(int boardSide, int cellIndex, bool isMyBoard)
        {
            // The click is checked against the selection's filter first; a failing cell is ignored
            // and targeting stays open.
            var sel = stateManager.Selection;

            // 필터 검증
            if (!IsValidTarget(boardSide, cellIndex, sel.TargetFilter))
            {
                Debug.Log($"[Input] Invalid target for filter={sel.TargetFilter}");
                return;
            }

            // EnemyUnitOrBase: 유닛이 없으면 base(255)로 변환
            int actualTargetIndex = cellIndex;
            if (sel.TargetFilter == TargetFilter.EnemyUnitOrBase)
            {
                // The same empty-cell-to-base conversion as in the spell card path, so both routes
                // agree on which index is sent.
                var cell = gm.GetCell(boardSide, cellIndex);
                if (!IsOccupied(cell))
                {
                    actualTargetIndex = 255;
                    Debug.Log($"[Input] EnemyUnitOrBase: empty cell → base target (255)");
                }
            }

            // Play targeting summons the held unit with the chosen target; Spell targeting casts
            // the held spell. Other targeting types do nothing here.
            switch (sel.TargetingType)
            {
                case TargetingType.Play:
                    // 유닛 Play 타겟: 패턴이 있으면 프리뷰 먼저
                    if (sel.HasCard
                        && CardContent.TryGet(sel.CardId, out var playDef)
                        && playDef.IsSummonCard
                        && UnitContent.TryGetDef(playDef.SummonUnitType, out var unitDef))
                    {
                        PatternId unitPattern = PatternId.Single;
                        TargetFilter unitFilter = TargetFilter.None;
                        bool isUnitDamage = false;
                        // The unit's first Select play effect gives the pattern, filter and damage
                        // color for its preview, matching the summon-time check that chose the
                        // filter.
                        foreach (var playEff in unitDef.GetPlayEffects())
                        {
                            if (playEff.targetingMode == TargetingMode.Select)
                            {
                                unitPattern = playEff.pattern;
                                unitFilter = playEff.targetFilter;
                                isUnitDamage = IsDamageEffectType(playEff.type);
                                break;
                            }
                        }

                        // Unit play effects with a pattern use the same two-click rule as spells:
                        // the first click previews, and a second click on the same cell sets the
                        // target and summons.
                        if (unitPattern != PatternId.Single)
                        {
                            if (_patternPreviewActive && _spellPreviewCell == cellIndex && _spellPreviewSide == boardSide)
                            {
                                // 2회 클릭: 실행
                                ClearSpellPatternPreview();
                                // The play path records the converted index as the target before
                                // summoning, so a base target reaches the summon request as 255.
                                stateManager.SetTarget(boardSide, actualTargetIndex);
                                ExecuteSummonCard();
                            }
                            else
                            {
                                // 1회 클릭: 프리뷰
                                ShowPatternPreview(boardSide, cellIndex, unitPattern, unitFilter, isUnitDamage);
                            }
                            break;
                        }
                    }
                    // 단일 타겟이면 즉시 실행
                    stateManager.SetTarget(boardSide, actualTargetIndex);
                    // Single-target play effects skip the preview and summon on the first valid
                    // click.
                    ExecuteSummonCard();
                    break;

                case TargetingType.Spell:
                    // 패턴이 설정된 카드는 프리뷰 먼저 표시
                    if (sel.HasCard
                        && CardContent.TryGet(sel.CardId, out var spellDef))
                    {
                        PatternId pattern = spellDef.GetSelectPattern();
                        if (pattern != PatternId.Single)
                        {
                            if (_patternPreviewActive && _spellPreviewCell == cellIndex && _spellPreviewSide == boardSide)
                            {
                                // 2회 클릭: 실행
                                ClearSpellPatternPreview();
                                // The spell path records the raw cell in the state manager but
                                // casts with the converted index, so a base target still goes to
                                // the request as 255.
                                stateManager.SetTarget(boardSide, cellIndex);
                                ExecuteSpellCard(boardSide, actualTargetIndex);
                            }
                            else
                            {
                                // 1회 클릭: 프리뷰
                                ShowPatternPreview(boardSide, cellIndex, pattern,
                                    spellDef.GetTargetFilter(), spellDef.IsSelectEffectDamageType());
                            }
                            break;
                        }
                    }
                    // Single-target spells cast on the first valid click.
                    stateManager.SetTarget(boardSide, cellIndex);
                    ExecuteSpellCard(boardSide, actualTargetIndex);
                    break;
            }
        }

        /// <summary>
        /// 공격 준비 상태에서 보드 클릭 (더블 클릭 공격 포함)
        /// </summary>
        private void HandleAttackReadyClick(int boardSide, int cellIndex, bool isMyBoard)
        {
            var sel = stateManager.Selection;
            int mySide = stateManager.MySide;
            // Enemy side is 1 − mySide. Clicking the attacker again cancels; another ready unit of
            // mine replaces it; an enemy unit is marked by the first click and attacked by a
            // second or quick double click; an empty enemy cell attacks the base when allowed.
            int enemySide = 1 - mySide;

            if (isMyBoard)
            {
                // 공격자 재선택
                if (cellIndex == sel.AttackerIndex)
                {
                    // 같은 공격자 클릭 → 취소
                    stateManager.CancelCurrentAction();
                    // Cancelling also clears every highlight, the enemy portrait flag and the
                    // pattern preview.
                    ClearTargetHighlights();
                    return;
                }

                // 다른 아군 유닛 선택 → 공격자 변경
                var cell = gm.GetCell(mySide, cellIndex);
                // Empty or exhausted cells of mine are ignored, and the current attacker stays
                // selected.
                if (IsOccupied(cell) && CanUnitAttack(mySide, cellIndex))
                {
                    SelectAttacker(cellIndex);
                    return;
                }
            }
            else
            {
                // 적에게 공격
                var enemyCell = gm.GetCell(enemySide, cellIndex);
                // CheckDoubleClick runs first on every occupied enemy click, so the click history
                // is kept up to date even when the already-marked test alone would decide.
                if (IsOccupied(enemyCell))
                {
                    // ★ 첫 번째 클릭은 타겟 표시, 두 번째 클릭(또는 더블 클릭)이 실제 공격
                    if (CheckDoubleClick(enemySide, cellIndex) || sel.AttackTargetIndex == cellIndex)
                    {
                        // 더블 클릭 → 즉시 공격 또는 이미 선택된 타겟 공격
                        ExecuteAttack(enemySide, cellIndex);
                    }
                    else
                    {
                        // 첫 번째 클릭 → 타겟 하이라이트
                        stateManager.SetAttackTarget(cellIndex);
                        // The first click records the target in the state manager and selects the
                        // cell on the enemy board; the attack waits for a second click.
                        HighlightAttackTarget(cellIndex);
                    }
                    return;
                }

                // 빈 칸 클릭 + 본진 공격 가능하면 본진 공격
                if (gm.CanAttackEnemyBase(mySide, sel.AttackerIndex))
                {
                    // Clicking an empty enemy cell attacks the base only when the manager allows
                    // it for this attacker; otherwise nothing happens.
                    ExecuteBaseAttack();
                }
            }

        }

        // ============================================================
        // 공격 실행
        // ============================================================

        private void ExecuteBaseAttack()
        {
            int attackerIndex = stateManager.Selection.AttackerIndex;
            // A base attack is requested with target index -1, unlike spells and play effects,
            // which use 255 for the base.
            if (attackerIndex < 0)
            {
                Debug.LogWarning("[Input] ExecuteBaseAttack: no attacker");
                return;
            }

            Debug.Log($"[Input] ExecuteBaseAttack: attacker={attackerIndex}");
            // The selection and highlights are cleared right after the request, without waiting
            // for the attack to resolve.
            gm?.RequestAttack(attackerIndex, -1);
            stateManager.CancelCurrentAction();
            ClearTargetHighlights();
        }

        // ============================================================
        // 실행 명령
        // ============================================================

        private void ExecuteSummonCard()
        {
            var sel = stateManager.Selection;
            // The selection must hold both a card and a summon position; otherwise it is cancelled
            // rather than sent incomplete.
            if (!sel.HasCard || !sel.HasSummonPosition)
            {
                Debug.LogWarning("[Input] ExecuteSummonCard: invalid state");
                stateManager.CancelCurrentAction();
                return;
            }

            // One call returns all five values, so the request always uses values taken from the
            // same selection state.
            var (handIndex, cardId, summonPosition, targetSide, targetIndex) = sel.GetSummonData();

            // 마나 부족 시 사용 차단
            if (!stateManager.CanAfford(cardId)) 
            {
                // An unaffordable card is cancelled quietly here; the hand-slot path shows a toast
                // instead.
                Debug.Log("[Input] Not enough energy");
                stateManager.CancelCurrentAction();
                return;
            }

            Debug.Log($"[Input] ExecuteSummon: card={cardId} pos={summonPosition} bt=({targetSide},{targetIndex})");

            // ★ 인자: cardId, summonPosition(소환 위치), handIndex(손패 인덱스), targetSide, targetIndex
            gm?.RequestPlayCardWithPlay((ushort)cardId, (byte)summonPosition, (byte)handIndex, (byte)targetSide, (byte)targetIndex);
            // After sending: cancel the selection, clear highlights, redraw the hand, without
            // waiting for the server.
            stateManager.CancelCurrentAction();
            ClearTargetHighlights();
            RefreshHandUI();
        }

        private void ExecuteSpellCard(int targetSide, int targetIndex)
        {
            var sel = stateManager.Selection;
            if (!sel.HasCard)
            {
                Debug.LogWarning("[Input] ExecuteSpellCard: no card selected");
                return;
            }

            // The hand index and card id come from the selection, not from arguments, so callers
            // pass only the target.
            int handIndex = sel.CardIndex;
            CardId cardId = sel.CardId;

            // 마나 부족 시 사용 차단
            if (!stateManager.CanAfford(cardId))
            {
                Debug.Log("[Input] Not enough energy");
                stateManager.CancelCurrentAction();
                return;
            }

            // When OnHandCardClicked passes (-1, -1), the byte casts in the request turn each -1
            // into 255, since C# casts are unchecked by default.
            Debug.Log($"[Input] ExecuteSpell: card={cardId} target=({targetSide},{targetIndex})");

            // ★ 인자: cardId, summonPosition=255(스펠은 소환 없음), handIndex, targetSide, targetIndex
            gm?.RequestPlayCardWithPlay((ushort)cardId, 255, (byte)handIndex, (byte)targetSide, (byte)targetIndex);
            // Same cleanup as the summon path: cancel, clear highlights, redraw the hand.
            stateManager.CancelCurrentAction();
            ClearTargetHighlights();
            RefreshHandUI();
        }

        private void ExecuteAttack(int targetSide, int targetIndex)
        {
            var sel = stateManager.Selection;
            if (!sel.HasAttacker)
            {
                Debug.LogWarning("[Input] ExecuteAttack: no attacker selected");
                return;
            }

            int attackerIndex = sel.AttackerIndex;

            Debug.Log($"[Input] ExecuteAttack: attacker={attackerIndex} target=({targetSide},{targetIndex})");

            // The target side is only logged; the request carries just the attacker and target
            // cell indices.
            gm?.RequestAttack(attackerIndex, targetIndex);
            stateManager.CancelCurrentAction();
            ClearTargetHighlights();
        }

        // ============================================================
        // 선택 로직
        // ============================================================

        private void SelectAttacker(int cellIndex)
        {
            // Only tells the state manager; the attack highlights follow from the selection-change
            // handler and the combat controller's events.
            stateManager.SelectAttacker(cellIndex);

            Debug.Log($"[Input] Attacker selected: {cellIndex}");
        }

        private void ShowBaseAttackHighlightIfPossible()
        {
        }

        // ============================================================
        // 검증 헬퍼
        // ============================================================

        private bool CanProcessInput()
        {
            if (stateManager == null) return false;
            if (gm == null) return false;
            // Unlike CanInteractHand, this needs the game manager but does not check the
            // start-sequence flag; the other three checks (mode, turn, lock) are shared.
            if (stateManager.CurrentMode != BattleStateManager.InputMode.Ready) return false;
            if (!stateManager.IsMyTurn) return false;
            if (stateManager.IsAnimationLocked) return false;
            return true;
        }

        private bool IsOccupied(BattleNetGameManager.BoardCell cell)
        {
            // A unit type above 0 with hp above 0; a cell with a type but hp 0 counts as empty
            // everywhere in this class.
            return cell.unitType > 0 && cell.hp > 0;
        }

        private bool CanUnitAttack(int side, int cellIndex)
        {
            // Without a manager, no unit can attack.
            return gm?.CanUnitAttack(side, cellIndex) ?? false;
        }

        /// <summary>
        /// 유닛 카드 소환 시 Play 타겟 필터를 충족하는 유효 타겟이 하나라도 있는지 확인.
        /// 유효 타겟이 없으면 타겟팅을 건너뛰고 소환만 실행.
        /// </summary>
        private bool HasValidTargets(int unitType, TargetFilter filter)
        {
            // Unlike HasValidSpellTargets, no hp or atk condition is applied here. EnemyUnitOrBase
            // and any unlisted filter always count as having a target.
            int mySide = stateManager.MySide;
            int enemySide = 1 - mySide;

            switch (filter)
            {
                case TargetFilter.EnemyUnit:
                    return HasAnyUnit(enemySide, excludeStealth: true);

                case TargetFilter.AllyUnit:
                    return HasAnyUnit(mySide, excludeStealth: false);

                case TargetFilter.AnyUnit:
                    // My side is checked first without the stealth rule; the enemy side is checked
                    // only if mine has no unit.
                    return HasAnyUnit(mySide, excludeStealth: false) || 
                           HasAnyUnit(enemySide, excludeStealth: true);

                // The base can always be chosen, so this filter never skips targeting.
                case TargetFilter.EnemyUnitOrBase:
                    // 상대 본진은 항상 타겟 가능
                    return true;

                default:
                    return true;
            }
        }

        /// <summary>
        /// 해당 보드에 유닛이 있는지 확인.
        /// excludeStealth=true면 적 보드의 은신 유닛은 제외.
        /// </summary>
        private bool HasAnyUnit(int side, bool excludeStealth = false)
        {
            int mySide = stateManager.MySide;
            bool isEnemyBoard = (side != mySide);

            for (int i = 0; i < BattleStateManager.BoardCellCount; i++)
            {
                // Returns on the first occupied cell that passes; stealth matters only when
                // excludeStealth is set and the side is not mine.
                var cell = gm.GetCell(side, i);
                if (IsOccupied(cell))
                {
                    // 적 보드 타겟팅: 은신 유닛 제외
                    if (excludeStealth && isEnemyBoard)
                    {
                        if (gm.IsCellStealthed(side, i)) continue;
                    }
                    return true;
                }
            }
            return false;
        }

        private bool IsValidTarget(int boardSide, int cellIndex, TargetFilter filter)
        {
            int mySide = stateManager.MySide;
            int enemySide = 1 - mySide;

            var cell = gm.GetCell(boardSide, cellIndex);
            // Every filter starts from the same occupied test; unit filters also apply stealth on
            // the enemy side and the target condition.
            bool occupied = IsOccupied(cell);

            switch (filter)
            {
                case TargetFilter.AllyUnit:
                    if (boardSide == mySide && occupied)
                    {
                        if (!MeetsSpellTargetCondition(cell)) return false;
                    }
                    // An occupied unit of mine that fails the condition is refused early;
                    // otherwise the result is simply mine and occupied.
                    return boardSide == mySide && occupied;

                case TargetFilter.EnemyUnit:
                    // 적 보드 + 유닛 존재 + 은신 체크
                    if (boardSide == enemySide && occupied)
                    {
                        if (gm.IsCellStealthed(boardSide, cellIndex)) return false;
                        if (!MeetsSpellTargetCondition(cell)) return false;
                    }
                    // Stealthed or condition-failing enemy units are refused; other enemy cells
                    // depend only on whether they are occupied.
                    return boardSide == enemySide && occupied;

                case TargetFilter.EnemyUnitOrBase:
                    // 적 보드만
                    if (boardSide != enemySide) return false;
                    // 유닛이 있으면 유닛 타겟 → 은신 체크 + 조건 체크
                    if (occupied && gm.IsCellStealthed(boardSide, cellIndex)) return false;
                    // Empty enemy cells pass, since they become the base target; occupied ones
                    // must be visible and meet the condition.
                    if (occupied && !MeetsSpellTargetCondition(cell)) return false;
                    // 유닛 없으면 → base 타겟 (255)
                    return true;

                case TargetFilter.AnyUnit:
                    // 아군: 은신 무관
                    // 적: 은신 체크
                    int localSide = stateManager.MySide;
                    // Stealth is checked only on a board that is not mine, so my own stealthed
                    // units stay selectable.
                    if (boardSide != localSide && occupied && gm.IsCellStealthed(boardSide, cellIndex)) return false;
                    if (occupied && !MeetsSpellTargetCondition(cell)) return false;
                    return occupied;

                case TargetFilter.AllyEmpty:
                    return boardSide == mySide && !occupied;

                case TargetFilter.EnemyEmpty:
                    return boardSide == enemySide && !occupied;

                case TargetFilter.AllyCell:
                    // Cell filters ignore occupancy and conditions and check only the side.
                    return boardSide == mySide; // 빈칸 포함 모든 아군 셀

                case TargetFilter.EnemyCell:
                    return boardSide == enemySide; // 빈칸 포함 모든 적 셀

                case TargetFilter.AnyCell:
                    return true; // 양측 모든 셀 (빈칸 포함)

                default:
                    // Any other filter, including None, refuses every cell.
                    return false;
            }
        }

        private bool IsValidSpellTarget(int boardSide, int cellIndex, TargetFilter filter)
        {
            // Spell targets use the same rules as any other targeting.
            return IsValidTarget(boardSide, cellIndex, filter);
        }

        // ============================================================
        // 더블 클릭 감지
        // ============================================================

        private bool CheckDoubleClick(int side, int cellIndex)
        {
            float now = Time.time;
            // Same side and cell within the threshold counts as a double click; every call records
            // the click. Example with 0.3: clicks at 5.0 and 5.2 → true; 5.0 and 5.4 → false.
            bool isDouble = (side == _lastClickedSide)
                         && (cellIndex == _lastClickedCell)
                         && (now - _lastClickTime) < doubleClickThreshold;

            _lastClickTime = now;
            _lastClickedSide = side;
            _lastClickedCell = cellIndex;

            return isDouble;
        }

        // ============================================================
        // 타겟 하이라이트
        // ============================================================

        private void ShowTargetingMask(TargetFilter filter)
        {
            int mySide = stateManager.MySide;
            int enemySide = 1 - mySide;
            // Fixed at 12 entries. AnyUnit fills the same array twice, so the mask stored in the
            // state manager at the end holds the enemy board's cells; EnemyUnitOrBase also sets a
            // base mask and flags the enemy portrait as targetable.
            bool[] mask = new bool[12];

            switch (filter)
            {
                // 아군 유닛 타겟팅 (Heal, 내 유닛 버프 등)
                case TargetFilter.AllyUnit:
                    // Only my board is given the mask; the enemy board keeps whatever it had.
                    FillUnitMask(mask, mySide);
                    localBoardWorldView?.SetTargetableMask(mask); // 로컬 보드에만
                    break;

                // 적 유닛 타겟팅 (피해, 디버프 등)
                case TargetFilter.EnemyUnit:
                    // Stealthed enemy units are left out of the enemy mask.
                    FillUnitMask(mask, enemySide, excludeStealth: true);
                    enemyBoardWorldView?.SetTargetableMask(mask); // 적 보드에만
                    break;

                // 모든 유닛 타겟팅
                case TargetFilter.AnyUnit:
                    FillUnitMask(mask, mySide);
                    localBoardWorldView?.SetTargetableMask(mask); // 로컬 보드에도
                    // The enemy fill here does not exclude stealth, unlike the EnemyUnit case.
                    FillUnitMask(mask, enemySide);
                    enemyBoardWorldView?.SetTargetableMask(mask); // 적 보드에도
                    break;

                // ★ EnemyUnitOrBase: 적 유닛 또는 적 본진
                // 유닛이 있는 칸 = 유닛 타겟, 없는 칸 = 본진 타겟
                case TargetFilter.EnemyUnitOrBase:
                    // The base mask is the complement of the unit mask. Example: a stealthed enemy
                    // unit is false in the unit mask, so its cell is true in the base mask.
                    FillUnitMask(mask, enemySide, excludeStealth: true);
                    enemyBoardWorldView?.SetTargetableMask(mask);
                    // 유닛이 없는 칸(본진 타겟) 마스크 계산
                    bool[] baseMask = new bool[12];
                    for (int i = 0; i < 12; i++)
                    {
                        if (!mask[i]) baseMask[i] = true;
                    }
                    // The empty cells are shown as base-attack cells, matching the conversion of
                    // empty-cell clicks to the base target.
                    enemyBoardWorldView?.SetBaseAttackMask(baseMask);
                    // ★ 적 초상화 타겟 표시
                    SetEnemyPortraitTargetable(true);
                    break;

                // 빈 칸 포함 모든 셀 타겟팅
                case TargetFilter.EnemyCell:
                    // 적 보드의 모든 칸
                    for (int i = 0; i < mask.Length; i++) mask[i] = true;
                    enemyBoardWorldView?.SetTargetableMask(mask);
                    break;

                case TargetFilter.AllyCell:
                    // 아군 보드의 모든 칸
                    for (int i = 0; i < mask.Length; i++) mask[i] = true;
                    localBoardWorldView?.SetTargetableMask(mask);
                    break;

                case TargetFilter.AnyCell:
                    for (int i = 0; i < mask.Length; i++) mask[i] = true;
                    localBoardWorldView?.SetTargetableMask(mask);
                    enemyBoardWorldView?.SetTargetableMask(mask);
                    break;
            }

            // BattleStateManager에도 마스크 저장
            stateManager.SetTargetableMask(mask);
        }

        private void ShowAttackTargetMask()
        {
            int enemySide = 1 - stateManager.MySide;

            // 적 보드에 공격 가능 유닛 표시 (attackTarget 마스크)
            bool[] mask = new bool[12];
            FillUnitMask(mask, enemySide);
            enemyBoardWorldView?.SetAttackTargetMask(mask);
        }

        /// <summary>
        /// 즉시 사용 스펠 프리뷰: 카드의 프리뷰 필터에 맞는 마스크 표시
        /// </summary>
        private void ShowPreviewMask(TargetFilter previewFilter)
        {
            int mySide = stateManager.MySide;
            int enemySide = 1 - mySide;
            bool[] localMask = new bool[12];
            bool[] enemyMask = new bool[12];

            switch (previewFilter)
            {
                // 적 유닛 타겟팅 → 적 보드 attack 마스크
                case TargetFilter.EnemyUnit:
                case TargetFilter.EnemyUnitOrBase:
                    // Instant spells get only a visual hint: enemy cells use the attack mask
                    // (stealthed units left out), my cells the targetable mask; the state
                    // manager's mask is not changed.
                    FillUnitMask(enemyMask, enemySide, excludeStealth: true);
                    enemyBoardWorldView?.SetAttackTargetMask(enemyMask);
                    break;

                // 아군 유닛 타겟팅 → 아군 보드 targetable 마스크
                case TargetFilter.AllyUnit:
                    FillUnitMask(localMask, mySide);
                    localBoardWorldView?.SetTargetableMask(localMask);
                    break;

                // 모든 유닛 타겟팅 → 양쪽 보드 모두
                case TargetFilter.AnyUnit:
                    // My side shows every occupied unit, while the enemy side leaves out stealthed
                    // ones.
                    FillUnitMask(localMask, mySide);
                    localBoardWorldView?.SetTargetableMask(localMask);
                    FillUnitMask(enemyMask, enemySide, excludeStealth: true);
                    enemyBoardWorldView?.SetAttackTargetMask(enemyMask);
                    break;

                // 적 셀 타겟팅 (빈칸 포함 모든 셀)
                case TargetFilter.EnemyCell:
                    // All twelve enemy cells are marked with the attack mask, including empty
                    // ones.
                    for (int i = 0; i < enemyMask.Length; i++) enemyMask[i] = true;
                    enemyBoardWorldView?.SetAttackTargetMask(enemyMask);
                    break;

                // 아군 셀 타겟팅
                case TargetFilter.AllyCell:
                    for (int i = 0; i < localMask.Length; i++) localMask[i] = true;
                    localBoardWorldView?.SetTargetableMask(localMask);
                    break;

                // 양측 모든 셀 → 양쪽
                case TargetFilter.AnyCell:
                    for (int i = 0; i < localMask.Length; i++) localMask[i] = true;
                    localBoardWorldView?.SetTargetableMask(localMask);
                    for (int i = 0; i < enemyMask.Length; i++) enemyMask[i] = true;
                    enemyBoardWorldView?.SetAttackTargetMask(enemyMask);
                    break;
            }
        }

        private void FillUnitMask(bool[] mask, int side, bool excludeStealth = false)
        {
            int mySide = stateManager.MySide;
            bool isEnemyBoard = (side != mySide);

            // Every one of the 12 entries is written, so reusing an array never keeps old values.
            for (int i = 0; i < 12; i++)
            {
                var cell = gm.GetCell(side, i);
                bool occupied = IsOccupied(cell);

                // 적 보드 타겟팅: 은신 유닛 제외
                if (excludeStealth && isEnemyBoard && occupied)
                {
                    // Stealthed enemy units are written as false and skipped; every other cell
                    // takes the occupied value.
                    if (gm.IsCellStealthed(side, i))
                    {
                        mask[i] = false; // 은신 유닛은 타겟 불가
                        continue;
                    }
                }

                mask[i] = occupied;
            }
        }

        private void HighlightAttackTarget(int cellIndex)
        {
            // The chosen attack target is shown only as the enemy board's selected cell.
            enemyBoardWorldView?.SelectCell(cellIndex);
        }

        private void ClearTargetHighlights()
        {
            // Clears targetable, attack and pattern masks and the selection on both boards, plus
            // the enemy base-attack mask, the portrait's targetable flag and the stored pattern
            // preview.
            localBoardWorldView?.ClearTargetableMask();
            localBoardWorldView?.ClearAttackTargetMask();
            localBoardWorldView?.ClearPatternPreviewMask();

            localBoardWorldView?.ClearSelection();

            enemyBoardWorldView?.ClearTargetableMask();
            enemyBoardWorldView?.ClearAttackTargetMask();
            enemyBoardWorldView?.ClearPatternPreviewMask();
            enemyBoardWorldView?.ClearBaseAttackMask();

            // Base-attack masks exist only on the enemy board, so only that board gets that clear.
            enemyBoardWorldView?.ClearSelection();

            // ★ 적 초상화 타겟 상태 해제
            SetEnemyPortraitTargetable(false);

            // 스펠 패턴 프리뷰 정리
            ClearSpellPatternPreview();
        }

        // ============================================================
        // 스펠 패턴 프리뷰
        // ============================================================

        /// <summary>
        /// 지정된 셀 중심으로 PatternId 마스크를 보드에 올립니다.
        /// isDamageType에 따라 Red(true) vs Blue(false) 색상 결정.
        /// </summary>
        private void ShowPatternPreview(int boardSide, int cellIndex,
            PatternId pattern, TargetFilter filter, bool isDamageType)
        {
            // ★ 기존 프리뷰/타겟팅/공격 마스크 정리
            localBoardWorldView?.ClearPatternPreviewMask();
            // Older preview, targetable and attack masks are cleared first, even for a Single
            // pattern, which then returns without recording a preview.
            enemyBoardWorldView?.ClearPatternPreviewMask();
            localBoardWorldView?.ClearTargetableMask();
            enemyBoardWorldView?.ClearTargetableMask();
            enemyBoardWorldView?.ClearAttackTargetMask();

            // A Single pattern has nothing to preview, so no state is recorded and the next click
            // executes directly.
            if (pattern == PatternId.Single) return;

            bool[] mask = new bool[12];
            // The resolver fills the mask around the clicked cell for the given pattern; the fixed
            // arguments and the 12-entry array match the board size used elsewhere in this class.
            PatternResolver.FillMask(cellIndex, pattern, 4, 3, mask);

            // The color code is passed to the board view with the mask.
            byte color = isDamageType ? (byte)1 : (byte)2; // 1=Red, 2=Blue

            int mySide = stateManager.MySide;

            switch (filter)
            {
                case TargetFilter.EnemyUnit:
                case TargetFilter.EnemyUnitOrBase:
                case TargetFilter.EnemyCell:
                    enemyBoardWorldView?.SetPatternPreviewMask(mask, cellIndex, color);
                    break;

                case TargetFilter.AllyUnit:
                case TargetFilter.AllyCell:
                    localBoardWorldView?.SetPatternPreviewMask(mask, cellIndex, color);
                    break;

                case TargetFilter.AnyUnit:
                case TargetFilter.AnyCell:
                    // Any-side filters draw on the board that was clicked; one-sided filters
                    // always draw on their own board, whichever board was clicked.
                    if (boardSide == mySide)
                        localBoardWorldView?.SetPatternPreviewMask(mask, cellIndex, color);
                    else
                        enemyBoardWorldView?.SetPatternPreviewMask(mask, cellIndex, color);
                    break;
            }

            // Recording cell and side is what lets the next click on the same cell count as a
            // confirming second click.
            _spellPreviewCell = cellIndex;
            _spellPreviewSide = boardSide;
            _patternPreviewActive = true;

            Debug.Log($"[Input] PatternPreview: cell={cellIndex} side={boardSide} " +
                      $"pattern={pattern} filter={filter} color={color}");
        }

        /// <summary>
        /// 카드의 Select 패턴으로 프리뷰 표시
        /// </summary>
        private void ShowSpellPatternPreview(int boardSide, int cellIndex, CardDef def)
        {
            ShowPatternPreview(boardSide, cellIndex,
                def.GetSelectPattern(), def.GetTargetFilter(),
                def.IsSelectEffectDamageType());
        }

        /// <summary>
        /// EffectType이 피해/디버프 계열인지 확인 (red vs blue 색상 결정용)
        /// </summary>
        private static bool IsDamageEffectType(EffectType type)
        {
            // These effect types use the damage color in unit play previews; every other type uses
            // the other color.
            switch (type)
            {
                case EffectType.Damage:
                case EffectType.DebuffAtk:
                case EffectType.DebuffHp:
                case EffectType.DebuffBoth:
                case EffectType.Kill:
                case EffectType.Silence:
                case EffectType.Bounce:
                case EffectType.DamageBase:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 스펠 패턴 프리뷰 해제
        /// </summary>
        private void ClearSpellPatternPreview()
        {
            // Only the stored preview state is reset; the pattern masks on the boards are cleared
            // by ShowPatternPreview or ClearTargetHighlights.
            _spellPreviewCell = -1;
            _spellPreviewSide = -1;
            _patternPreviewActive = false;
        }

        /// <summary>
        /// 적 초상화 타겟팅 상태 설정
        /// </summary>
        private void SetEnemyPortraitTargetable(bool targetable)
        {
            // Shows or hides the targetable state on the enemy portrait; a missing portrait is
            // skipped.
            if (enemyPortraitView != null)
            {
                enemyPortraitView.SetTargetable(targetable);
            }
        }

        // ------------------------------------------------------------
        // Public Entry Points
        // ------------------------------------------------------------

        /// <summary>
        /// 적 초상화 클릭 (상대 본진 타겟팅)
        /// </summary>
        public void OnEnemyPortraitClicked()
        {
            if (!CanProcessInput()) return;

            var sel = stateManager.Selection;

            // EnemyUnitOrBase 타겟팅 중이면 → base target
            if (sel.Type == SelectionType.Targeting
                && sel.TargetFilter == TargetFilter.EnemyUnitOrBase)
            {
                // Clicking the portrait during EnemyUnitOrBase targeting sends the base (255): a
                // play effect records it and summons, a spell casts directly.
                int enemySide = 1 - stateManager.MySide;
                if (sel.TargetingType == TargetingType.Play)
                {
                    // The play path must record the target in the state manager first, because
                    // ExecuteSummonCard reads its values from the selection.
                    stateManager.SetTarget(enemySide, 255);
                    ExecuteSummonCard();
                }
                else
                {
                    ExecuteSpellCard(enemySide, 255);
                }
                Debug.Log($"[Input] Portrait → base target (255)");
                return;
            }

            // ★ 본진 공격: 공격자 선택 + 공격 가능 시
            if (sel.Type == SelectionType.AttackReady
                && gm.CanAttackEnemyBase(stateManager.MySide, sel.AttackerIndex))
            {
                // During AttackReady, the portrait attacks the base when the manager allows it for
                // the chosen attacker; any other state ignores the click.
                ExecuteBaseAttack();
                return;
            }
        }

        /// <summary>
        /// 유닛 정보 표시
        /// </summary>
        private void ShowUnitInfo(int side, int cellIndex)
        {
            Debug.Log($"[Input] ShowUnitInfo: ({side},{cellIndex})");

            int mySide = stateManager?.MySide ?? -1;
            // The side is turned into a board side, then the unit view is taken from the board
            // selection manager; without a view no info is shown.
            BoardSide boardSide = (side == mySide) ? BoardSide.Local : BoardSide.Enemy;

            // BoardSelectionManager를 통한 유닛 정보 표시
            var unitView = boardSelectionManager?.GetUnit(boardSide, cellIndex);
            if (unitView != null)
            {
                unitSelectionManager?.ShowUnitInfo(unitView);
            }
        }

        /// <summary>
        /// 손패 카드 클릭 (인덱스 기반)
        /// </summary>
        public void OnHandCardClicked(int handIndex)
        {
            // Index-based path parallel to OnHandSlotClicked. It uses CanProcessInput, has no
            // debounce or mulligan check, sets no target condition, and for instant spells draws a
            // preview mask instead of a toast.
            if (!CanProcessInput()) return;

            var sel = stateManager.Selection;
            CardId cardId = stateManager.GetCard(handIndex);

            // ---- 2번째 클릭: 취소 또는 즉시 사용 ----
            if (sel.CardIndex == handIndex)
            {
                // 1) 즉시 사용 스펠 → 2회 연속 클릭 = 사용 확정
                if (CardContent.TryGet(cardId, out var instantSpell)
                    && !instantSpell.IsSummonCard
                    && !instantSpell.RequiresSelection)
                {
                    Debug.Log($"[Input] Instant-cast spell confirmed: {cardId}");
                    // Instant spells are cast with side and index -1, which the byte casts in the
                    // request turn into 255.
                    ExecuteSpellCard(-1, -1); // 타겟 없이 스펠만 실행
                    return;
                }

                // 2) 타겟 필요 카드 → 선택 취소
                stateManager.DeselectCard();
                // A second click on a card that needs a target deselects it and clears every board
                // highlight.
                ClearTargetHighlights();
                RefreshHandUI();
                return;
            }

            // ---- 1번째 클릭: 카드 선택 + 타겟 마스크 ----
            if (!stateManager.CanAfford(cardId))
            {
                Debug.Log("[Input] Not enough energy");
                ShowToast("Not enough mana", 1.2f);
                return;
            }

            stateManager.SelectCard(handIndex);

            if (CardContent.TryGet(cardId, out var def))
            {
                // Spells that need a target start targeting and draw the filter's mask; summon
                // cards get no mask here.
                if (!def.IsSummonCard && def.RequiresSelection)
                {
                    stateManager.BeginSpellTargeting(def.GetTargetFilter());
                    ClearSpellPatternPreview();
                    ShowTargetingMask(def.GetTargetFilter());
                }
                else if (!def.IsSummonCard && !def.RequiresSelection)
                {
                    // Instant spells show a preview mask only when the card defines a preview
                    // filter other than None.
                    TargetFilter previewFilter = def.GetPreviewFilter();
                    if (previewFilter != TargetFilter.None)
                    {
                        ShowPreviewMask(previewFilter);
                        Debug.Log($"[Input] Instant-cast spell preview: filter={previewFilter}");
                    }
                }
            }

            // The hand is redrawn so the selection highlight follows the new card.
            RefreshHandUI();
            Debug.Log($"[Input] Card selected: {handIndex} = {cardId}");
        }

        /// <summary>
        /// 현재 동작 취소
        /// </summary>
        public void CancelAction()
        {
            // Cancels the action, resets the target condition, clears every board highlight and
            // redraws the hand; it also runs when the state manager is missing.
            stateManager?.CancelCurrentAction();
            _spellTargetCondition = EffectCondition.Always;
            _spellTargetConditionValue = 0;
            ClearTargetHighlights();
            RefreshHandUI();
            Debug.Log("[Input] Action cancelled");
        }

        // ============================================================
        // ★ BoardSelectionManager 통합: 셀 클릭 이벤트 핸들러
        // ============================================================

        /// <summary>
        /// 로컬 보드 셀 클릭 핸들러 (BoardSelectionManager.OnLocalCellClicked 구독)
        /// </summary>
        private void OnBSM_LocalCellClicked(int dataIndex, BoardWorldCellView cellView)
        {
            // BoardSelectionManager clicks go through the same public entry points as other
            // callers, so the same input checks apply.
            OnMyBoardClicked(dataIndex);
        }

        /// <summary>
        /// 적 보드 셀 클릭 핸들러 (BoardSelectionManager.OnEnemyCellClicked 구독)
        /// </summary>
        private void OnBSM_EnemyCellClicked(int dataIndex, BoardWorldCellView cellView)
        {
            OnEnemyBoardClicked(dataIndex);
        }

        /// <summary>
        /// 빈 영역 클릭 핸들러 (BoardSelectionManager.OnEmptyClicked 구독)
        /// → 선택 해제
        /// </summary>
        private void OnBSM_EmptyClicked()
        {
            // A click on empty space outside the boards cancels the current action.
            CancelAction();
        }

        /// <summary>
        /// 유닛이 없는 셀 클릭 핸들러
        /// </summary>
        private void OnBSM_EmptyCellClicked(int dataIndex, BoardSide side)
        {
            // 빈 셀 클릭은 처리하지 않음
            // 공격은 '유닛 타겟 공격 (더블 클릭)' 또는 '적 본진(OnEnemyPortraitClicked)'로만 실행.
        }
    }
}
