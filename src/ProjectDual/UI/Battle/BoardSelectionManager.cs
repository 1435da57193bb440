/*
 * Turns left mouse presses and primary touch presses into board selection events for a battle
 * scene. Each frame Update polls for a new press, and HandleBoardClick raycasts from the camera
 * and resolves the hit into a cell, its board side and a data index. Subscribers receive that
 * result through the C# events. One instance is reachable through Instance, and the last clicked
 * local and enemy data indices are kept as shared state, with -1 meaning none. Selection visuals,
 * target masks and index lookups are handed to the two registered BoardWorldView references.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using ProjectDual.Units;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 보드 타겟 선택 이벤트 매니저.
    /// - 클릭 감지 및 이벤트 브로드캐스트
    /// - 보드 참조 보유 (시각적 표시는 위임)
    /// </summary>
    public class BoardSelectionManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake, and cleared in OnDestroy only while it still
        /// points to that instance.
        /// </summary>
        public static BoardSelectionManager Instance { get; private set; }

        /// <summary>
        /// Used only by the selection, mask and lookup methods; click handling finds the board from
        /// the hit cell's parents, so clicks still resolve when these are unassigned.
        /// </summary>
        [Header("Board Views (시각적 표시 위임용)")]
        [SerializeField] private BoardWorldView localBoard;
        [SerializeField] private BoardWorldView enemyBoard;

        [Header("Raycast Settings")]
        [SerializeField] private Camera raycastCamera;
        /// <summary>
        /// ~0 sets every bit, so by default the raycast considers colliders on all layers.
        /// </summary>
        [SerializeField] private LayerMask boardLayerMask = ~0;
        [SerializeField] private float raycastMaxDistance = 200f;

        [Header("Settings")]
        [Tooltip("UI 위 클릭 무시")]
        [SerializeField] private bool ignoreUIClicks = true;
        [Tooltip("입력 활성화")]
        [SerializeField] private bool inputEnabled = true;

        [Header("Debug")]
        [SerializeField] private bool logClicks = true;

        // Last clicked board/index
        private int _lastClickedLocalIndex = -1;
        /// <summary>
        /// -1 means no cell is recorded; raycast misses and the Clear methods put this value back.
        /// </summary>
        private int _lastClickedEnemyIndex = -1;

        // Events
        public event Action<int, BoardWorldCellView> OnLocalCellClicked;
        /// <summary>
        /// For a cell hit, the local or enemy cell event fires first, then exactly one of
        /// OnUnitClicked or OnEmptyCellClicked; OnEmptyClicked fires alone when nothing, or a
        /// non-cell collider, is hit.
        /// </summary>
        public event Action<int, BoardWorldCellView> OnEnemyCellClicked;
        public event Action<int, UnitView, BoardSide> OnUnitClicked;
        public event Action OnEmptyClicked;
        public event Action<int, BoardSide> OnEmptyCellClicked;

        // Properties
        public int LastClickedLocalIndex => _lastClickedLocalIndex;
        public int LastClickedEnemyIndex => _lastClickedEnemyIndex;

        private void Awake()
        {
            // A later copy destroys its whole GameObject and returns before touching Instance or
            // the camera, so the first manager keeps handling input.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[BoardSelectionManager] Duplicate instance destroyed");
                Destroy(gameObject);
                return;
            }
            Instance = this;

            if (raycastCamera == null)
            {
                // Can still be null if no camera is tagged MainCamera; HandleBoardClick retries
                // the lookup on each click.
                raycastCamera = Camera.main;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// While inputEnabled is false, presses are ignored rather than queued.
        /// </summary>
        private void Update()
        {
            if (!inputEnabled) return;

            // Old Input Manager 대신 새로운 Input System 사용
            if (GetMouseButtonDown())
            {
                HandleBoardClick();
            }
        }

        /// <summary>
        /// True only in the frame a press begins, so a held button or touch produces a single
        /// click.
        /// </summary>
        private bool GetMouseButtonDown()
        {
            // Mouse
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                return true;

            // Touch
            if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame)
                return true;

            return false;
        }

        /// <summary>
        /// Prefers the primary touch position while a touch is held, falls back to the mouse
        /// pointer, and returns (0,0) when neither device exists.
        /// </summary>
        private Vector2 GetMousePosition()
        {
            // Touch 우선
            if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.isPressed)
            {
                return Touchscreen.current.primaryTouch.position.ReadValue();
            }

            // Mouse
            if (Mouse.current != null)
            {
                return Mouse.current.position.ReadValue();
            }

            return Vector2.zero;
        }

        private void HandleBoardClick()
        {
            // UI 위 클릭 무시
            if (ignoreUIClicks && IsPointerOverUI())
            {
                // A press over an EventSystem UI object ends here with no event, and the last
                // indices stay unchanged.
                if (logClicks) Debug.Log("[BoardSelectionManager] Click ignored - over UI");
                return;
            }

            if (raycastCamera == null)
            {
                raycastCamera = Camera.main;
                // With no camera at all, the click is dropped silently.
                if (raycastCamera == null) return;
            }

            Vector3 inputPosition = GetMousePosition();
            Ray ray = raycastCamera.ScreenPointToRay(inputPosition);

            if (Physics.Raycast(ray, out RaycastHit hit, raycastMaxDistance, boardLayerMask))
            {
                // Try to get CellView
                var cellView = hit.collider.GetComponent<BoardWorldCellView>();
                
                if (cellView == null)
                {
                    // Falls back to the parents, so a collider on any child object of a cell still
                    // resolves to that cell.
                    cellView = hit.collider.GetComponentInParent<BoardWorldCellView>();
                }

                if (cellView != null)
                {
                    var parentBoard = cellView.GetComponentInParent<BoardWorldView>();
                    if (parentBoard == null)
                    {
                        // A cell outside any BoardWorldView is dropped without any event, not even
                        // OnEmptyClicked.
                        Debug.LogWarning("[BoardSelectionManager] CellView has no parent BoardWorldView!");
                        return;
                    }

                    BoardSide side = parentBoard.Side;
                    int cellIndex = cellView.DataIndex;
                    UnitView unitView = cellView.UnitView;
                    // The cell's DataIndex is passed through GetMirroredDataIndex, and the
                    // mirrored value, not the cell's own index, is stored and sent to every event
                    // below.
                    int dataIndex = parentBoard.GetMirroredDataIndex(cellIndex);

                    if (logClicks)
                    {
                        Debug.Log($"[BoardSelectionManager] Cell clicked: side={side}, viewIndex={cellIndex}, dataIndex={dataIndex}, unitView={unitView?.name ?? "null"}");
                    }

                    // Any side other than Local is treated as the enemy board.
                    if (side == BoardSide.Local)
                    {
                        _lastClickedLocalIndex = dataIndex;
                        OnLocalCellClicked?.Invoke(dataIndex, cellView);
                    }
                    else
                    {
                        _lastClickedEnemyIndex = dataIndex;
                        OnEnemyCellClicked?.Invoke(dataIndex, cellView);
                    }

                    // 유닛 확인 - UnitView가 있고 스프라이트가 활성화되어 있는지 체크
                    bool hasUnit = false;
                    // A unit counts as present only when its GameObject is active in the hierarchy
                    // and its SpriteRenderer exists and is enabled, so a UnitView with a disabled
                    // renderer still yields OnEmptyCellClicked.
                    if (unitView != null && unitView.gameObject.activeInHierarchy)
                    {
                        var sr = unitView.SpriteRenderer;
                        hasUnit = sr != null && sr.enabled;
                        
                        if (logClicks)
                        {
                            Debug.Log($"[BoardSelectionManager] UnitView check: active={unitView.gameObject.activeInHierarchy}, sr={sr != null}, enabled={sr?.enabled}, sprite={sr?.sprite != null}");
                        }
                    }

                    if (hasUnit)
                    {
                        if (logClicks)
                        {
                            Debug.Log($"[BoardSelectionManager] Unit clicked: {unitView.name}, CardId={unitView.SourceCardId}");
                        }
                        OnUnitClicked?.Invoke(dataIndex, unitView, side);
                    }
                    else
                    {
                        if (logClicks && unitView != null)
                        {
                            Debug.Log($"[BoardSelectionManager] Unit exists but hasUnit=false");
                        }
                        OnEmptyCellClicked?.Invoke(dataIndex, side);
                    }
                }
                else
                {
                    if (logClicks)
                    {
                        Debug.Log($"[BoardSelectionManager] Non-cell hit: {hit.collider.name}");
                    }
                    // Unlike a raycast miss, a hit on a non-cell collider leaves both last clicked
                    // indices untouched.
                    OnEmptyClicked?.Invoke();
                }
            }
            else
            {
                if (logClicks)
                {
                    Debug.Log("[BoardSelectionManager] Empty click (raycast miss)");
                }
                // Only a complete miss resets both last indices before OnEmptyClicked.
                _lastClickedLocalIndex = -1;
                _lastClickedEnemyIndex = -1;
                OnEmptyClicked?.Invoke();
            }
        }

        private bool IsPointerOverUI()
        {
            // With no EventSystem in the scene, nothing counts as UI and every press goes on to
            // the raycast.
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }

        // === 보드 참조 등록 ===

        public void SetLocalBoard(BoardWorldView board)
        {
            localBoard = board;
            Debug.Log($"[BoardSelectionManager] LocalBoard set: {board?.name ?? "null"}");
        }

        public void SetEnemyBoard(BoardWorldView board)
        {
            enemyBoard = board;
            Debug.Log($"[BoardSelectionManager] EnemyBoard set: {board?.name ?? "null"}");
        }

        public BoardWorldView GetBoard(BoardSide side)
        {
            // Can return null when the matching board was never assigned.
            return side == BoardSide.Local ? localBoard : enemyBoard;
        }

        public void SetInputEnabled(bool enabled)
        {
            // Only stops new clicks from being polled; selections and highlights already shown are
            // left as they are.
            inputEnabled = enabled;
            if (logClicks) Debug.Log($"[BoardSelectionManager] Input enabled: {enabled}");
        }

        public bool IsInputEnabled()
        {
            return inputEnabled;
        }

        // === 선택 메서드 ===

        public void SelectLocalCell(int dataIndex)
        {
            // With no board assigned, nothing happens and the last index is not updated.
            if (localBoard != null)
            {
                localBoard.SelectCell(dataIndex);
                _lastClickedLocalIndex = dataIndex;
            }
        }

        public void SelectEnemyCell(int dataIndex)
        {
            if (enemyBoard != null)
            {
                enemyBoard.SelectCell(dataIndex);
                _lastClickedEnemyIndex = dataIndex;
            }
        }

        public void ClearLocalSelection()
        {
            if (localBoard != null)
            {
                localBoard.ClearSelection();
            }
            // Reset to -1 even when no board is assigned, unlike the Select methods.
            _lastClickedLocalIndex = -1;
        }

        public void ClearEnemySelection()
        {
            if (enemyBoard != null)
            {
                enemyBoard.ClearSelection();
            }
            _lastClickedEnemyIndex = -1;
        }

        public void ClearAllSelections()
        {
            // Clears only the selections; target and preview masks are left for
            // ClearAllHighlights.
            ClearLocalSelection();
            ClearEnemySelection();
        }

        // === 타겟 마스크 (BoardWorldView에 위임) ===

        public void SetLocalTargetableMask(bool[] mask)
        {
            // A null board makes this call do nothing.
            localBoard?.SetTargetableMask(mask);
        }

        public void SetEnemyAttackTargetMask(bool[] mask)
        {
            enemyBoard?.SetAttackTargetMask(mask);
        }

        public void ClearAllHighlights()
        {
            // Clears the targetable, attack target and pattern preview masks on both boards,
            // skipping any board that is not assigned.
            localBoard?.ClearTargetableMask();
            localBoard?.ClearAttackTargetMask();
            localBoard?.ClearPatternPreviewMask();
            enemyBoard?.ClearTargetableMask();
            enemyBoard?.ClearAttackTargetMask();
            enemyBoard?.ClearPatternPreviewMask();
        }

        // === 유틸리티 ===

        public UnitView GetUnit(BoardSide side, int dataIndex)
        {
            var board = GetBoard(side);
            if (board == null) return null;

            // The caller's data index is converted with GetViewIndexFromData, because the board
            // lookup takes a view index.
            int viewIndex = board.GetViewIndexFromData(dataIndex);
            return board.GetUnit(viewIndex);
        }

        public BoardWorldCellView GetCellView(BoardSide side, int dataIndex)
        {
            var board = GetBoard(side);
            if (board == null) return null;

            int viewIndex = board.GetViewIndexFromData(dataIndex);
            // Uses the same conversion as GetUnit and returns null when the side has no board.
            return board.GetCell(viewIndex);
        }
    }
}
