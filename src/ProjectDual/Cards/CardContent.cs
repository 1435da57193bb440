/*
 * Serves card definitions, the default starting hand, card art and the card-back sprite from a
 * CardDatabaseSO asset that Unity's Resources system loads on first use. Public readers call
 * EnsureLoaded, which reads the asset once, builds an id-keyed dictionary of CardDef values and
 * derives the default hand; later reads hit that shared static state. A missing asset leaves empty
 * collections rather than nulls. ResetStatics clears this state so the next read loads again, and
 * ForceReload clears it and reloads at once. UpdateDef and the test helpers edit the loaded state
 * in place.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace ProjectDual.Cards
{
    /// <summary>
    /// 정적 카드 조회 진입점.
    ///
    /// Resources.Load(ResourcesPath) 경로의 CardDatabaseSO 자산을 읽어 데이터를 제공합니다.
    /// 그 자산을 찾지 못하면 전부 빈 폴백을 돌려줍니다.
    /// </summary>
    public static class CardContent
    {
        /// <summary>
        /// 카드 일러스트 Sprite 캐시
        /// </summary>
        static Dictionary<int, Sprite> _spriteCache;

        /// <summary>
        /// A Resources-relative path without extension, read once per load cycle.
        /// </summary>
        private const string ResourcesPath = "Databases/CardDatabase";

        /// <summary>기본 카드 백 Resources 경로</summary>
        public const string DefaultCardBackPath = "UI/CardBacks/CardBack_Default";
        /// <summary>
        /// Starts at the default, and ResetStatics restores it; only the setter below changes it
        /// otherwise.
        /// </summary>
        private static string _cardBackPath = DefaultCardBackPath;

        /// <summary>카드 백(기본 배경) 스프라이트가 위치하는 Resources 경로입니다 (Resources 하위 경로, 확장자 제외).</summary>
        public static string CardBackSpriteResourcesPath
        {
            get => _cardBackPath;
            set
            {
                // Null, empty and whitespace values are ignored, so the current path stays in
                // effect.
                if (string.IsNullOrWhiteSpace(value)) return;
                // Setting the same path again keeps the sprite already loaded instead of forcing
                // another load.
                if (_cardBackPath == value) return;

                _cardBackPath = value;
                // Clearing the flag and the sprite makes the next CardBackSprite read load from
                // the new path.
                _cardBackLoaded = false;
                _cardBackSprite = null;
            }
        }

        /// <summary>
        /// 기본 카드 배경 스프라이트로, 필요 시 Resources에서 처음 읽어옵니다.
        /// </summary>
        public static Sprite CardBackSprite
        {
            get
            {
                EnsureCardBackLoaded();
                return _cardBackSprite;
            }
        }

        private static bool _cardBackLoaded;
        private static Sprite _cardBackSprite;

        private static void EnsureCardBackLoaded()
        {
            if (_cardBackLoaded) return;
            // The flag is set before loading, so a missing sprite logs its warning once and reads
            // return null. It is not retried until the path changes or ResetStatics runs.
            _cardBackLoaded = true;
            _cardBackSprite = Resources.Load<Sprite>(_cardBackPath);
            if (_cardBackSprite == null)
                Debug.LogWarning($"[{"CardContent"}] ⚠️ CardBack NOT FOUND: Resources/{_cardBackPath}");
        }

        /// <summary>
        /// 도메인 리로드(Play Mode 진입 등) 시 정적 상태 초기화
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // SubsystemRegistration runs before the first scene loads, so each Play Mode start
            // begins with no cached database, definitions, hand, sprites or card back, and with
            // DefaultHandSize back at 3.
            _loaded = false;
            _defs = null;
            _defaultHand = null;
            _database = null;
            _cardBackLoaded = false;
            _cardBackSprite = null;
            _cardBackPath = DefaultCardBackPath;
            CardContent.DefaultHandSize = 3;
            // Set to null rather than cleared; EnsureLoaded or GetCardSprite creates a new cache.
            _spriteCache = null;
        }

        /// <summary>
        /// _loaded guards EnsureLoaded. _defs maps each accepted CardId to its CardDef, and
        /// _defaultHand holds the ids that DefaultHand and its helpers read.
        /// </summary>
        static bool _loaded;
        static Dictionary<CardId, CardDef> _defs;
        static List<CardId> _defaultHand;

        /// <summary>
        /// Kept after loading for the Database property and for GetCardSprite's artwork search.
        /// </summary>
        static CardDatabaseSO _database;

        /// <summary>CardDatabaseSO 직접 접근 (매핑 시스템용)</summary>
        public static CardDatabaseSO Database
        {
            get
            {
                EnsureLoaded();
                return _database;
            }
        }

        static void EnsureLoaded()
        {
            if (_loaded) return;
            // Marked loaded before the asset read, so a missing asset logs its errors only once.
            // Later calls go straight to the empty fallbacks until ForceReload or ResetStatics.
            _loaded = true;

            Debug.Log("[CardContent] Loading from: " + ResourcesPath);
            _database = Resources.Load<CardDatabaseSO>(ResourcesPath);

            if (_database == null)
            {
                Debug.LogError($"[{"CardContent"}] ❌ CardDatabaseSO NOT FOUND at Resources/{ResourcesPath}");
                Debug.LogError($"[{"CardContent"}] → Assets/_Project/Resources/{ResourcesPath}.asset 에 배치하세요!");

                // Empty collections, not nulls, let TryGet, DefaultHand and the rest answer "no
                // cards". The sprite cache is not created on this path, so GetCardSprite creates
                // it on demand.
                _defs = new Dictionary<CardId, CardDef>();
                _defaultHand = new List<CardId>();
                return;
            }

            Debug.Log($"[{"CardContent"}] ✅ Loaded: {_database.name}, cards={_database.cards?.Count ?? 0}");

            // _defs 빌드
            _defs = new Dictionary<CardId, CardDef>();
            // Entries are filtered in list order: nulls and zero ids are skipped, and for a
            // repeated id only the first entry is kept. Example: cards [A, null, B, A2], where A2
            // shares A's id, gives two definitions, A and B.
            if (_database.cards != null)
            {
                foreach (var cardSO in _database.cards)
                {
                    if (cardSO == null)
                    {
                        Debug.LogWarning($"[{"CardContent"}] ⚠️ Null CardDefSO in list");
                        continue;
                    }
                    if (cardSO.Id == 0)
                    {
                        Debug.LogWarning($"[{"CardContent"}] ⚠️ '{cardSO.name}' has id=None, skipping");
                        continue;
                    }
                    if (_defs.ContainsKey(cardSO.Id))
                    {
                        Debug.LogWarning($"[{"CardContent"}] ⚠️ Duplicate CardId={cardSO.Id}, keeping first");
                        continue;
                    }
                    _defs.Add(cardSO.Id, cardSO.ToDef());
                }
            }

            Debug.Log($"[{"CardContent"}] Total: {_defs.Count} cards");

            // DefaultHand 추출
            _defaultHand = ExtractDefaultHand(_database);
            // DefaultHandSize is read only during this load, so changing it later has no effect
            // until ForceReload.
            if (_defaultHand.Count > 0)
                Debug.Log($"[{"CardContent"}] DefaultHand: [{string.Join(", ", _defaultHand)}]");
            else
                Debug.LogWarning($"[{"CardContent"}] ⚠️ DefaultHand is empty!");

            // Sprite 캐시
            _spriteCache = new Dictionary<int, Sprite>();
        }

        /// <summary>
        /// Takes every usable, distinct entry of defaultHand3 in order, with no cap at
        /// DefaultHandSize, then tops the list up from cards until it reaches DefaultHandSize.
        /// Example with size 3: defaultHand3 [A, null, A] yields [A]; cards [A, B, C, D] then adds
        /// B and C, giving [A, B, C].
        /// </summary>
        static List<CardId> ExtractDefaultHand(CardDatabaseSO db)
        {
            var list = new List<CardId>();
            // Shared by both passes, so a card already taken from defaultHand3 is not added again
            // from cards.
            var seen = new HashSet<CardId>();

            // CardDatabaseSO.defaultHand3 우선
            if (db.defaultHand3 != null)
            {
                foreach (var cardSO in db.defaultHand3)
                {
                    if (cardSO != null && cardSO.Id != 0 && !seen.Contains(cardSO.Id))
                    {
                        list.Add(cardSO.Id);
                        seen.Add(cardSO.Id);
                    }
                }
            }

            // 부족하면 cards에서 보충 (DefaultHandSize = 3)
            if (list.Count < DefaultHandSize && db.cards != null)
            {
                foreach (var cardSO in db.cards)
                {
                    // Checked before each candidate, so the fill stops as soon as the size is
                    // reached.
                    if (list.Count >= DefaultHandSize) break;
                    if (cardSO != null && cardSO.Id != 0 && !seen.Contains(cardSO.Id))
                    {
                        list.Add(cardSO.Id);
                        seen.Add(cardSO.Id);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// 기본 손패에 들어가는 카드 수.
        /// </summary>
        public static int DefaultHandSize { get; set; } = 3;

        /// <summary>
        /// 등록된 카드 정의 조회. 없으면 CardDef.Empty와 false를 돌려줍니다.
        /// </summary>
        public static bool TryGet(CardId id, out CardDef def)
        {
            EnsureLoaded();
            if (_defs != null && _defs.TryGetValue(id, out def))
                return true;

            // A miss still sets def to CardDef.Empty, so callers may read def even when false is
            // returned.
            def = CardDef.Empty;
            return false;
        }

        /// <summary>
        /// 등록된 카드 정의 조회. 없으면 CardDef.Empty를 돌려줍니다.
        /// </summary>
        public static CardDef Get(CardId id)
        {
            return TryGet(id, out var def) ? def : CardDef.Empty;
        }

        /// <summary>
        /// 네트워크 전송용 Id(int)로 조회
        /// </summary>
        public static CardDef Get(int cardId)
        {
            // The int is narrowed through ushort, which in C#'s default unchecked context keeps
            // the low 16 bits. So 65537 looks up id 1, and -1 looks up 65535.
            return Get((CardId)(ushort)cardId);
        }

        /// <summary>하위 호환:GetCardDef(int)</summary>
        public static CardDef GetCardDef(int cardId)
        {
            // Same narrowing and lookup as Get(int).
            return Get((CardId)(ushort)cardId);
        }

        /// <summary>등록 여부</summary>
        public static bool Has(CardId id)
        {
            EnsureLoaded();
            return _defs != null && _defs.ContainsKey(id);
        }

        /// <summary>
        /// 소환 카드의 SummonUnitType으로 CardId 역조회.
        /// 매 호출마다 전체 카드를 순회하므로 빈번한 호출은 피할 것.
        /// </summary>
        public static CardId GetCardIdByUnitType(int unitType)
        {
            // Zero and negative unit types return None without triggering a load.
            if (unitType <= 0) return CardId.None;
            EnsureLoaded();
            if (_defs == null) return CardId.None;

            // Linear scan over all definitions. If several summon cards share a unit type, which
            // one is returned depends on the dictionary's enumeration order.
            foreach (var kv in _defs)
            {
                if (kv.Value.IsSummonCard && kv.Value.SummonUnitType == unitType)
                    return kv.Key;
            }
            return CardId.None;
        }

        /// <summary>
        /// unitType으로 소환 카드 정의 조회.
        /// </summary>
        public static bool TryGetByUnitType(int unitType, out CardDef cardDef)
        {
            CardId id = GetCardIdByUnitType(unitType);
            // None doubles as not found, so a unit type with no summon card gives CardDef.Empty
            // and false.
            if (id != CardId.None)
                return TryGet(id, out cardDef);
            cardDef = CardDef.Empty;
            return false;
        }

        /// <summary>기본 손패 (없으면 빈 리스트)</summary>
        public static IReadOnlyList<CardId> DefaultHand
        {
            get
            {
                EnsureLoaded();
                // Returns the live internal list typed as read-only, so changes made later by the
                // test helpers show through to callers that kept the reference.
                return _defaultHand ?? new List<CardId>();
            }
        }

        /// <summary>DefaultHand 앞 3장을 배열로</summary>
        public static CardId[] DefaultHand3
        {
            get
            {
                EnsureLoaded();
                if (_defaultHand != null && _defaultHand.Count > 0)
                {
                    // Capped at 3 regardless of DefaultHandSize: a 5-card hand gives its first 3,
                    // and a 2-card hand gives a 2-element array.
                    int count = Mathf.Min(_defaultHand.Count, 3);
                    var arr = new CardId[count];
                    for (int i = 0; i < count; i++) arr[i] = _defaultHand[i];
                    return arr;
                }
                // An empty hand gives a new zero-length array, never null.
                return new CardId[0];
            }
        }

        /// <summary>DefaultHand 카드 수</summary>
        public static int DefaultHandCount
        {
            get
            {
                EnsureLoaded();
                return _defaultHand?.Count ?? 0;
            }
        }

        /// <summary>DefaultHand의 카드를 인덱스로 조회</summary>
        public static CardId GetDefaultHandCard(int index)
        {
            EnsureLoaded();
            // Negative or out-of-range indexes return None instead of throwing.
            if (_defaultHand != null && index >= 0 && index < _defaultHand.Count)
                return _defaultHand[index];
            return CardId.None;
        }

        /// <summary>
        /// 등록된 모든 카드 ID (없으면 빈 열거)
        /// </summary>
        public static IEnumerable<CardId> GetAllCardIds()
        {
            EnsureLoaded();
            // A view over the live dictionary's keys, not a copy.
            return (_defs?.Keys as IEnumerable<CardId>) ?? System.Linq.Enumerable.Empty<CardId>();
        }

        /// <summary>
        /// 등록된 모든 카드 정의 (없으면 빈 리스트)
        /// </summary>
        public static List<CardDef> GetAllCards()
        {
            EnsureLoaded();
            // ToList builds a new list on each call, so adding to or removing from it leaves the
            // dictionary unchanged.
            return (_defs?.Values.ToList()) ?? new List<CardDef>();
        }

        /// <summary>
        /// 등록된 카드 수
        /// </summary>
        public static int RegisteredCardCount
        {
            get
            {
                EnsureLoaded();
                return _defs?.Count ?? 0;
            }
        }

        /// <summary>
        /// 카드 일러스트 Sprite 조회
        ///
        /// 순서: 캐시 → CardDef.artwork → CardDatabaseSO의 유효 일러스트 → Resources 경로 폴백
        /// </summary>
        public static Sprite GetCardSprite(int cardId)
        {
            EnsureLoaded();

            // EnsureLoaded does not create the cache when the database is missing, so it is made
            // here when absent.
            if (_spriteCache == null)
                _spriteCache = new Dictionary<int, Sprite>();

            // ★ 1. 캐시 우선
            if (_spriteCache.TryGetValue(cardId, out var cachedSprite))
                return cachedSprite;

            // ★ 2. 카드 정의의 artwork
            if (TryGet((CardId)(ushort)cardId, out var art) && art.artwork != null)
            {
                // Cache keys are the raw int, not the narrowed id.
                _spriteCache[cardId] = art.artwork;
                return art.artwork;
            }

            // ★ 3. CardDatabaseSO에서 유효 일러스트 검색
            if (_database != null && _database.cards != null)
            {
                // Linear search. The first card with a matching id ends the search, so with
                // duplicate ids only the first entry is tried, matching the keep-first rule used
                // for _defs.
                foreach (var c in _database.cards)
                {
                    // The ushort id widens to int, so a cardId outside 0 to 65535 never matches
                    // here.
                    if (c != null && (ushort)c.Id == cardId)
                    {
                        var art2 = c.GetEffectiveArtwork();
                        if (art2 != null)
                        {
                            _spriteCache[cardId] = art2;
                            return art2;
                        }
                        // A matching card without artwork stops the search and falls through to
                        // the Resources path.
                        break;
                    }
                }
            }

            // ★ 4. Resources 경로 폴백
            var resourcesPath = $"Cards/Sprites/Card_{cardId}";
            // The path uses the decimal cardId; for example, 12 loads Cards/Sprites/Card_12.
            var spriteFromResources = Resources.Load<Sprite>(resourcesPath);
            if (spriteFromResources != null)
            {
                _spriteCache[cardId] = spriteFromResources;
                return spriteFromResources;
            }

            // Misses are not cached, so each later call for this id repeats all four lookups.
            return null;
        }

        /// <summary>
        /// Sprite 캐시 초기화
        /// </summary>
        public static void ClearSpriteCache()
        {
            // Drops only the cached sprites; definitions and the loaded flag stay, and a null
            // cache is left null.
            _spriteCache?.Clear();
        }

        /// <summary>
        /// [테스트 전용] DefaultHand를 수동으로 설정
        /// 예:CardContent.SetDefaultHandForTest(CardId.XXX, CardId.YYY, ...)
        /// </summary>
        public static void SetDefaultHandForTest(params CardId[] cards)
        {
            // Loads first, so a later first-time load cannot overwrite the hand set here; the new
            // list copies the ids passed in.
            EnsureLoaded();
            _defaultHand = new List<CardId>(cards);
            Debug.Log($"[{"CardContent"}] 🧪 Test DefaultHand: [{string.Join(", ", cards)}]");
        }

        /// <summary>
        /// [테스트 전용] DefaultHand에 카드 추가
        /// </summary>
        public static void AddToDefaultHand(CardId cardId)
        {
            // Loading first keeps the appended card from being replaced when the database is read
            // later.
            EnsureLoaded();
            if (_defaultHand == null)
                _defaultHand = new List<CardId>();
            _defaultHand.Add(cardId);
        }

        /// <summary>
        /// [테스트 전용] DefaultHand 초기화
        /// </summary>
        public static void ClearDefaultHand()
        {
            // Does not load: called before the first load, this does nothing, and the hand is
            // built normally later.
            _defaultHand?.Clear();
        }

        /// <summary>
        /// CardDatabaseSO 강제 리로드 (캐시 무효화 후 다시 읽음)
        /// </summary>
        public static void ForceReload()
        {
            // Definitions patched by UpdateDef and any test hand are discarded and rebuilt from
            // the asset. The card-back path, the card-back sprite and DefaultHandSize are left as
            // they are.
            _loaded = false;
            _defs = null;
            _defaultHand = null;
            _database = null;
            _spriteCache?.Clear();
            // Reloads immediately rather than on the next read.
            EnsureLoaded();
        }

        /// <summary>
        /// CardId(int)로 카드 정의 조회
        /// </summary>
        public static bool TryGetDef(int cardId, out CardDef def)
        {
            // Same ushort narrowing as Get(int).
            return TryGet((CardId)(ushort)cardId, out def);
        }

        /// <summary>
        /// 패치된 카드 정의를 _defs에 강제 업데이트 (등록된 카드만)
        /// </summary>
        public static void UpdateDef(int cardId, CardDef def)
        {
            EnsureLoaded();
            if (_defs == null) return;

            var id = (CardId)(ushort)cardId;
            // Only ids already loaded can be patched; unknown ids are logged and ignored rather
            // than added.
            if (_defs.ContainsKey(id))
            {
                // The sprite cache is not touched, so a sprite already cached for this id keeps
                // being returned until ClearSpriteCache. The patch lasts until the next
                // ForceReload or ResetStatics.
                _defs[id] = def;
                Debug.Log($"[{"CardContent"}] ★ Patched card {cardId}: {def.name}");
            }
            else
            {
                Debug.LogWarning($"[{"CardContent"}] Card {cardId} not found for patching");
            }
        }
    }
}
