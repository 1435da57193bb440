/*
 * Drives the unit info panel and the board cell highlight from board clicks, based on the battle's
 * current input state. One frame after being enabled, it subscribes to the board selection
 * manager's click events, to the battle state manager's mode and selection events, and to the
 * combat controller's attack event. It drops all of these subscriptions when disabled. A click is
 * routed by input mode and selection type: it is ignored while resolving, and it shows target info
 * during card selection or targeting. In attack-ready it shows info while keeping the attacker
 * highlight; otherwise it runs a first-click/second-click flow. The selected index, unit, side and
 * showing flag are shared by the click handlers, SetSelection, ClearSelection and HideCardView.
 */
using System;
using System.Collections;
using DG.Tweening;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ProjectDual.Cards;
using ProjectDual.Net;
using ProjectDual.Units;

namespace ProjectDual.UI.Battle
{
    public class UnitSelectionManager : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private UnitInfoCardView unitInfoCardView;
        [SerializeField] private BattleStateManager stateManager;
        [SerializeField] private CombatInputController combatController;

        [Header("Settings")]
        [SerializeField] private bool hideOnEmptyClick = true;
        [SerializeField] private bool enableUnitSelection = true;

        [Header("Debug")]
        [SerializeField] private bool logStateTransitions = true;

        /// <summary>
        /// Set by SetSelection and the attack-ready branch, and reset by ClearSelection; the public
        /// SelectUnit also sets it without touching the index or side.
        /// </summary>
        private UnitView _selectedUnit;
        /// <summary>
        /// A value of -1 means no selection. ClearSelection also resets the side to Local, so only
        /// the index tells whether anything is selected.
        /// </summary>
        private int _selectedUnitIndex = -1;
        private BoardSide _selectedUnitSide;
        /// <summary>
        /// Guards the board selection manager subscription so the handlers are added once and
        /// removed only if they were added.
        /// </summary>
        private bool _isSubscribed = false;
        /// <summary>
        /// Is part of the second-click test in HandleNormalUnitClick. HideCardView clears it
        /// without clearing the index, so a hidden panel makes the next click on the same unit a
        /// first click again.
        /// </summary>
        private bool _isShowingInfo = false;

        public UnitView SelectedUnit => _selectedUnit;
        public int SelectedUnitIndex => _selectedUnitIndex;
        public BoardSide SelectedUnitSide => _selectedUnitSide;
        /// <summary>
        /// Reports false when no view is assigned, so callers need no null check of their own.
        /// </summary>
        public bool IsCardViewVisible => unitInfoCardView != null && unitInfoCardView.IsShowing;

        private void Awake()
        {
            // Starts with the panel closed; HideCardView tolerates an unassigned view.
            HideCardView();
        }

        private void OnEnable()
        {
            StartCoroutine(DelayedSubscribe());
        }

        private IEnumerator DelayedSubscribe()
        {
            // Waits one frame before subscribing, so the singleton lookups happen a frame after
            // OnEnable rather than during it.
            yield return null;
            // A missing view only logs an error; the subscriptions below still go ahead.
            if (unitInfoCardView == null)
            {
                Debug.LogError(
                    "[UnitSelectionManager] unitInfoCardView가 Inspector에서 연결되지 않았습니다! " +
                    "UnitDetailPanel 하위의 UnitInfoCardView를 연결하세요.");
            }
            // If the board selection manager instance is still null at this point, subscription is
            // skipped and is not retried until the component is enabled again.
            SubscribeToBSM();
            SubscribeToStateManager();
        }

        private void OnDisable()
        {
            // Cancels a pending DelayedSubscribe, so disabling within the first frame does not
            // leave handlers attached afterwards.
            StopAllCoroutines();
            UnsubscribeFromBSM();
            UnsubscribeFromStateManager();
        }

