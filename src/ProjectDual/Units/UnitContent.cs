/*
 * Provides lookups of unit definitions by integer unit type from two independent static sources.
 * UnitContent loads a ScriptableObject database from Resources on its first query, calls Build on
 * it, and logs every unit. Each getter then runs EnsureLoaded and TryGet, and returns a fixed
 * default when the database is missing or the type is unknown. UnitDatabase reads a JSON TextAsset
 * instead, converts each entry through UnitJsonEntry.ToUnitDef into a dictionary, and falls back
 * to three hardcoded units when the file is missing, empty or fails to parse. Both classes clear
 * their static cache at SubsystemRegistration and can be rebuilt with ForceReload.
 */
using System.Collections.Generic;
using UnityEngine;
using ProjectDual.Cards;

namespace ProjectDual.Units
{
    /// <summary>
    /// Unit 콘텐츠 중앙 조회 API (확정판).
    /// - 실제 데이터는 UnitDatabaseSO에서 조회
    /// - UnitCard가 아닌 Unit용(소환 카드/리플레이/상점 등) 공통 조회
    /// - 전면 리팩터링: SO 기반으로 완전 전환
    /// </summary>
    public static class UnitContent
    {
        /// <summary>UnitDatabaseSO 경로</summary>
        private const string ResourcesPath = "Databases/UnitDatabase";

        // 런타임 캐시
        private static bool _loaded;
        /// <summary>
        /// Stays null after a failed load, so every getter below checks it before calling TryGet
        /// and returns its default instead.
        /// </summary>
        private static UnitDatabaseSO _db;

        // =========================================================
        // 초기화
        // =========================================================
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Runs at SubsystemRegistration, before any scene loads, so a cache left over from an
            // earlier play session is dropped and the next query loads again.
            _loaded = false;
            _db = null;
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before the load is attempted, so a missing asset is not searched for
            // again on every query; only ForceReload or the static reset allows another attempt.
            _loaded = true;

            Debug.Log($"[UnitContent] Loading from: {ResourcesPath}");

            _db = Resources.Load<UnitDatabaseSO>(ResourcesPath);

            // When the asset is missing, the method returns early with _db null, so IsValid is
            // false for every type and each getter returns its fallback value.
            if (_db == null)
            {
                Debug.LogError($"[UnitContent] ❌ UnitDatabaseSO NOT FOUND at Resources/{ResourcesPath}");
                Debug.LogError($"[UnitContent] → Assets/_Project/Resources/Databases/UnitDatabase.asset 에 배치하세요!");
                return;
            }

            // Build() 강제 호출
            _db.Build();

            // The units list may be null, so the count falls back to 0 rather than throwing.
            Debug.Log($"[UnitContent] ✅ Loaded: {_db.name}, units={_db.units?.Count ?? 0}");

            // 로드된 유닛 목록 출력 및 검증
            if (_db.units != null)
            {
                // Null entries in the list are skipped here and in DebugPrintStatus, but
                // RegisteredUnitCount still counts them.
                foreach (var unit in _db.units)
                {
                    if (unit != null)
                    {
                        string effectStr = "";
                        if (unit.effects != null && unit.effects.Count > 0)
                        {
                            // Collects one label per effect; triggers other than OnPlay and
                            // OnDeath add nothing to the log line.
                            var playCount = new List<string>();
                            foreach (var e in unit.effects)
                            {
                                if (e.trigger == EffectTrigger.OnPlay) playCount.Add("Play");
                                else if (e.trigger == EffectTrigger.OnDeath) playCount.Add("Testament");
                            }
                            // For example, one OnPlay effect followed by one OnDeath effect logs
                            // as "Play+Testament", and a unit with no effects logs an empty
                            // suffix.
                            effectStr = string.Join("+", playCount);
                        }
                        Debug.Log($"[UnitContent] → [{unit.unitType}] {unit.displayName}: {unit.atk}/{unit.maxHp} {effectStr}");
                    }
                }
            }
        }

        // =========================================================
        // 유효성 검사
        // =========================================================
        
