/*
 * Draws one side's twelve-cell board as a grid of generated UI buttons and lets the local player
 * pick an empty cell. Update resolves which side to show and maps each of the 12 display slots to
 * a data index, mirrored for the opponent when enabled. It then reads each cell from the manager
 * and repaints only slots that differ from a per-slot cache. Clicks on the local board go through
 * the same mapping, then either toggle a selection announced through LocalCellSelected with the
 * data index, or request a summon directly. Selection is held in both display and data form, and
 * every repaint reapplies the overlay and highlight.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Net;
using ProjectDual.Units;

/// <summary>
/// GridLayoutGroup arranges the generated cell objects, which are created with no position of their
/// own.
/// </summary>
[RequireComponent(typeof(GridLayoutGroup))]
public class BoardView : MonoBehaviour
{
    [Header("Source")]
    public BattleNetGameManager manager;

    [Tooltip("-1이면 로컬 플레이어 보드(내 보드) 자동 표시")]
    public int viewSide = -1;

    [Header("Opponent Mirror (view only)")]
    [Tooltip("상대 보드를 볼 때만 인덱스를 미러링(표시만)")]
    public bool mirrorOpponent = true;

    [Tooltip("내 보드(viewSide=-1 또는 localSide)도 미러를 적용할지(보통 false)")]
    public bool mirrorEvenIfLocal = false;

    [Tooltip("좌우 반전(거울상)")]
    public bool mirrorX = true;

    [Tooltip("상하 반전(거울상)")]
    public bool mirrorY = false;

    [Header("Interaction")]
    [Tooltip("내 보드에서만 클릭 입력을 받을지")]
    public bool clickToSummon = true;

    [Tooltip("클릭 시 즉시 소환하지 않고 '칸 선택'만 합니다. (Summon 버튼과 연동)")]
    public bool clickSelectsCell = true;

    [Tooltip("클릭으로 즉시 소환(테스트용). clickSelectsCell=false일 때만 의미있음")]
    public bool summonOnClick = false;

    /// <summary>
    /// Used only in click-to-summon mode, where it is passed to RequestSummon as the unit type.
    /// </summary>
    [Range(1, 3)]
    public int summonUnitType = 1;

    [Header("Visual")]
    public bool showIndex = true;

    [Header("Selection Visual")]
    public bool highlightSelectedCell = true;
    [Range(0f, 1f)]
    public float selectedHighlightStrength = 0.35f;

    // ✅ 인덱스만 출력할 때는 꺼두기(테스트에서 편함)
    public bool tintByOwner = true;
    public bool tintFrontRow = true;

    [Tooltip("0이면 매 프레임 갱신, >0이면 해당 초 간격으로 갱신")]
    public float refreshInterval = 0f;

    [Header("Frontline")]
    [Tooltip("전열이 오른쪽이면 true (왼쪽 보드=오른쪽 전열, 오른쪽 보드=왼쪽 전열)")]
    public bool frontIsRight = true;

    private CellUI[] _cells;
    /// <summary>
    /// Last cell data drawn for each display slot; Update compares against it field by field to
    /// skip unchanged slots.
    /// </summary>
    private BattleNetGameManager.BoardCell[] _cache;
    private float _accum;

    // int.MinValue = 변경 감지 강제
    private int _cachedSide = int.MinValue;

    // ✅ Selection state (UI 전용)
    private int _selectedDisplayIndex = -1; // 화면 인덱스(뷰 기준)
    /// <summary>
    /// Both indices are -1 when nothing is selected; ClearSelection and SetSelection always change
    /// them together.
    /// </summary>
    private int _selectedDataIndex = -1;    // 서버 데이터 인덱스(0~11)

    // ✅ 선택 상태를 외부(NetClientBootstrap)에서 구독할 수 있도록 이벤트 제공
    public event Action<int> LocalCellSelected;
    public int SelectedDataIndex => _selectedDataIndex;
    public int SelectedDisplayIndex => _selectedDisplayIndex;


    private void Awake()
    {
        // Forces a rebuild on Awake, so any children already under this object are replaced by
        // exactly twelve generated cells.
        BuildIfNeeded(force: true);
    }

    private void OnEnable()
    {
        // Rebuilds only if the cell array is missing or not twelve long, so re-enabling keeps the
        // existing cells and selection.
        BuildIfNeeded(force: false);
    }

    private void Update()
    {
        if (manager == null) return;
        if (!manager.IsNetSpawned) return;

        // With an interval such as 0.5 s, frame deltas accumulate until they reach 0.5, then the
        // refresh runs and the accumulator resets to zero, dropping any leftover time.
        if (refreshInterval > 0f)
        {
            _accum += Time.deltaTime;
            if (_accum < refreshInterval) return;
            _accum = 0f;
        }

        int ownSide = ResolveViewedSide();

        BuildIfNeeded(force: false);

        // A side different from the last one drawn, including the int.MinValue set by a rebuild,
        // repaints all 12 slots regardless of the cache.
        bool sideChanged = (ownSide != _cachedSide);
        if (sideChanged) _cachedSide = ownSide;

        for (int i = 0; i < 12; i++)
        {
            // Slot i is the on-screen position, while the manager is queried with the mapped data
            // index. On a mirrored opponent board with only mirrorX on, slot 0 shows data cell 3.
            int dataIdx = MapDisplayIndexToDataIndex(ownSide, i);
            var c = manager.GetCell(ownSide, dataIdx);

            if (sideChanged || !CellEquals(_cache[i], c))
            {
                _cache[i] = c;
                ApplyCellVisual(ownSide, i, c);
            }
        }
    }

    // displayIndex(UI배치) -> dataIndex(서버/행동)
    private int MapDisplayIndexToDataIndex(int viewedSide, int displayIndex)
    {
        if (manager == null) return displayIndex;

        int localSide = manager.GetLocalSide();

        // 내 보드는 기본적으로 미러 안 함
        if (!mirrorOpponent || (!mirrorEvenIfLocal && viewedSide == localSide))
            return displayIndex;

        // Cells form 3 rows of 4 in row-major order. With mirrorX and mirrorY both on, display 1
        // (row 0, col 1) becomes row 2, col 2, which is data 10. The reflection is its own
        // inverse, which is why MapDataIndexToDisplayIndex uses the same arithmetic.
        int row = displayIndex / 4;
        int col = displayIndex % 4;

        if (mirrorX) col = 3 - col;
        if (mirrorY) row = 2 - row;

        return row * 4 + col;
    }

    // dataIndex(서버) -> displayIndex(UI배치) : 선택칸 하이라이트 등에 사용
    private int MapDataIndexToDisplayIndex(int viewedSide, int dataIndex)
    {
        if (manager == null) return dataIndex;

        int localSide = manager.GetLocalSide();
        if (!mirrorOpponent || (!mirrorEvenIfLocal && viewedSide == localSide))
            return dataIndex;

        int row = dataIndex / 4;
        int col = dataIndex % 4;

        if (mirrorX) col = 3 - col;
        if (mirrorY) row = 2 - row;

        return row * 4 + col;
    }

    // =========================
    // UI Build / Show / Hide
    // =========================

    private void BuildIfNeeded(bool force)
    {
        int count = 12;
        // Skips the rebuild when twelve cells already exist, unless forced.
        if (!force && _cells != null && _cells.Length == count) return;

        // Every existing child is removed, including any placed by hand in the editor.
        for (int i = transform.childCount - 1; i >= 0; i--)
            DestroySafe(transform.GetChild(i).gameObject);

        _cells = new CellUI[count];
        _cache = new BattleNetGameManager.BoardCell[count];

        _cachedSide = int.MinValue; // 강제 갱신

        for (int i = 0; i < count; i++)
        {
            _cells[i] = CreateCell(i);
            _cache[i] = new BattleNetGameManager.BoardCell();
        }

        // Resets selection so stale indices never refer to the new cells; the redraw it triggers
        // does nothing while nothing was selected.
        ClearSelection();
    }

    private CellUI CreateCell(int index)
    {
        // --- 기본 버튼 셀 ---
        var go = new GameObject(
            $"Cell_{index:D2}",
            typeof(RectTransform),
            typeof(Image),
            typeof(Button)
        );

        // Passing false keeps UI-local coordinates, so the grid layout controls where the cell is
        // placed.
        go.transform.SetParent(transform, false);

        var img = go.GetComponent<Image>();
        var btn = go.GetComponent<Button>();

        btn.targetGraphic = img;
        // With no transition, the button never overrides the colours set in ApplyCellVisual.
        btn.transition = Selectable.Transition.None;

        // ---- 선택 표시 오버레이 ----
        var selOverlayGO = new GameObject(
            "Selected",
            typeof(RectTransform),
            typeof(Image),
            typeof(Outline)
        );

        selOverlayGO.transform.SetParent(go.transform, false);

        var selRT = (RectTransform)selOverlayGO.transform;
        // Stretches the overlay over the whole cell with zero margins.
        selRT.anchorMin = Vector2.zero;
        selRT.anchorMax = Vector2.one;
        selRT.offsetMin = Vector2.zero;
        selRT.offsetMax = Vector2.zero;

        var selOverlay = selOverlayGO.GetComponent<Image>();
        // The overlay ignores raycasts, so clicks reach the cell's own button image.
        selOverlay.raycastTarget = false;
        selOverlay.color = new Color(1f, 1f, 1f, 0.18f); // 은은한 흰색 하이라이트(테마 무관)

        var outline = selOverlayGO.GetComponent<Outline>();
        outline.effectColor = new Color(1f, 1f, 1f, 0.9f);
        outline.effectDistance = new Vector2(2f, -2f);

        // Stays hidden until ApplyCellVisual marks this slot as the local selection.
        selOverlayGO.SetActive(false);

        // ---------- Label (여기서 바로 생성) ----------
        var labelGO = new GameObject(
            "Label",
            typeof(RectTransform),
            typeof(TextMeshProUGUI)
        );

        labelGO.transform.SetParent(go.transform, false);

        var rt = (RectTransform)labelGO.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // A 6-pixel inset on each side keeps the text off the cell border.
        rt.offsetMin = new Vector2(6f, 6f);
        rt.offsetMax = new Vector2(-6f, -6f);

        var tmp = labelGO.GetComponent<TextMeshProUGUI>();
        tmp.enableWordWrapping = false;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.fontSize = 22;
        // ---------- Label END ----------

        int captured = index;
        // The listener passes the display index; the data index is mapped at click time, so it
        // follows the current side and mirror settings.
        btn.onClick.AddListener(() => OnCellClicked(captured));

        img.color = new Color(0.12f, 0.12f, 0.12f, 0.95f);
        tmp.text = showIndex ? $"{index}" : "";

        return new CellUI
        {
            image = img,
            button = btn,
            label = tmp,
            selectionOverlay = selOverlay
        };
    }

    /// <summary>
    /// 현재 선택된 보드 칸(셀)을 해제합니다.
    /// </summary>
    public void ClearSelection()
    {
        // Keeps the old slot so only that cell is repainted; an old value of -1 makes the redraw a
        // no-op.
        int old = _selectedDisplayIndex;
        _selectedDisplayIndex = -1;
        _selectedDataIndex = -1;
        RedrawDisplayCell(old);
    }

    /// <summary>
    /// 보드 칸(셀)을 선택 상태로 만들고, 외부 시스템(예: NetClientBootstrap)에 알립니다.
    /// </summary>
    private void SetSelection(int displayIndex, int dataIndex)
    {
        int old = _selectedDisplayIndex;
        _selectedDisplayIndex = displayIndex;
        _selectedDataIndex = dataIndex;

        Debug.Log($"[BoardView] SetSelection DONE: _selectedDisplayIndex={_selectedDisplayIndex}, _selectedDataIndex={_selectedDataIndex}, subscribers={LocalCellSelected?.GetInvocationList().Length ?? 0}");
        // Subscribers receive the data index, not the display slot, and are notified before the
        // two cells are repainted.
        LocalCellSelected?.Invoke(dataIndex);

        // Repaints the previously selected slot to drop its overlay, then the new slot to show it;
        // if both are the same slot, it is drawn twice.
        RedrawDisplayCell(old);
        RedrawDisplayCell(displayIndex);
    }

    /// <summary>
    /// 내 보드 칸(셀)을 클릭했을 때 호출됩니다. (선택 모드 or 즉시 소환 모드)
    /// </summary>
    private void OnCellClicked(int displayIndex)
    {
        Debug.Log($"[BoardView] Click display={displayIndex} on {gameObject.name}");

        // ---- 0) 입력/상태 가드 ----
        if (!clickToSummon)
        {
            Debug.Log("[BoardView] BLOCKED: clickToSummon=false");
            return;
        }
        if (manager == null)
        {
            Debug.Log("[BoardView] BLOCKED: manager=null");
            return;
        }
        if (!manager.IsNetSpawned)
        {
            Debug.Log("[BoardView] BLOCKED: IsNetSpawned=false");
            return;
        }

        // ---- 1) 보드/데이터 인덱스 계산 ----
        int viewSide = ResolveViewedSide();
        int localSide = manager.GetLocalSide();

        Debug.Log($"[BoardView] viewSide={this.viewSide}, side={viewSide}, localSide={localSide}");

        // Input is accepted only when the viewed side resolves to the local side, so an opponent
        // view ignores clicks even with clickToSummon on.
        if (viewSide != localSide)
        {
            Debug.Log($"[BoardView] BLOCKED: side({viewSide}) != localSide({localSide})");
            return;
        }

        int dataIdx = MapDisplayIndexToDataIndex(viewSide, displayIndex); // ✅ 항상 계산
        var cell = manager.GetCell(viewSide, dataIdx);

        Debug.Log($"[BoardView] dataIdx={dataIdx}, occupied={IsOccupied(cell)}, clickSelectsCell={clickSelectsCell}");

        // ---- 2) 선택(슬롯) 모드: 누르면 '고유 데이터 인덱스' 선택 콜백 ----
        if (clickSelectsCell || (!clickSelectsCell && !summonOnClick))
        {
            // This branch runs when clickSelectsCell is on or when both flags are off; only
            // clickSelectsCell=false with summonOnClick=true falls through to the direct summon.
            // Occupied cells can't be selected.
            if (IsOccupied(cell))
            {
                Debug.Log("[BoardView] BLOCKED: cell occupied");
                return;
            }

            // ✅ 같은 칸을 다시 누르면 선택 해제(토글)
            if (_selectedDisplayIndex == displayIndex)
            {
                Debug.Log("[BoardView] ClearSelection (toggle off)");
                ClearSelection();
                return;
            }

            Debug.Log($"[BoardView] SetSelection display={displayIndex}, data={dataIdx}");
            SetSelection(displayIndex, dataIdx);
            return;
        }

        // ---- 3) 즉시 소환 모드(테스트용): clickSelectsCell=false && summonOnClick=true ----
        if (IsOccupied(cell)) return;

        // The request carries the data index and summonUnitType, and any pending selection is
        // cleared afterwards.
        manager.RequestSummon(dataIdx, summonUnitType);
        ClearSelection();
    }

    /// <summary>
    /// 보드 칸(셀)의 표시 상태를 갱신합니다. (유닛/색/라벨/선택 오버레이 등)
    /// </summary>
    private void ApplyCellVisual(int viewSide, int displayIndex, BattleNetGameManager.BoardCell c)
    {
        var ui = _cells[displayIndex];
        // A cell counts as empty when unitType is 0 or hp is 0 or below, whatever its other fields
        // hold.
        bool occupied = IsOccupied(c);

        if (!occupied)
        {
            ui.label.text = showIndex ? $"{displayIndex}" : "";
            ui.image.color = new Color(0.10f, 0.10f, 0.10f, 0.90f);
        }
        else
        {
            string s = UnitShortName(c.unitType);
            // For a Tank in slot 5 with hp 3 and atk 2, the label shows "5", "T" and "3/2" on
            // three lines.
            ui.label.text = showIndex
                ? $"{displayIndex}\n{s}\n{c.hp}/{c.atk}"
                : $"{s}\n{c.hp}/{c.atk}";

            if (tintByOwner)
            {
                // Ownership is judged against the viewed side, not the local side, so on an
                // opponent board that side's own units are tinted blue.
                bool mine = (c.owner == (byte)viewSide);
                ui.image.color = mine
                    ? new Color(0.20f, 0.55f, 0.95f, 0.95f)
                    : new Color(0.95f, 0.30f, 0.30f, 0.95f);
            }
            else
            {
                ui.image.color = new Color(0.25f, 0.25f, 0.25f, 0.95f);
            }

            if (tintFrontRow)
            {
                // The front column is judged by display column, after mirroring. With frontIsRight
                // it is column 3, so slots 3, 7 and 11 are brightened by 0.10 per channel, clamped
                // at 1.
                int col = displayIndex % 4;
                int front = frontIsRight ? 3 : 0;
                if (col == front)
                {
                    var cc = ui.image.color;
                    ui.image.color = new Color(
                        Mathf.Clamp01(cc.r + 0.10f),
                        Mathf.Clamp01(cc.g + 0.10f),
                        Mathf.Clamp01(cc.b + 0.10f),
                        cc.a
                    );
                }
            }
        }

        // =========================
        // ✅ 선택 상태 오버레이 갱신
        // =========================
        if (ui.selectionOverlay != null && manager != null)
        {
            int localSide = manager.GetLocalSide();

            // "내 보드" + "현재 선택된 displayIndex"만 표시
            bool isSelectedCell =
                (viewSide == localSide) &&
                (displayIndex == _selectedDisplayIndex);

            ui.selectionOverlay.gameObject.SetActive(isSelectedCell);
        }
        // An empty selected cell is also blended toward white, 35% of the way by default, but only
        // while clickSelectsCell is on.
        if (highlightSelectedCell && clickSelectsCell && !occupied && manager != null)
        {
            int localSide = manager.GetLocalSide();
            if (viewSide == localSide && displayIndex == _selectedDisplayIndex)
            {
                ui.image.color = Color.Lerp(ui.image.color, Color.white, selectedHighlightStrength);
            }
        }

        // ✅ 선택된 칸이 빈 칸이 아니게 되면 즉시 선택 해제
        if (occupied && manager != null)
        {
            // If a unit appears in the selected slot, the selection is cleared. The ClearSelection
            // redraw repaints this same slot with nothing selected, so it does not recurse
            // further.
            int localSide = manager.GetLocalSide();
            if (viewSide == localSide && displayIndex == _selectedDisplayIndex)
            {
                ClearSelection();
            }
        }
    }

    private static bool IsOccupied(BattleNetGameManager.BoardCell c)
        => c.unitType != 0 && c.hp > 0;

    /// <summary>
    /// Only type, owner, hp and atk are compared; a difference in any other field does not trigger
    /// a repaint.
    /// </summary>
    private static bool CellEquals(BattleNetGameManager.BoardCell a, BattleNetGameManager.BoardCell b)
        => a.unitType == b.unitType && a.owner == b.owner && a.hp == b.hp && a.atk == b.atk;

    private static string UnitShortName(int unitType)
    {
        switch (unitType)
        {
            case UnitId.Swordsman:              return "S";
            case UnitId.Tank:                   return "T";
            case UnitId.Archer:                 return "A";
            default:                            return "?";
        }
    }

    private static void DestroySafe(GameObject go)
    {
        if (go == null) return;
        // Destroy is deferred and only allowed in play mode, so edit mode uses DestroyImmediate.
        if (Application.isPlaying) Destroy(go);
        else DestroyImmediate(go);
    }

    private struct CellUI
    {
        public Image image;
        public Button button;
        public TextMeshProUGUI label;

        // ✅ 선택 표시 오버레이
        public Image selectionOverlay;
    }

    /// <summary>
    /// Viewed side 해석
    /// -1 → 로컬 플레이어 보드
    /// -2 → 상대 플레이어 보드
    /// 0,1 → 고정 보드
    /// </summary>
    private int ResolveViewedSide()
    {
        // Without a manager, side 0 is returned.
        if (manager == null) return 0;

        // Fixed sides are clamped, so 5 shows side 1. A value of -2 shows 1 minus the local side,
        // and -1 or any other negative shows the local side.
        if (viewSide >= 0)
            return Mathf.Clamp(viewSide, 0, 1);

        if (viewSide == -2)
            return 1 - manager.GetLocalSide();

        return manager.GetLocalSide();
    }

    private void RedrawDisplayCell(int displayIndex)
    {
        if (manager == null) return;
        // Out-of-range indices are ignored, including the -1 used when nothing is selected.
        if (_cells == null || displayIndex < 0 || displayIndex >= 12) return;

        int viewSide = ResolveViewedSide();
        int dataIdx = MapDisplayIndexToDataIndex(viewSide, displayIndex);
        // Reads fresh data straight from the manager and leaves the Update cache untouched.
        var c = manager.GetCell(viewSide, dataIdx);

        ApplyCellVisual(viewSide, displayIndex, c);
    }

}
