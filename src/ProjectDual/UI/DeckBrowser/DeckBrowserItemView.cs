/*
 * One deck slot in the browser, showing either a deck or an empty placeholder. The controller
 * binds a click callback once through Setup and then switches the slot between SetDeck and
 * SetEmpty. Clicks forward the slot's deck, null when empty, so the controller can choose between
 * selecting and creating. The selection frame and hover effect are tracked separately from the
 * deck data.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Backend;

namespace ProjectDual.UI.DeckBrowser
{
    /// <summary>
    /// 덱 브라우저에서 사용하는 정적 카드 뷰
    /// 이미지, 덱 이름, 카드 수, 이벤트 핸들러
    /// </summary>
    public class DeckBrowserItemView : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Display")]
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text countText;
        [SerializeField] private Image artworkImage;

        [Header("Empty Slot")]
        [Tooltip("빈 슬롯일 때 표시할 '+' 아이콘/Cover")]
        [SerializeField] private GameObject emptySlotCover;
        [Tooltip("빈 슬롯일 때 표시할 기본 텍스트")]
        [SerializeField] private string emptySlotText = "Empty";

        [Header("Invalid Overlay")]
        [Tooltip("덱이 유효하지 않을 때 Artwork를 가리는 오버레이 (프리팹의 'Invaild')")]
        [SerializeField] private GameObject invalidOverlay;

        [Header("Selection")]
        [SerializeField] private GameObject selectedFrame;
        [SerializeField] private GameObject hoverEffect;

        /// <summary>
        /// Colours for the count label: the first for a deck valid in the current mode, the second
        /// otherwise.
        /// </summary>
        [Header("Colors")]
        [SerializeField] private Color completeColor = new Color(0.2f, 0.8f, 0.2f);
        [SerializeField] private Color incompleteColor = new Color(0.8f, 0.6f, 0.2f);

        private DeckData _deck;
        private Action<DeckData> _onClicked;
        /// <summary>
        /// A slot counts as empty until SetDeck is called.
        /// </summary>
        private bool _isEmpty = true;
        private bool _isSelected;
        private bool _isHovered;

        public DeckData Deck => _deck;
        public string DeckId => _deck?.Id ?? "";
        public bool IsEmpty => _isEmpty;

        /// <summary>
        /// 클릭 콜백과 함께 Setup (덱이 없으면 빈 슬롯)
        /// </summary>
        public void Setup(DeckData deck, Action<DeckData> onClicked)
        {
            _onClicked = onClicked;
            _isSelected = false;
            _isHovered = false;

            if (deck != null)
            {
                SetDeck(deck);
            }
            else
            {
                SetEmpty();
            }
        }

        /// <summary>
        /// 덱 데이터로 슬롯 채우기
        /// </summary>
        public void SetDeck(DeckData deck)
        {
            _deck = deck;
            _isEmpty = false;

            // Empty Slot 숨기기
            if (emptySlotCover != null)
                emptySlotCover.SetActive(false);
            if (artworkImage != null)
                artworkImage.gameObject.SetActive(true);

            Refresh();
        }

        /// <summary>
        /// 빈 슬롯으로 설정
        /// </summary>
        public void SetEmpty()
        {
            _deck = null;
            _isEmpty = true;
            _isSelected = false;

            // Empty Slot Cover 표시
            if (emptySlotCover != null)
                emptySlotCover.SetActive(true);
            if (artworkImage != null)
                artworkImage.gameObject.SetActive(false);
            if (invalidOverlay != null)
                invalidOverlay.SetActive(false);

            if (nameText != null)
                nameText.text = Loc.Get("deck.browser.empty_slot");
            if (countText != null)
            {
                countText.text = "";
                countText.gameObject.SetActive(false);
            }
            if (selectedFrame != null)
                selectedFrame.SetActive(false);
        }

        /// <summary>
        /// 덱 정보 갱신
        /// </summary>
        public void Refresh()
        {
            if (_deck == null)
            {
                SetEmpty();
                return;
            }

            if (nameText != null)
                nameText.text = _deck.Name;

            if (countText != null)
            {
                // The denominator here is fixed at 30. The colour follows IsValidForCurrentMode,
                // like the invalid overlay below.
                countText.text = $"{_deck.CardCount}/30";
                countText.color = _deck.IsValidForCurrentMode ? completeColor : incompleteColor;
                countText.gameObject.SetActive(true);
            }

            // 유효하지 않은 덱 오버레이
            if (invalidOverlay != null)
            {
                invalidOverlay.SetActive(!_deck.IsValidForCurrentMode);
            }

            if (selectedFrame != null)
                selectedFrame.SetActive(_isSelected);
        }

        /// <summary>
        /// The flag is always stored, but the frame stays hidden on an empty slot even when
        /// selected is true.
        /// </summary>
        public void SetSelected(bool selected)
        {
            _isSelected = selected;
            if (selectedFrame != null)
                selectedFrame.SetActive(selected && !_isEmpty);
        }

        #region Pointer Events

        /// <summary>
        /// Passes _deck, which is null for an empty slot, so the receiver can tell an empty slot
        /// from a filled one.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            _onClicked?.Invoke(_deck);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovered = true;
            if (hoverEffect != null)
                hoverEffect.SetActive(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;
            if (hoverEffect != null)
                hoverEffect.SetActive(false);
        }

        #endregion
    }
}