        /// <summary>유닛 타입이 유효한지 확인</summary>
        public static bool IsValid(int unitType)
        {
            // Types of zero or below are rejected before EnsureLoaded, so such a check never
            // triggers the database load.
            if (unitType <= 0) return false;
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out _);
        }

        /// <summary>유닛 타입이 등록되어 있는지 (IsValid의 alias)</summary>
        public static bool Has(int unitType) => IsValid(unitType);

        // =========================================================
        // 스탯 조회
        // =========================================================
        
        /// <summary>소환 코스트 조회</summary>
        public static int GetCost(int unitType)
        {
            EnsureLoaded();
            // An unknown type or a missing database yields a cost of 999, not 0.
            return _db != null && _db.TryGet(unitType, out var def) ? def.cost : 999;
        }

        /// <summary>최대 HP 조회</summary>
        public static int GetMaxHp(int unitType)
        {
            EnsureLoaded();
            // Falls back to 1, the same value UnitDatabase.GetMaxHp returns for unknown types.
            return _db != null && _db.TryGet(unitType, out var def) ? def.maxHp : 1;
        }

        /// <summary>공격력 조회</summary>
        public static int GetAtk(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) ? def.atk : 0;
        }

        // =========================================================
        // 비주얼/연출 조회
        // =========================================================
        
        /// <summary>유닛 스프라이트 조회 (프로필 이미지)</summary>
        public static Sprite GetSprite(int unitType)
        {
            EnsureLoaded();
            if (_db != null && _db.TryGet(unitType, out var def))
            {
                // A found unit with no sprite only logs a warning and still returns null, so
                // callers must handle null in both cases.
                if (def.sprite == null)
                {
                    Debug.LogWarning($"[UnitContent] ⚠️ unitType={unitType} has NULL sprite!");
                }
                return def.sprite;
            }
            // Reached when the database is missing as well as when the type is unregistered.
            Debug.LogWarning($"[UnitContent] ⚠️ unitType={unitType} NOT FOUND!");
            return null;
        }

        /// <summary>스프라이트 셀 크기</summary>
        public static float GetSpriteCellSize(int unitType)
        {
            EnsureLoaded();
            // A configured size of zero or below is treated as unset, so a def with spriteCellSize
            // 0 yields 100, the same value returned for unknown types.
            return _db != null && _db.TryGet(unitType, out var def) && def.spriteCellSize > 0 
                ? def.spriteCellSize 
                : 100f;
        }

        // =========================================================
        // 분류 조회 (부족/속성)
        // =========================================================
        
        /// <summary>유닛의 부족(Tribe) 조회</summary>
        public static Tribe GetTribe(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) ? def.tribe : Tribe.None;
        }

        /// <summary>유닛의 속성(Element) 조회</summary>
        public static Element GetElement(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) ? def.element : Element.None;
        }

        /// <summary>유닛이 특정 부족인지 확인</summary>
        public static bool IsTribe(int unitType, Tribe tribe)
        {
            // Unknown types report Tribe.None, so IsTribe(unknownType, Tribe.None) returns true.
            return GetTribe(unitType) == tribe;
        }

        /// <summary>유닛이 특정 속성인지 확인</summary>
        public static bool IsElement(int unitType, Element element)
        {
            // Unknown types report Element.None, so IsElement(unknownType, Element.None) returns
            // true.
            return GetElement(unitType) == element;
        }

        // =========================================================
        // 사운드/애님 데이터 조회
        // =========================================================
        
        /// <summary>유닛 전용 애니메이터 오버라이드 조회</summary>
        public static AnimatorOverrideController GetAnimatorOverride(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) ? def.animatorOverride : null;
        }

        /// <summary>소환 사운드 조회</summary>
        public static AudioClip GetSummonSound(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) ? def.summonSound : null;
        }

        /// <summary>공격 사운드 조회</summary>
        public static AudioClip GetAttackSound(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) ? def.attackSound : null;
        }

        /// <summary>피격 사운드 조회</summary>
        public static AudioClip GetHitSound(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) ? def.hitSound : null;
        }

        /// <summary>사망 사운드 조회</summary>
        public static AudioClip GetDeathSound(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) ? def.deathSound : null;
        }

        /// <summary>유닛 전용 사운드가 지정되어 있는지 확인</summary>
        public static bool HasCustomSound(int unitType, UnitSoundType soundType)
        {
            EnsureLoaded();
            if (_db == null || !_db.TryGet(unitType, out var def)) return false;

            // Each case only tests whether the clip reference is set; any other UnitSoundType
            // value returns false.
            switch (soundType)
            {
                case UnitSoundType.Summon: return def.summonSound != null;
                case UnitSoundType.Attack: return def.attackSound != null;
                case UnitSoundType.Hit: return def.hitSound != null;
                case UnitSoundType.Death: return def.deathSound != null;
                default: return false;
            }
        }

        /// <summary>연출 시 재생할 이펙트 애니메이션 조회</summary>
        public static AnimationClip GetAbilityFXClip(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) ? def.abilityFXClip : null;
        }

        // =========================================================
        // 특수 규칙 조회
        // =========================================================
        
        /// <summary>공격 패턴 조회</summary>
        public static PatternId GetAttackPattern(int unitType)
        {
            EnsureLoaded();
            // Unregistered types attack with the Single pattern, the same default UnitDatabase
            // uses.
            return _db != null && _db.TryGet(unitType, out var def) ? def.attackPattern : PatternId.Single;
        }

        /// <summary>돌진 여부</summary>
        public static bool HasCharge(int unitType)
        {
            EnsureLoaded();
            // All four keyword flags short-circuit to false when the database is missing or the
            // type is unknown.
            return _db != null && _db.TryGet(unitType, out var def) && def.hasCharge;
        }

        /// <summary>도발 여부</summary>
        public static bool HasTaunt(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) && def.hasTaunt;
        }

        /// <summary>은신 여부</summary>
        public static bool HasStealth(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) && def.hasStealth;
        }

        /// <summary>오버플로우(침투) 여부</summary>
        public static bool HasOverflow(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) && def.hasOverflow;
        }

        // =========================================================
        // 효과 조회
        // =========================================================
        
        /// <summary>등장 효과 존재 여부</summary>
        public static bool HasPlay(int unitType)
        {
            EnsureLoaded();
            // Reads the def's own HasPlay property, so what counts as an entry effect is decided
            // by UnitDef.
            return _db != null && _db.TryGet(unitType, out var def) && def.HasPlay;
        }

        /// <summary>유언 효과 존재 여부</summary>
        public static bool HasTestament(int unitType)
        {
            EnsureLoaded();
            return _db != null && _db.TryGet(unitType, out var def) && def.HasTestament;
        }

        /// <summary>특정 트리거의 효과가 있는지 확인</summary>
        public static bool HasTrigger(int unitType, EffectTrigger trigger)
        {
            EnsureLoaded();
            // Delegates the trigger check to UnitDef.HasTrigger once the def is found.
            return _db != null && _db.TryGet(unitType, out var def) && def.HasTrigger(trigger);
        }

        /// <summary>전체 효과 목록 조회</summary>
        public static List<CardEffectEntry> GetEffects(int unitType)
        {
            EnsureLoaded();
            if (_db != null && _db.TryGet(unitType, out var def))
            {
                // Callers always get a list: a null effects field and an unknown type both produce
                // a new empty list.
                return def.effects ?? new List<CardEffectEntry>();
            }
            return new List<CardEffectEntry>();
        }

        /// <summary>특정 트리거의 효과 목록</summary>
        public static void GetEffectsByTrigger(int unitType, EffectTrigger trigger, List<CardEffectEntry> result)
        {
            // The caller's list is cleared before lookup, so on an unknown type it comes back
            // empty rather than holding earlier contents; result must not be null because Clear is
            // called on it.
            result.Clear();
            EnsureLoaded();
            if (_db != null && _db.TryGet(unitType, out var def))
            {
                // Filling a caller-supplied list lets hot paths reuse one buffer instead of
                // allocating per call.
                def.GetEffectsByTrigger(trigger, result);
            }
        }

        /// <summary>등장 효과 목록 (클래스 리스트 반환 - 리플레이 호환용)</summary>
        public static List<CardEffectEntry> GetPlayEffects(int unitType)
        {
            // Unlike GetEffectsByTrigger, this allocates a new list on every call.
            var result = new List<CardEffectEntry>();
            GetEffectsByTrigger(unitType, EffectTrigger.OnPlay, result);
            return result;
        }

        /// <summary>유언 효과 목록 (클래스 리스트 반환 - 리플레이 호환용)</summary>
        public static List<CardEffectEntry> GetTestamentEffects(int unitType)
        {
            // OnDeath is the trigger this class treats as Testament, matching the label used in
            // the load log.
            var result = new List<CardEffectEntry>();
            GetEffectsByTrigger(unitType, EffectTrigger.OnDeath, result);
            return result;
        }

        // =========================================================
        // struct 반환 API (Nullable 패턴 - C# 버전 호환)
        // =========================================================
        
        /// <summary>유닛 정의 전체 조회 (성능 중요 경로에서 사용 금지)</summary>
        public static UnitDef? GetDef(int unitType)
        {
            EnsureLoaded();
            // The explicit cast to UnitDef? gives both branches of the conditional a common type;
            // UnitDef is a struct, so a missing unit is signalled by a Nullable without a value.
            return _db != null && _db.TryGet(unitType, out var def) ? def : (UnitDef?)null;
        }

        /// <summary>TryGet 패턴 (out 버전)</summary>
        public static bool TryGetDef(int unitType, out UnitDef def)
        {
            // Reuses GetDef so the load and lookup rules stay identical between the two APIs.
            var nullable = GetDef(unitType);
            if (nullable.HasValue)
            {
                def = nullable.Value;
                return true;
            }
            // An out parameter must be assigned on every path, so a failed lookup hands back a
            // default UnitDef alongside false.
            def = default;
            return false;
        }

        // =========================================================
        // 디버그
        // =========================================================
        
        /// <summary>콘텐츠 로드 상태 출력</summary>
        public static void DebugPrintStatus()
        {
            EnsureLoaded();
            Debug.Log($"[UnitContent] === Status ===");
            Debug.Log($"[UnitContent] Database loaded: {_db != null}");

            if (_db != null && _db.units != null)
            {
                Debug.Log($"[UnitContent] Total units: {_db.units.Count}");
                foreach (var unit in _db.units)
                {
                    if (unit != null)
                    {
                        // Converts each entry with ToDef so the Play and Testament flags come from
                        // UnitDef's properties, the same ones HasPlay and HasTestament use.
                        var def = unit.ToDef();
                        Debug.Log($"[UnitContent] - [{unit.unitType}] {unit.displayName}: {unit.atk}/{unit.maxHp}, " +
                                  $"Play={def.HasPlay}, Testament={def.HasTestament}");
                    }
                }
            }
        }

        /// <summary>런타임 리로드 (에디터에서 테스트용)</summary>
        public static void ForceReload()
        {
            // Both fields are cleared before EnsureLoaded so the load runs again and Build is
            // called again on the loaded asset.
            _loaded = false;
            _db = null;
            EnsureLoaded();
        }

        /// <summary>[테스트 전용] 특정 유닛 정의만 런타임에 교체 (SO 파일 덮어쓰기 없음)</summary>
        public static void UpdateDef(int unitType, UnitDef def)
        {
            // Loading first means the patch is applied to the loaded database; with _db still null
            // the patch would be skipped.
            EnsureLoaded();
            if (_db != null)
            {
                _db.UpdateDef(unitType, def);
                Debug.Log($"[UnitContent] ★ Patched unit {unitType}: {def.name}");
            }
        }

        // =========================================================
        // 레거시/호환 프로퍼티
        // =========================================================
        
        /// <summary>등록된 유닛 수</summary>
        public static int RegisteredUnitCount
        {
            get
            {
                EnsureLoaded();
                // Counts raw list entries, including null ones that the lookup loops skip.
                return _db?.units?.Count ?? 0;
            }
        }
    }

    // =========================================================
    // JSON 유틸리티 (에디터/개발용)
    // =========================================================

    /// <summary>JSON에서 UnitDef로의 변환 헬퍼</summary>
    [System.Serializable]
    public class UnitJsonData
    {
        /// <summary>
        /// JsonUtility maps public fields by name, so the JSON root must hold this list under the
        /// key "units".
        /// </summary>
        public List<UnitJsonEntry> units = new List<UnitJsonEntry>();
    }

    /// <summary>
    /// The Serializable attribute lets JsonUtility build these entries as elements of the units
    /// list.
    /// </summary>
    [System.Serializable]
    public class UnitJsonEntry
    {
        public int unitType;
        public string name;
        public string description;
        public int cost;
        public int maxHp;
        public int atk;
        /// <summary>
        /// Names the PatternId to use; a null, empty or unrecognised value becomes Single in
        /// ParsePattern.
        /// </summary>
        public string attackPattern = "Single";
        /// <summary>
        /// Keywords are matched case-insensitively in ToUnitDef, and unrecognised strings are
        /// ignored.
        /// </summary>
        public List<string> abilities = new List<string>();

        /// <summary>
        /// Converts one parsed entry into a UnitDef, clamping stats and turning keyword strings
        /// into flags; UnitDef fields not set here keep their default values.
        /// </summary>
        public UnitDef ToUnitDef()
        {
            // Stats are clamped rather than rejected: cost -2 becomes 0, maxHp 0 becomes 1, atk -5
            // becomes 0, and a missing name for type 7 becomes "Unit_7".
            var def = new UnitDef
            {
                unitType = unitType,
                name = name ?? $"Unit_{unitType}",
                description = description ?? "",
                cost = Mathf.Max(0, cost),
                maxHp = Mathf.Max(1, maxHp),
                atk = Mathf.Max(0, atk),
                attackPattern = ParsePattern(attackPattern),
                spriteCellSize = 100f
            };

            if (abilities != null)
            {
                foreach (var ability in abilities)
                {
                    // Lower-casing first lets "Charge", "CHARGE" and "charge" all set hasCharge;
                    // listing a keyword twice just sets the same flag again.
                    switch (ability.ToLowerInvariant())
                    {
                        case "charge": def.hasCharge = true; break;
                        case "taunt": def.hasTaunt = true; break;
                        case "stealth": def.hasStealth = true; break;
                        case "overflow": def.hasOverflow = true; break;
                    }
                }
            }

            return def;
        }

        /// <summary>
        /// Matches the string against each PatternId member name ignoring case, so "single" and
        /// "SINGLE" both resolve to PatternId.Single.
        /// </summary>
        private static PatternId ParsePattern(string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return PatternId.Single;
            
            foreach (PatternId p in System.Enum.GetValues(typeof(PatternId)))
            {
                if (string.Equals(p.ToString(), pattern, System.StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            // Any string that names no member falls back to Single instead of failing the load.
            return PatternId.Single;
        }
    }

    /// <summary>
    /// JSON 파일 기반 UnitDatabase (에디터/개발용)
    /// </summary>
    public static class UnitDatabase
    {
        /// <summary>
        /// Resources paths omit the file extension; the warning below adds ".json" only for the
        /// message.
        /// </summary>
        private const string JsonResourcePath = "Data/UnitDatabase";
        private static bool _loaded;
        /// <summary>
        /// Keyed by unit type; after EnsureLoaded it is always a dictionary, never null.
        /// </summary>
        private static Dictionary<int, UnitDef> _defs;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Mirrors UnitContent.ResetStatics so each play session reads the JSON again.
            _loaded = false;
            _defs = null;
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Marked loaded before reading, so a missing or broken file is not re-read on every
            // lookup; ForceReload is the way to retry.
            _loaded = true;

            // Created before any branch, so every later TryGetValue and ContainsKey can run
            // without a null check.
            _defs = new Dictionary<int, UnitDef>();

            var textAsset = Resources.Load<TextAsset>(JsonResourcePath);
            if (textAsset == null)
            {
                Debug.LogWarning($"[UnitDatabase] JSON not found at Resources/{JsonResourcePath}.json");
                Debug.Log("[UnitDatabase] Using hardcoded fallback data");
                // 폴백: 하드코딩된 기본 유닛
                foreach (var kvp in _fallbackDefs)
                {
                    // Fallback entries are copied into the working dictionary, so UnitDef structs
                    // stored here are separate copies of the fallback values.
                    _defs[kvp.Key] = kvp.Value;
                }
                return;
            }

            try
            {
                var data = JsonUtility.FromJson<UnitJsonData>(textAsset.text);
                // An empty units array is handled the same way as unreadable JSON, with the three
                // fallback units loaded.
                if (data?.units == null || data.units.Count == 0)
                {
                    Debug.LogError("[UnitDatabase] JSON is empty or invalid");
                    foreach (var kvp in _fallbackDefs)
                    {
                        _defs[kvp.Key] = kvp.Value;
                    }
                    return;
                }

                foreach (var entry in data.units)
                {
                    // Types of zero or below are dropped, matching UnitContent.IsValid, which
                    // rejects them as well.
                    if (entry.unitType <= 0)
                    {
                        Debug.LogWarning($"[UnitDatabase] Invalid unitType: {entry.unitType}, skipping");
                        continue;
                    }

                    // For duplicates the first entry wins: if two entries both use type 4, the
                    // second is logged and skipped.
                    if (_defs.ContainsKey(entry.unitType))
                    {
                        Debug.LogWarning($"[UnitDatabase] Duplicate unitType: {entry.unitType}, keeping first");
                        continue;
                    }

                    _defs[entry.unitType] = entry.ToUnitDef();
                }

                Debug.Log($"[UnitDatabase] Loaded {_defs.Count} units from JSON");
                // Logs each loaded unit with its stats and any keyword flags for inspection.
                foreach (var kvp in _defs)
                {
                    var u = kvp.Value;
                    var abilities = new List<string>();
                    if (u.hasCharge) abilities.Add("Charge");
                    if (u.hasTaunt) abilities.Add("Taunt");
                    if (u.hasStealth) abilities.Add("Stealth");
                    if (u.hasOverflow) abilities.Add("Overflow");
                    // For example, a unit with only hasTaunt set gets the suffix " [Taunt]", and
                    // one with no flags gets an empty string.
                    string abilityStr = abilities.Count > 0 ? " [" + string.Join(",", abilities) + "]" : "";
                    Debug.Log($"[UnitDatabase] [{kvp.Key}] {u.name}: {u.atk}/{u.maxHp} Cost={u.cost}{abilityStr}");
                }
            }
            catch (System.Exception e)
            {
                // Entries added before the exception remain in the dictionary, and fallback units
                // then overwrite or add types 1 to 3.
                Debug.LogError($"[UnitDatabase] JSON parse error: {e.Message}");
                foreach (var kvp in _fallbackDefs)
                {
                    _defs[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>런타임 리로드 (에디터에서 테스트용)</summary>
        public static void ForceReload()
        {
            _loaded = false;
            _defs = null;
            EnsureLoaded();
        }

        /// <summary>TryGet 패턴 (성능 중시)</summary>
        public static bool TryGet(int unitType, out UnitDef def)
        {
            EnsureLoaded();
            // Returns false with a default def for unknown types, which Get cannot signal.
            return _defs.TryGetValue(unitType, out def);
        }

        /// <summary>단순 조회 (성능 중시)</summary>
        public static UnitDef Get(int unitType)
        {
            EnsureLoaded();
            // An unknown type returns a default UnitDef that cannot be told apart from a real def
            // by this call alone; use TryGet or Has when that matters.
            return _defs.TryGetValue(unitType, out var def) ? def : default;
        }

        /// <summary>유닛 타입이 등록되어 있는지</summary>
        public static bool Has(int unitType)
        {
            EnsureLoaded();
            return _defs.ContainsKey(unitType);
        }

        // =========================================================
        // 빠른 접근자
        // =========================================================
        
        /// <summary>최대 HP</summary>
        public static int GetMaxHp(int unitType)
        {
            EnsureLoaded();
            // Unknown types get 1 HP and, in GetAtk below, 0 attack, matching the UnitContent
            // fallbacks.
            return _defs.TryGetValue(unitType, out var def) ? def.maxHp : 1;
        }

        /// <summary>공격력</summary>
        public static int GetAtk(int unitType)
        {
            EnsureLoaded();
            return _defs.TryGetValue(unitType, out var def) ? def.atk : 0;
        }

        /// <summary>코스트</summary>
        public static int GetCost(int unitType)
        {
            EnsureLoaded();
            // Unknown types cost 999, the same fallback UnitContent.GetCost returns.
            return _defs.TryGetValue(unitType, out var def) ? def.cost : 999;
        }

        /// <summary>이름</summary>
        public static string GetName(int unitType)
        {
            EnsureLoaded();
            // Unknown types get a generated name; type 5 becomes "Unit_5", the same pattern
            // ToUnitDef uses for a missing name.
            return _defs.TryGetValue(unitType, out var def) ? def.name : $"Unit_{unitType}";
        }

        /// <summary>공격 패턴</summary>
        public static PatternId GetAttackPattern(int unitType)
        {
            EnsureLoaded();
            return _defs.TryGetValue(unitType, out var def) ? def.attackPattern : PatternId.Single;
        }

        /// <summary>소환 가능 여부 (cost > 0)</summary>
        public static bool IsSummonable(int unitType)
        {
            EnsureLoaded();
            // A registered unit with cost 0, for example a JSON entry whose negative cost was
            // clamped to 0, is not summonable.
            return _defs.TryGetValue(unitType, out var def) && def.cost > 0;
        }

        /// <summary>모든 유닛 타입 반환</summary>
        public static IEnumerable<int> GetAllUnitTypes()
        {
            EnsureLoaded();
            // Returns the dictionary's live key view; after ForceReload a new dictionary is built,
            // so an earlier view shows the old set.
            return _defs.Keys;
        }

        /// <summary>소환 가능한 유닛만 반환</summary>
        public static IEnumerable<int> GetSummonableUnitTypes()
        {
            // Because this is an iterator, EnsureLoaded runs only when enumeration starts, not
            // when the method is called.
            EnsureLoaded();
            foreach (var kvp in _defs)
            {
                if (kvp.Value.cost > 0)
                    yield return kvp.Key;
            }
        }

        // =========================================================
        // 레거시/프로퍼티
        // =========================================================
        
        /// <summary>등록된 유닛 수</summary>
        public static int Count
        {
            get
            {
                EnsureLoaded();
                // The null check is redundant after EnsureLoaded, which always assigns a
                // dictionary.
                return _defs?.Count ?? 0;
            }
        }

        /// <summary>JSON 데이터 사용 여부</summary>
        public static bool IsUsingJson
        {
            get
            {
                EnsureLoaded();
                // Inferred from size alone: a JSON file with three or fewer valid units reports
                // false, even though its data is in use.
                return _defs != null && _defs.Count > _fallbackDefs.Count;
            }
        }

        // =========================================================
        // 폴백 하드코딩 데이터 (JSON 파일이 없을 때 사용)
        // =========================================================
        
        private static readonly Dictionary<int, UnitDef> _fallbackDefs = new Dictionary<int, UnitDef>
        {
            [1] = new UnitDef { unitType = 1, name = "Swordsman", cost = 1, maxHp = 3, atk = 1 },
            [2] = new UnitDef { unitType = 2, name = "Tank", cost = 2, maxHp = 5, atk = 1, hasTaunt = true },
            [3] = new UnitDef { unitType = 3, name = "Archer", cost = 2, maxHp = 2, atk = 2 }
        };
    }
}
