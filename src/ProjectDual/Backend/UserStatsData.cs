/*
 * Tracks per-player match statistics as a Firestore-mapped object: PvE and PvP win and loss
 * counters, a signed streak, season peaks and running battle totals. RecordMatch updates these
 * from one match and its optional MatchStatsResult, while ResetForNewSeason clears only the
 * season-scoped values and the current streak. MatchStatsResult carries one match's figures. Its
 * default or Empty value has IsValid false and no element, so it adds nothing to the totals or to
 * element usage.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;
using ProjectDual.Cards;

namespace ProjectDual.Backend
{
    /// <summary>
    /// Tracks player match statistics for battle mechanics analysis.
    /// Stored at: /users/{userId}/data/stats
    /// </summary>
    [FirestoreData]
    public class UserStatsData
    {
        [FirestoreProperty("season")]
        public int Season { get; set; }

        [FirestoreProperty("seasonHighestRating")]
        public int SeasonHighestRating { get; set; }
        
        // Match stats
        [FirestoreProperty("pvpWins")]
        public int PvpWins { get; set; }
        
        [FirestoreProperty("pvpLosses")]
        public int PvpLosses { get; set; }
        
        [FirestoreProperty("pveWins")]
        public int PveWins { get; set; }
        
        [FirestoreProperty("pveLosses")]
        public int PveLosses { get; set; }
        
        /// <summary>
        /// Signed streak: a positive value counts consecutive wins, a negative value counts
        /// consecutive losses, and 0 means no streak yet or a reset.
        /// </summary>
        [FirestoreProperty("currentStreak")]
        public int CurrentStreak { get; set; }
        
        [FirestoreProperty("bestWinStreak")]
        public int BestWinStreak { get; set; }
        
        [FirestoreProperty("seasonBestWinStreak")]
        public int SeasonBestWinStreak { get; set; }
        
        // Aggregated battle mechanics stats
        [FirestoreProperty("totalCardsPlayed")]
        public int TotalCardsPlayed { get; set; }
        
        [FirestoreProperty("totalUnitsKilled")]
        public int TotalUnitsKilled { get; set; }
        
        [FirestoreProperty("totalDamageDealt")]
        public int TotalDamageDealt { get; set; }
        
        [FirestoreProperty("totalSpellsCast")]
        public int TotalSpellsCast { get; set; }
        
        [FirestoreProperty("totalManaSpent")]
        public int TotalManaSpent { get; set; }
        
        [FirestoreProperty("elementUsage")]
        public Dictionary<string, int> ElementUsage { get; set; } = new Dictionary<string, int>();
        
        [FirestoreProperty("mostPlayedElement")]
        public string MostPlayedElement { get; set; } = "";
        
        [FirestoreProperty("updatedAt")]
        public Firebase.Firestore.Timestamp UpdatedAt { get; set; }
        
        // Computed properties
        public int PvpTotalGames => PvpWins + PvpLosses;
        /// <summary>
        /// A percentage from 0 to 100; for example, 3 wins and 1 loss give 3 / 4 * 100 = 75. It is
        /// 0 when no PvP games have been played.
        /// </summary>
        public float PvpWinRate => PvpTotalGames > 0 ? (float)PvpWins / PvpTotalGames * 100 : 0;
        public int PveTotalGames => PveWins + PveLosses;
        public bool IsOnWinStreak => CurrentStreak > 0;
        public bool IsOnLoseStreak => CurrentStreak < 0;
        public int StreakCount => Math.Abs(CurrentStreak);
        
        
        public void RecordMatch(bool won, bool isPvE, int currentRating, MatchStatsResult battleStats = default)
        {
            // Record PvE vs PvP wins/losses
            if (isPvE)
            {
                if (won) PveWins++;
                else PveLosses++;
            }
            else
            {
                if (won) PvpWins++;
                else PvpLosses++;
            }
            
            // Update streaks
            if (won)
            {
                // A win after losses restarts the streak at 1 instead of counting up from the
                // negative value: -3 becomes max(1, -2) = 1, while 2 becomes 3.
                CurrentStreak = Math.Max(1, CurrentStreak + 1);
            }
            else
            {
                // Losses work the same way in reverse: 4 becomes min(-1, 3) = -1, and -2 becomes
                // -3.
                CurrentStreak = Math.Min(-1, CurrentStreak - 1);
            }
            
            // Update highest win streak
            if (CurrentStreak > 0)
            {
                BestWinStreak = Math.Max(BestWinStreak, CurrentStreak);
                SeasonBestWinStreak = Math.Max(SeasonBestWinStreak, CurrentStreak);
            }

            // Track highest rating during this season
            if (!isPvE && currentRating > SeasonHighestRating)
            {
                // Only PvP matches can raise the season's peak rating.
                SeasonHighestRating = currentRating;
            }
            
            // Record battle mechanics stats
            if (battleStats.IsValid)
            {
                // Totals are added only when the caller marked the stats valid, so the default
                // struct leaves them unchanged.
                TotalCardsPlayed += battleStats.CardsPlayed;
                TotalUnitsKilled += battleStats.UnitsKilled;
                TotalDamageDealt += battleStats.DamageDealt;
                TotalSpellsCast += battleStats.SpellsCast;
                TotalManaSpent += battleStats.ManaSpent;
            }
            
            // Track element usage
            if (!string.IsNullOrEmpty(battleStats.DeckElement))
            {
                // Element usage is counted independently of IsValid, whenever a deck element name
                // is present.
                var element = battleStats.DeckElement;
                if (ElementUsage.ContainsKey(element))
                    ElementUsage[element]++;
                else
                    ElementUsage[element] = 1;
                    
                UpdateMostPlayedElement();
            }
            
            UpdatedAt = Timestamp.GetCurrentTimestamp();
        }

        /// <summary>
        /// Lifetime counters, BestWinStreak and element usage survive the reset; only the season
        /// values and the current streak are cleared.
        /// </summary>
        public void ResetForNewSeason(int newSeason)
        {
            Season = newSeason;
            SeasonHighestRating = 0;
            SeasonBestWinStreak = 0;
            CurrentStreak = 0;
            UpdatedAt = Timestamp.GetCurrentTimestamp();
        }
        
        private void UpdateMostPlayedElement()
        {
            if (ElementUsage.Count == 0) return;
            
            string mostPlayed = "";
            int maxCount = 0;
            
            foreach (var kvp in ElementUsage)
            {
                // The strictly-greater test keeps the first entry reached among equal counts, so
                // ties are settled by the dictionary's enumeration order.
                if (kvp.Value > maxCount)
                {
                    maxCount = kvp.Value;
                    mostPlayed = kvp.Key;
                }
            }
            
            MostPlayedElement = mostPlayed;
        }

        /// <summary>
        /// Every counter starts at zero and Season at 0, so only UpdatedAt needs an explicit value.
        /// </summary>
        public static UserStatsData CreateNew()
        {
            return new UserStatsData
            {
                Season = 0,
                SeasonHighestRating = 0,
                UpdatedAt = Timestamp.GetCurrentTimestamp()
            };
        }
    }
    
    /// <summary>
    /// Result of a match used for stats recording.
    /// </summary>
    public struct MatchStatsResult
    {
        public int CardsPlayed;
        public int UnitsKilled;
        public int DamageDealt;
        public int SpellsCast;
        public int ManaSpent;
        public string DeckElement;
        public bool IsValid;
        
        /// <summary>
        /// Equal to default(MatchStatsResult), so RecordMatch adds no totals or element usage from
        /// it.
        /// </summary>
        public static MatchStatsResult Empty => new MatchStatsResult { IsValid = false };
    }
}
