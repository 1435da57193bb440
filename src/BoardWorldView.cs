/*
 * Renders one side's twelve-cell battle board by reading cell data from a BattleNetGameManager and
 * pushing unit, stat and highlight changes into pre-placed BoardWorldCellView objects. Network
 * data is addressed by data index and scene cells by view index, and GetMirroredDataIndex converts
 * between them by reversing each row of four on a mirrored board. Update polls the manager on a
 * throttled timer and redraws only the cells whose unit type, HP or attack changed. SyncAll and
 * SyncCell let other code push state explicitly while auto-sync is paused. Four boolean masks,
 * stored by data index, drive the summon, attack, pattern and base-attack highlights through
 * RefreshAllHighlights.
 */
using UnityEngine;
using Fusion;
using ProjectDual.Net;
using ProjectDual.Units;
using ProjectDual.Cards;
using ProjectDual.UI.Battle;

public class BoardWorldView : MonoBehaviour
{
    [Header("Source")]
    public BattleNetGameManager manager;

    [Header("Board Identity")]
    [SerializeField] private BoardSide boardSide;

    [Header("Pre-placed Cells (PlaneRoot)")]
    [Tooltip("Cell_00 ~ Cell_11 순서 (각 Cell이 UnitView를 자식으로 포함)")]
    public BoardWorldCellView[] cells;

    [Header("Roots (자동 탐색)")]
    [SerializeField] private Transform planeRoot;

    [Tooltip("고정 사이드 (-1이면 LocalPlayer 기준)")]
    public int viewSide = -1;

    [Header("Grid Settings (Editor Only)")]
    public float cellSize = 1.8f;
    public float cellGap = 0.08f;
    public bool centerGrid = true;

    [Header("Board Orientation (Editor Only)")]
    public bool keepBoardOnXZ = true;
    public float tiltX = 35f;              // tilt down (비추)
    public float manualYawY = 0f;          // 잔존(사용 안 함)

    [Header("Sprite Fit (Editor Only)")]
    [Range(0.80f, 1.05f)] public float tileFill = 0.98f;
    [Range(0.80f, 1.20f)] public float highlightFill = 1.02f;

    [Header("Unit")]
    public bool flipUnitsX = false;

    // Data mapping for mirrored boards: DATA -> VIEW index
    private static readonly int[] MirrorXLUT =
    {
         3,  2,  1,  0,
         7,  6,  5,  4,
        11, 10,  9,  8
    };

    [Header("Mirror")]
    public bool mirrorOpponent = false;
    /// <summary>
    /// When true, the row flip applies whatever boardSide is. Otherwise only an Enemy board with
    /// mirrorOpponent set flips.
    /// </summary>
    public bool mirrorEvenIfLocal = false;
    public bool mirrorY = false;
    /// <summary>
    /// A flip also needs this flag. With it false, every index maps to itself even on the opponent
    /// board.
    /// </summary>
    public bool mirrorX = true;

    [Header("Orientation")]
    public bool autoYawBySide = false; // 권장: false (경기장 월드타일은 플레이어 Y 회전에 종속되지 않아야 함)

    [Header("Refresh")]
    public float refreshInterval = 0.05f;
    /// <summary>
    /// Last cell data seen, per view index. Only RedrawDiffOnly writes real values; a change of
    /// viewed side resets every entry to default.
    /// </summary>
    private BattleNetGameManager.BoardCell[] _cache;
    /// <summary>
    /// int.MinValue never equals a real side, so the first polling pass always takes the
    /// full-redraw path.
    /// </summary>
    private int _cachedSide = int.MinValue;
    private float _accum;

    // Selection state (data index)
    private int _selectedDataIndex = -1;

    // Targetable mask (data index)
    private bool[] _targetableMask;
    private bool _hasTargetMask;

    // Attack target mask (data index)
    private bool[] _attackTargetMask;
    private bool _hasAttackTargetMask;

