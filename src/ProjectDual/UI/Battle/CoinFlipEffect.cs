/*
 * Plays a coin toss animation that ends on the first-player or second-player face, then hides
 * itself and raises OnFlipComplete. PlayCoinFlip starts the CoinFlipSequence coroutine at once
 * when the object is active. Otherwise it stores the request in the pending fields, activates
 * inactive ancestors and the object, and OnEnable, which runs inside SetActive, starts the
 * coroutine. The coroutine builds one DOTween sequence: an overlapping rise, spin and fall, two
 * shrinking bounces, an optional result text, a hold and a fade-out. Completion or Stop clears
 * _isPlaying, hides both renderers and deactivates rootObject.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 동전 던지기 연출 (선공/후공 결정)
    ///
    /// 구조:
    /// CoinFlipEffect (이 스크립트, rootObject 할당)
    /// └── Coin (SpriteRenderer + coinTransform 할당)
    /// </summary>
    public class CoinFlipEffect : MonoBehaviour
    {
        /// <summary>
        /// Deactivated when the sequence completes and by Stop; while it is null the object stays
        /// active after the flip.
        /// </summary>
        [Header("Root Object")]
        [Tooltip("연출 완료 후 비활성화할 루트 오브젝트 (자기 자신 할당)")]
        public GameObject rootObject;

        [Header("Coin Object")]
        [Tooltip("코인 SpriteRenderer (자식 오브젝트)")]
        [SerializeField] private SpriteRenderer coinRenderer;
        [Tooltip("코인 Transform (회전/이동 대상)")]
        [SerializeField] private Transform coinTransform;

        [Header("Coin Sprites")]
        [Tooltip("선공 면 (앞면)")]
        [SerializeField] private Sprite firstPlayerSprite;
        [Tooltip("후공 면 (뒷면)")]
        [SerializeField] private Sprite secondPlayerSprite;

        [Header("Result Text (Optional)")]
        [Tooltip("결과 텍스트 SpriteRenderer")]
        [SerializeField] private SpriteRenderer resultTextRenderer;
        [Tooltip("선공 텍스트 스프라이트")]
        [SerializeField] private Sprite firstResultSprite;
        [Tooltip("후공 텍스트 스프라이트")]
        [SerializeField] private Sprite secondResultSprite;

        [Header("Animation Settings")]
        [Tooltip("코인 시작 위치 (로컬)")]
        [SerializeField] private Vector3 startPosition = new Vector3(0, -2f, 0);
        [Tooltip("코인 최고점 위치 (로컬)")]
        [SerializeField] private Vector3 peakPosition = new Vector3(0, 2f, 0);
        [Tooltip("코인 착지 위치 (로컬)")]
        [SerializeField] private Vector3 endPosition = new Vector3(0, 0, 0);
        /// <summary>
        /// Whole turns around the local X axis; this also sets the spin speed and the number of
        /// face swaps, two per turn: 5 turns over 0.4 + 0.6 s is one turn every 0.2 s.
        /// </summary>
        [Tooltip("총 회전 횟수")]
        [SerializeField] private int flipCount = 5;
        [Tooltip("상승 시간")]
        [SerializeField] private float riseTime = 0.4f;
        [Tooltip("하강 시간")]
        [SerializeField] private float fallTime = 0.6f;
        /// <summary>
        /// Height of the first bounce above endPosition.y; the second bounce reaches 30 percent of
        /// it in half of bounceTime.
        /// </summary>
        [Tooltip("바운스 높이")]
        [SerializeField] private float bounceHeight = 0.3f;
        [Tooltip("바운스 시간")]
        [SerializeField] private float bounceTime = 0.15f;
        [Tooltip("결과 표시 후 대기 시간")]
        [SerializeField] private float resultHoldTime = 1f;
        [Tooltip("페이드아웃 시간")]
        [SerializeField] private float fadeOutTime = 0.3f;

        [Header("Audio (Optional)")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip coinFlipSound;
        [SerializeField] private AudioClip coinLandSound;

        [Header("Debug")]
        [SerializeField] private bool testOnStart = false;
        [SerializeField] private bool testIsFirst = true;

        /// <summary>
        /// Killed by Stop and OnDestroy, and before a new sequence is built, so one sequence at
        /// most drives the coin.
        /// </summary>
        private Sequence _flipSequence;
        /// <summary>
        /// Set by PlayCoinFlip and cleared on completion, by Stop or when activation fails; while
        /// it is set, further PlayCoinFlip calls are refused.
        /// </summary>
        private bool _isPlaying;
        /// <summary>
        /// When PlayCoinFlip has to activate the object, these fields hold the request: whichever
        /// of OnEnable or PlayCoinFlip sees the flag first starts the coroutine and clears it, and
        /// the other does nothing.
        /// </summary>
        private bool _pendingStart;
        private bool _pendingIsFirstPlayer;
        /// <summary>
        /// Raised when the animation finishes and also when activation fails, so listeners hear
        /// back even if nothing played; Stop does not raise it.
        /// </summary>
        public event System.Action OnFlipComplete;

        public bool IsPlaying => _isPlaying;

        /// <summary>
        /// Fills in missing references from the first child SpriteRenderer and hides both
        /// renderers; on first activation this runs before OnEnable, so the coroutine's ShowVisuals
        /// comes after it.
        /// </summary>
        private void Awake()
        {
            if (coinRenderer == null)
            {
                coinRenderer = GetComponentInChildren<SpriteRenderer>();
            }
            if (coinTransform == null && coinRenderer != null)
            {
                coinTransform = coinRenderer.transform;
            }

            HideVisuals();
        }

        private void Start()
        {
            if (testOnStart)
            {
                PlayCoinFlip(testIsFirst);
            }
        }

        /// <summary>
        /// Runs synchronously inside the SetActive(true) call in PlayCoinFlip, so the coroutine
        /// starts before that call returns.
        /// </summary>
        private void OnEnable()
        {
            if (_pendingStart)
            {
                _pendingStart = false;
                StartCoroutine(CoinFlipSequence(_pendingIsFirstPlayer));
            }
        }

        private void OnDestroy()
        {
            _flipSequence?.Kill();
        }

        /// <summary>
        /// 동전 던지기 연출 시작
        /// </summary>
        /// <param name="isFirstPlayer">true면 선공, false면 후공</param>
        public void PlayCoinFlip(bool isFirstPlayer)
        {
            if (_isPlaying)
            {
                Debug.LogWarning("[CoinFlipEffect] Already playing!");
                return;
            }

            _isPlaying = true;

            // An active object can run the coroutine straight away and the pending fields stay
            // untouched.
            if (gameObject.activeInHierarchy)
            {
                Debug.Log("[CoinFlipEffect] Starting immediately (already active)");
                StartCoroutine(CoinFlipSequence(isFirstPlayer));
                return;
            }

            _pendingStart = true;
            _pendingIsFirstPlayer = isFirstPlayer;

            // activeInHierarchy also needs every ancestor active, so ancestors are switched on
            // before the object itself.
            EnsureParentsActive();
            gameObject.SetActive(true);

            // Normally OnEnable has already started the coroutine and cleared _pendingStart here,
            // so this branch starts it only when OnEnable did not.
            if (gameObject.activeInHierarchy)
            {
                if (_pendingStart)
                {
                    _pendingStart = false;
                    Debug.Log("[CoinFlipEffect] Starting after SetActive");
                    StartCoroutine(CoinFlipSequence(isFirstPlayer));
                }
            }
            else
            {
                Debug.LogError($"[CoinFlipEffect] Cannot activate! Parent might be inactive. " +
                    $"activeSelf={gameObject.activeSelf}, activeInHierarchy={gameObject.activeInHierarchy}");
                // Activation failed: the state is rolled back and the event still fires so a
                // caller waiting on it can continue.
                _isPlaying = false;
                _pendingStart = false;
                OnFlipComplete?.Invoke();
            }
        }

        /// <summary>
        /// 연출 즉시 중지
        /// </summary>
        public void Stop()
        {
            // Killing the sequence skips its OnComplete, so Stop repeats that cleanup itself,
            // except for raising OnFlipComplete.
            _flipSequence?.Kill();
            _isPlaying = false;
            _pendingStart = false;
            HideVisuals();
            if (rootObject != null)
            {
                rootObject.SetActive(false);
            }
        }

        /// <summary>
        /// Walks from the parent up to the root and activates each ancestor whose own active flag
        /// is off, in child-to-root order.
        /// </summary>
        private void EnsureParentsActive()
        {
            var parent = transform.parent;
            while (parent != null)
            {
                if (!parent.gameObject.activeSelf)
                {
                    Debug.LogWarning($"[CoinFlipEffect] Parent '{parent.name}' was inactive, activating it");
                    parent.gameObject.SetActive(true);
                }
                parent = parent.parent;
            }
        }

        /// <summary>
        /// Only toggles renderer.enabled; sprites, colors and the transform keep their last values
        /// until CoinFlipSequence resets them.
        /// </summary>
        private void HideVisuals()
        {
            if (coinRenderer != null)
            {
                coinRenderer.enabled = false;
            }
            if (resultTextRenderer != null)
            {
                resultTextRenderer.enabled = false;
            }
        }

        private void ShowVisuals()
        {
            if (coinRenderer != null)
            {
                coinRenderer.enabled = true;
            }
        }

        /// <summary>
        /// With default settings and a result renderer, the sequence takes 1.0 s of flight, 0.45 s
        /// of bounces, 0.3 s of text, a 1 s hold and a 0.3 s fade, 3.05 s in all.
        /// </summary>
        private IEnumerator CoinFlipSequence(bool isFirstPlayer)
        {
            Debug.Log($"[CoinFlipEffect] CoinFlipSequence started: isFirstPlayer={isFirstPlayer}");

            ShowVisuals();

            if (coinTransform != null)
            {
                // Undoes the position, rotation and scale a previous run left on the coin.
                coinTransform.localPosition = startPosition;
                coinTransform.localRotation = Quaternion.identity;
                coinTransform.localScale = Vector3.one;
            }

            if (coinRenderer != null)
            {
                // Full white restores the alpha that the previous run's fade-out left at 0.
                coinRenderer.color = Color.white;
                coinRenderer.sprite = Random.value > 0.5f ? firstPlayerSprite : secondPlayerSprite;
            }

            if (resultTextRenderer != null)
            {
                // Alpha 0 so the later DOFade(1f) fades the text in from invisible.
                resultTextRenderer.color = new Color(1f, 1f, 1f, 0f);
                resultTextRenderer.enabled = false;
            }

            PlaySound(coinFlipSound);

            _flipSequence?.Kill();
            _flipSequence = DOTween.Sequence();

            // With the defaults, totalFlipTime is 1.0 s and flipInterval is 0.2 s, the length of
            // one turn.
            float totalFlipTime = riseTime + fallTime;
            float flipInterval = totalFlipTime / flipCount;

            _flipSequence.Append(
                coinTransform.DOLocalMove(peakPosition, riseTime).SetEase(Ease.OutQuad)
            );

            // Joined to the rise but running for rise + fall, so the spin continues through the
            // fall that is inserted after it; the rotation ends on a whole number of turns and the
            // coin lands face-on.
            _flipSequence.Join(
                coinTransform.DOLocalRotate(new Vector3(360f * flipCount, 0, 0), totalFlipTime, RotateMode.FastBeyond360)
                    .SetEase(Ease.Linear)
            );

            // Queues 2 * flipCount face swaps, one per half turn; the defaults give ten callbacks
            // at 0.0, 0.1 … 0.9 s. Even indices show the second-player face and odd ones the
            // first, but the last index shows the real result, so the coin shows its final face at
            // 0.9 s, before it lands at 1.0 s.
            for (int i = 0; i < flipCount * 2; i++)
            {
                float flipTime = flipInterval * 0.5f * i;
                // Copied into a local so each lambda keeps its own index.
                int frameIndex = i;
                _flipSequence.InsertCallback(flipTime, () =>
                {
                    if (coinRenderer != null)
                    {
                        if (frameIndex == flipCount * 2 - 1)
                        {
                            coinRenderer.sprite = isFirstPlayer ? firstPlayerSprite : secondPlayerSprite;
                        }
                        else
                        {
                            coinRenderer.sprite = frameIndex % 2 == 0 ? secondPlayerSprite : firstPlayerSprite;
                        }
                    }
                });
            }

            // Inserted at the end of the rise tween, not after the longer rotation, so the fall
            // overlaps the remaining spin.
            _flipSequence.Insert(riseTime,
                coinTransform.DOLocalMove(endPosition, fallTime).SetEase(Ease.InQuad)
            );

            // Appended at the end of the longest flight tween, riseTime + fallTime, which is when
            // the fall ends.
            _flipSequence.AppendCallback(() => PlaySound(coinLandSound));

            // The bounces move only Y. The defaults rise 0.3 in 0.15 s and drop back, then rise
            // 0.09 in 0.075 s and drop back, 0.45 s in total.
            _flipSequence.Append(
                coinTransform.DOLocalMoveY(endPosition.y + bounceHeight, bounceTime)
                    .SetEase(Ease.OutQuad)
            );
            _flipSequence.Append(
                coinTransform.DOLocalMoveY(endPosition.y, bounceTime)
                    .SetEase(Ease.InQuad)
            );
            _flipSequence.Append(
                coinTransform.DOLocalMoveY(endPosition.y + bounceHeight * 0.3f, bounceTime * 0.5f)
                    .SetEase(Ease.OutQuad)
            );
            _flipSequence.Append(
                coinTransform.DOLocalMoveY(endPosition.y, bounceTime * 0.5f)
                    .SetEase(Ease.InQuad)
            );

            if (resultTextRenderer != null)
            {
                // Sprite and visibility are set only when the sequence reaches this point, after
                // the coin has settled.
                _flipSequence.AppendCallback(() =>
                {
                    resultTextRenderer.sprite = isFirstPlayer ? firstResultSprite : secondResultSprite;
                    resultTextRenderer.enabled = true;
                });
                _flipSequence.Append(
                    resultTextRenderer.DOFade(1f, 0.2f)
                );
                // Joined to the 0.2 s fade, the 0.3 s punch makes this step last 0.3 s.
                _flipSequence.Join(
                    resultTextRenderer.transform.DOPunchScale(Vector3.one * 0.2f, 0.3f, 2, 1f)
                );
            }

            // Keeps the result on screen before both renderers fade out together.
            _flipSequence.AppendInterval(resultHoldTime);

            _flipSequence.Append(
                coinRenderer.DOFade(0f, fadeOutTime)
            );
            if (resultTextRenderer != null)
            {
                _flipSequence.Join(
                    resultTextRenderer.DOFade(0f, fadeOutTime)
                );
            }

            // Clearing _isPlaying before the event lets a handler start another flip; when
            // rootObject is this object, that call reactivates it through the pending path.
            _flipSequence.OnComplete(() =>
            {
                Debug.Log("[CoinFlipEffect] Animation complete");
                _isPlaying = false;
                HideVisuals();
                if (rootObject != null)
                {
                    rootObject.SetActive(false);
                    Debug.Log("[CoinFlipEffect] Root object deactivated");
                }
                OnFlipComplete?.Invoke();
            });

            yield return _flipSequence.WaitForCompletion();
        }

        /// <summary>
        /// Plays nothing when the source or the clip is unassigned; PlayOneShot lets the landing
        /// sound overlap the flip sound.
        /// </summary>
        private void PlaySound(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                audioSource.PlayOneShot(clip);
            }
        }
    }
}