        private void SubscribeToBSM()
        {
            if (_isSubscribed) return;
            var bsm = BoardSelectionManager.Instance;
            if (bsm == null)
            {
                Debug.LogError("[UnitSelectionManager] BoardSelectionManager.Instance is null! Cannot subscribe.");
                return;
            }
            bsm.OnUnitClicked += OnUnitClicked;
            bsm.OnEmptyClicked += OnEmptyClicked;
            bsm.OnEmptyCellClicked += OnEmptyCellClicked;
            _isSubscribed = true;
            Debug.Log("[UnitSelectionManager] ✓ Subscribed to BSM successfully");
        }

        private void UnsubscribeFromBSM()
        {
            if (!_isSubscribed) return;
            // Resets the flag even when the instance is gone, since there is nothing left to
            // unsubscribe from.
            var bsm = BoardSelectionManager.Instance;
            if (bsm != null)
            {
                bsm.OnUnitClicked -= OnUnitClicked;
                bsm.OnEmptyClicked -= OnEmptyClicked;
                bsm.OnEmptyCellClicked -= OnEmptyCellClicked;
            }
            _isSubscribed = false;
        }

        private void SubscribeToStateManager()
        {
            // When the Inspector field is empty, falls back to the singleton, and for the combat
            // controller to a scene search. The resolved objects are cached so that
            // UnsubscribeFromStateManager detaches from the same instances.
            if (stateManager == null) stateManager = BattleStateManager.Instance;
            if (stateManager != null)
            {
                stateManager.OnModeChanged += OnModeChanged;
                stateManager.OnSelectionChanged += OnSelectionChanged;
            }
            if (combatController == null) combatController = FindFirstObjectByType<CombatInputController>();
            if (combatController != null)
            {
                combatController.OnAttackExecuted += OnAttackExecuted;
            }
        }

        private void UnsubscribeFromStateManager()
        {
            // This pair has no guard flag; it relies on exactly one subscribe per DelayedSubscribe
            // and one unsubscribe per OnDisable.
            if (stateManager != null)
            {
                stateManager.OnModeChanged -= OnModeChanged;
                stateManager.OnSelectionChanged -= OnSelectionChanged;
            }
            if (combatController != null)
            {
                combatController.OnAttackExecuted -= OnAttackExecuted;
            }
        }

        private void OnModeChanged(BattleStateManager.InputMode newMode)
        {
            Log($"InputMode changed to: {newMode}");
            // Returning to Idle closes both the panel and the highlight; other modes leave them as
            // they are.
            if (newMode == BattleStateManager.InputMode.Idle)
            {
                HideCardView();
                ClearSelection();
            }
        }

        private void OnSelectionChanged()
        {
            if (stateManager == null) return;
            var selection = stateManager.Selection;
            // Entering card selection or targeting closes any unit info that was open beforehand.
            // A unit clicked after that is then shown as a target by OnUnitClicked.
            if (selection.Type == SelectionType.CardSelected || selection.Type == SelectionType.Targeting)
            {
                HideCardView();
                ClearSelection();
                Log("Card/Targeting mode - hiding panel");
            }
        }

        /// <summary>
        /// Any executed attack resets the panel and the highlight; the attacker and target indices
        /// are used only for logging.
        /// </summary>
        private void OnAttackExecuted(int attackerIndex, int targetIndex)
        {
            Log($"Attack executed: {attackerIndex} → {targetIndex}");
            HideCardView();
            ClearSelection();
        }

