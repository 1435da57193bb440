/*
 * Drives a deck-builder filter panel whose button rows slide in from the left with staggered
 * DOTween tweens. One toggle switches to an element row (choosing an element also opens a tribe
 * row) and the other to a cost row, and these two toggles exclude each other. Each click on a row
 * button sets a selection index, where -1 means none, recolors the row's images and rebuilds a
 * FilterState that is published through OnFilterChanged. Every slide shares one Sequence field, so
 * a new slide kills whichever slide is still running. Awake records each button's resting x before
 * hiding it, and later shows and hides offset from those recorded values.
 */
using DG.Tweening;
using System;
using UnityEngine;
using UnityEngine.UI;
using ProjectDual.Cards;

namespace ProjectDual.UI.DeckBuilder
{
    public class FilterPanelController : MonoBehaviour
    {
        #region Inspector - Toggle Buttons
        [Header("Toggle Buttons (E, N)")]
        [SerializeField] private Button elementToggleButton;
        [SerializeField] private Button costToggleButton;

        [Header("Toggle Button Images")]
        [SerializeField] private Image elementToggleImage;
        [SerializeField] private Image costToggleImage;
        #endregion 

        #region Inspector - Element Buttons
        [Header("Element Buttons (5)")]
        [Tooltip("순서: Fire, Water, Nature, Light, Dark")]
        [SerializeField] private Button[] elementButtons;
        /// <summary>
        /// Paired with elementButtons by position only: image i is the one recolored when button i
        /// is selected.
        /// </summary>
        [SerializeField] private Image[] elementButtonImages;
        #endregion

        #region Inspector - Tribe Buttons
        [Header("Tribe Buttons (5)")]
        [Tooltip("순서: Human, Machine, Beast, Dragon, Demon")]
        [SerializeField] private Button[] tribeButtons;
        [SerializeField] private Image[] tribeButtonImages;
        #endregion

        #region Inspector - Cost Buttons
        [Header("Cost Buttons (10)")]
        [Tooltip("순서: 1, 2, 3, 4, 5, 6, 7, 8, 9, 10+")]
        [SerializeField] private Button[] costButtons;
        [SerializeField] private Image[] costButtonImages;
        #endregion

        #region Inspector - Animation Settings
        [Header("Animation Settings")]
        [SerializeField] private float slideDuration = 0.25f;
        [SerializeField] private float staggerDelay = 0.03f;
        [SerializeField] private Ease slideEase = Ease.OutQuad;
        /// <summary>
        /// Hidden x is resting x plus this offset, so the default places hidden buttons 200 units
        /// left of their resting spot.
        /// </summary>
        [SerializeField] private float hiddenOffsetX = -200f;
        #endregion

        #region Inspector - Colors
        [Header("Button Colors")]
        [SerializeField] private Color normalColor = Color.white;
        /// <summary>
        /// Used only for the toggle images; selectedColor marks the chosen button inside a row.
        /// </summary>
        [SerializeField] private Color pressedColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        [SerializeField] private Color selectedColor = new Color(1f, 0.9f, 0.5f, 1f);
        #endregion

        /// <summary>
        /// These flags change as soon as a slide starts, not when it ends, and the open and close
        /// helpers use them as guards.
        /// </summary>
        private bool _elementPanelOpen = false;
        private bool _tribePanelOpen = false;
        private bool _costPanelOpen = false;
        
        /// <summary>
        /// -1 means no selection; ApplyFilter turns it into Element.None, Tribe.None or Cost -1.
        /// </summary>
        private int _selectedElementIndex = -1;
        private int _selectedTribeIndex = -1;
        private int _selectedCostIndex = -1;
        /// <summary>
        /// Only ToggleShowAllCards and SetShowAllCards change this, and only ResetFilterState
        /// clears it; ApplyFilter copies it into the filter unchanged.
        /// </summary>
        private bool _showAllCards = false;
        
        public FilterState CurrentFilter { get; private set; } = FilterState.None;
        
