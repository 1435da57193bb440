/*
 * Shows a modal summary of surplus cards in three rarity tiers, with dust per tier and totals. On
 * confirm it asks the user data manager to disenchant all extras, then swaps the breakdown for a
 * result view. Show stores the preview, rebuilds every label from it, then plays the fade and
 * scale-in. Hide either deactivates at once or fades out and raises the closed event. The
 * _isProcessing flag is shared by the confirm and cancel handlers, so neither acts while a
 * disenchant request is pending.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using DG.Tweening;
using ProjectDual.Backend;

namespace ProjectDual.UI.DeckBuilder
{
    /// <summary>
    /// Panel that displays a breakdown of extra cards per rarity and allows batch disenchant.
    /// </summary>
    public class BulkDisenchantPanel : MonoBehaviour
    {
        [Header("Panel")]
        [SerializeField] private CanvasGroup canvasGroup;
        /// <summary>
        /// Scaled up from 0.8 to full size each time the panel is shown.
        /// </summary>
        [SerializeField] private RectTransform contentPanel;
        /// <summary>
        /// Clicking outside the content acts like cancel, because it shares the cancel handler.
        /// </summary>
        [SerializeField] private Button backgroundButton;

        [Header("Header")]
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text descriptionText;

        [Header("Rarity Rows")]
        [SerializeField] private GameObject commonRow;
        [SerializeField] private TMP_Text commonCountText;
        [SerializeField] private TMP_Text commonDustText;

        [SerializeField] private GameObject rareRow;
        [SerializeField] private TMP_Text rareCountText;
        [SerializeField] private TMP_Text rareDustText;

        [SerializeField] private GameObject epicRow;
        [SerializeField] private TMP_Text epicCountText;
        [SerializeField] private TMP_Text epicDustText;

        [Header("Total")]
        [SerializeField] private TMP_Text totalCountText;
        [SerializeField] private TMP_Text totalDustText;

        [Header("Buttons")]
        [SerializeField] private Button confirmButton;
        [SerializeField] private TMP_Text confirmButtonText;
        [SerializeField] private Button cancelButton;
        /// <summary>
        /// Reads as cancel before a disenchant and as confirm once the result view is shown.
        /// </summary>
        [SerializeField] private TMP_Text cancelButtonText;
        [SerializeField] private Button closeButton;

        [Header("Result Display")]
        [SerializeField] private GameObject resultContainer;
        [SerializeField] private TMP_Text resultText;

        [Header("Animation")]
        [SerializeField] private float fadeInDuration = 0.2f;
        [SerializeField] private float scaleInDuration = 0.25f;

        [Header("Rarity Colors")]
        [SerializeField] private Color commonColor = new Color(0.6f, 0.6f, 0.6f);
        [SerializeField] private Color rareColor = new Color(0.2f, 0.5f, 1f);
        [SerializeField] private Color epicColor = new Color(0.6f, 0.2f, 0.8f);
        [SerializeField] private Color dustColor = new Color(0.4f, 0.8f, 1f);

        // State
        private BulkDisenchantPreview _preview;
        private bool _isShowing = false;
        /// <summary>
        /// True from a confirm click until the awaited disenchant returns; it blocks both cancel
        /// and a repeat confirm.
        /// </summary>
        private bool _isProcessing = false;

        // Events
        public event System.Action<int, int> OnDisenchanted; // (count, dust)
        /// <summary>
        /// Raised only on the animated hide path; Hide(immediate: true) deactivates without raising
        /// it.
        /// </summary>
        public event System.Action OnPanelClosed;

        private void Awake()
        {
            SetupButtons();
            // Immediate hide deactivates the panel without raising OnPanelClosed, so no listener
            // hears a close at startup.
            Hide(immediate: true);
        }

        private void SetupButtons()
        {
            // Background, close and cancel all route through one handler, so all three are blocked
            // while processing.
            backgroundButton?.onClick.AddListener(OnCancelClicked);
            closeButton?.onClick.AddListener(OnCancelClicked);
            cancelButton?.onClick.AddListener(OnCancelClicked);
            confirmButton?.onClick.AddListener(OnConfirmClicked);
        }

        /// <summary>
        /// Show the panel with all-extras data.
        /// </summary>
        public void Show(BulkDisenchantPreview preview)
        {
            _preview = preview;
            // The refresh below reactivates the confirm button and restores the button texts
            // after a successful disenchant.
            _isProcessing = false;

            // Labels are rebuilt before the animation starts, so the first visible frame already
            // shows the new numbers.
            RefreshDisplay();
            ShowAnimation();
        }

        /// <summary>
        /// Hide the panel.
        /// </summary>
        public void Hide(bool immediate = false)
        {
            if (immediate)
            {
                gameObject.SetActive(false);
                _isShowing = false;
            }
            else
            {
                HideAnimation();
            }
        }

        #region Display

        /// <summary>
        /// Rebuilds every label from _preview and undoes the changes made by ShowResult: it
        /// reactivates confirm, resets both button texts, re-evaluates the rarity rows and hides
        /// the result container.
        /// </summary>
        private void RefreshDisplay()
        {
            if (titleText != null)
                titleText.text = Loc.Get("bulk.title");

            if (descriptionText != null)
                descriptionText.text = Loc.Get("bulk.description");

            SetupRarityRow(commonRow, commonCountText, commonDustText,
                Loc.Get("rarity.common"), _preview.CommonCount, _preview.CommonDust, commonColor);
            SetupRarityRow(rareRow, rareCountText, rareDustText,
                Loc.Get("rarity.rare"), _preview.RareCount, _preview.RareDust, rareColor);
            SetupRarityRow(epicRow, epicCountText, epicDustText,
                Loc.Get("rarity.epic"), _preview.EpicCount, _preview.EpicDust, epicColor);

            if (totalCountText != null)
                totalCountText.text = Loc.Format("bulk.total_count", _preview.TotalCount);

            if (totalDustText != null)
            {
                totalDustText.text = $"+{_preview.TotalDust} Dust";
                totalDustText.color = dustColor;
            }

            if (confirmButton != null)
            {
                confirmButton.gameObject.SetActive(true);
                // With no extras the confirm button stays visible but disabled; OnConfirmClicked
                // checks HasExtras again.
                confirmButton.interactable = _preview.HasExtras;
            }

            if (confirmButtonText != null)
                confirmButtonText.text = Loc.Format("bulk.confirm_btn", _preview.TotalDust);

            if (cancelButtonText != null)
                cancelButtonText.text = Loc.Get("common.cancel");

            // Result container hidden initially
            if (resultContainer != null)
                resultContainer.SetActive(false);
        }

        private void SetupRarityRow(GameObject row, TMP_Text countText, TMP_Text dustText,
            string rarityName, int count, int dust, Color color)
        {
            if (row == null) return;

            // A count of zero or less hides the row; for example, a rare count of 0 hides the rare
            // row and leaves its texts untouched.
            bool show = count > 0;
            row.SetActive(show);

            if (!show) return;

            if (countText != null)
            {
                // For a localized name of Rare and a count of 3, this gives "Rare x3".
                countText.text = $"{rarityName} x{count}";
                countText.color = color;
            }

            if (dustText != null)
            {
                // Dust labels use the shared dust color rather than the rarity color.
                dustText.text = $"+{dust}";
                dustText.color = dustColor;
            }
        }

        /// <summary>
        /// Switches to the post-disenchant view. Confirm is removed, cancel is relabelled as the
        /// way to close, the breakdown rows are hidden, and the totals show the count and dust the
        /// manager returned.
        /// </summary>
        private void ShowResult(int count, int dust)
        {
            // Hide confirm button
            if (confirmButton != null)
                confirmButton.gameObject.SetActive(false);

            if (cancelButtonText != null)
                cancelButtonText.text = Loc.Get("common.confirm");

            // Show result message
            if (resultContainer != null)
            {
                resultContainer.SetActive(true);
                if (resultText != null)
                {
                    resultText.text = Loc.Format("bulk.result", dust);
                    resultText.color = dustColor;
                }
            }

            // Hide row breakdowns
            if (commonRow != null) commonRow.SetActive(false);
            if (rareRow != null) rareRow.SetActive(false);
            if (epicRow != null) epicRow.SetActive(false);

            if (totalCountText != null)
                totalCountText.text = Loc.Format("bulk.result_count", count);

            if (totalDustText != null)
            {
                totalDustText.text = Loc.Format("bulk.result_dust", dust);
                totalDustText.color = dustColor;
            }
        }

        #endregion

        #region Event Handlers

        private void OnCancelClicked()
        {
            // Ignored while a request is pending, so the panel cannot close mid-request.
            if (_isProcessing) return;
            Hide();
        }

        /// <summary>
        /// Disables both buttons and shows the processing text, then awaits
        /// DisenchantAllExtrasAsync. Afterwards only cancel is re-enabled; confirm ends up hidden
        /// by the result view or showing the nothing message.
        /// </summary>
        private async void OnConfirmClicked()
        {
            if (_isProcessing) return;
            if (!_preview.HasExtras) return;

            _isProcessing = true;

            if (confirmButton != null) confirmButton.interactable = false;
            if (cancelButton != null) cancelButton.interactable = false;

            if (confirmButtonText != null)
                confirmButtonText.text = Loc.Get("bulk.processing");

            var manager = UserDataManager.Instance;
            if (manager == null)
            {
                _isProcessing = false;
                return;
            }

            var (count, dust) = await manager.DisenchantAllExtrasAsync();

            // Cleared before the UI update, so cancel and close work again once the result is
            // shown.
            _isProcessing = false;

            if (cancelButton != null) cancelButton.interactable = true;

            // A zero count leaves the breakdown visible, swaps the confirm text to the nothing
            // message and raises no event.
            if (count > 0)
            {
                ShowResult(count, dust);
                OnDisenchanted?.Invoke(count, dust);
                Debug.Log(Loc.Format("bulk.result_count", count) +
                          Loc.Format("bulk.result_dust", dust));
            }
            else
            {
                if (confirmButtonText != null)
                    confirmButtonText.text = Loc.Get("bulk.nothing");
            }
        }

        #endregion

        #region Animation

        private void ShowAnimation()
        {
            gameObject.SetActive(true);
            _isShowing = true;

            if (canvasGroup != null)
            {
                // Alpha is reset to 0 first, so every Show restarts the fade from transparent.
                canvasGroup.alpha = 0f;
                canvasGroup.DOFade(1f, fadeInDuration);
            }

            if (contentPanel != null)
            {
                contentPanel.localScale = Vector3.one * 0.8f;
                // OutBack overshoots slightly past full size before settling at 1.
                contentPanel.DOScale(1f, scaleInDuration)
                    .SetEase(Ease.OutBack);
            }
        }

        private void HideAnimation()
        {
            // Cleared at once, before the fade-out finishes.
            _isShowing = false;

            if (canvasGroup != null)
            {
                // Deactivation and OnPanelClosed wait until the fade completes.
                canvasGroup.DOFade(0f, fadeInDuration * 0.5f).OnComplete(() =>
                {
                    gameObject.SetActive(false);
                    OnPanelClosed?.Invoke();
                });
            }
            else
            {
                // Without a canvas group, the panel closes and reports the close in the same
                // frame.
                gameObject.SetActive(false);
                OnPanelClosed?.Invoke();
            }
        }

        #endregion
    }
}
