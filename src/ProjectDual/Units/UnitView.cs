using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;

namespace ProjectDual.Units
{
    /// <summary>
    /// 상성 배틀 유닛 뷰
    /// HP/ATK 표시 + 기본 애니메이션
    /// </summary>
    public class UnitView : MonoBehaviour
    {
        public string UnitName { get; private set; } = "";
        
        // 자신이 몇 번째 유닛(슬롯)인지 보관 (정보 출력 등에서 사용 가능)
        private int _mySide = -1;      // 0 = P1, 1 = P2
        private int _myCellIndex = -1; // 0..MaxCellCount-1

        private ProjectDual.Net.BattleNetGameManager _gameManager;
        private Camera _mainCamera;

        // ==================== Buff Popup ====================
        
        [Header("Buff Popup")]
        [Tooltip("StatPopup 프리팹 (없으면 동적 생성)")]
        [SerializeField] private ProjectDual.UI.Battle.StatPopup statPopupPrefab;
        
        [Tooltip("버프 팝업 표시 여부")]
        [SerializeField] private bool showBuffPopups = true;
        
        [Tooltip("버프 팝업 스폰 오프셋 (스탯 UI 위)")]
        [SerializeField] private Vector3 buffPopupOffset = new Vector3(0f, 0.3f, 0f);
        
        [Tooltip("HP와 ATK 팝업 수평 간격")]
        [SerializeField] private float buffPopupHorizontalSpacing = 0.4f;
        
        [Tooltip("데미지도 StatPopup으로 표시할지 (false면 DamagePopup 사용)")]
        [SerializeField] private bool useStatPopupForDamage = false;

        // ==================== Sprite References ====================
        
        [Header("Sprite")]
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private Transform spritePivot;
        
        [Header("Shadow")]
        [Tooltip("그림자 SpriteRenderer (Sprite와 동일한 구조)")]
        [SerializeField] private SpriteRenderer shadowRenderer;
        [Tooltip("그림자 Animator (Sprite Animator와 동기화)")]
        [SerializeField] private Animator shadowAnimator;
        [Tooltip("그림자 색상 (반투명 검정)")]
        [SerializeField] private Color shadowColor = new Color(0f, 0f, 0f, 0.4f);
        
        [Header("Stats Display")]
        [Tooltip("스탯 UI 숨김 여부 (false = HP Bar + 텍스트 모두 표시)")]
        [SerializeField] private bool hideStatsUI = false;
        
        [Header("Stats UI - Text (HP/ATK)")]
        [SerializeField] private Transform statsBadgeRoot;
        [SerializeField] private TMP_Text hpText;
        [SerializeField] private TMP_Text atkText;
        
        [Header("Stats UI - HP Bar")]
        [SerializeField] private Transform hpBarRoot;
        [SerializeField] private Image hpBarFill;
        [Header("Stats UI - HP Bar Colors")]
        [SerializeField] private Color hpBarNormalColor = new Color(0.2f, 0.8f, 0.2f, 1f);
        [SerializeField] private Color hpBarLowColor = new Color(0.9f, 0.2f, 0.2f, 1f);
        [SerializeField] private Color hpBarBuffedColor = new Color(0.2f, 0.6f, 1f, 1f);
        [Tooltip("HP가 이 비율 이하면 Low 색상 적용")]
        [SerializeField, Range(0.1f, 0.5f)] private float hpBarLowThreshold = 0.3f;
        
        [Header("Stats UI - Common")]
        [SerializeField] private Transform statsUIRoot;
        [SerializeField] private string statsUISortingLayer = "UnitStats";

        [Header("Damage Popup")]
        [SerializeField] private TMP_Text damagePopupPrefab;
        [SerializeField] private Transform damagePopupSpawnPoint;

        [Header("Animation")]
        [SerializeField] private Animator animator;

        // === Animator Parameter Names (1D 트리거 방식) ===
        private static readonly int ANIM_ATTACK = Animator.StringToHash("Attack");   // Trigger
        private static readonly int ANIM_HIT = Animator.StringToHash("Hit");         // Trigger  
        private static readonly int ANIM_DEATH = Animator.StringToHash("Death");     // Trigger
        private static readonly int ANIM_ACTIONABLE = Animator.StringToHash("Actionable"); // Bool

        // ==================== Sprite Size Normalization ====================
        
        [Header("Sprite Size Normalization")]
        [SerializeField] private bool normalizeSpriteSize = true;
        [SerializeField] private float baseCellSize = 100f;
        [SerializeField, Range(0.1f, 2f)] private float displayScale = 0.25f;
        private float _currentSpriteCellSize = 100f;
        
        // ==================== Hit Animation ====================
        
        [Header("Hit Animation - Shake")]
        [SerializeField] private bool enableHitShake = false;

        // ==================== Stats Colors ====================
        
        [Header("Stats Colors - Text")]
        [SerializeField] private Color hpNormalColor = Color.white;
        [SerializeField] private Color hpDamagedColor = new Color(1f, 0.3f, 0.3f);
        [SerializeField] private Color hpBuffedColor = new Color(0.3f, 1f, 0.3f);
        [SerializeField] private Color atkNormalColor = Color.white;
        [SerializeField] private Color atkBuffedColor = new Color(1f, 0.8f, 0.2f);

        [Header("Selection")]
        [SerializeField] private GameObject selectionHighlight;

        [Header("Effects")]
        [SerializeField] private ParticleSystem attackEffect;
        [SerializeField] private ParticleSystem hitEffect;
        [SerializeField] private ParticleSystem deathEffect;

        [Header("FX Sprite Animation")]
        [Tooltip("FX용 Animator (SpritePivot 아래 FXSprite)")]
        [SerializeField] private Animator fxAnimator;
        [Tooltip("FX용 SpriteRenderer")]
        [SerializeField] private SpriteRenderer fxRenderer;

        [Header("FX Debug")]
        [SerializeField] private bool logFX = true;

        private AnimatorOverrideController _fxOverrideController;

        // ==================== State ====================
        
        /// <summary>현재 표시 중인 HP (애니메이션에 따라 변경됨)</summary>
        public int DisplayedHp { get; private set; }
        
        /// <summary>현재 표시 중인 ATK (애니메이션에 따라 변경됨)</summary>
        public int DisplayedAtk { get; private set; }
        
        /// <summary>최대 HP (버프 감지용)</summary>
        public int BaseHp { get; private set; }
        
        /// <summary>기본 ATK (버프 감지용)</summary>
        public int BaseAtk { get; private set; }
        
        /// <summary>원본 카드 ID (EditMode 버프 적용 시 참조용)</summary>
        public Cards.CardId SourceCardId { get; private set; }
        
        /// <summary>
        /// 유닛 타입 ID — 유닛별 사운드/플레이 효과 조회에 사용.
        /// </summary>
        public int UnitType { get; private set; }
        
        /// <summary>선택 상태</summary>
        public bool IsSelected { get; private set; }

        /// <summary>
        /// 원본 카드 ID 설정 (SetupUnitInCell에서 호출)
        /// </summary>
        public void SetSourceCardId(Cards.CardId cardId)
        {
            SourceCardId = cardId;
        }

        /// <summary>
        /// 유닛 타입 ID 설정 (SetupUnitInCell에서 호출).
        /// </summary>
        public void SetUnitType(int unitType)
        {
            // Changing the type must clear the cached clips, or the previous type's sounds would
            // keep playing.
            UnitType = unitType;
            // 사운드 캐시 무효화 (unitType이 바뀌면 사운드도 바뀜)
            _soundsCached = false;
            _cachedAttackSound = null;
            _cachedHitSound = null;
            _cachedDeathSound = null;
            _cachedSummonSound = null;
        }

