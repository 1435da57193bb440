// ============================================================
// UserData.cs
// 유저 데이터 모델 (Firestore 문서 구조)
// ============================================================

using System.Collections.Generic;
using Firebase.Firestore;
using ProjectDual.Cards;

namespace ProjectDual.Backend
{
    /// <summary>
    /// 유저 프로필 데이터 (Firestore users/{uid}/data/profile 문서)
    /// </summary>
    [FirestoreData]
    public class UserProfileData
    {
        // === 기본 정보 ===
        [FirestoreProperty("displayName")]
        public string DisplayName { get; set; } = "Guest";

        [FirestoreProperty("createdAt")]
        public Timestamp CreatedAt { get; set; }

        [FirestoreProperty("lastLoginAt")]
        public Timestamp LastLoginAt { get; set; }

        // === 게임 통계 ===
        [FirestoreProperty("totalGames")]
        public int TotalGames { get; set; }

        [FirestoreProperty("wins")]
        public int Wins { get; set; }

        [FirestoreProperty("losses")]
        public int Losses { get; set; }

        [FirestoreProperty("rating")]
        public int Rating { get; set; } // ELO 레이팅

        [FirestoreProperty("gold")]
        public int Gold { get; set; }  // 인게임 재화

        [FirestoreProperty("gems")]
        public int Gems { get; set; }  // 프리미엄 재화

        [FirestoreProperty("dust")]
        public int Dust { get; set; }  // 합성/분해 재료

        [FirestoreProperty("freePacks")]
        public int FreePacks { get; set; }  // 무료 팩 잔여

        // === 가챠 천장 ===
        [FirestoreProperty("gachaPity")]
        public GachaPityData GachaPity { get; set; } = new GachaPityData();

        // === 선택 덱 ===
        [FirestoreProperty("selectedDeckId")]
        public string SelectedDeckId { get; set; } = "";

        // === 튜토리얼 ===
        [FirestoreProperty("tutorialCompleted")]
        public bool TutorialCompleted { get; set; }

        [FirestoreProperty("lobbyTutorialDone")]
        public bool LobbyTutorialDone { get; set; }

        // === 프로필 아이콘 ===
        [FirestoreProperty("profileIconId")]
        public int ProfileIconId { get; set; }

        // === PvE 캠페인 클리어 상태 ===
        /// <summary>각 캠페인 스테이지의 클리어 상태. Key = stageId.ToString()</summary>
        [FirestoreProperty("pveClearedStages")]
        public Dictionary<string, bool> PveClearedStages { get; set; } = new Dictionary<string, bool>();

        // === 덱 지급 플래그 ===
        [FirestoreProperty("basicDeckGranted")]
        public bool BasicDeckGranted { get; set; } = false;

        [FirestoreProperty("starterDeckGranted")]
        public bool StarterDeckGranted { get; set; } = false;

        // ============================================================
        // ToS / 약관 동의
        // ============================================================

        /// <summary>서비스 약관 동의 여부</summary>
        [FirestoreProperty("tosAccepted")]
        public bool TosAccepted { get; set; } = false;

        /// <summary>약관 버전 — ToSPopup.CurrentTosVersion과 불일치하면 재동의 필요</summary>
        [FirestoreProperty("tosVersion")]
        public string TosVersion { get; set; } = "";

        /// <summary>마지막 약관 동의 일시</summary>
        [FirestoreProperty("tosAcceptedAt")]
        public Timestamp TosAcceptedAt { get; set; }

        /// <summary>마케팅 정보 수신 동의</summary>
        [FirestoreProperty("marketingConsent")]
        public bool MarketingConsent { get; set; } = false;

        /// <summary>닉네임 마지막 변경 시각 (쿨다운 체크용)</summary>
        [FirestoreProperty("nicknameChangedAt")]
        public Timestamp NicknameChangedAt { get; set; }

        // ============================================================
        // 점진적 progression — 화면 해금 게이팅
        // ============================================================

        /// <summary>SHOP 화면 해금 여부 (캠페인 진행 중 gate)</summary>
        [FirestoreProperty("shopUnlocked")]
        public bool ShopUnlocked { get; set; } = false;

        /// <summary>PVP 화면 해금 여부</summary>
        [FirestoreProperty("pvpUnlocked")]
        public bool PvpUnlocked { get; set; } = false;

        /// <summary>무료 PVE 해금 여부 (캠페인 50% 클리어 시 true)</summary>
        [FirestoreProperty("freePveUnlocked")]
        public bool FreePveUnlocked { get; set; } = false;