        /// <summary>
        /// Raised by every ApplyFilter and by ResetFilter, even when the filter values did not
        /// change.
        /// </summary>
        public event Action<FilterState> OnFilterChanged;

        private Sequence _currentSequence;
        /// <summary>
        /// Maps each button's RectTransform to its resting x. Only buttons present at Awake have an
        /// entry, and buttons without one are shown and hidden without moving.
        /// </summary>
        private System.Collections.Generic.Dictionary<RectTransform, float> _initialPositions 
            = new System.Collections.Generic.Dictionary<RectTransform, float>();

        /// <summary>
        /// The order matters: positions must be stored before hiding shifts them, or the saved
        /// resting x would already include hiddenOffsetX.
        /// </summary>
        private void Awake()
        {
            SaveInitialPositions();
            SetupButtons();
            HideAllButtonsImmediate();
        }

        /// <summary>
        /// Unity runs OnEnable before Start, so ResetFilterState has already opened the cost row
        /// and this OpenCostPanel call returns at its guard.
        /// </summary>
        private void Start()
        {
            OpenCostPanel();
            UpdateToggleColors();
        }
        
        /// <summary>
        /// Each enable, including re-enabling after the panel was hidden, clears all selections and
        /// ShowAllCards and publishes the reset filter.
        /// </summary>
        private void OnEnable()
        {
            // 패널이 활성화될 때 필터 상태 초기화
            ResetFilterState();
        }

        /// <summary>
        /// Stops any running slide so its tweens and completion callback no longer touch this
        /// panel's buttons.
        /// </summary>
        private void OnDestroy()
        {
            _currentSequence?.Kill();
        }

        /// <summary>
        /// Records only x, since slides move buttons horizontally and keep their current y.
        /// </summary>
        private void SaveInitialPositions()
        {
            if (elementButtons != null)
            {
                foreach (var btn in elementButtons)
                {
                    if (btn != null)
                    {
                        var rt = btn.GetComponent<RectTransform>();
                        _initialPositions[rt] = rt.anchoredPosition.x;
                    }
                }
            }
            
            if (tribeButtons != null)
            {
                foreach (var btn in tribeButtons)
                {
                    if (btn != null)
                    {
                        var rt = btn.GetComponent<RectTransform>();
                        _initialPositions[rt] = rt.anchoredPosition.x;
                    }
                }
            }
            
            if (costButtons != null)
            {
                foreach (var btn in costButtons)
                {
                    if (btn != null)
                    {
                        var rt = btn.GetComponent<RectTransform>();
                        _initialPositions[rt] = rt.anchoredPosition.x;
                    }
                }
            }
        }

        private void SetupButtons()
        {
            // There is no tribe toggle; the tribe row opens only when an element is selected.
            elementToggleButton?.onClick.AddListener(OnElementToggleClicked);
            
            costToggleButton?.onClick.AddListener(OnCostToggleClicked);

            if (elementButtons != null)
            {
                for (int i = 0; i < elementButtons.Length; i++)
                {
                    // Each lambda captures its own copy; capturing i directly would give every
                    // listener the loop's final value, the array length.
                    int index = i;
                    elementButtons[i]?.onClick.AddListener(() => OnElementButtonClicked(index));
                }
            }

            if (tribeButtons != null)
            {
                for (int i = 0; i < tribeButtons.Length; i++)
                {
                    int index = i;
                    tribeButtons[i]?.onClick.AddListener(() => OnTribeButtonClicked(index));
                }
            }

            if (costButtons != null)
            {
                for (int i = 0; i < costButtons.Length; i++)
                {
                    int index = i;
                    costButtons[i]?.onClick.AddListener(() => OnCostButtonClicked(index));
                }
            }
        }

        private void HideAllButtonsImmediate()
        {
            HideButtonsImmediate(elementButtons);
            HideButtonsImmediate(tribeButtons);
            HideButtonsImmediate(costButtons);
        }

