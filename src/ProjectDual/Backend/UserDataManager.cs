/*
 * Loads the signed-in player's profile, card collection, match stats and decks from Firestore and
 * keeps them in memory for the rest of the game to read and change. Loading starts from
 * AuthManager's sign-in event, or in Start when a session was already restored. A player with no
 * profile document gets defaults. Change methods edit the in-memory data first and then write the
 * whole document back through SaveDataAsync or SaveDeckAsync. Most of them give up early when the
 * matching data is still null, and achievement hooks are called along the way.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Firebase.Firestore;
using ProjectDual.Achievement;
using ProjectDual.Cards;
using ProjectDual.UI.Lobby;
using UnityEngine;

namespace ProjectDual.Backend
{
    /// <summary>
    /// 유저 데이터 매니저 (AppRoot 자식 서비스)
    ///
    /// 로그인(AuthManager.OnSignedIn) 후 프로필/컬렉션/통계/덱을 불러오고,
    /// 재화/카드/덱 변경을 Firestore에 저장한다.
    ///
    /// [저장 위치]
    ///   프로필:   /users/{uid}/data/profile     (UserProfileData)
    ///   컬렉션:   /users/{uid}/data/collection  (UserCollectionData)
    ///   통계:     /users/{uid}/data/stats       (UserStatsData)
    ///   덱:       /users/{uid}/decks/{deckId}   (DeckData)
    /// </summary>
    public class UserDataManager : MonoBehaviour
    {
        public static UserDataManager Instance { get; private set; }

        [Header("Config")]
        [SerializeField] private StarterDeckConfigSO starterDeckConfig;

        [Header("Settings")]
        [SerializeField] private bool logStatus = true;

        // 일반 매치 골드 보상 (난이도별 PvE 보상은 ChallengePanelController 상수 사용)
        private const int PvpWinGold = 30;
        private const int PvpLoseGold = 10;
        private const int AiWinGold = 20;
        private const int AiLoseGold = 5;

        /// <summary>
        /// Set at the start of LoadUserDataAsync; until then SaveDataAsync returns false.
        /// </summary>
        private FirebaseFirestore _db;
        private AuthManager _auth;

        // 이벤트
        public event Action OnDataLoaded;
        public event Action<UserProfileData> OnProfileUpdated;

        // Properties
        public bool IsLoaded { get; private set; }
        /// <summary>
        /// Set as soon as a load starts, before any read succeeds; DataDoc and DecksCollection
        /// build every path from it.
        /// </summary>
        public string UserId { get; private set; }
        public UserProfileData Profile { get; private set; }
        public UserCollectionData Collection { get; private set; }
        public UserStatsData StatsData { get; private set; }
        /// <summary>
        /// Kept in createdAt order from the load; saved decks replace their entry in place and new
        /// ones are appended.
        /// </summary>
        public List<DeckData> Decks { get; private set; } = new List<DeckData>();

        /// <summary>프로필의 selectedDeckId에 해당하는 덱 (없으면 null)</summary>
        public DeckData SelectedDeck => Profile == null ? null : Decks.Find(d => d.Id == Profile.SelectedDeckId);

        /// <summary>스타터 컨텐츠를 아직 받지 않은 신규 유저</summary>
        public bool NeedsOnboarding => Profile != null && !Profile.StarterDeckGranted;

        /// <summary>
        /// Zero when no profile is loaded, so HasFreePacks is false before loading.
        /// </summary>
        public int FreePackCount => Profile?.FreePacks ?? 0;
        public bool HasFreePacks => FreePackCount > 0;

        public int GetProfileIconId() => Profile?.ProfileIconId ?? 0;

        /// <summary>
        /// Also false with no profile, which SpendGoldAsync relies on before it touches Profile.
        /// </summary>
        public bool HasEnoughGold(int amount) => Profile != null && Profile.Gold >= amount;

        private void Awake()
        {
            // Only the first instance stays; later ones destroy their GameObject so Instance keeps
            // pointing at the first.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            _auth = AuthManager.Instance;
            if (_auth == null)
            {
                Debug.LogError("[UserDataManager] AuthManager not found");
                return;
            }

            // Subscribing before checking IsSignedIn covers both a sign-in that arrives later and
            // one already finished.
            _auth.OnSignedIn += OnSignedIn;
            // 이미 로그인된 경우 (세션 복원이 먼저 끝난 경우)
            if (_auth.IsSignedIn)
                _ = LoadUserDataAsync(_auth.UserId);
        }

        private void OnDestroy()
        {
            if (_auth != null) _auth.OnSignedIn -= OnSignedIn;
            if (Instance == this) Instance = null;
        }

        private void OnSignedIn(AuthResult result)
        {
            // Failed sign-ins are ignored and leave any loaded data as it was.
            if (result.Success)
                _ = LoadUserDataAsync(result.UserId);
        }

        // ==========================================
        // 로드
        // ==========================================

        private DocumentReference DataDoc(string name) =>
            _db.Collection("users").Document(UserId).Collection("data").Document(name);

        private CollectionReference DecksCollection =>
            _db.Collection("users").Document(UserId).Collection("decks");

        private async Task LoadUserDataAsync(string userId)
        {
            // 같은 유저로 이미 로드했으면 다시 읽지 않음
            if (IsLoaded && UserId == userId) return;

            // IsLoaded drops and UserId switches before the reads, so a load that fails midway
            // leaves IsLoaded false while UserId and whichever of Profile, Collection, StatsData
            // or Decks were already read hold the new user's values.
            IsLoaded = false;
            UserId = userId;
            _db = FirebaseFirestore.DefaultInstance;

            try
            {
                var profileSnap = await DataDoc("profile").GetSnapshotAsync();
                // A missing profile document marks a new user; the default collection and stats
                // are written only in that case.
                bool isNewUser = !profileSnap.Exists;
                Profile = isNewUser ? UserProfileData.CreateNew() : profileSnap.ConvertTo<UserProfileData>();
                // Refreshed on every load, which is why the profile is written back below even for
                // existing players.
                Profile.LastLoginAt = Timestamp.GetCurrentTimestamp();

                var collectionSnap = await DataDoc("collection").GetSnapshotAsync();
                Collection = collectionSnap.Exists
                    ? collectionSnap.ConvertTo<UserCollectionData>()
                    : new UserCollectionData { UpdatedAt = Timestamp.GetCurrentTimestamp() };

                var statsSnap = await DataDoc("stats").GetSnapshotAsync();
                StatsData = statsSnap.Exists ? statsSnap.ConvertTo<UserStatsData>() : UserStatsData.CreateNew();

                // Decks come back sorted by createdAt, and the list is rebuilt rather than merged.
                var decksSnap = await DecksCollection.OrderBy("createdAt").GetSnapshotAsync();
                Decks = new List<DeckData>();
                foreach (var doc in decksSnap.Documents)
                    Decks.Add(doc.ConvertTo<DeckData>());

                await DataDoc("profile").SetAsync(Profile);
                if (isNewUser)
                {
                    await DataDoc("collection").SetAsync(Collection);
                    await DataDoc("stats").SetAsync(StatsData);
                }

                IsLoaded = true;
                // Runs only after IsLoaded is true and before either event fires.
                AchievementManager.Instance?.Initialize();
                if (logStatus)
                    Debug.Log($"[UserDataManager] Loaded {userId} (new={isNewUser}): Gold={Profile.Gold} Dust={Profile.Dust} " +
                              $"Cards={Collection.TotalCardCount} Decks={Decks.Count}");

                OnProfileUpdated?.Invoke(Profile);
                OnDataLoaded?.Invoke();
            }
            catch (Exception e)
            {
                // Any Firestore or conversion error ends the load here: it is logged, IsLoaded
                // stays false and neither event fires.
                Debug.LogError($"[UserDataManager] Load failed: {e.Message}");
            }
        }

        // ==========================================
        // 저장
        // ==========================================

        public Task<bool> SaveProfileAsync() => SaveDataAsync("profile", Profile, () => OnProfileUpdated?.Invoke(Profile));

        /// <summary>저장 후 수집 업적 갱신 (총 장수, 전설 카드 수)</summary>
        public Task<bool> SaveCollectionAsync() => SaveDataAsync("collection", Collection,
            () => AchievementManager.Instance?.OnCardCollectionChanged(Collection.TotalCardCount, Collection.LegendaryCount));

        private Task<bool> SaveStatsAsync() => SaveDataAsync("stats", StatsData);

        /// <summary>Writes one of the player's data documents (users/{uid}/data/{name}); false when not loaded or the write fails.</summary>
        private async Task<bool> SaveDataAsync(string name, object data, Action onSaved = null)
        {
            // A null data object means that part was never loaded; a null _db means no load has
            // started.
            if (data == null || _db == null) return false;
            try
            {
                await DataDoc(name).SetAsync(data);
                // The callback runs only after a successful write, so OnProfileUpdated and the
                // collection achievements follow stored data.
                onSaved?.Invoke();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[UserDataManager] Save {name} failed: {e.Message}");
                return false;
            }
        }

        // ==========================================
        // 덱
        // ==========================================

        /// <summary>선택 덱 변경. saveToServer=false면 메모리만 (다음 프로필 저장 때 함께 저장)</summary>
        public void SetSelectedDeck(string deckId, bool saveToServer)
        {
            if (Profile == null) return;
            // A null id is stored as an empty string, the same value used for no selection.
            Profile.SelectedDeckId = deckId ?? "";
            if (saveToServer) _ = SaveProfileAsync();
        }

        public async Task<DeckData> CreateDeckAsync(string name)
        {
            var deck = DeckData.CreateNew(name);
            // Returns null when the save is refused or fails, and the new deck is then not in
            // Decks.
            return await SaveDeckAsync(deck) ? deck : null;
        }

        public async Task<bool> SaveDeckAsync(DeckData deck)
        {
            // Needs a finished load and a deck with a non-empty Id.
            if (!IsLoaded || deck == null || string.IsNullOrEmpty(deck.Id)) return false;
            // The timestamp is set on the caller's deck before the write, so it changes even when
            // the write then fails.
            deck.UpdatedAt = Timestamp.GetCurrentTimestamp();
            try
            {
                await DecksCollection.Document(deck.Id).SetAsync(deck);
            }
            catch (Exception e)
            {
                Debug.LogError($"[UserDataManager] SaveDeck failed: {e.Message}");
                return false;
            }
            // Decks changes only after the write succeeds; on failure the list keeps its previous
            // copy.
            int index = Decks.FindIndex(d => d.Id == deck.Id);
            // 목록에는 저장된 상태의 사본을 둔다 (편집 중인 덱의 미저장 변경이 섞이지 않도록)
            var saved = deck.Clone();
            if (index >= 0) Decks[index] = saved;
            else Decks.Add(saved);
            if (logStatus) Debug.Log($"[UserDataManager] Deck saved: {deck.Name} ({deck.CardCount} cards)");
            return true;
        }

        public async Task<bool> DeleteDeckAsync(string deckId)
        {
            if (!IsLoaded) return false;
            var deck = Decks.Find(d => d.Id == deckId);
            // Only decks in the loaded list can be deleted; an unknown id returns false without
            // contacting Firestore.
            if (deck == null) return false;
            try
            {
                await DecksCollection.Document(deckId).DeleteAsync();
            }
            catch (Exception e)
            {
                Debug.LogError($"[UserDataManager] DeleteDeck failed: {e.Message}");
                return false;
            }
            // The local list and selection change only after the remote delete succeeded. Profile
            // is non-null here because IsLoaded turns true only after a profile was set.
            Decks.Remove(deck);
            if (Profile.SelectedDeckId == deckId)
            {
                Profile.SelectedDeckId = "";
                await SaveProfileAsync();
            }
            if (logStatus) Debug.Log($"[UserDataManager] Deck deleted: {deck.Name} ({deckId})");
            return true;
        }

        // ==========================================
        // 카드
        // ==========================================

        public async Task<bool> AddCardsAsync(Dictionary<int, int> cards)
        {
            // Counts are added in memory before the single save; if that save fails the call
            // returns false but the cards stay in Collection until the next load.
            if (Collection == null) return false;
            foreach (var kvp in cards)
                Collection.AddCard(kvp.Key, kvp.Value);
            return await SaveCollectionAsync();
        }

        public Task<bool> AddCardsAsync(int cardId, int amount)
        {
            return AddCardsAsync(new Dictionary<int, int> { { cardId, amount } });
        }

        /// <summary>카드 제작: 가루 차감 후 1장 추가. 가루 부족/최대 보유 시 실패</summary>
        public async Task<bool> CraftCardAsync(int cardId, Rarity rarity)
        {
            if (Profile == null || Collection == null) return false;

            // Both checks run before anything changes, so a refused craft leaves dust, craft count
            // and collection untouched.
            int cost = RarityHelper.GetCraftCost(rarity);
            if (Profile.Dust < cost)
            {
                Debug.Log($"[UserDataManager] Craft refused: not enough dust ({Profile.Dust}/{cost})");
                return false;
            }
            // Example: with a limit of 2 copies, owning 2 already refuses, while owning 1 lets the
            // craft reach 2.
            if (Collection.GetCardCount(cardId) >= RarityHelper.GetMaxCopies(rarity))
            {
                Debug.Log($"[UserDataManager] Craft refused: card {cardId} already at max copies");
                return false;
            }

            Profile.Dust -= cost;
            Profile.CraftCount++;
            Collection.AddCard(cardId, 1);
            AchievementManager.Instance?.OnCardCrafted();
            // Both documents are written even if the profile save fails; true means both writes
            // succeeded.
            bool ok = await SaveProfileAsync();
            return await SaveCollectionAsync() && ok;
        }

        /// <summary>카드 분해: 1장 제거 후 가루 추가. 보유 카드가 없으면 실패</summary>
        public async Task<bool> DisenchantCardAsync(int cardId, Rarity rarity)
        {
            if (Profile == null || Collection == null) return false;

            // Removing the copy first means dust is credited only when a copy really existed.
            if (!Collection.RemoveCard(cardId, 1))
            {
                Debug.Log($"[UserDataManager] Disenchant refused: no copy of card {cardId}");
                return false;
            }

            Profile.Dust += RarityHelper.GetDisenchantValue(rarity);
            bool ok = await SaveProfileAsync();
            return await SaveCollectionAsync() && ok;
        }

        /// <summary>최대 보유 수 초과분 (일반/희귀/영웅) 미리보기</summary>
        public BulkDisenchantPreview PreviewDisenchantAllExtrasDetailed()
        {
            var preview = new BulkDisenchantPreview();
            if (Collection == null) return preview;

            foreach (var (cardId, rarity, extra) in GetExtras())
            {
                // Example: 3 copies over the limit of a rarity worth 5 dust each add 3 to that
                // rarity's count and 15 to its dust. Legendary never reaches this switch because
                // GetExtras drops it.
                int dust = extra * RarityHelper.GetDisenchantValue(rarity);
                switch (rarity)
                {
                    case Rarity.Common: preview.CommonCount += extra; preview.CommonDust += dust; break;
                    case Rarity.Rare: preview.RareCount += extra; preview.RareDust += dust; break;
                    case Rarity.Epic: preview.EpicCount += extra; preview.EpicDust += dust; break;
                }
            }
            return preview;
        }

        public (int cardCount, int estimatedDust) PreviewDisenchantAllExtras()
        {
            var preview = PreviewDisenchantAllExtrasDetailed();
            return (preview.TotalCount, preview.TotalDust);
        }

        /// <summary>초과분 일괄 분해 → (분해 장수, 획득 가루)</summary>
        public async Task<(int count, int dust)> DisenchantAllExtrasAsync()
        {
            if (Profile == null || Collection == null) return (0, 0);

            int count = 0, dust = 0;
            // GetExtras builds its list before any removal, so Collection.Cards is not changed
            // while it is being enumerated.
            foreach (var (cardId, rarity, extra) in GetExtras())
            {
                // A failed removal skips that card, so the totals can come out lower than the
                // preview.
                if (!Collection.RemoveCard(cardId, extra)) continue;
                count += extra;
                dust += extra * RarityHelper.GetDisenchantValue(rarity);
            }
            // With nothing to disenchant, nothing is written.
            if (count == 0) return (0, 0);

            Profile.Dust += dust;
            // Save results are not checked; the totals are returned however the writes end.
            await SaveProfileAsync();
            await SaveCollectionAsync();
            if (logStatus) Debug.Log($"[UserDataManager] Disenchanted {count} extra cards for {dust} dust");
            return (count, dust);
        }

        // 전설은 일괄 분해 대상 아님 (미리보기에 전설 항목 없음)
        private List<(int cardId, Rarity rarity, int extra)> GetExtras()
        {
            var extras = new List<(int, Rarity, int)>();
            foreach (var kvp in Collection.Cards)
            {
                // Collection keys are strings; keys that do not parse as a card id are skipped, as
                // are ids CardContent reports as invalid.
                if (!int.TryParse(kvp.Key, out int cardId)) continue;
                CardDef card = CardContent.Get(cardId);
                if (!card.IsValid || card.rarity == Rarity.Legendary) continue;
                // Only copies above the rarity's limit count, so 2 copies at a limit of 2 give 0
                // and are left out.
                int extra = kvp.Value - RarityHelper.GetMaxCopies(card.rarity);
                if (extra > 0) extras.Add((cardId, card.rarity, extra));
            }
            return extras;
        }

        // ==========================================
        // 재화
        // ==========================================

        public async Task<bool> AddGoldAsync(int amount)
        {
            if (Profile == null) return false;
            // The in-memory total keeps the change even when the save returns false; the same
            // holds for the other currency methods below.
            Profile.Gold += amount;
            return await SaveProfileAsync();
        }

        public async Task<bool> SpendGoldAsync(int amount)
        {
            if (!HasEnoughGold(amount))
            {
                Debug.Log($"[UserDataManager] Spend refused: not enough gold ({Profile?.Gold ?? 0}/{amount})");
                return false;
            }
            // HasEnoughGold already ruled out a null Profile.
            Profile.Gold -= amount;
            return await SaveProfileAsync();
        }

        public async Task<bool> AddDustAsync(int amount)
        {
            if (Profile == null) return false;
            Profile.Dust += amount;
            return await SaveProfileAsync();
        }

        public async Task<bool> AddGemsAsync(int amount)
        {
            if (Profile == null) return false;
            Profile.Gems += amount;
            return await SaveProfileAsync();
        }

        public async Task<bool> AddFreePacksAsync(int amount)
        {
            if (Profile == null) return false;
            Profile.FreePacks += amount;
            return await SaveProfileAsync();
        }

        public async Task<bool> SpendFreePackAsync()
        {
            // HasFreePacks is false for a missing profile and for zero packs, so this method never
            // takes the count below zero.
            if (!HasFreePacks) return false;
            Profile.FreePacks--;
            return await SaveProfileAsync();
        }

        // ==========================================
        // 온보딩 / 프로필
        // ==========================================

        /// <summary>
        /// 스타터 컨텐츠 1회 지급: 스타터덱 카드, 기본덱, 선택 속성 덱, 시작 재화.
        /// selectedElement가 비어 있으면 기본덱만 덱으로 지급.
        /// </summary>
        public async Task GrantStarterContentAsync(string selectedElement)
        {
            // Missing data or config throws here instead of returning false, so callers must
            // catch.
            if (Profile == null || Collection == null)
                throw new InvalidOperationException("User data not loaded");
            // StarterDeckGranted makes the whole grant happen once per player; a second call only
            // logs.
            if (Profile.StarterDeckGranted)
            {
                if (logStatus) Debug.Log("[UserDataManager] Starter content already granted");
                return;
            }
            if (starterDeckConfig == null)
                throw new InvalidOperationException("StarterDeckConfig not assigned");

            // 카드: 모든 스타터덱을 만들 수 있는 수량
            foreach (var kvp in starterDeckConfig.GetCardGrantAmounts())
                Collection.AddCard(kvp.Key, kvp.Value);

            // 덱: 기본덱 + 선택 속성 덱 (덱의 카드는 모두 보유하도록 부족분 지급)
            var grantedDecks = new List<StarterDeckEntry>();
            // BasicDeckGranted is checked separately, so a player who already has the basic deck
            // gets only the element deck.
            if (starterDeckConfig.HasValidBasicDeck && !Profile.BasicDeckGranted)
                grantedDecks.Add(starterDeckConfig.BasicDeck);
            // An empty element, or one with no deck in the config, yields only the basic deck.
            var elementDeck = string.IsNullOrEmpty(selectedElement) ? null : starterDeckConfig.GetDeckByElement(selectedElement);
            if (elementDeck != null)
                grantedDecks.Add(elementDeck);

            foreach (var entry in grantedDecks)
            {
                var deck = DeckData.CreateNew(entry.deckName);
                deck.Cards = new List<int>(entry.cardIds);
                foreach (int cardId in entry.UniqueCardIds)
                {
                    // Tops up ownership so every copy in the deck is owned. Example: the deck
                    // holds 3 of a card and the collection 1, so 2 are added; owning 4 adds none.
                    int missing = deck.GetCardCount(cardId) - Collection.GetCardCount(cardId);
                    if (missing > 0) Collection.AddCard(cardId, missing);
                }
                // The save result is not checked, so the deck id is selected below even if this
                // write failed.
                await SaveDeckAsync(deck);
                if (entry == starterDeckConfig.BasicDeck) Profile.BasicDeckGranted = true;
                // 선택 속성 덱이 있으면 그 덱, 없으면 기본덱 선택
                Profile.SelectedDeckId = deck.Id;
            }

            // 재화
            Profile.Gold += starterDeckConfig.StarterGold;
            Profile.Dust += starterDeckConfig.StarterDust;
            Profile.Gems += starterDeckConfig.StarterGems;
            Profile.StarterDeckGranted = true;

            // The collection is written before the profile, which carries StarterDeckGranted and
            // the new currencies.
            await SaveCollectionAsync();
            await SaveProfileAsync();
            if (logStatus)
                Debug.Log($"[UserDataManager] Starter content granted: element='{selectedElement}' " +
                          $"Cards={Collection.TotalCardCount} Decks={Decks.Count} Gold={Profile.Gold}");
        }

        public async Task<bool> SetTutorialCompletedAsync()
        {
            if (Profile == null) return false;
            Profile.TutorialCompleted = true;
            return await SaveProfileAsync();
        }

        public async Task<bool> SetProfileIconAsync(int iconId)
        {
            if (Profile == null) return false;
            Profile.ProfileIconId = iconId;
            return await SaveProfileAsync();
        }

        // ==========================================
        // 매치 결과 / 보상
        // ==========================================

        /// <summary>
        /// 전적 기록. opponentRating > 0 이면 ELO 레이팅 갱신 (PvP), 0이면 기록만 (PvE).
        /// 레이팅 변동값 반환.
        /// </summary>
        public async Task<int> RecordGameResultAsync(bool won, int opponentRating)
        {
            if (Profile == null || StatsData == null) return 0;

            // An opponentRating of 0 or below counts as PvE and leaves the rating alone.
            bool isPvE = opponentRating <= 0;
            int ratingChange = 0;
            if (!isPvE)
            {
                // TotalGames is read before the increment below, so the change is based on the
                // games played before this one.
                ratingChange = EloRatingSystem.GetRatingChange(Profile.Rating, opponentRating, won, Profile.TotalGames);
                Profile.Rating += ratingChange;
            }

            Profile.TotalGames++;
            if (won) Profile.Wins++;
            else Profile.Losses++;

            // StatsData receives the rating after this game's change.
            StatsData.RecordMatch(won, isPvE, Profile.Rating);

            // Both saves run even if the first fails, and their results are not checked.
            await SaveProfileAsync();
            await SaveStatsAsync();
            if (logStatus)
                Debug.Log($"[UserDataManager] Game recorded: won={won} rating={Profile.Rating} ({ratingChange:+#;-#;0}) " +
                          $"record={Profile.Wins}W/{Profile.Losses}L");
            return ratingChange;
        }

        /// <summary>난이도별 PvE 보상 (승리 시): 첫 클리어 / 반복 클리어. 지급 골드 반환</summary>
        public async Task<int> GrantPveRewardAsync(string element, int difficulty, bool won)
        {
            // A loss returns 0 and records nothing.
            if (Profile == null || !won) return 0;

            string key = ChallengePanelController.GetClearKey(element, difficulty);
            // A key that is missing or stored as false counts as a first clear; the key is then
            // set to true, so later wins pay the repeat reward.
            bool firstClear = !(Profile.PveClearedStages.TryGetValue(key, out bool cleared) && cleared);
            int gold = firstClear
                ? ChallengePanelController.GetFirstClearReward(difficulty)
                : ChallengePanelController.GetRepeatReward(difficulty);

            Profile.PveClearedStages[key] = true;
            Profile.Gold += gold;
            await SaveProfileAsync();
            if (logStatus) Debug.Log($"[UserDataManager] PvE reward {key} (first={firstClear}): +{gold} Gold");
            return gold;
        }

        /// <summary>일반 매치 골드 보상. 지급 골드 반환</summary>
        public async Task<int> GrantMatchRewardAsync(bool isSinglePlayer, bool won)
        {
            if (Profile == null) return 0;

            // Example: a won single-player match gives AiWinGold (20), a lost online match
            // PvpLoseGold (10).
            int gold = isSinglePlayer
                ? (won ? AiWinGold : AiLoseGold)
                : (won ? PvpWinGold : PvpLoseGold);

            Profile.Gold += gold;
            // The save result is ignored; the gold is returned even if the write fails.
            await SaveProfileAsync();
            if (logStatus) Debug.Log($"[UserDataManager] Match reward (singlePlayer={isSinglePlayer}, won={won}): +{gold} Gold");
            return gold;
        }
    }
}