    // Pattern preview mask (data index)
    private bool[] _patternMask;
    private bool _hasPatternMask;
    /// <summary>
    /// Data index of the pattern's origin cell, or -1 for none. RefreshAllHighlights compares it
    /// with each cell's data index.
    /// </summary>
    private int _patternOriginIndex = -1;
    /// <summary>
    /// Passed unchanged to every cell's SetPattern. Reset to 0 when the pattern mask is cleared.
    /// </summary>
    private byte _patternColorMode;

    // Base attack mask (data index) — 기지 직접 공격 가능 셀
    private bool[] _baseAttackMask;
    private bool _hasBaseAttackMask;

    // Auto-sync control (for attack animation handling)
    private bool _autoSyncEnabled = true;

    // ------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------

    /// <summary>
    /// 이 보드의 사이드를 반환합니다.
    /// </summary>
    public BoardSide Side => boardSide;

    /// <summary>
    /// 현재 선택된 데이터 인덱스를 반환합니다.
    /// </summary>
    public int SelectedDataIndex => _selectedDataIndex;

    /// <summary>
    /// Maps through MirrorXLUT, which reverses each row of four: for example 0 becomes 3, 5 becomes
    /// 6 and 9 becomes 10. Indexes outside 0..11 come back unchanged, and so does every index when
    /// flipping is off. Reversing a row twice restores it, so the same table converts view to data
    /// and data to view.
    /// </summary>
    public int GetMirroredDataIndex(int viewIndex)
    {
        if (viewIndex < 0 || viewIndex >= 12) return viewIndex;

        bool flipDisplay =
            (mirrorOpponent && boardSide == BoardSide.Enemy) ||
            mirrorEvenIfLocal;

        if (!flipDisplay || !mirrorX) return viewIndex;
        return MirrorXLUT[viewIndex]; // VIEW → DATA
    }
    
    /// <summary>
    /// DATA 인덱스에서 VIEW 인덱스로 변환.
    /// </summary>
    /// <param name="dataIndex">네트워크 원본 데이터 인덱스 (0~11)</param>
    /// <returns>보드 뷰 내 시각적 인덱스 (0~11)</returns>
    public int GetViewIndexFromData(int dataIndex)
    {
        // Correct only because the mirror table is its own inverse. A table that is not symmetric
        // would need a separate reverse lookup here.
        return GetMirroredDataIndex(dataIndex);
    }

    /// <summary>
    /// The arrays must exist before any mask, selection or redraw call arrives, because those
    /// methods index them without null checks.
    /// </summary>
    private void Awake()
    {
        FindRoots();
        InitializeArrays();
    }

    private void Update()
    {
        if (manager == null || !manager.IsNetSpawned) return;
        // DisableAutoSync stops all polling until EnableAutoSync is called, so the cells stay
        // exactly as the caller left them.
        if (!_autoSyncEnabled) return;
        // ★ 액션 중에는 RedrawAll 건너뛰기 (애니메이션과 충돌 방지)
        if (!manager.HasStateAuthority && manager.IsQueueProcessing)
            return;

        // With refreshInterval 0.05 and frames of about 0.0167 s at 60 fps, polling runs every
        // third frame. Leftover time is dropped, because _accum resets to 0 instead of subtracting
        // the interval.
        if (refreshInterval > 0f)
        {
            _accum += Time.deltaTime;
            if (_accum < refreshInterval) return;
            _accum = 0f;
        }

        int side = GetViewedSide();
        // A changed side, for example after the binder sets viewSide, invalidates every cached
        // cell. RedrawAll does not fill the cache, so the next pass finds every occupied cell
        // different from default, redraws it once more and records it.
        if (side != _cachedSide)
        {
            _cachedSide = side;
            for (int i = 0; i < _cache.Length; i++) _cache[i] = default;
            RedrawAll();
            return;
        }

        RedrawDiffOnly();
    }

    // ------------------------------------------------------------
    // Init
    // ------------------------------------------------------------

