/*
 * Shows one mail entry in a lobby list, with its title, a date or expiry label, state icons and a
 * tinted background, and reports clicks by mail Id. Setup binds a MailData and must run before the
 * other methods do anything, since UpdateIcons and UpdateBackground return early while no data is
 * bound. SetSelected and RefreshAfterClaim re-derive the visuals from the same bound data and the
 * selection flag, so the owner changes those and calls these methods rather than touching the
 * visuals directly.
 */
using System;
using DG.Tweening;
using ProjectDual.Backend;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Lobby
{
    public class MailItemView : MonoBehaviour
    {
        [Header("Content")]
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text dateText;

        [Header("State Indicators")]
        [SerializeField] private GameObject unreadDot;
        [SerializeField] private GameObject expiryIcon;
        [SerializeField] private GameObject claimedIcon;

        [Header("Background")]
        [SerializeField] private Image background;
        [SerializeField] private Color normalColor = new Color(0.22f, 0.24f, 0.30f);
        [SerializeField] private Color selectedColor = new Color(0.28f, 0.35f, 0.50f);
        [SerializeField] private Color claimedColor = new Color(0.18f, 0.18f, 0.22f);
        [SerializeField] private Color expiryColor = new Color(0.35f, 0.22f, 0.12f);

        [Header("Clickable")]
        [SerializeField] private Button selectButton;

        // ── State ───────────────────────────────────────────────
        private MailData _data;
        private bool _isSelected;

        public MailData Data => _data;
        public bool IsSelected => _isSelected;

        // ── Events ──────────────────────────────────────────────
        public event Action<string> OnSelected;

        // ── Setup ───────────────────────────────────────────────
        public void Setup(MailData mail)
        {
            _data = mail;
            // A freshly bound mail always starts unselected, even if the previous mail on this
            // view was selected.
            _isSelected = false;

            if (titleText != null)
                titleText.text = mail.Title;

            if (dateText != null)
                dateText.text = BuildDateString(mail);

            UpdateIcons();
            UpdateBackground();

            if (selectButton != null)
            {
                // Clearing the listeners first keeps a view that is set up again from raising
                // OnSelected more than once per click.
                selectButton.onClick.RemoveAllListeners();
                selectButton.onClick.AddListener(() =>
                {
                    // The lambda reads _data when clicked, so it reports the Id of the most
                    // recently bound mail.
                    OnSelected?.Invoke(_data.Id);
                });
            }
        }

        public void SetSelected(bool selected)
        {
            _isSelected = selected;
            UpdateBackground();
        }

        public void RefreshAfterClaim()
        {
            UpdateIcons();
            UpdateBackground();

            // Plays a short DOTween bounce as feedback after the icons and background already show
            // the claimed state.
            transform.DOPunchScale(Vector3.one * 0.04f, 0.25f, 4, 0.5f);
        }

        // ── Private ─────────────────────────────────────────────
        void UpdateIcons()
        {
            if (_data == null) return;

            if (unreadDot != null)
                unreadDot.SetActive(_data.CanClaim);
            if (expiryIcon != null)
                expiryIcon.SetActive(!_data.IsExpired && !_data.Claimed && _data.DaysUntilExpiry <= MailManager.EXPIRY_WARNING_DAYS);
            if (claimedIcon != null)
                claimedIcon.SetActive(_data.Claimed);
        }

        void UpdateBackground()
        {
            if (background == null || _data == null) return;

            // Priority is selected, then claimed, then expiring soon, then normal, so a claimed
            // mail near expiry still gets claimedColor.
            if (_isSelected)
                background.color = selectedColor;
            else if (_data.Claimed)
                background.color = claimedColor;
            else if (!_data.IsExpired && _data.DaysUntilExpiry <= MailManager.EXPIRY_WARNING_DAYS)
                background.color = expiryColor;
            else
                background.color = normalColor;
        }

        string BuildDateString(MailData mail)
        {
            if (mail.IsExpired) return Loc.Get("mail.expired");
            // Mail inside the warning window shows a countdown such as D-2 in orange instead of
            // its age.
            if (mail.DaysUntilExpiry <= MailManager.EXPIRY_WARNING_DAYS) return $"<color=#FF8844>D-{mail.DaysUntilExpiry}</color>";

            // CreatedAt is compared against UTC now. For example, 5.5 hours elapsed truncates to 5
            // for mail.hours_ago, and mail 45 days old falls through to a month/day date.
            var elapsed = DateTime.UtcNow - mail.CreatedAt;
            if (elapsed.TotalHours < 1) return Loc.Get("mail.just_now");
            if (elapsed.TotalHours < 24) return Loc.Format("mail.hours_ago", (int)elapsed.TotalHours);
            if (elapsed.TotalDays < 30) return Loc.Format("mail.days_ago", (int)elapsed.TotalDays);
            return mail.CreatedAt.ToString("MM/dd");
        }
    }
}
