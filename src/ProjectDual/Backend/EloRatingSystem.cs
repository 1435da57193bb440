using System;
using UnityEngine;

namespace ProjectDual.Backend
{
    /// <summary>
    /// Elo 레이팅 시스템 (체스 1vs1 방식, 5티어-단계제)
    ///
    /// ■ 티어 구조 (5단계)
    /// - Bronze   : 0 ~ 399   (4단계: IV, III, II, I)
    /// - Silver   : 400 ~ 799  (4단계: IV, III, II, I)
    /// - Gold     : 800 ~ 1199 (4단계: IV, III, II, I)
    /// - Diamond  : 1200 ~ 1599 (4단계: IV, III, II, I)
    /// - Elite    : 1600+       (단계 없음)
    ///
    /// ■ 단계 구조
    /// - 티어당 4단계 × 100 Elo = 400 Elo / 티어
    /// - 단계 명칭: Ⅳ(낮은) → Ⅲ → Ⅱ → Ⅰ(높은)
    /// - 예: Bronze Ⅳ (0~99), Bronze Ⅰ (300~399)
    ///
    /// ■ K-Factor (신규 30판 = 40, 일반 = 32, 고수 2400+ = 24)
    /// </summary>
    public static class EloRatingSystem
    {
        // ===== 상수 =====
        public const int DefaultRating = 0;
        public const int MinRating = 0;
        public const int MaxRating = 3000;
        public const int KFactorNew = 40;
        public const int KFactorNormal = 32;
        public const int KFactorHigh = 24;
        public const int NewPlayerThreshold = 30;
        public const int HighRatingThreshold = 2400;

        // ===== 티어/단계 구조 상수 =====
        public const int TierCount = 5;
        private const int TierWidth = 400;     // 티어당 400 Elo (단계 4개 × 100)
        private const int DivisionWidth = 100; // 단계당 100 Elo
        private const int BronzeFloor = 0;
        private const int EliteFloor = 1600;
        public const int SilverFloor = 400;

        // ===== ELO 계산 =====
        public static int CalculateNewRating(
            int myRating,
            int opponentRating,
            bool won,
            int totalGames = 100)
        {
            float expectedScore = GetExpectedScore(myRating, opponentRating);
            float actualScore = won ? 1f : 0f;
            int kFactor = GetKFactor(myRating, totalGames);

            // Example: 1000 vs 1000 with K 32 won gives 1000 + 32 × (1 − 0.5) = 1016.
            int newRating = Mathf.RoundToInt(myRating + kFactor * (actualScore - expectedScore));
            // The result is clamped to MinRating to MaxRating before the Bronze floor rule is
            // applied.
            newRating = Mathf.Clamp(newRating, MinRating, MaxRating);

            // Bronze 구간(400 미만)에서는 레이팅이 내려가지 않음
            if (myRating < SilverFloor && newRating < myRating)
                return myRating;

            return newRating;
        }

        public static int GetRatingChange(
            int myRating,
            int opponentRating,
            bool won,
            int totalGames = 100)
        {
            // The change is taken after clamping and the Bronze floor, so it can be 0 on a loss
            // below 400 or at the rating cap.
            int newRating = CalculateNewRating(myRating, opponentRating, won, totalGames);
            return newRating - myRating;
        }

        public static float GetExpectedScore(int myRating, int opponentRating)
        {
            float ratingDiff = opponentRating - myRating;
            // Standard Elo expectation: a 400-point deficit gives 1 / (1 + 10) ≈ 0.09.
            return 1f / (1f + Mathf.Pow(10f, ratingDiff / 400f));
        }

        public static int GetKFactor(int rating, int totalGames)
        {
            // The new-player K takes precedence even for ratings at or above 2400.
            if (totalGames < NewPlayerThreshold)
                return KFactorNew;

            if (rating >= HighRatingThreshold)
                return KFactorHigh;

            return KFactorNormal;
        }

        // =====================================================
        // ★ 핵심: 상세 랭크 시스템 (5티어-단계제)
        // =====================================================

        /// <summary>티어 (단계 구분 없는 큰 분류)</summary>
        public enum Tier
        {
            Bronze,   // 0~399
            Silver,   // 400~799
            Gold,     // 800~1199
            Diamond,  // 1200~1599
            Elite     // 1600+ (단계 없음)
        }

