/*
 * Stores the starter decks and the basic deck granted to new players, along with deck-building
 * limits and starting currency amounts, in one ScriptableObject. Each StarterDeckEntry is a flat
 * list of card ids in which repeats encode copies, and an entry counts as valid only with exactly
 * 30 ids. Every helper goes through the ValidDecks filter, so null or invalid entries never reach
 * the grant calculations. GetCardGrantAmounts turns the valid decks into per-card quantities by
 * taking each card's highest copy count in any single deck rather than summing across decks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ProjectDual.Cards
{
    // =========================================================================
    // 스타터덱 설정 ScriptableObject
    // 로비 → Tools → Starter Deck Importer로 생성/업데이트
    // =========================================================================

    /// <summary>
    /// 개별 스타터덱 엔트리 (예: "화염 스타터덱")
    /// </summary>
    [Serializable]
    public class StarterDeckEntry
    {
        [Tooltip("덱 이름 (예: Starter_Fire)")]
        public string deckName = "Starter Deck";

        /// <summary>
        /// GetDeckByElement matches this case-insensitively, so "fire" and "Fire" select the same
        /// deck.
        /// </summary>
        [Tooltip("속성 (Fire / Dark / Water / Nature / Light)")]
        public string element = "";

        [Tooltip("덱 설명")]
        [TextArea(2, 3)]
        public string description = "";

        /// <summary>
        /// Copies are expressed by repetition: two copies of a card means its id appears twice.
        /// </summary>
        [Tooltip("덱에 포함될 카드 ID 목록 (30장, 동일 카드는 여러 번 입력)")]
        public int[] cardIds = Array.Empty<int>();

        /// <summary>
        /// Defaults to 0; nothing in this class reads it.
        /// </summary>
        [Tooltip("대표 레전더리 카드 ID")]
        public int legendaryCardId = 0;

        /// <summary>30장이 유효한지 검증</summary>
        public bool IsValid => cardIds != null && cardIds.Length == 30;

        /// <summary>덱 카드 수</summary>
        public int CardCount => cardIds?.Length ?? 0;

        /// <summary>중복 제거한 고유 카드 ID 목록</summary>
        public IEnumerable<int> UniqueCardIds => cardIds?.Distinct() ?? Enumerable.Empty<int>();
    }

    /// <summary>
    /// 스타터덱 전체 설정 SO
    /// 신규 유저 가입 / 튜토리얼 완료 시 이 SO에서 카드를 읽어 지급
    /// </summary>
    [CreateAssetMenu(fileName = "StarterDeckConfig", menuName = "ProjectDual/Starter Deck Config")]
    public class StarterDeckConfigSO : ScriptableObject
    {
        /// <summary>
        /// Five slots by default; null slots are dropped by ValidDecks.
        /// </summary>
        [Header("Starter Decks")]
        [Tooltip("신규 유저에게 지급할 스타터덱 목록 (최대 5종)")]
        [SerializeField]
        private StarterDeckEntry[] starterDecks = new StarterDeckEntry[5];

        /// <summary>
        /// Kept apart from starterDecks, so ValidDecks and the grant helpers never include it;
        /// HasValidBasicDeck checks it on its own.
        /// </summary>
        [Header("Basic Deck (튜토리얼 후 자동 지급)")]
        [Tooltip("바닐라+기본 주문으로 구성된 입문자 덱")]
        [SerializeField]
        private StarterDeckEntry basicDeck;

        /// <summary>
        /// Exposed through DeckSize; entry validity is checked separately against a fixed count of
        /// 30.
        /// </summary>
        [Header("Deck Rules")]
        [Tooltip("덱 사이즈")]
        [SerializeField]
        private int deckSize = 30;

        /// <summary>
        /// Exposed through MaxCopies; none of the helpers in this class enforce it.
        /// </summary>
        [Tooltip("일반 카드 최대 복사 수")]
        [SerializeField]
        private int maxCopies = 2;

        [Tooltip("레전더리 카드 최대 복사 수")]
        [SerializeField]
        private int maxLegendaryCopies = 1;

        [Header("Starter Resources")]
        [Tooltip("신규 유저 시작 골드")]
        [SerializeField]
        private int starterGold = 100;

        [Tooltip("신규 유저 시작 더스트")]
        [SerializeField]
        private int starterDust = 0;

        [Tooltip("신규 유저 시작 젬")]
        [SerializeField]
        private int starterGems = 0;

        [Header("Import Info (Auto-filled)")]
        [Tooltip("임포트된 JSON 버전")]
        [SerializeField]
        private string importedVersion = "";

        [Tooltip("임포트 시각")]
        [SerializeField]
        private string importedAt = "";

        // ---------------------------------------------------------------
        // Public Properties
        // ---------------------------------------------------------------

        public StarterDeckEntry[] StarterDecks => starterDecks;
        public StarterDeckEntry BasicDeck => basicDeck;
        /// <summary>
        /// False when basicDeck is unassigned or does not hold exactly 30 ids.
        /// </summary>
        public bool HasValidBasicDeck => basicDeck != null && basicDeck.IsValid;
        public IEnumerable<StarterDeckEntry> ValidDecks
        {
            get
            {
                // The query is null when starterDecks is null. Where is lazy, so the filter
                // re-runs each time the returned sequence is enumerated.
                var valid = starterDecks?.Where(d => d != null && d.IsValid);
                // Any() enumerates once to check that at least one deck passed, and the query
                // itself is returned rather than a materialized copy.
                if (valid != null && valid.Any())
                    return valid;

                // Logged on every read of ValidDecks while no deck is valid, which includes each
                // ValidDeckCount call and each helper below.
                Debug.LogWarning("[StarterDeckConfig] No valid decks! Import via Tools → ProjectDual → Starter Deck Importer");
                return Enumerable.Empty<StarterDeckEntry>();
            }
        }
        /// <summary>
        /// Enumerates the filter afresh on each call.
        /// </summary>
        public int ValidDeckCount => ValidDecks.Count();

        public int DeckSize => deckSize;
        public int MaxCopies => maxCopies;
        public int MaxLegendaryCopies => maxLegendaryCopies;
        public int StarterGold => starterGold;
        public int StarterDust => starterDust;
        public int StarterGems => starterGems;
        public string ImportedVersion => importedVersion;

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        /// <summary>
        /// 모든 스타터덱에서 고유 카드 ID 목록을 추출
        /// </summary>
        public int[] GetAllUniqueCardIds()
        {
            // The HashSet collapses repeats within and across decks; the resulting array follows
            // set order and is not sorted.
            var set = new HashSet<int>();
            foreach (var deck in ValidDecks)
            {
                foreach (var id in deck.cardIds)
                    set.Add(id);
            }
            return set.ToArray();
        }

        /// <summary>
        /// 카드 ID별 지급 수량 계산 (복사 수 포함)
        /// </summary>
        public Dictionary<int, int> GetCardGrantAmounts()
        {
            var amounts = new Dictionary<int, int>();

            foreach (var deck in ValidDecks)
            {
                // 덱 내 각 카드의 등장 횟수
                var countPerDeck = new Dictionary<int, int>();
                // Counts occurrences within one deck, so an id listed twice yields 2.
                foreach (var id in deck.cardIds)
                {
                    if (!countPerDeck.ContainsKey(id)) countPerDeck[id] = 0;
                    countPerDeck[id]++;
                }

                // 더 큰 수량만 유지 (안전하게 오버그랜트)
                foreach (var kvp in countPerDeck)
                {
                    // Keeps the larger count per card across decks instead of summing. If deck A
                    // holds card 5 twice and deck B holds it once, the grant is 2.
                    if (!amounts.ContainsKey(kvp.Key) || amounts[kvp.Key] < kvp.Value)
                        amounts[kvp.Key] = kvp.Value;
                }
            }

            // Keys are only the ids that appear in some valid deck; the dictionary is empty when
            // no deck is valid.
            return amounts;
        }

        /// <summary>
        /// element로 스타터덱 검색
        /// </summary>
        public StarterDeckEntry GetDeckByElement(string element)
        {
            // Returns the first valid deck whose element matches ignoring case, or null when none
            // does. Invalid decks are never returned, even if their element matches.
            return ValidDecks.FirstOrDefault(d =>
                string.Equals(d.element, element, StringComparison.OrdinalIgnoreCase));
        }
    }
}
