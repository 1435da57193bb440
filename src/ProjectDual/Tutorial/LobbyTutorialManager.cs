/*
 * Runs a one-time, five-step lobby guide for players who have finished the interactive tutorial
 * but have not yet seen this guide. StartIfNeeded checks the profile flags. StartTutorial then
 * builds the localized steps and launches the RunSteps coroutine. RunSteps shows each step on the
 * overlay after a delay and waits until OnManualAdvance sets the shared _stepDone flag. After the
 * last step, CompleteTutorial hides the overlay, marks LobbyTutorialDone and saves the profile
 * asynchronously.
 */
using System;
using System.Collections;
using ProjectDual.Backend;
using UnityEngine;

namespace ProjectDual.Tutorial
{
    /// <summary>
    /// LobbyTutorialManager — 로비 튜토리얼 오케스트레이터.
    /// 튜토리얼 완료 후 로비 진입 시 5단계 가이드 표시.
    /// 
    /// 흐름:
    /// 1. StartIfNeeded() 호출
    /// 2. UserProfile.TutorialCompleted && !LobbyTutorialDone → 시작
    /// 3. 로비 UI 위에 오버레이 표시
    /// 4. 완료 시 프로필 저장
    /// </summary>
    public class LobbyTutorialManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the first live instance and cleared in OnDestroy only by that same
        /// instance.
        /// </summary>
        public static LobbyTutorialManager Instance { get; private set; }

        [Header("UI")]
        [SerializeField] private TutorialOverlayUI overlayUI;

        [Header("Settings")]
        [SerializeField] private float stepDelay = 0.3f;

        private bool _isActive;
        /// <summary>
        /// Shared between RunSteps and OnManualAdvance: the coroutine resets it to false at each
        /// step and checks it every frame until the button handler sets it.
        /// </summary>
        private bool _stepDone;
        /// <summary>
        /// Holds -1 before any step has started, then the index of the step RunSteps is currently
        /// showing.
        /// </summary>
        private int _stepIndex = -1;

        public bool IsActive => _isActive;

        // ═══════════════════════════════════════════════
        // 싱글톤. 이미 다른 인스턴스가 있으면 자기 GameObject 를 파괴한다.
        // ═══════════════════════════════════════════════
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so destroying a duplicate in Awake
            // leaves the first instance registered.
            if (Instance == this) Instance = null;
        }

        // ═══════════════════════════════════════════════
        // 튜토리얼 시작 판단
        // ═══════════════════════════════════════════════
        public void StartIfNeeded()
        {
            if (UserDataManager.Instance == null) return;
            var profile = UserDataManager.Instance.Profile;
            if (profile == null) return;

            // 인터랙티브 튜토리얼 완료 + 로비 가이드 미완료
            if (!profile.TutorialCompleted) return;
            // Starts only when TutorialCompleted is true and LobbyTutorialDone is false; a missing
            // manager or profile also returns without starting.
            if (profile.LobbyTutorialDone) return;

            StartTutorial();
        }

        private void StartTutorial()
        {
            _isActive = true;
            _stepIndex = -1;

            // The steps are rebuilt on every start, so Loc.Get supplies strings in the language
            // current at that moment.
            BuildSteps();

            if (overlayUI != null)
                overlayUI.Hide();

            Debug.Log("[LobbyTutorial] Started");
            StartCoroutine(RunSteps());
        }

        // ═══════════════════════════════════════════════
        // 스텝 빌드
        // ═══════════════════════════════════════════════
        private LobbyStep[] _steps;

        private void BuildSteps()
        {
            _steps = new LobbyStep[]
            {
                new LobbyStep
                {
                    text = Loc.Get("ltut.welcome"),
                    subText = Loc.Get("ltut.tap_continue"),
                    highlight = HighlightTarget.None,
                },
                new LobbyStep
                {
                    text = Loc.Get("ltut.deck_edit"),
                    subText = Loc.Get("ltut.deck_limit"),
                    highlight = HighlightTarget.DeckEditButton,
                },
                new LobbyStep
                {
                    text = Loc.Get("ltut.shop"),
                    subText = Loc.Get("ltut.shop_sub"),
                    highlight = HighlightTarget.ShopButton,
                },
                new LobbyStep
                {
                    text = Loc.Get("ltut.ready"),
                    subText = "",
                    highlight = HighlightTarget.BattleButton,
                },
                new LobbyStep
                {
                    text = Loc.Get("ltut.glhf"),
                    subText = "",
                    highlight = HighlightTarget.None,
                },
            };
        }

        // ═══════════════════════════════════════════════
        // 스텝 실행
        // ═══════════════════════════════════════════════
        private IEnumerator RunSteps()
        {
            for (int i = 0; i < _steps.Length; i++)
            {
                _stepIndex = i;
                _stepDone = false;

                var step = _steps[i];

                yield return new WaitForSeconds(stepDelay);

                // With no overlay, the steps still run without showing anything, and each one
                // still waits for OnManualAdvance.
                if (overlayUI != null)
                {
                    overlayUI.Show(step.text, step.subText, step.highlight,
                        targetIndex: 0, isManual: true);
                }

                Debug.Log($"[LobbyTutorial] Step {i}: {step.text}");

                // "확인" 버튼 등으로 진행. OnManualAdvance() 에서 _stepDone=true.
                while (!_stepDone)
                    yield return null;
            }

            CompleteTutorial();
        }

        /// <summary>
        /// Overlay 의 "확인" 버튼에서 호출 — 현재 스텝을 즉시 진행.
        /// 외부(버튼 핸들러)에서만 호출하고, 실제 완료 처리는 RunSteps 의 wait 루프가 한다.
        /// </summary>
        public void OnManualAdvance()
        {
            // Presses that come before the guide starts or after it completes change nothing.
            if (!_isActive) return;
            _stepDone = true;
        }

        // ═══════════════════════════════════════════════
        // 완료 처리
        // ═══════════════════════════════════════════════
        private async void CompleteTutorial()
        {
            // Cleared before the save is awaited, so IsActive reports false immediately while the
            // save is still pending.
            _isActive = false;

            if (overlayUI != null)
                overlayUI.Hide();

            // 완료 저장
            try
            {
                if (UserDataManager.Instance != null)
                {
                    // The flag is set in memory before saving; if SaveProfileAsync throws, the
                    // error is logged and the in-memory flag stays true.
                    UserDataManager.Instance.Profile.LobbyTutorialDone = true;
                    await UserDataManager.Instance.SaveProfileAsync();
                    Debug.Log("[LobbyTutorial] Completed & saved");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[LobbyTutorial] Save failed: {e.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 내부 구조체
        // ═══════════════════════════════════════════════
        private struct LobbyStep
        {
            /// <summary>
            /// Main line shown on the overlay; subText is an empty string for the last two steps.
            /// </summary>
            public string text;
            public string subText;
            public HighlightTarget highlight;
        }
    }
}