    private void FindRoots()
    {
        // Searches only for a direct child named PlaneRoot. A reference already assigned in the
        // inspector is kept.
        if (planeRoot == null) planeRoot = transform.Find("PlaneRoot");
    }

    private void InitializeArrays()
    {
        const int totalCells = 12;
        // The arrays are allocated before the cells check, so the mask methods still work when
        // setup stops below.
        _cache = new BattleNetGameManager.BoardCell[totalCells];
        _targetableMask = new bool[totalCells];
        _attackTargetMask = new bool[totalCells];
        _patternMask = new bool[totalCells];
        _baseAttackMask = new bool[totalCells];

        // With too few cells, no cell is initialized and ClearSelection is skipped. Cells past
        // index eleven are never initialized.
        if (cells == null || cells.Length < totalCells)
        {
            Debug.LogError($"[BoardWorldView:{boardSide}] ❌ cells 배열 부족! 필요: {totalCells}, 현재: {cells?.Length ?? 0}");
            return;
        }

        int initializedCount = 0;
        int colliderCount = 0;
        int unitCount = 0;

        for (int i = 0; i < totalCells; i++)
        {
            if (cells[i] != null)
            {
                initializedCount++;

                // ★★★ 핵심: 각 셀을 자신의 인덱스로 초기화 ★★★
                cells[i].Initialize(i);
                cells[i].ClearAll();

                // 진단: Collider 확인
                if (cells[i].CellCollider != null)
                    colliderCount++;
                else
                    Debug.LogWarning($"[BoardWorldView:{boardSide}] cells[{i}] has no collider!");
                
                // 진단: UnitView 확인
                if (cells[i].UnitView != null)
                    unitCount++;
                else
                    Debug.LogWarning($"[BoardWorldView:{boardSide}] cells[{i}] has no UnitView child!");
            }
        }

        Debug.Log($"[BoardWorldView:{boardSide}] ✅ 초기화 완료: {initializedCount}/{totalCells} cells, " +
                  $"{colliderCount}/{totalCells} colliders, {unitCount}/{totalCells} units");

        ClearSelection();
    }

    // ------------------------------------------------------------
    // View side
    // ------------------------------------------------------------

    private int GetViewedSide()
    {
        // Order of precedence: an explicit viewSide, then the manager's local side once it is
        // spawned, then 0.
        if (viewSide >= 0) return viewSide;
        if (manager != null && manager.IsNetSpawned)
            return manager.GetLocalSide();
        return 0;
    }

    // ------------------------------------------------------------
    // Redraw
    // ------------------------------------------------------------

    private void RedrawAll()
    {
        // Does not check manager itself; it relies on Update having done so, because RedrawCell
        // dereferences it.
        if (cells == null) return;

        const int kCells = 12;
        for (int index = 0; index < kCells; index++)
        {
            RedrawCell(index);
        }
    }

    private void RedrawDiffOnly()
    {
        if (cells == null || manager == null) return;

        int side = GetViewedSide();

        // Loops over view indexes. The cache is keyed by view index, while the manager is read at
        // the mirrored data index.
        for (int i = 0; i < 12; i++)
        {
            int dataIdx = GetMirroredDataIndex(i);
            var cur = manager.GetCell(side, dataIdx);
            var prev = _cache[i];
            
            // Only unit type, HP and attack are compared, so a change to any other BoardCell field
            // alone triggers no redraw here.
            if (cur.unitType != prev.unitType || cur.hp != prev.hp || cur.atk != prev.atk)
            {
                _cache[i] = cur;
                RedrawCell(i);
            }
        }
    }