        private void OnUnitClicked(int dataIndex, UnitView unitView, BoardSide side)
        {
            Debug.Log($"[UnitSelectionManager] OnUnitClicked: index={dataIndex}, side={side}, unit={unitView?.name ?? "null"}");
            // When unit selection is disabled, clicks are ignored entirely, including the fallback
            // path.
            if (!enableUnitSelection) return;

            if (stateManager == null) stateManager = BattleStateManager.Instance;

            // Without a state manager, falls back to a plain toggle on the same unit.
            if (stateManager == null)
            {
                Debug.LogWarning("[UnitSelectionManager] StateManager is null, using fallback");
                HandleFallbackUnitClick(dataIndex, unitView, side);
                return;
            }

            var mode = stateManager.CurrentMode;
            var selection = stateManager.Selection;
            Debug.Log($"[UnitSelectionManager] Mode={mode}, SelectionType={selection.Type}");

            // No panel or highlight changes happen while an action is resolving.
            if (mode == BattleStateManager.InputMode.Resolving)
            {
                Log("Resolving mode - ignoring click");
                return;
            }

            // CardSelected/Targeting 모드 — 유닛 클릭 = 타겟 지정
            if (selection.Type == SelectionType.CardSelected || selection.Type == SelectionType.Targeting)
            {
                // 타겟 지정: 하이라이트 + 정보 표시
                SetSelection(dataIndex, unitView, side);
                ShowUnitInfo(unitView);
                Log($"Card/Targeting mode - showing target info: {dataIndex}");
                return;
            }

            // ★ AttackReady 모드: 기존 유닛 하이라이트 유지
            // 공격자가 이미 선택되어 있으므로 하이라이트를 덮어쓰지 않음
            if (selection.Type == SelectionType.AttackReady)
            {
                // Writes the fields directly instead of calling SetSelection, so neither
                // ClearBoardHighlight nor SelectCell runs. SelectedUnit then reports the inspected
                // unit while the board still marks the attacker.
                _selectedUnitIndex = dataIndex;
                _selectedUnit = unitView;
                _selectedUnitSide = side;
                _isShowingInfo = true;
                ShowUnitInfo(unitView);
                Log($"Attack mode - showing info (highlight preserved): {dataIndex}");
                return;
            }

            HandleNormalUnitClick(dataIndex, unitView, side);
        }

        private void OnEmptyClicked()
        {
            // With hideOnEmptyClick off, empty clicks leave the panel and the selection untouched.
            if (!hideOnEmptyClick) return;

            if (stateManager == null) stateManager = BattleStateManager.Instance;

            // If there is no state manager, selection is null and the click falls through to
            // hiding the panel.
            var selection = stateManager?.Selection;
            if (selection != null && selection.Type == SelectionType.AttackReady)
            {
                Log("Attack mode - empty click ignored (CombatInputController handles)");
                return;
            }

            HideCardView();
            ClearSelection();
            Log("Empty click - hiding panel");
        }

        private void OnEmptyCellClicked(int dataIndex, BoardSide side)
        {
            // An empty cell is handled like any empty click; its index and side are ignored.
            OnEmptyClicked();
        }

        private void HandleNormalUnitClick(int dataIndex, UnitView unitView, BoardSide side)
        {
            // 더블클릭 = 이미 타겟 지정된 상태에서 다시 클릭 → 행동 실행
            if (_selectedUnitIndex == dataIndex && _selectedUnitSide == side && _isShowingInfo)
            {
                // The selection fields stay set after SelectAttacker; later mode and selection
                // events decide when they are cleared.
                if (side == BoardSide.Local && stateManager.IsMyTurn)
                {
                    // 내 유닛 더블클릭 → 공격자 선택
                    stateManager.SelectAttacker(dataIndex);
                    Log($"Double-click → SelectAttacker({dataIndex})");
                    return;
                }

                // 적 유닛 더블클릭 → 정보창 숨김
                if (side == BoardSide.Enemy)
                {
                    HideCardView();
                    ClearSelection();
                    Log("Double-click enemy unit - hiding panel");
                    return;
                }

                // 내 유닛 더블클릭이지만 내 턴이 아니면 → 정보창 숨김
                HideCardView();
                ClearSelection();
                Log("Double-click but not my turn - hiding panel");
                return;
            }

            // 첫 번째 클릭: 하이라이트 + 정보 표시 (타겟 지정)
            SetSelection(dataIndex, unitView, side);
            ShowUnitInfo(unitView);
            Log($"Unit click - showing info: index={dataIndex}, side={side}");
        }

