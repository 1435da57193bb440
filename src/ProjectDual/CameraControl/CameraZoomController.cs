/*
 * Moves the main camera between two presets, a farther card view and a closer, steeper combat
 * view. It does this by tweening world Y, world Z and X rotation whenever the battle selection
 * switches between attack and non-attack. It listens to BattleStateManager mode and selection
 * events. Subscription retries until the manager exists, then snaps the camera to the matching
 * preset. _wasInAttackMode records the last applied preset so tweens start only when that state
 * flips. The Resolving mode leaves the camera where it is. Screen shake runs as a separate tween
 * that zoom changes do not cancel.
 */
using DG.Tweening;
using ProjectDual.Net;
using UnityEngine;

namespace ProjectDual.CameraControl
{
    /// <summary>
    /// Controls camera zoom/position based on battle mode.
    /// - Card Mode: Camera pulls back for better card field visibility
    /// - Attack Mode: Camera zooms in on combat area
    /// - Resolving Mode: Camera holds position during combat animations
    /// Subscribes to BattleStateManager events for automatic transitions.
    /// </summary>
    public class CameraZoomController : MonoBehaviour
    {
        [Header("Camera Reference")]
        [SerializeField] private Camera _mainCamera;

        /// <summary>
        /// Inspector defaults place the card view at Y 0, Z -14 with a -3.5 degree tilt.
        /// </summary>
        [Header("Card Mode Position")]
        [Tooltip("카드 모드 카메라 Y 위치")]
        [SerializeField] private float _cardModeY = 0f;
        [Tooltip("카드 모드 카메라 Z 위치 (멀리)")]
        [SerializeField] private float _cardModeZ = -14f;
        [Tooltip("카드 모드 카메라 X 회전 (도)")]
        [SerializeField] private float _cardModeRotX = -3.5f;

        /// <summary>
        /// The combat view defaults to Y 1, Z -11 and -12 degrees: three units closer and tilted
        /// further than the card view.
        /// </summary>
        [Header("Combat Mode Position")]
        [Tooltip("전투 모드 카메라 Y 위치")]
        [SerializeField] private float _combatModeY = 1f;
        [Tooltip("전투 모드 카메라 Z 위치 (가까이)")]
        [SerializeField] private float _combatModeZ = -11f;
        [Tooltip("전투 모드 카메라 X 회전 (도) - 내려다보는 각도")]
        [SerializeField] private float _combatModeRotX = -12f;

        [Header("Animation")]
        [SerializeField] private float _zoomDuration = 0.4f;
        [SerializeField] private Ease _zoomEase = Ease.OutQuad;

        /// <summary>
        /// Values ShakeOnBaseHit passes to Shake.
        /// </summary>
        [Header("Screen Shake")]
        [Tooltip("기지 피격 시 흔들림 지속 시간")]
        [SerializeField] private float _shakeBaseDuration = 0.25f;
        [Tooltip("기지 피격 시 흔들림 강도")]
        [SerializeField] private float _shakeBaseStrength = 0.4f;
        [Tooltip("기지 피격 시 흔들림 진동 횟수")]
        [SerializeField] private int _shakeBaseVibrato = 25;

        [Header("Debug")]
        [SerializeField] private bool _logChanges = false;

        /// <summary>
        /// Handles to the running zoom tweens, kept so KillTweens can stop them before new ones
        /// start.
        /// </summary>
        private Tweener _zoomTweenY;
        private Tweener _zoomTweenZ;
        private Tweener _zoomTweenRotX;
        private Tweener _shakeTween;

        // Singleton
        public static CameraZoomController Instance { get; private set; }

        /// <summary>
        /// Prevents double subscription when SubscribeToEvents runs again from OnEnable or from its
        /// own delayed retry.
        /// </summary>
        private bool _isSubscribed;
        /// <summary>
        /// The preset last applied: true for combat, false for card. UpdateCameraPosition compares
        /// against it, and ResetPosition inverts it to force a refresh.
        /// </summary>
        private bool _wasInAttackMode;

        private void Awake()
        {
            // A second instance destroys its own GameObject and leaves the existing Instance in
            // place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Auto-find main camera if not assigned
            if (_mainCamera == null)
            {
                _mainCamera = Camera.main;
            }

            // Without a camera the component disables itself, because every movement method works
            // through _mainCamera.
            if (_mainCamera == null)
            {
                Debug.LogError("[CameraZoomController] Main Camera not found!");
                enabled = false;
            }
        }

        private void OnEnable()
        {
            SubscribeToEvents();
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
            KillTweens();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            KillTweens();
        }

