/*
 * Shows the stage list of one chapter and reports stage and back clicks to its owner. Show stores
 * the chapter id, takes the CampaignManager singleton, activates the panel, rebinds the back
 * button and calls Refresh. Refresh reads the chapter config and per-stage progress from that
 * manager to fill the title, the star total and each slot, and subscribes the panel to each filled
 * slot's click. HandleSlotClicked checks the unlock state again before raising OnStageClicked.
 * Hide unsubscribes the slots and deactivates the panel. Refresh draws nothing until Show has set
 * the manager and chapter id.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Campaign
{
    /// <summary>
    /// 챕터 진입 시 표시되는 패널.
    /// 챕터에 속한 4개 스테이지 슬롯을 표시한다.
    /// 블로킹 구조(이전 스테이지 클리어해야 다음 해금)에 맞게 각 슬롯의 상태를 갱신한다.
    /// </summary>
    public class ChapterDetailPanel : MonoBehaviour
    {
        [Header("Chapter Info")]
        [SerializeField] private TMPro.TextMeshProUGUI chapterTitleText;
        [SerializeField] private TMPro.TextMeshProUGUI chapterStarsText;
        [SerializeField] private Image chapterElementIcon;

        [Header("Stage Slots (4개)")]
        [SerializeField] private StageSlotUI[] stageSlots = new StageSlotUI[4];

        [Header("Navigation")]
        [SerializeField] private Button backButton;

        // State
        private ProjectDual.Campaign.CampaignManager _cm;
        private string _currentChapterId;

        /// <summary>스테이지 클릭 시 발행. StageSelectMapUI가 처리.</summary>
        public event Action<string> OnStageClicked;
        public event Action OnBackClicked;

        public void Show(string chapterId)
        {
            _currentChapterId = chapterId;
            _cm = ProjectDual.Campaign.CampaignManager.Instance;

            gameObject.SetActive(true);

            // Listeners are cleared before adding so that repeated Show calls leave one handler,
            // and one back click raises OnBackClicked once.
            backButton?.onClick.RemoveAllListeners();
            backButton?.onClick.AddListener(() => OnBackClicked?.Invoke());

            Refresh();
        }

        public void Hide()
        {
            // 이벤트 리스너 정리
            for (int i = 0; i < stageSlots.Length; i++)
            {
                if (stageSlots[i] != null)
                {
                    // Removing a handler that was never added does nothing, so slots that Refresh
                    // skipped or hid can go through this loop too.
                    stageSlots[i].OnClicked -= HandleSlotClicked;
                }
            }
            gameObject.SetActive(false);
        }

        public void Refresh()
        {
            // Refresh returns without drawing anything when Show has not run yet or the manager's
            // config is not loaded.
            if (_cm == null || _cm.Config == null) return;

            var chapter = _cm.Config.GetChapter(_currentChapterId);
            if (chapter == null) return;

            // Chapter title
            if (chapterTitleText != null)
            {
                chapterTitleText.text = Loc.Has(chapter.titleKey)
                    ? Loc.Get(chapter.titleKey)
                    : $"Chapter {chapter.chapterId.Replace("ch", "")}";
            }

            // Chapter stars
            if (chapterStarsText != null)
            {
                int stars = _cm.GetChapterStars(chapter.chapterId);
                // The maximum allows three stars per stage, so a four-stage chapter shows "7 / 12"
                // when 7 stars are earned.
                int maxStars = chapter.StageCount * 3;
                chapterStarsText.text = $"{stars} / {maxStars}";
            }

            // Stage slots — 블로킹 구조에 맞게 상태 갱신
            for (int i = 0; i < stageSlots.Length; i++)
            {
                if (stageSlots[i] == null) continue;

                // Slots past the chapter's stage count, or whose stage entry is null, are hidden
                // rather than set up.
                if (i < chapter.StageCount && chapter.stages[i] != null)
                {
                    var stage = chapter.stages[i];
                    int stars = _cm.GetStageStars(stage.stageId);
                    bool unlocked = _cm.IsStageUnlocked(stage.stageId);
                    string currentStageId = _cm.GetCurrentStageId();
                    // The current-stage marker is set only on the slot whose id equals the
                    // manager's current stage id.
                    bool isCurrent = (stage.stageId == currentStageId);

                    string title = Loc.Has(stage.titleKey)
                        ? Loc.Get(stage.titleKey)
                        : $"Stage {i + 1}";

                    stageSlots[i].Setup(stage.stageId, title, stars, unlocked, isCurrent);

                    // 이벤트 리스너: 중복 방지를 위해 제거 후 등록
                    stageSlots[i].OnClicked -= HandleSlotClicked;
                    stageSlots[i].OnClicked += HandleSlotClicked;
                }
                else
                {
                    stageSlots[i].gameObject.SetActive(false);
                }
            }
        }

        private void HandleSlotClicked(string stageId)
        {
            if (_cm == null) return;

            // 블로킹 구조: 이전 스테이지 미클리어 상태면 클릭 무시
            if (!_cm.IsStageUnlocked(stageId))
            {
                Debug.Log($"[ChapterDetail] Stage {stageId} is locked");
                return;
            }

            // StageSelectMapUI에 위임 → 3단계 배치 선택으로 진입
            Debug.Log($"[ChapterDetail] Stage clicked: {stageId}");
            // The panel does not navigate by itself; it hands the stage id to whoever subscribed.
            OnStageClicked?.Invoke(stageId);
        }
    }
}