        /// <summary>
        /// Snaps buttons to hidden x and deactivates them at once, with no tween and without
        /// touching the shared sequence.
        /// </summary>
        private void HideButtonsImmediate(Button[] buttons)
        {
            if (buttons == null) return;
            foreach (var btn in buttons)
            {
                if (btn == null) continue;
                var rt = btn.GetComponent<RectTransform>();
                if (_initialPositions.TryGetValue(rt, out float original))
                {
                    rt.anchoredPosition = new Vector2(original + hiddenOffsetX, rt.anchoredPosition.y);
                }
                btn.gameObject.SetActive(false);
            }
        }

        #region Toggle Button Handlers

        /// <summary>
        /// Switching to element mode clears the cost choice and hides the cost row instantly. A
        /// slide-out here would be cut short, because the SlideButtonsIn that follows replaces the
        /// shared sequence. The tribe row stays closed until an element is picked.
        /// </summary>
        private void OnElementToggleClicked()
        {
            if (_elementPanelOpen) return;

            _costPanelOpen = false;
            _selectedCostIndex = -1;
            HideButtonsImmediate(costButtons);
            UpdateCostButtonColors();
            _elementPanelOpen = true;
            SlideButtonsIn(elementButtons);
            UpdateToggleColors();
            ApplyFilter();
        }

        /// <summary>
        /// The mirror of the element toggle: it drops both element and tribe choices and hides both
        /// rows at once before the cost row slides in.
        /// </summary>
        private void OnCostToggleClicked()
        {
            if (_costPanelOpen) return;

            _elementPanelOpen = false;
            _tribePanelOpen = false;
            _selectedElementIndex = -1;
            _selectedTribeIndex = -1;
            HideButtonsImmediate(elementButtons);
            HideButtonsImmediate(tribeButtons);
            UpdateElementButtonColors();
            UpdateTribeButtonColors();
            _costPanelOpen = true;
            SlideButtonsIn(costButtons);
            UpdateToggleColors();
            ApplyFilter();
        }

        /// <summary>
        /// Toggle 버튼 색상 업데이트 (누르거나 선택되면 pressed 색상)
        /// </summary>
        private void UpdateToggleColors()
        {
            // The tribe row has no toggle image, so its state is never shown here.
            if (elementToggleImage)
            {
                elementToggleImage.color = _elementPanelOpen ? pressedColor : normalColor;
            }

            if (costToggleImage)
            {
                costToggleImage.color = _costPanelOpen ? pressedColor : normalColor;
            }
        }

        /// <summary>
        /// The open and close helpers guard on their flag, so a repeated call neither restarts a
        /// slide nor kills the running sequence.
        /// </summary>
        private void OpenElementPanel()
        {
            if (_elementPanelOpen) return;
            _elementPanelOpen = true;
            SlideButtonsIn(elementButtons);
        }

        private void CloseElementPanel()
        {
            if (!_elementPanelOpen) return;
            _elementPanelOpen = false;
            // The tribe row depends on the element row, so it is hidden instantly here; the
            // element slide-out that follows replaces the shared sequence.
            if (_tribePanelOpen)
            {
                _tribePanelOpen = false;
                HideButtonsImmediate(tribeButtons);
            }
            SlideButtonsOut(elementButtons);
        }

        private void OpenTribePanel()
        {
            if (_tribePanelOpen) return;
            _tribePanelOpen = true;
            SlideButtonsIn(tribeButtons);
        }

        private void CloseTribePanel()
        {
            if (!_tribePanelOpen) return;
            _tribePanelOpen = false;
            SlideButtonsOut(tribeButtons);
        }

        private void OpenCostPanel()
        {
            if (_costPanelOpen) return;
            _costPanelOpen = true;
            SlideButtonsIn(costButtons);
        }

        private void CloseCostPanel()
        {
            if (!_costPanelOpen) return;
            _costPanelOpen = false;
            SlideButtonsOut(costButtons);
        }

