/*
 * Shows the time left in a turn in one of two layouts, chosen when Initialize reads
 * Net.MatchContext.IsSpeedMode. Normal mode uses a single bar that appears only near the end of
 * the turn; speed mode uses a pair of bars, one per player, that stay on screen. The caller calls
 * Initialize at the start of each turn, passes the remaining seconds to UpdateTime, and may call
 * SetMyTurn or Hide. Both layouts share _isVisible, _isBlinking and one blink tween, so at most
 * one bar blinks at a time. Tweens are killed on Hide and when the component is disabled.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 턴 타이머 UI
    /// - 일반 모드: 15초 이하 표시, 5초 이하 점멸/위험 색상
    /// - 스피드 모드: 듀얼 타이머 (상대/나)
    /// </summary>
    public class TurnTimerView : MonoBehaviour
    {
        // ========== Normal Mode UI Elements ==========
        [Header("Normal Mode UI")]
        [SerializeField] private Image fillBar;
        [SerializeField] private TMP_Text timeText;
        [SerializeField] private GameObject container;

        // ========== Speed Mode UI Elements ==========
        [Header("Speed Mode - Dual Timer")]
        [SerializeField] private GameObject speedTimerContainer;

        [Header("Speed Mode - My Timer")]
        [SerializeField] private Image myFillBar;
        [SerializeField] private TMP_Text myTimeText;
        [SerializeField] private TMP_Text myLabel;

        [Header("Speed Mode - Enemy Timer")]
        [SerializeField] private Image enemyFillBar;
        [SerializeField] private TMP_Text enemyTimeText;
        [SerializeField] private TMP_Text enemyLabel;

        // ========== Colors ==========
        [Header("Colors")]
        [SerializeField] private Color warningColor = new Color(1f, 0.8f, 0f);
        [SerializeField] private Color criticalColor = new Color(1f, 0.2f, 0.2f);

        // ========== Normal Mode Settings ==========
        [Header("Normal Mode Thresholds")]
        [SerializeField] private float showThreshold = 15f;
        /// <summary>
        /// At or below this value, colors turn critical in both modes, and the player's own bar
        /// blinks.
        /// </summary>
        [SerializeField] private float criticalThreshold = 5f;

        // ========== Animation Settings ==========
        [Header("Animation")]
        [SerializeField] private float blinkInterval = 0.5f;
        [SerializeField] private float appearDuration = 0.3f;

        private float _maxTime;
        private float _currentTime;
        private bool _isBlinking;
        private bool _isVisible;
        /// <summary>
        /// Decides which side of the speed layout shows the time, and whether blinking is allowed.
        /// </summary>
        private bool _isMyTurn;

        // 스피드 모드 설정
        private bool _isSpeedMode;
        [Header("Speed Mode Colors")]
        [SerializeField] private Color speedActiveColor = new Color(0.3f, 0.85f, 1f);
        [SerializeField] private Color speedInactiveColor = new Color(0.4f, 0.4f, 0.4f);
        [SerializeField] private Color speedCriticalColor = new Color(1f, 0.25f, 0.25f);
        [SerializeField] private Color speedEnemyActiveColor = new Color(1f, 0.5f, 0.2f);

        private Tween _blinkTween;
        private Tween _appearTween;

        private void Awake()
        {
            // 초기에는 숨김
            if (container != null) container.SetActive(false);
            if (speedTimerContainer != null) speedTimerContainer.SetActive(false);
            _isVisible = false;
        }

        private void OnDisable()
        {
            // Kills tweens so they do not keep running on the disabled object.
            StopAllTweens();
        }

        /// <summary>
        /// 타이머 시작 (MatchContext.IsSpeedMode에 따라 자동 분기)
        /// </summary>
        public void Initialize(float maxTime, bool isMyTurn)
        {
            // Clamped to at least 1 second, so Initialize(0, true) behaves as a 1-second turn and
            // fill ratios have a positive divisor.
            _maxTime = Mathf.Max(1f, maxTime);
            _currentTime = _maxTime;
            _isMyTurn = isMyTurn;
            // The mode is read once per Initialize; UpdateTime keeps using it until the next
            // Initialize.
            _isSpeedMode = Net.MatchContext.IsSpeedMode;

            if (_isSpeedMode)
            {
                InitializeSpeedMode(isMyTurn);
            }
            else
            {
                // Normal mode stays hidden here and is shown by the first UpdateTime that falls
                // under showThreshold.
                HideNormalImmediate();
                StopBlinking();
            }
        }

        /// <summary>
        /// 남은 시간 업데이트
        /// </summary>
        public void UpdateTime(float remainingTime)
        {
            // Negative values are clamped to 0, and 0 hides the normal bar.
            _currentTime = Mathf.Max(0f, remainingTime);

            if (_isSpeedMode)
            {
                UpdateSpeedMode();
            }
            else
            {
                UpdateNormalMode();
            }
        }

        /// <summary>
        /// 타이머 숨기기
        /// </summary>
        public void Hide()
        {
            HideNormalImmediate();
            HideSpeedMode();
            StopAllTweens();
        }

        /// <summary>
        /// 내 턴 여부 변경 (내 턴이 아니면 점멸 중지)
        /// </summary>
        public void SetMyTurn(bool isMyTurn)
        {
            _isMyTurn = isMyTurn;
            if (!_isMyTurn)
            {
                // Only blinking is affected here; speed-mode label colors are set only in
                // Initialize.
                StopBlinking();
            }
        }

        #region Normal Mode

        private void UpdateNormalMode()
        {
            // Exactly 0 counts as out of range, so the bar disappears when time runs out. With the
            // defaults, 12.0 shows fill 0.8 and text "12", while 16 keeps the bar hidden.
            if (_currentTime <= showThreshold && _currentTime > 0f)
            {
                if (!_isVisible)
                {
                    ShowNormalWithAnimation();
                }

                UpdateNormalVisual();

                // Blinking needs both the player's turn and critical time; in every other shown
                // state, a running blink is stopped.
                if (_isMyTurn && _currentTime <= criticalThreshold)
                {
                    if (!_isBlinking) StartBlinking();
                }
                else
                {
                    if (_isBlinking) StopBlinking();
                }
            }
            else
            {
                if (_isVisible)
                {
                    HideNormalImmediate();
                }
            }
        }

        private void UpdateNormalVisual()
        {
            if (fillBar != null)
            {
                // Because fill is relative to showThreshold, a 10-second turn first shows the bar
                // at 10/15, about 0.67, instead of full.
                float fillAmount = showThreshold > 0f ? _currentTime / showThreshold : 0f;
                fillBar.fillAmount = fillAmount;
                fillBar.color = GetNormalTimeColor();
            }

            if (timeText != null)
            {
                // Rounded up, so the text never reads 0 while time remains: 4.2 shows "5" and 0.3
                // shows "1".
                timeText.text = Mathf.CeilToInt(_currentTime).ToString();
                timeText.color = GetNormalTimeColor();
            }
        }

        private Color GetNormalTimeColor()
        {
            // Only two colors are needed, because the bar is hidden above showThreshold.
            return _currentTime <= criticalThreshold ? criticalColor : warningColor;
        }

        private void ShowNormalWithAnimation()
        {
            if (_isVisible)
            {
                return;
            }

            _isVisible = true;

            if (container != null)
            {
                container.SetActive(true);
                // Scaling from zero to one with OutBack overshoots slightly on appear. The
                // previous appear tween is killed first so two tweens do not fight over the scale.
                container.transform.localScale = Vector3.zero;
                _appearTween?.Kill();
                _appearTween = container.transform.DOScale(Vector3.one, appearDuration).SetEase(Ease.OutBack);
            }
        }

        private void HideNormalImmediate()
        {
            // Returns early only when the view is already hidden and the container is inactive. A
            // null container always goes through, so the flag and blinking are still reset.
            if (!_isVisible && container != null && !container.activeSelf)
            {
                return;
            }

            _isVisible = false;

            _appearTween?.Kill();

            if (container != null)
            {
                container.SetActive(false);
            }

            StopBlinking();
        }

        #endregion

        #region Speed Mode

        private void InitializeSpeedMode(bool isMyTurn)
        {
            // 일반 모드 UI 숨기기
            if (container != null) container.SetActive(false);

            // 스피드 모드 UI 표시
            if (speedTimerContainer != null)
            {
                speedTimerContainer.SetActive(true);
                // _isVisible is shared with normal mode, and here it only gates setting the scale
                // to one on the first show.
                if (!_isVisible)
                {
                    _isVisible = true;
                    speedTimerContainer.transform.localScale = Vector3.one;
                }
            }

            // 라벨 설정 + 항상 표시
            if (myLabel != null) myLabel.text = Loc.GetOr("timer.my", "MY");
            if (enemyLabel != null) enemyLabel.text = Loc.GetOr("timer.enemy", "ENEMY");

            RefreshSpeedTimerStates(isMyTurn);

            // 채우기 바 초기화
            if (myFillBar != null)
            {
                // The active side starts full and the other side empty, before any UpdateTime
                // arrives.
                myFillBar.fillAmount = isMyTurn ? 1f : 0f;
            }
            if (enemyFillBar != null)
            {
                enemyFillBar.fillAmount = isMyTurn ? 0f : 1f;
            }

            // 시간 텍스트 초기화
            string maxTimeStr = Mathf.CeilToInt(_maxTime).ToString();
            if (isMyTurn)
            {
                if (myTimeText != null) myTimeText.text = maxTimeStr;
                if (enemyTimeText != null) enemyTimeText.text = "";
            }
            else
            {
                if (enemyTimeText != null) enemyTimeText.text = maxTimeStr;
                if (myTimeText != null) myTimeText.text = "";
            }
        }

        private void UpdateSpeedMode()
        {
            int displayTime = Mathf.CeilToInt(_currentTime);
            // Unlike normal mode, fill here is measured against the full turn. With a 30-second
            // turn, 4.5 seconds gives fill 0.15, text "5" and the critical color.
            float fillAmount = _maxTime > 0f ? _currentTime / _maxTime : 0f;
            bool isCritical = _currentTime <= criticalThreshold;

            if (_isMyTurn)
            {
                if (myFillBar != null)
                {
                    myFillBar.fillAmount = fillAmount;
                    myFillBar.color = isCritical ? speedCriticalColor : speedActiveColor;
                }
                if (myTimeText != null)
                {
                    myTimeText.text = displayTime.ToString();
                    myTimeText.color = isCritical ? speedCriticalColor : Color.white;
                }

                // 상대 타이머 비우기
                if (enemyFillBar != null) enemyFillBar.fillAmount = 0f;
                if (enemyTimeText != null) enemyTimeText.text = "";

                // 위험 시 깜빡임
                if (isCritical && !_isBlinking)
                    StartSpeedBlink(myFillBar);
                else if (!isCritical && _isBlinking)
                    StopBlinking();
            }
            else
            {
                if (enemyFillBar != null)
                {
                    enemyFillBar.fillAmount = fillAmount;
                    enemyFillBar.color = isCritical ? speedCriticalColor : speedEnemyActiveColor;
                }
                if (enemyTimeText != null)
                {
                    enemyTimeText.text = displayTime.ToString();
                    enemyTimeText.color = isCritical ? speedCriticalColor : Color.white;
                }

                // 내 타이머 비우기
                if (myFillBar != null) myFillBar.fillAmount = 0f;
                if (myTimeText != null) myTimeText.text = "";

                // The opponent's bar never blinks, and any blink left over from the player's side
                // is stopped here.
                StopBlinking();
            }
        }

        private void RefreshSpeedTimerStates(bool isMyTurn)
        {
            // 스피드 모드는 항상 두 타이머가 보이고, 현재 차례 쪽이 강조된다.
            if (myLabel != null)
            {
                // The side whose turn it is gets a white label; the other side gets the inactive
                // grey.
                myLabel.color = isMyTurn ? Color.white : speedInactiveColor;
            }
            if (enemyLabel != null)
            {
                enemyLabel.color = isMyTurn ? speedInactiveColor : Color.white;
            }
        }

        private void HideSpeedMode()
        {
            _isVisible = false;
            if (speedTimerContainer != null) speedTimerContainer.SetActive(false);
        }

        #endregion

        #region Animation

        private void StartBlinking()
        {
            // The guard keeps a second call from stacking another endless loop on the same bar.
            if (_isBlinking) return;
            _isBlinking = true;

            // 일반 모드 블링크
            if (fillBar != null)
            {
                // Endless Yoyo loop: the bar fades to 0.3 alpha and back until StopBlinking or
                // StopAllTweens kills it.
                _blinkTween = fillBar.DOFade(0.3f, blinkInterval)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
            }
        }

        private void StartSpeedBlink(Image targetBar)
        {
            if (_isBlinking) return;
            _isBlinking = true;

            if (targetBar != null)
            {
                _blinkTween = targetBar.DOFade(0.3f, blinkInterval)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
            }
        }

        private void StopBlinking()
        {
            if (!_isBlinking) return;
            _isBlinking = false;

            // Killing the tween leaves the alpha wherever the fade was, so it is set back to 1 on
            // both bars that can blink.
            _blinkTween?.Kill();
            _blinkTween = null;

            // 원래 알파 복원
            if (fillBar != null)
            {
                Color c = fillBar.color;
                c.a = 1f;
                fillBar.color = c;
            }
            if (myFillBar != null)
            {
                Color c = myFillBar.color;
                c.a = 1f;
                myFillBar.color = c;
            }
        }

        private void StopAllTweens()
        {
            _blinkTween?.Kill();
            _blinkTween = null;
            _appearTween?.Kill();
            _appearTween = null;
            // Clearing the flag lets the next critical update start a new blink; bar alpha is left
            // as it is here.
            _isBlinking = false;
        }

        #endregion
    }
}
