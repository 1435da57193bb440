/*
 * Shows one collection card and turns pointer input into callbacks keyed by CardId. A tap raises
 * OnClicked, the craft button raises OnCraftRequested, and a hold of longPressSeconds raises
 * OnLongPressed. OnPointerDown starts the hold timer, Update polls it, and OnPointerUp cancels it.
 * After a long press fires, the button's following click does nothing.
 */
using System;
using ProjectDual.Cards;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProjectDual.UI.DeckBuilder
{
    /// <summary>
    /// One card of the collection page (CollectionPaginationView): cost, name, owned and in-deck
    /// counts. A tap adds the card to the deck, the craft button or a long press opens its detail.
    /// Unowned cards (shown in show-all mode) are dimmed.
    /// </summary>
    public class CollectionCardSlot : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [Header("Display")]
        [SerializeField] private Image artwork;
        [SerializeField] private TMP_Text costText;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text ownedCountText;
        [SerializeField] private TMP_Text deckCountText;
        [SerializeField] private GameObject notOwnedOverlay;

        [Header("Buttons")]
        [SerializeField] private Button button;
        [SerializeField] private Button craftButton;

        [Header("Long Press")]
        [SerializeField] private float longPressSeconds = 0.5f;

        public Action<int> OnClicked;
        public Action<int> OnCraftRequested;
        public Action<int> OnLongPressed;

        public int CardId { get; private set; }

        private int _ownedCount;
        private float _pressStart = -1f;
        private bool _longPressFired;

        private void Awake()
        {
            if (button != null) button.onClick.AddListener(HandleClick);
            if (craftButton != null) craftButton.onClick.AddListener(() => OnCraftRequested?.Invoke(CardId));
        }

        public void SetupFromSO(CardDefSO cardSO, int deckCount, int ownedCount, bool showAllMode)
        {
            CardId = cardSO.cardId;
            // Stored before UpdateDeckCount below, which prints it as the denominator.
            _ownedCount = ownedCount;
            // Cost and name come from CardContent for this id; the asset's name is used only when
            // LocalizedName is null.
            var card = CardContent.Get(CardId);

            if (costText != null) costText.text = card.cost.ToString();
            if (nameText != null) nameText.text = card.LocalizedName ?? cardSO.name;
            if (ownedCountText != null) ownedCountText.text = $"x{ownedCount}";
            if (artwork != null) artwork.sprite = CardContent.GetCardSprite(CardId);
            // The overlay shows only in show-all mode and only for a card with no copies; in the
            // owned-only view it stays hidden.
            if (notOwnedOverlay != null) notOwnedOverlay.SetActive(showAllMode && ownedCount <= 0);
            UpdateDeckCount(deckCount);
        }

        public void UpdateDeckCount(int deckCount)
        {
            if (deckCountText == null) return;
            // Example: two in the deck and three owned gives "2/3"; a card not in the deck gets an
            // empty label.
            deckCountText.text = deckCount > 0 ? $"{deckCount}/{_ownedCount}" : "";
        }

        public void Clear()
        {
            CardId = 0;
            _ownedCount = 0;
            if (costText != null) costText.text = "";
            if (nameText != null) nameText.text = "";
            if (ownedCountText != null) ownedCountText.text = "";
            if (deckCountText != null) deckCountText.text = "";
            if (artwork != null) artwork.sprite = null;
        }

        private void HandleClick()
        {
            // A click that ends a long press only opens the detail.
            if (_longPressFired)
            {
                _longPressFired = false;
                return;
            }
            OnClicked?.Invoke(CardId);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _pressStart = Time.unscaledTime;
            // Clears a flag left by a long press whose release produced no button click, so this
            // press can raise OnClicked normally.
            _longPressFired = false;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Releasing before the threshold stops the timing in Update; the button's own click
            // then reaches HandleClick.
            _pressStart = -1f;
        }

        private void Update()
        {
            if (_pressStart < 0f || _longPressFired) return;
            // Example: with the default 0.5 s, a press at 10.0 fires on the first frame at or
            // after 10.5.
            if (Time.unscaledTime - _pressStart >= longPressSeconds)
            {
                _longPressFired = true;
                // Dropping the start time makes the callback fire once per press.
                _pressStart = -1f;
                OnLongPressed?.Invoke(CardId);
            }
        }
    }
}
