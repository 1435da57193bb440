using System;
using ProjectDual.UI.Lobby;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Common
{
    /// <summary>
    /// Standalone reward card view for reward modals.
    ///
    /// Contract:
    ///   - Setup(RewardItemInfo) populates icon, amount label, click callback
    ///   - OnClicked fires with this view when the user taps
    /// </summary>
    public class RewardButtonView : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private Image iconImage;
        [SerializeField] private TMP_Text amountText;
        [SerializeField] private Button button;

        /// <summary>
        /// Callback fired when the user taps this reward slot.
        /// </summary>
        public event Action<RewardButtonView> OnClicked;

        /// <summary>
        /// The reward info bound to this view. Useful for catching click and then calling claim APIs with the type/id/amount.
        /// </summary>
        public RewardItemInfo Info { get; private set; }

        /// <summary>
        /// Populate this reward slot with the given reward info.
        /// </summary>
        public void Setup(RewardItemInfo info)
        {
            Info = info;

            // Without an icon in info, the sprite from an earlier Setup stays in place.
            if (iconImage != null && info.Icon != null)
                iconImage.sprite = info.Icon;

            if (amountText != null)
                amountText.text = info.Amount > 1 ? $"x{info.Amount:N0}" : "";

            if (button != null)
            {
                // Setup can run again on the same view; clearing first leaves exactly one
                // listener, which also drops any listeners added to this button elsewhere.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => OnClicked?.Invoke(this));
            }
        }

        private void OnDestroy()
        {
            button?.onClick.RemoveAllListeners();
        }
    }
}
