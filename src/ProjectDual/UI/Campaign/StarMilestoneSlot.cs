/*
 * Displays one star milestone: its required star count, a star icon whose sprite reflects the
 * claimed, locked or normal state, and a preview of its reward. Setup must run before any click,
 * because the click event forwards the milestone stored there. The button is interactable only
 * when the milestone can be claimed, and claimable icons pulse. PlayClaimAnimation switches to the
 * claimed sprite with a punch effect.
 */
using DG.Tweening;
using ProjectDual.Cards;
using ProjectDual.UI.Lobby;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Campaign
{
    public class StarMilestoneSlot : MonoBehaviour
    {
        [Header("Core")]
        [SerializeField] private Button button;
        [SerializeField] private Image starIcon;
        [SerializeField] private TextMeshProUGUI starsLabel;

        [Header("Reward Preview")]
        [Tooltip("보상 미리보기 슬롯 (RewardItemSlot 프리팹 인스턴스)")]
        [SerializeField] private RewardItemSlot rewardSlot;
        [Tooltip("RewardItemSlot 없을 때 직접 표시용")]
        [SerializeField] private TextMeshProUGUI rewardText;

        [Header("Star Sprites")]
        [SerializeField] private Sprite starLocked;
        [SerializeField] private Sprite starNormal;
        [SerializeField] private Sprite starClaimed;

        private StarMilestone _milestone;
        private bool _canClaim;

        /// <summary>
        /// Passes this slot along with its milestone, so the listener can animate the exact slot
        /// that was clicked.
        /// </summary>
        public event System.Action<StarMilestoneSlot, StarMilestone> OnClicked;

        private void Awake()
        {
            if (button != null) button.onClick.AddListener(HandleClick);
        }

        private void OnDestroy()
        {
            if (button != null) button.onClick.RemoveListener(HandleClick);
        }

        public void Setup(StarMilestone milestone, bool claimed, bool canClaim, bool locked)
        {
            _milestone = milestone;
            _canClaim = canClaim;

            if (starsLabel != null)
                starsLabel.text = milestone.requiredStars.ToString();

            if (starIcon != null)
            {
                // Claimed takes priority over locked, and locked over normal. A missing sprite
                // falls through to the next case, and if all three are missing, the previous
                // sprite stays.
                if (claimed && starClaimed != null)
                    starIcon.sprite = starClaimed;
                else if (locked && starLocked != null)
                    starIcon.sprite = starLocked;
                else if (starNormal != null)
                    starIcon.sprite = starNormal;
            }

            SetupRewardPreview(milestone.reward, claimed);

            if (starIcon != null)
            {
                // Kills any running tween and resets the scale first, so a pulse from an earlier
                // Setup does not continue or leave the icon enlarged.
                starIcon.transform.DOKill();
                starIcon.transform.localScale = Vector3.one;
                if (canClaim)
                {
                    // A loop count of -1 makes an endless yoyo between scale 1 and 1.15, taking
                    // half a second each way.
                    starIcon.transform.DOScale(1.15f, 0.5f)
                        .SetLoops(-1, LoopType.Yoyo)
                        .SetEase(Ease.InOutSine);
                }
            }

            if (button != null) button.interactable = canClaim;
        }

        public void PlayClaimAnimation()
        {
            if (starIcon != null)
            {
                // Stops the pulse before punching so that the two scale tweens do not fight.
                starIcon.transform.DOKill();
                starIcon.transform.localScale = Vector3.one;
                if (starClaimed != null) starIcon.sprite = starClaimed;
                starIcon.transform.DOPunchScale(Vector3.one * 0.3f, 0.4f, 6, 0.5f);
            }
        }

        private void SetupRewardPreview(RewardEntry reward, bool claimed)
        {
            if (reward == null) return;

            if (rewardSlot != null)
            {
                // Cards preview as a single item whatever their amount. Other reward types show
                // their stored amount.
                int displayAmount = reward.type == RewardType.Card ? 1 : reward.amount;
                rewardSlot.Setup(reward.type, displayAmount);

                CanvasGroup cg = rewardSlot.GetComponent<CanvasGroup>();
                if (cg != null) cg.alpha = claimed ? 0.5f : 1f;
                // The RewardItemSlot path takes precedence, and rewardText is used only when no
                // slot is assigned.
                return;
            }

            if (rewardText != null)
            {
                rewardText.text = FormatRewardAmount(reward);
                // Claimed rewards are dimmed to half alpha in both display paths.
                rewardText.color = claimed
                    ? new Color(1f, 1f, 1f, 0.5f)
                    : Color.white;
            }
        }

        private void HandleClick()
        {
            OnClicked?.Invoke(this, _milestone);
        }

        private string FormatRewardAmount(RewardEntry reward)
        {
            switch (reward.type)
            {
                case RewardType.Gold: return $"{reward.amount}G";
                case RewardType.Dust: return $"{reward.amount}D";
                case RewardType.Gems: return $"{reward.amount}";
                // Amounts of 1 or less all display as "x1".
                case RewardType.Pack: return reward.amount > 1 ? $"x{reward.amount}" : "x1";
                case RewardType.Card: return "Card";
                default: return reward.ToString();
            }
        }
    }
}
