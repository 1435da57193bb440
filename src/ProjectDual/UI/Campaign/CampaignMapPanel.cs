/*
 * Drives the campaign map screen: reads progress from the CampaignManager singleton and its
 * config, fills one chapter node per configured chapter, and shows total stars, overall progress
 * and the milestone bar. Clicks move through three layers: a chapter node opens
 * ChapterDetailPanel, a stage there opens StagePopup, and its play button starts the stage and
 * loads the battle scene. OnEnable caches the manager and config, hooks listeners, then refreshes
 * and returns to the chapter map; OnDisable unhooks them. Lock state comes only from chapter
 * order: a chapter opens once the one before it is cleared.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ProjectDual.Campaign;
using ProjectDual.Cards;

namespace ProjectDual.UI.Campaign
{
    /// <summary>
    /// 캠페인 메인 맵 UI.
    /// 챕터 노드 클릭 시 ChapterDetailPanel(스테이지 목록) 표시.
    /// StarMilestoneBarUI(별 보상 바) 갱신.
    ///
    /// 구조:
    ///  - chapterNodes: 챕터 노드
    ///  - chapterDetailPanel: 챕터 진입 시 표시 (스테이지 목록)
    ///  - stagePopup: 스테이지 클릭 시 팝업 (시작 버튼)
    /// </summary>
    public class CampaignMapPanel : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI titleText;
        [Header("Sub-Panels")]
        [SerializeField] private ChapterDetailPanel chapterDetailPanel;
        [SerializeField] private StagePopup stagePopup;
        [Header("Navigation")]
        [SerializeField] private Button backToLobbyButton;
        [Header("Info")]
        [SerializeField] private TextMeshProUGUI totalStarsText;
        [SerializeField] private TextMeshProUGUI progressText;
        [Header("Star Milestones")]
        [SerializeField] private StarMilestoneBarUI milestoneBar;

        /// <summary>
        /// Node i shows config chapter i; RefreshAll and ShowChapterMap hide nodes past the
        /// configured chapter count.
        /// </summary>
        [Header("Chapter Nodes (5개, 순서대로 Ch.1~5)")]
        [SerializeField] private ChapterNodeUI[] chapterNodes = new ChapterNodeUI[5];

        // 내부 상태
        private CampaignManager _cm;
        /// <summary>
        /// Cached from the manager in OnEnable and stays null when no manager exists, which makes
        /// RefreshAll and the lock checks do nothing.
        /// </summary>
        private CampaignConfigSO _config;
        private string _selectedChapterId;



        // ── 이벤트 ──
        public event Action OnBackToLobby;



        // ══════════════════════════════════════════════
        //  초기화
        // ══════════════════════════════════════════════

        private void OnEnable()
        {
            // Fetched again on every enable, so the panel follows whichever manager instance is
            // current when it is shown.
            _cm = CampaignManager.Instance;
            if (_cm != null)
                _config = _cm.Config;

            // 이벤트 연결
            backToLobbyButton?.onClick.AddListener(HandleBackToLobby);

            if (_cm != null)
            {
                // Paired with the unsubscribe in OnDisable so a hidden panel does not refresh on
                // milestone claims.
                _cm.OnMilestoneClaimed += HandleMilestoneClaimed;
            }

            // RefreshAll runs first so node data and click listeners are in place; ShowChapterMap
            // then closes any detail view or popup left open from a previous visit.
            RefreshAll();
            ShowChapterMap();
        }

        private void OnDisable()
        {
            backToLobbyButton?.onClick.RemoveListener(HandleBackToLobby);

            if (_cm != null)
            {
                _cm.OnMilestoneClaimed -= HandleMilestoneClaimed;
            }

            // 챕터 노드 리스너 정리
            for (int i = 0; i < chapterNodes.Length; i++)
            {
                // Removes the click handlers that RefreshAll attaches to each node.
                if (chapterNodes[i] != null)
                    chapterNodes[i].OnClicked -= HandleChapterClicked;
            }
        }

        // ══════════════════════════════════════════════
        //  Show / Hide
        // ══════════════════════════════════════════════

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        // ══════════════════════════════════════════════
        //  전체 갱신
        // ══════════════════════════════════════════════

        /// <summary>전체 UI 갱신 (챕터 노드 + 정보)</summary>
        public void RefreshAll()
        {
            // Without the manager or config nothing is updated, and the UI keeps whatever it
            // showed before.
            if (_cm == null || _config == null) return;

            // 타이틀
            if (titleText != null)
                titleText.text = Loc.Get("campaign.title");

            // 챕터 노드 갱신
            for (int i = 0; i < chapterNodes.Length; i++)
            {
                if (chapterNodes[i] == null) continue;

                // Nodes with no matching chapter are hidden instead of set up.
                if (i < _config.ChapterCount)
                {
                    CampaignChapter chapter = _config.Chapters[i];
                    int stars = _cm.GetChapterStars(chapter.chapterId);
                    // Assumes three stars per stage; a chapter with 8 stages gives a maximum of
                    // 24.
                    int maxStars = chapter.StageCount * 3;
                    bool unlocked = IsChapterUnlocked(chapter.chapterId);
                    bool isCurrent = IsCurrentChapter(chapter.chapterId);
                    bool cleared = _cm.IsChapterCleared(chapter.chapterId);

                    chapterNodes[i].Setup(
                        chapter.chapterId,
                        chapter.element,
                        stars,
                        maxStars,
                        unlocked,
                        isCurrent,
                        cleared
                    );

                    // 이벤트 연결 (중복 방지)
                    chapterNodes[i].OnClicked -= HandleChapterClicked;
                    // Removing and then adding keeps exactly one handler per node, even though
                    // RefreshAll runs on every enable, back press and milestone claim.
                    chapterNodes[i].OnClicked += HandleChapterClicked;
                }
                else
                {
                    chapterNodes[i].gameObject.SetActive(false);
                }
            }

            // 별 개수 표시
            if (totalStarsText != null)
            {
                int totalStars = _cm.GetTotalStars();
                int maxStars = _cm.GetMaxStars();
                // With 12 of 45 stars earned this reads "* 12 / 45".
                totalStarsText.text = $"* {totalStars} / {maxStars}";
            }

            // 진행도 표시
            if (progressText != null)
            {
                float progress = _cm.GetOverallProgress();
                // Progress is treated as a 0–1 fraction; 0.456 becomes "46%".
                progressText.text = $"{Mathf.RoundToInt(progress * 100f)}%";
            }

            // 마일스톤 바
            milestoneBar?.Refresh();
        }

        // ══════════════════════════════════════════════
        //  챕터 맵 표시 / 챕터 상세 / 스테이지 팝업
        // ══════════════════════════════════════════════

        /// <summary>챕터 맵 표시 (기본 뷰)</summary>
        public void ShowChapterMap()
        {
            // Both sub-panels are closed so the map is the only visible layer.
            if (chapterDetailPanel != null) chapterDetailPanel.Hide();
            if (stagePopup != null) stagePopup.Hide();

            // 챕터 노드 활성화
            for (int i = 0; i < chapterNodes.Length; i++)
            {
                // With no config the count falls back to 0, and every node is hidden.
                if (chapterNodes[i] != null)
                    chapterNodes[i].gameObject.SetActive(i < (_config?.ChapterCount ?? 0));
            }
        }

        /// <summary>챕터 상세 표시 (스테이지 목록)</summary>
        private void ShowChapterDetail(string chapterId)
        {
            _selectedChapterId = chapterId;

            if (chapterDetailPanel != null)
            {
                chapterDetailPanel.Show(chapterId);
                // The remove-then-add pattern keeps one handler each, even when chapters are
                // opened many times.
                chapterDetailPanel.OnStageClicked -= HandleStageClicked;
                chapterDetailPanel.OnStageClicked += HandleStageClicked;
                chapterDetailPanel.OnBackClicked -= HandleDetailBack;
                chapterDetailPanel.OnBackClicked += HandleDetailBack;
            }
        }



        // ══════════════════════════════════════════════
        //  이벤트 핸들러
        // ══════════════════════════════════════════════

        private void HandleChapterClicked(string chapterId)
        {
            if (_cm == null) return;

            // A locked chapter only logs the click; no panel opens.
            if (!IsChapterUnlocked(chapterId))
            {
                Debug.Log($"[CampaignMap] Chapter {chapterId} is locked");
                return;
            }

            Debug.Log($"[CampaignMap] Selected chapter: {chapterId}");
            ShowChapterDetail(chapterId);
        }

        private void HandleStageClicked(string stageId)
        {
            if (stagePopup != null)
            {
                // The popup receives its stage and handlers on every stage click, with the same
                // single-handler pattern as the detail panel.
                stagePopup.Show(stageId);
                stagePopup.OnPlayClicked -= HandleStagePlay;
                stagePopup.OnPlayClicked += HandleStagePlay;
                stagePopup.OnCloseClicked -= HandlePopupClose;
                stagePopup.OnCloseClicked += HandlePopupClose;
            }
        }

        private void HandleStagePlay(string stageId)
        {
            Debug.Log($"[CampaignMap] Starting stage: {stageId}");

            // The battle is started only when the manager accepts the stage; on a false result the
            // popup stays open.
            if (_cm != null && _cm.StartStage(stageId))
            {
                // 전투 시작 (캠페인 모드)
                ProjectDual.Net.NetRunnerController net = ProjectDual.App.AppRoot.I?.Net;
                if (net != null)
                {
                    // The returned task is not awaited, so the battle scene load is requested
                    // right after the single-player start begins.
                    net.StartSinglePlayerAsync();
                    ProjectDual.App.AppRoot.I.SceneRouter.LoadBattle();
                }
            }
        }

        private void HandlePopupClose()
        {
            stagePopup?.Hide();
        }

        /// <summary>
        /// The map is shown first and then refreshed, so node stars and lock states reflect any
        /// progress made while the detail view was open.
        /// </summary>
        private void HandleDetailBack()
        {
            ShowChapterMap();
            RefreshAll();
        }

        /// <summary>
        /// Listeners run before Hide deactivates the object; deactivating it triggers OnDisable,
        /// which removes this panel's subscriptions.
        /// </summary>
        private void HandleBackToLobby()
        {
            OnBackToLobby?.Invoke();
            Hide();
        }

        /// <summary>
        /// The claimed milestone is not inspected; any claim redraws the full map.
        /// </summary>
        private void HandleMilestoneClaimed(StarMilestone milestone)
        {
            RefreshAll();
        }

        // ══════════════════════════════════════════════
        //  잠금/해금 판정
        // ══════════════════════════════════════════════

        /// <summary>챕터 잠금 해제 여부 판정</summary>
        private bool IsChapterUnlocked(string chapterId)
        {
            // The chapter's position in the config decides its lock state. For chapters A, B, C,
            // asking about C finds index 2 and returns whether B is cleared. An id that is not in
            // the config is treated as locked.
            if (_config == null || _cm == null) return false;

            // 챕터1은 항상 해금, 나머지는 이전 챕터 클리어 필요
            int idx = -1;
            for (int i = 0; i < _config.ChapterCount; i++)
            {
                if (_config.Chapters[i].chapterId == chapterId)
                {
                    idx = i;
                    break;
                }
            }

            if (idx < 0) return false;
            if (idx == 0) return true; // 챕터1 항상 해금

            string prevChapterId = _config.Chapters[idx - 1].chapterId;
            return _cm.IsChapterCleared(prevChapterId);
        }

        /// <summary>현재 진행 중인 챕터 판정 (아직 클리어 안 된 첫 번째 챕터)</summary>
        private bool IsCurrentChapter(string chapterId)
        {
            if (_config == null || _cm == null) return false;

            for (int i = 0; i < _config.ChapterCount; i++)
            {
                if (!_cm.IsChapterCleared(_config.Chapters[i].chapterId))
                {
                    return _config.Chapters[i].chapterId == chapterId;
                }
            }

            // 모든 챕터 클리어된 경우 → 마지막 챕터가 "현재"
            return chapterId == _config.Chapters[_config.Chapters.Length - 1].chapterId;
        }
    }
}