        /// <summary>
        /// Closing alone keeps the selections; this clears element and tribe together and
        /// republishes, so the filter matches what is on screen.
        /// </summary>
        private void CloseElementPanelWithReset()
        {
            CloseElementPanel();
            _selectedElementIndex = -1;
            _selectedTribeIndex = -1;
            UpdateElementButtonColors();
            UpdateTribeButtonColors();
            ApplyFilter();
        }

        private void CloseCostPanelWithReset()
        {
            CloseCostPanel();
            _selectedCostIndex = -1;
            UpdateCostButtonColors();
            ApplyFilter();
        }

        #endregion

        #region Slide Animation

        /// <summary>
        /// Each button is activated, placed at hidden x, then tweened to resting x starting at i *
        /// staggerDelay. With the default 0.03, button 3 starts at 0.09 s. A null entry still
        /// advances i, which leaves a gap in the timing.
        /// </summary>
        private void SlideButtonsIn(Button[] buttons)
        {
            if (buttons == null) return;
            _currentSequence?.Kill();
            _currentSequence = DOTween.Sequence();

            for (int i = 0; i < buttons.Length; i++)
            {
                var btn = buttons[i];
                if (btn == null) continue;

                var rt = btn.GetComponent<RectTransform>();
                btn.gameObject.SetActive(true);

                if (_initialPositions.TryGetValue(rt, out float originalX))
                {
                    rt.anchoredPosition = new Vector2(originalX + hiddenOffsetX, rt.anchoredPosition.y);
                    _currentSequence.Insert(i * staggerDelay, 
                        rt.DOAnchorPosX(originalX, slideDuration).SetEase(slideEase));
                }
            }
        }

        private void SlideButtonsOut(Button[] buttons)
        {
            if (buttons == null) return;
            _currentSequence?.Kill();
            _currentSequence = DOTween.Sequence();

            // Runs backwards so the last button leaves first: with 5 buttons, i=4 starts at 0 s
            // and i=0 at 0.12 s.
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                var btn = buttons[i];
                if (btn == null) continue;

                var rt = btn.GetComponent<RectTransform>();
                int reverseIndex = buttons.Length - 1 - i;

                if (_initialPositions.TryGetValue(rt, out float originalX))
                {
                    float hiddenX = originalX + hiddenOffsetX;
                    _currentSequence.Insert(reverseIndex * staggerDelay, 
                        rt.DOAnchorPosX(hiddenX, slideDuration)
                          .SetEase(slideEase));
                }
            }

            // Buttons are deactivated only once the whole sequence completes, so they stay visible
            // while they slide out.
            Button[] buttonsRef = buttons;
            _currentSequence.OnComplete(() =>
            {
                foreach (var btn in buttonsRef)
                {
                    btn?.gameObject.SetActive(false);
                }
            });
        }
        #endregion

        #region Button Click Handlers

        /// <summary>
        /// Element 버튼 클릭 시 (toggle 방식)
        /// </summary>
        private void OnElementButtonClicked(int index)
        {
            // Clicking the selected element again clears both element and tribe and slides the
            // tribe row away.
            if (_selectedElementIndex == index)
            {
                // 같은 버튼 → 선택 해제
                _selectedElementIndex = -1;
                _selectedTribeIndex = -1;
                if (_tribePanelOpen) CloseTribePanel();
            }
            else
            {
                // 다른 버튼 → 선택
                _selectedElementIndex = index;
                // A tribe choice made under the previous element is dropped when the element
                // changes.
                _selectedTribeIndex = -1;

                // Any element opens the tribe panel or keeps it open.
                if (index >= 0 && !_tribePanelOpen)
                    OpenTribePanel();
            }

            UpdateElementButtonColors();
            UpdateTribeButtonColors();
            ApplyFilter();
        }