        /// <summary>단계 (티어 내 구간, Elite 제외)</summary>
        public enum Division
        {
            IV = 4,   // 하위 (예: Bronze Ⅳ = 0~99)
            III = 3,
            II = 2,
            I = 1,    // 상위 (예: Bronze Ⅰ = 300~399)
            None = 0  // Elite는 단계 없음
        }

        /// <summary>레이팅에서 상세 랭크 정보 계산</summary>
        public static RankInfo GetDetailedRank(int rating)
        {
            // Ratings are clamped first, so negative input maps to Bronze IV and values above 3000
            // to Elite at 3000.
            rating = Mathf.Clamp(rating, MinRating, MaxRating);

            // Elite (1600+) — 단계 없음
            if (rating >= EliteFloor)
                return new RankInfo(Tier.Elite, Division.None, rating);

            int adjusted = rating;

            // 티어 계산
            int tierIndex = Mathf.Clamp(adjusted / TierWidth, 0, 3);
            Tier tier = (Tier)tierIndex;

            // 단계 계산: 티어 내 위치에서 단계 추출
            int tierLocalRating = adjusted - (tierIndex * TierWidth);
            int divisionIndex = Mathf.Clamp(tierLocalRating / DivisionWidth, 0, 3);

            // 단계 매핑:
            // divisionIndex 0 (0~99)    → Division.IV (하위)
            // divisionIndex 1 (100~199) → Division.III
            // divisionIndex 2 (200~299) → Division.II
            // divisionIndex 3 (300~399) → Division.I (상위)
            Division division = (Division)(4 - divisionIndex);

            return new RankInfo(tier, division, rating);
        }

        /// <summary>상세 랭크 표시명 반환 (영문)</summary>
        public static string GetDetailedRankName(int rating)
        {
            var info = GetDetailedRank(rating);
            return info.DisplayNameEN;
        }

        /// <summary>랭크(티어+단계)가 변경되었는지 확인</summary>
        public static bool DidRankChange(int oldRating, int newRating)
        {
            var oldRank = GetDetailedRank(oldRating);
            var newRank = GetDetailedRank(newRating);
            // Equality ignores Rating, so this is true only when tier or division differs, not for
            // any rating movement.
            return oldRank != newRank;
        }

        /// <summary>티어가 변경되었는지 확인 (승급/강등)</summary>
        public static bool DidTierChange(int oldRating, int newRating)
        {
            var oldTier = GetDetailedRank(oldRating).Tier;
            var newTier = GetDetailedRank(newRating).Tier;
            return oldTier != newTier;
        }

        /// <summary>Elite 티어 시작 레이팅</summary>
        public static int EliteThreshold => EliteFloor;

        // ===== 티어/단계 이름 =====

        public static string GetTierNameEN(Tier tier)
        {
            return tier switch
            {
                Tier.Bronze => "Bronze",
                Tier.Silver => "Silver",
                Tier.Gold => "Gold",
                Tier.Diamond => "Diamond",
                Tier.Elite => "Elite",
                _ => "???"
            };
        }

        public static string GetTierNameKR(Tier tier)
        {
            // This switch has no default arm, so a Tier value outside the enum throws
            // SwitchExpressionException.
            return tier switch
            {
                Tier.Bronze => Loc.Get("rank.bronze"),
                Tier.Silver => Loc.Get("rank.silver"),
                Tier.Gold => Loc.Get("rank.gold"),
                Tier.Diamond => Loc.Get("rank.diamond"),
                Tier.Elite => Loc.Get("rank.elite")
            };
        }

        public static string GetTierShortEN(Tier tier)
        {
            return tier switch
            {
                Tier.Bronze => "Brnz",
                Tier.Silver => "Slvr",
                Tier.Gold => "Gold",
                Tier.Diamond => "Dia",
                Tier.Elite => "Elite",
                _ => "??"
            };
        }

        /// <summary>단계 → 로마 숫자 문자열</summary>
        public static string DivisionToRoman(Division div)
        {
            return div switch
            {
                Division.IV => "IV",
                Division.III => "III",
                Division.II => "II",
                Division.I => "I",
                _ => ""
            };
        }

        // =====================================================
        // ★ 레거시 호환: 기존 Rank 시스템 (deprecated)
        // =====================================================

