/*
 * Expands the deck panel by sliding the filter and collection panels left and widening and
 * shifting the deck panel, then reverses this on collapse. Awake records each panel's starting
 * position and size; these values are both the base for the expand offsets and the exact targets
 * for collapse. Each transition is a single DOTween sequence whose tweens all run together.
 * _isExpanded flips as soon as a transition starts, while _isAnimating rejects new requests until
 * the sequence's completion callback runs. A left click on this component toggles the panel, a
 * click on the background blocker collapses it, and CollapseImmediate snaps everything back with
 * no tween.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProjectDual.UI.DeckBuilder
{
    /// <summary>
    /// 덱 패널 확대/축소 컨트롤러
    /// 덱 패널 클릭 시 확대, 다시 클릭 또는 배경 클릭 시 원래대로
    /// </summary>
    public class DeckPanelExpander : MonoBehaviour, IPointerClickHandler
    {
        [Header("Panels to Move")]
        [Tooltip("왼쪽으로 밀릴 패널들")]
        [SerializeField] private RectTransform filterPanel;
        [SerializeField] private RectTransform collectionPanel;
        
        [Header("Deck Panel")]
        [Tooltip("확대될 덱 패널")]
        [SerializeField] private RectTransform deckPanel;
        
        [Header("Background Blocker")]
        [Tooltip("확대 시 뒤쪽 클릭 방지 + 닫기용")]
        [SerializeField] private GameObject backgroundBlocker;
        
        [Header("Animation")]
        [SerializeField] private float expandDuration = 0.3f;
        [SerializeField] private Ease expandEase = Ease.OutQuad;
        [SerializeField] private Ease collapseEase = Ease.InQuad;
        
        /// <summary>
        /// Side panels move from their saved x by leftPanelOffset, so a saved x of 100 ends at -300
        /// when expanded.
        /// </summary>
        [Header("Expand Values")]
        [Tooltip("확대 시 왼쪽 패널들이 이동할 거리 (음수)")]
        [SerializeField] private float leftPanelOffset = -400f;
        [Tooltip("확대 시 덱 패널 너비")]
        [SerializeField] private float expandedDeckWidth = 600f;
        /// <summary>
        /// The deck panel's x moves by this offset from its saved x while its width becomes
        /// expandedDeckWidth; its height keeps the value saved in Awake.
        /// </summary>
        [Tooltip("확대 시 덱 패널 X 위치 오프셋")]
        [SerializeField] private float expandedDeckPosOffset = -200f;
        
        [Header("Visual Feedback")]
        [SerializeField] private CanvasGroup deckPanelCanvasGroup;
        /// <summary>
        /// Expand fades the CanvasGroup to expandedAlpha, while Collapse and CollapseImmediate set
        /// it to collapsedAlpha.
        /// </summary>
        [SerializeField] private float expandedAlpha = 1.0f;
        [SerializeField] private float collapsedAlpha = 0.95f;
        
        [Header("Shadow/Glow Effect")]
        [SerializeField] private GameObject expandedShadow;
        
        // === State ===
        private bool _isExpanded = false;
        /// <summary>
        /// Set before a sequence starts and cleared only in its OnComplete or by CollapseImmediate,
        /// so Toggle, Expand and Collapse are ignored while a transition is running.
        /// </summary>
        private bool _isAnimating = false;
        
        // 초기 위치 저장
        private Vector2 _filterInitialPos;
        private Vector2 _collectionInitialPos;
        private Vector2 _deckInitialPos;
        /// <summary>
        /// Captured only once in Awake, so layout changes made to these panels after Awake are
        /// undone by the next collapse.
        /// </summary>
        private Vector2 _deckInitialSize;
        
        // Tween sequence
        private Sequence _currentSequence;
        
        // === Events ===
        public event Action<bool> OnExpandStateChanged;
        
        /// <summary>
        /// Becomes true when Expand starts, not when its animation ends; OnExpandStateChanged
        /// reports the finished state instead.
        /// </summary>
        public bool IsExpanded => _isExpanded;
        
        // === Unity Lifecycle ===
        
        private void Awake()
        {
            // This must run before any Expand call, because both expand and collapse targets are
            // computed from the saved values.
            SaveInitialStates();
            SetupBackgroundBlocker();
        }
        
        private void OnDestroy()
        {
            // Stops a running tween so it does not keep driving the panels after this object is
            // destroyed.
            _currentSequence?.Kill();
        }
        
        // === Setup ===
        
        private void SaveInitialStates()
        {
            // A panel that is not assigned is neither saved here nor animated later.
            if (filterPanel != null)
                _filterInitialPos = filterPanel.anchoredPosition;
                
            if (collectionPanel != null)
                _collectionInitialPos = collectionPanel.anchoredPosition;
                
            if (deckPanel != null)
            {
                _deckInitialPos = deckPanel.anchoredPosition;
                _deckInitialSize = deckPanel.sizeDelta;
            }
        }
        
        private void SetupBackgroundBlocker()
        {
            if (backgroundBlocker == null) return;
            
            // 처음엔 비활성화
            backgroundBlocker.SetActive(false);
            
            // 클릭 이벤트 추가 (닫기용)
            var button = backgroundBlocker.GetComponent<Button>();
            // A Button is added only when none exists; Transition.None keeps the added button from
            // showing any visual state change.
            if (button == null)
            {
                button = backgroundBlocker.AddComponent<Button>();
                button.transition = Selectable.Transition.None;
            }
            // Awake runs once per component, so this listener is added a single time.
            button.onClick.AddListener(OnBackgroundClicked);
            
            // 투명 이미지 확인
            var image = backgroundBlocker.GetComponent<Image>();
            // The blocker needs a Graphic to receive pointer clicks; a fully transparent Image
            // still catches raycasts while showing nothing.
            if (image == null)
            {
                image = backgroundBlocker.AddComponent<Image>();
                image.color = new Color(0, 0, 0, 0); // 완전 투명
            }
        }
        
        // === Public Methods ===
        
        /// <summary>
        /// 토글 - 확대 상태면 축소, 축소 상태면 확대
        /// </summary>
        public void Toggle()
        {
            // Clicks that arrive during a transition are dropped instead of being queued.
            if (_isAnimating) return;
            
            if (_isExpanded)
            {
                Collapse();
            }
            else
            {
                Expand();
            }
        }
        
        /// <summary>
        /// 덱 패널 확대
        /// </summary>
        public void Expand()
        {
            if (_isExpanded || _isAnimating) return;
            
            // State flips before the tween starts, so a second Expand call in the same frame
            // returns early.
            _isExpanded = true;
            _isAnimating = true;
            
            // 배경 블로커 활성화
            if (backgroundBlocker != null)
                backgroundBlocker.SetActive(true);
            
            // 그림자 효과 활성화
            if (expandedShadow != null)
                expandedShadow.SetActive(true);
            
            // 기존 시퀀스 중지
            _currentSequence?.Kill();
            
            // 애니메이션 시작
            _currentSequence = DOTween.Sequence();
            
            // 1) 좌측 패널들 왼쪽으로 이동
            if (filterPanel != null)
            {
                // Join adds every tween at the start of the sequence, so all of them run in
                // parallel and the whole expand lasts expandDuration.
                _currentSequence.Join(
                    filterPanel.DOAnchorPosX(
                        _filterInitialPos.x + leftPanelOffset,
                        expandDuration
                    ).SetEase(expandEase)
                );
            }
            
            if (collectionPanel != null)
            {
                _currentSequence.Join(
                    collectionPanel.DOAnchorPosX(
                        _collectionInitialPos.x + leftPanelOffset,
                        expandDuration
                    ).SetEase(expandEase)
                );
            }
            
            // 2) 덱 패널 확대
            if (deckPanel != null)
            {
                // 크기 확대
                _currentSequence.Join(
                    deckPanel.DOSizeDelta(
                        new Vector2(expandedDeckWidth, _deckInitialSize.y),
                        expandDuration
                    ).SetEase(expandEase)
                );
                
                // X 위치 이동 (좌측 패널 공간 확보에 따른 보정)
                _currentSequence.Join(
                    deckPanel.DOAnchorPosX(
                        _deckInitialPos.x + expandedDeckPosOffset,
                        expandDuration
                    ).SetEase(expandEase)
                );
            }
            
            // 3) 시각적 강조
            if (deckPanelCanvasGroup != null)
            {
                // No ease is set here, so the fade uses the DOTween default ease.
                _currentSequence.Join(
                    deckPanelCanvasGroup.DOFade(expandedAlpha, expandDuration)
                );
            }
            
            // 완료 콜백
            _currentSequence.OnComplete(() =>
            {
                // OnComplete does not run when the sequence is killed, so CollapseImmediate never
                // raises OnExpandStateChanged.
                _isAnimating = false;
                OnExpandStateChanged?.Invoke(true);
            });
        }
        
        /// <summary>
        /// 덱 패널 축소
        /// </summary>
        public void Collapse()
        {
            // Collapse cannot interrupt an expand in progress, because _isAnimating is still true
            // until that expand completes.
            if (!_isExpanded || _isAnimating) return;
            
            _isExpanded = false;
            _isAnimating = true;
            
            // 기존 시퀀스 중지
            _currentSequence?.Kill();
            
            // 애니메이션 시작
            _currentSequence = DOTween.Sequence();
            
            // 1) 좌측 패널들 원위치
            if (filterPanel != null)
            {
                _currentSequence.Join(
                    filterPanel.DOAnchorPosX(
                        _filterInitialPos.x,
                        expandDuration
                    ).SetEase(collapseEase)
                );
            }
            
            if (collectionPanel != null)
            {
                _currentSequence.Join(
                    collectionPanel.DOAnchorPosX(
                        _collectionInitialPos.x,
                        expandDuration
                    ).SetEase(collapseEase)
                );
            }
            
            // 2) 덱 패널 원위치
            if (deckPanel != null)
            {
                // The saved width and height are both restored, not just the width.
                _currentSequence.Join(
                    deckPanel.DOSizeDelta(
                        _deckInitialSize,
                        expandDuration
                    ).SetEase(collapseEase)
                );
                
                _currentSequence.Join(
                    deckPanel.DOAnchorPosX(
                        _deckInitialPos.x,
                        expandDuration
                    ).SetEase(collapseEase)
                );
            }
            
            // 3) 시각적 강조 해제
            if (deckPanelCanvasGroup != null)
            {
                _currentSequence.Join(
                    deckPanelCanvasGroup.DOFade(collapsedAlpha, expandDuration)
                );
            }
            
            // 완료 콜백
            _currentSequence.OnComplete(() =>
            {
                // The blocker and shadow are turned off only after the collapse ends, so the
                // blocker keeps catching clicks during the animation.
                _isAnimating = false;
                
                // 배경 블로커 비활성화
                if (backgroundBlocker != null)
                    backgroundBlocker.SetActive(false);
                
                // 그림자 효과 비활성화
                if (expandedShadow != null)
                    expandedShadow.SetActive(false);
                
                OnExpandStateChanged?.Invoke(false);
            });
        }
        
        /// <summary>
        /// 즉시 축소 (애니메이션 없이)
        /// </summary>
        public void CollapseImmediate()
        {
            // The running sequence is killed first so it cannot overwrite the values restored
            // below in later frames.
            _currentSequence?.Kill();
            
            _isExpanded = false;
            _isAnimating = false;
            
            // 위치 즉시 복원
            if (filterPanel != null)
                filterPanel.anchoredPosition = _filterInitialPos;
                
            if (collectionPanel != null)
                collectionPanel.anchoredPosition = _collectionInitialPos;
                
            if (deckPanel != null)
            {
                deckPanel.anchoredPosition = _deckInitialPos;
                deckPanel.sizeDelta = _deckInitialSize;
            }
            
            // The collapsed alpha is applied directly, even when the panel was never expanded.
            if (deckPanelCanvasGroup != null)
                deckPanelCanvasGroup.alpha = collapsedAlpha;
            
            // 배경 블로커 비활성화
            if (backgroundBlocker != null)
                backgroundBlocker.SetActive(false);
            
            // 그림자 효과 비활성화
            if (expandedShadow != null)
                expandedShadow.SetActive(false);
        }
        
        // === Event Handlers ===
        
        public void OnPointerClick(PointerEventData eventData)
        {
            // 좌클릭으로 토글
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                // Only the left button toggles; right and middle clicks are ignored.
                Toggle();
            }
        }
        
        private void OnBackgroundClicked()
        {
            // While an expand is still animating, the blocker is already active, but Collapse
            // returns early because _isAnimating is true.
            if (_isExpanded)
            {
                Collapse();
            }
        }
    }
}
