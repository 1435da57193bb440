/*
 * Drives a tutorial overlay with three independent layers: a paged modal over a dim background, a
 * mission toast, and a pulsing highlight frame laid over one of the serialized screen regions.
 * ShowModal stores the page array and draws page 0. The prev and next buttons move through the
 * pages via RenderPage, which refreshes the text, image, nav buttons and dot indicator together.
 * The close button runs CloseModal and then raises OnModalClosed. HideAll resets every layer and
 * deactivates the GameObject, and ShowModal and ShowToast reactivate it. Fades use DOTween, with
 * one stored tween per layer so that a new animation kills the previous one.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System;
using System.Text;

namespace ProjectDual.Tutorial
{
    /// <summary>
    /// 튜토리얼 오버레이 (모달 + 미션 토스트 + 하이라이트).
    /// </summary>
    public class TutorialOverlayUI : MonoBehaviour
    {
        [Header("Modal — Overlay")]
        [SerializeField] private CanvasGroup modalGroup;
        /// <summary>
        /// Recolored to black at 60% alpha on every ShowModal, with raycastTarget on so that clicks
        /// behind the modal are caught.
        /// </summary>
        [SerializeField] private Image dimBackground;

        [Header("Modal — Content Panel")]
        [SerializeField] private RectTransform modalPanel;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text bodyText;
        /// <summary>
        /// Shows "step / total" in one-based form; it is hidden when the caller passes a negative
        /// step or a non-positive total.
        /// </summary>
        [SerializeField] private TMP_Text stepCounterText;

        [Header("Modal — Screenshot")]
        [SerializeField] private Image tutorialImageDisplay;
        [SerializeField] private RectTransform imageContainer;

        [Header("Modal — Navigation")]
        [SerializeField] private Button closeButton;
        [SerializeField] private Button prevButton;
        [SerializeField] private Button nextButton;
        /// <summary>
        /// Receives a row of filled and hollow dots, one per page; it is hidden for single-page
        /// modals.
        /// </summary>
        [SerializeField] private TMP_Text pageIndicatorText;

        [Header("Toast — Mission")]
        [SerializeField] private RectTransform toastPanel;
        [SerializeField] private CanvasGroup toastGroup;
        [SerializeField] private Image toastIcon;
        [SerializeField] private TMP_Text toastText;
        [SerializeField] private Image toastBackground;

        [Header("Toast — Colors")]
        [SerializeField] private Color missionBgColor = new Color(0.15f, 0.15f, 0.2f, 0.85f);
        [SerializeField] private Color completeBgColor = new Color(0.10f, 0.30f, 0.10f, 0.85f);

        [Header("Toast — Sprites")]
        [SerializeField] private Sprite missionSprite;
        [SerializeField] private Sprite completeSprite;

        [Header("Highlight")]
        [SerializeField] private RectTransform highlightFrame;
        [SerializeField] private Image highlightGlow;

        [Header("Highlight Targets")]
        [SerializeField] private RectTransform handAreaRect;
        [SerializeField] private RectTransform endTurnButtonRect;
        [SerializeField] private RectTransform myBoardRect;
        [SerializeField] private RectTransform enemyBoardRect;
        [SerializeField] private RectTransform manaUIRect;

        [Header("Lobby Targets (선택)")]
        [SerializeField] private RectTransform deckEditButtonRect;
        [SerializeField] private RectTransform shopButtonRect;
        [SerializeField] private RectTransform battleButtonRect;

        [Header("Animation")]
        [SerializeField] private float fadeInDuration = 0.25f;
        [SerializeField] private float fadeOutDuration = 0.15f;

        // ── Internal state ──
        private TutorialPage[] _pages;
        private int _pageIndex;
        /// <summary>
        /// Cached from pages.Length in ShowModal. The nav and indicator code bound _pageIndex by
        /// this value, not by _pages.
        /// </summary>
        private int _pageCount;
        private Tween _glowTween;
        private Tween _toastTween;
        private Tween _modalTween;

        /// <summary>
        /// Raised only through HandleClose, i.e. the close button. Callers that invoke CloseModal
        /// directly get no event.
        /// </summary>
        public event Action OnModalClosed;

        // ═══════════════════════════════════════════
        //  Lifecycle
        // ═══════════════════════════════════════════

        private void Awake()
        {
            // These listeners are paired with the removals in OnDestroy.
            if (closeButton != null) closeButton.onClick.AddListener(HandleClose);
            if (prevButton != null) prevButton.onClick.AddListener(HandlePrev);
            if (nextButton != null) nextButton.onClick.AddListener(HandleNext);
            // HideAll ends by deactivating this GameObject, so the overlay stays hidden until a
            // ShowModal or ShowToast call reactivates it.
            HideAll();
        }

        private void OnDestroy()
        {
            _glowTween?.Kill();
            _toastTween?.Kill();
            if (closeButton != null) closeButton.onClick.RemoveListener(HandleClose);
            if (prevButton != null) prevButton.onClick.RemoveListener(HandlePrev);
            if (nextButton != null) nextButton.onClick.RemoveListener(HandleNext);
        }

        // ═══════════════════════════════════════════
        //  Public API — Modal
        // ═══════════════════════════════════════════

        /// <summary>페이지 시퀀스로 모달 표시</summary>
        public void ShowModal(TutorialPage[] pages, int currentStep, int totalSteps)
        {
            // Null or empty input returns before any state changes, so a modal that is already
            // open stays as it was.
            if (pages == null || pages.Length == 0)
            {
                return;
            }

            // Needed because HideAll and Awake leave the whole object inactive.
            gameObject.SetActive(true);
            _pages = pages;
            _pageCount = pages.Length;
            _pageIndex = 0;

            // 단계 카운터 (1/N 형식)
            if (stepCounterText != null)
            {
                // Example: currentStep 2 and totalSteps 5 display "3 / 5". The legacy Show passes
                // -1 and -1, which hides the counter even though the text is still written.
                stepCounterText.gameObject.SetActive(currentStep >= 0 && totalSteps > 0);
                stepCounterText.text = $"{currentStep + 1} / {totalSteps}";
            }

            if (dimBackground != null)
            {
                dimBackground.gameObject.SetActive(true);
                dimBackground.color = new Color(0, 0, 0, 0.6f);
                dimBackground.raycastTarget = true;
            }

            if (closeButton != null) closeButton.gameObject.SetActive(true);
            if (modalPanel != null) modalPanel.gameObject.SetActive(true);

            // The content is filled in while alpha is still being reset, so the fade-in never
            // shows a previous modal's page.
            RenderPage(0);

            // 등장 애니메이션
            if (modalGroup != null)
            {
                modalGroup.blocksRaycasts = true;
                modalGroup.interactable = true;
                modalGroup.alpha = 0f;
                // This fade tween is stored so a later show or close replaces it; it is not killed
                // by HideAll or OnDestroy the way the glow and toast tweens are.
                _modalTween?.Kill();
                _modalTween = modalGroup.DOFade(1, fadeInDuration).SetEase(Ease.OutQuad);
            }
        }

        /// <summary>모달 닫기 (단계 완료 시)</summary>
        public void CloseModal()
        {
            if (modalGroup != null)
            {
                // Input is released immediately rather than after the fade, so the screen behind
                // becomes clickable during the fade-out.
                modalGroup.blocksRaycasts = false;
                modalGroup.interactable = false;
                _modalTween?.Kill();
                // Deactivation is deferred to OnComplete. If ShowModal runs before the fade ends,
                // it kills this tween, and a killed DOTween tween does not fire OnComplete, so the
                // new modal is not hidden.
                _modalTween = modalGroup.DOFade(0, fadeOutDuration).SetEase(Ease.InQuad).OnComplete(() =>
                {
                    if (modalPanel != null) modalPanel.gameObject.SetActive(false);
                    if (dimBackground != null) dimBackground.gameObject.SetActive(false);
                    if (closeButton != null) closeButton.gameObject.SetActive(false);
                    HideNavButtons();
                    HideTutorialImage();
                });
            }
            else
            {
                if (modalPanel != null) modalPanel.gameObject.SetActive(false);
                if (dimBackground != null) dimBackground.gameObject.SetActive(false);
                HideNavButtons();
                HideTutorialImage();
            }

            // Cleared immediately, even while the fade-out is still running.
            _pages = null;
        }

        // ═══════════════════════════════════════════
        //  Paging
        // ═══════════════════════════════════════════

        private void RenderPage(int index)
        {
            // Out-of-range indices and a closed modal leave everything untouched, including
            // _pageIndex.
            if (_pages == null || index < 0 || index >= _pageCount) return;
            _pageIndex = index;

            TutorialPage page = _pages[index];

            // 제목/본문
            if (titleText != null)
            {
                titleText.text = page.title ?? "";
                // A null or empty title blanks the text and hides the title object, so only the
                // body is shown.
                titleText.gameObject.SetActive(!string.IsNullOrEmpty(page.title));
            }
            if (bodyText != null) bodyText.text = page.body ?? "";

            // 이미지
            Sprite sprite = page.GetImage();
            ShowTutorialImage(sprite);

            // 네비게이션
            UpdateNavButtons();
            UpdatePageIndicator();
        }

        private void UpdateNavButtons()
        {
            // A one-page modal hides both arrows entirely rather than showing them disabled.
            bool isMultiPage = _pageCount > 1;

            if (prevButton != null)
            {
                prevButton.gameObject.SetActive(isMultiPage);
                prevButton.interactable = _pageIndex > 0;
                var cg = prevButton.GetComponent<CanvasGroup>();
                // The dimming only happens if the button carries its own CanvasGroup; otherwise
                // only interactable changes.
                if (cg != null) cg.alpha = (_pageIndex > 0) ? 1f : 0.3f;
            }

            if (nextButton != null)
            {
                nextButton.gameObject.SetActive(isMultiPage);
                // Example: with 3 pages at index 2, 2 < 2 is false, so Next is disabled.
                nextButton.interactable = _pageIndex < _pageCount - 1;
                var cg = nextButton.GetComponent<CanvasGroup>();
                if (cg != null) cg.alpha = (_pageIndex < _pageCount - 1) ? 1f : 0.3f;
            }
        }

        private void HideNavButtons()
        {
            if (prevButton != null) prevButton.gameObject.SetActive(false);
            if (nextButton != null) nextButton.gameObject.SetActive(false);
        }

        // ═══════════════════════════════════════════
        //  Page Indicator
        // ═══════════════════════════════════════════

        private void UpdatePageIndicator()
        {
            if (pageIndicatorText == null) return;
            // The single-page case hides the indicator, matching the hidden nav buttons.
            if (_pageCount <= 1)
            {
                pageIndicatorText.gameObject.SetActive(false);
                return;
            }

            pageIndicatorText.gameObject.SetActive(true);
            StringBuilder sb = new StringBuilder();
            // Example: 3 pages at index 1 produce "○ ● ○", with spaces only between dots.
            for (int i = 0; i < _pageCount; i++)
            {
                sb.Append(i == _pageIndex ? "●" : "○");
                if (i < _pageCount - 1) sb.Append(" ");
            }
            pageIndicatorText.text = sb.ToString();
        }

        // ═══════════════════════════════════════════
        //  Button Handlers
        // ═══════════════════════════════════════════

        private void HandlePrev()
        {
            // Bounds-checked here as well as in RenderPage, so a click on a disabled edge button
            // is a no-op.
            if (_pageIndex > 0)
                RenderPage(_pageIndex - 1);
        }

        private void HandleNext()
        {
            if (_pageIndex < _pageCount - 1)
                RenderPage(_pageIndex + 1);
        }

        private void HandleClose()
        {
            // Subscribers run after _pages has been cleared and the fade-out has started.
            CloseModal();
            OnModalClosed?.Invoke();
        }

        // ═══════════════════════════════════════════
        //  Public API — Mission Toast
        // ═══════════════════════════════════════════

        /// <summary>미션 토스트 표시 (미션바 슬롯)</summary>
        public void ShowToast(string mission)
        {
            if (toastPanel == null) return;

            gameObject.SetActive(true);
            toastPanel.gameObject.SetActive(true);

            // The icon is reset to the mission sprite because CompleteToast may have left the
            // complete sprite in place.
            if (toastIcon != null && missionSprite != null) toastIcon.sprite = missionSprite;
            if (toastText != null) toastText.text = mission ?? "";
            if (toastBackground != null) toastBackground.color = missionBgColor;

            if (toastGroup != null)
            {
                // Alpha is reset on every call, so showing an already visible toast replays the
                // fade from zero.
                toastGroup.alpha = 0f;
                _toastTween?.Kill();
                _toastTween = toastGroup.DOFade(1, 0.3f).SetEase(Ease.OutQuad);
            }
        }

        /// <summary>미션 완료 시 토스트 갱신 (녹색 + punch)</summary>
        public void CompleteToast()
        {
            if (toastPanel == null) return;

            if (toastIcon != null && completeSprite != null) toastIcon.sprite = completeSprite;
            if (toastBackground != null) toastBackground.color = completeBgColor;

            // Killing the tween stops any fade still in progress, and the punch (0.1 scale, 0.3 s,
            // vibrato 6, elasticity 0.5) leaves alpha wherever it was.
            _toastTween?.Kill();
            _toastTween = toastPanel.DOPunchScale(Vector3.one * 0.1f, 0.3f, 6, 0.5f);
        }

        /// <summary>미션 토스트 숨기기</summary>
        public void HideToast()
        {
            if (toastPanel == null) return;

            _toastTween?.Kill();
            if (toastGroup != null)
            {
                // The panel is deactivated only when the fade finishes, and alpha stays at 0
                // afterwards. SetPanelVisible(true) checks that alpha, so it will not bring a
                // hidden toast back.
                _toastTween = toastGroup.DOFade(0, 0.2f).SetEase(Ease.InQuad).OnComplete(() =>
                {
                    toastPanel.gameObject.SetActive(false);
                });
            }
            else
            {
                toastPanel.gameObject.SetActive(false);
            }
        }

        // ═══════════════════════════════════════════
        //  Public API — Highlight
        // ═══════════════════════════════════════════

        public void ShowHighlight(HighlightTarget target, int index) => ApplyHighlight(target, index);

        public void HideHighlight()
        {
            // Nulled as well as killed, so later null-conditional Kill calls skip the dead tween.
            _glowTween?.Kill();
            _glowTween = null;
            if (highlightFrame != null) highlightFrame.gameObject.SetActive(false);
            if (highlightGlow != null) highlightGlow.gameObject.SetActive(false);
        }

        // ═══════════════════════════════════════════
        //  Public API — 통합
        // ═══════════════════════════════════════════

        public void HideAll()
        {
            _glowTween?.Kill();
            _glowTween = null;
            _toastTween?.Kill();
            _toastTween = null;

            HideTutorialImage();
            HideHighlight();
            HideNavButtons();

            // Alpha and raycasts are set directly with no fade, because the object is deactivated
            // right after.
            if (modalGroup != null)
            {
                modalGroup.alpha = 0f;
                modalGroup.blocksRaycasts = false;
            }
            if(modalPanel !=null) modalPanel.gameObject.SetActive(false);
            if (dimBackground != null) dimBackground.gameObject.SetActive(false);
            if (closeButton != null) closeButton.gameObject.SetActive(false);

            if (toastPanel != null) toastPanel.gameObject.SetActive(false);

            _pages = null;
            gameObject.SetActive(false);
        }

        /// <summary>단계 대기 상태 (다음 단계 시작 전 이전 화면만 보이는 상태)</summary>
        public void Hide() => HideAll();

        // ═══════════════════════════════════════════
        //  Legacy Compat — 기존 메서드
        // ═══════════════════════════════════════════

        /// <summary>
        /// 기존 호환 Show 메서드.
        /// isManual이면 instruction(+sub)로 모달 표시, 아니면 instruction을 미션 토스트로 표시
        /// </summary>
        public void Show(string instruction, string sub,
                         HighlightTarget target, int targetIndex,
                         bool isManual,
                         Sprite screenshot = null)
        {
            // Manual steps become a single-page modal with the counter hidden; all other steps
            // only get the toast.
            if (isManual)
            {
                // Example: instruction "A" with sub "B" gives the body "A\n\nB"; with an empty sub
                // the body is just "A".
                var page = new TutorialPage { body = instruction + (string.IsNullOrEmpty(sub) ? "" : "\n\n" + sub) };
                if (screenshot != null) page.image = screenshot;
                ShowModal(new[] { page }, -1, -1);
            }
            else
            {
                ShowToast(instruction);
            }
        }

        /// <summary>기존 TutorialUIManager(게임 내) 호환</summary>
        public void SetPanelVisible(bool visible)
        {
            if (visible)
            {
                // Making the panel visible only restores a toast that had faded in (alpha above
                // 0); it starts no animation and never creates a toast.
                if (toastPanel != null && toastGroup != null && toastGroup.alpha > 0)
                    toastPanel.gameObject.SetActive(true);
            }
            else if (toastPanel != null)
            {
                toastPanel.gameObject.SetActive(false);
            }
        }

        // ═══════════════════════════════════════════
        //  Highlight Logic
        // ═══════════════════════════════════════════

        private void ApplyHighlight(HighlightTarget target, int index)
        {
            if (highlightFrame == null) return;

            RectTransform sourceRect = GetHighlightRect(target);
            // Both HighlightTarget.None and an unassigned region rect hide the frame and the glow
            // instead of leaving a stale highlight.
            if (sourceRect == null || target == HighlightTarget.None)
            {
                highlightFrame.gameObject.SetActive(false);
                if (highlightGlow != null) highlightGlow.gameObject.SetActive(false);
                return;
            }

            highlightFrame.gameObject.SetActive(true);
            MatchRect(highlightFrame, sourceRect);

            if (highlightGlow != null)
            {
                highlightGlow.gameObject.SetActive(true);
                MatchRect(highlightGlow.rectTransform, sourceRect);

                _glowTween?.Kill();
                // The color is reset to opaque-ish yellow (alpha 0.6) each time, then pulses
                // between 0.6 and 0.2 alpha every 0.6 s without end until HideHighlight or HideAll
                // kills it.
                highlightGlow.color = new Color(1f, 0.9f, 0.3f, 0.6f);
                _glowTween = highlightGlow.DOFade(0.2f, 0.6f)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
            }
        }

        private RectTransform GetHighlightRect(HighlightTarget t)
        {
            // Several targets share one rect, so the hand card and hand area both frame the whole
            // hand, and cells and own units frame the whole board; the index is not used to pick a
            // sub-rect.
            switch (t)
            {
                case HighlightTarget.HandCard: return handAreaRect;
                case HighlightTarget.HandArea: return handAreaRect;
                case HighlightTarget.EndTurnButton: return endTurnButtonRect;
                case HighlightTarget.BoardCell: return myBoardRect;
                case HighlightTarget.MyUnit: return myBoardRect;
                case HighlightTarget.EnemyUnit: return enemyBoardRect;
                case HighlightTarget.EnemyBase: return enemyBoardRect;
                case HighlightTarget.ManaUI: return manaUIRect;
                case HighlightTarget.DeckEditButton: return deckEditButtonRect;
                case HighlightTarget.ShopButton: return shopButtonRect;
                case HighlightTarget.BattleButton: return battleButtonRect;
                default: return null;
            }
        }

        private void MatchRect(RectTransform from, RectTransform to)
        {
            if (from == null || to == null) return;
            // Copies the world position and grows sizeDelta by 16 per axis. That is 8 px of margin
            // per side only when pivots match and anchors are not stretched, because sizeDelta
            // equals the rect size only then.
            from.position = to.position;
            from.sizeDelta = to.sizeDelta + new Vector2(16f, 16f);
        }

        // ═══════════════════════════════════════════
        //  Image Helpers
        // ═══════════════════════════════════════════

        private void ShowTutorialImage(Sprite s)
        {
            if (tutorialImageDisplay != null)
            {
                bool has = (s != null);
                // Only the Image component is toggled, not its GameObject, so any container around
                // it stays laid out even when a page has no picture.
                tutorialImageDisplay.enabled = has;
                if (has)
                {
                    tutorialImageDisplay.sprite = s;
                    tutorialImageDisplay.preserveAspect = true;
                }
            }
        }

        private void HideTutorialImage()
        {
            // Used on close and in HideAll, so the next modal's RenderPage decides afresh whether
            // to show an image.
            if (tutorialImageDisplay != null)
                tutorialImageDisplay.enabled = false;
        }
    }
}