        private void HandleFallbackUnitClick(int dataIndex, UnitView unitView, BoardSide side)
        {
            // Matches by UnitView reference and by actual panel visibility rather than by index
            // and side as the normal path does.
            if (_selectedUnit == unitView && IsCardViewVisible)
            {
                HideCardView();
                ClearSelection();
                return;
            }
            SetSelection(dataIndex, unitView, side);
            ShowUnitInfo(unitView);
        }

        private void SetSelection(int index, UnitView unitView, BoardSide side)
        {
            // Clearing all highlights first keeps at most one highlighted cell across both boards.
            ClearBoardHighlight();
            _selectedUnitIndex = index;
            _selectedUnit = unitView;
            _selectedUnitSide = side;
            _isShowingInfo = true;
            ShowSelectionHighlight(index, side);
        }

        private void ClearSelection()
        {
            ClearBoardHighlight();
            _selectedUnitIndex = -1;
            _selectedUnit = null;
            _selectedUnitSide = BoardSide.Local;
            _isShowingInfo = false;
        }

        private void ShowSelectionHighlight(int index, BoardSide side)
        {
            var bsm = BoardSelectionManager.Instance;
            if (bsm == null) return;
            // GetBoard(side) picks the local or enemy board, and the index selects a cell on that
            // board.
            var board = bsm.GetBoard(side);
            if (board != null)
            {
                board.SelectCell(index);
                Debug.Log($"[UnitSelectionManager] ShowSelectionHighlight: side={side}, index={index}");
            }
        }

        private void ClearBoardHighlight()
        {
            var bsm = BoardSelectionManager.Instance;
            if (bsm == null) return;
            bsm.ClearAllSelections();
        }

        /// <summary>
        /// Tries each source in turn: the SourceCardId; a card id found from UnitType when
        /// SourceCardId is 0; a CardDef from that id; the UnitType name; and finally the object
        /// name with its sprite. If none of these applies, it hides the panel. It never changes the
        /// selection fields or the highlight. For example, UnitType 7 with an empty UnitName and no
        /// CardDef is shown as "Unit_7".
        /// </summary>
        public void ShowUnitInfo(UnitView unitView)
        {
            Debug.Log($"[UnitSelectionManager] ShowUnitInfo called: unitView={unitView?.name ?? "null"}");
            
            // ★ unitInfoCardView가 null인지 먼저 확인
            if (unitInfoCardView == null)
            {
                Debug.LogError("[UnitSelectionManager] unitInfoCardView가 Inspector에서 연결되지 않았습니다! UnitDetailPanel 하위의 UnitInfoCardView를 연결하세요.");
            }

            if (unitView == null)
            {
                HideCardView();
                return;
            }

            // ★ DisplayedAtk/DisplayedHp 우선 사용
            int displayAtk = unitView.DisplayedAtk;
            int displayHp = unitView.DisplayedHp;
            int baseAtk = unitView.BaseAtk;
            int baseHp = unitView.BaseHp;
            
            // ★★★ 디버그: UnitView 값 로깅
            CardId cardId = unitView.SourceCardId;
            int unitType = unitView.UnitType;
            Debug.Log($"[UnitSelectionManager] UnitView: SourceCardId={cardId}, UnitType={unitType}");
            
            // ★ SourceCardId가 0이면 UnitType으로 찾기 시도
            if (cardId == 0 && unitType > 0)
            {
                cardId = CardContent.GetCardIdByUnitType(unitType);
                Debug.Log($"[UnitSelectionManager] ★ Fallback search: unitType={unitType} → cardId={cardId}");
            }

            // Try CardDef lookup first
            if (cardId != 0 && CardContent.TryGet(cardId, out CardDef cardDef))
            {
                // In this branch the sprite is read only for the log; Show takes its data from the
                // CardDef.
                Sprite sprite = unitView.SpriteRenderer?.sprite;
                unitInfoCardView.Show(cardDef, displayHp, baseHp, displayAtk, baseAtk);
                Debug.Log($"[UnitSelectionManager] ShowUnitInfo (cardDef): {cardDef.name}, sprite={sprite?.name ?? "null"}, ATK={displayAtk}/{baseAtk}, HP={displayHp}/{baseHp}");
                return;
            }

            // Fallback: use UnitType-based display (for summoner/stigmata/opponent/base units)
            if (unitType > 0)
            {
                string unitName = unitView.UnitName;
                if (string.IsNullOrEmpty(unitName))
                    unitName = $"Unit_{unitType}";

                Sprite sprite = unitView.SpriteRenderer?.sprite;

                // No tribe is known without a CardDef, so Tribe.None is passed.
                unitInfoCardView.ShowUnitOnly(unitName, sprite, displayHp, baseHp, displayAtk, baseAtk, Tribe.None);
                Debug.Log($"[UnitSelectionManager] ShowUnitInfo (unitType fallback): type={unitType}, name={unitName}, ATK={displayAtk}/{baseAtk}, HP={displayHp}/{baseHp}");
                return;
            }

            // Last resort: just show sprite info
            if (unitView.SpriteRenderer?.sprite != null)
            {
                // Used only when there is neither a card id nor a positive UnitType but a sprite
                // exists; the GameObject name serves as the label.
                string objName = unitView.name;
                Sprite sprite = unitView.SpriteRenderer.sprite;

                unitInfoCardView.ShowUnitOnly(objName, sprite, displayHp, baseHp, displayAtk, baseAtk, Tribe.None);
                Debug.Log($"[UnitSelectionManager] ShowUnitInfo (sprite fallback): {objName}, ATK={displayAtk}/{baseAtk}, HP={displayHp}/{baseHp}");
                return;
            }

            Debug.LogWarning($"[UnitSelectionManager] Cannot show info - no CardId, UnitType, or Sprite for {unitView.name}");
            HideCardView();
        }