        /// <summary>
        /// Tribe 버튼 클릭 시 (toggle 방식)
        /// </summary>
        private void OnTribeButtonClicked(int index)
        {
            // A click on the selected tribe clears it, and a click on another tribe replaces it:
            // with 2 selected, clicking 2 gives -1 and clicking 4 gives 4.
            _selectedTribeIndex = (_selectedTribeIndex == index) ? -1 : index;
            UpdateTribeButtonColors();
            ApplyFilter();
        }

        private void OnCostButtonClicked(int index)
        {
            // The same toggle rule as tribes; the resulting index becomes FilterState.Cost as is.
            _selectedCostIndex = (_selectedCostIndex == index) ? -1 : index;
            UpdateCostButtonColors();
            ApplyFilter();
        }

        #endregion

        #region Color & Filter

        private void UpdateElementButtonColors()
        {
            if (elementButtonImages ==  null) return;

            for (int i = 0; i < elementButtonImages.Length; i++)
            {
                if (elementButtonImages[i] == null) continue;
                // At most one image gets selectedColor, and none when the index is -1.
                elementButtonImages[i].color = (_selectedElementIndex == i) ? selectedColor : normalColor;
            }
        }

        private void UpdateTribeButtonColors()
        {
            if (tribeButtonImages == null) return;

            for (int i = 0; i < tribeButtonImages.Length; i++)
            {
                if (tribeButtonImages[i] == null) continue;
                tribeButtonImages[i].color = (_selectedTribeIndex == i) ? selectedColor : normalColor;
            }
        }

        private void UpdateCostButtonColors()
        {
            if (costButtonImages == null) return;

            for (int i = 0; i < costButtonImages.Length; i++)
            {
                if (costButtonImages[i] == null) continue;
                costButtonImages[i].color = (_selectedCostIndex == i) ? selectedColor : normalColor;
            }
        }

        private void ApplyFilter() 
        {
            // Rarity fields are not set here, so they take the struct defaults, and
            // RarityFilterActive stays false.
            CurrentFilter = new FilterState
            {
                Element = IndexToElement(_selectedElementIndex),
                Tribe = IndexToTribe(_selectedTribeIndex),
                Cost = _selectedCostIndex,
                ShowAllCards = _showAllCards
            };

            // Subscribers run before the log line, so an exception in a handler skips the log.
            OnFilterChanged?.Invoke(CurrentFilter);
            Debug.Log($"[FilterPanel] Element={CurrentFilter.Element}, Tribe={CurrentFilter.Tribe}, " +
                      $"Cost={CurrentFilter.Cost}, ShowAll={CurrentFilter.ShowAllCards}");
        }

        /// <summary>
        /// Element 버튼 인덱스 → Element enum 변환
        /// 순서: Fire, Water, Nature, Light, Dark
        /// </summary>
        private Element IndexToElement(int index)
        {
            // Anything outside 0–4, including the -1 "no selection", becomes Element.None, so
            // HasElementFilter reads false.
            return index switch
            {
                0 => Element.Fire,
                1 => Element.Water,
                2 => Element.Nature,
                3 => Element.Light,
                4 => Element.Dark,
                _ => Element.None
            };
        }

        /// <summary>
        /// Tribe 버튼 인덱스 -> Tribe enum 변환
        /// 순서 : Human, Machine, Beast, Dragon, Demon
        /// </summary>
        private Tribe IndexToTribe(int index)
        {
            // Like IndexToElement: -1 and out-of-range indices give Tribe.None.
            return index switch
            {
                0 => Tribe.Human,
                1 => Tribe.Machine,
                2 => Tribe.Beast,
                3 => Tribe.Dragon,
                4 => Tribe.Demon,
                _ => Tribe.None
            };
        }
        #endregion

        #region Public 

