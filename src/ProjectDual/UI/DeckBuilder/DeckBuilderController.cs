/*
 * Runs the deck builder screen. It edits a clone of one deck and keeps three things in step: that
 * clone, a map from card id to spare copies (owned minus copies in the deck), and a dirty flag.
 * Clicks in the collection grid and the deck list become add and remove calls against those three.
 * OpenForNewDeck or OpenForEdit has to load a deck first, because the card, save, clear, rename,
 * import and export paths return early while none is loaded. Saving goes through UserDataManager
 * and raises OnDeckSaved, and the back button saves a dirty deck before raising OnExitRequested.
 * Craft, disenchant and bulk-disenchant results rebuild the spare counts and reapply the current
 * filter and search, while deck codes move decks in and out as a prefixed Base64 list of
 * "cardId:copies" pairs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Backend;
using ProjectDual.Cards;
using ProjectDual.Achievement;

namespace ProjectDual.UI.DeckBuilder
{
    /// <summary>
    /// Main controller for the Deck Builder screen
    /// </summary>
    public class DeckBuilderController : MonoBehaviour
    {
        [Header("Views")]
        [SerializeField] private CollectionPaginationView collectionView;
        [SerializeField] private DeckListView deckListView;

        [Header("Components")]
        [SerializeField] private FilterPanelController filterPanel;
        [SerializeField] private DeckPanelExpander deckExpander;

        [Header("Header")]
        [SerializeField] private Button backButton;
        [SerializeField] private Button saveButton;
        [SerializeField] private TMP_Text titleText;

        [Header("Deck Info")]
        [SerializeField] private TMP_Text deckNameText;
        [SerializeField] private TMP_Text cardCountText;
        [SerializeField] private Image validationIcon;
        /// <summary>
        /// RefreshDeckInfoUI tints validationIcon with one of these two colours, chosen by
        /// DeckData.IsValid on the edited clone.
        /// </summary>
        [SerializeField] private Color validColor = Color.green;
        [SerializeField] private Color invalidColor = Color.red;

        [Header("Deck Rename Panel")]
        [SerializeField] private GameObject renamePanelRoot;
        [SerializeField] private TMP_InputField renameInputField;
        [SerializeField] private Button renameConfirmButton;
        [SerializeField] private Button renameCancelButton;
        [SerializeField] private TMP_Text renameErrorText;

        [Header("Search")]
        [SerializeField] private TMP_InputField searchInput;

        [Header("Sort (미사용 - Cost 기본 정렬)")]
        [SerializeField] private TMP_Dropdown sortDropdown;

        [Header("Buttons")]
        [SerializeField] private Button clearDeckButton;
        [SerializeField] private Button resetFilterButton;

        [Header("Crafting (M2)")]
        [SerializeField] private Button collectionModeButton;
        [SerializeField] private TMP_Text collectionModeText;
        [SerializeField] private TMP_Text dustText;
        [SerializeField] private CardDetailPanel cardDetailPanel;

        [Header("Bulk Disenchant")]
        [SerializeField] private Button disenchantAllButton;
        [SerializeField] private TMP_Text disenchantAllText;
        [SerializeField] private BulkDisenchantPanel bulkDisenchantPanel;

        [Header("Feedback")]
        [SerializeField] private GameObject loadingPanel;
        [SerializeField] private TMP_Text statusText;

        [Header("Import/Export")]
        [SerializeField] private Button importButton;
        [SerializeField] private Button exportButton;
        [SerializeField] private GameObject importPanel;
        [SerializeField] private TMP_InputField importInputField;
        [SerializeField] private Button importConfirmButton;
        [SerializeField] private Button importCancelButton;

        // State
        private DeckData _currentDeck;
        /// <summary>
        /// Set by every successful add, remove, clear and rename. Cleared when a deck is loaded and
        /// after a successful save. It decides whether the save button is interactable and whether
        /// OnBackClicked saves before exiting.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Chooses between the new and edit title strings in RefreshDeckInfoUI.
        /// </summary>
        private bool _isNewDeck;
        /// <summary>
        /// Maps card id to owned copies minus copies in the edited deck. Cards missing from the
        /// collection have no entry, and a value can go below zero when the deck holds more copies
        /// than are owned, which GetAvailableCount clamps to 0.
        /// </summary>
        private Dictionary<int, int> _availableCards = new Dictionary<int, int>();
        private FilterPanelController.FilterState _currentFilter = FilterPanelController.FilterState.None;
        /// <summary>
        /// Passed to collectionView.ApplyFilter together with _currentFilter, so a filter change
        /// keeps the search text and a search change keeps the filter.
        /// </summary>
        private string _searchQuery = "";

        // Constants
        private const int DECK_NAME_MIN = 2;
        /// <summary>
        /// Also becomes the rename input's character limit in OpenRenamePanel, so typing stops at
        /// this length before validation runs.
        /// </summary>
        private const int DECK_NAME_MAX = 12;
        /// <summary>
        /// Read again on every access, so the size limit and the "count/max" label follow the
        /// current speed mode setting without reloading the deck.
        /// </summary>
        private int MaxDeckSize => SpeedModeConfig.GetDeckSize(SpeedModeConfig.IsEnabled);

        [Header("Debug")]
        [SerializeField] private bool enableDebugLog = true;

        // Events
        public event System.Action<bool> OnExitRequested;
        public event System.Action<DeckData> OnDeckSaved;

        #region Initialization

        /// <summary>
        /// Listeners are attached once here. OnDisable only collapses the deck panel, so the
        /// subscriptions stay in place across disable and enable cycles.
        /// </summary>
        private void Awake()
        {
            SetupButtons();
            SetupSearch();
            SetupSort();
            SetupCallbacks();
        }

        private void OnDisable()
        {
            // 다른 창 전환 시 덱 패널 즉시 접기
            deckExpander?.CollapseImmediate();
        }

        private void SetupButtons()
        {
            backButton?.onClick.AddListener(OnBackClicked);
            saveButton?.onClick.AddListener(OnSaveClicked);
            clearDeckButton?.onClick.AddListener(OnClearDeckClicked);
            resetFilterButton?.onClick.AddListener(OnResetFilterClicked);
            collectionModeButton?.onClick.AddListener(OnCollectionModeToggle);
            disenchantAllButton?.onClick.AddListener(OnDisenchantAllClicked);
            // The bulk panel does the disenchanting itself and reports the card count and dust
            // back through this event.
            if (bulkDisenchantPanel != null)
            {
                bulkDisenchantPanel.OnDisenchanted += OnBulkDisenchantCompleted;
            }
            renameConfirmButton?.onClick.AddListener(OnRenameConfirm);
            renameCancelButton?.onClick.AddListener(OnRenameCancel);

            // Rename 패널 초기 비활성화
            if (renamePanelRoot != null)
                renamePanelRoot.SetActive(false);

            // Import/Export buttons
            importButton?.onClick.AddListener(OnImportClicked);
            exportButton?.onClick.AddListener(OnExportClicked);
            importConfirmButton?.onClick.AddListener(OnImportConfirm);
            importCancelButton?.onClick.AddListener(OnImportCancel);
            if (importPanel != null)
                importPanel.SetActive(false);
        }

        private void SetupSearch()
        {
            if (searchInput != null)
            {
                searchInput.onValueChanged.AddListener(OnSearchChanged);
            }
        }

        private void SetupSort()
        {
            // 정렬 UI 제거됨. Cost 기본 정렬 사용.
        }

        /// <summary>
        /// Each child component is null-checked on its own, so the controller still runs with any
        /// of them left unassigned in the inspector.
        /// </summary>
        private void SetupCallbacks()
        {
            if (filterPanel != null)
            {
                filterPanel.OnFilterChanged += OnFilterChanged;
            }

            if (collectionView != null)
            {
                collectionView.OnCardClicked += OnCollectionCardClicked;
                collectionView.OnCraftRequested += OnCraftRequested;
                collectionView.OnCardLongPressed += OnCardLongPressed;
            }

            if (deckListView != null)
            {
                deckListView.OnCardClicked += OnDeckCardClicked;
            }

            if (deckExpander != null)
            {
                deckExpander.OnExpandStateChanged += OnDeckExpandStateChanged;
            }

            if (cardDetailPanel != null)
            {
                cardDetailPanel.OnCardCrafted += OnDetailPanelCrafted;
                cardDetailPanel.OnCardDisenchanted += OnDetailPanelDisenchanted;
            }
        }

        #endregion

        #region Deck Management

        /// <summary>
        /// Open deck builder for new deck
        /// </summary>
        public async void OpenForNewDeck()
        {
            ShowLoading(true);
            // Set before the await so RefreshDeckInfoUI, reached through LoadDeckInternal, picks
            // the new-deck title.
            _isNewDeck = true;

            // The deck is created in UserDataManager before any edit. If this returns null,
            // nothing is loaded and any previously loaded clone stays in _currentDeck.
            var newDeck = await UserDataManager.Instance.CreateDeckAsync("New Deck");

            if (newDeck != null)
            {
                LoadDeckInternal(newDeck);
                SetStatus(Loc.Get("deck.status.editing_new"));
            }
            else
            {
                SetStatus(Loc.Get("deck.status.create_failed"));
            }

            // Reached on both branches, so the loading panel is hidden whether creation succeeded
            // or failed.
            ShowLoading(false);
        }

        /// <summary>
        /// Open deck builder for editing existing deck
        /// </summary>
        public void OpenForEdit(DeckData deck)
        {
            // A null deck logs an error and leaves all builder state as it was.
            if (deck == null)
            {
                Debug.LogError("[DeckBuilder] OpenForEdit: deck is null");
                return;
            }

            _isNewDeck = false;
            LoadDeckInternal(deck);
            // This status line is built inline from the deck name instead of going through Loc
            // like the other statuses.
            SetStatus($"'{deck.Name}' 덱을 편집합니다");
        }

        /// <summary>
        /// Get current deck being edited
        /// </summary>
        public DeckData GetCurrentDeck()
        {
            return _currentDeck;
        }

        /// <summary>
        /// Check if there are unsaved changes
        /// </summary>
        public bool HasUnsavedChanges()
        {
            return _isDirty;
        }

        /// <summary>
        /// The order matters. The clone must exist before the collection view is handed its
        /// delegates and before RefreshAvailableCards subtracts deck cards, and RefreshUI then
        /// reads the rebuilt state.
        /// </summary>
        private void LoadDeckInternal(DeckData deck)
        {
            // Edits go to a copy, so Discard leaves UserDataManager's deck as last saved.
            _currentDeck = deck.Clone();
            // A freshly loaded deck starts clean, so the save button is disabled until the first
            // edit.
            _isDirty = false;

            // 덱 패널 접기 (열린 상태로 새 덱을 열면 잘못된 상태 방지)
            if (deckExpander != null && deckExpander.IsExpanded)
            {
                deckExpander.Collapse();
            }

            // Initialize collection view with delegates (스트리밍 방식)
            if (collectionView != null)
            {
                // The grid receives method groups, not counts, so it reads owned and in-deck
                // numbers live whenever it draws a cell instead of holding a snapshot.
                collectionView.Initialize(GetOwnedCount, GetDeckCardCount);
            }

            // Reset filter state when opening deck builder
            if (filterPanel != null)
            {
                filterPanel.ResetFilterState();
                Debug.Log("[DeckBuilder] Filter reset requested");
            }

            // Must follow the clone assignment above, because the subtraction pass reads
            // _currentDeck.Cards.
            RefreshAvailableCards();
            RefreshUI();
            RefreshDisenchantAllButton();

            if (enableDebugLog)
            {
                LogInventoryState();
            }

            Debug.Log($"[DeckBuilder] Loaded deck: {deck.Name} ({deck.CardCount}/{MaxDeckSize})");

        }

        /// <summary>
        /// Calculate available cards (inventory - deck)
        /// </summary>
        private void RefreshAvailableCards()
        {
            // The map is rebuilt from scratch. For example, collection {"101":2,"205":1} with deck
            // [101,101,205,300] yields 101→0 and 205→0, and 300 gets no entry.
            _availableCards.Clear();

            // With no manager or collection the map stays empty, so GetAvailableCount reports 0
            // for every card and nothing can be added.
            var collection = UserDataManager.Instance?.Collection;

            // DEBUG: Log if collection is null
            if (collection == null)
            {
                Debug.LogWarning("[DeckBuilder] Collection is NULL! No cards will be shown.");
                return;
            }

            if (enableDebugLog)
            {
                Debug.Log($"[DeckBuilder] Collection has {collection.Cards?.Count ?? 0} card types");
            }

            // Start with collection
            foreach (var kvp in collection.Cards)
            {
                // Collection keys are strings, and any key that does not parse as an int is
                // skipped.
                if (int.TryParse(kvp.Key, out int cardId))
                {
                    _availableCards[cardId] = kvp.Value;
                }
            }

            // Subtract deck cards
            if (_currentDeck?.Cards != null)
            {
                foreach (int cardId in _currentDeck.Cards)
                {
                    // A deck card with no collection entry is not subtracted and gets no entry.
                    if (_availableCards.ContainsKey(cardId))
                    {
                        _availableCards[cardId]--;
                    }
                }
            }
        }

        /// <summary>
        /// Get available count for a specific card
        /// </summary>
        public int GetAvailableCount(int cardId)
        {
            // An id with no entry counts as 0 spare copies, and a negative value is clamped, so -1
            // reads as 0.
            if (!_availableCards.TryGetValue(cardId, out int count))
                return 0;
            return Mathf.Max(0, count);
        }

        /// <summary>
        /// Get owned count for a specific card (from inventory)
        /// </summary>
        public int GetOwnedCount(int cardId)
        {
            // Reads the collection itself, not _availableCards, so this is the total owned
            // whatever the deck holds.
            var collection = UserDataManager.Instance?.Collection;
            if (collection == null)
                return 0;

            // The collection is keyed by the decimal text of the card id.
            string cardIdStr = cardId.ToString();
            if (!collection.Cards.TryGetValue(cardIdStr, out int count))
                return 0;

            return count;
        }

        /// <summary>
        /// Get deck count for a specific card
        /// </summary>
        public int GetDeckCardCount(int cardId)
        {
            // Returns 0 when no deck is loaded.
            return _currentDeck?.GetCardCount(cardId) ?? 0;
        }

        #endregion

        #region Filtering

        private void OnFilterChanged(FilterPanelController.FilterState newFilter)
        {
            // Stored so later reapplications after search, crafting or disenchanting use the same
            // filter.
            _currentFilter = newFilter;
            ApplyFiltersAndSort();
        }

        /// <summary>
        /// Sorting is left to collectionView; this only passes the current filter and search text.
        /// </summary>
        private void ApplyFiltersAndSort()
        {
            // 필터/검색 변경 시 그리드 리셋 후 새 데이터로 재생성
            collectionView?.ApplyFilter(_currentFilter, _searchQuery);
        }

        #endregion

        #region Card Operations

        /// <summary>
        /// Add card to deck
        /// </summary>
        /// <returns>True if successful</returns>
        public bool AddCardToDeck(int cardId)
        {
            // The checks run in a fixed order: loaded deck, deck size, rarity copy limit, then
            // spare copies. The first one that fails sets a status message (except the missing
            // deck) and returns false without touching the deck.
            if (_currentDeck == null)
                return false;

            // Check deck size
            if (_currentDeck.CardCount >= MaxDeckSize)
            {
                SetStatus(Loc.Get("deck.status.max_cards"));
                return false;
            }

            // Rarity-based copy limit (Legendary=1, 나머지=2)
            var cardDef = CardContent.Get((CardId)(ushort)cardId);
            // The rarity comes from the static card definition, not from the collection, so the
            // limit applies even to cards the player owns many copies of.
            int maxCopies = RarityHelper.GetMaxCopies(cardDef.rarity);
            if (_currentDeck.GetCardCount(cardId) >= maxCopies)
            {
                // The localized rarity label is joined with an inline suffix that also states
                // maxCopies.
                string rarityName = cardDef.rarity == Rarity.Legendary ? Loc.Get("deck.status.legendary_limit") : Loc.Get("deck.status.copy_limit");
                SetStatus($"{rarityName} {maxCopies}장까지만 넣을 수 있습니다");
                return false;
            }

            // Check availability (inventory)
            if (GetAvailableCount(cardId) <= 0)
            {
                // Reached when every owned copy is already in the deck or the card is not owned at
                // all.
                SetStatus(Loc.Get("deck.status.not_enough_owned"));
                return false;
            }

            // Add to deck
            _currentDeck.AddCard(cardId);
            // The clone changes, but UserDataManager's copy stays untouched until SaveCurrentDeck.
            _isDirty = true;

            // Update available cards
            if (_availableCards.ContainsKey(cardId))
            {
                // An entry always exists here, because the availability check above only passes
                // for ids with a positive entry. The map is adjusted by one instead of being
                // rebuilt.
                _availableCards[cardId]--;
            }

            // Only the deck info and the deck list redraw here; OnCollectionCardClicked refreshes
            // the matching grid cell.
            RefreshDeckInfoUI();
            deckListView?.RefreshView();

            return true;
        }

        /// <summary>
        /// Remove card from deck
        /// </summary>
        /// <returns>True if successful</returns>
        public bool RemoveCardFromDeck(int cardId)
        {
            if (_currentDeck == null)
                return false;

            // When DeckData.RemoveCard reports that nothing was removed, the dirty flag and the
            // spare map are left unchanged.
            if (!_currentDeck.RemoveCard(cardId))
                return false;

            _isDirty = true;

            // Update available cards
            if (_availableCards.ContainsKey(cardId))
            {
                _availableCards[cardId]++;
            }
            else
            {
                // A card with no entry, such as one that was in the deck but not in the
                // collection, starts at 1.
                _availableCards[cardId] = 1;
            }

            RefreshDeckInfoUI();
            deckListView?.RefreshView();

            return true;
        }

        /// <summary>
        /// Save current deck
        /// </summary>
        public async System.Threading.Tasks.Task SaveCurrentDeck()
        {
            if (_currentDeck == null)
                return;

            ShowLoading(true);

            // The edited clone is what gets saved.
            bool success = await UserDataManager.Instance.SaveDeckAsync(_currentDeck);

            // 성취: 누적 덱 편집 카운트 증가 (신규 생성 포함 편집 1회)
            AchievementManager.Instance?.OnDeckEdited();

            if (success)
            {
                // The flag is cleared only on success, so after a failed save the back button
                // tries to save again.
                _isDirty = false;
                SetStatus(Loc.Get("deck.status.saved"));
                // Subscribers receive the controller's clone, which later edits keep changing.
                OnDeckSaved?.Invoke(_currentDeck);
            }
            else
            {
                SetStatus(Loc.Get("deck.status.save_failed"));
            }

            ShowLoading(false);
        }

        /// <summary>
        /// Clear all cards from deck
        /// </summary>
        public void ClearDeck()
        {
            if (_currentDeck == null)
                return;

            // The card list is emptied in place, and the name and other deck fields are kept.
            _currentDeck.Cards.Clear();
            _isDirty = true;

            // 미보유 카드 상태도 초기화
            deckListView?.ClearMissingCards();

            // Instead of incrementing per removed card, the spare map is rebuilt from the
            // collection, which also restores every owned copy at once.
            RefreshAvailableCards();
            RefreshUI();

            SetStatus(Loc.Get("deck.status.cleared"));
        }

        #endregion

        #region UI Refresh

        private void RefreshUI()
        {
            // Deck info first, then the grid is re-filtered with the stored filter and search,
            // then the deck list is handed the clone and this controller.
            RefreshDeckInfoUI();
            ApplyFiltersAndSort();
            deckListView?.SetDeck(_currentDeck, this);
        }

        private void RefreshDeckInfoUI()
        {
            if (deckNameText != null && _currentDeck != null)
            {
                deckNameText.text = _currentDeck.Name;
            }

            // Update title text (Edit/New)
            if (titleText != null && _currentDeck != null)
            {
                titleText.text = _isNewDeck ? Loc.Get("deck.title.new") : Loc.Get("deck.title.edit");
            }

            if (cardCountText != null && _currentDeck != null)
            {
                cardCountText.text = $"{_currentDeck.CardCount}/{MaxDeckSize}";
            }

            if (validationIcon != null && _currentDeck != null)
            {
                bool isValid = _currentDeck.IsValid;
                validationIcon.color = isValid ? validColor : invalidColor;
            }

            if (saveButton != null)
            {
                // Save is offered only while there are unsaved edits.
                saveButton.interactable = _isDirty;
            }
        }

        private void ShowLoading(bool show)
        {
            if (loadingPanel != null)
            {
                loadingPanel.SetActive(show);
            }
        }

        private void SetStatus(string message)
        {
            if (statusText != null)
            {
                statusText.text = message;
            }
            // Every status message is also written to the Unity log.
            Debug.Log($"[DeckBuilder] {message}");
        }

        private void LogInventoryState()
        {
            var collection = UserDataManager.Instance?.Collection;
            if (collection == null)
            {
                Debug.LogError("[DeckBuilder] DEBUG: Collection is NULL!");
                return;
            }

            Debug.Log($"[DeckBuilder] DEBUG: Inventory has {collection.Cards.Count} card types:");
            // Every entry is counted, but only the first ten are printed; for 14 entries, ten
            // lines appear followed by "... and 4 more".
            int count = 0;
            foreach (var kvp in collection.Cards)
            {
                if (count < 10) // Log first 10 only
                {
                    Debug.Log($"  - CardId '{kvp.Key}' x{kvp.Value}");
                }
                count++;
            }
            if (count > 10)
            {
                Debug.Log($"  ... and {count - 10} more");
            }
        }

        #endregion

        #region Event Handlers

        private async void OnBackClicked()
        {
            // Open filter panels, the rename panel and the expanded deck panel are closed before
            // any await, so the screen is left tidy while the save runs.
            filterPanel?.CloseAllPanels();
            CloseRenamePanel();
            deckExpander?.CollapseImmediate();

            // Save if dirty, then request exit
            if (_isDirty && _currentDeck != null)
            {
                // Awaited, so OnExitRequested fires only after the save attempt finishes.
                await SaveCurrentDeck();
            }
            // Raised whether or not the save succeeded.
            OnExitRequested?.Invoke(false);
        }

        private async void OnSaveClicked()
        {
            await SaveCurrentDeck();
        }

        private void OnClearDeckClicked()
        {
            ClearDeck();
        }

        private void OnResetFilterClicked()
        {
            filterPanel?.ResetFilter();
            // Cleared before the reapply below, so the grid comes back showing neither the old
            // filter nor the old search.
            _searchQuery = "";
            if (searchInput != null)
            {
                searchInput.text = "";
            }
            ApplyFiltersAndSort();
        }

        private void OnSearchChanged(string query)
        {
            // Every change to the input reapplies the filter and search to the grid.
            _searchQuery = query;
            ApplyFiltersAndSort();
        }

        #endregion

        #region Deck Rename

        public void OpenRenamePanel()
        {
            // Does nothing when no deck is loaded.
            if (_currentDeck == null) return;
            if (renamePanelRoot != null) renamePanelRoot.SetActive(true);
            if (renameInputField != null)
            {
                renameInputField.text = _currentDeck.Name;
                // Caps typing at the maximum name length, so the too-long branch in
                // OnRenameConfirm is reached mainly through text set in code.
                renameInputField.characterLimit = DECK_NAME_MAX;
                renameInputField.ActivateInputField();
            }
            if (renameErrorText != null) renameErrorText.text = "";
        }

        public void OnRenameConfirm()
        {
            if (_currentDeck == null || renameInputField == null) return;
            // Whitespace at the ends is trimmed before the length checks, so "  A  " becomes "A",
            // and length 1 fails the minimum of 2.
            string name = renameInputField.text?.Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                ShowRenameError(Loc.Get("deck.rename.empty"));
                return;
            }
            if (name.Length < DECK_NAME_MIN)
            {
                ShowRenameError(Loc.Format("deck.rename.too_short", DECK_NAME_MIN));
                return;
            }
            if (name.Length > DECK_NAME_MAX)
            {
                ShowRenameError(Loc.Format("deck.rename.too_long", DECK_NAME_MAX));
                return;
            }

            // Only the clone is renamed; the new name is stored when the deck is saved.
            _currentDeck.Name = name;
            _isDirty = true;
            if (deckNameText != null)
                deckNameText.text = name;
            RefreshDeckInfoUI();
            deckListView?.RefreshView();

            SetStatus(Loc.Format("deck.rename.success", name));
            // The panel closes only on success, so a validation error stays visible while the
            // player edits the name.
            CloseRenamePanel();
        }

        public void OnRenameCancel()
        {
            CloseRenamePanel();
        }

        private void CloseRenamePanel()
        {
            if (renamePanelRoot != null) renamePanelRoot.SetActive(false);
        }

        private void ShowRenameError(string message)
        {
            if (renameErrorText != null)
                renameErrorText.text = message;
            Debug.Log($"[DeckBuilder] Rename error: {message}");
        }

        #endregion

        #region Collection View Event Handlers

        /// <summary>
        /// Collection 카드 클릭 (덱에 추가)
        /// </summary>
        private void OnCollectionCardClicked(int cardId)
        {
            if (AddCardToDeck(cardId))
            {
                // Only that card's grid cell is redrawn, and only when the add went through.
                collectionView?.RefreshCard(cardId);
            }
        }

        /// <summary>
        /// Deck 카드 클릭 (덱에서 제거)
        /// </summary>
        private void OnDeckCardClicked(int cardId)
        {
            if (RemoveCardFromDeck(cardId))
            {
                // 스트리밍 방식: 해당 카드만 갱신
                collectionView?.RefreshCard(cardId);
            }
        }

        private void OnDeckExpandStateChanged(bool isExpanded)
        {
            // 덱 패널이 열리면 다른 필터 패널 닫기 (슬롯 겹침 방지)
            if (isExpanded)
            {
                // Opening the deck panel closes the filter panels; collapsing it leaves them as
                // they are.
                filterPanel?.CloseAllPanels();
            }
            Debug.Log($"[DeckBuilder] Deck panel expanded: {isExpanded}");
        }

        #endregion

        #region Crafting System (M2)

        private void OnCollectionModeToggle()
        {
            // Whether all cards are shown is kept in the filter panel; this controller only reads
            // it back for the label and dust refresh.
            filterPanel?.ToggleShowAllCards();
            UpdateCollectionModeUI();
        }

        /// <summary>
        /// 우클릭 제작 요청
        /// </summary>
        private void OnCraftRequested(int cardId)
        {
            ShowCardDetail(cardId);
        }

        /// <summary>
        /// 롱프레스 상세 보기
        /// </summary>
        private void OnCardLongPressed(int cardId)
        {
            ShowCardDetail(cardId);
        }

        private void ShowCardDetail(int cardId)
        {
            if (cardDetailPanel == null)
            {
                Debug.LogWarning("[DeckBuilder] CardDetailPanel not assigned");
                return;
            }

            // The detail panel is given the total owned count, not the spare count left after the
            // deck.
            int ownedCount = GetOwnedCount(cardId);
            cardDetailPanel.Show(cardId, ownedCount);
        }

        private void OnDetailPanelCrafted(int cardId)
        {
            RefreshDustDisplay();
            RefreshDisenchantAllButton();
            // Crafting raises the owned count, so spare counts are rebuilt before the filter is
            // applied again and the grid redraws owned counts through the live delegates.
            RefreshAvailableCards();
            collectionView?.ApplyFilter(_currentFilter, _searchQuery);

            // The card definition is looked up here only for its localized name in the status
            // message.
            CardDef card = CardContent.Get(cardId);
            ShowStatus(Loc.Format("deck.craft.done", card.LocalizedName));
        }

        private void OnDetailPanelDisenchanted(int cardId)
        {
            RefreshDustDisplay();
            RefreshDisenchantAllButton();
            // Disenchanting lowers owned counts, so spare counts are rebuilt before the grid is
            // re-filtered, the same as after crafting.
            RefreshAvailableCards();
            collectionView?.ApplyFilter(_currentFilter, _searchQuery);

            CardDef card = CardContent.Get(cardId);
            ShowStatus(Loc.Format("deck.disenchant.done", card.LocalizedName));
        }

        private void UpdateCollectionModeUI()
        {
            // Treated as not showing all cards when no filter panel is assigned.
            bool isCollection = filterPanel?.IsShowAllCards ?? false;

            // Button text
            if (collectionModeText != null)
            {
                collectionModeText.text = isCollection ? Loc.Get("deck.collection") : Loc.Get("deck.codex");
            }

            // Dust display
            RefreshDustDisplay();
            RefreshDisenchantAllButton();
        }

        private void RefreshDustDisplay()
        {
            if (dustText != null)
            {
                // Shows 0 when the manager or profile is missing.
                int dust = UserDataManager.Instance?.Profile?.Dust ?? 0;
                dustText.text = dust.ToString();
            }
        }

        /// <summary>
        /// Does the same as SetStatus and is the one the crafting and bulk handlers call.
        /// </summary>
        private void ShowStatus(string message)
        {
            if (statusText != null)
            {
                statusText.text = message;
            }
            Debug.Log($"[DeckBuilder] {message}");
        }
        #endregion

        #region Bulk Disenchant

        private void OnDisenchantAllClicked()
        {
            var um = UserDataManager.Instance;
            if (um == null || um.Collection == null) return;

            // A detailed preview is built first, and the panel is shown only when there are extra
            // copies to disenchant.
            var preview = um.PreviewDisenchantAllExtrasDetailed();
            if (!preview.HasExtras)
            {
                ShowStatus(Loc.Get("deck.bulk.nothing"));
                return;
            }

            if (bulkDisenchantPanel != null)
            {
                // The panel carries out the disenchant and reports back through OnDisenchanted,
                // handled by OnBulkDisenchantCompleted.
                bulkDisenchantPanel.Show(preview);
            }
            else
            {
                Debug.LogWarning("[DeckBuilder] BulkDisenchantPanel not assigned");
            }
        }

        /// <summary>
        /// Dust, button state, spare counts and the grid all refresh because owned counts changed.
        /// </summary>
        private void OnBulkDisenchantCompleted(int count, int dust)
        {
            ShowStatus(Loc.Format("deck.bulk.result", count, dust));
            RefreshDustDisplay();
            RefreshDisenchantAllButton();
            RefreshAvailableCards();
            collectionView?.ApplyFilter(_currentFilter, _searchQuery);
        }

        private void RefreshDisenchantAllButton()
        {
            if (disenchantAllButton == null) return;

            var um = UserDataManager.Instance;
            if (um == null || um.Collection == null)
            {
                disenchantAllButton.interactable = false;
                return;
            }

            // A lighter preview gives only the total card count and estimated dust, which are
            // enough for the button state and label.
            var (cardCount, estimatedDust) = um.PreviewDisenchantAllExtras();
            // The button is disabled when there are no extra copies to disenchant.
            disenchantAllButton.interactable = cardCount > 0;

            if (disenchantAllText != null)
            {
                disenchantAllText.text = cardCount > 0
                    ? Loc.Format("deck.bulk.btn_with_dust", estimatedDust)
                    : Loc.Get("deck.bulk.btn");
            }
        }
        #endregion

        #region Import/Export

        /// <summary>
        /// 붙여넣기로 덱 코드 가져오기 (성공/미보유 집계 반환)
        /// </summary>
        public (int added, int missing) ImportDeckCode(string code)
        {
            // Returns (0, 0) without changing anything when no deck is loaded.
            if (_currentDeck == null)
                return (0, 0);

            var result = DecodeDeckCode(code);
            if (result == null || result.Count == 0)
            {
                SetStatus(Loc.Get("deck.code.invalid"));
                return (0, 0);
            }

            // The deck is emptied only after a non-empty decode, so an invalid code leaves the
            // current deck as it was. ClearDeck also wipes any earlier missing-card markers, and
            // its status message is replaced below.
            ClearDeck();

            int added = 0;
            var missing = new Dictionary<int, int>();

            foreach (var (cardId, copies) in result)
            {
                // Ids with no card definition are logged and skipped, and they count toward
                // neither added nor missing.
                if (!CardContent.TryGet((CardId)(ushort)cardId, out _))
                {
                    Debug.LogWarning($"[DeckBuilder] Import: unknown cardId={cardId}");
                    continue;
                }

                for (int i = 0; i < copies; i++)
                {
                    // Each copy goes through AddCardToDeck, so copies refused by the deck size or
                    // rarity limit count as missing too. For example, "101:2" with one owned copy
                    // gives added 1 and missing {101:1}, and repeated entries for the same id are
                    // each processed in turn.
                    if (GetAvailableCount(cardId) > 0 && AddCardToDeck(cardId))
                    {
                        added++;
                    }
                    else if (missing.ContainsKey(cardId))
                    {
                        missing[cardId]++;
                    }
                    else
                    {
                        missing[cardId] = 1;
                    }
                }
            }

            // 미보유 카드를 덱 목록에 회색 표시
            if (missing.Count > 0)
            {
                // Copies that could not be added are handed to the deck list so they can be shown
                // greyed out.
                deckListView?.SetMissingCards(missing);

                int missingTotal = System.Linq.Enumerable.Sum(missing.Values);
                SetStatus($"{added}장 추가, {missingTotal}장 미보유");
                Debug.Log($"[DeckBuilder] Import: {added} added, {missingTotal} missing");
            }
            else
            {
                SetStatus($"{added}장 추가 완료");
                Debug.Log($"[DeckBuilder] Import: {added} added, all owned");
            }

            // Returns the number of copies placed and the total number of copies that could not be
            // placed.
            return (added, System.Linq.Enumerable.Sum(missing.Values));
        }

        /// <summary>
        /// 현재 덱을 코드로 내보내기
        /// </summary>
        public string ExportDeckCode()
        {
            // Returns null when there is no deck or it has no cards, and OnExportClicked shows a
            // nothing-to-export status for that case.
            if (_currentDeck == null || _currentDeck.Cards == null || _currentDeck.CardCount == 0)
                return null;

            return EncodeDeck(_currentDeck);
        }

        /// <summary>
        /// DeckData → "PD1-" + Base64(CSV "cardId:copies,..." UTF8)
        /// </summary>
        public static string EncodeDeck(DeckData deck)
        {
            // Copies are grouped by id and ordered by ascending id, so a deck [205,101,101]
            // becomes "101:2,205:1" whatever order the cards were added in.
            var grouped = deck.Cards
                .GroupBy(id => id)
                .OrderBy(g => g.Key)
                .Select(g => $"{g.Key}:{g.Count()}");

            string csv = string.Join(",", grouped);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(csv);
            // The comma-separated text is UTF-8 encoded, Base64 encoded and prefixed with the
            // version tag that DecodeDeckCode strips.
            return "PD1-" + System.Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// "PD1-" + Base64 → (cardId, copies) 리스트 (실패 시 null)
        /// </summary>
        public static List<(int cardId, int copies)> DecodeDeckCode(string code)
        {
            try
            {
                if (string.IsNullOrEmpty(code)) return null;

                string trimmed = code.Trim();
                // The prefix is optional, so a bare Base64 string is decoded the same way.
                if (trimmed.StartsWith("PD1-"))
                    trimmed = trimmed.Substring(4);

                // Text that is not valid Base64 throws FormatException, which the catch below
                // turns into null.
                byte[] bytes = System.Convert.FromBase64String(trimmed);
                string csv = System.Text.Encoding.UTF8.GetString(bytes);

                var result = new List<(int, int)>();
                foreach (string pair in csv.Split(','))
                {
                    // Pieces that are not exactly two colon-separated integers are skipped without
                    // any error.
                    var parts = pair.Trim().Split(':');
                    if (parts.Length == 2
                        && int.TryParse(parts[0], out int cardId)
                        && int.TryParse(parts[1], out int copies))
                    {
                        // Copy counts are forced into 1..2, so "101:5" decodes as 2 and "101:0" as
                        // 1, and card ids are not checked here.
                        result.Add((cardId, Mathf.Clamp(copies, 1, 2)));
                    }
                }

                // Null when no pair could be parsed, so callers see a single failure value.
                return result.Count > 0 ? result : null;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[DeckBuilder] DecodeDeckCode failed: {ex.Message}");
                return null;
            }
        }

        private void OnImportClicked()
        {
            if (importPanel != null)
            {
                importPanel.SetActive(true);
                // Clears the old text without firing the field's change listeners.
                importInputField?.SetTextWithoutNotify("");
            }
        }

        private void OnImportConfirm()
        {
            string code = importInputField?.text?.Trim();
            if (!string.IsNullOrEmpty(code))
            {
                ImportDeckCode(code);
            }
            else
            {
                SetStatus(Loc.Get("deck.code.empty"));
            }
            // The panel closes after both a confirmed import and the empty-input message.
            importPanel?.SetActive(false);
        }

        private void OnImportCancel()
        {
            importPanel?.SetActive(false);
        }

        private void OnExportClicked()
        {
            string code = ExportDeckCode();
            if (code != null)
            {
                // Puts the code on the system clipboard through Unity's GUIUtility.
                GUIUtility.systemCopyBuffer = code;
                SetStatus(Loc.Get("deck.code.copied"));
                Debug.Log($"[DeckBuilder] Exported: {code}");
            }
            else
            {
                SetStatus(Loc.Get("deck.code.nothing_export"));
            }
        }

        #endregion
    }
}
