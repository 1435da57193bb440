/*
 * Shows a reward popup in two layers: a grid of clickable reward slots and a detail panel for a
 * single item. Both grid entry points turn their input into a list of RewardItemInfo and pass it
 * to ShowGridInternal, which rebuilds the slot instances and scales the grid panel in with
 * DOTween. Clicking a slot fills the detail panel and opens it over the grid. ShowDetailOnly
 * instead opens the detail panel with the grid hidden. The flags _isShowing and _isDetailOnly
 * decide whether Hide does anything, and whether closing the detail ends the whole popup or only
 * the detail layer.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using ProjectDual.Cards;
using ProjectDual.UI.Lobby;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Common
{
    /// <summary>
    /// 보상 팝업 컨트롤러 — Grid UI + Detail 팝업.
    /// SPEC-2 §4: 기존 보상 팝업 → 인벤토리 방식 Grid UI로 변경.
    /// 
    /// 두 가지 모드:
    /// - Grid 모드: 보상 아이템 격자 표시 (퀘스트 등)
    /// - Detail 모드: 개별 보상 상세 (인벤토리에서 클릭)
    /// </summary>
    public class RewardPopupController : MonoBehaviour
    {
        [Header("Panel")]
        [SerializeField] private GameObject popupRoot;
        [SerializeField] private GameObject objRoot;
        [SerializeField] private GameObject panelRoot;

        [Header("Content")]
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private Transform gridContent;
        [SerializeField] private RewardItemSlot slotPrefab;
        [SerializeField] private Button closeButton;

        [Header("Detail Panel")]
        [SerializeField] private GameObject detailRoot;
        [SerializeField] private Image detailIcon;
        [SerializeField] private TMP_Text detailName;
        [SerializeField] private TMP_Text detailAmount;
        [SerializeField] private TMP_Text detailDesc;
        [SerializeField] private Button detailCloseButton;

        [Header("Reward Icons")]
        [SerializeField] private Sprite iconGold;
        [SerializeField] private Sprite iconDust;
        [SerializeField] private Sprite iconGems;
        [SerializeField] private Sprite iconPacks;
        [SerializeField] private Sprite iconCard;

        /// <summary>
        /// Slots built for the current grid, each with OnClicked subscribed, so ClearSlots must
        /// unsubscribe and destroy them before the list is reused.
        /// </summary>
        private readonly List<RewardItemSlot> _slots = new List<RewardItemSlot>();
        /// <summary>
        /// Set by a grid open or a detail-only open, and cleared by Hide or a detail-only close;
        /// Hide returns early while it is false.
        /// </summary>
        private bool _isShowing;
        /// <summary>
        /// When true, closing the detail panel also ends the popup, because no grid is behind it.
        /// </summary>
        private bool _isDetailOnly; // 상세팝업만 열린 상태 (보상창은 안 열림)

        // ===== Unity Lifecycle =====

        private void Awake()
        {
            // Both layers start inactive, so nothing is visible until a Show method runs.
            if (panelRoot != null)
                panelRoot.SetActive(false);
            if (detailRoot != null)
                detailRoot.SetActive(false);

            // The null-conditional lets a button left unassigned in the Inspector skip
            // registration instead of throwing; OnDestroy removes these handlers.
            closeButton?.onClick.AddListener(Hide);
            detailCloseButton?.onClick.AddListener(OnDetailClose);
        }

        private void OnDestroy()
        {
            closeButton?.onClick.RemoveAllListeners();
            detailCloseButton?.onClick.RemoveAllListeners();
        }

        // ===== Public API =====

        /// <summary>
        /// 보상 팝업 표시 — RewardEntry[] 기반 Grid UI.
        /// </summary>
        public void ShowWithRewards(RewardEntry[] rewards, string title = null)
        {
            // Null or empty input returns without touching state, so a popup that is already open
            // stays as it was.
            if (rewards == null || rewards.Length == 0) return;

            var items = new List<RewardItemInfo>();
            foreach (var r in rewards)
            {
                // Entries of an unhandled type convert to null and are dropped; if every entry is
                // dropped, the grid still opens with a title and no slots.
                var info = RewardEntryToInfo(r);
                if (info != null)
                    items.Add(info);
            }

            ShowGridInternal(items, title);
        }

        /// <summary>
        /// 기존 호환 — int 기반 보상 표시 (마이그레이션 전까지 사용).
        /// </summary>
        [Obsolete("ShowWithRewards(RewardEntry[]) 사용 권장.")]
        public void ShowWithTotals(int gold, int dust, int gems, int packs, string title = null)
        {
            var items = new List<RewardItemInfo>();
            // Only positive totals produce items; for example gold 100, dust 0, gems 5, packs 0
            // yields two slots, Gold x100 and Gems x5.
            if (gold > 0)
                items.Add(new RewardItemInfo(
                    Loc.GetOr("reward.gold", "Gold"),
                    Loc.GetOr("reward.gold.desc", "Used to buy packs"),
                    iconGold, gold));
            if (dust > 0)
                items.Add(new RewardItemInfo(
                    Loc.GetOr("reward.dust", "Dust"),
                    Loc.GetOr("reward.dust.desc", "Used to craft cards"),
                    iconDust, dust));
            if (gems > 0)
                items.Add(new RewardItemInfo(
                    Loc.GetOr("reward.gems", "Gems"),
                    Loc.GetOr("reward.gems.desc", "Premium currency"),
                    iconGems, gems));
            if (packs > 0)
                items.Add(new RewardItemInfo(
                    Loc.GetOr("reward.packs", "Pack"),
                    Loc.GetOr("reward.packs.desc", "Card Pack"),
                    iconPacks, packs));

            // Unlike ShowWithRewards, all-zero totals open nothing.
            if (items.Count > 0)
                ShowGridInternal(items, title);
        }

        /// <summary>
        /// 상세 팝업만 단독으로 열기 — 인벤토리에서 아이템 직접 클릭 시 사용.
        /// 보상창은 열지 않고 detail만 팝업.
        /// </summary>
        public void ShowDetailOnly(RewardItemInfo info)
        {
            if (info == null) return;

            // Must be set so that OnDetailClose later ends the whole popup instead of returning to
            // a grid.
            _isDetailOnly = true;

            // Grid/panel 숨기고 detail만 표시
            _isShowing = true;

            // The grid panel is switched off at once, with no scale-out tween, so only the detail
            // layer is seen.
            if (panelRoot != null)
                panelRoot.SetActive(false);

            SetDetailContent(info);
            if (detailRoot != null)
            {
                detailRoot.SetActive(true);
                // DOKill stops any running scale tween without completing it, so a close tween
                // still pending cannot deactivate the panel after this open; the scale then grows
                // from zero to 1 over 0.2s with an overshooting ease.
                detailRoot.transform.DOKill();
                detailRoot.transform.localScale = Vector3.zero;
                detailRoot.transform.DOScale(1f, 0.2f).SetEase(Ease.OutBack);
            }
        }

        /// <summary>
        /// 단일 아이템 상세 팝업.
        /// </summary>
        public void ShowDetail(RewardItemInfo info)
        {
            if (info == null) return;
            // Uses the slot-click path, which leaves _isShowing, _isDetailOnly and the grid panel
            // unchanged, unlike ShowDetailOnly.
            OnSlotClicked(info);
        }

        /// <summary>닫기.</summary>
        public void Hide()
        {
            // The guard makes repeated calls harmless; it also means Hide does nothing once a
            // detail-only close has already cleared _isShowing.
            if (!_isShowing) return;
            _isShowing = false;
            _isDetailOnly = false;

            // The detail layer is turned off at once, while the grid panel animates out.
            HideDetail();

            if (panelRoot != null)
            {
                panelRoot.transform.DOKill();
                // The panel shrinks to zero over 0.2s and is deactivated only in OnComplete; the
                // null check covers the object being destroyed before the tween ends.
                panelRoot.transform.DOScale(0f, 0.2f).SetEase(Ease.InBack)
                    .OnComplete(() =>
                    {
                        if (panelRoot != null) panelRoot.SetActive(false);
                    });
            }
        }

        /// <summary>현재 팝업 표시 중 여부.</summary>
        public bool IsShowing => _isShowing;

        // ===== Private =====

        private void ShowGridInternal(List<RewardItemInfo> items, string title)
        {
            // Resetting _isDetailOnly here means a grid opened during a detail-only view makes the
            // next detail close return to the grid instead of ending the popup.
            _isShowing = true;
            _isDetailOnly = false;

            // Title
            if (titleText != null)
                titleText.text = title ?? Loc.GetOr("reward.popup.title", "Rewards!");

            // 기존 슬롯 정리
            ClearSlots();

            // 새 슬롯 생성
            if (slotPrefab != null && gridContent != null)
            {
                // If the prefab or the container is unassigned, no slots are built, but the panel
                // still opens.
                foreach (var item in items)
                {
                    var slot = Instantiate(slotPrefab, gridContent);
                    // Each instance is activated explicitly, so a prefab stored inactive still
                    // gives visible slots.
                    slot.gameObject.SetActive(true);
                    slot.Setup(item);
                    slot.OnClicked += OnSlotClicked;
                    _slots.Add(slot);
                }
            }

            // 팝업 표시 애니메이션
            if (panelRoot != null)
            {
                panelRoot.SetActive(true);
                // Same restart pattern as the detail open: kill the pending tween, reset the scale
                // to zero, then grow to 1 over 0.3s.
                panelRoot.transform.DOKill();
                panelRoot.transform.localScale = Vector3.zero;
                panelRoot.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
            }

            // Detail은 숨김
            HideDetail();
        }

        /// <summary>
        /// Each handler is unsubscribed before its slot is destroyed. Destroy takes effect at the
        /// end of the frame, so old and new slots may exist together briefly. The null check skips
        /// slots already destroyed elsewhere.
        /// </summary>
        private void ClearSlots()
        {
            foreach (var slot in _slots)
            {
                if (slot != null)
                {
                    slot.OnClicked -= OnSlotClicked;
                    Destroy(slot.gameObject);
                }
            }
            _slots.Clear();
        }

        private void SetDetailContent(RewardItemInfo info)
        {
            // The sprite is replaced only when the info carries one, so an item with no icon, such
            // as a profile icon, leaves the previous sprite in place.
            if (detailIcon != null && info.Icon != null)
                detailIcon.sprite = info.Icon;

            if (detailName != null)
                detailName.text = info.Name ?? "";

            // The N0 format adds group separators and drops decimals; for example 12500 shows as
            // "x12,500" under a culture that uses commas.
            if (detailAmount != null)
                detailAmount.text = $"x{info.Amount:N0}";

            if (detailDesc != null)
                detailDesc.text = info.Description ?? "";
        }

        private void OnSlotClicked(RewardItemInfo info)
        {
            // Without a detail panel, slot clicks and ShowDetail do nothing.
            if (info == null || detailRoot == null) return;
            SetDetailContent(info);
            detailRoot.SetActive(true);
            detailRoot.transform.DOKill();
            detailRoot.transform.localScale = Vector3.zero;
            detailRoot.transform.DOScale(1f, 0.2f).SetEase(Ease.OutBack);
        }

        private void OnDetailClose()
        {
            // In detail-only mode, closing ends the popup and shrinks the detail layer out over
            // 0.15s; with a grid behind it, the detail layer simply turns off and the grid stays
            // open.
            if (_isDetailOnly)
            {
                _isShowing = false;
                _isDetailOnly = false;

                if (detailRoot != null)
                {
                    detailRoot.transform.DOKill();
                    detailRoot.transform.DOScale(0f, 0.15f).SetEase(Ease.InBack)
                        .OnComplete(() =>
                        {
                            if (detailRoot != null) detailRoot.SetActive(false);
                        });
                }
            }
            else
            {
                HideDetail();
            }
        }

        private void HideDetail()
        {
            if (detailRoot != null)
                detailRoot.SetActive(false);
        }

        // ===== RewardEntry 변환 =====

        /// <summary>
        /// RewardEntry → RewardItemInfo 변환 (외부에서도 사용 가능).
        /// </summary>
        public RewardItemInfo RewardEntryToInfo(RewardEntry entry)
        {
            // Each currency type keeps entry.amount. Card and ProfileIcon always count as 1 and
            // ignore the amount. The card name is built from cardId and is not localized, and the
            // profile icon has no sprite. Unhandled types return null, and callers drop those
            // entries. RewardPreviewGroup also calls this method to get the Inspector-assigned
            // icons.
            if (entry == null) return null;

            switch (entry.type)
            {
                case RewardType.Gold:
                    return new RewardItemInfo(
                        Loc.GetOr("reward.gold", "Gold"),
                        Loc.GetOr("reward.gold.desc", "Used to buy packs"),
                        iconGold, entry.amount);
                case RewardType.Dust:
                    return new RewardItemInfo(
                        Loc.GetOr("reward.dust", "Dust"),
                        Loc.GetOr("reward.dust.desc", "Used to craft cards"),
                        iconDust, entry.amount);
                case RewardType.Gems:
                    return new RewardItemInfo(
                        Loc.GetOr("reward.gems", "Gems"),
                        Loc.GetOr("reward.gems.desc", "Premium currency"),
                        iconGems, entry.amount);
                case RewardType.Pack:
                    return new RewardItemInfo(
                        Loc.GetOr("reward.packs", "Pack"),
                        Loc.GetOr("reward.packs.desc", "Card Pack"),
                        iconPacks, entry.amount);
                case RewardType.Card:
                    return new RewardItemInfo(
                        $"Card #{entry.cardId}",
                        Loc.GetOr("reward.card.desc", "New card"),
                        iconCard, 1);
                case RewardType.ProfileIcon:
                    return new RewardItemInfo(
                        Loc.GetOr("reward.icon", "Profile Icon"),
                        Loc.GetOr("reward.icon.desc", "New profile icon"),
                        null, 1);
                default:
                    return null;
            }
        }
    }
}