        /// <summary>캠페인 36 스테이지 전부 클리어 여부</summary>
        [FirestoreProperty("campaignCompleted")]
        public bool CampaignCompleted { get; set; } = false;

        // ============================================================
        // 별 마일스톤 + 업적
        // ============================================================

        /// <summary>각 스테이지별 획득한 별 개수 (0~3). Key = stageId.ToString()</summary>
        [FirestoreProperty("campaignStars")]
        public Dictionary<string, int> CampaignStars { get; set; } = new Dictionary<string, int>();

        /// <summary>수령한 별 마일스톤 임계값 목록</summary>
        [FirestoreProperty("claimedStarMilestones")]
        public List<int> ClaimedStarMilestones { get; set; } = new List<int>();

        /// <summary>업적별 진행 카운트. Key = achievementId</summary>
        [FirestoreProperty("achievementProgress")]
        public Dictionary<string, int> AchievementProgress { get; set; } = new Dictionary<string, int>();

        /// <summary>수령한 업적 ID 목록</summary>
        [FirestoreProperty("claimedAchievements")]
        public List<string> ClaimedAchievements { get; set; } = new List<string>();

        /// <summary>누적 승리 수 (PvE + PvP)</summary>
        [FirestoreProperty("totalWins")]
        public int TotalWins { get; set; } = 0;

        /// <summary>PvP 승리 수</summary>
        [FirestoreProperty("pvpWins")]
        public int PvpWins { get; set; } = 0;

        /// <summary>현재 연승 수</summary>
        [FirestoreProperty("currentWinStreak")]
        public int CurrentWinStreak { get; set; } = 0;

        /// <summary>역대 최고 연승</summary>
        [FirestoreProperty("bestWinStreak")]
        public int BestWinStreak { get; set; } = 0;

        /// <summary>카드 합성(크래프팅) 횟수</summary>
        [FirestoreProperty("craftCount")]
        public int CraftCount { get; set; } = 0;

        /// <summary>완벽한 승리 횟수</summary>
        [FirestoreProperty("perfectWins")]
        public int PerfectWins { get; set; } = 0;

        // === 계산 속성 ===
        public float WinRate => TotalGames > 0 ? (float)Wins / TotalGames * 100 : 0;
        /// <summary>
        /// The rank is recomputed from Rating on every read and is not tied to a stored field.
        /// </summary>
        public EloRatingSystem.RankInfo CurrentRank => EloRatingSystem.GetDetailedRank(Rating);

        /// <summary>
        /// 신규 유저 기본값 생성
        /// </summary>
        public static UserProfileData CreateNew(string displayName = "Guest")
        {
            // Both timestamps come from the client clock, not the server.
            var now = Timestamp.GetCurrentTimestamp();
            return new UserProfileData
            {
                DisplayName = displayName,
                CreatedAt = now,
                LastLoginAt = now,
                TotalGames = 0,
                Wins = 0,
                Losses = 0,
                Rating = 0,
                Gold = 0,
                Gems = 0,
                Dust = 0,
                FreePacks = 0,
                GachaPity = new GachaPityData(),
                SelectedDeckId = "",
                TutorialCompleted = false,
                LobbyTutorialDone = false,
                ProfileIconId = 0,
                PveClearedStages = new Dictionary<string, bool>(),
                TosAccepted = false,
                TosVersion = "",
                MarketingConsent = false,
                CampaignStars = new Dictionary<string, int>(),
                ShopUnlocked = false,
                PvpUnlocked = false,
                FreePveUnlocked = false,
                CampaignCompleted = false,
                ClaimedStarMilestones = new List<int>(),
                AchievementProgress = new Dictionary<string, int>(),
                ClaimedAchievements = new List<string>(),
                TotalWins = 0,
                PvpWins = 0,
                CurrentWinStreak = 0,
                BestWinStreak = 0,
                CraftCount = 0,
                PerfectWins = 0,
                BasicDeckGranted = false,
                StarterDeckGranted = false
            };
        }
    }

    /// <summary>
    /// 가챠 천장 데이터
    /// </summary>
    [FirestoreData]
    public class GachaPityData
    {
        [FirestoreProperty("epicPity")]
        public int EpicPity { get; set; }  // 10회째 보장 (9회 누적 시 보장)

        [FirestoreProperty("legendaryPity")]
        public int LegendaryPity { get; set; }  // 40회째 보장 (39회 누적 시 보장)

        [FirestoreProperty("totalPacks")]
        public int TotalPacks { get; set; }  // 총 뽑기 횟수

