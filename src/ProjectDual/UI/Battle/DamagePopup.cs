/*
 * Shows a floating number or word that punches in scale, rises by riseHeight and fades over
 * duration seconds, then destroys its own GameObject. Each Show method sets the text, color and
 * font size and calls PlayAnimation, which replaces any sequence already running. CreateDynamic
 * builds a popup and its TextMeshPro child in code. A Show method must still be called to animate
 * it, and until one is called the object is not destroyed. LateUpdate keeps the popup turned the
 * same way as the main camera so the text stays readable.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 데미지 팝업 연출
    /// 공격 명중 시 데미지 수치를 표시하고 위로 떠오르며 사라짐
    /// </summary>
    public class DamagePopup : MonoBehaviour
    {
        [Header("Text")]
        [SerializeField] private TMP_Text popupText;

        [Header("Animation Settings")]
        [SerializeField] private float riseHeight = 1.2f;
        [SerializeField] private float duration = 0.8f;
        /// <summary>
        /// The fade lasts duration minus fadeDelay, which is 0.8 − 0.3 = 0.5 s with the defaults.
        /// </summary>
        [SerializeField] private float fadeDelay = 0.3f;
        [SerializeField] private Ease riseEase = Ease.OutQuad;
        [SerializeField] private Ease fadeEase = Ease.InQuad;

        [Header("Scale Punch")]
        [SerializeField] private bool usePunchScale = true;
        [SerializeField] private float punchStrength = 0.3f;
        [SerializeField] private float punchDuration = 0.15f;

        [Header("Colors")]
        [SerializeField] private Color damageColor = new Color(1f, 0.2f, 0.2f, 1f);
        [SerializeField] private Color healColor = new Color(0.2f, 1f, 0.2f, 1f);
        [SerializeField] private Color criticalColor = new Color(1f, 0.8f, 0f, 1f);
        [SerializeField] private Color missColor = new Color(0.7f, 0.7f, 0.7f, 1f);

        [Header("Font Sizes")]
        [SerializeField] private float normalFontSize = 36f;
        [SerializeField] private float criticalFontSize = 48f;

        private Sequence _animSequence;
        private Canvas _canvas;
        private Camera _mainCamera;

        private void Awake()
        {
            if (popupText == null)
            {
                popupText = GetComponentInChildren<TMP_Text>();
            }

            _canvas = GetComponentInParent<Canvas>();
            // Cached once; if there is no main camera at Awake, the popup is never billboarded.
            _mainCamera = Camera.main;
        }

        private void OnDestroy()
        {
            _animSequence?.Kill();
        }

        /// <summary>
        /// Copies the camera's forward and up axes rather than aiming at the camera's position, so
        /// all popups face the same way as the view; doing it in LateUpdate applies it after the
        /// frame's Update movement.
        /// </summary>
        private void LateUpdate()
        {
            // 빌보드: 카메라를 항상 바라보도록 회전
            if (_mainCamera != null)
            {
                transform.rotation = Quaternion.LookRotation(
                    _mainCamera.transform.forward,
                    _mainCamera.transform.up
                );
            }
        }

        /// <summary>
        /// 데미지 팝업 표시
        /// </summary>
        public void ShowDamage(int damage, bool isCritical = false)
        {
            // Without a text component nothing plays, so this class never destroys the object.
            if (popupText == null) return;

            // For example, damage 12 with isCritical gives "-12" in criticalColor at size 48.
            popupText.text = $"-{damage}";
            popupText.color = isCritical ? criticalColor : damageColor;
            popupText.fontSize = isCritical ? criticalFontSize : normalFontSize;

            PlayAnimation();
        }

        /// <summary>
        /// 회복 팝업 표시
        /// </summary>
        public void ShowHeal(int amount)
        {
            if (popupText == null) return;

            popupText.text = $"+{amount}";
            popupText.color = healColor;
            popupText.fontSize = normalFontSize;

            PlayAnimation();
        }

        /// <summary>
        /// 미스 팝업 표시
        /// </summary>
        public void ShowMiss()
        {
            if (popupText == null) return;

            popupText.text = "MISS";
            popupText.color = missColor;
            // With the default size, 0.8 × 36 gives 28.8.
            popupText.fontSize = normalFontSize * 0.8f;

            PlayAnimation();
        }

        /// <summary>
        /// 커스텀 팝업 표시
        /// </summary>
        public void ShowCustom(string text, Color color)
        {
            if (popupText == null) return;

            popupText.text = text;
            popupText.color = color;
            popupText.fontSize = normalFontSize;

            PlayAnimation();
        }

        /// <summary>
        /// 월드 공간에서 팝업 생성
        /// </summary>
        public static DamagePopup CreateDynamic(Vector3 worldPosition, Transform parent = null)
        {
            var popupObj = new GameObject("DamagePopup");
            popupObj.transform.position = worldPosition;

            if (parent != null)
            {
                popupObj.transform.SetParent(parent, true);
            }

            // AddComponent runs Awake now, before the text child exists, so Awake finds no
            // TMP_Text and popupText is assigned further down instead.
            var popup = popupObj.AddComponent<DamagePopup>();

            // TMP Text 생성
            var textObj = new GameObject("Text");
            textObj.transform.SetParent(popupObj.transform, false);
            var tmpText = textObj.AddComponent<TextMeshPro>();
            tmpText.alignment = TextAlignmentOptions.Center;
            tmpText.fontSize = popup.normalFontSize;
            tmpText.fontStyle = FontStyles.Bold;
            // With no wrapping and Overflow mode, longer text runs past the 200 × 100 rect instead
            // of breaking or being clipped.
            tmpText.enableWordWrapping = false;
            tmpText.overflowMode = TextOverflowModes.Overflow;

            var rectTransform = tmpText.rectTransform;
            rectTransform.sizeDelta = new Vector2(200f, 100f);
            rectTransform.localPosition = Vector3.zero;

            popup.popupText = tmpText;

            return popup;
        }

        private void PlayAnimation()
        {
            // A second Show on the same popup restarts from the current position rather than
            // stacking sequences.
            _animSequence?.Kill();

            Vector3 targetPosition = transform.position + Vector3.up * riseHeight;

            // 초기 알파 설정
            if (popupText != null)
            {
                // Alpha goes back to 1 because an earlier, killed run may have faded it.
                Color c = popupText.color;
                c.a = 1f;
                popupText.color = c;
            }

            _animSequence = DOTween.Sequence();

            // 스케일 펀치 (시작 시)
            if (usePunchScale)
            {
                // Scale is reset first so a punch interrupted earlier does not become the new base
                // scale.
                transform.localScale = Vector3.one;
                // The punch starts at 0, and the rise joined after it also starts at 0, with or
                // without the punch.
                _animSequence.Append(
                    transform.DOPunchScale(Vector3.one * punchStrength, punchDuration, 5, 1f)
                );
            }

            // 상승 애니메이션
            _animSequence.Join(
                transform.DOMoveY(targetPosition.y, duration)
                    .SetEase(riseEase)
            );

            // 페이드 아웃
            if (popupText != null)
            {
                // Joined, so the fade runs alongside the rise rather than after it.
                _animSequence.Join(
                    popupText.DOFade(0f, duration - fadeDelay)
                        .SetDelay(fadeDelay)
                        .SetEase(fadeEase)
                );
            }

            // 완료 시 파괴
            _animSequence.OnComplete(() =>
            {
                // Destroying the GameObject ends the popup; OnDestroy then kills the finished
                // sequence.
                Destroy(gameObject);
            });
        }
    }
}
