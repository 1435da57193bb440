/*
 * Waits in a startup coroutine for the battle network manager to exist, spawn and fill both player
 * slots, then wires the local and opponent BoardWorldView instances to it. Each view gets its side
 * number, and the opponent board gets row mirroring. Unit X flips are chosen from the boards'
 * world positions. Finally both views are registered with the board selection manager and the HUD.
 * The whole sequence runs once per Start.
 */
using System.Collections;
using UnityEngine;
using Fusion;
using ProjectDual.Net;
using ProjectDual.UI.Battle;

public class BoardWorldViewBinder : MonoBehaviour
{
    [Header("Source")]
    public BattleNetGameManager manager;

    [Header("Board Views")]
    public BoardWorldView localView;
    public BoardWorldView enemyView;

    [Header("HUD Binding (optional)")]
    public BattleHUDController hudController;

    [Header("Auto Find")]
    public bool autoFindIfNull = true;
    public bool autoFindHUD = true;
    public bool autoFindBoardSelectionManager = true;

    [Header("★ BoardSelectionManager Binding")]
    public BoardSelectionManager boardSelectionManager;

    private IEnumerator Start()
    {
        // Manager 찾기 (최대 10초 대기)
        float timeout = 10f;
        float elapsed = 0f;
        
        // Searches the scene each frame for up to ten seconds. elapsed grows only on frames where
        // nothing was found, and a manager assigned in the inspector skips the search.
        while (manager == null && elapsed < timeout)
        {
            manager = FindFirstObjectByType<BattleNetGameManager>();
            if (manager == null)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }
        }
        
        if (manager == null)
        {
            Debug.LogError("[BoardWorldViewBinder] ❌ BattleNetGameManager not found after timeout!");
            yield break;
        }
        
        Debug.Log($"[BoardWorldViewBinder] Manager found: {manager.name}");

        // Manager 준비 대기
        while (!manager.IsNetSpawned)
        {
            // This wait has no timeout, so the coroutine stays here until the manager reports it
            // is spawned.
            yield return null;
        }
        
        Debug.Log($"[BoardWorldViewBinder] Manager spawned, IsNetSpawned=true");

        // Player 정보 동기화 대기
        elapsed = 0f;
        // Waits up to five seconds for both player refs. Binding continues even if one is still
        // None.
        while ((manager.Player0 == Fusion.PlayerRef.None || manager.Player1 == Fusion.PlayerRef.None) && elapsed < 5f)
        {
            yield return null;
            elapsed += Time.deltaTime;
        }
        
        Debug.Log($"[BoardWorldViewBinder] Players synced: Player0={manager.Player0}, Player1={manager.Player1}");

        if (autoFindIfNull)
        {
            if (localView == null || enemyView == null)
            {
                // Inactive views are included in the search.
                var views = FindObjectsByType<BoardWorldView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                // When only one view is found, it fills localView only, and enemyView stays empty.
                if (views.Length == 1)
                    { if (localView == null) localView = views[0]; }
                else if (views.Length >= 2)
                {
                    foreach (var v in views)
                    {
                        if (localView == null && v.Side == BoardSide.Local)
                            { localView = v; continue; }
                        if (enemyView == null && v.Side == BoardSide.Enemy)
                            { enemyView = v; continue; }
                    }

                    // 보조: Side가 비정상/미설정이면 순서로라도 채움
                    if (localView == null && views.Length > 0) localView = views[0] != enemyView ? views[0] : views[1];

                    // If Side matching left a slot empty, localView takes the first view not
                    // already chosen as enemy, and enemyView takes the first view other than
                    // localView. With two unlabeled views, they split in array order.
                    if (enemyView == null && views.Length > 1)
                    {
                        foreach (var v in views)
                        {
                            if (v == localView) continue;
                            enemyView = v;
                            break;
                        }
                    }
                }
            }
        }
        // enemy = 1 - local assumes sides 0 and 1. For example, a local side of 1 gives the
        // opponent view side 0.
        int local = manager.GetLocalSide();      // 내 쪽이면 0, 에너미면 1로 본다
        int enemy = 1 - local;
        
