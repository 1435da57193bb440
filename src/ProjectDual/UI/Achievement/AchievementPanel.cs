/*
 * Shows the achievement list in a scrolling panel, filtered by the selected category tab and
 * sorted so claimable entries come first. Enabling the panel fetches the manager singleton, wires
 * the tab and close buttons, subscribes to the manager's completion and claim events, and renders
 * the All view; disabling undoes that wiring. A category change or a newly completed achievement
 * rebuilds every item, while a claimed reward only re-renders the affected item. Claim clicks from
 * items go to the manager, and a reward popup opens when the claim succeeds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Achievement;
using ProjectDual.Cards;

namespace ProjectDual.UI.Achievement
{
    /// <summary>
    /// 업적 창.
    /// 카테고리 탭(Campaign/Battle/Collection/All) + 달성 항목 리스트를 표시한다.
    ///
    /// 보상 지급은 AchievementManager.ClaimReward가 담당하며, 여기서는 호출하고 재렌더만 한다.
    /// </summary>
    public class AchievementPanel : MonoBehaviour
    {
        [Header("Tabs")]
        [SerializeField] private Button tabAll;
        [SerializeField] private Button tabCampaign;
        [SerializeField] private Button tabBattle;
        [SerializeField] private Button tabCollection;

        [Header("Content")]
        [SerializeField] private Transform contentRoot;
        [SerializeField] private AchievementItemUI itemPrefab;
        [SerializeField] private ScrollRect scrollRect;

        [Header("Header")]
        [SerializeField] private TextMeshProUGUI headerText;
        [SerializeField] private TextMeshProUGUI progressSummaryText;

        [Header("Navigation")]
        [SerializeField] private Button closeButton;

        [Header("Tab Highlight")]
        [SerializeField] private Color tabActiveColor = new Color(1f, 0.85f, 0.3f);
        [SerializeField] private Color tabInactiveColor = Color.white;

        [Header("Item Layout")]
        [SerializeField] private float itemHeight = 120f;

        [Header("Reward Popup")]
        [Tooltip("씬의 RewardPanel 오브젝트. 스폰된 AchievementItemUI에 주입됨.")]
        [SerializeField] private Common.RewardPopupController rewardPopup;

        public event System.Action OnClosed;

        // ─── 상태 ───────────────────────────────────────────
        private readonly List<AchievementItemUI> _spawnedItems = new List<AchievementItemUI>();
        /// <summary>
        /// Null means the All tab; otherwise only that category is requested from the manager.
        /// </summary>
        private AchievementCategory? _currentFilter;
        /// <summary>
        /// Cached on each enable. If it is null, the list stays empty and no manager events are
        /// heard.
        /// </summary>
        private AchievementManager _am;

        // ─── Lifecycle ──────────────────────────────────────

        private void OnEnable()
        {
            _am = AchievementManager.Instance;

            // Listeners are added on every enable. OnDisable's RemoveAllListeners stops them
            // stacking, which would otherwise run SetFilter several times per click after the
            // panel is reopened.
            tabAll?.onClick.AddListener(() => SetFilter(null));
            tabCampaign?.onClick.AddListener(() => SetFilter(AchievementCategory.Campaign));
            tabBattle?.onClick.AddListener(() => SetFilter(AchievementCategory.Battle));
            tabCollection?.onClick.AddListener(() => SetFilter(AchievementCategory.Collection));
            closeButton?.onClick.AddListener(HandleClose);

            if (_am != null)
            {
                _am.OnRewardClaimed += HandleRewardClaimed;
                _am.OnAchievementCompleted += HandleAchievementCompleted;
            }

            EnsureLayoutComponents();
            // Always opens on the All tab, whatever filter was active when the panel was last
            // closed.
            SetFilter(null);
        }

        private void OnDisable()
        {
            // RemoveAllListeners also drops any listeners that other code added to these buttons,
            // not just the ones added in OnEnable.
            tabAll?.onClick.RemoveAllListeners();
            tabCampaign?.onClick.RemoveAllListeners();
            tabBattle?.onClick.RemoveAllListeners();
            tabCollection?.onClick.RemoveAllListeners();
            closeButton?.onClick.RemoveAllListeners();

            if (_am != null)
            {
                _am.OnRewardClaimed -= HandleRewardClaimed;
                _am.OnAchievementCompleted -= HandleAchievementCompleted;
            }
        }

        public void Show() => gameObject.SetActive(true);
        public void Hide() => gameObject.SetActive(false);

        // ─── Setup ──────────────────────────────────────────

        private void EnsureLayoutComponents()
        {
            if (contentRoot == null) return;

            // An existing fitter is left as configured. Only a newly added one is set to grow
            // vertically with the items, so the ScrollRect has content height to scroll.
            var fitter = contentRoot.GetComponent<ContentSizeFitter>();
            if (fitter == null)
            {
                fitter = contentRoot.gameObject.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            }
        }

        // ─── 필터 & 갱신 ────────────────────────────────────

        private void SetFilter(AchievementCategory? filter)
        {
            _currentFilter = filter;
            UpdateTabHighlights(filter);
            RefreshList();
        }

        /// <summary>
        /// Exactly one tab is highlighted, because the filter value matches one comparison.
        /// </summary>
        private void UpdateTabHighlights(AchievementCategory? active)
        {
            SetTabColor(tabAll, active == null);
            SetTabColor(tabCampaign, active == AchievementCategory.Campaign);
            SetTabColor(tabBattle, active == AchievementCategory.Battle);
            SetTabColor(tabCollection, active == AchievementCategory.Collection);
        }

        private void SetTabColor(Button tab, bool isActive)
        {
            if (tab == null) return;
            // Only the first TextMeshProUGUI label under the button is recoloured. A tab without a
            // label is silently skipped.
            var label = tab.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null)
                label.color = isActive ? tabActiveColor : tabInactiveColor;
        }

        /// <summary>
        /// Old items are unsubscribed and destroyed before the manager check, so the panel is
        /// emptied even when nothing can be rebuilt.
        /// </summary>
        private void RefreshList()
        {
            // 기존 아이템 구독 해제 및 삭제
            foreach (var item in _spawnedItems)
            {
                if (item != null)
                {
                    // Destroy takes effect at the end of the frame. Unsubscribing first keeps a
                    // dying item's click from reaching the handler.
                    item.OnClaimClicked -= HandleClaimClicked;
                    Destroy(item.gameObject);
                }
            }
            _spawnedItems.Clear();

            if (_am == null) return;

            var statuses = _am.GetAll(_currentFilter);

            // 우선순위 정렬: CanClaim → 진행 중 → Claimed (같은 순위는 진행률 내림차순)
            statuses.Sort((a, b) =>
            {
                // Worked example: a claimable item (rank 0), one in progress at 0.8 and one at 0.3
                // (rank 1), and a claimed item (rank 2) come out in that order. List.Sort is
                // unstable, so items with equal rank and ratio have no fixed order.
                int pa = GetStatusSortRank(a);
                int pb = GetStatusSortRank(b);
                if (pa != pb) return pa.CompareTo(pb);
                return b.ProgressRatio.CompareTo(a.ProgressRatio);
            });

            // The header is not updated when the prefab or root is missing, because this return
            // comes before UpdateHeader.
            if (itemPrefab == null || contentRoot == null) return;

            foreach (var status in statuses)
            {
                var item = Instantiate(itemPrefab, contentRoot);
                item.gameObject.SetActive(true);
                item.InjectRewardPopup(rewardPopup);
                item.Setup(status);
                item.OnClaimClicked += HandleClaimClicked;
                _spawnedItems.Add(item);
            }

            UpdateHeader(statuses.Count);

            if (scrollRect != null)
                scrollRect.verticalNormalizedPosition = 1f;
        }

        private void UpdateHeader(int displayCount)
        {
            if (headerText != null)
            {
                headerText.text = _currentFilter switch
                {
                    AchievementCategory.Campaign   => Loc.GetOr("achievement.tab.campaign",   "Campaign"),
                    AchievementCategory.Battle     => Loc.GetOr("achievement.tab.battle",     "Battle"),
                    AchievementCategory.Collection => Loc.GetOr("achievement.tab.collection", "Collection"),
                    _                              => Loc.GetOr("achievement.tab.all",        "All"),
                };
            }

            if (progressSummaryText != null && _am != null)
            {
                int completed = _am.GetCompletedCount();
                // The summary counts all categories regardless of the active tab.
                int total = _am.GetAll().Count;
                progressSummaryText.text = $"{completed} / {total} " + Loc.GetOr("achievement.completed", "Completed");
            }
        }

        // ─── 이벤트 핸들러 ──────────────────────────────────

        private async void HandleClaimClicked(string achievementId)
        {
            if (_am == null) return;

            var status = _am.GetStatus(achievementId);
            // Rewards are read before the claim, so the popup shows the definition's rewards for
            // the id that was clicked.
            var rewards = status?.Def?.rewards;

            bool ok = await _am.ClaimReward(achievementId);

            if (ok)
            {
                // Only this item is re-rendered and the list is not re-sorted, so the claimed
                // entry keeps its position until the next full rebuild.
                RefreshSingleItem(achievementId);

                // A successful claim whose definition has no rewards updates the item but opens no
                // popup.
                if (rewardPopup != null && rewards != null && rewards.Length > 0)
                {
                    rewardPopup.ShowWithRewards(rewards,
                        Loc.GetOr("reward.popup.title", "Rewards!"));
                }
            }
        }

        private void HandleRewardClaimed(string achievementId)
        {
            RefreshSingleItem(achievementId);
            // Refreshes the summary counts after a claim without rebuilding or reordering the
            // list.
            UpdateHeader(_spawnedItems.Count);
        }

        private void HandleAchievementCompleted(string achievementId, AchievementDef def)
        {
            // Completion can move an item from rank 1 to rank 0, so the whole list is rebuilt and
            // re-sorted.
            RefreshList();
        }

        private void HandleClose()
        {
            // Subscribers are notified while the panel is still active. Hide then deactivates it,
            // which runs OnDisable and removes the listeners.
            OnClosed?.Invoke();
            Hide();
        }

        /// <summary>
        /// 특정 achievementId에 해당하는 항목 UI만 갱신. 없으면 무시.
        /// </summary>
        private void RefreshSingleItem(string achievementId)
        {
            foreach (var item in _spawnedItems)
            {
                if (item != null && item.AchievementId == achievementId)
                {
                    // Stops at the first matching item. If the manager has no status for the id,
                    // the item keeps its old display.
                    var status = _am.GetStatus(achievementId);
                    if (status != null) item.Setup(status);
                    break;
                }
            }
        }

        internal static int GetStatusSortRank(AchievementStatus s)
        {
            // CanClaim is checked first, so a claimable status ranks 0 whatever its other flags
            // are. Rank 3 covers a completed status that is neither claimable nor claimed, and
            // those sort last.
            if (s.CanClaim)     return 0; // 수령 가능
            if (!s.IsCompleted) return 1; // 진행 중
            if (s.IsClaimed)    return 2; // 수령 완료
            return 3;                     // 완료, 수령 불가
        }
    }
}