        /// <summary>
        /// 외부(SetupUnitInCell)에서 GM과 자신의 좌표를 명시적으로 주입
        /// </summary>
        public void InjectGameManager(
            ProjectDual.Net.BattleNetGameManager gm,
            int side,
            int cellIndex)
        {
            _gameManager = gm;
            _mySide = side;
            _myCellIndex = cellIndex;

            Debug.Log($"[UnitView] GM injected: ({side},{cellIndex}) unitType={UnitType}");
        }

        /// <summary>
        /// Spawn 애니메이션 완료 후 호출 — UnitContent 조회 후
        /// RequiresSelection=true 항목 하나만 GM에 요청.
        /// </summary>
        private void OnSpawnComplete()
        {
            // The game manager must be injected before the spawn animation ends, otherwise no
            // follow-up play is requested.
            if (_gameManager == null)
            {
                Debug.LogWarning("[UnitView] OnSpawnComplete: GM is null!");
                return;
            }
            if (UnitType <= 0)
            {
                Debug.Log("[UnitView] OnSpawnComplete: No unitType set");
                return;
            }

            var play = UnitContent.GetPlayEffects(UnitType);
            if (play == null || play.Count == 0)
            {
                Debug.Log($"[UnitView] OnSpawnComplete: No play for unitType={UnitType}");
                return;
            }

            Debug.Log($"[UnitView] ★ OnSpawnComplete: unitType={UnitType}, playCount={play.Count}");

            // Only the first entry with RequiresSelection is sent to the game manager. The others
            // are not requested here.
            foreach (var entry in play)
            {
                if (entry.RequiresSelection)
                {
                    _gameManager.RequestPlayFromUnit(_mySide, _myCellIndex, UnitType, entry);
                    return;  // RequiresSelection 은 1개만 있음
                }
            }
        }

        private bool _isDying;
        public bool IsDying => _isDying;

        /// <summary>은신 상태 (적 입장에서 타겟팅 불가)</summary>
        public bool IsStealthed => _isStealthed;

        // Animation Hooks
        public event Action OnAttackHit;
        public event Action OnAttackEnd;
        public event Action OnHitEnd;
        public event Action OnDeathEnd;

        private bool _isInitialized;
        private Vector3 _originalScale = Vector3.one;
        private Vector3 _originalShadowScale = Vector3.one;
        private Color _originalSpriteColor = Color.white;
        private Sequence _currentAnimation;
        private Sequence _hitFlashSequence;

        // 사운드 캐싱 (unitType 기반)
        private AudioClip _cachedAttackSound;
        private AudioClip _cachedHitSound;
        private AudioClip _cachedDeathSound;
        private AudioClip _cachedSummonSound;
        private bool _soundsCached = false;
        
        // 공격 방향
        private Vector3 _lastAttackDirection = Vector3.back;
        
        // === 은신 시각 효과 ===
        private bool _isStealthed = false;
        [Header("Stealth Visual")]
        [SerializeField] private float stealthAlpha = 0.5f;       // 은신 시 투명도
        [SerializeField] private float stealthFadeDuration = 0.3f; // 전환 시간
        
        /// <summary>스프라이트 렌더러 (player/enemy 판별용)</summary>
        public SpriteRenderer SpriteRenderer => spriteRenderer;

        // === Visual Polish 설정 ===
        [Header("Attack Animation")]
        [SerializeField] private bool enableAttackLunge = true;
        [SerializeField] private float attackLungeDistance = 0.5f;
        [SerializeField] private float attackLungeTime = 0.15f;
        [SerializeField] private float attackReturnTime = 0.2f;
        
        [Header("Hit Animation - Knockback")]
        [SerializeField] private bool enableHitKnockback = true;
        [SerializeField] private float hitKnockbackDistance = 0.15f;
        [SerializeField] private float hitKnockbackTime = 0.08f;
        [SerializeField] private float hitReturnTime = 0.15f;
        
        [Header("Hit Animation - Flash")]
        [SerializeField] private bool enableHitFlash = true;
        [SerializeField] private Color hitFlashColor = new Color(1f, 0.2f, 0.2f, 1f);
        [SerializeField, Range(1, 5)] private int hitFlashCount = 2;
        [SerializeField] private float hitFlashCycleTime = 0.1f;
        [SerializeField] private float hitShakeStrength = 0.08f;
        [SerializeField] private float hitShakeTime = 0.15f;
        
        [SerializeField] private Color selectedTint = new Color(1f, 1f, 0.8f, 1f);
        [SerializeField] private Color normalTint = Color.white;

        // ==================== Buff Popup ====================

        /// <summary>
        /// 버프 팝업과 함께 스탯 업데이트
        /// </summary>
        public void UpdateStatsWithPopup(int hp, int atk, bool animate = true, bool showPopup = true, bool isDamage = false)
        {
            if (!showPopup || !showBuffPopups)
            {
                // 팝업 없이 스탯만 업데이트
                UpdateStats(hp, atk, animate);
                return;
            }

            // 변경량 계산 (UI 업데이트 전에)
            int hpDelta = hp - DisplayedHp;
            int atkDelta = atk - DisplayedAtk;

            // 스탯 UI 업데이트
            UpdateStats(hp, atk, animate);

            // 팝업 생성
            SpawnBuffPopups(hpDelta, atkDelta, isDamage);
        }

        /// <summary>
        /// HP만 팝업과 함께 업데이트
        /// </summary>
        public void UpdateHpWithPopup(int newHp, bool isDamage = false)
        {
            UpdateStatsWithPopup(newHp, DisplayedAtk, animate: true, showPopup: true, isDamage: isDamage);
        }

        /// <summary>
        /// ATK만 팝업과 함께 업데이트
        /// </summary>
        public void UpdateAtkWithPopup(int newAtk)
        {
            UpdateStatsWithPopup(DisplayedHp, newAtk, animate: true, showPopup: true);
        }

        /// <summary>
        /// 버프 적용 후 스탯 업데이트 (팝업 포함)
        /// BaseHp/BaseAtk과 현재 표시값 모두 변경
        /// </summary>
        public void ApplyBuff(int hpChange, int atkChange)
        {
            if (hpChange != 0)
            {
                // The max HP never drops below 1 and the base ATK never drops below 0. The
                // displayed values below are not clamped.
                BaseHp = Mathf.Max(1, BaseHp + hpChange);  // 최대 HP도 변경
            }
            if (atkChange != 0)
            {
                BaseAtk = Mathf.Max(0, BaseAtk + atkChange);  // 최대 ATK도 변경
            }

            // 현재 displayed 값에 버프 적용
            int newHp = DisplayedHp + hpChange;
            int newAtk = DisplayedAtk + atkChange;

            // 팝업과 함께 업데이트
            bool isDamage = hpChange < 0;
            UpdateStatsWithPopup(newHp, newAtk, animate: true, showPopup: true, isDamage: isDamage);
        }

        /// <summary>
        /// 힐 팝업과 함께 유닛 회복
        /// </summary>
        public void HealWithPopup(int amount)
        {
            if (amount <= 0) return;

            // Healing is capped at BaseHp. Example: HP 3, base 5, heal 4 shows 5 and a +2 popup.
            // If a buff already puts HP above BaseHp, the result is not positive and nothing
            // happens.
            int maxHeal = Mathf.Min(DisplayedHp + amount, BaseHp);
            int actualHeal = maxHeal - DisplayedHp;

            if (actualHeal <= 0) return;

            UpdateStats(maxHeal, DisplayedAtk, animate: true);

            // 힐 팝업
            SpawnHealPopup(actualHeal);
        }

