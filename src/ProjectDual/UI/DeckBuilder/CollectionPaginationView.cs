/*
 * Shows a sorted, filtered card collection eight cards per page in fixed UI slots, with prev/next
 * buttons, a page label and an optional fade-and-slide page change. Awake loads cards from a
 * database asset, either assigned or loaded from Resources, wires the buttons and slot callbacks,
 * records slot positions and hides every slot. Nothing becomes visible until Initialize supplies
 * the owned-count callback that HasCallbacks tests. ApplyFilter rebuilds the filtered list and
 * returns to the first page, while navigation moves the page index and then RefreshSlots and
 * RefreshPageUI redraw. Slot clicks, craft requests and long presses leave as events carrying the
 * card id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using ProjectDual.Cards;

namespace ProjectDual.UI.DeckBuilder
{
    public class CollectionPaginationView : MonoBehaviour
    {
        /// <summary>
        /// Slot i shows the filtered card at index _currentPage * CardsPerPage + i.
        /// </summary>
        [Header("Card Slots (8)")]
        [SerializeField] private CollectionCardSlot[] cardSlots;

        [Header("Data Source")]
        [Tooltip("Connect CardDatabaseSO directly")]
        [SerializeField] private CardDatabaseSO cardDatabase;
        /// <summary>
        /// Read only when cardDatabase is unassigned, as a path relative to a Resources folder.
        /// </summary>
        [Tooltip("Load from Resources if cardDatabase is null")]
        [SerializeField] private string databasePath = "Databases/CardDatabase";

        [Header("Navigation")]
        [SerializeField] private Button prevButton;
        [SerializeField] private Button nextButton;
        [SerializeField] private TMP_Text pageText;

        [Header("Animation")]
        [SerializeField] private float transitionDuration = 0.2f;
        [SerializeField] private bool useSlideAnimation = true;
        /// <summary>
        /// Horizontal offset in anchored-position units that pages slide by; its sign comes from
        /// the navigation direction.
        /// </summary>
        [SerializeField] private float slideDistance = 100f;

        /// <summary>
        /// Page size used for paging. For example, 17 filtered cards make pages of 8, 8 and 1.
        /// </summary>
        private const int CardsPerPage = 8;
        /// <summary>
        /// Zero-based page index; the label and OnPageChanged show it plus one.
        /// </summary>
        private int _currentPage = 0;
        private int _totalPages = 1;
        /// <summary>
        /// Set for the whole fade-out and fade-in, and blocks GoPrev, GoNext and GoToPage until the
        /// fade-in finishes.
        /// </summary>
        private bool _isTransitioning = false;

        /// <summary>
        /// Every database card with a non-null entry and a positive cardId, sorted by effective
        /// cost and then display name.
        /// </summary>
        private List<CardDefSO> _allCards = new();
        private List<CardDefSO> _filteredCards = new();

        /// <summary>
        /// Each callback maps a card id to a count. Both stay null until Initialize, and a null
        /// callback counts as 0.
        /// </summary>
        private Func<int, int> _getDeckCount;
        private Func<int, int> _getOwnedCount;

        private bool _showAllCardsMode = false;

        /// <summary>
        /// Layout positions captured in Awake, so each slide ends at these positions rather than
        /// stacking offsets.
        /// </summary>
        private Dictionary<CollectionCardSlot, Vector2> _slotInitialPos = new();

        public bool IsShowAllCardsMode => _showAllCardsMode;
        /// <summary>
        /// Only the owned-count callback decides whether the view is ready.
        /// </summary>
        private bool HasCallbacks => _getOwnedCount != null;

        public event Action<int> OnCardClicked;
        public event Action<int, int> OnPageChanged;
        public event Action<int> OnCraftRequested;
        public event Action<int> OnCardLongPressed;

        /// <summary>
        /// SaveSlotPositions runs here, before any animation can move the slots, so the stored
        /// positions are the layout ones.
        /// </summary>
        private void Awake()
        {
            LoadDatabase();
            SetupButtons();
            SetupSlots();
            SaveSlotPositions();
            HideAllSlots();
        }

        /// <summary>
        /// If the filtered list is empty while cards exist, it is refilled with all cards, so a
        /// filter that matched nothing is replaced by the full list here.
        /// </summary>
        private void Start()
        {
            if (_filteredCards.Count == 0 && _allCards.Count > 0)
            {
                _filteredCards = new List<CardDefSO>(_allCards);
                CalculatePages();
            }

            if (!HasCallbacks)
            {
                HideAllSlots();
                return;
            }

            RefreshSlots();
            RefreshPageUI();
        }

        /// <summary>
        /// In Unity, OnEnable runs after Awake and before Start, so on the first activation both
        /// this and Start redraw. Later re-enables redraw with fresh counts.
        /// </summary>
        private void OnEnable()
        {
            if (_allCards.Count == 0)
            {
                LoadDatabase();
            }

            if (_filteredCards.Count == 0 && _allCards.Count > 0)
            {
                _filteredCards = new List<CardDefSO>(_allCards);
                CalculatePages();
            }

            if (!HasCallbacks)
            {
                HideAllSlots();
                return;
            }

            RefreshSlots();
            RefreshPageUI();
        }

        /// <summary>
        /// Rebuilds _allCards from the database and resets _filteredCards to all of them, which
        /// discards any active filter. CalculatePages then clamps the current page to the new
        /// count.
        /// </summary>
        private void LoadDatabase()
        {
            if (cardDatabase == null)
            {
                cardDatabase = Resources.Load<CardDatabaseSO>(databasePath);
            }

            if (cardDatabase == null)
            {
                Debug.LogError($"[CollectionPagination] CardDatabase not found! Path: Resources/{databasePath}");
                return;
            }

            _allCards.Clear();

            if (cardDatabase.cards != null)
            {
                foreach (var card in cardDatabase.cards)
                {
                    if (card != null && card.cardId > 0)
                    {
                        _allCards.Add(card);
                    }
                }
            }

            _allCards = _allCards.OrderBy(c => c.GetEffectiveCost()).ThenBy(c => c.GetDisplayName()).ToList();
            _filteredCards = new List<CardDefSO>(_allCards);

            CalculatePages();
        }

        /// <summary>
        /// RemoveAllListeners drops any listeners already on the buttons, so a click runs only
        /// GoPrev or GoNext.
        /// </summary>
        private void SetupButtons()
        {
            if (prevButton != null)
            {
                prevButton.onClick.RemoveAllListeners();
                prevButton.onClick.AddListener(GoPrev);
            }
            if (nextButton != null)
            {
                nextButton.onClick.RemoveAllListeners();
                nextButton.onClick.AddListener(GoNext);
            }
        }

        /// <summary>
        /// Delegates are assigned rather than added, so each slot reports to this view only.
        /// </summary>
        private void SetupSlots()
        {
            if (cardSlots == null) return;
            for (int i = 0; i < cardSlots.Length; i++)
            {
                if (cardSlots[i] != null)
                {
                    cardSlots[i].OnClicked = OnSlotClicked;
                    cardSlots[i].OnCraftRequested = OnSlotCraftRequested;
                    cardSlots[i].OnLongPressed = OnSlotLongPressed;
                }
            }
        }

        private void HideAllSlots()
        {
            if (cardSlots == null) return;
            foreach (var slot in cardSlots)
            {
                if (slot != null)
                    slot.gameObject.SetActive(false);
            }
        }

        private void OnSlotCraftRequested(int cardId)
        {
            OnCraftRequested?.Invoke(cardId);
        }

        private void OnSlotLongPressed(int cardId)
        {
            OnCardLongPressed?.Invoke(cardId);
        }

        /// <summary>
        /// Slots without a RectTransform get no entry and later fall back to their current
        /// position.
        /// </summary>
        private void SaveSlotPositions()
        {
            if (cardSlots == null) return;
            foreach (var slot in cardSlots)
            {
                if (slot == null) continue;
                var rt = slot.GetComponent<RectTransform>();
                if (rt != null)
                    _slotInitialPos[slot] = rt.anchoredPosition;
            }
        }

        /// <summary>
        /// Stores the count callbacks but does not redraw. Slots appear on the next ApplyFilter,
        /// RefreshAllCards, OnEnable or Start.
        /// </summary>
        public void Initialize(Func<int, int> getOwnedCount, Func<int, int> getDeckCount)
        {
            _getOwnedCount = getOwnedCount;
            _getDeckCount = getDeckCount;

            Debug.Log($"[CollectionView] Initialize - HasCallbacks={HasCallbacks}, _allCards={_allCards.Count}");

            if (_allCards.Count == 0)
            {
                LoadDatabase();
            }
        }

        /// <summary>
        /// Ignored before Initialize. When ShowAllCards is false, cards with an owned count of zero
        /// or less are dropped first.
        /// </summary>
        public void ApplyFilter(FilterPanelController.FilterState filter, string searchQuery = "")
        {
            if (!HasCallbacks)
            {
                Debug.Log("[CollectionView] ApplyFilter SKIPPED - no callbacks yet");
                return;
            }

            _filteredCards.Clear();
            _showAllCardsMode = filter.ShowAllCards;

            Debug.Log($"[CollectionView] ApplyFilter called - ShowAll={filter.ShowAllCards}, _allCards={_allCards.Count}");

            foreach (var card in _allCards)
            {
                int ownedCount = _getOwnedCount?.Invoke(card.cardId) ?? 0;
                if (!filter.ShowAllCards && ownedCount <= 0)
                    continue;

                // Element filter
                if (filter.HasElementFilter && card.GetElement() != filter.Element)
                    continue;

                // Tribe filter (only applies to summon cards)
                if (filter.HasTribeFilter && (!card.IsSummonCard || card.GetTribe() != filter.Tribe))
                    continue;

                // Cost filter (index 9 = cost 10 or more)
                if (filter.HasCostFilter)
                {
                    int cost = card.GetEffectiveCost();
                    // The filter stores a zero-based index, so index 2 matches cost 3 exactly.
                    // Index 9 matches any cost of 10 or more, and a cost-0 card never passes a
                    // cost filter.
                    int filterCost = filter.Cost + 1;
                    if (filter.Cost == 9)
                    {
                        if (cost < 10) continue;
                    }
                    else
                    {
                        if (cost != filterCost) continue;
                    }
                }

                // Case-insensitive substring match on the display name; an empty or null query
                // matches every card.
                if (!string.IsNullOrEmpty(searchQuery) &&
                    !card.GetDisplayName().Contains(searchQuery, StringComparison.OrdinalIgnoreCase))
                    continue;

                _filteredCards.Add(card);
            }

            _filteredCards = _filteredCards.OrderBy(c => c.GetEffectiveCost()).ThenBy(c => c.GetDisplayName()).ToList();

            // Reset before CalculatePages, so a new filter always opens on its first page.
            _currentPage = 0;
            CalculatePages();
            RefreshSlots();
            RefreshPageUI();
        }

        /// <summary>
        /// Updates only the deck count of a visible slot on the current page. If the card is not on
        /// this page, nothing changes.
        /// </summary>
        public void RefreshCard(int cardId)
        {
            int startIdx = _currentPage * CardsPerPage;
            for (int i = 0; i < cardSlots.Length; i++)
            {
                int cardIdx = startIdx + i;
                if (cardIdx >= _filteredCards.Count) break;

                if (_filteredCards[cardIdx].cardId == cardId)
                {
                    int deckCount = _getDeckCount?.Invoke(cardId) ?? 0;
                    cardSlots[i].UpdateDeckCount(deckCount);
                    return;
                }
            }
        }

        /// <summary>
        /// Redraws slots with fresh counts but leaves the page label and buttons as they are.
        /// </summary>
        public void RefreshAllCards()
        {
            RefreshSlots();
        }

        /// <summary>
        /// Jumps without animation and does nothing when already on page 0.
        /// </summary>
        public void GoToFirstPage()
        {
            if (_currentPage != 0)
            {
                _currentPage = 0;
                RefreshSlots();
                RefreshPageUI();
            }
        }

        public void SetCards(List<CardDef> cards)
        {
        }

        /// <summary>
        /// Out-of-range requests are clamped. For example, page 7 with 3 pages goes to index 2, and
        /// a request that lands on the current page is ignored.
        /// </summary>
        public void GoToPage(int page)
        {
            if (_isTransitioning) return;

            int clampedPage = Mathf.Clamp(page, 0, _totalPages - 1);
            if (clampedPage == _currentPage) return;

            int dir = clampedPage > _currentPage ? 1 : -1;
            _currentPage = clampedPage;

            if (useSlideAnimation)
                AnimateTransition(dir);
            else
            {
                RefreshSlots();
                RefreshPageUI();
            }
        }

        /// <summary>
        /// The index changes before the animation, but the slots still show the old page during the
        /// fade-out, because RefreshSlots only runs when the fade-out completes.
        /// </summary>
        private void GoPrev()
        {
            if (_isTransitioning || _currentPage <= 0) return;
            _currentPage--;

            if (useSlideAnimation)
                AnimateTransition(-1);
            else
            {
                RefreshSlots();
                RefreshPageUI();
            }
        }

        private void GoNext()
        {
            if (_isTransitioning || _currentPage >= _totalPages - 1) return;
            _currentPage++;

            if (useSlideAnimation)
                AnimateTransition(1);
            else
            {
                RefreshSlots();
                RefreshPageUI();
            }
        }

        /// <summary>
        /// For example, 17 cards give ceil(2.125) = 3 pages, and 0 cards still give 1 page, so the
        /// label reads "1/1".
        /// </summary>
        private void CalculatePages()
        {
            _totalPages = Mathf.Max(1, Mathf.CeilToInt((float)_filteredCards.Count / CardsPerPage));
            _currentPage = Mathf.Clamp(_currentPage, 0, _totalPages - 1);
        }

        /// <summary>
        /// Slots past the end of the filtered list are cleared and hidden, so the last page can
        /// show fewer than eight.
        /// </summary>
        private void RefreshSlots()
        {
            if (cardSlots == null) return;

            if (!HasCallbacks)
            {
                HideAllSlots();
                return;
            }

            int startIdx = _currentPage * CardsPerPage;

            for (int i = 0; i < cardSlots.Length; i++)
            {
                var slot = cardSlots[i];
                if (slot == null) continue;

                int cardIdx = startIdx + i;
                if (cardIdx < _filteredCards.Count)
                {
                    var cardSO = _filteredCards[cardIdx];

                    int deckCount = _getDeckCount?.Invoke(cardSO.cardId) ?? 0;
                    int ownedCount = _getOwnedCount?.Invoke(cardSO.cardId) ?? 0;

                    slot.SetupFromSO(cardSO, deckCount, ownedCount, _showAllCardsMode);
                    slot.gameObject.SetActive(true);
                }
                else
                {
                    slot.Clear();
                    slot.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Buttons are disabled at either end. The event carries a one-based page and the total.
        /// </summary>
        private void RefreshPageUI()
        {
            if (pageText != null)
                pageText.text = $"{_currentPage + 1}/{_totalPages}";

            if (prevButton != null)
                prevButton.interactable = _currentPage > 0;

            if (nextButton != null)
                nextButton.interactable = _currentPage < _totalPages - 1;

            OnPageChanged?.Invoke(_currentPage + 1, _totalPages);
        }

        /// <summary>
        /// Runs in two phases. Active slots fade out while sliding by -offset, and then the new
        /// page fades in from +offset. With dir = 1 and slideDistance 100, old cards move 100 left
        /// and new ones enter from 100 right.
        /// </summary>
        private void AnimateTransition(int dir)
        {
            _isTransitioning = true;
            float offset = dir * slideDistance;

            var seq = DOTween.Sequence();

            foreach (var slot in cardSlots)
            {
                if (slot == null || !slot.gameObject.activeSelf) continue;

                var rt = slot.GetComponent<RectTransform>();
                var cg = slot.GetComponent<CanvasGroup>();
                if (cg == null)
                    cg = slot.gameObject.AddComponent<CanvasGroup>();

                // Joined tweens run at the same time. Each phase lasts half of transitionDuration,
                // so the whole change lasts transitionDuration.
                seq.Join(cg.DOFade(0f, transitionDuration * 0.5f));
                seq.Join(rt.DOAnchorPosX(rt.anchoredPosition.x - offset, transitionDuration * 0.5f));
            }

            seq.OnComplete(() =>
            {
                // Positions and alpha are restored before RefreshSlots, so activeSelf below
                // reflects the new page's slots.
                ResetSlotPositions();
                RefreshSlots();
                RefreshPageUI();

                var seq2 = DOTween.Sequence();

                foreach (var slot in cardSlots)
                {
                    if (slot == null || !slot.gameObject.activeSelf) continue;

                    var rt = slot.GetComponent<RectTransform>();
                    var cg = slot.GetComponent<CanvasGroup>();
                    // Falls back to the current position when Awake recorded none for this slot.
                    Vector2 initialPos = _slotInitialPos.TryGetValue(slot, out var p) ? p : rt.anchoredPosition;

                    rt.anchoredPosition = new Vector2(initialPos.x + offset, initialPos.y);
                    // A slot hidden during the fade-out and shown now may have no CanvasGroup yet,
                    // so one is added here as in the fade-out loop.
                    if (cg == null)
                        cg = slot.gameObject.AddComponent<CanvasGroup>();
                    // Starting at alpha 0 from the offset side keeps the new card from flashing at
                    // full opacity before the fade-in.
                    cg.alpha = 0f;

                    seq2.Join(cg.DOFade(1f, transitionDuration * 0.5f));
                    seq2.Join(rt.DOAnchorPosX(initialPos.x, transitionDuration * 0.5f));
                }

                // Navigation unlocks only after the fade-in completes.
                seq2.OnComplete(() => _isTransitioning = false);
            });
        }

        /// <summary>
        /// Resets every slot, including inactive ones, to full alpha so a slot shown later without
        /// animation is not left transparent.
        /// </summary>
        private void ResetSlotPositions()
        {
            foreach (var slot in cardSlots)
            {
                if (slot == null) continue;
                var rt = slot.GetComponent<RectTransform>();
                if (rt != null && _slotInitialPos.TryGetValue(slot, out var pos))
                    rt.anchoredPosition = pos;
                var cg = slot.GetComponent<CanvasGroup>();
                if (cg != null)
                    cg.alpha = 1f;
            }
        }

        /// <summary>
        /// Forwards the id unchanged to OnCardClicked.
        /// </summary>
        private void OnSlotClicked(int cardId)
        {
            OnCardClicked?.Invoke(cardId);
        }
    }
}
