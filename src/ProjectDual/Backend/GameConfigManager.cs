/*
 * Fetches a balance patch (card cost and rarity, unit stats and keywords) from the Firestore
 * document config/card_balance and writes it into the CardContent and UnitContent defs, with a
 * separate loader for config/pvp_schedule. CheckForPatchAsync fills CardOverrides and
 * UnitOverrides from the server, or from a PlayerPrefs JSON cache when Firestore is missing or the
 * read throws. ApplyPatch then turns those maps into def edits and records the applied version in
 * PlayerPrefs. CheckAndApplyPatchAsync runs both steps in that order, because ApplyPatch only
 * reads the maps that the check has filled.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Firebase;
using Firebase.Firestore;
using Firebase.Auth;
using ProjectDual.Cards;
using ProjectDual.Units;

namespace ProjectDual.Backend
{
    /// <summary>
    /// Remote balance patch managed via Firestore.
    /// Stores card cost/rarity overrides and unit keyword/stat overrides.
    /// 
    /// Firestore 문서: /config/card_balance
    /// 데이터 구조 예시:
    /// {
    ///   version: 1,
    ///   cardOverrides: {
    ///     "14": { "cost": 1 },    // 잔혹한 전히: 2→1
    ///     "21": { "cost": 2 },    // 바스캅: 3→2
    ///     "24": { "rarity": "Epic" }  // 강림 레아: Legend→Epic
    ///   },
    ///   unitOverrides: {
    ///     "4": { "hasCharge": true },   // 무한: 돌진 부여
    ///     "16": { "cost": 5 },          // 아우스월: 6→5
    ///     "10": { "atk": 4 }            // 블로디: 3→4
    ///   }
    /// }
    /// </summary>
    public class GameConfigManager : MonoBehaviour
    {
        /// <summary>
        /// Lazy accessor: when no instance has registered through Awake yet, it searches the scene
        /// once and caches the result. It can still return null if no GameConfigManager exists.
        /// </summary>
        public static GameConfigManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = FindFirstObjectByType<GameConfigManager>();
                return _instance;
            }
        }
        /// <summary>
        /// Set by the first Awake to run, and then by a scene search if Instance is read before any
        /// Awake.
        /// </summary>
        private static GameConfigManager _instance;

        /// <summary>
        /// Firestore collection that holds both the card_balance and pvp_schedule documents.
        /// </summary>
        private const string COLLECTION_CONFIG = "config";
        private const string DOC_CARD_BALANCE = "card_balance";
        /// <summary>
        /// PlayerPrefs key for the last version that ApplyPatch wrote. It is the baseline that
        /// HasNewPatch compares against.
        /// </summary>
        private const string PREF_PATCH_VERSION = "PatchVersion";
        /// <summary>
        /// PlayerPrefs key for the JSON produced by SaveToCache and read back by TryLoadFromCache.
        /// </summary>
        private const string PREF_PATCH_CACHE = "PatchCache";

        // ===== State =====

        /// <summary>패치 확인 완료 여부</summary>
        public bool IsChecked { get; private set; } = false;

        /// <summary>패치가 적용됐는지</summary>
        public bool PatchApplied { get; private set; } = false;

        /// <summary>서버 패치 버전</summary>
        public int CurrentPatchVersion { get; private set; } = 0;

        /// <summary>패치 노트 (UI에 표시용)</summary>
        public string PatchNotes { get; private set; }

        /// <summary>새 패치가 있는지</summary>
        public bool HasNewPatch { get; private set; } = false;

        /// <summary>카드 오버라이드 (cardId → {field: value})</summary>
        public Dictionary<int, Dictionary<string, object>> CardOverrides { get; private set; } = new();

        /// <summary>유닛 오버라이드 (unitCardId → {field: value})</summary>
        public Dictionary<int, Dictionary<string, object>> UnitOverrides { get; private set; } = new();

        // ===== Events =====
        public event Action<bool> OnPatchChecked;   // bool = HasNewPatch
        /// <summary>
        /// Raised only at the end of ApplyPatch, after the defs are updated and the version is
        /// saved.
        /// </summary>
        public event Action OnPatchApplied;

        // ===== Settings =====
        [Header("Settings")]
        [SerializeField] private bool logStatus = true;
        /// <summary>
        /// When false, CheckAndApplyPatchAsync only detects the patch, and the caller must call
        /// ApplyPatch itself.
        /// </summary>
        [SerializeField] private bool autoApplyOnBoot = true;

        [Header("PvP Schedule (로컬 기본값)")]
        [SerializeField] private PvpSchedule defaultPvpSchedule = new PvpSchedule();

        /// <summary>PvP 스케줄 (Firestore 로드 시 덮어씌워짐)</summary>
        public PvpSchedule PvpSchedule { get; private set; }

        /// <summary>
        /// Keeps a single instance: a later copy destroys its own GameObject and leaves _instance
        /// alone. The registered instance starts from the Inspector schedule, which
        /// LoadPvpScheduleAsync may overwrite.
        /// </summary>
        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            PvpSchedule = defaultPvpSchedule;
        }

        // ===== Public API =====

        /// <summary>
        /// Firestore에서 PvP 스케줄 로드 (없으면 로컬 기본값 유지)
        /// </summary>
        public async Task LoadPvpScheduleAsync()
        {
            // With no Firestore instance the method returns at once, and PvpSchedule keeps the
            // value set in Awake.
            var db = FirebaseFirestore.DefaultInstance;
            if (db == null) { Log("Firestore unavailable, using local PvP schedule"); return; }

            try {
                // Source.Default asks the server first and lets Firestore fall back to its local
                // cache if the server cannot be reached.
                var snapshot = await db.Collection(COLLECTION_CONFIG).Document("pvp_schedule").GetSnapshotAsync(Source.Default);
                if (snapshot.Exists) {
                    PvpSchedule.LoadFromFirestore(snapshot);
                    Log($"PvP schedule loaded from Firestore: " +
                        $"weekday={PvpSchedule.weekdayOpenHour}~{PvpSchedule.weekdayCloseHour}, " +
                        $"weekend={PvpSchedule.weekendOpenHour}~{PvpSchedule.weekendCloseHour}");
                } else {
                    Log("No pvp_schedule document, using Inspector defaults");
                }
            } catch (Exception ex) {
                // Failures are only logged, so callers can await this without a try block and keep
                // the local schedule.
                Debug.LogWarning($"[GameConfig] PvP schedule load failed: {ex.Message}");
            }
        }

        /// <summary>
        /// 앱 부트 시 호출. Firestore에서 패치 버전 확인 후 적용.
        /// </summary>
        public async Task<bool> CheckAndApplyPatchAsync()
        {
            // Applies when a newer version was found, or when overrides already sit in memory (for
            // example from the cache), so an older patch is also re-applied.
            bool found = await CheckForPatchAsync();
            // With autoApplyOnBoot off, the patch is only detected, and the caller has to call
            // ApplyPatch itself. Card and unit defs load from Resources on every start, so a patch
            // applied on an earlier start is applied again whenever its overrides are known.
            if (autoApplyOnBoot && (found || CardOverrides.Count > 0 || UnitOverrides.Count > 0))
                ApplyPatch();
            return found;
        }

        /// <summary>
        /// Firestore에서 패치 버전만 확인 (적용은 안 함)
        /// </summary>
        public async Task<bool> CheckForPatchAsync()
        {
            // Cleared at the start so that IsChecked reads false while a check is in progress.
            // Every exit path sets it back to true.
            IsChecked = false;
            HasNewPatch = false;

            // No Firestore: cached overrides, if any, are restored, but the method still reports
            // no new patch.
            var db = FirebaseFirestore.DefaultInstance;
            if (db == null)
            {
                Log("Firestore not available, trying local cache");
                TryLoadFromCache();
                IsChecked = true;
                OnPatchChecked?.Invoke(false);
                return false;
            }

            try
            {
                Log("Checking for balance patch...");
                var docRef = db.Collection(COLLECTION_CONFIG).Document(DOC_CARD_BALANCE);
                // Default source, so this may resolve from Firestore's offline cache rather than
                // the server.
                var snapshot = await docRef.GetSnapshotAsync();

                if (!snapshot.Exists)
                {
                    // A missing document returns false without clearing CardOverrides or
                    // UnitOverrides, so maps from an earlier load stay in place.
                    Log("No balance patch document found");
                    IsChecked = true;
                    OnPatchChecked?.Invoke(false);
                    return false;
                }

                // 버전 확인
                int serverVersion = 0;
                // Firestore returns integers as long. A missing or non-integer version leaves
                // serverVersion at 0.
                if (snapshot.TryGetValue("version", out long ver))
                    serverVersion = (int)ver;

                // Defaults to 0 when no patch has ever been applied, so any server version of 1 or
                // higher counts as new.
                int localVersion = PlayerPrefs.GetInt(PREF_PATCH_VERSION, 0);

                Log($"Patch version: server={serverVersion}, local={localVersion}");

                // 패치 노트
                if (snapshot.TryGetValue("patchNotes", out string notes))
                    PatchNotes = notes;

                // 오버라이드 파싱
                ParseOverrides(snapshot);

                // ParseOverrides runs whatever the version is, so the maps always mirror the
                // server even when HasNewPatch ends up false.
                CurrentPatchVersion = serverVersion;
                // Strictly greater: with server=3 and local=3 this is false, and with server=3 and
                // local=2 it is true.
                HasNewPatch = serverVersion > localVersion;

                // 캐시 저장
                SaveToCache(snapshot);

                IsChecked = true;
                // Subscribers fire only after the maps, the version and the cache are all updated.
                OnPatchChecked?.Invoke(HasNewPatch);

                if (HasNewPatch)
                    Log($"New patch found! v{localVersion} → v{serverVersion}");
                else
                    Log("Already up to date");

                return HasNewPatch;
            }
            catch (Exception ex)
            {
                // Any exception, whether from the network, parsing or caching, leads to the cache
                // fallback below and a false result.
                Debug.LogError($"[GameConfig] Patch check failed: {ex.Message}");
                // 네트워크 에러 시 캐시 사용
                TryLoadFromCache();
                IsChecked = true;
                OnPatchChecked?.Invoke(false);
                return false;
            }
        }

        /// <summary>
        /// 확인된 패치를 CardContent/UnitContent에 적용
        /// </summary>
        public void ApplyPatch()
        {
            // With both maps empty, nothing is applied: the stored version is not written,
            // PatchApplied stays false, and OnPatchApplied does not fire.
            if (CardOverrides.Count == 0 && UnitOverrides.Count == 0)
            {
                Log("No overrides to apply");
                return;
            }

            int cardChanges = 0;
            int unitChanges = 0;

            // --- 카드 오버라이드 ---
            foreach (var kvp in CardOverrides)
            {
                int cardId = kvp.Key;
                var overrides = kvp.Value;

                // Ids that have no def are skipped, and they do not count toward cardChanges.
                if (!CardContent.TryGetDef(cardId, out var def))
                {
                    Log($"Card {cardId} not found in CardContent, skip");
                    continue;
                }

                if (overrides.TryGetValue("cost", out var costObj))
                {
                    // Convert.ToInt32 takes the long that Firestore or the cache yields and throws
                    // for values outside int range. Nothing in ApplyPatch catches that.
                    int newCost = Convert.ToInt32(costObj);
                    Log($"Card {cardId} ({def.name}): cost {def.cost} → {newCost}");
                    def.cost = newCost;
                }

                if (overrides.TryGetValue("rarity", out var rarityObj))
                {
                    // The match ignores case, so "epic" and "Epic" both work. A value that does
                    // not match leaves the existing rarity unchanged.
                    if (Enum.TryParse<Rarity>(rarityObj.ToString(), true, out var newRarity))
                    {
                        def.rarity = newRarity;
                    }
                }

                // The edited def is handed back to CardContent. cardChanges counts every found id,
                // even one whose fields matched no known key.
                CardContent.UpdateDef(cardId, def);
                cardChanges++;
            }

            // --- 유닛 오버라이드 ---
            foreach (var kvp in UnitOverrides)
            {
                int cardId = kvp.Key;
                var overrides = kvp.Value;

                // Unit overrides are looked up by card id in UnitContent, separately from the card
                // overrides above.
                if (!UnitContent.TryGetDef(cardId, out var def))
                {
                    Log($"Unit {cardId} not found in UnitContent, skip");
                    continue;
                }

                if (overrides.TryGetValue("atk", out var atkObj))
                {
                    int newAtk = Convert.ToInt32(atkObj);
                    Log($"Unit {cardId} ({def.name}): atk {def.atk} → {newAtk}");
                    def.atk = newAtk;
                }

                if (overrides.TryGetValue("maxHp", out var hpObj))
                {
                    int newHp = Convert.ToInt32(hpObj);
                    Log($"Unit {cardId} ({def.name}): maxHp {def.maxHp} → {newHp}");
                    def.maxHp = newHp;
                }

                if (overrides.TryGetValue("cost", out var costObj))
                {
                    int newCost = Convert.ToInt32(costObj);
                    def.cost = newCost;
                }

                // keywords를 통으로 교체 (PC rebuilder 형식)
                if (overrides.TryGetValue("keywords", out var kwObj))
                {
                    // A keywords list replaces all four flags at once: each flag is cleared, then
                    // set only if it appears in the list. The hasX fields checked below run
                    // afterwards, so they win over the list for the same flag.
                    if (kwObj is List<object> keywordList)
                    {
                        // 기존 키워드 초기화
                        def.hasCharge = false;
                        def.hasTaunt = false;
                        def.hasStealth = false;
                        def.hasOverflow = false;

                        foreach (var kw in keywordList)
                        {
                            // Matching ignores case. An unknown entry is only logged, and the
                            // remaining flags keep whatever the list set.
                            string kwStr = kw.ToString().ToLower();
                            switch (kwStr)
                            {
                                case "charge":   def.hasCharge = true; break;
                                case "taunt":    def.hasTaunt = true; break;
                                case "stealth":  def.hasStealth = true; break;
                                case "overflow": def.hasOverflow = true; break;
                                default: Log($"Unknown keyword '{kw}' for unit {cardId}"); break;
                            }
                        }
                    }
                }

                // 개별 bool 필드도 지원 (하위 호환)
                if (overrides.TryGetValue("hasCharge", out var chargeObj))
                    def.hasCharge = Convert.ToBoolean(chargeObj);
                // Convert.ToBoolean takes a bool or the strings "true" and "false", and it treats
                // a nonzero number as true.
                if (overrides.TryGetValue("hasTaunt", out var tauntObj))
                    def.hasTaunt = Convert.ToBoolean(tauntObj);
                if (overrides.TryGetValue("hasStealth", out var stealthObj))
                    def.hasStealth = Convert.ToBoolean(stealthObj);
                if (overrides.TryGetValue("hasOverflow", out var overflowObj))
                    def.hasOverflow = Convert.ToBoolean(overflowObj);

                // Like cards, each found unit counts as one change even if no field inside it was
                // recognised.
                UnitContent.UpdateDef(cardId, def);
                unitChanges++;
            }

            // 버전 저장
            PlayerPrefs.SetInt(PREF_PATCH_VERSION, CurrentPatchVersion);
            // Saves the version last seen by the check, so the next boot's comparison treats this
            // patch as already applied.
            PlayerPrefs.Save();

            PatchApplied = true;
            Log($"★ Patch v{CurrentPatchVersion} applied: {cardChanges} cards, {unitChanges} units");
            OnPatchApplied?.Invoke();
        }

        /// <summary>
        /// 패치 버전 초기화 (다음 부트에서 재적용)
        /// </summary>
        public void ResetPatchVersion()
        {
            // Removes the cache as well, so after a reset an offline boot has no overrides to fall
            // back on.
            PlayerPrefs.DeleteKey(PREF_PATCH_VERSION);
            PlayerPrefs.DeleteKey(PREF_PATCH_CACHE);
            PlayerPrefs.Save();
            Log("Patch version reset");
        }

        // ===== Internal =====

        private void ParseOverrides(DocumentSnapshot snapshot)
        {
            // Both maps are rebuilt from scratch, so ids that were dropped on the server disappear
            // here too.
            CardOverrides.Clear();
            UnitOverrides.Clear();

            if (snapshot.TryGetValue("cardOverrides", out Dictionary<string, object> cardMap))
            {
                foreach (var kvp in cardMap)
                {
                    // Map keys come from Firestore as strings. A key that is not an integer, or a
                    // value that is not a nested map, is skipped without notice.
                    if (int.TryParse(kvp.Key, out int cardId))
                    {
                        if (kvp.Value is Dictionary<string, object> fields)
                            CardOverrides[cardId] = fields;
                    }
                }
            }

            if (snapshot.TryGetValue("unitOverrides", out Dictionary<string, object> unitMap))
            {
                foreach (var kvp in unitMap)
                {
                    if (int.TryParse(kvp.Key, out int cardId))
                    {
                        if (kvp.Value is Dictionary<string, object> fields)
                            UnitOverrides[cardId] = fields;
                    }
                }
            }

            Log($"Parsed: {CardOverrides.Count} card overrides, {UnitOverrides.Count} unit overrides");
        }

        // PlayerPrefs 캐시에 오버라이드 저장 (오프라인 대비)
        private void SaveToCache(DocumentSnapshot snapshot)
        {
            // Cache failures are only logged, so a failed write never turns a successful patch
            // check into a failure.
            try
            {
                // 간단하게 JSON으로 저장
                var cacheData = new PatchCacheData
                {
                    version = CurrentPatchVersion,
                    patchNotes = PatchNotes ?? "",
                    cardOverrides = new Dictionary<string, Dictionary<string, object>>(CardOverrides.Count),
                    unitOverrides = new Dictionary<string, Dictionary<string, object>>(UnitOverrides.Count),
                };

                // These dictionary copies are filled, but JsonUtility does not serialize
                // Dictionary fields, so only the entry lists below reach the JSON.
                foreach (var kvp in CardOverrides)
                    cacheData.cardOverrides[kvp.Key.ToString()] = kvp.Value;
                foreach (var kvp in UnitOverrides)
                    cacheData.unitOverrides[kvp.Key.ToString()] = kvp.Value;
                // Flattens each map into one OverrideEntry per field, tagged with a type, so that
                // values survive a round trip through JsonUtility.
                cacheData.cardEntries = ToEntries(CardOverrides);
                cacheData.unitEntries = ToEntries(UnitOverrides);

                string json = JsonUtility.ToJson(cacheData);
                PlayerPrefs.SetString(PREF_PATCH_CACHE, json);
                PlayerPrefs.Save();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GameConfig] Cache save failed: {ex.Message}");
            }
        }

        private void TryLoadFromCache()
        {
            try
            {
                // An empty or missing cache returns early and keeps any maps already in memory.
                string json = PlayerPrefs.GetString(PREF_PATCH_CACHE, "");
                if (string.IsNullOrEmpty(json)) return;

                // JsonUtility leaves the Dictionary fields of the result unset, so the overrides
                // are rebuilt from the entry lists further down.
                var cacheData = JsonUtility.FromJson<PatchCacheData>(json);
                if (cacheData == null) return;

                // The cached version becomes CurrentPatchVersion, so a later ApplyPatch stores
                // that version.
                CurrentPatchVersion = cacheData.version;
                PatchNotes = cacheData.patchNotes;

                // Cleared before the rebuild so that overrides from a previous load do not mix
                // with the cached set.
                CardOverrides.Clear();
                if (cacheData.cardOverrides != null)
                {
                    foreach (var kvp in cacheData.cardOverrides)
                    {
                        if (int.TryParse(kvp.Key, out int id))
                            CardOverrides[id] = kvp.Value;
                    }
                }

                UnitOverrides.Clear();
                if (cacheData.unitOverrides != null)
                {
                    foreach (var kvp in cacheData.unitOverrides)
                    {
                        if (int.TryParse(kvp.Key, out int id))
                            UnitOverrides[id] = kvp.Value;
                    }
                }

                // Merges each entry into the maps by id, creating inner maps as needed. For the
                // same id and field, a later entry overwrites an earlier one.
                FromEntries(cacheData.cardEntries, CardOverrides);
                FromEntries(cacheData.unitEntries, UnitOverrides);

                Log($"Loaded from cache: v{CurrentPatchVersion}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GameConfig] Cache load failed: {ex.Message}");
            }
        }

        /// <summary>
        /// All status output goes through here and is muted by turning off logStatus. Warnings and
        /// errors bypass it.
        /// </summary>
        private void Log(string msg)
        {
            if (logStatus) Debug.Log($"[GameConfig] {msg}");
        }

        // ===== Cache Serialization Helper =====
        [Serializable]
        private class PatchCacheData
        {
            /// <summary>
            /// Version and notes are plain fields, so they serialize directly.
            /// </summary>
            public int version;
            public string patchNotes;
            public Dictionary<string, Dictionary<string, object>> cardOverrides;
            public Dictionary<string, Dictionary<string, object>> unitOverrides;
            /// <summary>
            /// Flat lists of per-field entries. These are the parts of the cache that JsonUtility
            /// can write and read back.
            /// </summary>
            public List<OverrideEntry> cardEntries;
            public List<OverrideEntry> unitEntries;
        }

        [Serializable]
        private class OverrideEntry
        {
            /// <summary>
            /// Card or unit id that the field belongs to.
            /// </summary>
            public int id;
            public string field;
            /// <summary>
            /// One of "bool", "long", "double", "list" or "string". It selects which of value or
            /// items is filled and how FromEntries parses it back.
            /// </summary>
            public string type;
            public string value;
            /// <summary>
            /// Used only for type "list" and holds each element's text. The other types use value.
            /// </summary>
            public string[] items;
        }

        /// <summary>
        /// Produces one entry per (id, field) pair. For example, {14: {cost: 1L}} becomes a single
        /// entry with id 14, field "cost", type "long" and value "1".
        /// </summary>
        private static List<OverrideEntry> ToEntries(Dictionary<int, Dictionary<string, object>> map)
        {
            var list = new List<OverrideEntry>();
            foreach (var kvp in map)
            {
                foreach (var f in kvp.Value)
                {
                    var e = new OverrideEntry { id = kvp.Key, field = f.Key };
                    // Pattern order matters: bool and the integer types are checked before the
                    // string fallback, so those values keep their type through the cache.
                    switch (f.Value)
                    {
                        case bool b: e.type = "bool"; e.value = b ? "true" : "false"; break;
                        case long l: e.type = "long"; e.value = l.ToString(CultureInfo.InvariantCulture); break;
                        // int is stored under the "long" tag, so it comes back as long, the same
                        // type a Firestore read produces.
                        case int i: e.type = "long"; e.value = i.ToString(CultureInfo.InvariantCulture); break;
                        // The "R" format with the invariant culture writes a double that parses
                        // back to the same value on any device locale.
                        case double d: e.type = "double"; e.value = d.ToString("R", CultureInfo.InvariantCulture); break;
                        // List elements are saved as text and come back as strings. That is the
                        // form the keyword switch in ApplyPatch compares against.
                        case List<object> objs: e.type = "list"; e.items = objs.ConvertAll(o => o?.ToString() ?? "").ToArray(); break;
                        default: e.type = "string"; e.value = f.Value?.ToString() ?? ""; break;
                    }
                    list.Add(e);
                }
            }
            return list;
        }

        /// <summary>
        /// Inverse of ToEntries. It adds to map instead of replacing it, and a null list leaves the
        /// map as it was.
        /// </summary>
        private static void FromEntries(List<OverrideEntry> entries, Dictionary<int, Dictionary<string, object>> map)
        {
            if (entries == null) return;
            foreach (var e in entries)
            {
                if (!map.TryGetValue(e.id, out var fields))
                    map[e.id] = fields = new Dictionary<string, object>();
                object v;
                switch (e.type)
                {
                    // Only the exact lowercase "true" written by ToEntries yields true. Any other
                    // text yields false.
                    case "bool": v = e.value == "true"; break;
                    // A value that is not numeric makes long.Parse throw. TryLoadFromCache catches
                    // that, and entries added before the throw stay in the map.
                    case "long": v = long.Parse(e.value, CultureInfo.InvariantCulture); break;
                    case "double": v = double.Parse(e.value, CultureInfo.InvariantCulture); break;
                    // A missing items array becomes an empty list, which ApplyPatch would treat as
                    // clearing all keywords.
                    case "list": v = new List<object>(e.items ?? new string[0]); break;
                    default: v = e.value; break;
                }
                fields[e.field] = v;
            }
        }
    }
}
