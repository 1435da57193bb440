/*
 * Drives battle visual effects and text popups on two board views. Once the network game manager
 * has been found and spawned, it subscribes to the manager's search, summon, keyword-grant and
 * full-heal events. It turns each event into clip playback on a UnitView, popups, sound or a stat
 * refresh. Other public methods are called directly for launch, spell, impact, area and pattern
 * effects. Every (side, index) pair goes through GetBoardView, which maps the local player's side
 * to localBoardView and any other side to enemyBoardView. Cells without a visible unit use either
 * the cell's own PlayCellFX or a pool of hidden sprite objects whose animator override swaps the
 * FX_Placeholder clip.
 */
using System.Collections;
using UnityEngine;
using ProjectDual.Net;
using ProjectDual.Units;
using ProjectDual.Cards;
using ProjectDual.Audio;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 배틀 VFX 매니저 (API Provider 방식)
    /// 
    /// 배틀 중 VFX를 담당합니다:
    /// - 이름표 팝업 (소환/탐색 시)
    /// - 유닛/셀 FX, 영역/패턴 FX, 피격/발사 FX
    /// 
    /// 이벤트 기반으로 작동하여 외부 이벤트가 없으면 아무 동작도 하지 않습니다.
    /// UnitView의 FX 시스템을 Controller로 직접 제어합니다.
    /// </summary>
    public class BattleVFXManager : MonoBehaviour
    {
        #region Singleton
        
        /// <summary>
        /// Cached instance. Awake sets it for the first instance, or the Instance getter sets it
        /// lazily.
        /// </summary>
        private static BattleVFXManager _instance;
        /// <summary>
        /// Lazy lookup: returns the cached instance, else the first BattleVFXManager found in the
        /// scene, else a new GameObject with one added. A created instance has no clips assigned,
        /// so clip-based calls find nothing to play, while its references are filled by ResolveRefs
        /// when its Awake runs.
        /// </summary>
        public static BattleVFXManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<BattleVFXManager>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("BattleVFXManager");
                        _instance = go.AddComponent<BattleVFXManager>();
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region Inspector

        [Header("References")]
        [SerializeField] private BattleNetGameManager gm;
        /// <summary>
        /// Supplies MySide, which decides which board counts as local. When left unassigned it is
        /// taken from LocalPlayerState.Instance.
        /// </summary>
        [SerializeField] private LocalPlayerState local;

        [Header("Board Views")]
        [SerializeField] private BoardWorldView localBoardView;
        [SerializeField] private BoardWorldView enemyBoardView;

        [Header("Popup")]
        [SerializeField] private DamagePopup damagePopupPrefab;

        [Header("FX Animation Clips")]
        [SerializeField] private AnimationClip hitClip;
        [SerializeField] private AnimationClip spellClip;
        [SerializeField] private AnimationClip healClip;
        [SerializeField] private AnimationClip deathClip;
        [SerializeField] private AnimationClip buffClip;
        [SerializeField] private AnimationClip debuffClip;
        
        [Header("★ Element Spell FX (Damage)")]
        [SerializeField] private AnimationClip spellLightClip;
        [SerializeField] private AnimationClip spellDarkClip;
        [SerializeField] private AnimationClip spellWaterClip;
        [SerializeField] private AnimationClip spellFireClip;
        [SerializeField] private AnimationClip spellNatureClip;
        
        [Header("Search/Recruit FX")]
        [SerializeField] private AnimationClip summonClip;
        
        [Header("★ Element Summon FX (없으면 summonClip → 속성 Spell → buffClip 순 폴백)")]
        [SerializeField] private AnimationClip summonLightClip;
        [SerializeField] private AnimationClip summonDarkClip;
        [SerializeField] private AnimationClip summonWaterClip;
        [SerializeField] private AnimationClip summonFireClip;
        [SerializeField] private AnimationClip summonNatureClip;

        [Header("Keyword Grant FX")]
        [SerializeField] private AnimationClip grantChargeFxClip;
        [SerializeField] private AnimationClip grantTauntFxClip;
        [SerializeField] private AnimationClip grantStealthFxClip;

        [Header("Cell FX Pool (빈 타일 효과용)")]
        [Tooltip("UnitView FX와 동일한 베이스 컨트롤러 (FX_Placeholder 상태 포함)")]
        [SerializeField] private RuntimeAnimatorController fxBaseController;
        
        /// <summary>
        /// World units added upward to every popup position. The full-heal MAX popup adds 0.4 on
        /// top, so with the default 0.8 it appears 1.2 above the cell.
        /// </summary>
        [SerializeField] private float popupYOffset = 0.8f;
        
        [SerializeField] private Color searchTextColor = Color.cyan;
        [SerializeField] private Color summonTextColor = Color.green;
        /// <summary>
        /// Fixed wait between starting the pre-summon FX and showing the unit. It is not read from
        /// the clip's length.
        /// </summary>
        [SerializeField] private float preSummonFxDuration = 0.35f;
        [SerializeField] private Color chargeTextColor = new Color(1f, 0.6f, 0f);
        [SerializeField] private Color tauntTextColor = new Color(0.8f, 0.8f, 0.2f);
        [SerializeField] private Color stealthTextColor = new Color(0.5f, 0.2f, 0.8f);

        /// <summary>
        /// Number of pooled cell FX objects created up front. It is also incremented whenever the
        /// pool runs dry, so it serves as the next object's name suffix and ends up as the total
        /// number created.
        /// </summary>
        [SerializeField] private int cellFxPoolSize = 12;
        /// <summary>
        /// Sorting layer and order are applied to each pooled renderer only when that object is
        /// created, so later changes do not reach existing pool objects.
        /// </summary>
        [SerializeField] private string fxSortingLayer = "Effects";
        [SerializeField] private int fxSortingOrder = 100;

        /// <summary>
        /// Gates most informational logs and the missing-cell warning in the summon coroutine.
        /// Pool, auto-detect, area and pattern warnings, plus the auto-detect success message, are
        /// logged regardless.
        /// </summary>
        [Header("Debug")]
        [SerializeField] private bool logEvents = true;

        #endregion

        #region Private Fields

        /// <summary>
        /// Guards Subscribe and Unsubscribe so repeated enable cycles never add the handlers twice
        /// or remove handlers that were never added.
        /// </summary>
        private bool _isSubscribed = false;
        /// <summary>
        /// Stays false when no base controller could be assigned or detected, which lets
        /// PlayFXAtPosition retry initialization later.
        /// </summary>
        private bool _cellFxPoolReady = false;

        /// <summary>
        /// Idle pooled objects. An entry is dequeued while its clip plays and enqueued again when
        /// its coroutine finishes.
        /// </summary>
        private readonly System.Collections.Generic.Queue<PooledCellFX> _cellFxPool = new();

        /// <summary>
        /// Component handles for one pooled object, kept so playback needs no GetComponent calls.
        /// overrideCtrl belongs to this object alone, so assigning a clip to it affects only this
        /// object.
        /// </summary>
        private struct PooledCellFX
        {
            public GameObject go;
            public SpriteRenderer renderer;
            public Animator animator;
            public AnimatorOverrideController overrideCtrl;
        }

        #endregion

        #region Impact/Launch FX Settings

        /// <summary>
        /// Searched in array order. GetImpactClip takes the first set whose tribe matches, while
        /// GetImpactClipByElement takes the first set that has a clip for the element, whatever its
        /// tribe.
        /// </summary>
        [Header("=== Impact FX (종족×속성) ===")]
        [Tooltip("종족별 피격 이펙트 세트 (5종족 × 5속성 = 25 클립)")]
        [SerializeField] private TribeImpactFXSet[] tribeImpactSets;
        
        [Header("Impact Fallback")]
        [Tooltip("종족/속성 FX가 없을 때 사용할 기본 피격 FX")]
        [SerializeField] private AnimationClip defaultImpactClip;
        
        [Header("=== Launch FX (베타 이후) ===")]
        [Tooltip("기본 발사 이펙트 (유닛별 launchClip이 없을 때)")]
        [SerializeField] private AnimationClip defaultLaunchClip;

        #endregion

        #region Lifecycle

        /// <summary>
        /// Keeps a single instance. A later copy destroys its whole GameObject and returns before
        /// ResolveRefs; the surviving instance fills unset references by scene lookup.
        /// </summary>
        void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
            }
            else if (_instance != this)
            {
                Destroy(gameObject);
                return;
            }

            ResolveRefs();
        }

        /// <summary>
        /// Pool setup runs in Start, after every object's Awake. If no UnitView exists yet,
        /// auto-detection fails here and PlayFXAtPosition tries again on first use.
        /// </summary>
        void Start()
        {
            PreloadFXClips();
            InitCellFXPool();
        }

        /// <summary>
        /// Subscription is deferred to a coroutine because the game manager may not exist or be
        /// network-spawned yet. OnDisable removes any handlers already added, and re-enabling
        /// starts a fresh wait.
        /// </summary>
        void OnEnable()
        {
            StartCoroutine(DelayedSubscribe());
        }

        void OnDisable()
        {
            Unsubscribe();
        }


        /// <summary>
        /// Polls the scene for the game manager every 0.1 seconds until found. It then yields one
        /// frame at a time until IsNetSpawned is true before subscribing. Neither loop has a
        /// timeout.
        /// </summary>
        private System.Collections.IEnumerator DelayedSubscribe()
        {
            while (gm == null)
            {
                gm = FindFirstObjectByType<BattleNetGameManager>();
                if (gm == null) yield return new WaitForSeconds(0.1f);
            }
            
            while (gm.IsNetSpawned == false) yield return null;
            
            Subscribe();
            
            if (logEvents) Debug.Log("[BattleVFX] Initialized (API provider mode)");
        }

        /// <summary>
        /// Reads the length and frameRate of each assigned clip in the list and discards the
        /// values, counting the non-null clips for the log. Keyword, impact and launch clips are
        /// not in this list.
        /// </summary>
        private void PreloadFXClips()
        {
            int loadedCount = 0;
            AnimationClip[] clips = new AnimationClip[]
            {
                hitClip, spellClip, healClip, deathClip, buffClip, debuffClip,
                spellLightClip, spellDarkClip, spellWaterClip, spellFireClip, spellNatureClip,
                summonClip,
                summonLightClip, summonDarkClip, summonWaterClip, summonFireClip, summonNatureClip
            };
            
            foreach (var clip in clips)
            {
                if (clip != null)
                {
                    float _ = clip.length;
                    float __ = clip.frameRate;
                    loadedCount++;
                }
            }
            
            if (logEvents) Debug.Log($"[BattleVFX] Preloaded {loadedCount} FX clips");
        }

        /// <summary>
        /// Fills only references left empty in the Inspector. Board views are searched only if
        /// either slot is unset, and each found view overwrites the slot matching its Side, so when
        /// several views share a side the last one returned wins.
        /// </summary>
        private void ResolveRefs()
        {
            if (gm == null)
                gm = FindFirstObjectByType<BattleNetGameManager>();
            
            if (local == null)
                local = LocalPlayerState.Instance;
            
            if (localBoardView == null || enemyBoardView == null)
            {
                var boardViews = FindObjectsByType<BoardWorldView>(FindObjectsSortMode.None);
                foreach (var bv in boardViews)
                {
                    if (bv.Side == BoardSide.Local)
                        localBoardView = bv;
                    else if (bv.Side == BoardSide.Enemy)
                        enemyBoardView = bv;
                }
            }
        }

        /// <summary>
        /// Does nothing when already subscribed or when gm is still null. The four handlers added
        /// here are the only event sources this class listens to.
        /// </summary>
        private void Subscribe()
        {
            if (_isSubscribed || gm == null) return;
            gm.CardSearchedFx += OnCardSearched;
            gm.SummonedFx += OnSummoned;
            gm.OnGrantKeywordFx += OnGrantKeyword;
            gm.OnFullHealFx += OnFullHeal;
            _isSubscribed = true;
            
            if (logEvents) Debug.Log("[BattleVFX] Subscribed to Search/Recruit/Keyword/FullHeal events");
        }

        /// <summary>
        /// Removes exactly the four handlers added in Subscribe, so the two methods must change
        /// together. It requires gm to still be set.
        /// </summary>
        private void Unsubscribe()
        {
            if (!_isSubscribed || gm == null) return;
            gm.CardSearchedFx -= OnCardSearched;
            gm.SummonedFx -= OnSummoned;
            gm.OnGrantKeywordFx -= OnGrantKeyword;
            gm.OnFullHealFx -= OnFullHeal;
            _isSubscribed = false;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// 탐색 이벤트 처리
        /// </summary>
        private void OnCardSearched(byte side, ushort cardId, byte sourceType)
        {
            // Source type 0 is logged as Deck and any other value as Discard. This handler only
            // logs and shows no popup.
            string sourceName = sourceType == 0 ? "Deck" : "Discard";
            
            if (logEvents) Debug.Log($"[BattleVFX] OnCardSearched: side={side} cardId={cardId} source={sourceName}");
        }

        /// <summary>
        /// 소환 이벤트 처리 → 속성별 사전 FX → "RECRUIT!"/"RESURRECT!" 팝업
        /// </summary>
        private void OnSummoned(byte side, byte cellIndex, ushort unitType, byte sourceType)
        {
            // Runs as a coroutine so the handler returns at once while the pre-summon wait spans
            // later frames. Several summons can therefore be in progress at the same time.
            StartCoroutine(OnSummonedCoroutine(side, cellIndex, unitType, sourceType));
        }

        /// <summary>
        /// 소환 코루틴 - 속성별 사전 FX 재생 후 유닛 등장
        /// </summary>
        private IEnumerator OnSummonedCoroutine(byte side, byte cellIndex, ushort unitType, byte sourceType)
        {
            // The lookup fails when the local side is unknown or no board view is available; in
            // that case nothing is shown.
            var cell = GetTargetCell(side, cellIndex);
            if (cell == null)
            {
                if (logEvents) Debug.LogWarning($"[BattleVFX] OnSummoned: cell is NULL for side={side}, index={cellIndex}");
                yield break;
            }
            
            Vector3 pos = cell.transform.position;
            var unit = cell.UnitView;
            
            // Source type 0 shows Recruit! and any other value shows Resurrect!.
            string sourceName = sourceType == 0 ? "Recruit!" : "Resurrect!";
            
            // 🆕 유닛을 먼저 OFF (Spawn FX 재생 전 비활성화)
            if (unit != null)
            {
                // The unit is hidden first so it is not visible during the pre-summon effect. It
                // is shown again below whether or not an effect played.
                unit.HideVisual();
            }
            
            // 🆕 속성별 소환 FX 재생 (summonLight/Dark/... → summonClip → 속성 Spell FX → buffClip 폴백)
            Element el = Element.None;
            // An unknown unit type keeps Element.None, which GetSummonClip resolves to summonClip,
            // or else buffClip.
            if (UnitContent.TryGetDef(unitType, out var unitDef))
                el = unitDef.element;
            AnimationClip summonFx = GetSummonClip(el);
            // The wait happens only when both a clip and a unit exist. Otherwise the unit appears
            // and the popup shows in the same frame.
            if (summonFx != null && unit != null)
            {
                unit.PlayFX(summonFx);
                if (logEvents)
                    Debug.Log($"[BattleVFX] OnSummoned: PreSummonFX element={el} at ({side},{cellIndex})");
                
                // FX 재생 시간만큼 대기
                yield return new WaitForSeconds(preSummonFxDuration);
            }
            
            // 🆕 FX 종료 후 유닛 등장
            if (unit != null)
            {
                // The flip is set when the event's side differs from local.MySide. It is cleared
                // otherwise, including when local is null.
                bool isLocalSide = local != null && side != local.MySide;
                unit.SetFlipX(isLocalSide);
                
                // 유닛 ON + 등장 애니메이션
                unit.Show();
                unit.PlaySpawnAnimation();
                unit.PlaySummonSound();
            }
            
            // 🆕 "RECRUIT!"/"RESURRECT!" 팝업은 FX 종료 후 표시
            SpawnCustomPopup(pos, sourceName, summonTextColor);
            
            if (logEvents) Debug.Log($"[BattleVFX] OnSummoned: side={side} cell={cellIndex} unit={unitType} source={sourceName}");
        }

        #endregion

        #region FX Methods

        /// <summary>
        /// 일반 공격(단일 대상) 발사 시 FX — 공격 시작 시점에 공격자 위치에서 재생
        /// 🎯 1순위: 유닛별 customClip → 2순위: 기본 Launch FX
        /// </summary>
        /// <param name="attackerUnit">공격을 시작하는 유닛 (발사체 발사 위치)</param>
        /// <param name="customClip">유닛별 발사 FX (null이면 기본 발사 FX 사용)</param>
        public void PlayLaunchFX(UnitView attackerUnit, AnimationClip customClip = null)
        {
            // Plays on the attacker itself. With no custom clip and no default launch clip,
            // nothing plays and nothing is logged.
            if (attackerUnit == null) return;
            
            AnimationClip clip = customClip != null ? customClip : defaultLaunchClip;
            if (clip != null)
            {
                attackerUnit.PlayFX(clip);
                if (logEvents) Debug.Log($"[BattleVFX] PlayLaunchFX on {attackerUnit.name}");
            }
        }
        
        /// <summary>
        /// 카드/유닛 스킬의 spell FX 재생 (targetUnit에 재생)
        /// 🎯 1순위: cardSpellClip (카드/유닛별) → 2순위: 기본 Spell FX → 3순위: 기본 Impact FX → 4순위: Hit FX
        /// </summary>
        /// <param name="targetUnit">FX를 받는 대상 유닛</param>
        /// <param name="cardSpellClip">카드/유닛에 지정된 spell FX</param>
        public void PlaySpellFX(UnitView targetUnit, AnimationClip cardSpellClip)
        {
            // Picks the first non-null of cardSpellClip, spellClip, defaultImpactClip and hitClip.
            // If all four are unset, nothing plays.
            if (targetUnit == null) return;
            
            // 1순위: 별도로 지정된 spell FX
            AnimationClip clip = null;
            if (cardSpellClip != null)
            {
                clip = cardSpellClip;
            }
            // 2순위: 기본 Spell FX
            else if (spellClip != null)
            {
                clip = spellClip;
            }
            // 3순위: 기본 Impact FX (폴백)
            else if (defaultImpactClip != null)
            {
                clip = defaultImpactClip;
            }
            // 4순위: 구형 Hit FX (폴백)
            else
            {
                clip = hitClip;
            }
            
            if (clip != null)
            {
                targetUnit.PlayFX(clip);
                if (logEvents) Debug.Log($"[BattleVFX] PlaySpellFX on {targetUnit.name}, clip={GetClipName(clip)}");
            }
        }

        /// <summary>
        /// 카드/유닛 스킬의 spell FX 재생 - 속성(Element) 구분 지원 (targetUnit에 재생)
        /// 🎯 1순위: cardSpellClip (명시적 지정) → 2순위: 속성별 Spell FX → 3순위: 기본 Spell FX
        /// </summary>
        /// <param name="targetUnit">FX를 받는 대상 유닛</param>
        /// <param name="cardSpellClip">카드/유닛에 지정된 spell FX</param>
        /// <param name="element">스킬의 속성 (FilterElement)</param>
        public void PlaySpellFX(UnitView targetUnit, AnimationClip cardSpellClip, Element element)
        {
            // Unlike the two-argument overload, this chain never falls back to impact or hit
            // clips. Example: with cardSpellClip null and Element.Water, an unset spellWaterClip
            // gives spellClip, and if that is also null nothing plays.
            if (targetUnit == null) return;
            
            // 1순위: 명시적으로 지정된 FX 클립
            AnimationClip clip = cardSpellClip != null
                ? cardSpellClip
                : GetSpellClipByElement(element);
            
            if (clip != null)
            {
                targetUnit.PlayFX(clip);
                if (logEvents) Debug.Log($"[BattleVFX] PlaySpellFX on {targetUnit.name}, customClip={GetClipName(cardSpellClip)}, element={element}");
            }
        }

        /// <summary>
        /// 속성별 spell FX 재생
        /// </summary>
        public void PlaySpellFX(UnitView unit, Element element)
        {
            // PlayFXOnUnit tolerates a null unit or clip. The log line still runs and prints the
            // element even when nothing played.
            AnimationClip clip = GetSpellClipByElement(element);
            PlayFXOnUnit(unit, clip);
            if (logEvents) Debug.Log($"[BattleVFX] PlaySpellFX: element={element} on {(unit != null ? unit.name : null)}");
        }

        private static string GetClipName(AnimationClip clip)
        {
            return clip != null ? clip.name : "null";
        }
        
        /// <summary>
        /// 속성에 맞는 소환 FX 클립 선택
        /// 1순위: SummonClip(Element) — 속성별 소환 FX
        /// 폴백 1단계: 소환 공용 summonClip
        /// 폴백 2단계: 속성별 Spell FX → 기본 buffClip
        /// </summary>
        public AnimationClip GetSummonClip(Element element = Element.None)
        {
            // Tries the element's summon clip, then the shared summonClip, then the element's
            // spell clip, then buffClip. For Fire with summonFireClip and summonClip unset but
            // spellFireClip set, the result is spellFireClip. For Element.None both switches give
            // null, so the result is summonClip or buffClip, and it is null when buffClip is also
            // unset.
            AnimationClip el = element switch
            {
                Element.Light => summonLightClip,
                Element.Dark => summonDarkClip,
                Element.Water => summonWaterClip,
                Element.Fire => summonFireClip,
                Element.Nature => summonNatureClip,
                _ => null,
            };
            if (el != null) return el;
            if (summonClip != null) return summonClip;
            AnimationClip be = element switch
            {
                Element.Light => spellLightClip,
                Element.Dark => spellDarkClip,
                Element.Water => spellWaterClip,
                Element.Fire => spellFireClip,
                Element.Nature => spellNatureClip,
                _ => null,
            };
            return be != null ? be : buffClip;
        }

        /// <summary>
        /// 속성에 맞는 spell FX 클립 선택 (없으면 기본 spellClip)
        /// </summary>
        private AnimationClip GetSpellClipByElement(Element element)
        {
            // Any element other than the five listed, None included, yields spellClip directly.
            // The result is null only when both the element's clip and spellClip are unset.
            return element switch
            {
                Element.Light => spellLightClip ?? spellClip,
                Element.Dark => spellDarkClip ?? spellClip,
                Element.Water => spellWaterClip ?? spellClip,
                Element.Fire => spellFireClip ?? spellClip,
                Element.Nature => spellNatureClip ?? spellClip,
                _ => spellClip
            };
        }

        /// <summary>
        /// 키워드 부여 VFX (targetSide/targetIndex 기준으로 보드 찾음)
        /// </summary>
        private void OnGrantKeyword(int side, int cellIndex, int keywordId)
        {
            // 🆕 targetSide/targetIndex 기준으로 보드 찾기
            var cell = GetTargetCell(side, cellIndex);
            // Keyword events for a cell that cannot be resolved are dropped without a log, unlike
            // summons.
            if (cell == null) return;
            
            Vector3 pos = cell.transform.position;
            var unit = cell.UnitView;
            
            // Ids 1, 2 and 3 each show a localized popup, play the keyword clip or buffClip, and
            // play the SpellBuff sound. Any other id returns with no effect and no log.
            switch (keywordId)
            {
                case 1: // 돌격
                    SpawnCustomPopup(pos, Loc.Get("battle.vfx.rush"), chargeTextColor);
                    PlayKeywordFX(unit, grantChargeFxClip);                    ProjectDual.Audio.AudioManager.Play(ProjectDual.Audio.SFXType.SpellBuff, 1f);
                    if (logEvents) Debug.Log($"[BattleVFX] GrantKeyword: Charge at ({side},{cellIndex})");
                    break;
                    
                case 2: // 도발
                    SpawnCustomPopup(pos, Loc.Get("battle.vfx.taunt"), tauntTextColor);
                    PlayKeywordFX(unit, grantTauntFxClip);                    ProjectDual.Audio.AudioManager.Play(ProjectDual.Audio.SFXType.SpellBuff, 1f);
                    if (logEvents) Debug.Log($"[BattleVFX] GrantKeyword: Taunt at ({side},{cellIndex})");
                    break;
                    
                case 3: // 은폐
                    SpawnCustomPopup(pos, Loc.Get("battle.vfx.stealth"), stealthTextColor);
                    PlayKeywordFX(unit, grantStealthFxClip);                    ProjectDual.Audio.AudioManager.Play(ProjectDual.Audio.SFXType.SpellBuff, 1f);
                    // Stealth is the only grant that changes unit state in this handler; charge
                    // and taunt are visual only here.
                    if (unit != null)
                    {
                        unit.SetStealthed(true);
                    }
                    if (logEvents) Debug.Log($"[BattleVFX] GrantKeyword: Stealth at ({side},{cellIndex})");
                    break;

                default:
                    return;
            }
        }
        
        /// <summary>
        /// 완전 회복 VFX
        /// </summary>
        private void OnFullHeal(int side, int cellIndex, int healAmount)
        {
            // 🆕 targetSide/targetIndex 기준으로 보드 찾기
            var cell = GetTargetCell(side, cellIndex);
            if (cell == null) return;
            
            Vector3 pos = cell.transform.position;
            var unit = cell.UnitView;
            
            // The heal amount popup and a MAX popup 0.4 units higher are both spawned even when
            // the cell has no unit.
            SpawnHealPopup(pos, healAmount);
            SpawnCustomPopup(pos + Vector3.up * 0.4f, "MAX", Color.green); // 추가 효과
            
            if (unit != null)
            {
                PlayFXOnUnit(unit, healClip);
                // 체력 UI 업데이트 (최대로)
                int unitType = unit.UnitType;
                // A unit type of 0 or one unknown to UnitContent skips the stat refresh. Otherwise
                // the displayed HP is set to the definition's maxHp and the currently displayed
                // attack is kept.
                if (unitType > 0 && UnitContent.TryGetDef(unitType, out var def))
                {
                    unit.UpdateStats(def.maxHp, unit.DisplayedAtk, true);
                }
            }
            
            AudioManager.Play(SFXType.SpellHeal, 1f);
            if (logEvents) Debug.Log($"[BattleVFX] FullHeal: ({side},{cellIndex}) +{healAmount}");
        }

        /// <summary>
        /// side에 해당하는 보드 뷰 (내 side면 로컬, 아니면 적)
        /// </summary>
        private BoardWorldView GetBoardView(int side)
        {
            // Returns null until LocalPlayerState exists and reports a MySide of 0 or more. Every
            // caller in this class treats null as nothing to show.
            if (local == null)
                local = LocalPlayerState.Instance;
            if (local == null) return null;

            int mySide = local.MySide;
            if (mySide < 0) return null;

            // Board views are looked up again if either slot is unset, which covers views spawned
            // after Awake. SetBoardViews sets them directly.
            if (localBoardView == null || enemyBoardView == null)
            {
                var boardViews = FindObjectsByType<BoardWorldView>(FindObjectsSortMode.None);
                foreach (var bv in boardViews)
                {
                    if (bv.Side == BoardSide.Local)
                        localBoardView = bv;
                    else if (bv.Side == BoardSide.Enemy)
                        enemyBoardView = bv;
                }
            }

            // Any side other than mySide maps to the enemy board. For example, with mySide 1, both
            // side 0 and side 5 return enemyBoardView.
            return side == mySide ? localBoardView : enemyBoardView;
        }

        private BoardWorldCellView GetTargetCell(int side, int index)
        {
            // Yields null when no board view is available. How the index maps to a cell is left to
            // GetCellByDataIndex.
            return GetBoardView(side)?.GetCellByDataIndex(index);
        }

        /// <summary>
        /// 보드 뷰 설정
        /// 
        /// 🆕 BoardWorldView 스폰 후 호출하여 뷰 설정
        /// </summary>
        public void SetBoardViews(BoardWorldView localBoard, BoardWorldView enemyBoard)
        {
            // Overwrites both slots, even with null. A null slot triggers a new scene search on
            // the next GetBoardView.
            localBoardView = localBoard;
            enemyBoardView = enemyBoard;
            
            if (logEvents) Debug.Log($"[BattleVFX] SetBoardViews: local={localBoard?.name}, enemy={enemyBoard?.name}");
        }

        /// <summary>
        /// 키워드 부여 FX (유닛 VFX 재생 - 없으면 버프 FX 폴백)
        /// </summary>
        private void PlayKeywordFX(UnitView unit, AnimationClip keywordClip)
        {
            // There is no positioned fallback, so a cell without a unit gets only the popup and
            // sound.
            if (unit == null) return;

            // 1순위: 키워드 전용 FX, 2순위: 기본 버프 FX (폴백)
            AnimationClip clip = keywordClip != null ? keywordClip : buffClip;
            if (clip != null)
            {
                unit.PlayFX(clip);
            }
        }

        /// <summary>
        /// 데미지 팝업 스폰
        /// </summary>
        public void SpawnDamagePopup(Vector3 pos, int damage, bool critical = false)
        {
            // Uses the prefab when one is assigned; otherwise DamagePopup builds one at runtime.
            // Every call creates a new popup object, and none are pooled.
            Vector3 spawnPos = pos + Vector3.up * popupYOffset;
            DamagePopup popup;
            
            if (damagePopupPrefab != null)
            {
                popup = Instantiate(damagePopupPrefab, spawnPos, Quaternion.identity);
            }
            else
            {
                popup = DamagePopup.CreateDynamic(spawnPos);
            }
            
            popup?.ShowDamage(damage, critical);
        }

        /// <summary>
        /// 힐 팝업 스폰
        /// </summary>
        public void SpawnHealPopup(Vector3 pos, int amount)
        {
            Vector3 spawnPos = pos + Vector3.up * popupYOffset;
            DamagePopup popup = damagePopupPrefab != null 
                ? Instantiate(damagePopupPrefab, spawnPos, Quaternion.identity)
                : DamagePopup.CreateDynamic(spawnPos);
            
            popup?.ShowHeal(amount);
        }

        /// <summary>
        /// 커스텀 팝업 스폰 (SEARCH, RECRUIT, ATK↑ 등)
        /// </summary>
        public void SpawnCustomPopup(Vector3 pos, string text, Color color)
        {
            Vector3 spawnPos = pos + Vector3.up * popupYOffset;
            DamagePopup popup = damagePopupPrefab != null 
                ? Instantiate(damagePopupPrefab, spawnPos, Quaternion.identity)
                : DamagePopup.CreateDynamic(spawnPos);
            
            popup?.ShowCustom(text, color);
        }

        /// <summary>
        /// 유닛에 FX 재생
        /// </summary>
        public void PlayFXOnUnit(UnitView unit, AnimationClip clip)
        {
            // Shared null guard for the single-clip helpers. Unlike PlayFXOnCellPosition, it does
            // not check whether the unit is active.
            if (unit != null && clip != null)
            {
                unit.PlayFX(clip);
            }
        }

        /// <summary>
        /// 특정 셀 유닛에 FX 재생
        /// </summary>
        public void PlayFXOnCell(int side, int index, AnimationClip clip)
        {
            var cell = GetTargetCell(side, index);
            // Plays only on a unit, so an empty cell gets nothing. PlayFXOnCellPosition instead
            // falls back to a positioned effect.
            if (cell?.UnitView != null && clip != null)
            {
                cell.UnitView.PlayFX(clip);
            }
        }

        /// <summary>
        /// 피격 FX 재생
        /// </summary>
        public void PlayHitFX(UnitView unit)
        {
            PlayFXOnUnit(unit, hitClip);
        }

        /// <summary>
        /// 스펠 FX 재생
        /// </summary>
        public void PlaySpellFX(UnitView unit)
        {
            PlayFXOnUnit(unit, spellClip);
        }

        /// <summary>
        /// 힐 FX 재생
        /// </summary>
        public void PlayHealFX(UnitView unit)
        {
            PlayFXOnUnit(unit, healClip);
        }

        /// <summary>
        /// 사망 FX 재생
        /// </summary>
        public void PlayDeathFX(UnitView unit)
        {
            PlayFXOnUnit(unit, deathClip);
        }

        /// <summary>
        /// 버프 FX 재생
        /// </summary>
        public void PlayBuffFX(UnitView unit)
        {
            PlayFXOnUnit(unit, buffClip);
        }

        /// <summary>
        /// 디버프 FX 재생
        /// </summary>
        public void PlayDebuffFX(UnitView unit)
        {
            PlayFXOnUnit(unit, debuffClip);
        }

        /// <summary>
        /// 소환 FX 재생 (없으면 버프 폴백)
        /// </summary>
        public void PlaySummonFX(UnitView unit)
        {
            // Uses summonClip or buffClip without the element-specific choice that GetSummonClip
            // makes.
            PlayFXOnUnit(unit, summonClip ?? buffClip);
        }

        #endregion

        #region Cell FX Pool

        private void InitCellFXPool()
        {
            // Has no further effect once it has succeeded. With no base controller assigned or
            // detected, it returns with the pool empty and the ready flag false, so a later call
            // can retry.
            if (_cellFxPoolReady) return;

            if (fxBaseController == null)
                AutoDetectFXBaseController();

            if (fxBaseController == null)
            {
                Debug.LogWarning("[BattleVFX] fxBaseController가 없어 Cell FX Pool 생성 불가. Inspector에서 UnitView FX와 동일한 AnimatorController를 할당하세요.");
                return;
            }

            // Each pooled object gets its own override controller built on the same base
            // controller.
            for (int i = 0; i < cellFxPoolSize; i++)
            {
                _cellFxPool.Enqueue(CreatePooledCellFX(i));
            }
            _cellFxPoolReady = true;

            if (logEvents) Debug.Log($"[BattleVFX] Cell FX Pool 초기화 완료: {cellFxPoolSize}개");
        }

        /// <summary>
        /// 보드의 UnitView에서 FX AnimatorController를 찾아 베이스 컨트롤러로 사용
        /// </summary>
        private void AutoDetectFXBaseController()
        {
            // Takes the first UnitView, in unsorted find order, whose hierarchy holds an FX
            // animator. If that animator runs an override controller, its underlying controller is
            // used, so the pool builds its own overrides on the shared base.
            var unitViews = FindObjectsByType<UnitView>(FindObjectsSortMode.None);
            if (unitViews.Length == 0)
            {
                Debug.LogWarning("[BattleVFX] AutoDetect: 보드에 UnitView 없음 - 나중에 재시도됩니다");
                return;
            }

            foreach (var uv in unitViews)
            {
                Animator fxAnimator = FindFXAnimatorInHierarchy(uv.transform);
                if (fxAnimator != null && fxAnimator.runtimeAnimatorController != null)
                {
                    if (fxAnimator.runtimeAnimatorController is AnimatorOverrideController overrideCtrl)
                        fxBaseController = overrideCtrl.runtimeAnimatorController;
                    else
                        fxBaseController = fxAnimator.runtimeAnimatorController;

                    Debug.Log($"[BattleVFX] fxBaseController 자동 검출: {fxBaseController.name} (from {uv.name})");
                    return;
                }
            }

            Debug.LogWarning($"[BattleVFX] AutoDetect: {unitViews.Length}개 UnitView 탐색했으나 FX AnimatorController를 찾지 못함");
        }

        private Animator FindFXAnimatorInHierarchy(Transform root)
        {
            // Depth-first search over the children, excluding root itself. A child whose name
            // contains FX or fx and carries an Animator with a controller is returned at once;
            // otherwise its subtree is searched before the next sibling. Contains is
            // case-sensitive, so a name like Fx does not match.
            foreach (Transform child in root)
            {
                if (child.name.Contains("FX") || child.name.Contains("fx"))
                {
                    var animator = child.GetComponent<Animator>();
                    if (animator != null && animator.runtimeAnimatorController != null)
                        return animator;
                }

                var found = FindFXAnimatorInHierarchy(child);
                if (found != null) return found;
            }
            return null;
        }

        private PooledCellFX CreatePooledCellFX(int index)
        {
            // The object starts inactive with its renderer and animator disabled. It is parented
            // under this manager, so it is destroyed along with it.
            GameObject go = new GameObject($"CellFX_{index}");
            go.transform.SetParent(transform);
            go.SetActive(false);

            var sr = go.AddComponent<SpriteRenderer>();
            sr.sortingLayerName = fxSortingLayer;
            sr.sortingOrder = fxSortingOrder;
            sr.enabled = false;

            var animator = go.AddComponent<Animator>();
            // The override starts with the base controller's clips. Only the placeholder clip is
            // replaced for each playback.
            var overrideCtrl = new AnimatorOverrideController(fxBaseController);
            animator.runtimeAnimatorController = overrideCtrl;
            animator.enabled = false;

            go.AddComponent<AnimationEventForwarder>();

            return new PooledCellFX
            {
                go = go,
                renderer = sr,
                animator = animator,
                overrideCtrl = overrideCtrl
            };
        }

        /// <summary>
        /// 월드 좌표에 FX 재생 (빈 타일 등 유닛이 없는 위치용)
        /// </summary>
        public void PlayFXAtPosition(Vector3 position, AnimationClip clip)
        {
            // A null clip is rejected with a warning. If the pool has never become ready,
            // initialization, including auto-detection, is retried here before the call gives up
            // with an error.
            if (clip == null)
            {
                Debug.LogWarning("[BattleVFX] PlayFXAtPosition: clip is null!");
                return;
            }

            if (!_cellFxPoolReady)
            {
                InitCellFXPool();
                if (!_cellFxPoolReady)
                {
                    Debug.LogError("[BattleVFX] ❌ Cell FX Pool 초기화 실패! Inspector에서 fxBaseController를 할당하세요.");
                    return;
                }
            }

            StartCoroutine(PlayFXAtPositionCoroutine(position, clip));
        }

        private IEnumerator PlayFXAtPositionCoroutine(Vector3 position, AnimationClip clip)
        {
            PooledCellFX fx;
            // When every pooled object is busy, a new one is created and joins the pool when it
            // returns. The pool therefore grows to the peak number of simultaneous effects; for
            // example, 13 overlapping effects with the default size of 12 leave 13 objects.
            if (_cellFxPool.Count > 0)
            {
                fx = _cellFxPool.Dequeue();
            }
            else
            {
                // 풀 부족 시 확장
                fx = CreatePooledCellFX(cellFxPoolSize++);
            }

            fx.go.transform.position = position;
            fx.go.SetActive(true);
            fx.renderer.enabled = true;

            // Replaces the clip behind the base controller's FX_Placeholder clip, then restarts
            // the FX_Placeholder state from time zero on layer 0. Both names must match the base
            // controller.
            fx.overrideCtrl["FX_Placeholder"] = clip;
            fx.animator.enabled = true;
            fx.animator.Play("FX_Placeholder", 0, 0f);

            // Waits clip.length in scaled time. The object is then hidden and returned even if the
            // clip loops.
            yield return new WaitForSeconds(clip.length);

            fx.animator.enabled = false;
            fx.renderer.enabled = false;
            fx.go.SetActive(false);
            _cellFxPool.Enqueue(fx);
        }

        /// <summary>
        /// 셀 위치에 FX 재생 (유닛이 있으면 유닛 FX, 없으면 셀 위치 FX)
        /// </summary>
        public void PlayFXOnCellPosition(int side, int index, AnimationClip clip)
        {
            // A unit that exists but is inactive in the hierarchy counts as absent, so the effect
            // plays at the cell position through the pool.
            var cell = GetTargetCell(side, index);
            if (cell == null || clip == null) return;

            var unit = cell.UnitView;
            if (unit != null && unit.gameObject.activeInHierarchy)
            {
                unit.PlayFX(clip);
                return;
            }

            PlayFXAtPosition(cell.transform.position, clip);
        }

        #endregion

        #region Area/Pattern FX

        /// <summary>
        /// 보드 전체 셀에 속성별 spell FX 재생
        /// </summary>
        public void PlayAreaSpellFX(int side, Element element, bool skipOccupied = true)
        {
            // Visits every non-null cell of the board, where occupied means a UnitView active in
            // the hierarchy. With skipOccupied true only empty cells play, so 12 cells with 5
            // units give played=7 and skipped=5. With it false, units play the clip themselves and
            // empty cells use the cell's own PlayCellFX rather than the pool.
            var board = GetBoardView(side);
            if (board == null || board.cells == null)
            {
                Debug.LogWarning($"[BattleVFX] PlayAreaSpellFX: BoardView null for side={side}! local={local != null} mySide={(local != null ? local.MySide : -1)}");
                return;
            }

            AnimationClip clip = GetSpellClipByElement(element);
            if (clip == null)
            {
                Debug.LogWarning($"[BattleVFX] PlayAreaSpellFX: No clip for element={element}! spellClip도 null");
                return;
            }

            int played = 0;
            int skipped = 0;
            foreach (var cell in board.cells)
            {
                if (cell == null) continue;

                var unit = cell.UnitView;
                bool occupied = unit != null && unit.gameObject.activeInHierarchy;
                if (skipOccupied && occupied)
                {
                    skipped++;
                    continue;
                }

                if (occupied)
                    unit.PlayFX(clip);
                else
                    cell.PlayCellFX(clip);
                played++;
            }

            if (logEvents) Debug.Log($"[BattleVFX] PlayAreaSpellFX: side={side}, element={element}, played={played}, skipped={skipped}");
        }

        /// <summary>
        /// 타겟 필터에 맞는 보드(적/아군/양쪽)에 영역 FX 재생
        /// </summary>
        public void PlayFilteredAreaFX(int casterSide, TargetFilter filter, Element element, bool skipOccupied = true)
        {
            // Enemy filters target 1 - casterSide, so sides are expected to be 0 and 1; caster 0
            // targets side 1. The Any filters play on both sides 0 and 1, and filters not listed
            // produce no effect.
            if (logEvents) Debug.Log($"[BattleVFX] PlayFilteredAreaFX: caster={casterSide}, filter={filter}, element={element}");

            int targetSide;
            switch (filter)
            {
                case TargetFilter.EnemyUnit:
                case TargetFilter.EnemyUnitOrBase:
                case TargetFilter.EnemyCell:
                    targetSide = 1 - casterSide;
                    break;

                case TargetFilter.AllyUnit:
                case TargetFilter.AllyCell:
                    targetSide = casterSide;
                    break;

                case TargetFilter.AnyUnit:
                case TargetFilter.AnyCell:
                    PlayAreaSpellFX(0, element, skipOccupied);
                    PlayAreaSpellFX(1, element, skipOccupied);
                    return;

                default:
                    return;
            }

            PlayAreaSpellFX(targetSide, element, skipOccupied);
        }

        /// <summary>
        /// 패턴 범위(4×3 보드 기준) 셀에 속성별 spell FX 재생
        /// </summary>
        public void PlayPatternFX(int side, int originCell, PatternId pattern, Element element, bool skipOccupied = true)
        {
            AnimationClip clip = GetSpellClipByElement(element);
            if (clip == null)
            {
                Debug.LogWarning($"[BattleVFX] PlayPatternFX: No clip for element={element}! spellClip도 null");
                return;
            }

            // The board size is fixed here at 4 columns by 3 rows. Each mask index is passed
            // straight to GetTargetCell as a data index, so both must use the same layout.
            int cols = 4;
            int rows = 3;
            int cellCount = cols * rows;
            bool[] mask = new bool[cellCount];
            // FillMask marks the affected cells for originCell and pattern. Each marked index is
            // then handled the same way as a cell in PlayAreaSpellFX.
            PatternResolver.FillMask(originCell, pattern, cols, rows, mask);

            int played = 0;
            int skipped = 0;
            for (int i = 0; i < cellCount; i++)
            {
                if (!mask[i]) continue;

                var cell = GetTargetCell(side, i);
                if (cell == null)
                {
                    Debug.LogWarning($"[BattleVFX] PlayPatternFX: GetTargetCell({side},{i}) returned null!");
                    continue;
                }

                var unit = cell.UnitView;
                bool occupied = unit != null && unit.gameObject.activeInHierarchy;
                if (skipOccupied && occupied)
                {
                    skipped++;
                    continue;
                }

                if (occupied)
                    unit.PlayFX(clip);
                else
                    cell.PlayCellFX(clip);
                played++;
            }

            if (logEvents) Debug.Log($"[BattleVFX] PlayPatternFX: side={side}, origin={originCell}, pattern={pattern}, element={element}, played={played}, skipped={skipped}");
        }

        #endregion

        #region Impact FX

        /// <summary>
        /// Returns the first non-null set whose tribe matches, or null when none matches or the
        /// array is empty.
        /// </summary>
        private TribeImpactFXSet GetTribeImpactSet(Tribe tribe)
        {
            if (tribeImpactSets == null || tribeImpactSets.Length == 0) return null;

            foreach (var set in tribeImpactSets)
            {
                if (set != null && set.tribe == tribe)
                    return set;
            }
            return null;
        }

        /// <summary>
        /// 종족×속성 피격 FX 클립 (없으면 기본 Impact → Hit 폴백)
        /// </summary>
        public AnimationClip GetImpactClip(Tribe tribe, Element element)
        {
            // Falls back to defaultImpactClip, then hitClip, when the tribe has no set, the set
            // has no impacts, or the set has no clip for the element.
            var set = GetTribeImpactSet(tribe);
            if (set?.impacts != null)
            {
                var clip = set.impacts.GetClip(element);
                if (clip != null) return clip;
            }

            return defaultImpactClip != null ? defaultImpactClip : hitClip;
        }

        /// <summary>
        /// 속성만으로 피격 FX 클립 선택 (모든 종족 세트에서 첫 번째 일치)
        /// </summary>
        public AnimationClip GetImpactClipByElement(Element element)
        {
            // Ignores tribe: the sets are checked in array order, and the first one with a clip
            // for the element wins.
            if (tribeImpactSets != null)
            {
                foreach (var set in tribeImpactSets)
                {
                    if (set?.impacts == null) continue;

                    var clip = set.impacts.GetClip(element);
                    if (clip != null) return clip;
                }
            }

            return defaultImpactClip != null ? defaultImpactClip : hitClip;
        }

        /// <summary>
        /// 공격자 종족/속성 기준 피격 FX 재생
        /// </summary>
        public void PlayImpactFX(UnitView targetUnit, Tribe attackerTribe, Element attackerElement)
        {
            if (targetUnit == null) return;

            // The result is null only when the chosen set and both fallbacks give nothing; in that
            // case no effect plays and nothing is logged.
            AnimationClip clip = GetImpactClip(attackerTribe, attackerElement);
            if (clip != null)
            {
                targetUnit.PlayFX(clip);
                if (logEvents) Debug.Log($"[BattleVFX] PlayImpactFX: Tribe={attackerTribe}, Element={attackerElement} on {targetUnit.name}");
            }
        }

        /// <summary>
        /// 공격자 속성 기준 피격 FX 재생
        /// </summary>
        public void PlayImpactFX(UnitView targetUnit, Element attackerElement)
        {
            if (targetUnit == null) return;

            AnimationClip clip = GetImpactClipByElement(attackerElement);
            if (clip != null)
            {
                targetUnit.PlayFX(clip);
                if (logEvents) Debug.Log($"[BattleVFX] PlayImpactFX: Element={attackerElement} on {targetUnit.name}");
            }
        }

        /// <summary>
        /// 특정 셀 유닛에 피격 FX 재생
        /// </summary>
        public void PlayImpactFXOnCell(int targetSide, int targetIndex, Tribe attackerTribe, Element attackerElement)
        {
            var cell = GetTargetCell(targetSide, targetIndex);
            // Cells without a unit get no effect; empty-cell impacts are not routed to the pool.
            if (cell?.UnitView != null)
            {
                PlayImpactFX(cell.UnitView, attackerTribe, attackerElement);
            }
        }

        #endregion
    }
}
