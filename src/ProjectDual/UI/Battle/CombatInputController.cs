/*
 * Turns taps on the player's own board and on the enemy board into attack requests, keeping the
 * chosen attacker and target only in BattleStateManager's Selection. A tap on an owned unit calls
 * stateManager.SelectAttacker; the manager's OnSelectionChanged then comes back here to mark the
 * unit and paint attackable enemy cells. Enemy taps pick a target on the first tap and send
 * gm.RequestAttack on a second tap of the same cell. An empty cell in the attacker's own row sends
 * a base attack at once. After any request the selection is cancelled and every board mask
 * cleared. OnEnable and OnDisable pair the event subscriptions, guarded by _isSubscribed.
 */
using System;
using ProjectDual.Net;
using ProjectDual.Tutorial;
using ProjectDual.Units;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 전투 입력 컨트롤러 (N:M 공격 시스템)
    /// 
    /// 공격 모드 진입 규칙:
    /// - 어떤 상황에서든 자신이 소환한 유닛을 터치하면 → 해당 유닛으로 공격 모드
    /// - 전투 중이든, 다른 유닛 대기 중이든, 몬스터 터치 후든 동일
    /// 
    /// BattleStateManager를 통해 상태 관리, 기존 GameManager 이벤트 재사용
    /// </summary>
    public class CombatInputController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private BattleNetGameManager gm;
        /// <summary>
        /// Supplies MySide; the enemy side is always computed as 1 - MySide.
        /// </summary>
        [SerializeField] private LocalPlayerState local;
        /// <summary>
        /// Owns the selection: attacker index, target index, selection type and input mode are all
        /// read from here, never stored in this class.
        /// </summary>
        [SerializeField] private BattleStateManager stateManager;
        
        [Header("Board Views")]
        [SerializeField] private BoardWorldView localBoardView;
        /// <summary>
        /// Receives the attack-target, base-attack and selected-target masks painted by this
        /// controller.
        /// </summary>
        [SerializeField] private BoardWorldView enemyBoardView;
        
        [Header("UI Elements")]
        [SerializeField] private Button attackBaseButton;
        /// <summary>
        /// Visible only while IsInAttackMode is true; clicking it runs CancelAttackMode.
        /// </summary>
        [SerializeField] private Button cancelButton;
        /// <summary>
        /// Shows the current prompt; ClearVisualState empties it.
        /// </summary>
        [SerializeField] private TMP_Text statusText;

        [Header("Toast")]
        [SerializeField] private BattleHUDController hudController;

        [Header("BoardSelectionManager")]
        [SerializeField] private BoardSelectionManager boardSelectionManager;

        // === Events ===
        public event Action<int> OnAttackerSelected;
        /// <summary>
        /// Raised only by ExecuteAttack with the attacker and target cell indices, after
        /// gm.RequestAttack has been called.
        /// </summary>
        public event Action<int, int> OnAttackRequested;
        /// <summary>
        /// Relays every attack gm reports, including ones from the other side, passing only the two
        /// cell indices.
        /// </summary>
        public event Action<int, int> OnAttackExecuted;
        
        // === State Properties (from BattleStateManager) ===
        public bool IsInAttackMode => stateManager != null && 
            (stateManager.Selection.Type == SelectionType.AttackReady || 
             stateManager.Selection.HasAttacker);
        
        /// <summary>
        /// Falls back to -1 only when stateManager is null; callers treat any negative value as no
        /// attacker.
        /// </summary>
        public int SelectedAttackerIndex => stateManager?.Selection.AttackerIndex ?? -1;
        /// <summary>
        /// Same fallback as the attacker index; a negative value means no target has been chosen
        /// yet.
        /// </summary>
        public int SelectedTargetIndex => stateManager?.Selection.AttackTargetIndex ?? -1;
        
        // === Tracking ===
        private bool _isSubscribed;
        /// <summary>
        /// The one unit view this class has marked selected, kept so it can be unmarked when the
        /// attacker changes or the state is cleared.
        /// </summary>
        private UnitView _previousSelectedUnitView;
        
        #region Unity Lifecycle
        
        /// <summary>
        /// Looks up references early so other objects can call public methods before OnEnable runs.
        /// </summary>
        private void Awake()
        {
            ResolveRefs();
        }
        
        /// <summary>
        /// Repeats ResolveRefs, then subscribes with whatever references are non-null now. A
        /// reference still null here gets no subscription until the next disable/enable cycle.
        /// RefreshUI syncs the buttons with the current selection.
        /// </summary>
        private void OnEnable()
        {
            ResolveRefs();
            SubscribeToEvents();
            RefreshUI();
        }
        
        private void OnDisable()
        {
            // Removes the same handlers through the same fields, so the component can be
            // re-enabled without doubling them.
            UnsubscribeFromEvents();
        }

        private void Update()
        {
            // Polled every frame because Escape comes from the Input System keyboard, not from a
            // UI event.
            HandleEscapeKey();
        }
        
        private void HandleEscapeKey()
        {
            // Keyboard.current is null when no keyboard is present, so the null check keeps
            // touch-only devices from throwing here.
            if (UnityEngine.InputSystem.Keyboard.current != null &&
                UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                if (IsInAttackMode)
                {
                    CancelAttackMode();
                }
            }
        }
        
        #endregion
        
        #region Event Subscription
        
        private void SubscribeToEvents()
        {
            // The flag makes repeat calls harmless, so each handler is added only once.
            if (_isSubscribed) return;
            
            if (attackBaseButton != null) attackBaseButton.onClick.AddListener(OnAttackBaseClicked);
            if (cancelButton != null) cancelButton.onClick.AddListener(CancelAttackMode);
            
            if (gm != null)
            {
                gm.OnAttackExecuted += OnGM_AttackExecuted;
                gm.OnBaseAttacked += OnGM_BaseAttacked;
            }
            
            if (stateManager != null)
            {
                stateManager.OnSelectionChanged += OnSelectionChanged;
            }
            
            if (boardSelectionManager != null)
            {
                boardSelectionManager.OnEnemyCellClicked += OnBoardSelectionManager_EnemyCellClicked;
                boardSelectionManager.OnLocalCellClicked += OnBoardSelectionManager_LocalCellClicked;
            }
            
            _isSubscribed = true;
        }
        
        private void UnsubscribeFromEvents()
        {
            // Nothing is removed unless SubscribeToEvents ran, which keeps the pairing balanced.
            if (!_isSubscribed) return;
            
            if (attackBaseButton != null) attackBaseButton.onClick.RemoveListener(OnAttackBaseClicked);
            if (cancelButton != null) cancelButton.onClick.RemoveListener(CancelAttackMode);
            
            if (gm != null)
            {
                gm.OnAttackExecuted -= OnGM_AttackExecuted;
                gm.OnBaseAttacked -= OnGM_BaseAttacked;
            }
            
            if (stateManager != null)
            {
                stateManager.OnSelectionChanged -= OnSelectionChanged;
            }
            
            if (boardSelectionManager != null)
            {
                boardSelectionManager.OnEnemyCellClicked -= OnBoardSelectionManager_EnemyCellClicked;
                boardSelectionManager.OnLocalCellClicked -= OnBoardSelectionManager_LocalCellClicked;
            }
            
            _isSubscribed = false;
        }
        
        #endregion
        
        #region State Management (New: Using BattleStateManager)
        
        /// <summary>
        /// Handler for every selection change. Only the AttackReady type paints attacker
        /// highlights; any other type clears the unit mark and all board masks. RefreshUI then
        /// re-evaluates both buttons either way.
        /// </summary>
        private void OnSelectionChanged()
        {
            if (stateManager == null) return;
            
            var selection = stateManager.Selection;
            
            // 공격자가 선택되면 공격 모드 시작
            if (selection.Type == SelectionType.AttackReady)
            {
                HandleAttackerChanged(selection.AttackerIndex);
            }
            else
            {
                ClearVisualState();
            }
            
            RefreshUI();
        }
        
        /// <summary>
        /// Unmarks the old unit first, so at most one unit view is marked selected. A non-negative
        /// index marks the unit and cell, paints targets, prompts and raises OnAttackerSelected. A
        /// negative index only clears highlights and the prompt.
        /// </summary>
        private void HandleAttackerChanged(int attackerIndex)
        {
            // 이전 선택 해제
            ClearPreviousUnitSelection();
            
            if (attackerIndex >= 0)
            {
                // 새 공격자 선택
                if (localBoardView != null)
                {
                    var unitView = localBoardView.GetUnit(attackerIndex);
                    if (unitView != null)
                    {
                        unitView.SetSelected(true);
                        _previousSelectedUnitView = unitView;
                    }
                    localBoardView.SelectCell(attackerIndex);
                }
                
                // Paints the enemy board before the prompt appears, so the player sees valid
                // targets together with the instruction.
                ApplyTargetHighlights(attackerIndex);
                
                ShowStatus(Loc.Get("battle.combat.select_target"));
                OnAttackerSelected?.Invoke(attackerIndex);
            }
            else
            {
                // 공격자 해제됨
                ClearHighlights();
                ShowStatus("");
            }
        }
        
        /// <summary>
        /// 외부에서 공격 모드 진입 (CombatClickHandler 등에서 호출)
        /// </summary>
        public void EnterCombatMode()
        {
            // 유닛이 클릭되면 호출됨
            // 아직 attackerIndex가 확정되지 않았으므로 대기 상태
            Debug.Log("[CombatInput] EnterCombatMode - waiting for attacker selection");
        }
        
        /// <summary>
        /// Used by the cancel button and by Escape. Cancels through the state manager and clears
        /// visuals directly, so the board resets even when stateManager is null. ClearVisualState
        /// can run twice without effect, so a second clear from OnSelectionChanged does no harm.
        /// </summary>
        public void CancelAttackMode()
        {
            stateManager?.CancelCurrentAction();
            ClearVisualState();
            Debug.Log("[CombatInput] CancelAttackMode");
        }

        /// <summary>
        /// 페이즈 종료 시 호출 - 모든 공격 모드 상태 강제 초기화
        /// </summary>
        public void ForceIdle()
        {
            // Only clears visuals; the Selection in stateManager is left as it is.
            ClearVisualState();
        }

        public bool CanClickEnemyBase()
        {
            // A base attack needs a selected attacker plus gm and local; the final rule comes from
            // gm.CanAttackEnemyBase.
            if (!IsInAttackMode || SelectedAttackerIndex < 0) return false;
            if (gm == null || local == null) return false;
            
            return gm.CanAttackEnemyBase(local.MySide, SelectedAttackerIndex);
        }
        
        #endregion
        
        #region Input Handling
        
        /// <summary>
        /// BoardSelectionManager를 통한 적 보드 클릭 처리
        /// </summary>
        private void OnBoardSelectionManager_EnemyCellClicked(int dataIndex, BoardWorldCellView cellView)
        {
            // Enemy taps are dropped unless an attacker is active, whereas local taps below are
            // always forwarded.
            if (!IsInAttackMode) return;
            
            Debug.Log($"[CombatInput] BoardSelection_EnemyCellClicked: index={dataIndex}, attackMode=true");
            HandleEnemyCellClick(dataIndex);
        }
        
        /// <summary>
        /// BoardSelectionManager를 통한 로컬 보드 클릭 처리
        /// </summary>
        private void OnBoardSelectionManager_LocalCellClicked(int dataIndex, BoardWorldCellView cellView)
        {
            Debug.Log($"[CombatInput] BoardSelection_LocalCellClicked: index={dataIndex}");
            HandleLocalCellClick(dataIndex);
        }
        
        /// <summary>
        /// Public entry for tapping the base itself, using the same check as the base button.
        /// </summary>
        public void OnEnemyBaseClicked()
        {
            if (!CanClickEnemyBase())
            {
                Debug.Log("[CombatInput] OnEnemyBaseClicked - cannot attack base");
                return;
            }
            ExecuteBaseAttack();
        }

        /// <summary>
        /// Skips the IsInAttackMode check that the board event applies, but HandleEnemyCellClick
        /// still returns when no attacker is selected.
        /// </summary>
        public void OnEnemyCellSelected(int cellIndex)
        {
            Debug.Log($"[CombatInput] OnEnemyCellSelected: {cellIndex}");
            HandleEnemyCellClick(cellIndex);
        }
        
        /// <summary>
        /// 로컬 보드 셀 클릭 처리
        /// - 유닛이 있으면: 공격자로 선택 (전투 중이든 아니든 동일)
        /// - 유닛이 없으면: 취소
        /// </summary>
        public void HandleLocalCellClick(int cellIndex)
        {
            if (gm == null || local == null || stateManager == null) return;
            if (!stateManager.IsMyTurn) return;
            // Own-board taps are accepted only in Ready mode, while enemy taps are refused only in
            // Resolving mode.
            if (stateManager.CurrentMode != ProjectDual.Net.BattleStateManager.InputMode.Ready)
            {
                return;
            }
            
            // 카드 선택 모드 또는 타겟팅 모드가 활성화되어 있으면 무시
            var selection = stateManager.Selection;
            if (selection.Type == SelectionType.CardSelected ||
                selection.Type == SelectionType.Targeting)
            {
                Debug.Log("[CombatInput] Ignoring local click - in card/targeting mode");
                return;
            }
            
            // Checks run in order: empty cell cancels, spent unit toasts, same attacker toggles
            // off, anything else becomes the attacker. With attacker 3 selected, tapping 3 cancels
            // and tapping an occupied, ready cell 5 switches to 5 without a separate cancel. The
            // spent-unit check comes first, so re-tapping an attacker that can no longer attack
            // shows the toast rather than cancelling.
            int mySide = local.MySide;
            bool hasUnit = gm.IsOccupied(mySide, cellIndex);
            
            // 유닛이 없으면 - 취소
            if (!hasUnit)
            {
                // An empty own cell cancels only when an attacker is active; otherwise the tap
                // does nothing.
                if (IsInAttackMode)
                {
                    stateManager.CancelCurrentAction();
                }
                return;
            }
            
            // 유닛이 이미 이번 턴에 행동 완료했는지 확인
            if (!gm.CanUnitAttack(mySide, cellIndex))
            {
                ShowToast(Loc.Get("battle.combat.cannot_attack"));
                return;
            }
            
            // 이미 선택된 공격자를 다시 클릭하면 취소
            if (SelectedAttackerIndex == cellIndex)
            {
                stateManager.CancelCurrentAction();
                return;
            }
            
            // 공격자로 선택 (전투 중이든 아니든 동일하게 처리)
            stateManager.SelectAttacker(cellIndex);
            Debug.Log($"[CombatInput] Attacker selected: {cellIndex}");
        }
        
        public void HandleEnemyCellClick(int cellIndex)
        {
            if (gm == null || local == null || stateManager == null) return;
            if (!stateManager.IsMyTurn) return;
            if (stateManager.CurrentMode == ProjectDual.Net.BattleStateManager.InputMode.Resolving)
            {
                return;
            }
            if (SelectedAttackerIndex < 0)
            {
                Debug.Log("[CombatInput] No attacker selected");
                return;
            }
            
            // Side 0 targets side 1 and side 1 targets side 0.
            int targetSide = 1 - local.MySide;
            bool cellOccupied = gm.IsOccupied(targetSide, cellIndex);
            
            // 빈 셀 클릭 시 - 기지 공격 가능한지 확인
            if (!cellOccupied)
            {
                // 같은 행에 적 유닛이 없으면 기지 공격 가능
                int attackerRow = BattleNetGameManager.ToRow(SelectedAttackerIndex);
                // Rows come from BattleNetGameManager.ToRow for both cells. An empty cell in the
                // attacker's row attacks the base on a single tap when gm allows it. Any other
                // empty cell, whether in another row or with the base blocked, only shows
                // row_blocked and keeps the attacker selected.
                int clickedRow = BattleNetGameManager.ToRow(cellIndex);
                
                // 같은 행을 클릭했고 그 행에 적 유닛이 없으면 기지 공격
                if (attackerRow == clickedRow && gm.CanAttackEnemyBase(local.MySide, SelectedAttackerIndex))
                {
                    ExecuteBaseAttack();
                    Debug.Log($"[CombatInput] Base attack from row {attackerRow}");
                    return;
                }
                
                // 다른 행을 클릭하면 - 취소하고 toast 메시지
                ShowToast(Loc.Get("battle.combat.row_blocked"));
                return;
            }
            
            // The mask has 12 entries indexed by cell, so cellIndex is expected in 0–11 here. Taps
            // are validated with gm.GetValidAttackTargets, while highlights come from
            // gm.GetAttackableTargets, so the two must agree for a highlighted cell to be
            // accepted.
            bool[] validTargets = new bool[12];
            gm.GetValidAttackTargets(local.MySide, SelectedAttackerIndex, validTargets);
            
            if (!validTargets[cellIndex])
            {
                ShowToast(Loc.Get("battle.combat.invalid_target"));
                return;
            }
            
            // 이미 선택된 타겟을 다시 클릭하면 공격 실행
            if (SelectedTargetIndex == cellIndex)
            {
                // Two-tap confirm: the first tap on a valid cell stores it as target, and a second
                // tap on that same cell sends the attack. Tapping a different valid cell just
                // moves the target.
                ExecuteAttack();
                return;
            }
            
            // 공격 대상으로 선택
            stateManager.SetAttackTarget(cellIndex);
            // Marks the stored target on the enemy board, and the prompt switches to confirmation.
            HighlightTarget(cellIndex);
            ShowStatus(Loc.Get("battle.combat.confirm_attack"));
            Debug.Log($"[CombatInput] Target selected: {cellIndex}");
        }
        
        #endregion
        
        #region Attack Execution
        
        /// <summary>
        /// Copies both indices before cancelling, because they feed RequestAttack and
        /// OnAttackRequested. Order is request, event, cancel selection, clear visuals. The outcome
        /// arrives later through gm.OnAttackExecuted.
        /// </summary>
        private void ExecuteAttack()
        {
            // 결과 처리 중에는 공격 불가
            if (stateManager?.CurrentMode == BattleStateManager.InputMode.Resolving)
            {
                return;
            }
            
            int attackerIndex = SelectedAttackerIndex;
            int targetIndex = SelectedTargetIndex;
            
            if (attackerIndex < 0 || targetIndex < 0) return;
            if (gm == null) return;
            
            gm.RequestAttack(attackerIndex, targetIndex);
            OnAttackRequested?.Invoke(attackerIndex, targetIndex);
            
            // 공격 후 상태 초기화 - 취소 버튼 상태로
            stateManager?.CancelCurrentAction(); // Ready 상태로 복귀 (취소 버튼도 사라짐)
            ClearVisualState();
            
            Debug.Log($"[CombatInput] Attack executed: {attackerIndex} → {targetIndex}");
        }
        
        /// <summary>
        /// Besides the Resolving check, the tutorial filter can refuse the base attack for
        /// TutorialAction.AttackBase.
        /// </summary>
        private void ExecuteBaseAttack()
        {
            // 결과 처리 중에는 공격 불가
            if (stateManager?.CurrentMode == BattleStateManager.InputMode.Resolving)
            {
                return;
            }
            if (!TutorialInputFilter.IsAllowed(TutorialAction.AttackBase))
            {
                return;
            }
            
            int attackerIndex = SelectedAttackerIndex;
            if (attackerIndex < 0) return;
            if (gm == null) return;
            
            // Target index -1 is what this controller sends for a base attack.
            gm.RequestAttack(attackerIndex, -1);
            // OnAttackRequested는 ExecuteAttack에서만 호출 (이중 호출 방지)
            
            // 공격 후 상태 초기화
            stateManager?.CancelCurrentAction();
            ClearVisualState();
            
            Debug.Log($"[CombatInput] Base attack executed: {attackerIndex}");
        }
        
        #endregion
        
        #region Visual Updates
        
        private void ClearVisualState()
        {
            // Unmarks the unit, wipes every mask, empties the prompt, then updates the buttons
            // against the already-cancelled selection.
            ClearPreviousUnitSelection();
            ClearHighlights();
            ShowStatus("");
            RefreshUI();
        }
        
        private void ClearPreviousUnitSelection()
        {
            if (_previousSelectedUnitView != null)
            {
                _previousSelectedUnitView.SetSelected(false);
                _previousSelectedUnitView = null;
            }
        }
        
        /// <summary>
        /// Asks gm for the 12-cell attackable mask and whether the base can be hit, then paints
        /// both on the enemy board. The base mask covers cells in the attacker's row that are not
        /// unit targets. If cell i in that row is attackable, it is left out of the base mask, so
        /// no cell shows both marks.
        /// </summary>
        private void ApplyTargetHighlights(int attackerIndex)
        {
            if (enemyBoardView == null || gm == null || local == null)
            {
                Debug.LogError($"[CombatInput] ApplyTargetHighlights FAILED - null refs: " +
                    $"enemyBoardView={enemyBoardView != null}, gm={gm != null}, local={local != null}");
                return;
            }
            
            int attackerRow = BattleNetGameManager.ToRow(attackerIndex);
            Debug.Log($"[CombatInput] ApplyTargetHighlights: attackerIndex={attackerIndex}, " +
                $"attackerRow={attackerRow}, mySide={local.MySide}");
            
            // 공격 가능한 적 셀 표시
            bool[] attackableTargets = new bool[12];
            bool canAttackBase;
            
            // canAttackBase is an out value filled by the same call, so one query yields both the
            // unit targets and the base flag.
            gm.GetAttackableTargets(local.MySide, attackerIndex, attackableTargets, out canAttackBase);
            
            int attackTargetCount = CountTrue(attackableTargets);
            Debug.Log($"[CombatInput] GetAttackableTargets returned: {attackTargetCount} targets, canAttackBase={canAttackBase}");

            // 4x3 공격 동선
            enemyBoardView.SetAttackTargetMask(attackableTargets);

            // 기지 공격 대상 표시 (같은 행의 슬롯)
            if (canAttackBase)
            {
                bool[] rowMask = new bool[12];
                for (int i = 0; i < 12; i++)
                {
                    if (BattleNetGameManager.ToRow(i) == attackerRow && !attackableTargets[i])
                    {
                        rowMask[i] = true; // 같은 행에서 공격 대상이 아닌 슬롯
                    }
                }
                // Without canAttackBase the base mask is cleared, not left from a previous
                // attacker.
                enemyBoardView.SetBaseAttackMask(rowMask);
                Debug.Log($"[CombatInput] Base attack mask applied for row {attackerRow}");
            }
            else
            {
                enemyBoardView.ClearBaseAttackMask();
            }
            
            Debug.Log($"[CombatInput] Highlights applied: attacker={attackerIndex}, " +
                $"attackTargets={attackTargetCount}, canAttackBase={canAttackBase}");
        }
        
        /// <summary>
        /// Used only to report how many targets were found in the log lines.
        /// </summary>
        private int CountTrue(bool[] mask)
        {
            int count = 0;
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i]) count++;
            }
            return count;
        }
        
        private void HighlightTarget(int targetIndex)
        {
            // Null-safe, so a missing enemy board simply skips the mark.
            enemyBoardView?.SelectCell(targetIndex);
        }
        
        private void ClearHighlights()
        {
            // Also clears the targetable, pattern-preview and taunt-protected masks, which this
            // class never sets, so calling it resets them no matter who set them.
            localBoardView?.ClearSelection();
            localBoardView?.ClearAttackTargetMask();     // 로컬 보드 공격 가능 표시 클리어
            enemyBoardView?.ClearAttackTargetMask();     // 공격 가능 적 셀
            enemyBoardView?.ClearBaseAttackMask();       // 기지 공격 대상
            enemyBoardView?.ClearSelection();
            enemyBoardView?.ClearTargetableMask();
            enemyBoardView?.ClearPatternPreviewMask();
            enemyBoardView?.ClearTauntProtectedMask();
        }
        
        #endregion
        
        #region UI Management
        
        private void RefreshUI()
        {
            // The cancel button tracks attack mode, while the base button tracks the stricter
            // CanClickEnemyBase check.
            if (cancelButton != null)
                cancelButton.gameObject.SetActive(IsInAttackMode);
            if (attackBaseButton != null)
                attackBaseButton.gameObject.SetActive(CanClickEnemyBase());
        }
        
        private void ShowStatus(string msg)
        {
            if (statusText != null)
                statusText.text = msg;
        }

        private void ShowToast(string msg)
        {
            // Passes 1.2f as the toast duration argument.
            if (hudController != null)
                hudController.ShowToast(msg, 1.2f);
            else
                Debug.Log($"[CombatInput] {msg}");
        }
        
        #endregion
        
        #region Button Handlers

        private void OnAttackBaseClicked()
        {
            // Rechecks at click time, since the selection can change after RefreshUI last set the
            // button's visibility.
            if (CanClickEnemyBase())
            {
                ExecuteBaseAttack();
            }
        }
        
        #endregion
        
        #region GameManager Event Handlers
        
        private void OnGM_AttackExecuted(int attackerSide, int attackerIndex, int targetSide, int targetIndex, int damage, bool killed, int targetUnitType)
        {
            // Drops side, damage, kill flag and unit type; listeners get only the two indices.
            OnAttackExecuted?.Invoke(attackerIndex, targetIndex);
        }
        
        private void OnGM_BaseAttacked(int attackerSide, int attackerIndex, int damage)
        {
        }
        
        #endregion

        // ==================== 보드 뷰 참조 설정 ====================

        public void SetLocalBoardView(BoardWorldView view)
        {
            // Only swaps the reference; any selection or masks on the previous view remain.
            localBoardView = view;
            Debug.Log($"[CombatInput] SetLocalBoardView: {view?.name ?? "null"}");
        }

        public void SetEnemyBoardView(BoardWorldView view)
        {
            enemyBoardView = view;
            Debug.Log($"[CombatInput] SetEnemyBoardView: {view?.name ?? "null"}");
        }
        
        // ==================== Legacy Reference Resolution ====================
        
        private void ResolveRefs()
        {
            // Fills only fields that are still null, so inspector assignments always win over
            // scene lookups and singletons.
            if (gm == null) gm = FindFirstObjectByType<BattleNetGameManager>();
            if (local == null) local = LocalPlayerState.Instance;
            if (hudController == null) hudController = FindFirstObjectByType<BattleHUDController>();
            if (stateManager == null) stateManager = BattleStateManager.Instance;
            if (boardSelectionManager == null) boardSelectionManager = BoardSelectionManager.Instance;
        }
        
        // ==================== Compatibility Properties ====================
        
        /// <summary>
        /// 전투 모드 체크 (기존 호환성)
        /// </summary>
        public bool IsInCombatMode => IsInAttackMode;
        
        /// <summary>
        /// 타겟 선택 중 체크 (카드 시스템 호환성)
        /// </summary>
        public bool IsSelectingTarget => IsInAttackMode && SelectedAttackerIndex >= 0;
    }
}
