/*
 * Reads, creates and writes the player profile document under the users collection, keyed by the
 * current Firebase user id. LoadPlayerDataAsync first reads or creates that profile, and an
 * existing document may trigger a starter-deck grant, default parameters and a currency sync along
 * the way. It then fills in cards, decks and stats in parallel, followed by settings and deck
 * preferences from their own services. SetServices must run before any load. Failures are logged:
 * a load returns null and a save returns without rethrowing.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace ProjectDual.Backend
{
    /// <summary>
    /// Handles all player data loading and saving.
    /// Address: /users/{userId}
    /// Extracted from PlayerDataManager for single responsibility.
    /// </summary>
    public class PlayerDataService
    {
        private CurrencyDataService _currencyService;
        private CollectionDataService _collectionService;
        private DeckDataService _deckService;
        private StatsDataService _statsService;
        private SettingsDataService _settingsService;
        private StarterDeckGranter _starterDeckGranter;
        public async UniTask<PlayerProfileV2> LoadPlayerDataAsync()
        {
            Debug.Log("[PlayerDataService] Loading player data from V2 structure...");
            
            try
            {
                // Ensure services are initialized
                if (_collectionService == null)
                {
                    // Only the collection service is checked as the sign that SetServices ran; the
                    // other services are used without their own null checks.
                    Debug.LogError("[PlayerDataService] Not initialized! Call SetServices first.");
                    return null;
                }
                
                // Load profile (includes Settings if embedded)
                var profile = await LoadOrCreateProfileAsync();
                
                // Load sub-collections in parallel for faster loading
                var cardsTask = _collectionService.LoadCardsAsync();
                var decksTask = _deckService.LoadAllDecksAsync();
                var statsTask = _statsService.GetStatsAsync();
                
                // The profile is loaded first, so any starter deck granted during that step is
                // already stored when cards and decks are read here. The three reads run
                // concurrently, and if any of them fails the await throws into the catch.
                var results = await UniTask.WhenAll(cardsTask, decksTask, statsTask);
                
                // WhenAll returns the three values as a tuple, so each one is read from it
                // without awaiting the tasks again.
                var cards = results.Item1;
                var decks = results.Item2;
                var stats = results.Item3;
                
                // Try to load Settings from subcollection (V2) or keep from profile (V1)
                var settings = await _settingsService.LoadSettingsAsync();
                if (settings != null)
                {
                    profile.Settings = settings;
                }
                // else: keep profile.Settings as loaded from old profile-embedded format
                
                // Load deck preferences
                var deckPrefs = await _deckService.LoadDeckPreferencesAsync();
                
                // The sub-collection results replace whatever the profile document held for cards,
                // decks, stats and deck preferences.
                profile.Cards = cards;
                profile.Decks = decks;
                profile.Stats = stats;
                profile.DeckPreferences = deckPrefs;
                
                Debug.Log($"[PlayerDataService] Loaded: {profile.DisplayName} (Lv.{profile.Level}) - {profile.Cards.Count} cards, {profile.Decks.Count} decks, {profile.Stats.TotalGames} games");
                
                return profile;
            }
            catch (Exception ex)
            {
                // Errors become a null result, which the caller has to handle.
                Debug.LogError($"[PlayerDataService] Failed to load player data: {ex.Message}");
                return null;
            }
        }
        
        public async UniTask SavePlayerDataAsync(PlayerProfileV2 profile)
        {
            // Skips the write with only a warning when Firebase isn't ready or no user id is
            // available.
            if (!FirebaseManager.Instance.IsInitialized || string.IsNullOrEmpty(FirebaseManager.UserId))
            {
                Debug.LogWarning("[PlayerDataService] Cannot save - not authenticated");
                return;
            }
            
            try
            {
                var userDoc = FirebaseManager.Firestore.Collection(FirestorePaths.UsersCollection)
                    .Document(FirebaseManager.UserId);
                
                // MergeAll writes the dictionary's fields into the existing document and leaves
                // its other fields untouched.
                await userDoc.SetAsync(profile.ToDictionary(), Firebase.Firestore.SetOptions.MergeAll);
                Debug.Log("[PlayerDataService] Profile saved");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[PlayerDataService] Failed to save player data: {ex.Message}");
            }
        }
        
        public void UpdateLastActive(PlayerProfileV2 profile)
        {
            // Not awaited. The server timestamp is written whatever value the profile argument's
            // LastActive holds.
            _ = UpdateLastActiveAsync();
        }
        
        private async UniTask UpdateLastActiveAsync()
        {
            try
            {
                // Firestore's UpdateAsync fails when the document does not exist; here that
                // failure is only logged as a warning.
                await FirebaseManager.Firestore.Collection(FirestorePaths.UsersCollection)
                    .Document(FirebaseManager.UserId)
                    .UpdateAsync("lastActive", Firebase.Firestore.FieldValue.ServerTimestamp);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[PlayerDataService] Failed to update lastActive: {ex.Message}");
            }
        }
        private async UniTask<PlayerProfileV2> LoadOrCreateProfileAsync()
        {
            var userDoc = FirebaseManager.Firestore.Collection(FirestorePaths.UsersCollection)
                .Document(FirebaseManager.UserId);
            
            var snapshot = await userDoc.GetSnapshotAsync();
            
            if (snapshot.Exists)
            {
                var dataDict = snapshot.ToDictionary();
                var profile = PlayerProfileV2.FromDictionary(dataDict);
                
                // Existing documents pass through the starter-deck check, then parameter defaults,
                // then the currency sync, in that order.
                await EnsureStarterDeckAsync(snapshot.Id);
                await EnsureParametersInDataAsync(profile, dataDict);
                
                await _currencyService.SyncCurrencyFromFirestoreAsync(profile);
                
                return profile;
            }
            else
            {
                return await CreateNewProfileAsync();
            }
        }
        
        private async UniTask EnsureStarterDeckAsync(string docId)
        {
            if (_starterDeckGranter == null)
            {
                Debug.LogError("[PlayerDataService] StarterDeckGranter is null - this should not happen");
                return;
            }
            
            // The granter decides whether the player still needs a starter deck; players who are
            // already set up return here.
            if (!await _starterDeckGranter.IsNewPlayerAsync())
                return;
            
            Debug.Log($"[PlayerDataService] Returning player (ID: {docId}) missing starter deck, granting...");
            
            var success = await _starterDeckGranter.GrantStarterDeckAsync();
            if (success)
            {
                // Re-reads the user document after a successful grant, so game mode settings are
                // loaded from its updated state.
                var updatedDoc = await FirebaseManager.Firestore
                    .Collection(FirestorePaths.UsersCollection)
                    .Document(FirebaseManager.UserId)
                    .GetSnapshotAsync();
                GameModeSettingsManager.LoadGameModeSettings(updatedDoc);
            }
        }
        
        private async UniTask<PlayerProfileV2> CreateNewProfileAsync()
        {
            Debug.Log("[PlayerDataService] Creating new profile for user");
            
            // The new profile is saved before the starter deck grant and the stats write, so the
            // user document exists before those later steps.
            var profile = PlayerProfileV2.CreateNew(FirebaseManager.UserId);
            profile.Settings = SettingsDataService.CreateDefaultSettings();
            
            // Currency is synced from Firestore even for a new profile, before that profile's
            // first save.
            await _currencyService.SyncCurrencyFromFirestoreAsync(profile);
            await SavePlayerDataAsync(profile);
            
            if (_starterDeckGranter != null)
            {
                await _starterDeckGranter.GrantStarterDeckAsync();
                
                var updatedDoc = await FirebaseManager.Firestore
                    .Collection(FirestorePaths.UsersCollection)
                    .Document(FirebaseManager.UserId)
                    .GetSnapshotAsync();
                GameModeSettingsManager.LoadGameModeSettings(updatedDoc);
            }
            
            // Fresh stats are saved through the stats service and also attached to the returned
            // profile.
            var statsData = UserStatsData.CreateNew();
            await _statsService.SaveStatsAsync(statsData);
            profile.Stats = statsData;
            
            Debug.Log("[PlayerDataService] New profile created successfully");
            return profile;
        }
        
        private async UniTask EnsureParametersInDataAsync(PlayerProfileV2 profile, System.Collections.Generic.Dictionary<string, object> dataDict)
        {
            try
            {
                // Only a dictionary with no parameters field gets defaults, chosen for speed or
                // normal mode from SpeedModeConfig.IsEnabled, followed by a full profile save.
                if (!ParameterManager.HasParameters(dataDict))
                {
                    Debug.Log("[PlayerDataService] Profile missing 'parameters' field, creating...");
                    profile.Parameters = ParameterManager.CreateDefaultParameters(SpeedModeConfig.IsEnabled);
                    await SavePlayerDataAsync(profile);
                    Debug.Log($"[PlayerDataService] Created default parameters with mode: {(SpeedModeConfig.IsEnabled ? "Speed" : "Normal default")}");
                }
                else
                {
                    GameModeSettingsManager.LoadGameModeSettings(dataDict);
                    // The log treats float.MaxValue as a disabled timer.
                    Debug.Log($"[PlayerDataService] Loaded game mode settings from Firestore: turnTimerEnabled={SpeedModeConfig.GetTurnLimitSeconds() != float.MaxValue}, roundTimerEnabled={SpeedModeConfig.GetRoundDurationSeconds() != float.MaxValue}");
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed here so that a parameters problem does not stop the profile
                // load.
                Debug.LogError($"[PlayerDataService] Failed to ensure parameters in data: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Set services needed for player data operations.
        /// </summary>
        public void SetServices(
            CurrencyDataService currencyService,
            CollectionDataService collectionService,
            DeckDataService deckService,
            StatsDataService statsService,
            SettingsDataService settingsService,
            StarterDeckGranter starterDeckGranter = null)
        {
            // Stores references only and must run before LoadPlayerDataAsync. With a null granter,
            // existing profiles log an error and new profiles skip the starter deck grant.
            _currencyService = currencyService;
            _collectionService = collectionService;
            _deckService = deckService;
            _statsService = statsService;
            _settingsService = settingsService;
            _starterDeckGranter = starterDeckGranter;
        }
    }
}
