/*
 * Shows one floating world-space number for a stat change, then removes itself. A popup comes from
 * Create, which clones a prefab, or from CreateDynamic, which builds the object and its
 * TextMeshPro child in code. The caller then calls ShowStat or one of its wrappers, and may call
 * ApplyHorizontalOffset when several popups appear together. ShowStat sets the text, color and
 * size, then starts a DOTween sequence that punches the scale, rises and fades, and destroys the
 * GameObject when it completes, so each popup is single-use. LateUpdate turns it with the camera
 * every frame.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 월드 스페이스 스탯 팝업 (상단 전체 형식)
    /// ATK/HP 버프, 데미지, 힐 정보를 표시하며 위로 올라가면서 페이드 아웃.
    /// 캔버스 없이 단일 TMP 텍스트로 구성.
    /// </summary>
    public class StatPopup : MonoBehaviour
    {
        [Header("Text")]
        [SerializeField] private TMP_Text popupText;

        [Header("Icons (Optional)")]
        [Tooltip("ATK 아이콘 (선택)")]
        [SerializeField] private Sprite atkIcon;
        [Tooltip("HP 아이콘 (선택)")]
        [SerializeField] private Sprite hpIcon;

        [Header("Animation Settings")]
        [SerializeField] private float riseHeight = 0.8f;
        [SerializeField] private float duration = 0.7f;
        /// <summary>
        /// The fade runs for duration minus fadeDelay and starts after fadeDelay. With the defaults
        /// it starts at 0.25s, lasts 0.45s and ends with the rise at 0.7s.
        /// </summary>
        [SerializeField] private float fadeDelay = 0.25f;
        [SerializeField] private Ease riseEase = Ease.OutQuad;
        [SerializeField] private Ease fadeEase = Ease.InQuad;

        [Header("Scale Punch")]
        [SerializeField] private bool usePunchScale = true;
        [SerializeField] private float punchStrength = 0.25f;
        [SerializeField] private float punchDuration = 0.12f;

        [Header("Horizontal Spread")]
        [Tooltip("여러 팝업이 동시 생성될 때 좌우로 퍼지는 정도")]
        [SerializeField] private float horizontalSpread = 0.3f;

        [Header("Colors")]
        [SerializeField] private Color atkBuffColor = new Color(1f, 0.85f, 0.2f, 1f);
        [SerializeField] private Color atkDebuffColor = new Color(1f, 0.5f, 0.2f, 1f);
        [SerializeField] private Color hpBuffColor = new Color(0.2f, 1f, 0.4f, 1f);
        [SerializeField] private Color hpDamageColor = new Color(1f, 0.2f, 0.2f, 1f);
        [SerializeField] private Color hpHealColor = new Color(0.4f, 1f, 0.6f, 1f);

        [Header("Font Settings")]
        [SerializeField] private float fontSize = 28f;
        [SerializeField] private float largeFontSize = 36f;

        /// <summary>
        /// Holds the running sequence so that a repeated ShowStat, or destruction of the popup, can
        /// kill it before it touches this object again.
        /// </summary>
        private Sequence _animSequence;
        private Camera _mainCamera;

        private void Awake()
        {
            if (popupText == null)
            {
                popupText = GetComponentInChildren<TMP_Text>();
            }

            // Cached once here; if no main camera exists at this point, the popup is never turned
            // toward the view.
            _mainCamera = Camera.main;
        }

        private void OnDestroy()
        {
            _animSequence?.Kill();
        }

        private void LateUpdate()
        {
            // 항상 카메라를 향하도록 빌보드 처리
            if (_mainCamera != null)
            {
                // Copies the camera's forward and up vectors instead of looking at the camera's
                // position, so every popup lies parallel to the screen wherever it is placed.
                transform.rotation = Quaternion.LookRotation(_mainCamera.transform.forward, _mainCamera.transform.up);
            }
        }

        #region Public API

        /// <summary>
        /// ATK 버프 팝업 (+N ATK)
        /// </summary>
        public void ShowAtkBuff(int amount)
        {
            ShowStat(StatPopupType.AtkBuff, amount, "ATK");
        }

        /// <summary>
        /// ATK 디버프 팝업 (-N ATK)
        /// </summary>
        public void ShowAtkDebuff(int amount)
        {
            ShowStat(StatPopupType.AtkDebuff, amount, "ATK");
        }

        /// <summary>
        /// HP 버프 팝업 (+N HP)
        /// </summary>
        public void ShowHpBuff(int amount)
        {
            ShowStat(StatPopupType.HpBuff, amount, "HP");
        }

        /// <summary>
        /// 데미지 팝업 (-N)
        /// </summary>
        public void ShowHpDamage(int amount)
        {
            // Damage passes no label, so the text is only the signed number, for example "-7".
            ShowStat(StatPopupType.HpDamage, amount, "");
        }

        /// <summary>
        /// HP 회복 팝업 (+N HP)
        /// </summary>
        public void ShowHpHeal(int amount)
        {
            ShowStat(StatPopupType.HpHeal, amount, "HP");
        }

        /// <summary>
        /// 스탯 팝업 표시 (범용)
        /// </summary>
        public void ShowStat(StatPopupType type, int amount, string statLabel = "")
        {
            if (popupText == null)
            {
                return;
            }

            // 부호 설정
            string sign = "";
            // The sign comes from the type alone, and the amount is shown as its absolute value.
            // So ShowAtkDebuff(2) and ShowAtkDebuff(-2) both read "-2 ATK", and a type not listed
            // here gets no sign.
            if (type == StatPopupType.AtkBuff || type == StatPopupType.HpBuff || type == StatPopupType.HpHeal)
            {
                sign = "+";
            }
            else if (type == StatPopupType.HpDamage || type == StatPopupType.AtkDebuff)
            {
                sign = "-";
            }

            // 텍스트 구성 (과장 제거: "ATK +2", "HP +5" / 데미지는 "-숫자" 만)
            string text = string.IsNullOrEmpty(statLabel)
                ? $"{sign}{Mathf.Abs(amount)}"
                : $"{sign}{Mathf.Abs(amount)} {statLabel}";

            popupText.text = text;
            popupText.color = GetColor(type);
            // Magnitudes of 3 or more use the larger font: with the defaults, 2 gives size 28 and
            // 3 gives 36.
            popupText.fontSize = Mathf.Abs(amount) >= 3 ? largeFontSize : fontSize;

            PlayAnimation();
        }

        /// <summary>
        /// 좌우 오프셋 적용 (여러 팝업 동시 생성 시)
        /// </summary>
        public void ApplyHorizontalOffset(int index, int total)
        {
            if (total <= 1)
            {
                return;
            }

            // Centers the group on the original position. With total 3 and spread 0.3, indices 0,
            // 1 and 2 move by -0.3, 0 and +0.3; with total 2 they move by -0.15 and +0.15. The
            // shift adds to localPosition, so a second call doubles it, and the rise tween moves
            // only Y, so the shift stays.
            float offset = (index - (total - 1) / 2f) * horizontalSpread;
            transform.localPosition += Vector3.right * offset;
        }

        /// <summary>
        /// 동적으로 팝업 GameObject 생성
        /// </summary>
        public static StatPopup CreateDynamic(Vector3 worldPosition, Transform parent = null)
        {
            // 역직렬화된 씬에서도 확실히 붙도록 명시적 AddComponent 사용
            GameObject popupObj = new GameObject("StatPopup");
            popupObj.transform.position = worldPosition;

            if (parent != null)
            {
                // worldPositionStays true keeps the popup at worldPosition instead of treating
                // that value as a local offset under parent.
                popupObj.transform.SetParent(parent, true);
            }

            // Awake runs inside AddComponent, before the Text child exists, so its child lookup
            // finds nothing; popupText is assigned explicitly below.
            StatPopup popup = popupObj.AddComponent<StatPopup>();

            // 자식에 TMP 텍스트 명시 생성 (서브씬 프리팹에 자식이 없을 수 있음)
            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(popupObj.transform, false);

            TextMeshPro tmp = textObj.AddComponent<TextMeshPro>();
            tmp.alignment = TextAlignmentOptions.Center;
            // Reads the new component's default fontSize; ShowStat later overwrites the size based
            // on the amount.
            tmp.fontSize = popup.fontSize;
            tmp.fontStyle = FontStyles.Bold;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;

            RectTransform rect = tmp.rectTransform;
            rect.sizeDelta = new Vector2(150, 60);
            rect.localPosition = Vector3.zero;

            popup.popupText = tmp;

            return popup;
        }

        /// <summary>
        /// 프리팹에서 팝업 생성
        /// </summary>
        public static StatPopup Create(StatPopup prefab, Vector3 worldPosition, Transform parent = null)
        {
            if (prefab != null)
            {
                // The rotation here does not matter, because LateUpdate replaces it on the first
                // frame.
                return Instantiate(prefab, worldPosition, Quaternion.identity, parent);
            }

            // 프리팹 없으면 동적 생성
            return CreateDynamic(worldPosition, parent);
        }

        #endregion

        #region Private Methods

        private Color GetColor(StatPopupType type)
        {
            switch (type)
            {
                case StatPopupType.AtkBuff:
                    return atkBuffColor;
                case StatPopupType.AtkDebuff:
                    return atkDebuffColor;
                case StatPopupType.HpBuff:
                    return hpBuffColor;
                case StatPopupType.HpDamage:
                    return hpDamageColor;
                case StatPopupType.HpHeal:
                    return hpHealColor;
                default:
                    // Fallback for any type without a case, so the text stays visible.
                    return Color.white;
            }
        }

        private void PlayAnimation()
        {
            // Killing the old sequence first lets ShowStat run again on a live popup; the new rise
            // then starts from wherever the last one left the object.
            _animSequence?.Kill();

            Vector3 targetPos = transform.position + Vector3.up * riseHeight;

            // 시작 시 리셋
            if (popupText != null)
            {
                // Restores full alpha in case an earlier fade had already lowered it.
                Color c = popupText.color;
                c.a = 1f;
                popupText.color = c;
            }

            _animSequence = DOTween.Sequence();

            if (usePunchScale)
            {
                transform.localScale = Vector3.one;
                // Scale is reset to one before the punch, so a punch cut off by a restart does not
                // carry over its size. The punch uses vibrato 5 and elasticity 1.
                _animSequence.Append(transform.DOPunchScale(Vector3.one * punchStrength, punchDuration, 5, 1f));
            }

            // 상승
            _animSequence.Join(transform.DOMoveY(targetPos.y, duration).SetEase(riseEase));

            // 페이드 아웃
            if (popupText != null)
            {
                // SetDelay inside the sequence holds the fade back by fadeDelay while the rise is
                // already running.
                _animSequence.Join(popupText.DOFade(0f, duration - fadeDelay).SetDelay(fadeDelay).SetEase(fadeEase));
            }

            // 완료 시 삭제
            _animSequence.OnComplete(() =>
            {
                // Destroys the whole popup object, which is why a popup shows only once.
                Destroy(gameObject);
            });
        }

        #endregion
    }
}