        private void SubscribeToEvents()
        {
            if (_isSubscribed) return;

            // If the manager does not exist yet, the method reschedules itself every 0.1 s until
            // it does. On success the camera snaps to the current preset, so the first tween
            // starts from a known position.
            if (BattleStateManager.HasInstance)
            {
                BattleStateManager.Instance.OnModeChanged += OnModeChanged;
                BattleStateManager.Instance.OnSelectionChanged += OnSelectionChanged;
                _isSubscribed = true;

                // Set initial position
                ApplyImmediatePosition();
            }
            else
            {
                // Retry after a short delay
                Invoke(nameof(SubscribeToEvents), 0.1f);
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (!_isSubscribed) return;

            if (BattleStateManager.HasInstance)
            {
                BattleStateManager.Instance.OnModeChanged -= OnModeChanged;
                BattleStateManager.Instance.OnSelectionChanged -= OnSelectionChanged;
            }
            // The flag is cleared even when the manager is already gone, so a later OnEnable can
            // subscribe again.
            _isSubscribed = false;
        }

        /// <summary>
        /// Called when BattleStateManager mode changes.
        /// </summary>
        private void OnModeChanged(BattleStateManager.InputMode mode)
        {
            // Don't change camera during resolve - hold position
            if (mode == BattleStateManager.InputMode.Resolving)
            {
                if (_logChanges) Debug.Log("[CameraZoomController] Resolving mode - keeping position");
                return;
            }

            // Other modes go through UpdateCameraPosition, which moves the camera only if the
            // attack state differs from the last applied one.
            UpdateCameraPosition();
        }

        /// <summary>
        /// Called when selection changes (may indicate attack mode).
        /// </summary>
        private void OnSelectionChanged()
        {
            // A selection change alone can switch presets, for example choosing an attacker while
            // the mode stays the same.
            UpdateCameraPosition();
        }

        /// <summary>
        /// Updates camera position based on attack mode.
        /// </summary>
        private void UpdateCameraPosition()
        {
            if (!BattleStateManager.HasInstance) return;

            // Attack mode means the selection is AttackReady or already has an attacker. Every
            // other selection uses the card preset.
            var state = BattleStateManager.Instance;

            // Don't change during resolve
            if (state.CurrentMode == BattleStateManager.InputMode.Resolving)
                return;

            // Attack mode: AttackReady selection or formal attack
            bool isAttackMode = state.Selection.Type == SelectionType.AttackReady || state.Selection.HasAttacker;

            // Check if attack mode changed
            if (isAttackMode != _wasInAttackMode)
            {
                // Because the flag is stored before tweening, repeated events in the same state
                // start nothing. For example, two selection events while an attacker stays
                // selected start only one tween.
                _wasInAttackMode = isAttackMode;

                float targetY = isAttackMode ? _combatModeY : _cardModeY;
                float targetZ = isAttackMode ? _combatModeZ : _cardModeZ;
                float targetRotX = isAttackMode ? _combatModeRotX : _cardModeRotX;

                if (_logChanges) Debug.Log($"[CameraZoomController] Attack mode: {isAttackMode}, moving to Y={targetY}, Z={targetZ}, RotX={targetRotX}");

                AnimateToPosition(targetY, targetZ, targetRotX);
            }
        }

        /// <summary>
        /// Animates camera Y, Z position and X rotation.
        /// </summary>
        private void AnimateToPosition(float targetY, float targetZ, float targetRotX)
        {
            if (_mainCamera == null) return;

            // Killing the old tweens first lets a reversal mid-animation start from the current
            // pose instead of two tweens driving the same axis. The independent-update flag makes
            // these tweens ignore Time.timeScale, so they keep running while the game is paused or
            // slowed.
            KillTweens();

            // World position tween (Y + Z)
            _zoomTweenY = _mainCamera.transform.DOMoveY(targetY, _zoomDuration)
                .SetEase(_zoomEase)
                .SetUpdate(UpdateType.Normal, true);

            // DORotate below targets (rotX, 0, 0), so the Y and Z Euler angles end at 0.
            // ApplyImmediatePosition instead keeps those angles.
            _zoomTweenZ = _mainCamera.transform.DOMoveZ(targetZ, _zoomDuration)
                .SetEase(_zoomEase)
                .SetUpdate(UpdateType.Normal, true);

            // Rotation tween
            _zoomTweenRotX = _mainCamera.transform.DORotate(new Vector3(targetRotX, 0, 0), _zoomDuration)
                .SetEase(_zoomEase)
                .SetUpdate(UpdateType.Normal, true);
        }

        /// <summary>
        /// Sets position immediately without animation.
        /// </summary>
        private void ApplyImmediatePosition()
        {
            if (_mainCamera == null) return;
            if (!BattleStateManager.HasInstance) return;

            var state = BattleStateManager.Instance;
            // Storing the state here keeps the next update from re-tweening to the preset that was
            // just applied.
            bool isAttackMode = state.Selection.Type == SelectionType.AttackReady || state.Selection.HasAttacker;
            _wasInAttackMode = isAttackMode;

            float y = isAttackMode ? _combatModeY : _cardModeY;
            float z = isAttackMode ? _combatModeZ : _cardModeZ;
            float rotX = isAttackMode ? _combatModeRotX : _cardModeRotX;

            // World position
            Vector3 pos = _mainCamera.transform.position;
            pos.y = y;
            pos.z = z;
            _mainCamera.transform.position = pos;

            // Rotation - preserve Y and Z, modify X only
            Vector3 euler = _mainCamera.transform.eulerAngles;
            // Only the X angle is replaced. The camera keeps its existing Y and Z Euler angles.
            euler.x = rotX;
            _mainCamera.transform.eulerAngles = euler;

            if (_logChanges) Debug.Log($"[CameraZoomController] Immediate position Y={y}, Z={z}, RotX={rotX}, attackMode={isAttackMode}");
        }

        /// <summary>
        /// Kills active tweens.
        /// </summary>
        private void KillTweens()
        {
            // The IsActive check skips tweens that already completed or were killed, and each
            // field is cleared either way. _shakeTween is not touched here, so disabling the
            // component leaves a running shake alone.
            if (_zoomTweenY != null && _zoomTweenY.IsActive())
            {
                _zoomTweenY.Kill();
            }
            _zoomTweenY = null;

            if (_zoomTweenZ != null && _zoomTweenZ.IsActive())
            {
                _zoomTweenZ.Kill();
            }
            _zoomTweenZ = null;

            if (_zoomTweenRotX != null && _zoomTweenRotX.IsActive())
            {
                _zoomTweenRotX.Kill();
            }
            _zoomTweenRotX = null;
        }

        /// <summary>
        /// Triggers screen shake effect.
        /// </summary>
        public void Shake(float duration, float strength, int vibrato = 20)
        {
            if (_mainCamera == null) return;

            // Kill existing shake only
            if (_shakeTween != null && _shakeTween.IsActive())
            {
                // Only the previous shake stops. Zoom tweens keep running, and both they and the
                // shake change the transform position at the same time.
                _shakeTween.Kill();
            }

            // World position shake (각도/위치 무관하게 정확히 흔들림)
            _shakeTween = _mainCamera.transform.DOShakePosition(duration, strength, vibrato, 90f)
                .SetUpdate(UpdateType.Normal, true);

            if (_logChanges) Debug.Log($"[CameraZoomController] Shake: duration={duration}, strength={strength}");
        }

        /// <summary>
        /// 기지 피격 시 강한 흔들림 (짧고 타격감 있게).
        /// </summary>
        public void ShakeOnBaseHit()
        {
            // With inspector defaults this is a 0.25 s shake at strength 0.4 with 25 vibrations.
            Shake(_shakeBaseDuration, _shakeBaseStrength, _shakeBaseVibrato);
        }

        /// <summary>
        /// Manual position change (for special cases).
        /// </summary>
        public void MoveTo(float targetY, float targetZ, float? targetRotX = null, float? duration = null)
        {
            KillTweens();

            // These tweens use the default update, so unlike AnimateToPosition they follow
            // Time.timeScale. Rotation is tweened only when targetRotX is given. _wasInAttackMode
            // is left unchanged, so the camera stays here until the attack state next changes.
            float dur = duration ?? _zoomDuration;
            _zoomTweenY = _mainCamera.transform.DOMoveY(targetY, dur).SetEase(_zoomEase);
            _zoomTweenZ = _mainCamera.transform.DOMoveZ(targetZ, dur).SetEase(_zoomEase);

            if (targetRotX.HasValue)
            {
                _zoomTweenRotX = _mainCamera.transform.DORotate(new Vector3(targetRotX.Value, 0, 0), dur).SetEase(_zoomEase);
            }
        }

        /// <summary>
        /// Resets camera to default position.
        /// </summary>
        public void ResetPosition()
        {
            // Inverting the flag guarantees a mismatch, so the current preset is tweened to again
            // even if the state has not changed. If UpdateCameraPosition returns early (no
            // manager, or Resolving), the inverted value stays and the next update triggers the
            // move.
            _wasInAttackMode = !_wasInAttackMode; // Force update
            UpdateCameraPosition();
        }
    }
}
