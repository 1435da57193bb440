/*
 * Drives a pop-up panel used during battle that lets the player adjust music and sound-effect
 * volume and, depending on the mode passed to Show, ask for one of three exit actions. Show fades
 * and scales the panel in, shows the one action button that matches the mode, and loads current
 * values from the audio manager without echoing them back. Slider and toggle callbacks then write
 * changes straight to the audio manager. An action button opens a confirm dialog that records a
 * pending action; Yes closes the panel at once and raises the matching event, while No, Hide and
 * Show clear the pending action.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// Battle settings panel.
    /// Contains BGM/SFX volume controls and battle-specific actions.
    /// </summary>
    public class BattleSettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Passed to Show; each value makes exactly one of the surrender, campaign-forfeit and
        /// leave buttons visible and hides the other two.
        /// </summary>
        public enum BattleMode
        {
            PvP,
            Campaign,
            SinglePlayer
        }

        [Header("Panel")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform contentPanel;
        [SerializeField] private Button backgroundButton;
        [SerializeField] private Button closeButton;

        [Header("Audio - BGM")]
        [SerializeField] private TMP_Text bgmLabel;
        [SerializeField] private Slider bgmSlider;
        [SerializeField] private TMP_Text bgmValueText;
        [SerializeField] private Toggle bgmMuteToggle;

        [Header("Audio - SFX")]
        [SerializeField] private TMP_Text sfxLabel;
        [SerializeField] private Slider sfxSlider;
        [SerializeField] private TMP_Text sfxValueText;
        [SerializeField] private Toggle sfxMuteToggle;

        [Header("Action Buttons")]
        [SerializeField] private Button surrenderButton;
        [SerializeField] private TMP_Text surrenderButtonText;
        [SerializeField] private Button campaignForfeitButton;
        [SerializeField] private TMP_Text campaignForfeitButtonText;
        [SerializeField] private Button leaveButton;
        [SerializeField] private TMP_Text leaveButtonText;

        [Header("Confirm Dialog")]
        [SerializeField] private GameObject confirmOverlay;
        [SerializeField] private GameObject confirmDialog;
        [SerializeField] private TMP_Text confirmMessageText;
        [SerializeField] private Button confirmYesButton;
        [SerializeField] private TMP_Text confirmYesText;
        [SerializeField] private Button confirmNoButton;
        [SerializeField] private TMP_Text confirmNoText;

        /// <summary>
        /// fadeDuration is the fade-in and scale-in time in seconds; Hide fades out in half of it,
        /// so the default 0.2 gives a 0.1 second fade-out.
        /// </summary>
        [Header("Animation")]
        [SerializeField] private float fadeDuration = 0.2f;

        /// <summary>
        /// Set by Show and cleared by Hide or a confirmed action; while true a second Show is
        /// ignored, and while false Hide does nothing.
        /// </summary>
        private bool _isShowing;
        private BattleMode _currentMode;
        /// <summary>
        /// Action that the confirm dialog's Yes button will carry out; reset to None whenever the
        /// dialog is hidden, so Yes with no dialog open raises no event.
        /// </summary>
        private PendingAction _pendingAction = PendingAction.None;

        /// <summary>Fired when surrender is confirmed (PvP mode).</summary>
        public event System.Action OnSurrenderConfirmed;

        /// <summary>Fired when campaign forfeit is confirmed (Campaign mode).</summary>
        public event System.Action OnCampaignForfeitConfirmed;

        /// <summary>Fired when leave battle is confirmed (SinglePlayer mode).</summary>
        public event System.Action OnLeaveConfirmed;

        /// <summary>
        /// Tracks which confirm flow is open; None means no dialog, and each other value maps onto
        /// one of the three public events.
        /// </summary>
        private enum PendingAction
        {
            None,
            Surrender,
            CampaignForfeit,
            Leave
        }

        private void Awake()
        {
            // Both the background button and the close button run the animated Hide.
            backgroundButton?.onClick.AddListener(Hide);
            closeButton?.onClick.AddListener(Hide);

            // BGM slider setup
            if (bgmSlider != null)
            {
                // The 0 to 1 range matches the volume values read from the audio manager and the
                // percent text, which multiplies by 100.
                bgmSlider.minValue = 0f;
                bgmSlider.maxValue = 1f;
                bgmSlider.onValueChanged.AddListener(OnBGMSliderChanged);
            }

            // SFX slider setup
            if (sfxSlider != null)
            {
                sfxSlider.minValue = 0f;
                sfxSlider.maxValue = 1f;
                sfxSlider.onValueChanged.AddListener(OnSFXSliderChanged);
            }

            // Mute toggles
            if (bgmMuteToggle != null)
                bgmMuteToggle.onValueChanged.AddListener(OnBGMMuteChanged);
            if (sfxMuteToggle != null)
                sfxMuteToggle.onValueChanged.AddListener(OnSFXMuteChanged);

            // Action buttons
            surrenderButton?.onClick.AddListener(OnSurrenderClicked);
            campaignForfeitButton?.onClick.AddListener(OnCampaignForfeitClicked);
            leaveButton?.onClick.AddListener(OnLeaveClicked);

            // Confirm dialog
            confirmYesButton?.onClick.AddListener(OnConfirmYes);
            confirmNoButton?.onClick.AddListener(HideConfirmDialog);

            // The panel starts closed, with the confirm dialog hidden and the object inactive, so
            // it is only visible after Show.
            HideConfirmDialog();
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Kills tweens on both targets so a running fade-out cannot invoke its completion
            // callback, which deactivates this object, after destruction.
            DOTween.Kill(canvasGroup);
            DOTween.Kill(contentPanel);
        }

        /// <summary>Show the battle settings panel with mode-appropriate buttons.</summary>
        public void Show(BattleMode mode)
        {
            // Repeated Show calls while open are ignored, so the mode chosen by the first call
            // stays until the panel closes.
            if (_isShowing) return;
            _isShowing = true;
            _currentMode = mode;

            // Hide and a confirmed action leave the object inactive, so it must be reactivated
            // here to be seen.
            gameObject.SetActive(true);

            // Show/hide mode-specific buttons
            if (surrenderButton != null)
                surrenderButton.gameObject.SetActive(mode == BattleMode.PvP);
            if (campaignForfeitButton != null)
                campaignForfeitButton.gameObject.SetActive(mode == BattleMode.Campaign);
            if (leaveButton != null)
                leaveButton.gameObject.SetActive(mode == BattleMode.SinglePlayer);

            RefreshLocaleTexts();
            RefreshAudioSection();
            // Clears any confirm dialog and pending action left over from a previous opening.
            HideConfirmDialog();

            if (canvasGroup != null)
            {
                // Alpha restarts at 0 so the fade always begins from transparent, and input is
                // re-enabled because Hide turned it off.
                canvasGroup.DOKill();
                canvasGroup.alpha = 0f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
                canvasGroup.DOFade(1f, fadeDuration);
            }

            if (contentPanel != null)
            {
                // Starts at 90% size and grows to full size over the same duration as the fade;
                // the OutBack ease overshoots slightly past 1 before settling.
                contentPanel.localScale = Vector3.one * 0.9f;
                contentPanel.DOScale(1f, fadeDuration).SetEase(Ease.OutBack);
            }
        }

        /// <summary>Hide the panel with fade animation.</summary>
        public void Hide()
        {
            // Clears _isShowing before the fade completes, so a Show during the fade-out starts a
            // new fade-in after killing the old fade, which then never deactivates the object.
            if (!_isShowing) return;
            _isShowing = false;
            HideConfirmDialog();

            if (canvasGroup != null)
            {
                // Input is blocked at once so clicks during the fade-out cannot reach the panel's
                // buttons.
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
                canvasGroup.DOFade(0f, fadeDuration * 0.5f).OnComplete(() =>
                {
                    gameObject.SetActive(false);
                });
            }
            else
            {
                // Without a canvas group there is nothing to fade, so the panel closes
                // immediately.
                gameObject.SetActive(false);
            }
        }

        /// <summary>Whether the panel is currently showing.</summary>
        public bool IsShowing => _isShowing;

        #region Locale

        /// <summary>
        /// Re-read on every Show so labels follow the current language; the confirm message and Yes
        /// text are set in ShowConfirmDialog instead, since they depend on the chosen action.
        /// </summary>
        private void RefreshLocaleTexts()
        {
            if (bgmLabel != null)
                bgmLabel.text = Loc.Get("settings.sound.bgm");
            if (sfxLabel != null)
                sfxLabel.text = Loc.Get("settings.sound.sfx");
            if (surrenderButtonText != null)
                surrenderButtonText.text = Loc.Get("battle.settings.surrender");
            if (campaignForfeitButtonText != null)
                campaignForfeitButtonText.text = Loc.Get("battle.settings.campaign_forfeit");
            if (leaveButtonText != null)
                leaveButtonText.text = Loc.Get("battle.settings.leave");
            if (confirmNoText != null)
                confirmNoText.text = Loc.Get("common.cancel");
        }

        #endregion

        #region Audio

        private void RefreshAudioSection()
        {
            var audio = Audio.AudioManager.Instance;
            // With no audio manager the controls keep whatever values they last had.
            if (audio == null) return;

            if (bgmSlider != null)
            {
                // The WithoutNotify setters keep the listeners added in Awake from firing, which
                // would otherwise write the loaded values straight back to the audio manager.
                bgmSlider.SetValueWithoutNotify(audio.BGMVolume);
                UpdateBGMValueText(audio.BGMVolume);
            }
            if (sfxSlider != null)
            {
                sfxSlider.SetValueWithoutNotify(audio.SFXVolume);
                UpdateSFXValueText(audio.SFXVolume);
            }
            // The toggles show sound as on, so they take the inverse of the muted flag: a muted
            // track turns its toggle off.
            if (bgmMuteToggle != null)
                bgmMuteToggle.SetIsOnWithoutNotify(!audio.IsBGMMuted);
            if (sfxMuteToggle != null)
                sfxMuteToggle.SetIsOnWithoutNotify(!audio.IsSFXMuted);
        }

        private void OnBGMSliderChanged(float value)
        {
            // Applied live while dragging; if there is no audio manager the call is skipped but
            // the percent text still updates.
            Audio.AudioManager.Instance?.SetBGMVolume(value);
            UpdateBGMValueText(value);
        }

        private void OnSFXSliderChanged(float value)
        {
            Audio.AudioManager.Instance?.SetSFXVolume(value);
            UpdateSFXValueText(value);
        }

        private void OnBGMMuteChanged(bool isOn)
        {
            // Toggle is ON = unmuted, OFF = muted
            Audio.AudioManager.Instance?.SetBGMMuted(!isOn);
        }

        private void OnSFXMuteChanged(bool isOn)
        {
            // Same inversion as the BGM toggle: toggle on means not muted.
            Audio.AudioManager.Instance?.SetSFXMuted(!isOn);
        }

        private void UpdateBGMValueText(float value)
        {
            // Shows the 0 to 1 volume as a whole percent: 0.456 gives 45.6, rounded to 46,
            // displayed as 46%.
            if (bgmValueText != null)
                bgmValueText.text = $"{Mathf.RoundToInt(value * 100f)}%";
        }

        private void UpdateSFXValueText(float value)
        {
            if (sfxValueText != null)
                sfxValueText.text = $"{Mathf.RoundToInt(value * 100f)}%";
        }

        #endregion

        #region Confirm Dialog

        /// <summary>
        /// Each action button only opens the confirm dialog; no event is raised until Yes is
        /// pressed.
        /// </summary>
        private void OnSurrenderClicked()
        {
            ShowConfirmDialog(PendingAction.Surrender);
        }

        private void OnCampaignForfeitClicked()
        {
            ShowConfirmDialog(PendingAction.CampaignForfeit);
        }

        private void OnLeaveClicked()
        {
            ShowConfirmDialog(PendingAction.Leave);
        }

        private void ShowConfirmDialog(PendingAction action)
        {
            // Stored so OnConfirmYes knows which event to raise.
            _pendingAction = action;

            if (confirmOverlay != null)
                confirmOverlay.SetActive(true);
            if (confirmDialog != null)
                confirmDialog.SetActive(true);

            // The Yes button reuses the action button's label, so the confirmation reads the same
            // as the button that opened it.
            switch (action)
            {
                case PendingAction.Surrender:
                    if (confirmMessageText != null)
                        confirmMessageText.text = Loc.Get("battle.settings.surrender_confirm");
                    if (confirmYesText != null)
                        confirmYesText.text = Loc.Get("battle.settings.surrender");
                    break;
                case PendingAction.CampaignForfeit:
                    if (confirmMessageText != null)
                        confirmMessageText.text = Loc.Get("battle.settings.campaign_forfeit_confirm");
                    if (confirmYesText != null)
                        confirmYesText.text = Loc.Get("battle.settings.campaign_forfeit");
                    break;
                case PendingAction.Leave:
                    if (confirmMessageText != null)
                        confirmMessageText.text = Loc.Get("battle.settings.leave_confirm");
                    if (confirmYesText != null)
                        confirmYesText.text = Loc.Get("battle.settings.leave");
                    break;
                // Reached only with None: the message is blanked and Yes gets a generic label.
                default:
                    if (confirmMessageText != null)
                        confirmMessageText.text = "";
                    if (confirmYesText != null)
                        confirmYesText.text = Loc.Get("common.confirm");
                    break;
            }
        }

        private void HideConfirmDialog()
        {
            // Also cancels the pending action, so after the panel closes or No is pressed, a later
            // Yes cannot raise an event.
            _pendingAction = PendingAction.None;
            if (confirmOverlay != null)
                confirmOverlay.SetActive(false);
            if (confirmDialog != null)
                confirmDialog.SetActive(false);
        }

        private void OnConfirmYes()
        {
            // Copied first because HideConfirmDialog resets _pendingAction to None; switching on
            // the field afterwards would raise no event.
            var action = _pendingAction;
            HideConfirmDialog();

            // Closes instantly without the Hide fade, clearing _isShowing so a later Show can
            // reopen the panel; the event below fires after the panel is already inactive.
            _isShowing = false;
            gameObject.SetActive(false);

            // None matches no case, so Yes without a pending action just closes the panel.
            switch (action)
            {
                case PendingAction.Surrender:
                    Debug.Log("[BattleSettings] Surrender confirmed");
                    OnSurrenderConfirmed?.Invoke();
                    break;
                case PendingAction.CampaignForfeit:
                    Debug.Log("[BattleSettings] Campaign forfeit confirmed");
                    OnCampaignForfeitConfirmed?.Invoke();
                    break;
                case PendingAction.Leave:
                    Debug.Log("[BattleSettings] Leave confirmed");
                    OnLeaveConfirmed?.Invoke();
                    break;
            }
        }

        #endregion
    }
}