    private void RedrawCell(int index)
    {
        if (cells == null || index < 0 || index >= cells.Length) return;

        var cellView = cells[index];
        if (cellView == null) return;

        int side = GetViewedSide();
        int dataIdx = GetMirroredDataIndex(index);
        var data = manager.GetCell(side, dataIdx);

        var unit = cellView.UnitView;
        if (unit != null)
        {
            // A cell counts as occupied only when both unitType and hp are positive. A zero-HP
            // cell is hidden even if its type is still set.
            if (data.unitType > 0 && data.hp > 0)
            {
                int unitTypeId = data.unitType;

                // Full setup runs when the unit type differs or the unit object is inactive.
                // Otherwise only the stats are refreshed, with popups.
                bool needsSetup = (unit.UnitType != unitTypeId) || (!unit.gameObject.activeSelf);

                if (needsSetup)
                {
                    Sprite sprite = null;
                    AnimatorOverrideController ctrl = null;
                    // The network HP and attack serve as base values when UnitContent has no
                    // definition for the type. A found definition replaces them with its maxHp and
                    // atk, while the current values still come from the network.
                    int baseMaxHp = data.hp;
                    int baseAtk = data.atk;

                    if (UnitContent.TryGetDef(unitTypeId, out var def))
                    {
                        sprite = def.sprite;
                        ctrl = def.animatorOverride;
                        baseMaxHp = def.maxHp;
                        baseAtk = def.atk;
                    }

                    // ★ 원본 CardId 전달 (Enhancement/Act 처리)
                    var cardId = CardContent.GetCardIdByUnitType(unitTypeId);
                    unit.SetSourceCardId(cardId);

                    unit.SetUnitType(unitTypeId);
                    unit.Setup(sprite, data.hp, data.atk, baseMaxHp, baseAtk, 100f, ctrl);
                    unit.Show();

                    if (flipUnitsX)
                        unit.SetFlipX(true);
                }
                else
                {
                    // HP below what the unit currently displays marks the update as damage. For
                    // example, displayed 5 and network 3 gives damaged true, while healing from 3
                    // to 5 gives false.
                    bool damaged = data.hp < unit.DisplayedHp;
                    unit.UpdateStatsWithPopup(data.hp, data.atk, true, true, damaged);
                }
            }
            else
            {
                unit.Hide();
            }
        }
    }

    // ------------------------------------------------------------
    // Selection & Highlight
    // ------------------------------------------------------------

    public void SelectCell(int dataIndex)
    {
        // Callers pass a data index. The converted view index decides which scene cell lights up,
        // and _selectedDataIndex keeps the data index.
        int viewIndex = GetViewIndexFromData(dataIndex);

        // Invalid input clears any existing selection rather than keeping it.
        if (viewIndex < 0 || cells == null || viewIndex >= cells.Length)
        {
            Debug.LogWarning($"[BoardWorldView:{boardSide}] SelectCell invalid: dataIndex={dataIndex}, viewIndex={viewIndex}, cells={cells?.Length}");
            ClearSelection();
            return;
        }

        // ★ Enemy 보드는 빨간 하이라이트 사용
        bool useEnemyHighlight = (boardSide == BoardSide.Enemy);

        // 이전 선택 해제
        if (_selectedDataIndex >= 0)
        {
            // The previous cell is located through the current mapping, since only its data index
            // was stored.
            int previousView = GetViewIndexFromData(_selectedDataIndex);
            if (previousView >= 0 && previousView < cells.Length && cells[previousView] != null)
                cells[previousView].SetSelected(false, useEnemyHighlight);
        }

        _selectedDataIndex = dataIndex;

        if (cells[viewIndex] != null)
            cells[viewIndex].SetSelected(true, useEnemyHighlight);

        Debug.Log($"[BoardWorldView:{boardSide}] SelectCell: dataIndex={dataIndex}, viewIndex={viewIndex} (visual only)");
    }

    public void ClearSelection()
    {
        // ★ Enemy 보드는 빨간 하이라이트 사용
        bool useEnemyHighlight = (boardSide == BoardSide.Enemy);

        // 기존 선택 해제
        if (_selectedDataIndex >= 0 && cells != null)
        {
            int viewIndex = GetViewIndexFromData(_selectedDataIndex);
            if (viewIndex >= 0 && viewIndex < cells.Length && cells[viewIndex] != null)
                cells[viewIndex].SetSelected(false, useEnemyHighlight);
        }
        
        _selectedDataIndex = -1;
    }

