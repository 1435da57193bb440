/*
 * Pairs the board views in a scene with one game manager and assigns their roles by horizontal
 * position. Start waits a frame for layout and then polls for a manager for up to five seconds.
 * Bind then sorts the views by world center X and treats the leftmost and rightmost as the local
 * and opponent boards. It sets each one's side mode, click permission and mirror flags, and which
 * column it treats as its front. Bind can also be run from the context menu.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using ProjectDual.Net;

public class BoardViewBinder : MonoBehaviour
{
    [Header("Source")]
    public BattleNetGameManager manager;

    [Header("Targets (optional)")]
    [Tooltip("비워두면 씬에서 BoardView 전부 자동 탐색")]
    public BoardView[] targets;

    [Header("Auto Bind Timing")]
    [Tooltip("레이아웃 계산 후(1프레임 뒤) 바인딩 권장")]
    public bool bindOnStart = true;

    [Header("Position Rule")]
    [Tooltip("RectTransform X가 더 작은 쪽(왼쪽)을 '내 보드'로 간주")]
    public bool leftIsLocal = true;

    [Header("Opponent Mirror (view only)")]
    public bool autoMirrorOpponent = true;

    [Tooltip("좌우 반전 (대부분 true)")]
    public bool mirrorX = true;

    [Tooltip("전열 방향 기준으로 상하 반전 자동 적용 (side1은 front row가 0이므로 flipY=true)")]
    public bool autoMirrorYByFrontRow = true;

    [Tooltip("autoMirrorYByFrontRow=false 일 때만 사용")]
    public bool manualMirrorY = false;

    public bool mirrorY;

    private void Start()
    {
        if (bindOnStart)
            StartCoroutine(BindNextFrameCo());
    }

    private System.Collections.IEnumerator BindNextFrameCo()
    {
        yield return null; // wait 1 frame for layout rebuild

        // Polls once per frame using unscaled time, so it keeps going when timeScale is 0; after
        // about 5 s it binds with whatever was found.
        float t = 0f;
        while (manager == null && t < 5f)
        {
            manager = Object.FindFirstObjectByType<BattleNetGameManager>();
            t += Time.unscaledDeltaTime;
            yield return null;
        }

        if (targets == null || targets.Length == 0)
            targets = FindObjectsByType<BoardView>(FindObjectsSortMode.None);

        Bind();
    }

    [ContextMenu("Bind Now")]
    public void Bind()
    {
        if (manager == null)
            manager = Object.FindFirstObjectByType<BattleNetGameManager>();

        if (targets == null || targets.Length == 0)
            targets = FindObjectsByType<BoardView>(FindObjectsSortMode.None);

        if (manager == null || targets == null || targets.Length == 0)
            return;

        // X 기준 정렬 (left = 내 보드)
        var ordered = targets
            .Where(v => v != null)
            .Select(v => new { v, x = GetWorldCenterX(v.transform as RectTransform) })
            .OrderBy(p => p.x)
            .ToList();

        if (ordered.Count == 0)
            return;

        int localSide = manager.GetLocalSide();
        int opponentSide = 1 - localSide;

        // leftIsLocal==true 이면 left=local(-1), right=opp(-2)
        var left = ordered[0].v;
        // With only one view, right is null: that view becomes the local board if leftIsLocal is
        // set, otherwise the opponent board. Any views between the two ends only get a manager.
        var right = ordered.Count >= 2 ? ordered[ordered.Count - 1].v : null;

        var localView = leftIsLocal ? left : right;
        var opponentView = leftIsLocal ? right : left;

        // ✅ 0/1로 고정하지 않고 항상 자동 모드로
        foreach (var p in ordered)
        {
            // Manager references already set on a view are left unchanged.
            if (p.v.manager == null) p.v.manager = manager;
        }

        // local
        if (localView != null)
        {
            localView.viewSide = -1;        // local 자동
            localView.clickToSummon = true;
        }

        // opponent
        if (opponentView != null)
        {
            opponentView.viewSide = -2;         // ✅ opponent 자동
            opponentView.clickToSummon = false; // 상대 보드는 클릭 소환 막기(게임 룰/혼란 방지)

            // When autoMirrorYByFrontRow is set, mirrorY follows the opponent's side: side 1 flips
            // rows and side 0 does not.
            if (autoMirrorOpponent)
            {
                opponentView.mirrorOpponent = true;
                opponentView.mirrorX = mirrorX;

                // ✅ 필요하면 opponent의 front row 방향에 맞춰 상하도 맞춤
                // opponentSide=1일 때 flipY=true
                // opponentSide=0일 때 flipY=false
                opponentView.mirrorY = autoMirrorYByFrontRow ? (opponentSide == 1) : manualMirrorY;
            }
        }

        // (옵션) front row 표시 방향 힌트: 왼쪽 보드는 front가 오른쪽(3열), 오른쪽 보드는 왼쪽(0열)
        if (left != null) left.frontIsRight = true;
        // The rightmost board treats column 0 as its front.
        if (right != null) right.frontIsRight = false;
    }

    private static float GetWorldCenterX(RectTransform rt)
    {
        if (rt == null) return 0f;
        // rect.center is in the transform's local space, and TransformPoint gives its world X, so
        // pivot differences do not skew the sort. A view without a RectTransform sorts at 0.
        var local = rt.rect.center;
        return rt.TransformPoint(local).x;
    }
}
