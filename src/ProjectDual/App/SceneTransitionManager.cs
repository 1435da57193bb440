using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ProjectDual.App
{
    /// <summary>
    /// Persistent black fade overlay for scene transitions.
    /// Activated on scene transitions to avoid flash between scenes.
    /// Auto-fades out when new scene finishes loading.
    /// </summary>
    public class SceneTransitionManager : MonoBehaviour
    {
        public static SceneTransitionManager Instance { get; private set; }

        [Header("Fade Settings")]
        [SerializeField] private float fadeOutDuration = 0.3f;
        [SerializeField] private float fadeInDuration = 0.4f;

        private Canvas _canvas;
        private CanvasGroup _canvasGroup;
        private UnityEngine.UI.Image _blackImage;

        private Coroutine _currentFade;

        /// <summary>
        /// Set only once an overlay is fully opaque, so a fade in progress still reads as not
        /// black.
        /// </summary>
        public bool IsBlack { get; private set; }
        public bool IsFading => _currentFade != null;

        private void Awake()
        {
            // Only one overlay exists; extra instances destroy themselves before subscribing to
            // scene events.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            CreateOverlay();

            // Start transparent, not blocking
            _canvasGroup.alpha = 0f;
            _canvas.enabled = false;
            IsBlack = false;

            // Listen for scene load to auto-fade-in
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// When a new scene loads, auto-fade in if currently black.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (IsBlack)
            {
                Debug.Log($"[SceneTransition] Auto FadeIn for scene: {scene.name}");
                FadeIn();
            }
        }

        /// <summary>
        /// Fade to black. Covers the screen so new scene loading is hidden.
        /// Optional callback after fully black.
        /// </summary>
        public void FadeOut(Action onComplete = null)
        {
            // Any running fade is cancelled first, so its completion callback never fires.
            StopCurrentFade();
            _currentFade = StartCoroutine(FadeOutCo(onComplete));
        }

        /// <summary>
        /// Fade from black to clear. Reveals the scene.
        /// </summary>
        public void FadeIn(Action onComplete = null)
        {
            StopCurrentFade();
            _currentFade = StartCoroutine(FadeInCo(onComplete));
        }

        /// <summary>
        /// Set to black immediately without animation.
        /// Used before scene transition to ensure no flash.
        /// </summary>
        public void SetBlackImmediate()
        {
            StopCurrentFade();
            _canvas.enabled = true;
            _canvasGroup.alpha = 1f;
            _canvasGroup.blocksRaycasts = true;
            IsBlack = true;
        }

        /// <summary>
        /// Set to clear immediately without animation.
        /// </summary>
        public void SetClearImmediate()
        {
            StopCurrentFade();
            _canvasGroup.alpha = 0f;
            _canvasGroup.blocksRaycasts = false;
            _canvas.enabled = false;
            IsBlack = false;
        }

        private IEnumerator FadeOutCo(Action onComplete)
        {
            _canvas.enabled = true;
            _canvasGroup.blocksRaycasts = true;

            float elapsed = 0f;
            float startAlpha = _canvasGroup.alpha;

            // Unscaled time keeps fades running while timeScale is 0. Starts from the current
            // alpha, so a fade-out that interrupts a half-done fade-in at 0.5 reaches black in 0.3
            // s but changes alpha at half the rate.
            while (elapsed < fadeOutDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = elapsed / fadeOutDuration;
                _canvasGroup.alpha = Mathf.Lerp(startAlpha, 1f, t);
                yield return null;
            }

            // Forces exact values after the loop, because the last step can stop short of or
            // overshoot 1.
            _canvasGroup.alpha = 1f;
            IsBlack = true;
            _currentFade = null;
            // Called after the state is final, so a callback that starts another fade sees IsBlack
            // true and no running fade.
            onComplete?.Invoke();
        }

        private IEnumerator FadeInCo(Action onComplete)
        {
            // Touches keep being blocked until the fade-in finishes, and are released only at the
            // end.
            _canvas.enabled = true;

            float elapsed = 0f;
            float startAlpha = _canvasGroup.alpha;

            while (elapsed < fadeInDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = elapsed / fadeInDuration;
                _canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, t);
                yield return null;
            }

            _canvasGroup.alpha = 0f;
            _canvasGroup.blocksRaycasts = false;
            _canvas.enabled = false;
            IsBlack = false;
            _currentFade = null;
            onComplete?.Invoke();
        }

        private void StopCurrentFade()
        {
            if (_currentFade != null)
            {
                StopCoroutine(_currentFade);
                _currentFade = null;
            }
        }

        private void CreateOverlay()
        {
            // Canvas
            var canvasGo = new GameObject("SceneTransitionOverlay");
            canvasGo.transform.SetParent(transform, false);

            _canvas = canvasGo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sort order keeps the overlay above other screen-space canvases.
            _canvas.sortingOrder = 9999; // On top of everything

            var scaler = canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Portrait reference resolution; the image is stretched to full screen anyway, so this
            // only affects scaling of child content.
            scaler.referenceResolution = new Vector2(1080f, 1920f);

            // Raycaster so the black overlay can block touches while active.
            canvasGo.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            _canvasGroup = canvasGo.AddComponent<CanvasGroup>();
            _canvasGroup.alpha = 0f;
            _canvasGroup.blocksRaycasts = false;

            // Black Image (fullscreen)
            var imageGo = new GameObject("BlackOverlay");
            imageGo.transform.SetParent(canvasGo.transform, false);

            _blackImage = imageGo.AddComponent<UnityEngine.UI.Image>();
            _blackImage.color = Color.black;
            _blackImage.raycastTarget = true; // Block touches when covering screen

            var rect = imageGo.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