    /// <summary>
    /// Input is read by data index and at most twelve entries are copied. Entries past a shorter
    /// input keep their earlier values. A null or empty array clears the mask entirely.
    /// </summary>
    public void SetTargetableMask(bool[] mask)
    {
        if (mask == null || mask.Length == 0)
        {
            ClearTargetableMask();
            return;
        }

        _hasTargetMask = true;
        int count = Mathf.Min(_targetableMask.Length, mask.Length);
        int trueCount = 0;
        for (int i = 0; i < count; i++)
        {
            _targetableMask[i] = mask[i];
            if (mask[i]) trueCount++;
        }
        Debug.Log($"[BoardWorldView:{boardSide}] SetTargetableMask: {trueCount} cells targetable");
        RefreshAllHighlights();
    }

    public void ClearTargetableMask()
    {
        _hasTargetMask = false;
        // Zeroing the array together with the flag keeps IsTargetable and the highlights false for
        // every cell until a new mask is set.
        System.Array.Clear(_targetableMask, 0, _targetableMask.Length);
        RefreshAllHighlights();
    }

    /// <summary>
    /// 타게팅 마스크가 활성화되어 있는지 확인.
    /// </summary>
    public bool HasTargetableMask => _hasTargetMask;

    /// <summary>
    /// 특정 뷰 인덱스가 타게팅 가능한지 확인.
    /// </summary>
    /// <param name="viewIndex">보드 뷰 내 인덱스 (0~11)</param>
    public bool IsTargetable(int viewIndex)
    {
        // The view index is converted first because the mask is stored by data index. An
        // out-of-range index passes through unchanged and fails the bounds check.
        int dataIdx = GetMirroredDataIndex(viewIndex);
        return _hasTargetMask && dataIdx >= 0 && dataIdx < _targetableMask.Length && _targetableMask[dataIdx];
    }

    public void SetAttackTargetMask(bool[] mask)
    {
        if (mask == null || mask.Length == 0)
        {
            ClearAttackTargetMask();
            return;
        }

        // Same copy rules as SetTargetableMask, without counting true entries.
        _hasAttackTargetMask = true;
        int count = Mathf.Min(_attackTargetMask.Length, mask.Length);
        for (int i = 0; i < count; i++)
        {
            _attackTargetMask[i] = mask[i];
        }
        RefreshAllHighlights();
    }

    public void ClearAttackTargetMask()
    {
        _hasAttackTargetMask = false;
        System.Array.Clear(_attackTargetMask, 0, _attackTargetMask.Length);
        RefreshAllHighlights();
    }

    public void SetPatternPreviewMask(bool[] mask, int originIndex = -1, byte colorMode = 0)
    {
        if (mask == null || mask.Length == 0)
        {
            ClearPatternPreviewMask();
            return;
        }

        // originIndex is a data index, and -1 marks no origin cell.
        _hasPatternMask = true;
        _patternOriginIndex = originIndex;
        _patternColorMode = colorMode;
        int count = Mathf.Min(_patternMask.Length, mask.Length);
        for (int i = 0; i < count; i++)
        {
            _patternMask[i] = mask[i];
        }
        RefreshAllHighlights();
    }

    public void ClearPatternPreviewMask()
    {
        _hasPatternMask = false;
        _patternOriginIndex = -1;
        _patternColorMode = 0;
        System.Array.Clear(_patternMask, 0, _patternMask.Length);
        RefreshAllHighlights();
    }

    /// <summary>
    /// 패턴 프리뷰 마스크가 활성 중인지 확인 (호버 중인지 판단용).
    /// </summary>
    public bool HasPatternPreviewMask => _hasPatternMask;