        /// <summary>
        /// 데미지 팝업과 함께 유닛 피해
        /// </summary>
        public void TakeDamageWithPopup(int damage)
        {
            // Zero or negative damage is ignored. HP itself is not floored at zero here.
            if (damage <= 0) return;

            UpdateStats(DisplayedHp - damage, DisplayedAtk, animate: true);

            // 데미지 팝업
            SpawnDamagePopup(damage);
        }

        /// <summary>
        /// HP/ATK 변경에 따른 버프 팝업 생성
        /// </summary>
        private void SpawnBuffPopups(int hpDelta, int atkDelta, bool hpIsDamage)
        {
            if (hpDelta == 0 && atkDelta == 0) return;

            // 팝업 개수 계산 (위치 조정용)
            int popupCount = 0;
            if (hpDelta != 0) popupCount++;
            if (atkDelta != 0) popupCount++;

            int index = 0;

            // HP 팝업
            if (hpDelta != 0)
            {
                SpawnHpPopup(hpDelta, hpIsDamage, index, popupCount);
                index++;
            }

            // ATK 팝업
            if (atkDelta != 0)
            {
                SpawnAtkPopup(atkDelta, index, popupCount);
            }
        }

        /// <summary>
        /// HP 팝업 생성
        /// </summary>
        private void SpawnHpPopup(int delta, bool isDamage, int index, int totalPopups)
        {
            Vector3 spawnPos = GetBuffPopupSpawnPosition(index, totalPopups);
            ProjectDual.UI.Battle.StatPopup popup = CreateStatPopup(spawnPos);

            if (popup == null) return;

            if (delta > 0)
            {
                popup.ShowHpBuff(delta);
            }
            else if (isDamage)
            {
                popup.ShowHpDamage(Mathf.Abs(delta));
            }
            else
            {
                popup.ShowHpDamage(Mathf.Abs(delta));
            }

            Debug.Log($"[UnitView] HP Popup: delta={delta}, isDamage={isDamage}");
        }

        /// <summary>
        /// ATK 팝업 생성
        /// </summary>
        private void SpawnAtkPopup(int delta, int index, int totalPopups)
        {
            Vector3 spawnPos = GetBuffPopupSpawnPosition(index, totalPopups);
            ProjectDual.UI.Battle.StatPopup popup = CreateStatPopup(spawnPos);

            if (popup == null) return;

            if (delta > 0)
            {
                popup.ShowAtkBuff(delta);
            }
            else
            {
                popup.ShowAtkDebuff(Mathf.Abs(delta));
            }

            Debug.Log($"[UnitView] ATK Popup: delta={delta}");
        }

        /// <summary>
        /// 힐 팝업 생성
        /// </summary>
        private void SpawnHealPopup(int amount)
        {
            Vector3 spawnPos = GetBuffPopupSpawnPosition(0, 1);
            ProjectDual.UI.Battle.StatPopup popup = CreateStatPopup(spawnPos);

            if (popup != null)
            {
                popup.ShowHpHeal(amount);
                Debug.Log($"[UnitView] Heal Popup: +{amount} HP");
            }
        }

        /// <summary>
        /// 데미지 팝업 생성 (기존 DamagePopup 또는 StatPopup 사용)
        /// </summary>
        private void SpawnDamagePopup(int damage)
        {
            if (!useStatPopupForDamage && damagePopupPrefab != null)
            {
                // 기존 DamagePopup 사용 (하위 호환)
                Vector3 spawnPos = damagePopupSpawnPoint != null
                    ? damagePopupSpawnPoint.position
                    : transform.position + Vector3.up * 0.5f;

                TMP_Text popup = Instantiate(damagePopupPrefab, spawnPos, Quaternion.identity);
                popup.text = $"-{damage}";
                popup.color = hpDamagedColor;

                // DamagePopup 컴포넌트가 있으면 사용
                var damagePopupComponent = popup.GetComponent<ProjectDual.UI.Battle.DamagePopup>();
                if (damagePopupComponent != null)
                {
                    damagePopupComponent.ShowDamage(damage, false);
                }

                Debug.Log($"[UnitView] DamagePopup: -{damage}");
            }
            else
            {
                // StatPopup 사용
                Vector3 spawnPos = GetBuffPopupSpawnPosition(0, 1);
                ProjectDual.UI.Battle.StatPopup popup = CreateStatPopup(spawnPos);

                if (popup != null)
                {
                    popup.ShowHpDamage(damage);
                    Debug.Log($"[UnitView] StatPopup Damage: -{damage}");
                }
            }
        }

        /// <summary>
        /// 버프 팝업 스폰 위치 계산
        /// </summary>
        private Vector3 GetBuffPopupSpawnPosition(int index, int totalPopups)
        {
            Vector3 basePos = statsUIRoot != null
                ? statsUIRoot.position
                : transform.position;

            Vector3 pos = basePos + buffPopupOffset;

            // 여러 팝업이면 수평으로 분산
            if (totalPopups > 1)
            {
                // With two popups at 0.4 spacing, index 0 goes to -0.2 and index 1 to +0.2,
                // centred on the base position.
                float xOffset = (index - (totalPopups - 1) / 2f) * buffPopupHorizontalSpacing;
                pos += Vector3.right * xOffset;
            }

            return pos;
        }

        /// <summary>
        /// StatPopup 인스턴스 생성
        /// </summary>
        private ProjectDual.UI.Battle.StatPopup CreateStatPopup(Vector3 position)
        {
            if (statPopupPrefab != null)
            {
                // Without a prefab, a popup is built at runtime instead.
                return Instantiate(statPopupPrefab, position, Quaternion.identity);
            }

            // 프리팹 없으면 동적 생성
            return ProjectDual.UI.Battle.StatPopup.CreateDynamic(position, null);
        }

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// StatsUI를 부모 Sprite 기준으로 오프셋 유지
        /// </summary>
        private void LateUpdate()
        {
            // 스탯 UI 오프셋 고정 (부모 자식 관계로 자동 유지됨)
            ApplyStatsUITransform();
        }

        private void OnDestroy()
        {
            if (_currentAnimation != null) _currentAnimation.Kill();
            if (_hitFlashSequence != null) _hitFlashSequence.Kill();
        }

        /// <summary>
        /// 초기화
        /// </summary>
        private void Initialize()
        {
            // Setup calls this too, so it must stay idempotent.
            if (_isInitialized) return;

            _mainCamera = Camera.main;

            // SpriteRenderer 자동 찾기
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }

            // Animator 자동 찾기
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            // ⚠️ 유닛이 화면 밖에 나가면 cull되어 애니메이션이 멈추는 것 방지
            if (animator != null)
            {
                // AlwaysAnimate keeps clips and their animation events running off-screen. Hit,
                // end and death callbacks driven by events depend on this.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.keepAnimatorStateOnDisable = false;
            }
            // 그림자 컴포넌트 자동 찾기 (없으면)
            if (shadowRenderer == null || shadowAnimator == null)
            {
                AutoFindShadowComponents();
            }
            
            if (shadowAnimator != null)
            {
                // The shadow animator gets the same settings so it stays in step with the sprite.
                shadowAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                shadowAnimator.keepAnimatorStateOnDisable = false;
            }

            // FX 컴포넌트 자동 찾기 (없으면)
            if (fxAnimator == null || fxRenderer == null)
            {
                AutoFindFXComponents();
            }

