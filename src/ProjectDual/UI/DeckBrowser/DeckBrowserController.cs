/*
 * Shows the player's saved decks in a fixed row of slot views and previews the selected one. Deck
 * data comes from UserDataManager: Awake wires the buttons and slot callbacks, Start waits for the
 * data to load, and OnEnable redraws the list on every activation. Selecting a slot stores the
 * choice in the manager and redraws the preview: name, count, validity overlay, a card list
 * grouped by id and sorted by cost and then name, and a mana curve. Clicking an empty slot creates
 * a deck. Edit, play and back raise events for other screens to handle, while delete runs through
 * the manager.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Backend;
using ProjectDual.Cards;

namespace ProjectDual.UI.DeckBrowser
{
    /// <summary>
    /// 덱 선택 화면 컨트롤러 (홈 화면처럼 동작)
    /// 저장된 덱 목록을 표시하고 선택하여 배틀에 참여
    /// </summary>
    public class DeckBrowserController : MonoBehaviour
    {
        /// <summary>
        /// Slot i shows deck i of UserDataManager.Instance.Decks, and slots past the deck count are
        /// set empty. A slot index is therefore also the deck's index in that list, and decks
        /// beyond the last slot are not shown.
        /// </summary>
        [Header("Deck Slots (정적 배열)")]
        [Tooltip("DeckItem0 ~ DeckItem6 순서대로")]
        [SerializeField] private DeckBrowserItemView[] deckSlots;

        /// <summary>
        /// Checked only when an empty slot is clicked: with maxDecks 7 and 7 decks saved, creation
        /// stops with a status message instead.
        /// </summary>
        [Header("Layout")]
        [SerializeField] private int maxDecks = 7;

        [Header("Deck Preview Panel")]
        [SerializeField] private GameObject previewPanel;
        [SerializeField] private TMP_Text previewDeckName;
        [SerializeField] private TMP_Text previewCardCount;

        /// <summary>
        /// Turned on when the previewed deck fails IsValidForCurrentMode, and turned off by
        /// HidePreview.
        /// </summary>
        [Header("Preview Invalid Overlay")]
        [Tooltip("덱이 유효하지 않을 때 덱 이미지를 가리는 오버레이 (프리팹의 'Invaild' 오브젝트)")]
        [SerializeField] private GameObject previewInvalidOverlay;

        [Header("Preview Card List")]
        [SerializeField] private RectTransform previewCardListContainer;
        /// <summary>
        /// One instance is made per distinct card id in the deck, not per copy.
        /// </summary>
        [Tooltip("통합 DeckCardView 프리팹 (isInteractive=false로 설정)")]
        [SerializeField] private DeckCardView previewCardPrefab;
        [SerializeField] private ScrollRect previewScrollRect;

        /// <summary>
        /// Bar i shows how many cards cost i. Only the first eight bars are used, and costs above 7
        /// fall into the last bar.
        /// </summary>
        [Header("Mana Curve (Preview)")]
        [SerializeField] private Image[] manaCurveBars;
        /// <summary>
        /// Height given to the tallest bar. The other bars are scaled against it.
        /// </summary>
        [SerializeField] private float maxBarHeight = 50f;

        [Header("Action Buttons")]
        [SerializeField] private Button editDeckButton;
        [SerializeField] private Button deleteDeckButton;
        [SerializeField] private Button playButton;
        [SerializeField] private Button backButton;

        [Header("Play Button Feedback")]
        [Tooltip("플레이 불가 시 버튼 텍스트 변경")]
        [SerializeField] private TMP_Text playButtonText;
        [SerializeField] private string playableText = "Battle";
        [SerializeField] private string notPlayableText = "Incomplete";

        [Header("Feedback")]
        [SerializeField] private GameObject loadingPanel;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private TMP_Text titleText;

        /// <summary>
        /// Set together with _selectedSlotIndex by SelectSlot, and cleared together when there are
        /// no decks or after a delete.
        /// </summary>
        private DeckData _selectedDeck;
        private int _selectedSlotIndex = -1;
        /// <summary>
        /// Blocks a second empty-slot click from starting another creation while one is still
        /// awaited.
        /// </summary>
        private bool _isCreatingDeck = false;
        /// <summary>
        /// Preview rows this controller instantiated. They are destroyed and replaced on each
        /// preview refresh.
        /// </summary>
        private List<DeckCardView> _previewCards = new List<DeckCardView>();

        /// <summary>
        /// After a deck is created, OnNewDeckRequested fires first and OnEditDeckRequested fires
        /// next, with the new deck.
        /// </summary>
        public event System.Action OnNewDeckRequested;
        public event System.Action<DeckData> OnEditDeckRequested;
        public event System.Action<DeckData> OnPlayRequested;
        public event System.Action OnBackRequested;
        public event System.Action<DeckData> OnDeckSelectionChanged;

        #region Unity Lifecycle

        /// <summary>
        /// Runs before the first OnEnable, so slots already have their click callbacks when
        /// RefreshDeckList first fills them.
        /// </summary>
        private void Awake()
        {
            SetupButtons();
            SetupSlots();
        }

        private void Start()
        {
            Initialize();
        }

        /// <summary>
        /// Also runs on first activation before Start, when the data may not be loaded yet. The
        /// list is then drawn from whatever the manager holds, and OnDataLoaded redraws it.
        /// </summary>
        private void OnEnable()
        {
            RefreshDeckList();
        }

        #endregion

        #region Setup

        private void SetupButtons()
        {
            editDeckButton?.onClick.AddListener(OnEditDeckClicked);
            deleteDeckButton?.onClick.AddListener(OnDeleteDeckClicked);
            playButton?.onClick.AddListener(OnPlayClicked);
            backButton?.onClick.AddListener(OnBackClicked);
        }

        private void SetupSlots()
        {
            if (deckSlots == null) return;

            for (int i = 0; i < deckSlots.Length; i++)
            {
                if (deckSlots[i] != null)
                {
                    // Copied into a local so each lambda keeps its own index. Capturing the loop
                    // variable would give every lambda its final value.
                    int slotIndex = i;
                    // The slot passes its current deck to the callback, which is null while the
                    // slot is empty.
                    deckSlots[i].Setup(null, (deck) => OnSlotClicked(slotIndex, deck));
                }
            }
        }

        /// <summary>
        /// The loading panel is hidden only by OnDataLoaded, either called at once when data is
        /// already loaded or later through the subscription.
        /// </summary>
        private void Initialize()
        {
            ShowLoading(true);

            // UserDataManager에서 덱 로드
            if (UserDataManager.Instance != null && UserDataManager.Instance.IsLoaded)
            {
                OnDataLoaded();
            }
            else if (UserDataManager.Instance != null)
            {
                UserDataManager.Instance.OnDataLoaded += OnDataLoaded;
            }
        }

        private void OnDataLoaded()
        {
            if (UserDataManager.Instance != null)
            {
                // Acts as a one-shot handler. Removing it here also runs, harmlessly, when it was
                // called directly.
                UserDataManager.Instance.OnDataLoaded -= OnDataLoaded;
            }

            RefreshDeckList();
            ShowLoading(false);
        }

        #endregion

        #region Deck List

        /// <summary>
        /// Picks the deck whose Id matches the profile's SelectedDeckId. With decks [A, B, C] and B
        /// saved, slot 1 is selected; with a null or unknown id, slot 0 is selected.
        /// </summary>
        public void RefreshDeckList()
        {
            var decks = UserDataManager.Instance?.Decks ?? new List<DeckData>();

            // 정적 슬롯에 덱 할당
            for (int i = 0; i < deckSlots.Length; i++)
            {
                if (deckSlots[i] == null) continue;

                if (i < decks.Count)
                {
                    deckSlots[i].SetDeck(decks[i]);
                }
                else
                {
                    deckSlots[i].SetEmpty();
                }
            }

            // 덱 할당 완료 후 선택
            if (decks.Count > 0)
            {
                var selectedId = UserDataManager.Instance?.Profile?.SelectedDeckId;
                // FindIndex returns -1 when no deck matches, and the next line turns that into 0.
                var selectedIdx = decks.FindIndex(d => d.Id == selectedId);
                if (selectedIdx < 0) selectedIdx = 0;
                SelectSlot(selectedIdx);
            }
            else
            {
                _selectedDeck = null;
                _selectedSlotIndex = -1;
                HidePreview();
            }

            // SelectSlot updates the buttons itself. This call covers the no-deck branch, where
            // the selection was just cleared.
            UpdateButtonStates();
        }

        #endregion

        #region Slot Selection

        /// <summary>
        /// A null deck means the slot is empty, so the click creates a deck instead of selecting.
        /// </summary>
        private void OnSlotClicked(int slotIndex, DeckData deck)
        {
            if (deck != null)
            {
                SelectSlot(slotIndex);
            }
            else
            {
                OnEmptySlotClicked(slotIndex);
            }
        }

        /// <summary>
        /// Ignores an index outside either the slot array or the deck list. State is set before
        /// ShowPreview and UpdateButtonStates, which read _selectedDeck. The event is raised last,
        /// so listeners see the finished state.
        /// </summary>
        private void SelectSlot(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= deckSlots.Length) return;

            var decks = UserDataManager.Instance?.Decks;
            if (decks == null || slotIndex >= decks.Count) return;

            _selectedSlotIndex = slotIndex;
            _selectedDeck = decks[slotIndex];

            // UI 업데이트
            for (int i = 0; i < deckSlots.Length; i++)
            {
                deckSlots[i]?.SetSelected(i == slotIndex);
            }

            // 미리보기 업데이트
            ShowPreview(_selectedDeck);

            // UserDataManager에 선택 저장
            UserDataManager.Instance?.SetSelectedDeck(_selectedDeck.Id, false);

            // 버튼 상태 업데이트
            UpdateButtonStates();

            // 이벤트 발생
            OnDeckSelectionChanged?.Invoke(_selectedDeck);
        }

        public DeckData GetSelectedDeck() => _selectedDeck;

        #endregion

        #region Preview

        private void ShowPreview(DeckData deck)
        {
            if (previewPanel != null)
            {
                previewPanel.SetActive(true);
            }

            if (previewDeckName != null)
            {
                previewDeckName.text = deck.Name;
            }

            // The required size depends on the current speed mode. For example, 25 cards with a
            // deck size of 30 shows "25/30".
            int deckSize = SpeedModeConfig.GetDeckSize(SpeedModeConfig.IsEnabled);
            if (previewCardCount != null)
            {
                previewCardCount.text = $"{deck.CardCount}/{deckSize}";
            }

            // 유효하지 않은 덱 오버레이
            if (previewInvalidOverlay != null)
            {
                previewInvalidOverlay.SetActive(!deck.IsValidForCurrentMode);
            }

            // 카드 리스트 업데이트
            RefreshPreviewCardList(deck);

            // 마나커브 업데이트
            UpdateManaCurve(deck);
        }

        private void HidePreview()
        {
            if (previewPanel != null)
            {
                previewPanel.SetActive(false);
            }

            if (previewInvalidOverlay != null)
            {
                previewInvalidOverlay.SetActive(false);
            }
        }

        /// <summary>
        /// Counts copies per id, then sorts the groups. Cards [5, 5, 9] become groups (5, x2) and
        /// (9, x1), ordered by cost and then by ordinal name.
        /// </summary>
        private void RefreshPreviewCardList(DeckData deck)
        {
            // 기존 카드 제거
            foreach (var card in _previewCards)
            {
                if (card != null)
                {
                    // Destroyed at once rather than at frame end, so old rows are out of the
                    // container before the new sibling indices are assigned.
                    DestroyImmediate(card.gameObject);
                }
            }
            _previewCards.Clear();

            // Old rows are already cleared above, so a missing prefab or container leaves an empty
            // list.
            if (previewCardPrefab == null || previewCardListContainer == null)
            {
                return;
            }

            if (deck?.Cards == null || deck.Cards.Count == 0)
            {
                Debug.Log("[DeckPreview] No cards to display");
                return;
            }

            // 카드 ID별 장수 집계
            var cardCounts = new Dictionary<int, int>();
            foreach (var cardId in deck.Cards)
            {
                if (!cardCounts.ContainsKey(cardId)) cardCounts[cardId] = 0;
                cardCounts[cardId]++;
            }

            // 코스트순으로 정렬된 그룹 리스트 생성
            var orderedGroups = new List<(int cardId, int count)>();
            foreach (var kvp in cardCounts)
            {
                orderedGroups.Add((kvp.Key, kvp.Value));
            }
            // Lower cost comes first, and equal costs are ordered by ordinal name. List.Sort is
            // not stable, so groups with the same cost and name have no fixed order.
            orderedGroups.Sort((a, b) => {
                int costA = GetCardCost(a.cardId);
                int costB = GetCardCost(b.cardId);
                if (costA != costB)
                    return costA.CompareTo(costB);
                string nameA = GetCardName(a.cardId);
                string nameB = GetCardName(b.cardId);
                return string.Compare(nameA, nameB, StringComparison.Ordinal);
            });

            Debug.Log($"[DeckPreview] Refresh: {deck.Name}, {orderedGroups.Count} groups, {deck.Cards.Count} cards");

            // 카드 생성 순서대로 (코스트순)
            int orderIndex = 0;
            foreach (var (cardId, count) in orderedGroups)
            {
                var cardView = Instantiate(previewCardPrefab, previewCardListContainer);
                cardView.Setup(cardId, count);
                cardView.SetInteractive(false);
                // sibling order 명시 (Instantiate 결과 순서 보장)
                cardView.transform.SetSiblingIndex(orderIndex);
                _previewCards.Add(cardView);
                Debug.Log($"[DeckPreview]   [{orderIndex}] cost={GetCardCost(cardId)} {GetCardName(cardId)} x{count}");
                orderIndex++;
            }
        }

        /// <summary>
        /// Costs [1, 1, 2, 9] give curve[1]=2, curve[2]=1 and curve[7]=1, since 9 is clamped to 7.
        /// With a maximum of 2, bar 1 gets maxBarHeight and bars 2 and 7 get half of it. Negative
        /// costs count as 0.
        /// </summary>
        private void UpdateManaCurve(DeckData deck)
        {
            if (manaCurveBars == null || manaCurveBars.Length == 0) return;

            int[] manaCurve = new int[8]; // Mana 0-7
            if (deck?.Cards != null)
            {
                foreach (var cardId in deck.Cards)
                {
                    int mana = GetCardCost(cardId);
                    mana = Mathf.Clamp(mana, 0, 7);
                    manaCurve[mana]++;
                }
            }

            // 최대값 찾기 (스케일링)
            int maxCount = 1;
            // maxCount starts at 1, so a deck with no cards gives every bar a height of zero
            // without dividing by zero.
            foreach (var count in manaCurve) if (count > maxCount) maxCount = count;

            // UI 업데이트
            for (int i = 0; i < manaCurveBars.Length && i < 8; i++)
            {
                if (manaCurveBars[i] == null) continue;

                float height = (float)manaCurve[i] / maxCount * maxBarHeight;
                var rect = manaCurveBars[i].rectTransform;
                var size = rect.sizeDelta;
                size.y = height;
                rect.sizeDelta = size;
            }
        }

        /// <summary>
        /// Both look the card up on every call, so the sort comparer repeats these lookups for each
        /// comparison.
        /// </summary>
        private int GetCardCost(int cardId) => CardContent.Get(cardId).cost;
        private string GetCardName(int cardId) => CardContent.Get(cardId).LocalizedName ?? "";

        #endregion

        #region Actions

        /// <summary>
        /// Async void, started from a slot click. The flag is reset in finally, so the early return
        /// at the deck cap also releases it. After creation the list is redrawn, and the new deck
        /// is found by Id, selected and handed to the editor events.
        /// </summary>
        private async void OnEmptySlotClicked(int slotIndex)
        {
            if (_isCreatingDeck) return;
            _isCreatingDeck = true;

            try
            {
                var decks = UserDataManager.Instance?.Decks;
                if (decks != null && decks.Count >= maxDecks)
                {
                    SetStatus(Loc.Format("deck.browser.max_decks", maxDecks));
                    return;
                }

                ShowLoading(true);

                // 새 덱 생성
                var newDeck = await UserDataManager.Instance.CreateDeckAsync(Loc.Get("deck.btn.new_deck"));

                ShowLoading(false);

                if (newDeck != null)
                {
                    SetStatus(Loc.Get("deck.browser.created"));
                    RefreshDeckList();

                    // 새로 생성된 덱 선택
                    int newIndex = UserDataManager.Instance.Decks.FindIndex(d => d.Id == newDeck.Id);
                    if (newIndex >= 0) SelectSlot(newIndex);

                    // 에디터 화면으로 이동
                    OnNewDeckRequested?.Invoke();
                    OnEditDeckRequested?.Invoke(newDeck);
                }
                else
                {
                    SetStatus(Loc.Get("deck.browser.create_failed"));
                }
            }
            finally
            {
                _isCreatingDeck = false;
            }
        }

        /// <summary>
        /// The deck id is read before the await. On success the selection is cleared and
        /// RefreshDeckList picks the saved deck or slot 0; on failure the selection is kept.
        /// </summary>
        public async Task DeleteSelectedDeckAsync()
        {
            if (_selectedDeck == null) return;

            ShowLoading(true);

            var deckId = _selectedDeck.Id;
            var success = await UserDataManager.Instance.DeleteDeckAsync(deckId);

            ShowLoading(false);

            if (success)
            {
                SetStatus(Loc.Get("deck.browser.deleted"));
                _selectedDeck = null;
                _selectedSlotIndex = -1;
                RefreshDeckList();
            }
            else
            {
                SetStatus(Loc.Get("deck.browser.delete_failed"));
            }
        }

        /// <summary>
        /// Edit and delete need only a selection. Play also needs the deck to be valid for the
        /// current mode, and its label follows the same test.
        /// </summary>
        private void UpdateButtonStates()
        {
            bool hasSelection = _selectedDeck != null;
            bool isPlayable = _selectedDeck?.IsValidForCurrentMode ?? false;

            if (editDeckButton != null)
                editDeckButton.interactable = hasSelection;

            if (deleteDeckButton != null)
                deleteDeckButton.interactable = hasSelection;

            if (playButton != null)
                playButton.interactable = isPlayable;

            if (playButtonText != null)
                playButtonText.text = isPlayable ? Loc.Get("deck.browser.playable") : Loc.Get("deck.browser.not_playable");
        }

        private void OnEditDeckClicked()
        {
            if (_selectedDeck != null)
            {
                OnEditDeckRequested?.Invoke(_selectedDeck);
            }
        }

        private async void OnDeleteDeckClicked()
        {
            await DeleteSelectedDeckAsync();
        }

        /// <summary>
        /// The button is already non-interactable for an invalid deck, but this check is repeated.
        /// The else branch reports the current count, the required size and the mode name, with a
        /// count of 0 when nothing is selected.
        /// </summary>
        private void OnPlayClicked()
        {
            if (_selectedDeck != null && _selectedDeck.IsValidForCurrentMode)
            {
                OnPlayRequested?.Invoke(_selectedDeck);
            }
            else
            {
                // 이유 표시
                bool isSpeedMode = SpeedModeConfig.IsEnabled;
                int requiredSize = SpeedModeConfig.GetDeckSize(isSpeedMode);
                int currentCount = _selectedDeck?.CardCount ?? 0;

                string mode = isSpeedMode ? "Speed" : "Normal";
                SetStatus(Loc.Format("deck.browser.wrong_size", currentCount, requiredSize, mode));
            }
        }

        /// <summary>
        /// The event is raised before the screen hides itself. The next activation redraws the list
        /// through OnEnable.
        /// </summary>
        private void OnBackClicked()
        {
            OnBackRequested?.Invoke();
            gameObject.SetActive(false);
        }

        #endregion

        #region Feedback

        private void ShowLoading(bool show)
        {
            if (loadingPanel != null)
            {
                loadingPanel.SetActive(show);
            }
        }

        /// <summary>
        /// Every status message is also written to the log.
        /// </summary>
        private void SetStatus(string message)
        {
            if (statusText != null)
            {
                statusText.text = message;
            }
            Debug.Log($"[DeckBrowser] {message}");
        }

        #endregion
    }
}