    public void RefreshActionableUnits(BattleNetGameManager gm, bool isMyTurn, int localSide)
    {
        if (cells == null || gm == null) return;

        // BoardSideUtil turns this board's side plus the local player's side into the side number
        // the manager uses.
        int networkSide = BoardSideUtil.ToNetworkSide(boardSide, localSide);
        for (int i = 0; i < cells.Length; i++)
        {
            var cell = cells[i];
            if (cell == null) continue;

            var unitView = cell.UnitView;
            // A slot without a unit view only has its cell marker turned off.
            if (unitView == null)
            {
                cell.SetActionable(false);
                continue;
            }

            // Outside the player's turn, isMyTurn short-circuits, so no unit is marked actionable
            // and the manager is not queried.
            bool canAct = isMyTurn && gm.CanUnitAttack(networkSide, i);
            unitView.SetActionable(canAct);
            cell.SetActionable(canAct);
        }
    }

    public void ClearActionableUnits()
    {
        // Turns off both the cell and the unit actionable markers in every slot, with no manager
        // query.
        if (cells == null) return;

        for (int i = 0; i < cells.Length; i++)
        {
            var cell = cells[i];
            if (cell == null)
                continue;

            cell.SetActionable(false);

            var unitView = cell.UnitView;
            if (unitView != null)
            {
                unitView.SetActionable(false);
            }
        }
    }

    /// ★ 개별 유닛의 행동 가능 하이라이트 갱신
    public void RefreshUnitActionable(BattleNetGameManager gm, int cellIndex, bool isMyTurn, int localSide)
    {
        // Applies the same rule as RefreshActionableUnits to one slot of cells. An index outside
        // the array is ignored.
        if (cells == null || gm == null) return;
        if (cellIndex < 0 || cellIndex >= cells.Length) return;

        var cell = cells[cellIndex];
        if (cell == null) return;

        var unitView = cell.UnitView;
        if (unitView == null)
        {
            cell.SetActionable(false);
            return;
        }

        int networkSide = BoardSideUtil.ToNetworkSide(boardSide, localSide);
        bool canAct = isMyTurn && gm.CanUnitAttack(networkSide, cellIndex);
        unitView.SetActionable(canAct);
        cell.SetActionable(canAct);
    }

    public void SetBaseAttackMask(bool[] mask)
    {
        if (mask == null || mask.Length == 0)
        {
            ClearBaseAttackMask();
            return;
        }

        // Same copy rules as the targetable mask: a shorter input leaves later entries unchanged.
        _hasBaseAttackMask = true;
        int count = Mathf.Min(_baseAttackMask.Length, mask.Length);
        int trueCount = 0;
        for (int i = 0; i < count; i++)
        {
            _baseAttackMask[i] = mask[i];
            if (mask[i]) trueCount++;
        }
        Debug.Log($"[BoardWorldView:{boardSide}] SetBaseAttackMask: {trueCount} cells base-attackable");
        RefreshAllHighlights();
    }

    public void ClearBaseAttackMask()
    {
        _hasBaseAttackMask = false;
        System.Array.Clear(_baseAttackMask, 0, _baseAttackMask.Length);
        RefreshAllHighlights();
    }

    public bool HasBaseAttackMask => _hasBaseAttackMask;

    public bool IsBaseAttackable(int viewIndex)
    {
        // Converts the view index to a data index before reading the mask, as IsTargetable does.
        int dataIdx = GetMirroredDataIndex(viewIndex);
        return _hasBaseAttackMask && dataIdx >= 0 && dataIdx < _baseAttackMask.Length && _baseAttackMask[dataIdx];
    }

