/*
 * Draws campaign star progress as an animated fill bar above a row of milestone slots, and lets
 * the player claim a milestone reward by clicking its slot. Refresh reads the totals from the
 * campaign manager and passes each slot its milestone's state. Slot clicks come back to
 * HandleSlotClicked, which claims asynchronously, shows an optional reward popup, animates the
 * slot and refreshes. Refresh must run before clicks are handled, because it fills the cached
 * manager and star counts.
 */
using System;
using DG.Tweening;
using ProjectDual.Campaign;
using ProjectDual.Cards;
using ProjectDual.UI.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Campaign
{
    public class StarMilestoneBarUI : MonoBehaviour
    {
        [Header("Progress Bar")]
        [SerializeField] private Image progressFill;
        [SerializeField] private TextMeshProUGUI starsText;

        [Header("Milestone Slots (6개, 순서대로 Inspector에서 배치)")]
        [SerializeField] private StarMilestoneSlot[] slots;

        [Header("Reward Popup")]
        [Tooltip("보상 수령 시 표시할 팝업 (없으면 자동 수령만)")]
        [SerializeField] private RewardPopupController rewardPopup;

        [Header("Animation")]
        [SerializeField] private float fillDuration = 0.5f;

        private CampaignManager _cm;
        private int _currentStars;
        private int _maxStars;

        public void Refresh()
        {
            _cm = CampaignManager.Instance;
            if (_cm == null || _cm.Config == null) return;

            _currentStars = _cm.GetTotalStars();
            _maxStars = _cm.GetMaxStars();

            // Guards against division by zero when there are no stars to earn. For example, 12 of
            // 30 stars gives a fill of 0.4.
            float ratio = _maxStars > 0 ? (float)_currentStars / _maxStars : 0f;

            if (progressFill != null)
                progressFill.DOFillAmount(ratio, fillDuration).SetEase(Ease.OutQuad);

            if (starsText != null)
                starsText.text = $"★ {_currentStars} / {_maxStars}";

            RefreshSlots();
        }

        private void RefreshSlots()
        {
            if (slots == null || _cm?.Config?.StarMilestones == null)
                return;

            StarMilestone[] milestones = _cm.Config.StarMilestones;

            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null) continue;

                // Slots beyond the configured milestones are hidden, so with 6 slots and 4
                // milestones, slots 4 and 5 are turned off.
                if (i >= milestones.Length)
                {
                    slots[i].gameObject.SetActive(false);
                    continue;
                }

                StarMilestone milestone = milestones[i];
                bool claimed = _cm.IsMilestoneClaimed(milestone.requiredStars);
                bool canClaim = _cm.CanClaimMilestone(milestone.requiredStars);
                // Locked comes from the cached star total, separately from the manager's
                // claimability check.
                bool locked = _currentStars < milestone.requiredStars;

                slots[i].Setup(milestone, claimed, canClaim, locked);
                // Removing the handler before adding it keeps exactly one subscription per slot
                // across repeated Refresh calls.
                slots[i].OnClicked -= HandleSlotClicked;
                slots[i].OnClicked += HandleSlotClicked;
                slots[i].gameObject.SetActive(true);
            }
        }

        private async void HandleSlotClicked(StarMilestoneSlot slot, StarMilestone milestone)
        {
            if (_cm == null || milestone == null) return;
            // Rechecks claimability when the click happens instead of trusting the state passed to
            // the slot at setup.
            if (!_cm.CanClaimMilestone(milestone.requiredStars)) return;

            bool success = await _cm.ClaimMilestoneAsync(milestone);
            if (success)
            {
                if (rewardPopup != null)
                {
                    var rewards = new RewardEntry[] { milestone.reward };
                    string title = $"★{milestone.requiredStars} {Loc.Get("campaign.milestone.claimed")}";
                    rewardPopup.ShowWithRewards(rewards, title);
                }

                slot.PlayClaimAnimation();
                // Refreshes after the claim so that the bar and every slot show the claimed state.
                Refresh();
            }
        }

        /// <summary>
        /// Drops the slot subscriptions while disabled. The next Refresh adds them again.
        /// </summary>
        private void OnDisable()
        {
            if (slots == null) return;
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] != null)
                    slots[i].OnClicked -= HandleSlotClicked;
            }
        }
    }
}