        [Obsolete("Use Tier enum and GetDetailedRank() instead")]
        public enum Rank
        {
            Bronze = 0,
            Silver = 1,
            Gold = 2,
            Platinum = 3,
            Diamond = 4,
            Master = 5
        }

        [Obsolete("Use GetDetailedRank() instead")]
        public static Rank GetRank(int rating)
        {
            if (rating < 400) return Rank.Bronze;
            if (rating < 800) return Rank.Silver;
            if (rating < 1200) return Rank.Gold;
            // This obsolete mapping keeps Platinum at 1200–1599, where the current tiers put
            // Diamond, so old and new names disagree for the same rating.
            if (rating < 1600) return Rank.Platinum;
            if (rating < 2000) return Rank.Diamond;
            return Rank.Master;
        }

        [Obsolete("Use GetDetailedRank().DisplayNameKR instead")]
        public static string GetRankName(Rank rank)
        {
            return rank switch
            {
                Rank.Bronze => Loc.Get("rank.bronze"),
                Rank.Silver => Loc.Get("rank.silver"),
                Rank.Gold => Loc.Get("rank.gold"),
                Rank.Platinum => Loc.Get("rank.platinum"),
                Rank.Diamond => Loc.Get("rank.diamond"),
                Rank.Master => Loc.Get("rank.master"),
                _ => "???"
            };
        }

        [Obsolete("Use GetDetailedRank().DisplayNameEN instead")]
        public static string GetRankNameEN(Rank rank)
        {
            return rank switch
            {
                Rank.Bronze => "Bronze",
                Rank.Silver => "Silver",
                Rank.Gold => "Gold",
                Rank.Platinum => "Platinum",
                Rank.Diamond => "Diamond",
                Rank.Master => "Master",
                _ => "???"
            };
        }

        [Obsolete("Use GetDetailedRank().DisplayNameKR instead")]
        public static string GetRankName(int rating)
        {
            var detailed = GetDetailedRank(rating);
            return detailed.DisplayNameKR;
        }

        // ===== 매칭 =====
        public static (int min, int max) GetMatchRange(
            int rating,
            float waitSeconds,
            int baseRange = DivisionWidth,
            int expansionPerInterval = 50,
            float expansionIntervalSeconds = 15f,
            int maxRange = 500)
        {
            // Example with defaults: 40 s waited gives 2 intervals, range 100 + 2 × 50 = 200,
            // capped at 500 after 120 s.
            int intervals = Mathf.FloorToInt(waitSeconds / expansionIntervalSeconds);
            int currentRange = Mathf.Min(baseRange + intervals * expansionPerInterval, maxRange);

            // The range is clipped at 0 and 3000, so it is asymmetric near the ends.
            int min = Mathf.Max(MinRating, rating - currentRange);
            int max = Mathf.Min(MaxRating, rating + currentRange);

            return (min, max);
        }

        public static bool IsInMatchRange(int ratingA, int ratingB, float waitSecondsA = 0f)
        {
            // Only A's wait time widens the range, so the check is not symmetric when the two
            // players have waited different times.
            var (min, max) = GetMatchRange(ratingA, waitSecondsA);
            return ratingB >= min && ratingB <= max;
        }

        // =====================================================
        // ★ RankInfo 구조체 (5티어-단계제)
        // =====================================================