            // FX는 평소 비활성 상태 (🔥 disabled Animator가 SetTrigger 받아도 상태 저장 방지)
            if (fxAnimator != null)
            {
                // The FX animator stays disabled until PlayFX, and is created without kept state.
                // This stops a trigger received while disabled from replaying later.
                fxAnimator.keepAnimatorStateOnDisable = false;
                fxAnimator.enabled = false;
            }

            // 원본 색상 및 스케일 저장
            if (spriteRenderer != null)
            {
                _originalSpriteColor = spriteRenderer.color;
            }
            // This is captured once at first init. Show and the death cleanup restore the root to
            // this scale.
            _originalScale = transform.localScale;
            
            if (shadowRenderer != null)
            {
                _originalShadowScale = shadowRenderer.transform.localScale;
            }

            _isInitialized = true;
        }

        /// <summary>
        /// 그림자 컴포넌트 자동 찾기 (Sprite와 동일한 구조)
        /// </summary>
        private void AutoFindShadowComponents()
        {
            Transform shadowTransform = null;

            // UnitView와 같은 레벨에서 Shadow 찾기
            foreach (Transform child in transform)
            {
                // The first child whose name contains "Shadow" wins. Direct children are searched
                // before the sprite pivot's children.
                if (child.name.Contains("Shadow") || child.name.Contains("shadow"))
                {
                    shadowTransform = child;
                    break;
                }
            }

            // SpritePivot 하위에서도 찾기
            if (shadowTransform == null && spritePivot != null)
            {
                foreach (Transform child in spritePivot)
                {
                    if (child.name.Contains("Shadow") || child.name.Contains("shadow"))
                    {
                        shadowTransform = child;
                        break;
                    }
                }
            }

            if (shadowTransform != null)
            {
                if (shadowRenderer == null)
                {
                    shadowRenderer = shadowTransform.GetComponent<SpriteRenderer>();
                }
                if (shadowAnimator == null)
                {
                    shadowAnimator = shadowTransform.GetComponent<Animator>();
                }
                // ⭐ Sprite와 동일한 구조이므로 localScale 그대로 사용
                _originalShadowScale = shadowTransform.localScale;
                Debug.Log($"[UnitView] Auto-found Shadow components on {shadowTransform.name}, scale={_originalShadowScale}");
            }
        }

        /// <summary>
        /// FX 컴포넌트 자동 찾기
        /// </summary>
        private void AutoFindFXComponents()
        {
            Transform fxTransform = null;

            // 직계 자식에서 FX 찾기
            foreach (Transform child in transform)
            {
                if (child.name.Contains("FX") || child.name.Contains("fx"))
                {
                    fxTransform = child;
                    break;
                }
            }

            if (fxTransform != null)
            {
                if (fxAnimator == null)
                {
                    fxAnimator = fxTransform.GetComponent<Animator>();
                }
                if (fxRenderer == null)
                {
                    fxRenderer = fxTransform.GetComponent<SpriteRenderer>();
                }

                // AnimationEventForwarder 자동 추가 (없으면)
                var forwarder = fxTransform.GetComponent<AnimationEventForwarder>();
                // An event forwarder is added only when the FX child has an Animator to send
                // events.
                if (forwarder == null && fxAnimator != null)
                {
                    fxTransform.gameObject.AddComponent<AnimationEventForwarder>();
                    Debug.Log($"[UnitView] Auto-added AnimationEventForwarder to {fxTransform.name}");
                }
            }
        }

        /// <summary>
        /// 유닛 설정 (이미지, 수치)
        /// </summary>
        public void Setup(Sprite sprite, int hp, int atk, int baseHp = -1, int baseAtk = -1,
                          float spriteCellSize = 100f, AnimatorOverrideController animOverride = null)
        {
            Initialize();
            StopFX();

            // A zero or negative cell size falls back to 100, which keeps the division in
            // ApplySpriteNormalization defined.
            _currentSpriteCellSize = spriteCellSize > 0f ? spriteCellSize : 100f;

            if (spriteRenderer != null && sprite != null)
            {
                spriteRenderer.sprite = sprite;

                // baseCellSize / 유닛Cell × displayScale 로 크기 통일
                if (normalizeSpriteSize)
                {
                    ApplySpriteNormalization();
                }
            }

            // 그림자 스프라이트 설정
            if (shadowRenderer != null && sprite != null)
            {
                shadowRenderer.sprite = sprite;
                shadowRenderer.color = shadowColor;  // 그림자 색상 적용
            }

            // 애니메이터 오버라이드 적용 (Sprite 애니메이터)
            if (animator != null && animOverride != null)
            {
                animator.runtimeAnimatorController = animOverride;
            }

            // 그림자 애니메이터 오버라이드 적용 (Sprite와 동일하게)
            if (shadowAnimator != null && animOverride != null)
            {
                shadowAnimator.runtimeAnimatorController = animOverride;
            }

            // HP uses the given base only when it is above 0, while ATK accepts 0 as a valid base.
            // The default of -1 means "use the current value".
            BaseHp = baseHp > 0 ? baseHp : hp;
            BaseAtk = baseAtk >= 0 ? baseAtk : atk;
            // Stats are shown without the punch animation on setup. The colours are compared
            // against the bases set just above.
            UpdateStats(hp, atk, animate: false);
            ApplyStatsDisplay();

            if (spriteRenderer != null)
            {
                // SetSelected below overwrites this with normalTint as well.
                _originalSpriteColor = normalTint;
            }

            SetSelected(false);
        }

