/*
 * Acts as the scene-wide entry point for the signed-in player's data. InitializeServices must run
 * first: it builds the data services and wires the currency, collection, deck, stats and settings
 * services, plus a StarterDeckGranter, into PlayerDataService. InitializeAsync then uses
 * PlayerDataService to load the profile once Firebase is ready and a user is signed in. Most
 * public methods forward to one service and do nothing, or return false, null or an empty list,
 * while that service is missing. An auth state change clears the cached profile and reloads it in
 * the background, and SavePlayerDataAsync queues a follow-up write while a save is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using ProjectDual.Cards;

namespace ProjectDual.Backend
{
    /// <summary>
    /// Manages all player data persistence with Firestore V2 structure.
    /// 
    /// Firestore structure:
    /// - /users/{userId} - PlayerProfileV2.ProfileV2 (main document)
    /// - /users/{userId}/cards/{cardId} - Card documents
    /// - /users/{userId}/decks/{deckId} - Deck documents
    /// - /users/{userId}/settings/game - Game settings
    /// - /users/{userId}/stats/history - Stats history
    /// </summary>
    public class PlayerDataManager : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this to the first instance; any later instance destroys its own GameObject.
        /// </summary>
        public static PlayerDataManager Instance { get; private set; }
        
        #region Properties
        
        /// <summary>
        /// The local player profile.
        /// WARNING: Never return null - this may be called before initialization.
        /// </summary>
        public PlayerProfileV2 Profile => _profile ?? new PlayerProfileV2();
        /// <summary>
        /// Null until InitializeAsync succeeds, and null again after an auth change. While it is
        /// null, Profile returns a new empty PlayerProfileV2 on each read, so changes made through
        /// Profile are not kept or saved.
        /// </summary>
        private PlayerProfileV2 _profile;
        
        /// <summary>
        /// Whether player data has been loaded.
        /// </summary>
        public bool IsLoaded { get; private set; }
        
        #endregion
        
        #region Events
        
        /// <summary>
        /// Fired when card list changes (add/remove cards).
        /// </summary>
        public event Action OnCardsChanged;
        
        /// <summary>
        /// Fired when duplicates/dust amount changes.
        /// </summary>
        public event Action OnDupesChanged;
        
        #endregion
        
        #region Private Fields
        
        private PlayerDataService _playerDataService;
        private DeckCardService _deckCardService;
        private MatchHistoryService _matchHistoryService;
        private SettingsDataService _settingsDataService;
        private CurrencyDataService _currencyDataService;
        private CollectionDataService _collectionDataService;
        private DeckDataService _deckDataService;
        private StatsDataService _statsDataService;
        
        /// <summary>
        /// Together with _pendingSave, this serializes saves: while one write is in flight, further
        /// requests only record the profile to write afterwards.
        /// </summary>
        private bool _isSaving;
        private PlayerProfileV2 _pendingSave;
        private bool _subscribedToAuthChanges;
        /// <summary>
        /// Set only for the duration of the profile load in InitializeAsync.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Caches whether the current Firebase user is anonymous; it is set when a load starts and
        /// refreshed after each reload triggered by an auth change.
        /// </summary>
        private bool _lastKnownAnonymousState = false;
        
        #endregion
        
        #region Unity Lifecycle
        
        private void Awake()
        {
            // Keeps one instance: a second manager removes its whole GameObject before
            // subscribing, so only the surviving instance handles auth changes.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            
            Instance = this;
            
            // Subscribe to auth state changes for player switching
            if (!_subscribedToAuthChanges)
            {
                // The static event keeps a reference to this instance, which is why OnDestroy
                // removes the handler again.
                AuthManager.OnAuthStateChanged += HandleAuthStateChanged;
                _subscribedToAuthChanges = true;
                Debug.Log("[PlayerDataManager] Subscribed to AuthManager state changes for player switching");
            }
        }
        
        private void OnDestroy()
        {
            // Only the registered instance unsubscribes; a duplicate destroyed in Awake never
            // subscribed.
            if (Instance == this)
            {
                // Unsubscribe from auth events
                if (_subscribedToAuthChanges)
                {
                    AuthManager.OnAuthStateChanged -= HandleAuthStateChanged;
                    _subscribedToAuthChanges = false;
                }
            }
        }
        
        #endregion
        
        #region Initialization
        
        /// <summary>
        /// Initialize and cache all services. Called once at startup.
        /// </summary>
        public void InitializeServices()
        {
            // Each call creates a new set of services; DeckCardService is handed this manager.
            _playerDataService = new PlayerDataService();
            _deckCardService = new DeckCardService(this);
            _matchHistoryService = new MatchHistoryService();
            _settingsDataService = new SettingsDataService();
            _currencyDataService = new CurrencyDataService();
            _collectionDataService = new CollectionDataService();
            _deckDataService = new DeckDataService();
            _statsDataService = new StatsDataService();
            
            // Inject sub-services into composite service
            _playerDataService.SetServices(
                _currencyDataService, 
                _collectionDataService, 
                _deckDataService, 
                _statsDataService,
                _settingsDataService,
                GetComponent<StarterDeckGranter>() ?? gameObject.AddComponent<StarterDeckGranter>());
            
            Debug.Log("[PlayerDataManager] Services initialized and cached");
        }
        
        /// <summary>
        /// Initialize player data after authentication.
        /// </summary>
        public async UniTask InitializeAsync()
        {
            // If Firebase is still not initialized when WaitForFirebase times out, execution
            // simply continues to the authentication check below.
            if (!FirebaseManager.Instance.IsInitialized)
            {
                Debug.LogWarning("[PlayerDataManager] Firebase not ready, waiting...");
                await WaitForFirebase();
            }
            
            // Without a signed-in user the method returns early and leaves IsLoaded and _profile
            // unchanged.
            if (!FirebaseManager.IsAuthenticated)
            {
                Debug.LogWarning("[PlayerDataManager] Not authenticated");
                return;
            }
            
            _isInitializing = true;
            _lastKnownAnonymousState = FirebaseManager.Auth?.CurrentUser?.IsAnonymous ?? false;
            
            try
            {
                // Requires InitializeServices to have run. LoadPlayerDataAsync reports failure by
                // returning null rather than throwing; a dereference of _profile below then throws
                // into the catch, which clears IsLoaded again.
                _profile = await _playerDataService.LoadPlayerDataAsync();
                IsLoaded = true;
                
                GameModeSettingsManager.LoadGameModeSettings(_profile);
                
                // Sets the local LastActive to client UTC time, while UpdateLastActive writes the
                // server timestamp to Firestore in the background without being awaited.
                _profile.LastActive = DateTime.UtcNow;
                _playerDataService.UpdateLastActive(_profile);
                
                Debug.Log($"[PlayerDataManager] Player data loaded: {_profile.DisplayName} (Lv.{_profile.Level}) - {_profile.Cards.Count} cards - Stats: {_profile.Stats.TotalGames} games");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[PlayerDataManager] Failed to load player data: {ex.Message}");
                IsLoaded = false;
            }
            finally
            {
                _isInitializing = false;
            }
        }
        
        #endregion
        
        #region Persistence
        
        /// <summary>
        /// Save player data to Firestore.
        /// </summary>
        public async UniTask SavePlayerDataAsync()
        {
            // Nothing is written until a profile has loaded, so an empty placeholder from Profile
            // is never saved.
            if (!IsLoaded || _profile == null) return;
            
            // A call made during an active save records the profile and returns at once, and
            // several such calls collapse into one follow-up write. Because _pendingSave refers to
            // the same object as _profile, that write sends the profile's state at the time it
            // runs.
            if (_isSaving)
            {
                _pendingSave = _profile;
                return;
            }
            
            _isSaving = true;
            
            try
            {
                Debug.Log($"[PlayerDataManager] Saving player data - {_profile.Cards.Count} cards");
                await _playerDataService.SavePlayerDataAsync(_profile);
                
                // Runs the queued write after the first one finishes. A request that arrives
                // during this second write leaves _pendingSave set, and the next call to this
                // method writes it after its own save.
                if (_pendingSave != null)
                {
                    var pending = _pendingSave;
                    _pendingSave = null;
                    await _playerDataService.SavePlayerDataAsync(pending);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[PlayerDataManager] Failed to save player data: {ex.Message}");
            }
            finally
            {
                // Reset in finally so that a failed save does not block later saves.
                _isSaving = false;
            }
        }
        
        #endregion
        
        #region Card Collection
        
        /// <summary>
        /// Add cards to player collection.
        /// </summary>
        public async UniTask AddCardsAsync(List<int> cardIds)
        {
            if (_collectionDataService != null)
                await _collectionDataService.AddCardsAsync(cardIds);
        }
        
        /// <summary>
        /// Add legacy number cards (from opening chests, etc.)
        /// </summary>
        public async UniTask AddLegacyCardsAsync(List<int> legacyCards)
        {
            // CardIdConverter translates the legacy numbering before the cards go through the
            // normal add path.
            var cardIds = CardIdConverter.ConvertLegacyCards(legacyCards);
            await AddCardsAsync(cardIds);
        }
        
        /// <summary>
        /// Set card quantity directly (replaces duplicate protection logic).
        /// </summary>
        public async UniTask<bool> SetCardQuantityAsync(int cardId, int quantity)
        {
            if (_collectionDataService == null)
                return false;
            
            return await _collectionDataService.SetCardQuantityAsync(cardId, quantity);
        }
        #endregion
        
        #region Deck Management
        
        /// <summary>
        /// Deck reads fall back to an empty list or null when InitializeServices has not run.
        /// </summary>
        public List<DeckData> GetDecks() => _deckDataService?.GetAllDecks() ?? new List<DeckData>();
        
        public DeckData GetDeck(string deckId) => _deckDataService?.GetDeck(deckId);
        
        public DeckData GetActiveDeck() => _deckDataService?.GetActiveDeck();
        
        public DeckData GetPvPDeck() => _deckDataService?.GetPvPDeck();
        
        public async UniTask<bool> SaveDeckAsync(DeckData deck)
        {
            if (_deckDataService == null) return false;
            return await _deckDataService.SaveDeckAsync(deck);
        }
        
        public async UniTask<bool> DeleteDeckAsync(string deckId)
        {
            if (_deckDataService == null) return false;
            return await _deckDataService.DeleteDeckAsync(deckId);
        }
        
        public async UniTask SetActiveDeckAsync(string deckId)
        {
            if (_deckDataService != null)
                await _deckDataService.SetActiveDeckAsync(deckId);
        }
        
        public async UniTask SetPvPDeckAsync(string deckId)
        {
            if (_deckDataService != null)
                await _deckDataService.SetPvPDeckAsync(deckId);
        }
        
        /// <summary>
        /// Without the deck service this returns a plain DeckData whose Name keeps its default "New
        /// Deck" and whose Id is unset.
        /// </summary>
        public DeckData CreateNewDeck(string name = "New Deck") => 
            _deckDataService?.CreateNewDeck(name) ?? new DeckData();
        
        #endregion
        
        #region Card Management (Decks)
        
        /// <summary>
        /// This method and the next two forward without a null check, so InitializeServices must
        /// have run first or the call throws NullReferenceException.
        /// </summary>
        public async UniTask<bool> UpdateDeckCardsAsync(string deckId, List<int> cards) => 
            await _deckCardService.UpdateDeckCardsAsync(deckId, cards);

        public async UniTask<bool> AddCardToActiveDeckAsync(int cardId) => 
            await _deckCardService.AddCardToActiveDeckAsync(cardId);

        public async UniTask<bool> RemoveCardFromActiveDeckAsync(int cardId) => 
            await _deckCardService.RemoveCardFromActiveDeckAsync(cardId);
            
        /// <summary>
        /// Filters the cached profile's cards with CardData.CanUpgrade for the given gold and dust,
        /// and returns an empty list before load.
        /// </summary>
        public List<CardData> GetUpgradableCards(int gold, int dust)
        {
            if (_profile == null) return new List<CardData>();
            return _profile.Cards.Where(c => c.CanUpgrade(gold, dust)).ToList();
        }
        #endregion
        
        #region Settings
        
        /// <summary>
        /// Saves whatever Settings object the cached profile holds, and does nothing before load.
        /// </summary>
        public async UniTask UpdateSettingsAsync()
        {
            if (_settingsDataService != null && _profile?.Settings != null)
                await _settingsDataService.SaveSettingsAsync(_profile.Settings);
        }
        
        #endregion
        
        #region Statistics
        
        /// <summary>
        /// Saves the cached profile's Stats object, and is skipped when either the profile or the
        /// service is missing.
        /// </summary>
        public async UniTask UpdateStatsAsync()
        {
            if (_statsDataService != null && _profile?.Stats != null)
                await _statsDataService.SaveStatsAsync(_profile.Stats);
        }
        
        /// <summary>
        /// Match results go through MatchHistoryService rather than through the cached Stats
        /// object.
        /// </summary>
        public async UniTask RecordMatchAsync(bool won, bool isPvE, int currentLevel, MatchStatsResult battleStats)
        {
            if (_matchHistoryService != null)
                await _matchHistoryService.RecordMatchAsync(won, isPvE, currentLevel, battleStats);
        }
        #endregion
        
        #region Currency
        
        public async UniTask AddGoldAsync(int amount)
        {
            if (_currencyDataService != null)
                await _currencyDataService.AddGoldAsync(amount);
        }
        
        /// <summary>
        /// Returns false both when the currency service is missing and when the service refuses the
        /// spend.
        /// </summary>
        public async UniTask<bool> SpendGoldAsync(int amount)
        {
            if (_currencyDataService == null)
                return false;
            return await _currencyDataService.SpendGoldAsync(amount);
        }
        
        public async UniTask AddDustAsync(int amount)
        {
            if (_currencyDataService != null)
                await _currencyDataService.AddDustAsync(amount);
        }
        
        public async UniTask<bool> SpendDustAsync(int amount)
        {
            if (_currencyDataService == null)
                return false;
            return await _currencyDataService.SpendDustAsync(amount);
        }
        
        #endregion
        
        #region Auth State Handling (Player Switching)
        
        /// <summary>
        /// Handle auth state changes for account switching.
        /// Called by AuthManager.OnAuthStateChanged.
        /// </summary>
        private void HandleAuthStateChanged(bool isAnonymous)
        {
            Debug.Log($"[PlayerDataManager] Auth state changed: IsAnonymous={isAnonymous}, _lastKnownAnonymousState={_lastKnownAnonymousState}");
            
            // Clear local state before reloading
            _profile = null;
            // Clearing the profile and this flag makes Profile return empty placeholders and
            // blocks SavePlayerDataAsync until the reload finishes, so the previous account's data
            // is neither shown nor saved in the meantime.
            IsLoaded = false;
            
            // Reload player data
            _ = ReloadAndSyncAsync();
        }
        
        /// <summary>
        /// Reload player data after auth state change.
        /// </summary>
        private async UniTask ReloadAndSyncAsync()
        {
            // HandleAuthStateChanged starts this without awaiting it. InitializeAsync catches load
            // failures itself, so a null _profile afterwards means the load failed or no user was
            // signed in.
            try
            {
                Debug.Log("[PlayerDataManager] Reloading player data after auth state change...");
                
                await InitializeAsync();
                
                if (_profile != null)
                {
                    Debug.Log($"[PlayerDataManager] Player data loaded: {_profile.DisplayName} - {_profile.Cards.Count} cards, {_profile.CurrentChapter} chapters");
                }
                else
                {
                    Debug.LogError("[PlayerDataManager] Failed to load player data after auth state change!");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[PlayerDataManager] Error reloading player data: {ex.Message}");
            }
            finally
            {
                // Update cached state
                _lastKnownAnonymousState = FirebaseManager.Auth?.CurrentUser?.IsAnonymous ?? false;
                Debug.Log($"[PlayerDataManager] Auth state sync complete. Current _lastKnownAnonymousState: {_lastKnownAnonymousState}");
            }
        }
        
        #endregion
        
        #region Helpers
        
        private async UniTask WaitForFirebase()
        {
            // Polls every 100 ms and subtracts 0.1 from a 10-second budget, which gives about 100
            // checks. On timeout it returns without error and the caller continues.
            var timeout = 10f;
            while (!FirebaseManager.Instance.IsInitialized && timeout > 0)
            {
                await UniTask.Delay(100);
                timeout -= 0.1f;
            }
        }
        
        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await; the returned task is discarded.
        /// </summary>
        public void AddCardsToCurrentDeck(List<int> cardIds) => 
            _ = AddCardsToCurrentDeckAsync(cardIds);
            
        public async UniTask AddCardsToCurrentDeckAsync(List<int> cardIds)
        {
            if (_deckCardService != null)
                await _deckCardService.AddCardsToCurrentDeckAsync(cardIds);
        }
        #endregion
    }
}
