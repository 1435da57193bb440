/*
 * Drives the mailbox screen: Show activates the panel, awaits a MailManager refresh, rebuilds one
 * MailItemView per visible mail and selects the first. Selecting an item fills the right-hand
 * detail area and marks that mail read. The single-claim and claim-all handlers call MailManager,
 * then update the affected views, the claim buttons, the title count and the reward popup. The
 * three private fields hold the shared state: the live item views, the selected mail id and a busy
 * flag. While the panel is enabled, MailManager's OnMailListUpdated event also rebuilds the list.
 */
using System;
using System.Collections.Generic;
using ProjectDual.Audio;
using ProjectDual.Backend;
using ProjectDual.UI.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Lobby
{
    /// <summary>
    /// 우편함 패널 — 펜슬바니아 스타일 좌우 분할 레이아웃.
    /// 좌측: 우편목록 스크롤뷰 (MailItemView).
    /// 우측: 선택 우편 상세 (제목, 내용, 보상 + 하단: 내용물보상받기 + 전체보상받기 + 닫기).
    /// 보상 수령 시 RewardPopupController로 전체 보상 그리드 표시.
    /// </summary>
    public class MailboxPanel : MonoBehaviour
    {
        [Header("Left — Mail List")]
        [SerializeField] private Transform mailListContent;
        [SerializeField] private MailItemView mailItemPrefab;
        [SerializeField] private GameObject emptyNotice;
        [SerializeField] private GameObject loadingIndicator;

        [Header("Right — Mail Content")]
        [SerializeField] private TMP_Text detailTitleText;
        [SerializeField] private TMP_Text detailBodyText;
        [SerializeField] private TMP_Text detailDateText;
        [SerializeField] private TMP_Text detailTypeText;

        [Header("Right — Reward Preview")]
        [Tooltip("보상 아이콘 인라인 표시.\n클릭 → RewardPopupController.ShowDetailOnly()")]
        [SerializeField] private RewardPreviewGroup rewardPreview;

        [Header("Right — Claim Button")]
        [SerializeField] private Button claimButton;
        [SerializeField] private TMP_Text claimButtonText;

        [Header("Bottom Bar")]
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private Button claimAllButton;
        [SerializeField] private TMP_Text claimAllButtonText;
        [SerializeField] private Button closeButton;

        [Header("Reward Popup")]
        [Tooltip("수령 완료 시 전체 보상 그리드 팝업 표시용")]
        [SerializeField] private RewardPopupController rewardPopup;

        [Header("Settings")]
        [SerializeField] private bool logStatus = true;

        /// <summary>
        /// One entry per mail currently shown, in MailList order; Show selects index 0, and every
        /// lookup by mail id searches this list.
        /// </summary>
        private readonly List<MailItemView> _itemViews = new();
        /// <summary>
        /// Null means nothing is selected. RebuildList keeps this id so the highlight survives a
        /// rebuild.
        /// </summary>
        private string _selectedMailId;
        /// <summary>
        /// Shared by both claim handlers, so neither can start while the other is awaiting the
        /// backend.
        /// </summary>
        private bool _isProcessing;

        // ═══════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════

        private void OnEnable()
        {
            // Listeners are added on enable and removed on disable, so toggling the panel never
            // stacks duplicate handlers.
            closeButton?.onClick.AddListener(Hide);
            claimAllButton?.onClick.AddListener(OnClickClaimAll);
            claimButton?.onClick.AddListener(OnClickClaim);

            var mm = MailManager.Instance;
            // Subscribes only if MailManager exists at enable time. Otherwise list updates are not
            // heard until the next enable.
            if (mm != null) mm.OnMailListUpdated += RebuildList;
        }

        private void OnDisable()
        {
            closeButton?.onClick.RemoveListener(Hide);
            claimAllButton?.onClick.RemoveListener(OnClickClaimAll);
            claimButton?.onClick.RemoveListener(OnClickClaim);

            var mm = MailManager.Instance;
            if (mm != null) mm.OnMailListUpdated -= RebuildList;
        }

        // ═══════════════════════════════════════════════════
        // SHOW / HIDE
        // ═══════════════════════════════════════════════════

        public async void Show()
        {
            // If the panel was inactive, activating it runs OnEnable first, so buttons and the
            // list event are hooked before the refresh starts.
            gameObject.SetActive(true);
            // Clearing the old selection and detail keeps the previous mail from showing while the
            // refresh is pending.
            _selectedMailId = null;
            ClearDetailContent();
            SetLoading(true);

            var mm = MailManager.Instance;
            if (mm != null)
            {
                // The list content is hidden during this await. RebuildList runs below whether or
                // not the refresh raises OnMailListUpdated.
                await mm.RefreshAsync();
            }

            SetLoading(false);
            RebuildList();

            // 첫 번째 우편 자동 선택
            if (_itemViews.Count > 0)
            {
                // Selects by the first visible view's id, so a mail that is both expired and
                // claimed can never be auto-selected.
                SelectMail(_itemViews[0].Data.Id);
            }
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        // ═══════════════════════════════════════════════════
        // LIST REBUILD
        // ═══════════════════════════════════════════════════

        private void RebuildList()
        {
            // Clear existing items
            foreach (var view in _itemViews)
            {
                // Destroyed Unity objects compare equal to null. The handler is detached before
                // destruction so an old view cannot call back.
                if (view != null)
                {
                    view.OnSelected -= OnItemSelected;
                    Destroy(view.gameObject);
                }
            }
            _itemViews.Clear();

            var mm = MailManager.Instance;
            if (mm == null) return;

            var mails = mm.MailList;

            // Uses the raw MailList count, taken before the expired-and-claimed filter below.
            if (emptyNotice != null)
                emptyNotice.SetActive(mails.Count == 0);

            // Create item views
            foreach (var mail in mails)
            {
                // 수령완료 + 만료된 우편은 목록에서 숨김 (만료됐더라도 미수령이면 표시)
                if (mail.IsExpired && mail.Claimed) continue;

                // Each view is parented under the scroll content, so list order follows MailList
                // order.
                var view = Instantiate(mailItemPrefab, mailListContent);
                view.Setup(mail);
                view.OnSelected += OnItemSelected;
                _itemViews.Add(view);
            }

            // 선택 상태 유지
            if (_selectedMailId != null)
            {
                // Only the highlight is restored here, and the detail text is left as it was. If
                // the selected mail was filtered out, the detail is cleared but the id is kept.
                var selected = _itemViews.Find(v => v.Data?.Id == _selectedMailId);
                if (selected != null)
                    selected.SetSelected(true);
                else
                    ClearDetailContent();
            }

            UpdateTitle(mm);
            UpdateClaimAllButton(mm);
        }

        private void OnItemSelected(string mailId)
        {
            SelectMail(mailId);
        }

        private void SelectMail(string mailId)
        {
            // The id is stored first so later rebuilds and claims act on this mail.
            _selectedMailId = mailId;

            foreach (var view in _itemViews)
                view.SetSelected(view.Data?.Id == mailId);

            var selectedView = _itemViews.Find(v => v.Data?.Id == mailId);
            if (selectedView != null)
            {
                // Detail is filled from the view's own MailData, the same object the claim
                // handlers read.
                ShowMailContent(selectedView.Data);

                // 읽음 표시
                var mm = MailManager.Instance;
                // MarkAsReadAsync is not awaited, so selection finishes immediately. The call is
                // skipped for mail already flagged Read.
                if (mm != null && !selectedView.Data.Read)
                    mm.MarkAsReadAsync(mailId);
            }
            else
            {
                ClearDetailContent();
            }
        }

        // ═══════════════════════════════════════════════════
        // DETAIL PANEL (RIGHT)
        // ═══════════════════════════════════════════════════

        private void ClearDetailContent()
        {
            if (detailTitleText != null) detailTitleText.text = "";
            if (detailBodyText != null) detailBodyText.text = "";
            if (detailDateText != null) detailDateText.text = "";
            if (detailTypeText != null) detailTypeText.text = "";
            // The claim button is hidden because it has no mail to claim.
            if (claimButton != null) claimButton.gameObject.SetActive(false);
            rewardPreview?.Clear();
        }

        private void ShowMailContent(MailData mail)
        {
            if (detailTitleText != null)
                detailTitleText.text = mail.Title;

            if (detailBodyText != null)
                detailBodyText.text = mail.Body;

            if (detailTypeText != null)
                detailTypeText.text = GetTypeDisplayName(mail.Type);

            if (detailDateText != null)
            {
                // A default CreatedAt means no timestamp and prints nothing. Otherwise the
                // UTC-or-unspecified value is converted to local time.
                var dateStr = mail.CreatedAt != default
                    ? mail.CreatedAt.ToLocalTime().ToString("yyyy.MM.dd HH:mm")
                    : "";
                var expiryStr = mail.IsExpired
                    ? Loc.Get("mail.expired")
                    : Loc.Format("mail.expires_in", mail.DaysUntilExpiry);
                // Date and expiry are joined with a middle dot. With no date, the text starts with
                // the separator.
                detailDateText.text = $"{dateStr}  ·  {expiryStr}";
            }

            rewardPreview?.SetRewards(mail.GetRewardEntries(), mail.Title);
            UpdateClaimButton(mail);
        }

        private void UpdateClaimButton(MailData mail)
        {
            if (claimButton == null) return;

            // Order matters: Claimed is checked before IsExpired, so claimed mail shows "claimed"
            // even after expiry. Unclaimed expired mail is disabled, unclaimed mail with rewards
            // is enabled, and the button is hidden otherwise.
            if (mail.Claimed)
            {
                claimButton.gameObject.SetActive(true);
                claimButton.interactable = false;
                if (claimButtonText != null)
                    claimButtonText.text = Loc.Get("mail.claimed");
            }
            else if (mail.IsExpired)
            {
                claimButton.gameObject.SetActive(true);
                claimButton.interactable = false;
                if (claimButtonText != null)
                    claimButtonText.text = Loc.Get("mail.expired");
            }
            else if (mail.HasRewards)
            {
                claimButton.gameObject.SetActive(true);
                claimButton.interactable = true;
                if (claimButtonText != null)
                    claimButtonText.text = Loc.Get("mail.claim");
            }
            else
            {
                claimButton.gameObject.SetActive(false);
            }
        }

        private async void OnClickClaim()
        {
            // Ignores clicks while any claim is in flight or when nothing is selected.
            if (_isProcessing || string.IsNullOrEmpty(_selectedMailId)) return;
            _isProcessing = true;

            // Disabled at once against repeat clicks. This handler re-enables it only through
            // UpdateClaimButton after a successful claim.
            if (claimButton != null) claimButton.interactable = false;

            var mm = MailManager.Instance;
            if (mm == null)
            {
                _isProcessing = false;
                return;
            }

            // The id is read again after this await, so the lookups below use whatever is selected
            // when the claim completes.
            var success = await mm.ClaimRewardAsync(_selectedMailId);
            if (success)
            {
                var view = _itemViews.Find(v => v.Data?.Id == _selectedMailId);
                if (view != null) view.RefreshAfterClaim();

                var mail = view?.Data;
                if (mail != null)
                {
                    // Re-evaluates the button from the view's data after claiming, which normally
                    // leaves it disabled as "claimed".
                    UpdateClaimButton(mail);

                    if (mail.HasRewards)
                        rewardPopup?.ShowWithRewards(mail.GetRewardEntries(),
                            Loc.GetOr("reward.popup.title", "Rewards!"));
                }

                // The sound plays only on success.
                AudioManager.Play(SFXType.CardDraw, 1f);
            }

            // The flag is cleared before UpdateClaimAllButton, which reads it. Clearing it
            // afterwards would leave claim-all disabled.
            _isProcessing = false;
            UpdateTitle(mm);
            UpdateClaimAllButton(mm);
        }

        private async void OnClickClaimAll()
        {
            if (_isProcessing) return;
            _isProcessing = true;

            // Re-enabled only by UpdateClaimAllButton at the end, and only if unclaimed mail
            // remains.
            if (claimAllButton != null) claimAllButton.interactable = false;

            var mm = MailManager.Instance;
            if (mm == null) { _isProcessing = false; return; }

            // Returns summed totals across every mail the manager claimed in this call.
            var (gold, dust, gems, packs) = await mm.ClaimAllAsync();

            // 수령완료 상태가 된 우편 뷰 갱신
            foreach (var view in _itemViews)
            {
                if (view.Data == null) continue;
                // Refreshes only the views whose data now reports Claimed, so mail skipped by the
                // manager keeps its state.
                if (view.Data.Claimed) view.RefreshAfterClaim();
            }

            // 상세 패널 갱신
            if (_selectedMailId != null)
            {
                var sel = _itemViews.Find(v => v.Data?.Id == _selectedMailId);
                // Only the button is updated. The rest of the detail stays as shown.
                if (sel?.Data != null) UpdateClaimButton(sel.Data);
            }

            // 통합 보상 팝업 (골드+다스트+보석+팩 한 번에)
            if (gold > 0 || dust > 0 || gems > 0 || packs > 0)
            {
                // A temporary MailData carries the totals only so GetRewardEntries can build one
                // combined popup list.
                var combined = new MailData { Gold = gold, Dust = dust, Gems = gems, Packs = packs };
                rewardPopup?.ShowWithRewards(combined.GetRewardEntries(),
                    Loc.GetOr("reward.popup.title", "Rewards!"));
                // A distinct sound separates claim-all from a single claim.
                AudioManager.Play(SFXType.SpellHeal, 1f);
            }

            // Cleared before the UI helpers for the same reason as in OnClickClaim.
            _isProcessing = false;
            UpdateTitle(mm);
            UpdateClaimAllButton(mm);
        }

        // ═══════════════════════════════════════════════════
        // UI HELPERS
        // ═══════════════════════════════════════════════════

        private void UpdateTitle(MailManager mm)
        {
            if (titleText == null) return;
            // A missing manager counts as zero unclaimed.
            int unclaimed = mm?.UnclaimedCount ?? 0;
            // With 3 unclaimed mails, "mail.title_count" is formatted with 3. With 0, the plain
            // title key is used.
            titleText.text = unclaimed > 0
                ? Loc.Format("mail.title_count", unclaimed)
                : Loc.Get("mail.title");
        }

        private void UpdateClaimAllButton(MailManager mm)
        {
            if (claimAllButton == null) return;

            int unclaimed = mm?.UnclaimedCount ?? 0;
            // Enabled only when there is something to claim and no claim is running.
            claimAllButton.interactable = unclaimed > 0 && !_isProcessing;

            if (claimAllButtonText != null)
            {
                claimAllButtonText.text = unclaimed > 0
                    ? Loc.Format("mail.claim_all_count", unclaimed)
                    : Loc.Get("mail.claim_all");
            }
        }

        private void SetLoading(bool loading)
        {
            if (loadingIndicator != null) loadingIndicator.SetActive(loading);
            // The list and the loading indicator are mutually exclusive, so stale items are hidden
            // during a refresh.
            if (mailListContent != null) mailListContent.gameObject.SetActive(!loading);
        }

        private string GetTypeDisplayName(string type)
        {
            // Any unlisted type, including null, falls through to the default localization key.
            return type switch
            {
                "system" => Loc.Get("mail.type.system"),
                "reward" => Loc.Get("mail.type.reward"),
                "compensation" => Loc.Get("mail.type.compensation"),
                "event" => Loc.Get("mail.type.event"),
                _ => Loc.Get("mail.type.default"),
            };
        }
    }
}