        /// <summary>
        /// 필터 상태 초기화 (All 상태로 리셋)
        /// </summary>
        public void ResetFilterState()
        {
            // Unlike ResetFilter, this also clears ShowAllCards, hides the element and tribe rows
            // instantly and leaves the cost row sliding in as the default.
            _selectedElementIndex = -1;
            _selectedTribeIndex = -1;
            _selectedCostIndex = -1;
            _showAllCards = false;
            
            UpdateElementButtonColors();
            UpdateTribeButtonColors();
            UpdateCostButtonColors();
            
            _elementPanelOpen = false;
            _tribePanelOpen = false;
            HideButtonsImmediate(elementButtons);
            HideButtonsImmediate(tribeButtons);
            
            // Clearing the flag first makes OpenCostPanel pass its guard, so the cost row slides
            // in again even if it was already open.
            _costPanelOpen = false;
            OpenCostPanel(); // 기본값: Cost 패널만 열림
            
            UpdateToggleColors();
            ApplyFilter();
        }

        /// <summary>
        /// 필터 상태 초기화 (All 상태로 리셋)
        /// </summary>
        public void ResetFilter()
        {
            // Keeps ShowAllCards as it is and slides the element and cost rows out, with the tribe
            // row closed through CloseElementPanel, so no row stays open.
            _selectedElementIndex = -1;
            _selectedTribeIndex = -1;
            _selectedCostIndex = -1;

            UpdateElementButtonColors();
            UpdateTribeButtonColors();
            UpdateCostButtonColors();
            
            CloseElementPanel();
            CloseCostPanel();
            UpdateToggleColors();

            // Built directly instead of through ApplyFilter, so no log line is written; the values
            // match what ApplyFilter would give with every index at -1.
            CurrentFilter = new FilterState
            {
                Element = Element.None,
                Tribe = Tribe.None,
                Rarity = Rarity.Common,
                RarityFilterActive = false,
                Cost = -1,
                ShowAllCards = _showAllCards
            };
            OnFilterChanged?.Invoke(CurrentFilter);
        }

        public void ToggleShowAllCards()
        {
            // Flips the flag and republishes the whole filter with the current selections.
            _showAllCards = !_showAllCards;
            ApplyFilter();
            Debug.Log($"[FilterPanel] ShowAllCards toggled: {_showAllCards}");
        }

        public void SetShowAllCards(bool showAll)
        {
            // Publishes only on a real change, so repeated calls with the same value raise no
            // event.
            if (_showAllCards != showAll)
            {
                _showAllCards = showAll;
                ApplyFilter();
            }
        }

        public bool IsShowAllCards => _showAllCards;

        /// <summary>
        /// Closes rows without clearing selections, so CurrentFilter keeps them and no event fires.
        /// </summary>
        public void CloseAllPanels()
        {
            CloseElementPanel();
            CloseCostPanel();
            UpdateToggleColors();  // 누름 색상 -> 보통 색상
        }
        #endregion  

        /// <summary>
        /// A value type: each copy handed out through CurrentFilter or the event is independent of
        /// the panel's later changes.
        /// </summary>
        [System.Serializable]
        public struct FilterState
        {
            public Element Element;
            public Rarity Rarity;
            public Tribe Tribe;
            public bool RarityFilterActive;    // Rarity 필터 활성화 여부
            public int Cost;
            public bool ShowAllCards;

            /// <summary>
            /// Element.None, Tribe.None and Cost -1 each mean that criterion is off.
            /// </summary>
            public bool HasElementFilter => Element != Element.None;
            public bool HasTribeFilter => Tribe != Tribe.None;
            /// <summary>
            /// Cost 0 counts as a filter, because it is the first cost button's index.
            /// </summary>
            public bool HasCostFilter => Cost >= 0;
            public bool HasRarityFilter => RarityFilterActive;

            /// <summary>
            /// Builds a fresh value with every criterion off on each access; ResetFilter's value
            /// differs only in keeping the current ShowAllCards.
            /// </summary>
            public static FilterState None => new FilterState 
            { 
                Element = Element.None, 
                Tribe = Tribe.None,
                Rarity = Rarity.Common,
                RarityFilterActive = false,
                Cost = -1,
                ShowAllCards = false
            };
        }
    }
}
