using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace ProjectDual.App
{
    /// <summary>
    /// Title screen controller: pulsing "Touch to Start" text + tap to transition to Lobby.
    /// Attached to Title scene UI.
    /// </summary>
    public class TitleScreenController : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text touchToStartText;
        [SerializeField] private TMP_Text versionText;
        [SerializeField] private TMP_Text seasonBadgeText;

        [Header("Animation")]
        [SerializeField] private float pulseMinAlpha = 0.3f;
        [SerializeField] private float pulseDuration = 1.2f;

        /// <summary>
        /// Set on the first tap and never cleared, so later taps before the scene changes are
        /// ignored.
        /// </summary>
        private bool _isTransitioning;
        private Tween _pulseTween;

        private void Start()
        {
            // Show version
            if (versionText != null)
            {
                versionText.text = $"v{Application.version}";
            }

            // Season badge
            if (seasonBadgeText != null)
            {
                seasonBadgeText.text = "Season 0 Beta";
            }

            // Start pulsing
            StartPulseAnimation();
        }

        private void OnDestroy()
        {
            _pulseTween?.Kill();
        }

        private void Update()
        {
            if (_isTransitioning)
                return;

            // Check for touch / click input
            bool inputDetected = false;

            // Touch input (mobile)
            if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame)
            {
                inputDetected = true;
            }
            // Mouse click (editor/desktop)
            else if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            {
                inputDetected = true;
            }

            if (inputDetected)
            {
                OnTouchDetected();
            }
        }

        /// <summary>
        /// 터치 감지 시 로비로 이동.
        /// </summary>
        private void OnTouchDetected()
        {
            if (_isTransitioning)
                return;

            _isTransitioning = true;
            // The pulse is stopped before the scene unloads, and OnDestroy kills it again if the
            // object goes away first.
            _pulseTween?.Kill();

            LoadLobby();
        }

        /// <summary>
        /// Load Lobby via SceneRouter.
        /// </summary>
        private void LoadLobby()
        {
            var sceneRouter = AppRoot.I?.SceneRouter;
            if (sceneRouter != null)
            {
                sceneRouter.LoadLobby();
            }
            else
            {
                // Direct load without a fade, used when the title scene runs without an AppRoot,
                // for example when played alone in the editor.
                SceneManager.LoadScene("Lobby");
            }
        }

        /// <summary>
        /// Pulse "Touch to Start" text with DOTween alpha animation.
        /// Makes it loop continuously between pulseMinAlpha and full visibility.
        /// </summary>
        private void StartPulseAnimation()
        {
            if (touchToStartText == null)
                return;

            _pulseTween?.Kill();

            // Alpha pulse: full -> pulseMinAlpha -> full (looping)
            _pulseTween = touchToStartText
                .DOFade(pulseMinAlpha, pulseDuration)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo);
        }
    }
}
