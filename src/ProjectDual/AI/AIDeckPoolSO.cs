/*
 * Holds a hand-authored list of AI decks inside a ScriptableObject asset and picks one for a
 * match. The random selectors first narrow the list to usable entries, meaning a non-empty id and
 * card copies that add up to exactly 30, and then draw one uniformly with Random.Range.
 * GetDeckForRating rolls a target difficulty from the player's rating and falls back to any usable
 * deck when that tier has none. GetSkillLevelForRating separately rolls a skill value from similar
 * rating bands. The nested entry classes are serialized inline into the asset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.AI
{
    /// <summary>
    /// AI 전용 덱 풀 SO
    /// 서버 DeckTemplate가 아님 — 클라이언트 에셋에 하드코딩
    /// </summary>
    [CreateAssetMenu(fileName = "AIDeckPool", menuName = "ProjectDual/AI/Deck Pool")]
    public class AIDeckPoolSO : ScriptableObject
    {
        [Header("버전")]
        public string version = "8.2";

        [Header("덱 풀")]
        public List<AIDeckEntry> decks = new List<AIDeckEntry>();

        // ============================================================
        // 공개 API
        // ============================================================

        /// <summary>
        /// 플레이어 레이팅 기반 적응형 난이도 덱 선택 v8.2
        /// 레이팅 1200+: Hard만
        /// 레이팅 800~1200: Medium 60% + Hard 40%
        /// 레이팅 800 미만: Easy 30% + Medium 70% (Hard 0%)
        /// </summary>
        public AIDeckEntry GetDeckForRating(int playerRating)
        {
            AIDifficulty targetDifficulty;

            // Bands are checked from the top, so a rating of exactly 1200 counts as Hard-only and
            // exactly 800 falls into the mixed Medium/Hard band.
            if (playerRating >= 1200)
            {
                targetDifficulty = AIDifficulty.Hard;
            }
            else if (playerRating >= 800)
            {
                float r = UnityEngine.Random.value;
                // Random.value covers 0 to 1 inclusive, and Hard wins when r is at most 0.4. For
                // example, rating 1000 with r = 0.25 picks Hard, while r = 0.7 picks Medium.
                targetDifficulty = r > 0.4f ? AIDifficulty.Medium : AIDifficulty.Hard;
            }
            else
            {
                float r = UnityEngine.Random.value;
                // Easy is picked only when r is at most 0.3, so rating 500 with r = 0.1 gives Easy
                // and r = 0.5 gives Medium.
                targetDifficulty = r > 0.3f ? AIDifficulty.Medium : AIDifficulty.Easy;
            }

            // The fallback can hand back a deck of any difficulty, including Hard for a low-rated
            // player, when the rolled tier has no usable deck. Null is returned only when the pool
            // has no usable deck at all.
            var candidates = GetDecksByDifficulty(targetDifficulty);
            if (candidates.Count == 0)
            {
                // 해당 난이도가 없으면 전체에서 선택
                candidates = GetValidDecks();
            }

            if (candidates.Count == 0)
                return null;

            // The integer overload of Random.Range excludes its upper bound, so the index stays
            // within 0 to Count - 1.
            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        /// <summary>
        /// 특정 난이도 덱 랜덤 선택
        /// </summary>
        public AIDeckEntry GetRandomByDifficulty(AIDifficulty diff)
        {
            var list = GetDecksByDifficulty(diff);
            if (list.Count == 0) return null;
            return list[UnityEngine.Random.Range(0, list.Count)];
        }

        /// <summary>
        /// 덱 ID로 조회
        /// </summary>
        public AIDeckEntry GetDeckById(string deckId)
        {
            if (string.IsNullOrEmpty(deckId)) return null;
            // Returns the first entry whose id matches and does not check IsValid, so an
            // incomplete deck can still be fetched by id.
            foreach (var deck in decks)
            {
                if (deck.deckId == deckId) return deck;
            }
            return null;
        }

        /// <summary>
        /// 특정 속성 AI 덱 선택
        /// </summary>
        public AIDeckEntry GetDeckByElement(string element)
        {
            var candidates = new List<AIDeckEntry>();
            foreach (var deck in decks)
            {
                // The match is ordinal and ignores case, so "Fire" matches "fire". A null argument
                // matches only entries whose element is also null.
                if (deck.IsValid &&
                    string.Equals(deck.element, element, StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(deck);
                }
            }

            if (candidates.Count == 0) return null;
            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        /// <summary>
        /// 플레이어 레이팅 기반 스킬 레벨 계산 v8.2
        /// 1200+: 0.95~1.00
        /// 800~1200: 0.80~0.90
        /// 400~800: 0.60~0.80
        /// 400 미만: 0.30~0.50
        /// </summary>
        public static float GetSkillLevelForRating(int playerRating)
        {
            // This method is static and does not read the deck list. For example, rating 800
            // yields 0.80 to 0.90 and 399 yields 0.30 to 0.50. The float Range includes both ends.
            if (playerRating >= 1200)
                return UnityEngine.Random.Range(0.95f, 1.00f);
            if (playerRating >= 800)
                return UnityEngine.Random.Range(0.80f, 0.90f);
            if (playerRating >= 400)
                return UnityEngine.Random.Range(0.60f, 0.80f);
            return UnityEngine.Random.Range(0.30f, 0.50f);
        }

        // ============================================================
        // 내부 유틸
        // ============================================================

        private List<AIDeckEntry> GetDecksByDifficulty(AIDifficulty diff)
        {
            var result = new List<AIDeckEntry>();
            foreach (var deck in decks)
            {
                if (deck.IsValid && deck.difficulty == diff)
                    result.Add(deck);
            }
            return result;
        }

        private List<AIDeckEntry> GetValidDecks()
        {
            var result = new List<AIDeckEntry>();
            foreach (var deck in decks)
            {
                if (deck.IsValid) result.Add(deck);
            }
            return result;
        }

        // ============================================================
        // 내부 데이터 클래스
        // ============================================================

        /// <summary>
        /// AI 덱 엔트리 (Scriptable 아님, SO 내부 직렬화용)
        /// 서버 DeckTemplate와 완전 분리
        /// </summary>
        [Serializable]
        public class AIDeckEntry
        {
            [Header("식별")]
            public string deckId;
            public string displayName;
            [TextArea(1, 3)]
            public string description;

            [Header("속성")]
            public string element;      // "fire", "water", "electric", "none"
            public AIStrategyType strategyType;
            public AIDifficulty difficulty;

            [Header("카드 목록")]
            public List<DeckCardEntry> cards = new List<DeckCardEntry>();

            [Header("밸런스")]
            [Range(0, 100)]
            public float winRate; // 테스트 시뮬레이션 승률

            // 총 장수
            public int TotalCards
            {
                get
                {
                    int total = 0;
                    // Sums the copies across all entries. For example, 15 entries with 2 copies
                    // each give 30.
                    foreach (var card in cards) total += card.copies;
                    return total;
                }
            }

            // cardId 리스트로 변환 (30장)
            public List<int> ToCardIdList()
            {
                // Expands each entry into repeated ids, so an entry with cardId 7 and copies 2
                // adds 7, 7. An entry with zero copies adds nothing.
                var list = new List<int>();
                foreach (var entry in cards)
                {
                    for (int i = 0; i < entry.copies; i++)
                        list.Add(entry.cardId);
                }
                return list;
            }

            /// <summary>
            /// This is the filter used by all the random selectors. The total must be exactly 30,
            /// so a 29-card or 31-card deck is never chosen.
            /// </summary>
            public bool IsValid => !string.IsNullOrEmpty(deckId) && TotalCards == 30;
        }

        [Serializable]
        public class DeckCardEntry
        {
            public int cardId;
            public int copies;
        }
    }
}