        /// <summary>
        /// Only clears the showing flag and closes the view; the selected index and the board
        /// highlight stay. Callers that need a full reset pair it with ClearSelection.
        /// </summary>
        public void HideCardView()
        {
            _isShowingInfo = false;
            if (unitInfoCardView != null) unitInfoCardView.Hide();
        }

        /// <summary>
        /// Shows info for a unit from outside the click flow. A null unit resets everything, while
        /// a non-null unit leaves the index, side and highlight unchanged.
        /// </summary>
        public void SelectUnit(UnitView unitView)
        {
            if (unitView == null) { HideCardView(); ClearSelection(); return; }
            _selectedUnit = unitView;
            _isShowingInfo = true;
            ShowUnitInfo(unitView);
        }

        /// <summary>
        /// Public reset for the end of combat, equal to the reset done after an executed attack.
        /// </summary>
        public void OnCombatEnded()
        {
            HideCardView();
            ClearSelection();
            Log("Combat ended - panel hidden");
        }

        private void Log(string message)
        {
            // Gates only messages sent through Log; direct Debug.Log calls in this class always
            // print.
            if (logStateTransitions) Debug.Log($"[UnitSelectionManager] {message}");
        }
    }

    /// <summary>
    /// Converts between network side numbers and Local/Enemy board sides, which assumes the two
    /// players are numbered 0 and 1.
    /// </summary>
    public static class BoardSideUtil
    {
        public static BoardSide FromNetworkSide(int networkSide, int localSide)
        {
            return networkSide == localSide ? BoardSide.Local : BoardSide.Enemy;
        }

        public static int ToNetworkSide(BoardSide side, int localSide)
        {
            // With localSide 0, Local maps to 0 and Enemy to 1; FromNetworkSide(1, 0) then gives
            // Enemy, so the two methods invert each other for the sides 0 and 1.
            return side == BoardSide.Local ? localSide : 1 - localSide;
        }

        /// <summary>
        /// Plain equality tests matching FromNetworkSide without building a BoardSide.
        /// </summary>
        public static bool IsLocal(int networkSide, int localSide) => networkSide == localSide;
        public static bool IsEnemy(int networkSide, int localSide) => networkSide != localSide;
    }
}