        /// <summary>
        /// With 9 misses counted, the 10th pack is the guaranteed one.
        /// </summary>
        public bool IsEpicGuaranteed => EpicPity >= 9;
        /// <summary>
        /// With 39 misses counted, the 40th pack is the guaranteed one.
        /// </summary>
        public bool IsLegendaryGuaranteed => LegendaryPity >= 39;

        /// <summary>
        /// Both counters go up on every pack, so the caller must reset after a hit; this method
        /// does not reset anything itself.
        /// </summary>
        public void IncrementPity()
        {
            EpicPity++;
            LegendaryPity++;
            TotalPacks++;
        }

        public void ResetEpicPity() => EpicPity = 0;
        public void ResetLegendaryPity()
        {
            LegendaryPity = 0;
            // A legendary also clears the epic counter, so the 10-pack epic cycle restarts after a
            // legendary.
            EpicPity = 0; // Legendary 획득 시 Epic도 리셋
        }
    }

    // ============================================================
    // 컬렉션 데이터
    // ============================================================

    /// <summary>
    /// 유저 컬렉션 데이터 (Firestore users/{uid}/data/collection 문서)
    /// Cards Dictionary: key = cardId (string), value = 보유 수량
    /// </summary>
    [FirestoreData]
    public class UserCollectionData
    {
        /// <summary>카드 ID → 보유 수량. key는 카드 ID 문자열.</summary>
        [FirestoreProperty("cards")]
        public Dictionary<string, int> Cards { get; set; } = new Dictionary<string, int>();

        [FirestoreProperty("updatedAt")]
        public Timestamp UpdatedAt { get; set; }

        /// <summary>cardId 보유 여부</summary>
        public bool HasCard(int cardId) =>
            Cards.ContainsKey(cardId.ToString()) && Cards[cardId.ToString()] > 0;

        /// <summary>보유 수량 반환 (미보유 시 0)</summary>
        public int GetCardCount(int cardId)
        {
            string key = cardId.ToString();
            // Returns the stored value as is, even if it is zero or negative.
            return Cards.TryGetValue(key, out int count) ? count : 0;
        }

        /// <summary>수량 추가</summary>
        public void AddCard(int cardId, int amount = 1)
        {
            string key = cardId.ToString();
            if (Cards.ContainsKey(key))
                Cards[key] += amount;
            else
                Cards[key] = amount;
            UpdatedAt = Timestamp.GetCurrentTimestamp();
        }

        /// <summary>수량 차감. 보유 수량 부족 시 false 반환.</summary>
        public bool RemoveCard(int cardId, int amount = 1)
        {
            string key = cardId.ToString();
            // Zero or negative stored counts fail this check for any positive amount.
            if (!Cards.ContainsKey(key) || Cards[key] < amount)
                return false;
            Cards[key] -= amount;
            // Removing emptied keys keeps the dictionary holding owned cards only.
            if (Cards[key] <= 0)
                Cards.Remove(key);
            UpdatedAt = Timestamp.GetCurrentTimestamp();
            return true;
        }

        /// <summary>총 보유 카드 수 (중복 포함)</summary>
        public int TotalCardCount
        {
            get
            {
                int total = 0;
                // Non-positive counts are included as they are, so a negative entry lowers the
                // total.
                foreach (var count in Cards.Values) total += count;
                return total;
            }
        }

        /// <summary>Legendary 등급 카드 보유 수 (Unique 수)</summary>
        public int LegendaryCount
        {
            get
            {
                int legendaryCount = 0;
                foreach (var kvp in Cards)
                {
                    if (kvp.Value <= 0) continue;
                    if (int.TryParse(kvp.Key, out int cardId))
                    {
                        // Checking IsValid drops ids that CardContent does not know, so a card
                        // removed from content stops counting.
                        CardDef card = CardContent.Get(cardId);
                        if (card.IsValid && card.rarity == Rarity.Legendary)
                            legendaryCount++;
                    }
                }
                return legendaryCount;
            }
        }

        /// <summary>신규 유저 초기 컬렉션 생성 (스타터 덱 카드 각 2장)</summary>
        public static UserCollectionData CreateStarter(int[] starterCardIds)
        {
            var data = new UserCollectionData
            {
                Cards = new Dictionary<string, int>(),
                UpdatedAt = Timestamp.GetCurrentTimestamp()
            };
            // A repeated id just sets 2 again, not 4, and an empty array gives an empty
            // collection.
            foreach (int cardId in starterCardIds)
                data.Cards[cardId.ToString()] = 2;
            return data;
        }
    }
}
