/*
 * Shows one player's portrait, HP number and fill bar, turn glow and targeting glow, plus DOTween
 * effects for damage and healing. SetHp clamps the new value and plays the damage effects when HP
 * drops, then updates the display either at once or by tweening a separate shown value toward the
 * target. The real HP (_currentHp) and the shown HP (_displayedHp) can differ while a tween runs,
 * and the HP colours follow the shown value, so they change as the number counts. Each tween that
 * can run again or loop is stored in a field and killed before it is replaced, and all of them are
 * killed in OnDestroy. Awake records the shake target's anchored position so every shake returns
 * there.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 플레이어 초상화 뷰
    /// 턴 표시, 체력 표시, 피격 연출 담당
    /// </summary>
    public class PlayerPortraitView : MonoBehaviour
    {
        [Header("Portrait")]
        [SerializeField] private Image portraitImage;
        [SerializeField] private Sprite defaultPortrait;
        
        [Header("HP Display")]
        [SerializeField] private TMP_Text hpText;
        [SerializeField] private Image hpFill;
        /// <summary>
        /// Upper bound for clamping and the divisor for the fill and colour ratios; SetMaxHp keeps
        /// it at least 1.
        /// </summary>
        [SerializeField] private int maxHp = 20;
        [Header("HP Colors")]
        [SerializeField] private Color hpNormalColor = Color.white;
        [SerializeField] private Color hpLowColor = new Color(1f, 0.3f, 0.3f);
        [SerializeField] private Color hpCriticalColor = new Color(1f, 0f, 0f);
        /// <summary>
        /// Ratios of shown HP to maxHp, checked as at-or-below. With maxHp 20, an HP of 5 (0.25) is
        /// critical, 10 (0.5) is low, and 11 (0.55) is normal.
        /// </summary>
        [SerializeField] private float lowHpThreshold = 0.5f;
        [SerializeField] private float criticalHpThreshold = 0.25f;
        
        [Header("Turn Indicator")]
        [SerializeField] private GameObject turnIndicator;
        [SerializeField] private Image turnGlowImage;
        [SerializeField] private Image borderImage;
        [SerializeField] private Color myTurnGlowColor = new Color(0.4f, 1f, 0.5f, 0.8f);
        [SerializeField] private Color enemyTurnGlowColor = new Color(0.5f, 0.5f, 0.5f, 0.3f);
        [Header("Turn Glow Animation")]
        [SerializeField] private bool usePulseAnimation = true;
        [SerializeField] private float pulseDuration = 0.8f;
        [SerializeField] private float pulseMinAlpha = 0.4f;
        [SerializeField] private float pulseMaxAlpha = 1f;
        
        [Header("Damage Shake Effect")]
        [SerializeField] private RectTransform shakeTarget;
        [SerializeField] private float shakeDuration = 0.4f;
        [SerializeField] private float shakeStrength = 15f;
        [SerializeField] private int shakeVibrato = 20;
        [SerializeField] private float shakeRandomness = 90f;
        
        [SerializeField] private Image flashOverlay;
        [Header("Damage Flash Effect")]
        [SerializeField] private bool useFlashEffect = true;
        [SerializeField] private Color flashColor = new Color(1f, 0f, 0f, 0.5f);
        [SerializeField] private float flashDuration = 0.15f;
        [SerializeField] private int flashCount = 2;
        
        [Header("Damage Punch Scale")]
        [SerializeField] private bool usePunchScale = true;
        [SerializeField] private float punchStrength = 0.1f;
        [SerializeField] private float punchDuration = 0.2f;
        
        [Header("Spell Targeting")]
        [SerializeField] private Image targetableGlow;
        [SerializeField] private Color targetableColor = new Color(1f, 0.3f, 0.3f, 0.6f);

        [Header("HP Change Animation")]
        [SerializeField] private bool animateHpChange = true;
        [SerializeField] private float hpChangeDuration = 0.3f;
        
        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip damageSound;
        [SerializeField] private AudioClip lowHpSound;
        
        /// <summary>
        /// The logical HP, always clamped to the range 0 to maxHp.
        /// </summary>
        private int _currentHp;
        /// <summary>
        /// The value the HP text and bar show right now, which the HP tween moves toward
        /// _currentHp.
        /// </summary>
        private int _displayedHp;
        private bool _isMyTurn;
        private Tween _turnGlowTween;
        private Tween _shakeTween;
        private Tween _flashTween;
        private Tween _hpTween;
        private Sequence _damageSequence;
        private Tween _targetableTween;
        /// <summary>
        /// Rest position for the shake, read once in Awake, so moving the target later leaves
        /// shakes snapping back to the old spot.
        /// </summary>
        private Vector2 _originalPosition;
        
        /// <summary>
        /// 현재 HP
        /// </summary>
        public int CurrentHp => _currentHp;
        
        /// <summary>
        /// 내 턴 여부
        /// </summary>
        public bool IsMyTurn => _isMyTurn;
        
        private void Awake()
        {
            // 원래 위치 저장
            if (shakeTarget == null)
            {
                // With no target assigned, this object's own RectTransform is shaken and punched.
                shakeTarget = GetComponent<RectTransform>();
            }
            
            if (shakeTarget != null)
            {
                _originalPosition = shakeTarget.anchoredPosition;
            }
            
            // 초기 포트레이트 설정
            if (portraitImage != null && defaultPortrait != null)
            {
                portraitImage.sprite = defaultPortrait;
            }
            
            // 플래시 오버레이 초기 상태
            if (flashOverlay != null)
            {
                var color = flashOverlay.color;
                color.a = 0f;
                flashOverlay.color = color;
            }
            
            // 초기 HP
            _currentHp = maxHp;
            _displayedHp = maxHp;
            // Sets the full-HP text, fill and colour at once, with no tween.
            UpdateHpDisplay(maxHp, false);
        }
        
        private void OnDestroy()
        {
            KillAllTweens();
        }
        
        /// <summary>
        /// HP 설정 (피격 연출 포함)
        /// </summary>
        public void SetHp(int hp, bool animate = true)
        {
            int previousHp = _currentHp;
            // Example with maxHp 20: an input of 25 becomes 20 and plays no damage effect, while
            // going from 20 to an input of -3 becomes 0 with damage 20.
            _currentHp = Mathf.Clamp(hp, 0, maxHp);
            
            // 피격 시 연출
            if (_currentHp < previousHp)
            {
                int damage = previousHp - _currentHp;
                // This runs before the display update, so the low-HP check inside already sees the
                // new HP while the text still shows the old value.
                PlayDamageEffect(damage);
            }
            
            UpdateHpDisplay(_currentHp, animate);
        }
        
        /// <summary>
        /// 최대 HP 설정
        /// </summary>
        public void SetMaxHp(int max)
        {
            maxHp = Mathf.Max(1, max);
            // Lowering the maximum below current HP pulls HP down without playing damage effects,
            // and the display then jumps to the new values.
            _currentHp = Mathf.Min(_currentHp, maxHp);
            UpdateHpDisplay(_currentHp, false);
        }
        
        /// <summary>
        /// HP 즉시 설정 (애니메이션 없이)
        /// </summary>
        public void SetHpImmediate(int hp)
        {
            // Unlike SetHp, this plays no damage effect even when HP drops, and it ignores
            // animateHpChange.
            _currentHp = Mathf.Clamp(hp, 0, maxHp);
            _displayedHp = _currentHp;
            
            _hpTween?.Kill();
            
            if (hpText != null)
            {
                hpText.text = _currentHp.ToString();
            }
            
            if (hpFill != null)
            {
                hpFill.fillAmount = (float)_currentHp / maxHp;
            }
            
            UpdateHpColor();
        }
        
        /// <summary>
        /// 내 턴 상태 설정
        /// </summary>
        public void SetMyTurn(bool isMyTurn)
        {
            _isMyTurn = isMyTurn;
            // Can be called again with the same value to restart the glow from its base colour.
            UpdateTurnIndicator();
        }
        
        /// <summary>
        /// 초상화 변경
        /// </summary>
        public void SetPortrait(Sprite portrait)
        {
            if (portraitImage != null)
            {
                // A null sprite falls back to the default portrait.
                portraitImage.sprite = portrait ?? defaultPortrait;
            }
        }
        
        /// <summary>
        /// 피격 연출 재생
        /// </summary>
        public void PlayDamageEffect(int damage = 0)
        {
            // The previous damage sequence is killed and replaced. The shake, flash and punch
            // below start as their own tweens and do not go through this sequence.
            _damageSequence?.Kill();
            _damageSequence = DOTween.Sequence();
            
            // 흔들림
            PlayShake();
            
            // 플래시
            if (useFlashEffect)
            {
                PlayFlash();
            }
            
            // 펀치 스케일
            if (usePunchScale)
            {
                PlayPunchScale();
            }
            
            // 사운드
            PlayDamageSound();
            
            // 저체력 경고
            if ((float)_currentHp / maxHp <= criticalHpThreshold)
            {
                PlayLowHpWarning();
            }
            
            Debug.Log($"[PlayerPortraitView] Damage effect played: damage={damage}, hp={_currentHp}/{maxHp}");
        }
        
        /// <summary>
        /// 힐 연출 재생
        /// </summary>
        public void PlayHealEffect(int amount = 0)
        {
            if (shakeTarget != null)
            {
                // This punch is not stored, so KillAllTweens does not stop it.
                shakeTarget.DOPunchScale(Vector3.one * 0.08f, 0.3f, 5, 1f);
            }
            
            Debug.Log($"[PlayerPortraitView] Heal effect played: amount={amount}");
        }
        
        /// <summary>
        /// 타겟 가능 표시 (주문 타겟팅용)
        /// </summary>
        public void SetTargetable(bool targetable)
        {
            if (targetableGlow == null)
            {
                return;
            }
            
            // The old pulse is killed first, so turning targeting on twice does not stack two
            // loops.
            _targetableTween?.Kill();
            
            if (targetable)
            {
                targetableGlow.gameObject.SetActive(true);
                targetableGlow.color = targetableColor;
                
                // 깜빡이는 펄스 애니메이션
                _targetableTween = targetableGlow.DOFade(0.3f, 0.5f)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
            }
            else
            {
                targetableGlow.gameObject.SetActive(false);
            }
        }
        
        #region Private Methods
        
        private void UpdateHpDisplay(int targetHp, bool animate)
        {
            // Either a call-site request or the inspector switch turns off animation, and both
            // paths kill any running tween so it cannot overwrite the final value.
            if (!animate || !animateHpChange)
            {
                _hpTween?.Kill();
                _displayedHp = targetHp;
                if (hpText != null) hpText.text = targetHp.ToString();
                if (hpFill != null) hpFill.fillAmount = (float)targetHp / maxHp;
                UpdateHpColor();
                return;
            }
            
            _hpTween?.Kill();
            
            // Starts from the shown value, so an interrupted change carries on from the number on
            // screen. Example: 20 to 14 counts down through whole numbers over 0.3 seconds, easing
            // out, and updates text, fill and colour at each step.
            _hpTween = DOTween.To(
                () => _displayedHp,
                x =>
                {
                    _displayedHp = x;
                    if (hpText != null) hpText.text = x.ToString();
                    if (hpFill != null) hpFill.fillAmount = (float)x / maxHp;
                    UpdateHpColor();
                },
                targetHp,
                hpChangeDuration
            ).SetEase(Ease.OutQuad);
        }
        
        private void UpdateHpColor()
        {
            if (hpText == null) return;
            
            // With maxHp 20 and a shown HP of 5, the ratio is 0.25, which meets the critical
            // threshold and picks the critical colour.
            float hpRatio = (float)_displayedHp / maxHp;
            Color color;
            
            if (hpRatio <= criticalHpThreshold)
                color = hpCriticalColor;
            else if (hpRatio <= lowHpThreshold)
                color = hpLowColor;
            else
                color = hpNormalColor;
            
            hpText.color = color;
            
            // HP 바 색상도 동기화
            if (hpFill != null)
            {
                hpFill.color = color;
            }
        }
        
        private void UpdateTurnIndicator()
        {
            // Killing the old pulse before resetting the colour brings the alpha back to the base
            // glow colour's value.
            _turnGlowTween?.Kill();
            
            if (turnIndicator != null)
            {
                // The indicator is shown on both turns, and only the colour and pulse tell the two
                // apart.
                turnIndicator.SetActive(true);
            }
            
            if (turnGlowImage != null)
            {
                Color glowColor = _isMyTurn ? myTurnGlowColor : enemyTurnGlowColor;
                turnGlowImage.color = glowColor;
                
                if (_isMyTurn && usePulseAnimation)
                {
                    // On the player's turn the alpha swings between the glow colour's 0.8 and
                    // pulseMinAlpha over pulseDuration. On the enemy turn the glow stays static.
                    _turnGlowTween = turnGlowImage.DOFade(pulseMinAlpha, pulseDuration)
                        .SetLoops(-1, LoopType.Yoyo)
                        .SetEase(Ease.InOutSine);
                }
            }
            
            if (borderImage != null)
            {
                borderImage.color = _isMyTurn ? myTurnGlowColor : enemyTurnGlowColor;
            }
        }
        
        private void PlayShake()
        {
            if (shakeTarget == null) return;
            
            _shakeTween?.Kill();
            // Snapping back before a new shake keeps an interrupted shake from leaving an offset
            // that the next shake would build on.
            shakeTarget.anchoredPosition = _originalPosition;
            
            _shakeTween = shakeTarget.DOShakeAnchorPos(
                shakeDuration, 
                shakeStrength, 
                shakeVibrato, 
                shakeRandomness
            ).OnComplete(() =>
            {
                shakeTarget.anchoredPosition = _originalPosition;
            });
        }
        
        private void PlayFlash()
        {
            if (flashOverlay == null) return;
            
            _flashTween?.Kill();
            
            Sequence flashSeq = DOTween.Sequence();
            
            // Each pulse fades in and then out, each half taking half of flashDuration. With a
            // count of 2 and 0.15 seconds the flash lasts 0.3 seconds, and a count of 0 gives an
            // empty sequence.
            for (int i = 0; i < flashCount; i++)
            {
                // 플래시 인
                flashSeq.Append(flashOverlay.DOColor(flashColor, flashDuration * 0.5f));
                // 플래시 아웃
                flashSeq.Append(flashOverlay.DOColor(
                    new Color(flashColor.r, flashColor.g, flashColor.b, 0f), 
                    flashDuration * 0.5f
                ));
            }
            
            _flashTween = flashSeq;
        }
        
        private void PlayPunchScale()
        {
            if (shakeTarget == null) return;
            
            // Grows the target by punchStrength and springs back with 10 vibrations. This tween is
            // not stored in a field.
            shakeTarget.DOPunchScale(Vector3.one * punchStrength, punchDuration, 10, 1f);
        }
        
        private void PlayDamageSound()
        {
            if (audioSource == null || damageSound == null) return;
            
            audioSource.PlayOneShot(damageSound);
        }
        
        private void PlayLowHpWarning()
        {
            if (audioSource != null && lowHpSound != null)
            {
                audioSource.PlayOneShot(lowHpSound);
            }
            
            // HP 텍스트 펀치 스케일
            if (hpText != null)
            {
                // A one-off bounce on the HP text that is not tracked in a field.
                hpText.transform.DOPunchScale(Vector3.one * 0.2f, 0.3f, 5, 1f);
            }
        }
        
        private void KillAllTweens()
        {
            // Called from OnDestroy so no stored tween keeps writing to destroyed UI objects.
            _turnGlowTween?.Kill();
            _shakeTween?.Kill();
            _flashTween?.Kill();
            _hpTween?.Kill();
            _damageSequence?.Kill();
            _targetableTween?.Kill();
        }
        
        #endregion
    }
}