        /// <summary>
        /// 상세 랭크 정보 (5티어-단계제).
        /// 불변 struct — 계산 결과이므로 변경 불가.
        ///
        /// 예시:
        ///   Rating 350 → Tier=Bronze, Division=I, displayNameEN="Bronze I"
        ///   Rating 50  → Tier=Bronze, Division=IV, displayNameEN="Bronze IV"
        ///   Rating 1800 → Tier=Elite, Division=None, displayNameEN="Elite"
        /// </summary>
        public readonly struct RankInfo : IEquatable<RankInfo>
        {
            /// <summary>티어 (Bronze/Silver/Gold/Diamond/Elite)</summary>
            public readonly Tier Tier;
            /// <summary>단계 (IV/III/II/I, Elite는 None)</summary>
            public readonly Division Division;
            /// <summary>정확한 레이팅 값</summary>
            public readonly int Rating;

            public RankInfo(Tier tier, Division division, int rating)
            {
                Tier = tier;
                Division = division;
                Rating = rating;
            }

            /// <summary>단계가 있는 티어인지 확인</summary>
            public bool HasDivision => Division != Division.None;

            /// <summary>Elite (단계 없음) 여부</summary>
            public bool IsElite => Tier == Tier.Elite;

            /// <summary>티어만의 인덱스 (0~4) — 아이콘 배열 인덱싱용</summary>
            public int TierIconIndex => (int)Tier;

            /// <summary>전체 순서 값 (비교/정렬용). 높을수록 높은 랭크.</summary>
            public int OrderValue
            {
                get
                {
                    if (Tier == Tier.Elite)
                        return 17 + (Rating - EliteFloor); // Diamond 이후 (17~)
                    // Bronze(1~4), Silver(5~8), Gold(9~12), Diamond(13~16)
                    int tierIndex = (int)Tier * 4;
                    int divIndex = (int)Division;
                    // Example: Silver II gives 1 × 4 + (5 − 2) = 7.
                    int divOrder = 5 - divIndex; // IV=1, III=2, II=3, I=4 → 높은 숫자 = 높은 순서
                    return tierIndex + divOrder;
                }
            }

            /// <summary>전체 표시명 (영문) — 예: "Bronze I", "Silver IV", "Elite"</summary>
            public string DisplayNameEN
            {
                get
                {
                    string tierName = GetTierNameEN(Tier);
                    if (!HasDivision) return tierName;
                    return $"{tierName} {DivisionToRoman(Division)}";
                }
            }

            /// <summary>전체 표시명 (현지화 티어명 + 단계)</summary>
            public string DisplayNameKR
            {
                get
                {
                    string tierName = GetTierNameKR(Tier);
                    if (!HasDivision) return tierName;
                    return $"{tierName} {DivisionToRoman(Division)}";
                }
            }

            /// <summary>단축 표시명 (뱃지용)</summary>
            public string ShortName
            {
                get
                {
                    string tierShort = GetTierShortEN(Tier);
                    if (!HasDivision) return tierShort;
                    return $"{tierShort} {DivisionToRoman(Division)}";
                }
            }

            /// <summary>단계 내 진행도 (0.0~1.0)</summary>
            public float DivisionProgress
            {
                get
                {
                    if (Tier == Tier.Elite) return 1f; // Elite는 항상 MAX

                    // 단계 내 위치 계산
                    int tierBase = (int)Tier * TierWidth;
                    int divIndex = 3 - (int)(Division - 1); // IV=0, III=1, II=2, I=3
                    int divStart = tierBase + divIndex * DivisionWidth;
                    int divEnd = divStart + DivisionWidth;

                    // InverseLerp clamps to 0–1, so the rating at the division end, 100 higher,
                    // would read as 1.
                    return Mathf.InverseLerp(divStart, divEnd, Rating);
                }
            }

            /// <summary>다음 단계까지 필요한 레이팅</summary>
            public int RatingToNextDivision
            {
                get
                {
                    if (Tier == Tier.Elite) return 0; // Elite는 단계 없음

                    int tierBase = (int)Tier * TierWidth;
                    int divIndex = 3 - (int)(Division - 1);
                    int nextBoundary = Division == Division.I
                        ? tierBase + TierWidth  // I 단계 끝 = 다음 티어
                        : tierBase + (divIndex + 1) * DivisionWidth;

                    // Example: Gold III at 950 has its boundary at 800 + 2 × 100 = 1000, so 50
                    // remain.
                    return Mathf.Max(0, nextBoundary - Rating);
                }
            }

            // ===== 비교 연산자 =====
            public bool Equals(RankInfo other) => Tier == other.Tier && Division == other.Division;
            public override bool Equals(object obj) => obj is RankInfo other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(Tier, Division);
            public static bool operator ==(RankInfo a, RankInfo b) => a.Equals(b);
            public static bool operator !=(RankInfo a, RankInfo b) => !a.Equals(b);
            public static bool operator >(RankInfo a, RankInfo b) => a.OrderValue > b.OrderValue;
            public static bool operator <(RankInfo a, RankInfo b) => a.OrderValue < b.OrderValue;
            public static bool operator >=(RankInfo a, RankInfo b) => a.OrderValue >= b.OrderValue;
            public static bool operator <=(RankInfo a, RankInfo b) => a.OrderValue <= b.OrderValue;
            public override string ToString() => $"{DisplayNameEN} ({Rating})";
        }
    }
}
