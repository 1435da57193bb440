/*
 * Shows an end-of-battle result overlay in one of two modes. Show is the normal mode: it fills in
 * the title, rewards, rating and record, then starts an auto-return countdown that raises the
 * confirm event. ShowCampaign swaps in stars, campaign rewards, hints and retry/next/map buttons,
 * and runs no countdown. Both paths set _isShowing, so a second call is ignored until Hide's
 * fade-out callback clears it. Entry runs through a DOTween sequence that fades and scales the
 * panel in, then enables input and, if the rating changed, tweens the rating number from its
 * pre-match value to the profile's current rating. The panel only raises events and leaves what
 * follows a button press to the subscribers.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System;
using ProjectDual.Backend;
using ProjectDual.Audio;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 게임 결과 표시 패널 (승리/패배)
    /// </summary>
    public class GameResultPanel : MonoBehaviour
    {
        #region Serialized Fields

        [Header("Panel")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform panelRect;

        [Header("Result Display")]
        [SerializeField] private TMP_Text resultTitleText;
        [SerializeField] private TMP_Text resultSubtitleText;
        [SerializeField] private Image resultIcon;

        [Header("Result Sprites")]
        [Tooltip("티어 아이콘 (인덱스 순서: 0=Bronze, 1=Silver, 2=Gold, 3=Diamond, 4=Elite)")]
        [SerializeField] private Sprite[] tierIcons = new Sprite[5];
        /// <summary>
        /// Colors a positive rating-change label, and also the rank name after the count-up when
        /// the new rank compares greater than the old one.
        /// </summary>
        [SerializeField] private Color ratingUpColor = new(0.2f, 0.8f, 0.2f);
        [SerializeField] private Color ratingDownColor = new(0.8f, 0.2f, 0.2f);

        [Header("Rating Display")]
        [SerializeField] private TMP_Text ratingChangeText;
        [SerializeField] private TMP_Text ratingValueText;
        [SerializeField] private TMP_Text rankNameText;

        [Header("Rating Animation")]
        [SerializeField] private bool animateRatingCountUp = true;
        [SerializeField] private float ratingCountUpDuration = 1.0f;
        /// <summary>
        /// Counted from the end of the show sequence. With defaults, 0.5 s delay plus the longer of
        /// the 0.3 s fade and the 0.4 s scale plus 0.8 s means counting starts about 1.7 s after
        /// Show.
        /// </summary>
        [SerializeField] private float ratingCountUpDelay = 0.8f;

        [Header("Record Display")]
        [SerializeField] private TMP_Text recordText;

        [Header("Rewards (Placeholder)")]
        [SerializeField] private GameObject rewardsContainer;
        [SerializeField] private TMP_Text goldRewardText;
        [SerializeField] private TMP_Text expRewardText;
        [SerializeField] private TMP_Text seasonBoostText;

        [Header("Buttons")]
        [SerializeField] private Button confirmButton;
        [SerializeField] private TMP_Text confirmButtonText;

        [Header("★ Campaign Buttons")]
        [SerializeField] private Button retryButton;
        [SerializeField] private Button nextStageButton;
        [SerializeField] private Button campaignMapButton;
        [SerializeField] private TMP_Text retryButtonText;
        [SerializeField] private TMP_Text nextStageButtonText;
        [SerializeField] private TMP_Text campaignMapButtonText;

        [Header("★ Campaign Display")]
        [SerializeField] private GameObject campaignStarsContainer;
        /// <summary>
        /// Image i gets the filled sprite when i is below result.Stars. For example, Stars = 2
        /// fills images 0 and 1 and leaves image 2 empty.
        /// </summary>
        [SerializeField] private Image[] starImages = new Image[3];
        [SerializeField] private Sprite starFilledSprite;
        [SerializeField] private Sprite starEmptySprite;
        [SerializeField] private TMP_Text campaignRewardsText;
        [SerializeField] private TMP_Text campaignHintText;

        [Header("Auto Return")]
        [SerializeField] private float autoReturnSeconds = 10f;
        [SerializeField] private TMP_Text countdownText;

        [Header("Animation")]
        [SerializeField] private float fadeInDuration = 0.3f;
        [SerializeField] private float scaleInDuration = 0.4f;
        /// <summary>
        /// Wait before the fade and scale begin, placed at the head of the show sequence.
        /// </summary>
        [SerializeField] private float delayBeforeShow = 0.5f;

        #endregion

        #region Public Events

        /// <summary>
        /// Raised by the confirm button and by the countdown reaching zero. The three campaign
        /// events below are raised only by their buttons.
        /// </summary>
        public event Action OnConfirmClicked;
        public event Action OnRetryClicked;
        public event Action OnNextStageClicked;
        public event Action OnCampaignMapClicked;

        #endregion

        #region Private State

        /// <summary>
        /// Set at the start of Show and ShowCampaign, and cleared only in Hide's completion
        /// callback. A Show arriving during the hide fade is therefore ignored.
        /// </summary>
        private bool _isShowing;
        private bool _isDisconnectWin;
        private bool _isCampaignMode;
        /// <summary>
        /// Seconds left, reduced in Update by unscaled time.
        /// </summary>
        private float _countdownRemaining;
        private bool _countdownActive;
        /// <summary>
        /// Rating count-up tween. It is assigned only when the delayed callback in
        /// PlayRatingCountUp runs, and it is killed by Hide, PlayShowAnimation, PlayHideAnimation
        /// and OnDestroy.
        /// </summary>
        private Tween _ratingTween;
        /// <summary>
        /// Fade and scale entry sequence. Its OnComplete is what enables input and starts the
        /// rating count-up.
        /// </summary>
        private Sequence _showSequence;

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// Leaves the panel fully hidden and non-interactive, with scale zero, before anything
        /// shows it. Button listeners are added once here, and each campaign button stops the
        /// countdown before raising its event.
        /// </summary>
        private void Awake()
        {
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }

            if (panelRect != null)
            {
                panelRect.localScale = Vector3.zero;
            }

            if (confirmButton != null)
            {
                confirmButton.onClick.AddListener(OnConfirmButtonClicked);
            }

            // ★ Campaign 버튼 리스너
            if (retryButton != null)
                retryButton.onClick.AddListener(() => { _countdownActive = false; OnRetryClicked?.Invoke(); });
            if (nextStageButton != null)
                nextStageButton.onClick.AddListener(() => { _countdownActive = false; OnNextStageClicked?.Invoke(); });
            if (campaignMapButton != null)
                campaignMapButton.onClick.AddListener(() => { _countdownActive = false; OnCampaignMapClicked?.Invoke(); });

            // Campaign UI 초기 숨김
            SetCampaignUIActive(false);

            // With the object inactive, Update does not run, so no countdown ticks until Show or
            // ShowCampaign activates it.
            gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!_countdownActive) return;

            // Uses unscaled time so the countdown keeps running even when Time.timeScale is 0.
            _countdownRemaining -= Time.unscaledDeltaTime;
            if (countdownText != null)
            {
                // Rounds up so 9.2 s left reads "10s". Max stops a negative overshoot on the final
                // frame from showing a negative number.
                int seconds = Mathf.CeilToInt(Mathf.Max(0, _countdownRemaining));
                countdownText.text = $"Returning in {seconds}s...";
            }

            if (_countdownRemaining <= 0f)
            {
                // Cleared before confirming so the confirm event fires only once when the timer
                // runs out.
                _countdownActive = false;
                OnConfirmButtonClicked();
            }
        }

        #endregion

        #region Public Methods (Multi-param overload for GameplayUIController + NetworkBattleManager)

        /// <summary>
        /// 결과 패널 표시 (승리/패배) — API 보상, 레이팅 변동, 자동 복귀 시간, 연결 끊김 승리 지원
        /// </summary>
        public void Show(bool isVictory, int goldReward = 0, int expReward = 0, int ratingChange = 0,
                          float autoReturnOverride = -1f, bool isDisconnectWin = false)
        {
            // Ignores repeat calls while a result is already up or still fading out.
            if (_isShowing) return;
            _isShowing = true;
            // Must be set before SetupResultDisplay, which reads it to pick the subtitle.
            _isDisconnectWin = isDisconnectWin;
            _isCampaignMode = false;

            // The object is activated first so the canvas setup and tweens below act on a live
            // object.
            gameObject.SetActive(true);
            EnsureTopRendering();
            // Hides any campaign widgets left over from an earlier ShowCampaign.
            SetCampaignUIActive(false);

            // ★ 일반 모드: Confirm 버튼 표시
            if (confirmButton != null)
                confirmButton.gameObject.SetActive(true);

            SetupResultDisplay(isVictory);
            SetupRewardsDisplay(isVictory, goldReward, expReward);
            SetupRatingDisplay(ratingChange);
            SetupRecordDisplay();

            // The rating change is passed through so the count-up can start once the entry
            // animation completes.
            PlayShowAnimation(ratingChange);

            // ★ Override 파라미터로 자동 복귀 시간 설정
            float countdownSec = autoReturnOverride >= 0f ? autoReturnOverride : autoReturnSeconds;
            StartCountdown(countdownSec);

            // ★ 디버그 로그
            Debug.Log($"[GameResultPanel] Show: victory={isVictory}, ratingChange={ratingChange}, disconnect={isDisconnectWin}" +
                     $" | canvasGroup={(canvasGroup != null ? "OK" : "NULL")}" +
                     $" | panelRect={(panelRect != null ? "OK" : "NULL")}" +
                     $" | activeInHierarchy={gameObject.activeInHierarchy}");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// 캠페인 결과 패널 표시 (스테이지 클리어 / 패배)
        /// </summary>
        public void ShowCampaign(bool isVictory, ProjectDual.Campaign.StageResult result, string stageDisplayName = null)
        {
            // Same repeat guard as Show, and it shares the same _isShowing flag.
            if (_isShowing) return;
            _isShowing = true;
            _isCampaignMode = true;
            // Cleared so SetupResultDisplay does not use disconnect text. SetupCampaignDisplay
            // then overwrites the subtitle in any case.
            _isDisconnectWin = false;

            gameObject.SetActive(true);
            EnsureTopRendering();

            // 기본 결과 표시 (VICTORY!/DEFEAT 제목)
            SetupResultDisplay(isVictory);

            // 레이팅/기록 숨김 (캠페인은 AI 대결 → 레이팅 무관)
            if (ratingChangeText != null) ratingChangeText.gameObject.SetActive(false);
            // These stay hidden until a later Show, whose rating and record setup re-activates
            // them when a profile exists.
            if (ratingValueText != null) ratingValueText.gameObject.SetActive(false);
            if (rankNameText != null) rankNameText.gameObject.SetActive(false);
            if (recordText != null) recordText.gameObject.SetActive(false);

            // ★ 캠페인 모드: Confirm 버튼 숨김 (캠페인 전용 버튼 사용)
            if (confirmButton != null)
                confirmButton.gameObject.SetActive(false);

            // 기본 보상 숨김 (캠페인 전용 보상 사용)
            if (rewardsContainer != null) rewardsContainer.SetActive(false);

            // ★ 캠페인 전용 UI 활성화
            SetCampaignUIActive(true);
            // Called after SetCampaignUIActive(true) so its per-result choices, such as hiding the
            // stars on defeat, override the blanket activation.
            SetupCampaignDisplay(isVictory, result, stageDisplayName);

            // Passing 0 means the entry animation never starts a rating count-up.
            PlayShowAnimation(0);

            // 캠페인은 카운트다운 없음 (버튼으로 직접 선택)
            _countdownActive = false;
            // Campaign mode waits for a button press. Any countdown from an earlier normal Show is
            // stopped and its label hidden.
            if (countdownText != null) countdownText.gameObject.SetActive(false);

            Debug.Log($"[GameResultPanel] ShowCampaign: victory={isVictory}, stage={stageDisplayName}" +
                     (result != null ? $" stars={result.Stars} newClear={result.IsNewClear}" : " (no result)"));
        }

        /// <summary>★ Campaign 전용 UI 요소 활성화/비활성화</summary>
        private void SetCampaignUIActive(bool active)
        {
            // The next-stage button is always hidden here, whatever the argument.
            // SetupCampaignDisplay alone decides whether it appears.
            if (campaignStarsContainer != null) campaignStarsContainer.SetActive(active);
            if (campaignRewardsText != null) campaignRewardsText.gameObject.SetActive(active);
            if (campaignHintText != null) campaignHintText.gameObject.SetActive(active);
            if (retryButton != null) retryButton.gameObject.SetActive(active);
            if (nextStageButton != null) nextStageButton.gameObject.SetActive(false); // 별도 설정
            if (campaignMapButton != null) campaignMapButton.gameObject.SetActive(active);
        }

        /// <summary>★ Campaign 결과 표시 설정</summary>
        private void SetupCampaignDisplay(bool isVictory, ProjectDual.Campaign.StageResult result, string stageDisplayName)
        {
            // 부제목: 스테이지 이름 + 결과
            if (resultSubtitleText != null)
            {
                // On defeat the subtitle and the hint both use the same defeat hint key.
                if (isVictory)
                    resultSubtitleText.text = stageDisplayName != null ? $"{stageDisplayName} Clear!" : "Stage Clear!";
                else
                    resultSubtitleText.text = LocFallback("campaign.defeat_hint", "Edit your deck and try again!");
            }

            // ★ 별 표시
            if (campaignStarsContainer != null)
            {
                // Stars appear only on a victory with a result object.
                campaignStarsContainer.SetActive(isVictory && result != null);
                if (isVictory && result != null)
                {
                    for (int i = 0; i < starImages.Length; i++)
                    {
                        if (starImages[i] == null) continue;
                        // Null slots in starImages are skipped, so fewer wired images simply show
                        // fewer stars.
                        starImages[i].sprite = i < result.Stars ? starFilledSprite : starEmptySprite;
                        starImages[i].gameObject.SetActive(true);
                    }
                }
            }

            // ★ 보상 표시
            if (campaignRewardsText != null)
            {
                // Needs a victory, a result and at least one reward, otherwise the rewards line is
                // hidden.
                if (isVictory && result != null && result.Rewards != null && result.Rewards.Length > 0)
                {
                    var sb = new System.Text.StringBuilder();
                    // A first clear gets an asterisk-marked first-clear prefix, and a repeat clear
                    // gets the retry prefix.
                    string prefix = result.IsNewClear
                        ? "* " + LocFallback("campaign.first_clear_reward", "First Clear Reward")
                        : LocFallback("campaign.retry_reward", "Retry Reward");
                    sb.Append(prefix).Append("  ");

                    foreach (var r in result.Rewards)
                    {
                        // Reward types not listed map to an empty icon, so only the amount is
                        // printed for them.
                        string icon = r.type switch
                        {
                            Cards.RewardType.Gold => "\U0001FA99",   // 🪙
                            Cards.RewardType.Dust => "\u2728",       // ✨
                            Cards.RewardType.Gems => "\U0001F48E",   // 💎
                            Cards.RewardType.Pack => "\U0001F4E6",   // 📦
                            Cards.RewardType.Card => "\U0001F0CF",   // 🃏
                            _ => ""
                        };
                        // Each entry is icon then amount plus two spaces. For example, a gold
                        // reward of 100 followed by a dust reward of 5 yields the gold icon then
                        // "100", two spaces, the dust icon then "5".
                        sb.Append($"{icon}{r.amount}  ");
                    }

                    // TrimEnd removes the separator spaces left after the last reward.
                    campaignRewardsText.text = sb.ToString().TrimEnd();
                    campaignRewardsText.gameObject.SetActive(true);
                }
                else
                {
                    campaignRewardsText.gameObject.SetActive(false);
                }
            }

            // ★ 힌트 (패배 시 또는 잠금 해제 시)
            if (campaignHintText != null)
            {
                // Defeat always shows the retry hint, and it takes precedence over any unlock.
                if (!isVictory)
                {
                    campaignHintText.text = LocFallback("campaign.defeat_hint", "Edit your deck and try again!");
                    campaignHintText.gameObject.SetActive(true);
                }
                else if (isVictory && result != null && result.Unlocked != Cards.UnlockType.None)
                {
                    // Unlock types other than Shop and Pvp give an empty string, which hides the
                    // hint below.
                    string unlockText = result.Unlocked switch
                    {
                        Cards.UnlockType.Shop => LocFallback("campaign.unlock_shop", "Shop Unlocked!"),
                        Cards.UnlockType.Pvp => LocFallback("campaign.unlock_pvp", "PvP Unlocked!"),
                        _ => ""
                    };
                    campaignHintText.text = unlockText;
                    campaignHintText.gameObject.SetActive(!string.IsNullOrEmpty(unlockText));
                }
                else
                {
                    campaignHintText.gameObject.SetActive(false);
                }
            }

            // ★ 버튼 설정
            // Retry: 항상 표시
            if (retryButton != null)
            {
                retryButton.gameObject.SetActive(true);
                if (retryButtonText != null)
                    retryButtonText.text = LocFallback("campaign.retry", "Retry");
            }

            // Next Stage: 승리 + 다음 스테이지 존재 시
            if (nextStageButton != null)
            {
                // A null NextStageId hides the button even on a victory.
                bool hasNext = isVictory && result != null && result.NextStageId != null;
                nextStageButton.gameObject.SetActive(hasNext);
                if (nextStageButtonText != null)
                    nextStageButtonText.text = LocFallback("campaign.next_stage", "Next Stage");
            }

            // Campaign Map: 항상 표시
            if (campaignMapButton != null)
            {
                campaignMapButton.gameObject.SetActive(true);
                if (campaignMapButtonText != null)
                    campaignMapButtonText.text = LocFallback("campaign.to_map", "Campaign");
            }
        }

        /// <summary>
        /// 결과 패널 숨기기
        /// </summary>
        public void Hide()
        {
            // Does nothing when nothing is shown, so a repeated Hide does not start a second fade.
            if (!_isShowing) return;

            // Stops the countdown at once so it cannot confirm during the fade-out.
            _countdownActive = false;
            _isCampaignMode = false;
            // Kills the pending count-up and entry tweens so they do not fight the hide animation.
            _ratingTween?.Kill(false);
            _showSequence?.Kill(false);
            // _isShowing stays true until the fade ends, which keeps Show calls during the fade
            // ignored.
            PlayHideAnimation(() =>
            {
                _isShowing = false;
                gameObject.SetActive(false);
            });
        }

        /// <summary>
        /// 현재 표시 중인지 확인
        /// </summary>
        public bool IsShowing => _isShowing;

        #endregion

        #region Private Methods - Display Setup

        /// <summary>
        /// Moves the panel to the end of its sibling list and gives it its own Canvas with override
        /// sorting at order 100, so it draws above sibling canvases with a lower order. A
        /// GraphicRaycaster is added because a nested overriding canvas needs its own raycaster for
        /// its buttons to receive clicks.
        /// </summary>
        private void EnsureTopRendering()
        {
            transform.SetAsLastSibling();

            var canvas = GetComponent<Canvas>();
            if (canvas == null)
                canvas = gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 100;

            if (GetComponent<GraphicRaycaster>() == null)
                gameObject.AddComponent<GraphicRaycaster>();
        }

        /// <summary>
        /// Sets the title, plays the win or loss BGM and SFX, picks a subtitle, and sets the tier
        /// icon from the current profile rating.
        /// </summary>
        private void SetupResultDisplay(bool isVictory)
        {
            if (resultTitleText != null)
            {
                resultTitleText.text = isVictory ? "VICTORY!" : "DEFEAT";
            }

            // 승패 BGM/SFX
            if (isVictory)
            {
                AudioManager.Play(BGMType.Victory, 0.5f);
                AudioManager.Play(SFXType.Victory);
            }
            else
            {
                AudioManager.Play(BGMType.Defeat, 0.5f);
                AudioManager.Play(SFXType.Defeat);
            }

            if (resultSubtitleText != null)
            {
                if (_isDisconnectWin)
                {
                    // A disconnect win uses localized text. Other results use fixed English
                    // strings.
                    resultSubtitleText.text = Loc.Get("result.disconnect");
                }
                else
                {
                    resultSubtitleText.text = isVictory ? "Congratulations! You won the battle!" : "Better luck next time...";
                }
            }

            // 티어별 아이콘 등록
            if (resultIcon != null)
            {
                // The icon reflects the already-updated rating. With no profile, the sprite set in
                // the inspector or by an earlier show remains.
                var profile = UserDataManager.Instance?.Profile;
                if (profile != null)
                {
                    var rank = EloRatingSystem.GetDetailedRank(profile.Rating);
                    int tierIndex = rank.TierIconIndex;
                    if (tierIcons != null && tierIndex >= 0 && tierIndex < tierIcons.Length && tierIcons[tierIndex] != null)
                    {
                        resultIcon.sprite = tierIcons[tierIndex];
                        resultIcon.color = Color.white;
                    }
                }
            }
        }

        /// <summary>
        /// Hides the change label when the change is zero. Otherwise it prepares the label
        /// invisibly and shows the pre-match rating for the later count-up.
        /// </summary>
        private void SetupRatingDisplay(int ratingChange)
        {
            if (ratingChangeText != null)
            {
                if (ratingChange == 0)
                {
                    ratingChangeText.gameObject.SetActive(false);
                }
                else
                {
                    ratingChangeText.gameObject.SetActive(true);
                    // Starts transparent. ShowRatingChangeLabel fades it in after the count-up, or
                    // right away when the count-up is skipped.
                    ratingChangeText.alpha = 0f; // ★ start invisible for fade-in
                    // Negative values already carry their own minus sign, so only positives get
                    // "+".
                    string sign = ratingChange > 0 ? "+" : "";
                    ratingChangeText.text = $"{sign}{ratingChange}";
                    ratingChangeText.color = ratingChange > 0 ? ratingUpColor : ratingDownColor;
                }
            }

            var profile = UserDataManager.Instance?.Profile;

            // ★ 변동 전 레이팅 표시 (나중에 카운트업)
            if (ratingValueText != null)
            {
                if (profile != null)
                {
                    // 패널 표시 시점에는 변동 전 레이팅 표시
                    int preRating = profile.Rating - ratingChange;
                    ratingValueText.text = preRating.ToString();
                    ratingValueText.gameObject.SetActive(true);
                }
                else
                {
                    ratingValueText.gameObject.SetActive(false);
                }
            }

            // ★ 현재 랭크 표시
            if (rankNameText != null)
            {
                if (profile != null)
                {
                    // Shows the rank for the post-match rating right away. The count-up completion
                    // writes the same name again and punches it if the rank moved.
                    var rank = EloRatingSystem.GetDetailedRank(profile.Rating);
                    rankNameText.text = rank.DisplayNameEN;
                    rankNameText.gameObject.SetActive(true);
                }
                else
                {
                    rankNameText.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Hides the record when there is no profile. Otherwise it shows wins, losses and win rate,
        /// for example "12W / 8L (60.0%)" when WinRate is 60.
        /// </summary>
        private void SetupRecordDisplay()
        {
            if (recordText == null) return;

            var profile = UserDataManager.Instance?.Profile;
            if (profile == null)
            {
                recordText.gameObject.SetActive(false);
                return;
            }

            recordText.gameObject.SetActive(true);
            // Shows "-" instead of a win rate when no games have been played.
            string winRateStr = profile.TotalGames > 0
                ? $"{profile.WinRate:F1}%"
                : "-";
            recordText.text = $"{profile.Wins}W / {profile.Losses}L ({winRateStr})";
        }

        /// <summary>
        /// Normal-mode rewards only. Zero or negative amounts leave their label text empty.
        /// </summary>
        private void SetupRewardsDisplay(bool isVictory, int goldReward, int expReward)
        {
            if (rewardsContainer != null)
            {
                // The container appears if either reward is positive. Gold 50 with EXP 0 shows the
                // container, with only the gold line filled.
                rewardsContainer.SetActive(goldReward > 0 || expReward > 0);
            }

            if (goldRewardText != null)
            {
                goldRewardText.text = goldReward > 0 ? $"+{goldReward} Gold" : "";
            }

            if (expRewardText != null)
            {
                expRewardText.text = expReward > 0 ? $"+{expReward} EXP" : "";
            }

            if (seasonBoostText != null)
            {
                // The season boost line is always shown in normal mode, with fixed text.
                seasonBoostText.gameObject.SetActive(true);
                seasonBoostText.text = "Season 0 Boost Active";
            }
        }

        private void StartCountdown(float seconds)
        {
            // A zero or negative time turns the countdown off and hides its label, so the panel
            // stays until a button is pressed.
            if (seconds <= 0f)
            {
                _countdownActive = false;
                if (countdownText != null) countdownText.gameObject.SetActive(false);
                return;
            }

            _countdownRemaining = seconds;
            _countdownActive = true;

            if (countdownText != null)
            {
                countdownText.gameObject.SetActive(true);
                // Sets the first label now so it is correct before the first Update. For example,
                // 7.5 s reads "8s".
                countdownText.text = $"Returning in {Mathf.CeilToInt(seconds)}s...";
            }
        }

        #endregion

        #region Private Methods - Animations

        /// <summary>
        /// Restarts entry from a known state: the panel is transparent and at half scale, fading to
        /// opaque while scaling to full size. Input stays off until the sequence completes.
        /// </summary>
        private void PlayShowAnimation(int ratingChange)
        {
            // 이전 트윈 정리
            DOTween.Kill(canvasGroup);
            // Killing tweens by target clears any fades or scales on the panel that are not held
            // in the stored fields.
            DOTween.Kill(panelRect);
            _showSequence?.Kill(false);
            _ratingTween?.Kill(false);

            // ★ 시작 전 canvasGroup.alpha=0 설정 (이전 표시 잔상 방지)
            if (canvasGroup != null)
                canvasGroup.alpha = 0f;

            // ★ DOScale 시작 scale 명시 설정 (전체 scale-in 효과)
            if (panelRect != null)
                panelRect.localScale = Vector3.one * 0.5f;

            _showSequence = DOTween.Sequence();
            // Because the fade is appended after this interval, the panel stays invisible for
            // delayBeforeShow seconds.
            _showSequence.AppendInterval(delayBeforeShow);

            if (canvasGroup != null)
            {
                _showSequence.Append(canvasGroup.DOFade(1f, fadeInDuration).SetEase(Ease.OutQuad));
            }

            // Join runs the scale alongside the fade rather than after it. OutBack overshoots
            // slightly past 1 before settling.
            if (panelRect != null)
            {
                // ★ 전체 패널 scale-in
                _showSequence.Join(panelRect.DOScale(1f, scaleInDuration).SetEase(Ease.OutBack));
            }

            // Input is enabled only here, so buttons cannot be clicked while the panel is still
            // animating in.
            _showSequence.OnComplete(() =>
            {
                if (canvasGroup != null)
                {
                    canvasGroup.interactable = true;
                    canvasGroup.blocksRaycasts = true;
                }

                // 레이팅 카운트업 애니메이션
                if (ratingChange != 0)
                {
                    // The count-up is skipped entirely for a zero change, which also leaves the
                    // hidden change label untouched.
                    PlayRatingCountUp(ratingChange);
                }
            });
        }

        /// <summary>
        /// Tweens the rating text from rating minus change to the current rating. When done, it
        /// refreshes and punches the rank name and tier icon if they changed, then fades in the
        /// change label.
        /// </summary>
        private void PlayRatingCountUp(int ratingChange)
        {
            var profile = UserDataManager.Instance?.Profile;
            if (profile == null) return;

            int targetRating = profile.Rating;
            // A change of -15 from a current rating of 985 starts at 1000 and counts down to 985.
            // The same tween handles gains and losses.
            int startRating = targetRating - ratingChange;

            // Without the animation or the text, the final rating and the change label are shown
            // at once.
            if (!animateRatingCountUp || ratingValueText == null)
            {
                // 애니메이션 없이 즉시 표시
                if (ratingValueText != null) ratingValueText.text = targetRating.ToString();
                ShowRatingChangeLabel();
                return;
            }

            // 딜레이 후 카운트업 시작
            var seq = DOTween.Sequence();
            // Waits ratingCountUpDelay before creating the tween.
            seq.AppendInterval(ratingCountUpDelay);
            seq.AppendCallback(() =>
            {
                // An int getter and setter make DOTween step through whole numbers. For example,
                // 1500 to 1520 over 1 s with OutCubic moves fast at first and slows near 1520.
                _ratingTween = DOTween.To(
                    () => startRating,
                    val =>
                    {
                        if (ratingValueText != null)
                            ratingValueText.text = val.ToString();
                    },
                    targetRating,
                    ratingCountUpDuration
                ).SetEase(Ease.OutCubic).OnComplete(() =>
                {
                    // 랭크 변경 체크
                    if (rankNameText != null)
                    {
                        // Both ranks are derived from the ratings, so a count-up that stays within
                        // one rank triggers no punch or recolor.
                        var newRank = EloRatingSystem.GetDetailedRank(targetRating);
                        var oldRank = EloRatingSystem.GetDetailedRank(startRating);

                        rankNameText.text = newRank.DisplayNameEN;

                        // 랭크가 바뀌었으면 펀치 애니메이션
                        if (newRank != oldRank)
                        {
                            // Punch scale pulses the label by up to 0.3 and returns it to its
                            // original scale.
                            rankNameText.transform.DOPunchScale(Vector3.one * 0.3f, 0.4f, 6, 1f);
                            rankNameText.color = newRank > oldRank ? ratingUpColor : ratingDownColor;
                        }
                    }

                    // 티어 아이콘 변경 체크
                    if (resultIcon != null && EloRatingSystem.DidTierChange(startRating, targetRating))
                    {
                        // Entered only when EloRatingSystem reports a tier change between the two
                        // ratings. The same bounds and null checks as the initial icon apply.
                        var newRank = EloRatingSystem.GetDetailedRank(targetRating);
                        int tierIndex = newRank.TierIconIndex;
                        if (tierIcons != null && tierIndex >= 0 && tierIndex < tierIcons.Length && tierIcons[tierIndex] != null)
                        {
                            resultIcon.sprite = tierIcons[tierIndex];
                            resultIcon.transform.DOPunchScale(Vector3.one * 0.4f, 0.5f, 4, 1f);
                        }
                    }

                    // The change label fades in only after the number has finished moving.
                    ShowRatingChangeLabel();
                });
            });
        }

        private void ShowRatingChangeLabel()
        {
            // Skipped when the label was hidden because the change was zero, or when it was
            // disabled by campaign mode.
            if (ratingChangeText == null || !ratingChangeText.gameObject.activeSelf) return;

            ratingChangeText.DOFade(1f, 0.3f).SetEase(Ease.OutQuad);
            ratingChangeText.transform.DOPunchScale(Vector3.one * 0.2f, 0.3f, 5, 1f);
        }

        /// <summary>
        /// Stops every entry and count-up tween, turns input off immediately, then fades to
        /// transparent while shrinking to 0.8 scale. onComplete runs when both finish.
        /// </summary>
        private void PlayHideAnimation(Action onComplete)
        {
            // ★ 이전 트윈 완전 정리
            DOTween.Kill(canvasGroup);
            DOTween.Kill(panelRect);
            _showSequence?.Kill(false);
            _ratingTween?.Kill(false);

            if (canvasGroup != null)
            {
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }

            var sequence = DOTween.Sequence();

            if (canvasGroup != null)
            {
                // The fade-out takes half of fadeInDuration, 0.15 s with defaults, so hiding is
                // quicker than showing.
                sequence.Append(canvasGroup.DOFade(0f, fadeInDuration * 0.5f).SetEase(Ease.InQuad));
            }

            if (panelRect != null)
            {
                sequence.Join(panelRect.DOScale(0.8f, fadeInDuration * 0.5f).SetEase(Ease.InQuad));
            }

            // The callback, which deactivates the object in Hide, runs only after the sequence
            // completes.
            sequence.OnComplete(() => onComplete?.Invoke());
        }

        #endregion

        #region Private Methods - Event Handling

        /// <summary>
        /// Shared by the confirm button and the countdown. It stops the timer so a manual click and
        /// the timeout cannot both confirm.
        /// </summary>
        private void OnConfirmButtonClicked()
        {
            _countdownActive = false;
            Debug.Log("[GameResultPanel] Confirm button clicked");
            OnConfirmClicked?.Invoke();
        }

        #endregion

        #region Localization Helper

        /// <summary>★ 다국어 키가 없으면 기본 문자열 반환 (캠페인 UI용)</summary>
        private static string LocFallback(string key, string fallback)
        {
            // Returns the fallback text when Loc has no entry for the key.
            return Loc.Has(key) ? Loc.Get(key) : fallback;
        }

        /// <summary>★ OnDestroy 시 DOTween 정리 (파괴된 참조 문제 방지)</summary>
        private void OnDestroy()
        {
            // Kills stored and target-based tweens so none keep running against components
            // destroyed with this panel.
            _showSequence?.Kill(false);
            _ratingTween?.Kill(false);
            DOTween.Kill(canvasGroup);
            DOTween.Kill(panelRect);
        }

        #endregion
    }
}