        if (localView != null)
        {
            localView.manager = manager;
            // Setting viewSide makes the view's next Update see a side change and do a full
            // redraw.
            localView.viewSide = local;
            // Remote는 네 오브젝트 rotation(0,180)이 이미 맞으니 Yaw를 건드리지 않음
            // 단, 보드가 섞이면 BoardWorldView 쪽 mirror 옵션을 조정
            if (enemyView != null)
            {
                // 두 보드가 서로 반대방향(한쪽이 180 돌아간 상태)인 경우 Yaw 오프셋을 강제로 주면 좌우 라벨이 틀어지기 쉽다.
                // 각 보드는 PlaneRoot/Unit Root의 로컬 rotation(기본 180)에 의존한다.
                localView.autoYawBySide = false;
            }
        }

        if (enemyView != null)
        {
            enemyView.manager = manager;
            enemyView.viewSide = enemy;
            // Fixes the opponent board to row flipping, so its data index 0 appears in view slot
            // 3.
            enemyView.mirrorOpponent = true; // ★ 새 구성에서도 반드시 유지해야 함 (Enemy 측 3/4배열 시각 라벨 기준)
            enemyView.mirrorEvenIfLocal = false;
            enemyView.mirrorX = true;
            enemyView.mirrorY = false;
            
            enemyView.autoYawBySide = false;
            // Removes any highlight left from a selection made before binding.
            enemyView.ClearSelection();
        }

        // 두 뷰에서 동시에 같은 unitType을 펼칠 때, 로컬/적 X 방향을 명확히 분리한다.
        if (localView != null && enemyView != null)
        {
            // Example: local at x 0 and enemy at x 5 leaves local units unflipped and flips enemy
            // units. Swapped positions reverse both. Equal x counts as the enemy not being on the
            // right.
            bool enemyOnRightAtSpawn = enemyView.transform.position.x > localView.transform.position.x;
            // 보드 좌표가 반대로 들어오면 스폰/고스트 둘 다 반대로 그려지므로, 본 메서드에서만 부호를 보정한다.
            localView.flipUnitsX = !enemyOnRightAtSpawn;
            enemyView.flipUnitsX = enemyOnRightAtSpawn;
        }

        // ★ BoardSelectionManager 자동 연결
        if (autoFindBoardSelectionManager && boardSelectionManager == null)
        {
            // The singleton is used only when no selection manager was assigned in the inspector.
            boardSelectionManager = BoardSelectionManager.Instance;
        }
        
        if (boardSelectionManager != null)
        {
            if (localView != null)
            {
                boardSelectionManager.SetLocalBoard(localView);
            }
            if (enemyView != null)
            {
                boardSelectionManager.SetEnemyBoard(enemyView);
            }
            Debug.Log($"[BoardWorldViewBinder] BoardSelectionManager bound: local={localView?.name}, enemy={enemyView?.name}");
        }
        else
        {
            Debug.LogWarning("[BoardWorldViewBinder] BoardSelectionManager NOT FOUND!");
        }

        // HUD 컨트롤러 자동 탐색
        if (autoFindHUD && hudController == null)
        {
            // The HUD is located by type only when none was assigned. Binding is skipped if none
            // is found.
            hudController = FindFirstObjectByType<BattleHUDController>();
        }

        // HUD에 보드 뷰 바인딩
        if (hudController != null)
        {
            if (localView != null)
            {
                hudController.BindBoardView(localView);
            }
            if (enemyView != null)
            {
                hudController.BindEnemyBoardView(enemyView);
            }
            Debug.Log($"[BoardWorldViewBinder] HUD bound: local={localView?.name}, enemy={enemyView?.name}");
        }
        
        Debug.Log($"[BoardWorldViewBinder] ✅ Binding complete!");
    }
}