    private void RefreshAllHighlights()
    {
        // Recomputes all four highlight states for every cell from the masks, so any set or clear
        // call repaints the whole board.
        if (cells == null) return;

        // ★ Enemy 보드는 빨간 하이라이트 사용
        bool useEnemyHighlight = (boardSide == BoardSide.Enemy);

        for (int i = 0; i < cells.Length; i++)
        {
            var cell = cells[i];
            if (cell == null) continue;

            int dataIdx = GetMirroredDataIndex(i);
            // Each flag needs its mask's active flag as well as a true entry at the cell's data
            // index.
            bool isTargetable = _hasTargetMask && dataIdx < _targetableMask.Length && _targetableMask[dataIdx];
            bool isAttackTarget = _hasAttackTargetMask && dataIdx < _attackTargetMask.Length && _attackTargetMask[dataIdx];
            bool isPattern = _hasPatternMask && dataIdx < _patternMask.Length && _patternMask[dataIdx];
            // Does not check _hasPatternMask. Clearing resets the origin to -1, which no cell's
            // data index matches.
            bool isOrigin = (dataIdx == _patternOriginIndex);
            bool isBaseAtk = _hasBaseAttackMask && dataIdx < _baseAttackMask.Length && _baseAttackMask[dataIdx];

            if (isAttackTarget)
            {
                Debug.Log($"[BoardWorldView:{boardSide}] Cell viewIdx={i}, dataIdx={dataIdx}: attackTarget=TRUE, useHighlight={useEnemyHighlight}");
            }

            // The targetable mask is shown through the cell's summonable highlight.
            cell.SetSummonable(isTargetable);
            cell.SetAttackTarget(isAttackTarget, useEnemyHighlight);
            cell.SetPattern(isPattern, isOrigin, _patternColorMode);
            cell.SetBaseAttackable(isBaseAtk);
        }
    }

    // ------------------------------------------------------------
    // Public accessors
    // ------------------------------------------------------------

    /// <summary>
    /// 특정 인덱스의 셀 뷰를 가져옵니다.
    /// </summary>
    public BoardWorldCellView GetCell(int index)
    {
        // Takes a view index, with no mirroring. Returns null when the index is out of range.
        if (cells == null || index < 0 || index >= cells.Length) return null;
        return cells[index];
    }

    /// <summary>
    /// 데이터 인덱스를 기준으로 셀 뷰를 가져옵니다 (미러 보드용).
    /// </summary>
    public BoardWorldCellView GetCellByDataIndex(int dataIndex)
    {
        // Mirrors the data index first. On an unmirrored board this returns the same cell as
        // GetCell.
        int viewIndex = GetViewIndexFromData(dataIndex);
        if (cells == null || viewIndex < 0 || viewIndex >= cells.Length) return null;
        return cells[viewIndex];
    }

    public UnitView GetUnit(int index)
    {
        var cell = GetCell(index);
        return cell != null ? cell.UnitView : null;
    }

    public int CellCount => cells != null ? cells.Length : 0;
    
    // 자동 동기화 제어 메서드
    public void DisableAutoSync() => _autoSyncEnabled = false;
    /// <summary>
    /// Polling resumes with the old cache. SyncAll and SyncCell do not write the cache, so the next
    /// pass redraws every cell whose data differs from the last polled values.
    /// </summary>
    public void EnableAutoSync() => _autoSyncEnabled = true;

    /// <summary>
    /// 전체 보드를 네트워크 데이터와 동기화.
    /// AttackOrchestrator 등에서 애니메이션 완료 후 호출.
    /// </summary>
    public void SyncAll()
    {
        if (manager == null || cells == null) return;

        int side = GetViewedSide();
        // Skipped only if the manager reports a negative side, because viewSide is used only when
        // it is 0 or more.
        if (side < 0) return;

        // 12개 셀 순회하며 네트워크 상태 적용
        for (int viewIdx = 0; viewIdx < cells.Length; viewIdx++)
        {
            // 뷰 인덱스 → 데이터 인덱스 변환
            int dataIdx = GetMirroredDataIndex(viewIdx);
            var cellData = manager.GetCell(side, dataIdx);
            
            // SyncCellView only refreshes stats. A changed unit type or sprite is left to the
            // polling redraw.
            SyncCellView(viewIdx, cellData);

            // Taunt/보호 마커동기화 (read-only)
            var cellView = cells[viewIdx];
            if (cellView != null)
            {
                // Taunt and protection are read at the data index and shown on the view slot.
                bool hasTaunt = manager.IsCellTaunt(side, dataIdx);
                bool isShielded = manager.IsCellProtectedByTaunt(side, dataIdx);
                cellView.SetTauntUnit(hasTaunt);
                cellView.SetProtected(isShielded);
            }
        }
    }

