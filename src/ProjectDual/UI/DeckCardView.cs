/*
 * Shows one card entry in the deck builder. Setup stores a card id and count, and RefreshDisplay
 * then reads the card's cost, name, sprite and element from CardContent. It fills only the UI
 * references that are assigned and skips any that are null. The missing flag is a field that Setup
 * never resets, so a card marked missing stays dimmed when it is rebound to new data. The pointer
 * handlers switch the background between the normal and hover colors and raise OnClicked with the
 * card id, but only while isInteractive is true.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Cards;

namespace ProjectDual.UI
{
    /// <summary>
    /// 덱 빌더용 카드 아이템 UI
    ///
    /// 모드:
    /// - 인터랙티브 (isInteractive = true): 클릭/호버 활성화 (편집)
    /// - 읽기 전용 (isInteractive = false): 이벤트 비활성화 (프리뷰)
    /// </summary>
    public class DeckCardView : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler,
        UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler
    {
        /// <summary>
        /// Each pointer handler checks isInteractive first, so setting it to false makes the view
        /// ignore clicks, hover enter and hover exit alike.
        /// </summary>
        [Header("Interaction")]
        [Tooltip("false = 읽기 전용 (프리뷰), true = 클릭/호버 가능 (편집)")]
        [SerializeField] private bool isInteractive = true;

        /// <summary>
        /// RefreshDisplay, OnPointerExit and SetInteractive(false) all restore normalBgColor; only
        /// OnPointerEnter applies hoverBgColor.
        /// </summary>
        [SerializeField] private Color normalBgColor = new Color(0.2f, 0.2f, 0.2f, 0.9f);
        [SerializeField] private Color hoverBgColor = new Color(0.3f, 0.3f, 0.3f, 1f);

        [Header("Display")]
        [SerializeField] private Image background;
        [SerializeField] private Image cardThumbnail;
        [SerializeField] private TMP_Text costText;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text countText;
        [SerializeField] private Image elementStrip;

        /// <summary>
        /// GetElementColor picks one of these colors, and any Element value without its own case
        /// falls back to neutralColor.
        /// </summary>
        [Header("Element Colors")]
        [SerializeField] private Color lightColor = new Color(1f, 0.95f, 0.6f);
        [SerializeField] private Color darkColor = new Color(0.4f, 0.2f, 0.5f);
        [SerializeField] private Color waterColor = new Color(0.3f, 0.6f, 1f);
        [SerializeField] private Color fireColor = new Color(1f, 0.4f, 0.2f);
        [SerializeField] private Color natureColor = new Color(0.3f, 0.8f, 0.3f);
        [SerializeField] private Color neutralColor = new Color(0.5f, 0.5f, 0.5f);

        [Header("Hover Effects (Interactive Only)")]
        [SerializeField] private GameObject hoverEffect;

        /// <summary>
        /// The card id is the only key kept; each refresh looks the card up again through
        /// CardContent.
        /// </summary>
        private int _cardId;
        private int _count;
        private bool _isMissing;

        // 미보유 시각 효과 상수 (하드코딩 대신 static readonly)
        private static readonly Color MissingTint = new Color(0.35f, 0.35f, 0.35f, 0.8f);
        private static readonly Color MissingBgColor = new Color(0.15f, 0.15f, 0.15f, 0.9f);
        private static readonly Color MissingTextColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        /// <summary>
        /// Called with the card id only on a left click while the view is interactive; the
        /// null-conditional invoke makes having no subscriber harmless.
        /// </summary>
        public System.Action<int> OnClicked;

        public int CardId => _cardId;
        public int Count => _count;
        public bool IsInteractive => isInteractive;
        public bool IsMissing => _isMissing;

        /// <summary>
        /// Replaces both the id and the count, then rebuilds every visual, but keeps the current
        /// missing flag.
        /// </summary>
        public void Setup(int cardId, int count)
        {
            _cardId = cardId;
            _count = count;
            RefreshDisplay();
        }

        /// <summary>
        /// Only card.cardId is kept from the CardDef; the displayed values still come from
        /// CardContent.Get for that id.
        /// </summary>
        public void Setup(CardDef card, int count)
        {
            _cardId = card.cardId;
            _count = count;
            RefreshDisplay();
        }

        /// <summary>
        /// 인터랙티브 모드 설정 (프리팹 생성 후 호출)
        /// </summary>
        public void SetInteractive(bool interactive)
        {
            isInteractive = interactive;
            if (!interactive)
            {
                // 읽기 전용: 호버 효과 비활성화
                if (hoverEffect != null) hoverEffect.SetActive(false);
                if (background != null) background.color = normalBgColor;
            }
        }

        /// <summary>
        /// Updates only the count text, without a new lookup or any color change.
        /// </summary>
        public void UpdateCount(int count)
        {
            _count = count;
            RefreshCountDisplay();
        }

        /// <summary>
        /// Dim UX용 미보유 표시 설정
        /// </summary>
        public void SetMissing(bool missing)
        {
            // Marking a card missing repaints it at once with the dim colors.
            _isMissing = missing;
            if (_isMissing)
                ApplyMissingVisual();
            // 보유 상태 복원은 RefreshDisplay에서 처리 (호버 색상 유지)
        }

        private void RefreshDisplay()
        {
            CardDef card = CardContent.Get(_cardId);

            if (costText != null)
                costText.text = card.cost.ToString();

            if (nameText != null)
                nameText.text = card.LocalizedName ?? "Unknown";

            RefreshCountDisplay();

            if (cardThumbnail != null)
            {
                // When no sprite exists, the thumbnail is hidden so that a sprite left from an
                // earlier Setup does not stay visible.
                var sprite = CardContent.GetCardSprite(_cardId);
                if (sprite != null)
                {
                    cardThumbnail.sprite = sprite;
                    cardThumbnail.enabled = true;
                }
                else
                {
                    cardThumbnail.enabled = false;
                }
            }

            if (elementStrip != null)
            {
                elementStrip.color = GetElementColor(card.element);
            }

            if (background != null)
            {
                background.color = normalBgColor;
            }

            // A rebind also clears any hover state that was left on the view.
            if (hoverEffect != null)
                hoverEffect.SetActive(false);

            // 미보유 상태면 표시 유지
            if (_isMissing)
            {
                // This runs after the background and the element strip were colored above, so the
                // dim colors replace those colors.
                ApplyMissingVisual();
            }
            else
            {
                // SetMissing(false) 호출 없이 Setup()만 호출된 경우 시각 상태 초기화
                RestoreNormalVisual();
            }
        }

        private void RefreshCountDisplay()
        {
            // x1은 표시하지 않음 (1장은 무표시, 2장 이상만 표시)
            if (countText != null)
            {
                // For example, a count of 3 shows "x3", while a count of 1, 0 or a negative value
                // clears the text and hides the object.
                countText.text = _count > 1 ? $"x{_count}" : "";
                countText.gameObject.SetActive(_count > 1);
            }
        }

        // ================================================================
        // Missing 시각 효과
        // ================================================================

        /// <summary>
        /// 미보유 카드 시각 효과 적용
        /// </summary>
        private void ApplyMissingVisual()
        {
            if (background != null)
                background.color = MissingBgColor;

            if (cardThumbnail != null)
                cardThumbnail.color = MissingTint;

            // The strip gets a fixed grey here instead of its element color; the element color
            // comes back only when RefreshDisplay runs again.
            if (elementStrip != null)
                elementStrip.color = new Color(0.3f, 0.3f, 0.3f, 0.6f);

            if (nameText != null)
                nameText.color = MissingTextColor;
            if (costText != null)
                costText.color = MissingTextColor;
            if (countText != null)
                countText.color = MissingTextColor;
        }

        /// <summary>
        /// 보유 카드 정상 시각 효과 복원
        /// </summary>
        private void RestoreNormalVisual()
        {
            // Only the thumbnail and text colors are reset here, because RefreshDisplay has
            // already set the strip and the background before calling this.
            if (cardThumbnail != null)
                cardThumbnail.color = Color.white;

            // background는 hover 색상 유지를 위해 여기서 복원하지 않음
            // → RefreshDisplay()에서 normalBgColor로 초기화, 이후 호버 이벤트로 관리

            if (nameText != null)
                nameText.color = Color.white;
            if (costText != null)
                costText.color = Color.white;
            if (countText != null)
                countText.color = Color.white;
        }

        private Color GetElementColor(Element element)
        {
            switch (element)
            {
                case Element.Light: return lightColor;
                case Element.Dark: return darkColor;
                case Element.Water: return waterColor;
                case Element.Fire: return fireColor;
                case Element.Nature: return natureColor;
                default: return neutralColor;
            }
        }

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (!isInteractive) return;
            // Right and middle clicks are ignored, so OnClicked fires only for the left button.
            if (eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left) return;
            OnClicked?.Invoke(_cardId);
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (!isInteractive) return;
            if (hoverEffect != null) hoverEffect.SetActive(true);
            // The hover color replaces whatever background color is currently set, including
            // MissingBgColor.
            if (background != null) background.color = hoverBgColor;
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (!isInteractive) return;
            if (hoverEffect != null) hoverEffect.SetActive(false);
            if (background != null) background.color = normalBgColor;
        }
    }
}
