/*
 * Draws one card row from a card id and a copy count. Every field is read from CardContent when
 * Setup is called, so calling Setup again rebinds the same view to a different card. The element
 * strip takes its colour from the serialized per-element colours.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ProjectDual.Cards;

namespace ProjectDual.UI.DeckBrowser
{
    /// <summary>
    /// 덱 미리보기에 표시되는 카드 뷰
    /// </summary>
    public class DeckPreviewCardView : MonoBehaviour
    {
        [Header("Display")]
        [SerializeField] private Image background;
        [SerializeField] private Image cardThumbnail;
        [SerializeField] private TMP_Text costText;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text countText;
        [SerializeField] private Image elementStrip;

        [Header("Element Colors")]
        [SerializeField] private Color lightColor = new Color(1f, 0.95f, 0.6f);
        [SerializeField] private Color darkColor = new Color(0.4f, 0.2f, 0.5f);
        [SerializeField] private Color waterColor = new Color(0.3f, 0.6f, 1f);
        [SerializeField] private Color fireColor = new Color(1f, 0.4f, 0.2f);
        [SerializeField] private Color natureColor = new Color(0.3f, 0.8f, 0.3f);
        [SerializeField] private Color neutralColor = new Color(0.5f, 0.5f, 0.5f);

        private int _cardId;
        private int _count;

        /// <summary>
        /// Stores the id and count, then redraws every field from CardContent.
        /// </summary>
        public void Setup(int cardId, int count)
        {
            _cardId = cardId;
            _count = count;
            RefreshDisplay();
        }

        private void RefreshDisplay()
        {
            var card = CardContent.Get(_cardId);

            if (costText != null)
            {
                costText.text = card.cost.ToString();
            }

            if (nameText != null)
            {
                nameText.text = card.LocalizedName ?? "Unknown";
            }

            if (countText != null)
            {
                // A count of 3 shows "x3". A count of 1 hides the label and clears its text.
                countText.text = _count > 1 ? $"x{_count}" : "";
                countText.gameObject.SetActive(_count > 1);
            }

            if (cardThumbnail != null)
            {
                // Without a sprite the image is disabled, so an earlier card's sprite is not left
                // showing.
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
        }

        /// <summary>
        /// Any element not listed below, including future values, gets the neutral colour.
        /// </summary>
        private Color GetElementColor(Element element)
        {
            return element switch
            {
                Element.Light => lightColor,
                Element.Dark => darkColor,
                Element.Water => waterColor,
                Element.Fire => fireColor,
                Element.Nature => natureColor,
                _ => neutralColor
            };
        }
    }
}