    /// <summary>
    /// 특정 셀만 동기화.
    /// </summary>
    public void SyncCell(int dataIndex)
    {
        if (manager == null || cells == null) return;

        int side = GetViewedSide();
        if (side < 0) return;

        // A negative data index passes through the mapping unchanged and is rejected by the check
        // below.
        int viewIndex = GetViewIndexFromData(dataIndex);
        if (viewIndex < 0 || viewIndex >= cells.Length) return;

        // The manager is read at the caller's data index directly, while the converted view index
        // picks the cell.
        var cellData = manager.GetCell(side, dataIndex);
        SyncCellView(viewIndex, cellData);
    }

    private void SyncCellView(int viewIndex, BattleNetGameManager.BoardCell data)
    {
        var cell = cells[viewIndex];
        if (cell == null) return;

        var unit = cell.UnitView;
        if (unit == null) return;

        if (data.unitType > 0 && data.hp > 0)
        {
            // Reactivates a hidden unit object directly rather than through Setup, so its existing
            // sprite and type stay as they were.
            if (!unit.gameObject.activeSelf)
                unit.gameObject.SetActive(true);

            unit.UpdateStats(data.hp, data.atk, animate: true);

            // ★ 은신 상태 시각 업데이트
            if (manager != null)
            {
                int side = GetViewedSide();
                int dataIdx = GetMirroredDataIndex(viewIndex);
                // Stealth is read at the data index recomputed from the view index.
                bool isStealthed = manager.IsCellStealthed(side, dataIdx);
                cell.UpdateStealthVisual(isStealthed);
            }
        }
        else
        {
            // A unit reporting IsDying is not force-hidden. In both cases the stealth visual is
            // turned off.
            if (!unit.IsDying)
                unit.ForceHide();
            cell.UpdateStealthVisual(false); // 유닛이 없으면 은신 해제
        }
    }

    /// <summary>
    /// 보드 셀의 Taunt/Protected 마스크 설정.
    /// </summary>
    /// <param name="tauntMask">도발 유닛 마스크 (12개)</param>
    /// <param name="protectedMask">보호 대상 마스크 (12개)</param>
    public void SetTauntProtectedMask(bool[] tauntMask, bool[] protectedMask)
    {
        // 마스크는 데이터 인덱스 기준이므로 뷰 인덱스로 변환하여 적용
        for (int dataIdx = 0; dataIdx < cells.Length; dataIdx++)
        {
            // Iterates data indexes and writes each result to the mirrored view slot. A null or
            // shorter mask reads as false for the missing entries.
            int viewIndex = GetViewIndexFromData(dataIdx);
            if (viewIndex >= 0 && viewIndex < cells.Length)
            {
                var cell = cells[viewIndex];
                if (cell != null)
                {
                    bool hasTaunt = tauntMask != null && dataIdx < tauntMask.Length && tauntMask[dataIdx];
                    bool isShielded = protectedMask != null && dataIdx < protectedMask.Length && protectedMask[dataIdx];
                    cell.SetTauntUnit(hasTaunt);
                    cell.SetProtected(isShielded);
                }
            }
        }
    }

    /// <summary>
    /// 모든 셀의 Taunt/Protected 마커 초기화.
    /// </summary>
    public void ClearTauntProtectedMask()
    {
        // Clears only the markers. The next SyncAll sets them again from the manager's taunt
        // state.
        foreach (var cell in cells)
        {
            if (cell != null)
            {
                cell.SetTauntUnit(false);
                cell.SetProtected(false);
            }
        }
    }
}
