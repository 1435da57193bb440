/*
 * Shows a badge with the number of unclaimed achievement rewards and hides it when there are none.
 * While enabled, it listens to the achievement manager's claim and completion events and recounts
 * on each one. It also recounts once on enable, so the badge is current even if events fired while
 * it was disabled.
 */
using ProjectDual.Achievement;
using ProjectDual.Cards;
using TMPro;
using UnityEngine;

namespace ProjectDual.UI.Achievement
{
    public class AchievementBadge : MonoBehaviour
    {
        [SerializeField] private GameObject badgeRoot;
        [SerializeField] private TextMeshProUGUI countText;

        /// <summary>
        /// Starts at -1 so that the first Refresh with a count of 0 still hides the badge instead
        /// of taking the early return.
        /// </summary>
        private int _lastCount = -1;

        private void OnEnable()
        {
            var mgr = AchievementManager.Instance;
            if (mgr != null)
            {
                mgr.OnRewardClaimed += OnRewardClaimed;
                mgr.OnAchievementCompleted += OnAchievementCompleted;
            }
            Refresh();
        }

        private void OnDisable()
        {
            var mgr = AchievementManager.Instance;
            if (mgr != null)
            {
                mgr.OnRewardClaimed -= OnRewardClaimed;
                mgr.OnAchievementCompleted -= OnAchievementCompleted;
            }
        }

        private void OnRewardClaimed(string _) { Refresh(); }
        private void OnAchievementCompleted(string _, AchievementDef __) { Refresh(); }

        public void Refresh()
        {
            var mgr = AchievementManager.Instance;
            int count = mgr != null ? mgr.GetUnclaimedCount() : 0;

            // Skips the UI writes when the count is unchanged since the last Refresh.
            if (count == _lastCount) return;
            _lastCount = count;

            if (badgeRoot != null) badgeRoot.SetActive(count > 0);
            // Counts above 99 are capped in the text, so 150 shows "99+". The text is still
            // written at 0, even though the badge is hidden then.
            if (countText != null) countText.text = count > 99 ? "99+" : count.ToString();
        }
    }
}