        /// <summary>
        /// 표시
        /// </summary>
        public void Show()
        {
            if (IsDying)
            {
                Debug.Log($"[UnitView.Show] {name}: Ignored - unit is dying");
                return;
            }
            
            gameObject.SetActive(true);
            transform.localScale = _originalScale;
            
            // 스프라이트와 그림자 모두 표시 보장
            if (spriteRenderer != null)
            {
                spriteRenderer.enabled = true;
                // 투명도 복원
                Color c = spriteRenderer.color;
                // Show always restores full opacity, which ends any stealth fade visually.
                // _isStealthed is left unchanged.
                c.a = 1f;
                spriteRenderer.color = c;
            }
            if (shadowRenderer != null)
            {
                shadowRenderer.enabled = true;
            }
            
            // 스탯 UI 표시
            if (statsUIRoot != null)
            {
                statsUIRoot.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// 숨기기
        /// </summary>
        public void Hide()
        {
            if (IsDying)
            {
                Debug.Log($"[UnitView.Hide] {name}: Ignored - unit is dying");
                return;
            }

            gameObject.SetActive(false);
            SetSelected(false);
        }

        /// <summary>
        /// 강제 숨기기 (사망 상태 강제 초기화 + 비활성화)
        /// Merge, Cleanup 등에서 사용
        /// </summary>
        public void ForceHide()
        {
            // Unlike Hide, this clears the dying flag, so it works even mid-death.
            _isDying = false;
            gameObject.SetActive(false);
            SetSelected(false);
        }

        /// <summary>
        /// GameObject는 활성 유지하면서 시각적 요소만 숨기기 (Merge 시 사망복귀 FX 코루틴 생존용)
        /// </summary>
        public void HideVisual()
        {
            // 스프라이트 렌더러 비활성화
            if (spriteRenderer != null)
            {
                // The GameObject stays active, so coroutines and tweens on it keep running.
                spriteRenderer.enabled = false;
            }
            
            // 그림자 렌더러 비활성화
            if (shadowRenderer != null)
            {
                shadowRenderer.enabled = false;
            }
            
            // 스탯 UI 비활성화
            if (statsUIRoot != null)
            {
                statsUIRoot.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// 사망 상태 강제 해제 (Merge에서 사용)
        /// </summary>
        public void SetDyingState(bool dying)
        {
            _isDying = dying;
            if (dying)
            {
                Debug.Log($"[UnitView.SetDyingState] {name}: Set to dying");
            }
        }

        /// <summary>
        /// 선택 상태 설정
        /// </summary>
        public void SetSelected(bool selected)
        {
            IsSelected = selected;

            if (selectionHighlight != null)
            {
                selectionHighlight.SetActive(selected);
            }

            if (spriteRenderer != null)
            {
                spriteRenderer.color = selected ? selectedTint : normalTint;
                // The hit flash returns to this colour, so it follows the selection tint.
                _originalSpriteColor = spriteRenderer.color;
            }
        }

        /// <summary>
        /// 선택 토글 (필드 유닛 클릭 선택용)
        /// </summary>
        public void ToggleSelected()
        {
            SetSelected(!IsSelected);
        }

        /// <summary>
        /// 행동 가능 표시
        /// </summary>
        public void SetActionable(bool actionable)
        {
            if (animator != null)
            {
                animator.SetBool(ANIM_ACTIONABLE, actionable);
            }
        }

        // ==================== Stats Update ====================

        /// <summary>
        /// 스탯 업데이트 (색상 포함)
        /// </summary>
        public void UpdateStats(int hp, int atk, bool animate = true)
        {
            int oldHp = DisplayedHp;
            int oldAtk = DisplayedAtk;

            DisplayedHp = hp;
            DisplayedAtk = atk;

            // 텍스트 UI
            if (hpText != null)
            {
                hpText.text = hp.ToString();

                // HP is compared against BaseHp, which ApplyBuff also raises. A buff applied
                // through ApplyBuff therefore shows as normal, not buffed.
                if (hp < BaseHp)
                {
                    hpText.color = hpDamagedColor;
                }
                else if (hp > BaseHp)
                {
                    hpText.color = hpBuffedColor;
                }
                else
                {
                    hpText.color = hpNormalColor;
                }

                if (animate && hp != oldHp)
                {
                    PlayStatChangeAnimation(hpText.transform);
                }
            }

            if (atkText != null)
            {
                atkText.text = atk.ToString();

                if (atk > BaseAtk)
                {
                    atkText.color = atkBuffedColor;
                }
                else
                {
                    atkText.color = atkNormalColor;
                }

                if (animate && atk != oldAtk)
                {
                    PlayStatChangeAnimation(atkText.transform);
                }
            }

            // HP Bar UI
            if (hpBarFill != null)
            {
                // MaxHp 기준 비율 계산
                float ratio = BaseHp > 0 ? (float)hp / BaseHp : 0f;
                ratio = Mathf.Clamp01(ratio);

                // Fill 업데이트
                hpBarFill.fillAmount = ratio;

                // 컬러 업데이트
                // 우선순위: 버프 > 체력 낮음 > 정상
                if (hp > BaseHp)
                {
                    hpBarFill.color = hpBarBuffedColor;
                }
                else if (ratio <= hpBarLowThreshold)
                {
                    hpBarFill.color = hpBarLowColor;
                }
                else
                {
                    hpBarFill.color = hpBarNormalColor;
                }
            }
        }

        /// <summary>
        /// 피해 받음
        /// </summary>
        public void TakeDamage(int damage)
        {
            // No floor is applied, so HP can be shown below zero.
            UpdateStats(DisplayedHp - damage, DisplayedAtk, animate: true);
            PlayHitAnimation();

            if (hitEffect != null)
            {
                hitEffect.Play();
            }
        }

        /// <summary>
        /// 회복
        /// </summary>
        public void Heal(int amount)
        {
            // Unlike HealWithPopup, this amount is not capped at BaseHp.
            UpdateStats(DisplayedHp + amount, DisplayedAtk, animate: true);
        }

        /// <summary>
        /// 스탯 UI 표시/숨김 적용
        /// </summary>
        private void ApplyStatsDisplay()
        {
            if (statsUIRoot != null)
            {
                // Setup applies the stats visibility after setting the stats. Show re-enables the
                // stats root regardless of hideStatsUI.
                statsUIRoot.gameObject.SetActive(!hideStatsUI);
            }

            if (statsBadgeRoot != null)
            {
                statsBadgeRoot.gameObject.SetActive(!hideStatsUI);
            }

            if (hpBarRoot != null)
            {
                hpBarRoot.gameObject.SetActive(!hideStatsUI);
            }
        }

        /// <summary>
        /// 스프라이트 로컬 스케일을 cellSize 비율로 조정.
        /// (baseCellSize / cellSize) × displayScale 을
        /// SpritePivot(없으면 SpriteRenderer.transform)에 균일하게 적용.
        /// </summary>
        private void ApplySpriteNormalization()
        {
            if (spriteRenderer == null || spriteRenderer.sprite == null)
            {
                return;
            }

            // Example: baseCellSize 100, cell size 200, displayScale 0.25 gives a scale of 0.125.
            // A 50 px cell would give 0.5.
            float scale = (baseCellSize / _currentSpriteCellSize) * displayScale;

            Transform target = spritePivot != null ? spritePivot : spriteRenderer.transform;
            target.localScale = Vector3.one * scale;
        }

        // ==================== Animation (Animator Trigger) ====================

        /// <summary>
        /// 공격 애니메이션
        /// </summary>
        public void PlayAttackAnimation(Vector3 targetPosition, Action onHit = null, Action onComplete = null)
        {
            // Killing the running sequence drops its OnComplete, so the end callback of an
            // interrupted attack or hit never fires. The pending callbacks below are then replaced
            // by the new ones.
            if (_currentAnimation != null) _currentAnimation.Kill();

            Vector3 direction = (targetPosition - transform.position).normalized;
            _lastAttackDirection = direction;
            _pendingAttackHitCallback = onHit;
            _pendingAttackEndCallback = onComplete;

            if (animator != null)
            {
                animator.ResetTrigger(ANIM_ATTACK);
                animator.SetTrigger(ANIM_ATTACK);
            }
            
            if (shadowAnimator != null)
            {
                shadowAnimator.ResetTrigger(ANIM_ATTACK);
                shadowAnimator.SetTrigger(ANIM_ATTACK);
            }

            if (attackEffect != null)
            {
                attackEffect.Play();
            }

            // 비 Animator 폴백 타이밍 (최소 0.3초)
            float attackDuration = Mathf.Max(GetAnimClipLength("Attack"), 0.3f);

            // The hit callback fires at 40% of the attack length and the end callback fires at
            // 100%. For a 0.5 s clip that is 0.2 s and 0.5 s. With no matching clip, the 0.3 s
            // floor gives 0.12 s and 0.3 s.
            float hitTiming = attackDuration * 0.4f;

            _currentAnimation = DOTween.Sequence();
            _currentAnimation.AppendInterval(hitTiming);
            _currentAnimation.AppendCallback(() => InvokeAttackHit());
            _currentAnimation.AppendInterval(attackDuration - hitTiming);
            _currentAnimation.OnComplete(() => InvokeAttackEnd());
        }

        /// <summary>
        /// 공격 애니메이션 (간단한 버전 - 콜백 없음)
        /// </summary>
        public void PlayAttackAnimation(Action onComplete = null)
        {
            // Without a target, the attack faces one unit forward and has no hit callback.
            PlayAttackAnimation(transform.position + Vector3.forward, null, onComplete);
        }

        /// <summary>
        /// 피격 애니메이션
        /// </summary>
        public void PlayHitAnimation(Action onComplete = null)
        {
            if (_currentAnimation != null) _currentAnimation.Kill();
            if (_hitFlashSequence != null) _hitFlashSequence.Kill();

            _pendingHitEndCallback = onComplete;

            if (animator != null)
            {
                animator.ResetTrigger(ANIM_HIT);
                animator.SetTrigger(ANIM_HIT);
            }
            
            if (shadowAnimator != null)
            {
                shadowAnimator.ResetTrigger(ANIM_HIT);
                shadowAnimator.SetTrigger(ANIM_HIT);
            }

            if (hitEffect != null)
            {
                hitEffect.Play();
            }

            // Animator 방식: 클립 길이 기반으로 콜백 타이밍 계산
            float hitDuration = GetAnimClipLength("Hit");

            // Visual Polish (플래시)
            float flashDuration = (enableHitFlash && spriteRenderer != null)
                ? hitFlashCount * hitFlashCycleTime
                : 0f;
            // The hit-end callback waits for the longest of the clip, the flash and 0.2 s. For
            // example, 2 flashes × 0.1 s gives 0.2 s, so a 0.15 s clip still waits 0.2 s.
            float totalDuration = Mathf.Max(hitDuration, flashDuration, 0.2f);

            // 범용 완료 감지
            _currentAnimation = DOTween.Sequence();
            _currentAnimation.AppendInterval(totalDuration);
            _currentAnimation.OnComplete(() => InvokeHitEnd());

            // 빨간 깜빡임 (독립 시퀀스)
            if (enableHitFlash && spriteRenderer != null)
            {
                _hitFlashSequence = DOTween.Sequence();
                for (int i = 0; i < hitFlashCount; i++)
                {
                    // Each cycle spends half its time going to the flash colour and half returning
                    // to _originalSpriteColor. SetSelected keeps that colour matching the current
                    // tint.
                    _hitFlashSequence.Append(spriteRenderer.DOColor(hitFlashColor, hitFlashCycleTime * 0.5f));
                    _hitFlashSequence.Append(spriteRenderer.DOColor(_originalSpriteColor, hitFlashCycleTime * 0.5f));
                }
            }
        }

        /// <summary>
        /// 피격 애니메이션 (공격자 위치 기반 넉백 방향)
        /// </summary>
        public void PlayHitAnimation(Vector3 attackerPosition, Action onComplete = null)
        {
            _lastAttackDirection = (transform.position - attackerPosition).normalized;
            // When the attacker stands on this unit's position, the direction falls back to
            // forward.
            if (_lastAttackDirection.sqrMagnitude < 0.01f) _lastAttackDirection = Vector3.forward;
            PlayHitAnimation(onComplete);
        }

        /// <summary>
        /// 사망 애니메이션 (Animator Trigger 방식)
        /// </summary>
        public void PlayDeathAnimation(Action onComplete = null)
        {
            if (_currentAnimation != null) _currentAnimation.Kill();
            if (_hitFlashSequence != null) _hitFlashSequence.Kill();

            // This is set first so Show and Hide ignore calls while the unit is dying. Only
            // ForceHide or SetDyingState clear it.
            _isDying = true;
            // This is reset per death so the end callback runs once, whether the animation event
            // or the tween arrives first.
            _deathEndInvoked = false;
            _pendingDeathEndCallback = onComplete;

            // Animator Trigger만 발동 (normalizedTime 리셋 불필요 - trigger는 항상 클립 처음부터 재생)
            if (animator != null)
            {
                animator.ResetTrigger(ANIM_DEATH);
                animator.SetTrigger(ANIM_DEATH);
            }
            
            if (shadowAnimator != null)
            {
                shadowAnimator.ResetTrigger(ANIM_DEATH);
                shadowAnimator.SetTrigger(ANIM_DEATH);
            }

            if (deathEffect != null)
            {
                deathEffect.Play();
            }

            // Animator 방식: 클립 길이만큼 대기 후 페이드아웃
            float deathDuration = GetAnimClipLength("Death");
            // With no Death clip, the fade starts at once and lasts 0.5 s.
            float animWait = deathDuration > 0f ? deathDuration : 0f;

            float fadeTime = 0.5f;

            _currentAnimation = DOTween.Sequence();
            
            // Death 애니메이션이 끝난 후 페이드아웃 시작
            if (animWait > 0f)
            {
                _currentAnimation.AppendInterval(animWait);
            }

            // 등장의 역재생: 페이드아웃 + 축소
            if (spriteRenderer != null)
                _currentAnimation.Append(spriteRenderer.DOFade(0f, fadeTime));
            if (shadowRenderer != null)
                _currentAnimation.Join(shadowRenderer.DOFade(0f, fadeTime));
            // This scales the whole unit root to zero, including the stats UI, while the sprite
            // and shadow fade.
            _currentAnimation.Join(transform.DOScale(Vector3.zero, fadeTime).SetEase(Ease.InBack));
            // The death callback runs before ForceHide deactivates the object. Scale and alpha are
            // restored afterwards so a later Show starts from a full-size, opaque sprite.
            _currentAnimation.OnComplete(() =>
            {
                SafeInvokeDeathEnd();
                ForceHide();
                transform.localScale = _originalScale;
                if (spriteRenderer != null)
                {
                    Color c = spriteRenderer.color;
                    c.a = 1f;
                    spriteRenderer.color = c;
                }
            });
        }

        /// <summary>
        /// Animator 클립 길이 가져오기 (이름 부분일치)
        /// </summary>
        private float GetAnimClipLength(string clipName)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return 0f;
            foreach (var clip in animator.runtimeAnimatorController.animationClips)
            {
                // Matching is by substring, so the first clip in controller order whose name
                // contains the text wins.
                if (clip.name.Contains(clipName)) return clip.length;
            }
            return 0f;
        }

        /// <summary>
        /// 소환 (등장) 애니메이션
        /// </summary>
        public void PlaySpawnAnimation()
        {
            if (_currentAnimation != null) _currentAnimation.Kill();

            if (spriteRenderer != null)
            {
                // Sprite 원래 스케일 저장
                Vector3 originalSpriteScale = spriteRenderer.transform.localScale;
                // Only the sprite's own transform is scaled here, not the unit root. It grows back
                // to the scale it had before the spawn.
                spriteRenderer.transform.localScale = Vector3.zero;
                Color c = spriteRenderer.color;
                c.a = 0f;
                spriteRenderer.color = c;

                // 그림자 원래 스케일 저장 및 투명화
                Vector3 originalShadowScale = _originalShadowScale;
                if (shadowRenderer != null)
                {
                    originalShadowScale = shadowRenderer.transform.localScale;
                    shadowRenderer.transform.localScale = Vector3.zero;
                    Color shadowC = shadowColor;
                    shadowC.a = 0f;
                    shadowRenderer.color = shadowC;
                }

                _currentAnimation = DOTween.Sequence();

                // Sprite 팝업
                _currentAnimation.Append(
                    spriteRenderer.transform.DOScale(originalSpriteScale, 0.3f).SetEase(Ease.OutBack)
                );
                _currentAnimation.Join(spriteRenderer.DOFade(1f, 0.2f));

                // 그림자 팝업 (Sprite와 일치)
                if (shadowRenderer != null)
                {
                    _currentAnimation.Join(
                        shadowRenderer.transform.DOScale(originalShadowScale, 0.3f).SetEase(Ease.OutBack)
                    );
                    _currentAnimation.Join(shadowRenderer.DOFade(shadowColor.a, 0.2f));
                }

                // 애니메이션 완료 시 등장 후 처리
                _currentAnimation.OnComplete(() => OnSpawnComplete());
            }
            else
            {
                // SpriteRenderer 없으면 바로 등장 후 처리
                OnSpawnComplete();
            }
        }

        // ==================== Animation Event Receivers ====================

        /// <summary>
        /// Animator Event: 공격이 타격 지점에 도달
        /// </summary>
        public void OnAnimAttackHit() => InvokeAttackHit();

        /// <summary>
        /// Animator Event: 공격 애니메이션 완료
        /// </summary>
        public void OnAnimAttackEnd() => InvokeAttackEnd();

        /// <summary>
        /// Animator Event: 피격 애니메이션 완료
        /// </summary>
        public void OnAnimHitEnd() => InvokeHitEnd();

        /// <summary>
        /// Animator Event: 사망 애니메이션 완료
        /// </summary>
        public void OnAnimDeathEnd() => SafeInvokeDeathEnd();

        /// <summary>
        /// Animator Event: 사운드 재생
        /// Animation Clip에서 이벤트로 호출 가능
        /// </summary>
        /// <param name="soundName">AudioManager에서 조회할 사운드 이름 (예: "Attack", "Hit", "Death")</param>
        public void OnAnimPlaySound(string soundName)
        {
            if (string.IsNullOrEmpty(soundName)) return;
            
            // 이미 개별 메서드로 처리되는 사운드는 무시 (중복 재생 방지)
            string key = soundName.ToLower();
            // Names are compared case-insensitively. These are skipped because the dedicated
            // Play*Sound methods handle them.
            if (key == "attack" || key == "hit" || key == "death" || key == "summon" || key == "spawn")
            {
                return; // PlayAttackSound(), PlayHitSound() 등으로 이미 재생됨
            }
            
            // SFXType 이름과 매핑되는 경우
            if (System.Enum.TryParse<Audio.SFXType>(soundName, true, out var sfxType))
            {
                Audio.AudioManager.Play(sfxType);
            }
            else
            {
                Debug.LogWarning($"[UnitView] OnAnimPlaySound: Unknown sound '{soundName}'");
            }
        }

        /// <summary>
        /// Animator Event: 추가 이펙트 재생
        /// </summary>
        public void OnAnimPlayEffect(string effectName)
        {
        }

        // ==================== Unit-Specific Sounds ====================

        /// <summary>
        /// unitType에 맞는 사운드 캐싱 (성능 최적화)
        /// </summary>
        private void CacheUnitSounds()
        {
            // The cache is never filled while UnitType is 0 or less, so every call plays the
            // default SFXType. SetUnitType clears the cache so a new type reloads its clips.
            if (_soundsCached || UnitType <= 0) return;

            _cachedAttackSound = UnitContent.GetAttackSound(UnitType);
            _cachedHitSound = UnitContent.GetHitSound(UnitType);
            _cachedDeathSound = UnitContent.GetDeathSound(UnitType);
            _cachedSummonSound = UnitContent.GetSummonSound(UnitType);
            _soundsCached = true;

            if (logFX)
            {
                Debug.Log($"[UnitView] Cached sounds for unitType={UnitType}: " +
                         $"attack={(_cachedAttackSound != null ? _cachedAttackSound.name : "NULL")}, " +
                         $"hit={(_cachedHitSound != null ? _cachedHitSound.name : "NULL")}, " +
                         $"death={(_cachedDeathSound != null ? _cachedDeathSound.name : "NULL")}, " +
                         $"summon={(_cachedSummonSound != null ? _cachedSummonSound.name : "NULL")}");
            }
        }

        /// <summary>
        /// Animator Event: 공격 사운드 재생 (있으면): unitType별 사운드 우선, 없으면 기본 SFXType
        /// </summary>
        public void PlayAttackSound()
        {
            CacheUnitSounds();
            if (_cachedAttackSound != null)
            {
                Audio.AudioManager.Instance?.PlaySFXClip(_cachedAttackSound);
            }
            else
            {
                Audio.AudioManager.Play(Audio.SFXType.Attack);
            }
        }

        /// <summary>
        /// Animator Event: 피격 사운드 재생 (있으면): unitType별 사운드 우선, 없으면 기본 SFXType
        /// </summary>
        public void PlayHitSound()
        {
            CacheUnitSounds();
            if (_cachedHitSound != null)
            {
                Audio.AudioManager.Instance?.PlaySFXClip(_cachedHitSound);
            }
            else
            {
                Audio.AudioManager.Play(Audio.SFXType.Hit);
            }
        }

        /// <summary>
        /// 사망 사운드 재생 (있으면): unitType별 사운드 우선, 없으면 기본 SFXType
        /// </summary>
        public void PlayDeathSound()
        {
            CacheUnitSounds();
            if (_cachedDeathSound != null)
            {
                Audio.AudioManager.Instance?.PlaySFXClip(_cachedDeathSound);
            }
            else
            {
                Audio.AudioManager.Play(Audio.SFXType.Death);
            }
        }

        /// <summary>
        /// 소환 사운드 재생 (있으면): unitType별 사운드 우선, 없으면 기본 SFXType
        /// </summary>
        public void PlaySummonSound()
        {
            CacheUnitSounds();
            if (_cachedSummonSound != null)
            {
                Audio.AudioManager.Instance?.PlaySFXClip(_cachedSummonSound);
            }
            else
            {
                Audio.AudioManager.Play(Audio.SFXType.CardSummon);
            }
        }

        // ==================== FX Sprite Animation ====================

        /// <summary>
        /// FX 스프라이트 재생
        /// </summary>
        public void PlayFX(AnimationClip clip)
        {
            if (logFX)
            {
                Debug.Log($"[UnitView.PlayFX] Called on {name}: clip={(clip != null ? clip.name : "NULL")}, GO.active={gameObject.activeSelf}, " +
                         $"fxAnimator={(fxAnimator != null ? "OK" : "NULL")}, rtController={(fxAnimator != null && fxAnimator.runtimeAnimatorController != null ? fxAnimator.runtimeAnimatorController.name : "NULL")}, " +
                         $"_fxOverride={(_fxOverrideController != null ? "EXISTS" : "NULL")}, fxRenderer={(fxRenderer != null ? (fxRenderer.enabled ? "ON" : "OFF") : "NULL")}");
            }

            _fxOverrideController = PlayFXClip(fxAnimator, fxRenderer, _fxOverrideController, clip);
        }

        /// <summary>
        /// Plays clip on an FX animator through its "FX_Placeholder" override (also used by the
        /// board cells for an FX on an empty cell). Returns the override controller to keep.
        /// </summary>
        public static AnimatorOverrideController PlayFXClip(Animator fxAnimator, SpriteRenderer fxRenderer,
                                                            AnimatorOverrideController _fxOverrideController, AnimationClip clip)
        {
            if (fxAnimator == null || clip == null) return _fxOverrideController;

            if (fxRenderer != null) fxRenderer.enabled = true;

            // AnimatorOverrideController lazy-create (null 무음 실패 방지)
            if (_fxOverrideController == null && fxAnimator.runtimeAnimatorController != null)
            {
                // The override is created once and wraps the current controller. Later calls only
                // swap the clip.
                _fxOverrideController = new AnimatorOverrideController(fxAnimator.runtimeAnimatorController);
                fxAnimator.runtimeAnimatorController = _fxOverrideController;
            }

            // Override clip 설정 후 Animator 재생
            if (_fxOverrideController != null)
            {
                // The controller must contain a clip named "FX_Placeholder" for this override to
                // take effect.
                _fxOverrideController["FX_Placeholder"] = clip;
            }

            fxAnimator.enabled = true;
            // This restarts the FX state from time 0 on layer 0, even if the same clip is already
            // playing.
            fxAnimator.Play("FX_Placeholder", 0, 0f);
            return _fxOverrideController;
        }

        /// <summary>
        /// FX 재생 완료 콜백
        /// </summary>
        public void OnFXComplete()
        {
            if (fxAnimator != null) fxAnimator.enabled = false;
            if (fxRenderer != null) fxRenderer.enabled = false;
        }

        /// <summary>
        /// FX 강제 중단
        /// </summary>
        public void StopFX()
        {
            if (fxAnimator != null) fxAnimator.enabled = false;
            if (fxRenderer != null) fxRenderer.enabled = false;
        }

        // ==================== Animation Callbacks ====================

        private void InvokeAttackHit()
        {
            OnAttackHit?.Invoke();
            // Per-call callbacks are cleared after use, so each one fires at most once.
            _pendingAttackHitCallback?.Invoke();
            _pendingAttackHitCallback = null;
        }

        private void InvokeAttackEnd()
        {
            OnAttackEnd?.Invoke();
            _pendingAttackEndCallback?.Invoke();
            _pendingAttackEndCallback = null;
        }

        private void InvokeHitEnd()
        {
            OnHitEnd?.Invoke();
            _pendingHitEndCallback?.Invoke();
            _pendingHitEndCallback = null;
        }

        private void InvokeDeathEnd()
        {
            // Event subscribers are notified before the per-call callback.
            OnDeathEnd?.Invoke();
            _pendingDeathEndCallback?.Invoke();
            _pendingDeathEndCallback = null;
        }

        /// <summary>
        /// OnDeathEnd 중복 호출 방지
        /// </summary>
        private bool _deathEndInvoked = false;

        private Action _pendingAttackHitCallback;
        private Action _pendingAttackEndCallback;
        private Action _pendingHitEndCallback;
        private Action _pendingDeathEndCallback;

        private void SafeInvokeDeathEnd()
        {
            if (_deathEndInvoked) return;
            // The flag is set before invoking, so a call made from inside the callbacks does not
            // run them twice.
            _deathEndInvoked = true;
            InvokeDeathEnd();
        }

        private void PlayStatChangeAnimation(Transform target)
        {
            if (target == null) return;

            target.DOKill();
            // The scale is reset before punching, so repeated stat changes do not compound the
            // scale.
            target.localScale = Vector3.one;
            target.DOPunchScale(Vector3.one * 0.3f, 0.2f, 5, 1f);
        }

        /// <summary>
        /// StatsUI는 부모 Sprite를 따라가므로 위치/회전/스케일 조정 불필요
        /// LateUpdate에서 호출되지만 실제로는 자동 처리됨
        /// </summary>
        private void ApplyStatsUITransform()
        {
            // 부모 자식 관계로 자동 유지됨 - 수동 조정 불필요
            // SpritePivot 스케일 변경은 ApplySpriteNormalization에서만 처리
        }

        /// <summary>
        /// 좌우 반전
        /// </summary>
        public void SetFlipX(bool flip)
        {
            if (spriteRenderer != null)
            {
                spriteRenderer.flipX = flip;
            }
            if (shadowRenderer != null)
            {
                shadowRenderer.flipX = flip;
            }
        }

        /// <summary>
        /// 상하 반전
        /// </summary>
        public void SetFlipY(bool flip)
        {
            if (spriteRenderer != null)
            {
                spriteRenderer.flipY = flip;
            }
            if (shadowRenderer != null)
            {
                shadowRenderer.flipY = flip;
            }
        }

        /// <summary>
        /// 공격 방향 설정
        /// </summary>
        public void SetLastAttackDirection(Vector3 direction)
        {
            _lastAttackDirection = direction.normalized;
        }

        /// <summary>
        /// Sorting Order 설정
        /// </summary>
        public void SetSortingOrder(int order)
        {
            if (spriteRenderer != null)
            {
                spriteRenderer.sortingOrder = order;
            }
            if (shadowRenderer != null)
            {
                // 그림자는 스프라이트 뒤에 (-1)
                shadowRenderer.sortingOrder = order - 1;
            }

            // 스탯 UI는 체력바처럼 항상 앞쪽 레이어 사용
            if (statsUIRoot != null)
            {
                if (_statsCanvas == null)
                {
                    _statsCanvas = statsUIRoot.GetComponent<Canvas>();
                }
                if (_statsCanvas != null)
                {
                    // With overrideSorting, the stats canvas sorts on its own layer at the unit's
                    // order, so the sprite does not cover it.
                    _statsCanvas.overrideSorting = true;
                    _statsCanvas.sortingLayerName = statsUISortingLayer;
                    _statsCanvas.sortingOrder = order;
                }
            }
        }
        private Canvas _statsCanvas;

        /// <summary>
        /// Sorting Layer 이름 설정
        /// </summary>
        public void SetSortingLayer(string layerName)
        {
            if (spriteRenderer != null)
            {
                spriteRenderer.sortingLayerName = layerName;
            }
            if (shadowRenderer != null)
            {
                shadowRenderer.sortingLayerName = layerName;
            }
        }
        
        /// <summary>
        /// 은신 상태 전환 (card 은신 효과)
        /// </summary>
        public void SetStealthed(bool stealthed)
        {
            // Setting the same state again does nothing and starts no fade.
            if (_isStealthed == stealthed) return;
            _isStealthed = stealthed;
            
            float targetAlpha = stealthed ? stealthAlpha : 1f;
            
            // 본체 스프라이트 투명도
            if (spriteRenderer != null)
            {
                // DOKill also stops any hit-flash colour tween running on this renderer, so the
                // fade starts from the current colour.
                spriteRenderer.DOKill();
                spriteRenderer.DOFade(targetAlpha, stealthFadeDuration);
            }
            
            // 그림자도 함께
            if (shadowRenderer != null)
            {
                shadowRenderer.DOKill();
                // When stealthed, the shadow drops to 30% of its normal alpha. The default 0.4
                // becomes 0.12.
                float shadowTarget = stealthed ? shadowColor.a * 0.3f : shadowColor.a;
                Color c = new Color(shadowColor.r, shadowColor.g, shadowColor.b, shadowTarget);
                shadowRenderer.DOColor(c, stealthFadeDuration);
            }
            
            Debug.Log($"[UnitView] Stealth {(stealthed ? "ON" : "OFF")}: {name}");
        }
        
        /// <summary>
        /// 유닛 직접 공격 시 은신 해제
        /// </summary>
        public void BreakStealth()
        {
            if (!_isStealthed) return;
            SetStealthed(false);
        }
        
        // === Visual Polish public API ===
        
        /// <summary>어택 런지 활성화 토글</summary>
        public void SetAttackLungeEnabled(bool enabled) => enableAttackLunge = enabled;
        /// <summary>피격 넉백 활성화 토글</summary>
        public void SetHitKnockbackEnabled(bool enabled) => enableHitKnockback = enabled;
        /// <summary>피격 플래시 활성화 토글</summary>
        public void SetHitFlashEnabled(bool enabled) => enableHitFlash = enabled;
        /// <summary>피격 셰이크 활성화 토글</summary>
        public void SetHitShakeEnabled(bool enabled) => enableHitShake = enabled;
        
        /// <summary>현재 런지 상태 조회</summary>
        public bool IsAttackLungeEnabled => enableAttackLunge;
        /// <summary>현재 넉백 상태 조회</summary>
        public bool IsHitKnockbackEnabled => enableHitKnockback;
    }
}
