/*
 * Shows a card briefly when ShowOverflow is called, plays a burn-away sequence over it, then hides
 * the whole object again. ShowOverflow activates the object, fills the card view, plays the sound,
 * turns on the burn effect, fires the Show trigger and starts a timer. Two animation events
 * continue the chain: OnAppearComplete fires Discard, and OnDiscardComplete hides everything. If
 * those events never arrive, the timer hides the card after autoHideDelay. The _isPlaying flag
 * blocks overlapping calls until HideImmediate clears it, and because Awake deactivates the
 * object, another component must hold a reference and call ShowOverflow.
 */
using System.Collections;
using UnityEngine;
using ProjectDual.Cards;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 오버플로우 카드 컨트롤러
    /// 손패/덱이 가득 찼을 때 카드가 소각되는 연출을 담당한다.
    /// 카드 생성 → 나타남 → 소각 (사라짐) 연출
    /// </summary>
    public class OverflowCardController : MonoBehaviour
    {
        [Header("Card View")]
        [SerializeField] private UnitInfoCardView cardView;
        
        [Header("Animation")]
        [SerializeField] private Animator animator;
        
        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip overflowSound;
        
        [Header("Effect (Optional)")]
        [Tooltip("카드 위에 표시할 이펙트 오브젝트")]
        [SerializeField] private GameObject burnEffect;
        
        [Tooltip("애니메이션 완료 후 자동 숨김까지 대기 시간")]
        [SerializeField] private float autoHideDelay = 2.5f;
        
        // Animator 파라미터
        private static readonly int ANIM_TRIGGER_SHOW = Animator.StringToHash("Show");
        private static readonly int ANIM_TRIGGER_DISCARD = Animator.StringToHash("Discard");
        private static readonly int ANIM_TRIGGER_HIDE = Animator.StringToHash("Hide");
        
        /// <summary>
        /// True from the start of ShowOverflow until HideImmediate runs, whether the hide comes
        /// from the discard event, the timer or ForceHide.
        /// </summary>
        private bool _isPlaying;
        /// <summary>
        /// Handle of the running timer, kept so a new show or a disable can stop it.
        /// </summary>
        private Coroutine _autoHideCoroutine;
        
        /// <summary>
        /// 현재 연출 중인지
        /// </summary>
        public bool IsPlaying => _isPlaying;
        
        private void Awake()
        {
            // 초기 상태: 숨김
            if (cardView != null)
            {
                cardView.HideImmediate();
            }
            
            if (burnEffect != null)
            {
                burnEffect.SetActive(false);
            }
            
            // Deactivating here also runs OnDisable, so the object starts hidden with no timer
            // handle left over.
            gameObject.SetActive(false);
        }
        
        private void OnDisable()
        {
            // Unity stops coroutines when the object is deactivated, and clearing the handle here
            // keeps StopAutoHide from later stopping a coroutine that is already dead.
            StopAutoHide();
        }
        
        /// <summary>
        /// 오버플로우 연출 시작
        /// </summary>
        /// <param name="cardDef">표시할 카드 정의</param>
        public void ShowOverflow(in CardDef cardDef)
        {
            // A second card arriving mid-sequence is dropped, not queued, so callers should check
            // IsPlaying when each card must be seen.
            if (_isPlaying)
            {
                Debug.LogWarning("[OverflowCard] Already playing, skipping");
                return;
            }
            
            // The flag is set before the object is activated, which also must happen before
            // StartAutoHide, because StartCoroutine needs an active object.
            _isPlaying = true;
            
            // 1. 카드 데이터 설정 및 표시
            gameObject.SetActive(true);
            
            if (cardView != null)
            {
                cardView.Show(in cardDef);
            }
            
            // 2. 사운드 재생
            PlaySound();
            
            // 3. 이펙트 활성화 (있으면)
            if (burnEffect != null)
            {
                burnEffect.SetActive(true);
            }
            
            // 4. 애니메이션 시작
            if (animator != null)
            {
                animator.SetTrigger(ANIM_TRIGGER_SHOW);
            }
            
            // 5. 자동 숨김 타이머 시작
            StartAutoHide();
            
            Debug.Log($"[OverflowCard] ShowOverflow: {cardDef.name}");
        }
        
        /// <summary>
        /// 강제로 즉시 숨김
        /// </summary>
        public void ForceHide()
        {
            // The timer is stopped first so it cannot fire after this hide.
            StopAutoHide();
            HideImmediate();
        }
        
        /// <summary>
        /// Animation Event에서 호출: 카드 나타남 완료, 소각 시작
        /// </summary>
        public void OnAppearComplete()
        {
            Debug.Log("[OverflowCard] OnAppearComplete");
            
            if (animator != null)
            {
                // Moves the animator from the appear state to the discard state, which should end
                // in the OnDiscardComplete event.
                animator.SetTrigger(ANIM_TRIGGER_DISCARD);
            }
        }
        
        /// <summary>
        /// Animation Event에서 호출: 소각 완료
        /// </summary>
        public void OnDiscardComplete()
        {
            Debug.Log("[OverflowCard] OnDiscardComplete");
            HideImmediate();
        }
        
        private void PlaySound()
        {
            if (audioSource != null && overflowSound != null)
            {
                audioSource.PlayOneShot(overflowSound);
            }
        }
        
        private void StartAutoHide()
        {
            StopAutoHide();
            _autoHideCoroutine = StartCoroutine(AutoHideCoroutine());
        }
        
        private void StopAutoHide()
        {
            if (_autoHideCoroutine != null)
            {
                StopCoroutine(_autoHideCoroutine);
                _autoHideCoroutine = null;
            }
        }
        
        private IEnumerator AutoHideCoroutine()
        {
            // The wait uses scaled game time, so with the default of 2.5 seconds a paused time
            // scale also pauses the fallback hide.
            yield return new WaitForSeconds(autoHideDelay);
            
            // Skips the hide when something else has already cleared the flag.
            if (_isPlaying)
            {
                Debug.Log("[OverflowCard] Auto hide triggered");
                HideImmediate();
            }
        }
        
        private void HideImmediate()
        {
            // Clearing the flag first lets the next ShowOverflow call go ahead.
            _isPlaying = false;
            
            if (cardView != null)
            {
                cardView.HideImmediate();
            }
            
            if (burnEffect != null)
            {
                burnEffect.SetActive(false);
            }
            
            if (animator != null)
            {
                // Resetting the triggers keeps a trigger that was never consumed from firing on
                // the next show.
                animator.ResetTrigger(ANIM_TRIGGER_SHOW);
                animator.ResetTrigger(ANIM_TRIGGER_DISCARD);
            }
            
            // Deactivating the object runs OnDisable, which stops and forgets the timer even when
            // this method is called from inside that timer.
            gameObject.SetActive(false);
        }
    }
}
