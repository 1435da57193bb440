/*
 * Fills and drives a popup for one campaign stage. Show stores the stage id, activates the object,
 * rebinds the three buttons and calls Populate. Populate reads the stage config and the player's
 * star count from CampaignManager.Instance to set the titles, difficulty, star thresholds, star
 * sprites, rewards and button label. A star count of zero is treated as a first clear, and that
 * one flag chooses the reward status, reward text and play label. The play button raises
 * OnPlayClicked with the stored id, and the close and dim buttons raise OnCloseClicked; both then
 * hide the popup. Each shown string comes from Loc when its key exists and otherwise from an
 * English fallback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Campaign;
using ProjectDual.Cards;

namespace ProjectDual.UI.Campaign
{
    /// <summary>
    /// 캠페인 스테이지 정보 팝업.
    /// 스테이지 이름, 적 정보, 난이도, 별 조건, 보상 표시.
    /// [도전하기] 누르면 OnPlayClicked 이벤트 발생.
    /// </summary>
    public class StagePopup : MonoBehaviour
    {
        /// <summary>
        /// Every text field is null-checked before it is written, so any of them may be left
        /// unassigned in the inspector.
        /// </summary>
        [Header("Stage Info")]
        [SerializeField] private TextMeshProUGUI stageTitleText;
        [SerializeField] private TextMeshProUGUI enemyNameText;
        [SerializeField] private TextMeshProUGUI difficultyText;

        [Header("Star Thresholds")]
        [SerializeField] private TextMeshProUGUI star1Text;
        [SerializeField] private TextMeshProUGUI star2Text;
        [SerializeField] private TextMeshProUGUI star3Text;
        [SerializeField] private Sprite starFilledSprite;
        [SerializeField] private Sprite starEmptySprite;

        [Header("Current Stars (기존 기록)")]
        [SerializeField] private Image[] currentStarImages = new Image[3];

        [Header("Rewards Preview")]
        [SerializeField] private TextMeshProUGUI rewardsText;
        [SerializeField] private TextMeshProUGUI rewardStatusText; // "Already Cleared" or "First Clear"

        [Header("Buttons")]
        [SerializeField] private Button playButton;
        [SerializeField] private TextMeshProUGUI playButtonText;
        [SerializeField] private Button closeButton;

        [Header("Background")]
        [SerializeField] private Button dimBackground;

        /// <summary>
        /// Subscribers receive the id stored by the most recent Show call.
        /// </summary>
        public event Action<string> OnPlayClicked;  // stageId
        public event Action OnCloseClicked;

        /// <summary>
        /// Show sets this field, and both Populate and HandlePlay read it, so it has to be assigned
        /// before Populate runs.
        /// </summary>
        private string _stageId;

        /// <summary>
        /// 스테이지 데이터로 팝업 표시.
        /// </summary>
        public void Show(string stageId)
        {
            _stageId = stageId;
            gameObject.SetActive(true);

            // Clearing before adding keeps repeated Show calls from stacking handlers, which would
            // otherwise raise the events once per earlier Show.
            playButton?.onClick.RemoveAllListeners();
            playButton?.onClick.AddListener(HandlePlay);
            closeButton?.onClick.RemoveAllListeners();
            closeButton?.onClick.AddListener(HandleClose);
            // A click on the dimmed background closes the popup just as the close button does.
            dimBackground?.onClick.RemoveAllListeners();
            dimBackground?.onClick.AddListener(HandleClose);

            Populate();
        }

        /// <summary>
        /// 팝업 숨기기.
        /// </summary>
        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void Populate()
        {
            var mgr = CampaignManager.Instance;
            // If the manager or its config is missing, Populate returns and the fields keep
            // whatever an earlier Show wrote.
            if (mgr == null || mgr.Config == null) return;

            var stage = mgr.Config.GetStage(_stageId);
            if (stage == null)
            {
                // The object is already active at this point, so the popup stays visible with its
                // previous content.
                Debug.LogWarning($"[StagePopup] Stage not found: {_stageId}");
                return;
            }

            // 스테이지 타이틀 (Loc 테이블 없으면 스테이지 ID 기반 fallback)
            if (stageTitleText != null)
                stageTitleText.text = LocFallback(stage.titleKey, FormatStageTitle(_stageId));

            // 적 이름 (Loc 테이블 없으면 "AI Lv.X.X" fallback)
            if (enemyNameText != null)
                enemyNameText.text = LocFallback(stage.aiDisplayNameKey,
                    $"AI Lv.{stage.aiSkillLevel:F1}");
            if (difficultyText != null)
            {
                float skill = stage.aiSkillLevel;
                // The first matching arm wins, and each bound is inclusive. A skill of 0.5 gives
                // Normal, 0.6 gives Hard, 0.71 gives Expert, and negative values give Easy.
                difficultyText.text = skill switch
                {
                    <= 0.3f => LocFallback("campaign.difficulty.easy", "Easy"),
                    <= 0.5f => LocFallback("campaign.difficulty.normal", "Normal"),
                    <= 0.7f => LocFallback("campaign.difficulty.hard", "Hard"),
                    _ => LocFallback("campaign.difficulty.expert", "Expert"),
                };
            }

            // 별 조건
            if (star1Text != null)
                star1Text.text = $"1     ≤ {stage.oneStarTurns} {LocFallback("campaign.turns", "Turns")}";
            if (star2Text != null)
                star2Text.text = $"2     ≤ {stage.twoStarTurns} {LocFallback("campaign.turns", "Turns")}";
            if (star3Text != null)
                star3Text.text = $"3     ≤ {stage.threeStarTurns} {LocFallback("campaign.turns", "Turns")}";

            // 기존 별 표시
            int currentStars = mgr.GetStageStars(_stageId);
            // The loop runs over the array length, not the star count, so it also resets images to
            // empty.
            for (int i = 0; i < currentStarImages.Length; i++)
            {
                if (currentStarImages[i] != null)
                {
                    currentStarImages[i].sprite = (i < currentStars) ? starFilledSprite : starEmptySprite;
                }
            }

            // 보상
            bool isFirstClear = (currentStars == 0);

            // The stage counts as a first clear only when the stored star count is exactly zero.
            if (rewardStatusText != null)
            {
                rewardStatusText.text = isFirstClear
                    ? LocFallback("campaign.first_clear_reward", "First Clear Reward")
                    : LocFallback("campaign.already_cleared", "Already Cleared");
                rewardStatusText.color = isFirstClear ? Color.yellow : Color.gray;
            }

            // 보상은 첫 클리어에만 지급
            if (rewardsText != null)
                rewardsText.text = FormatRewards(stage.rewards, isFirstClear);

            // 버튼 텍스트 (재도전 vs 도전)
            if (playButtonText != null)
                playButtonText.text = isFirstClear
                    ? LocFallback("campaign.challenge", "Challenge")
                    : LocFallback("campaign.retry", "Retry");
        }

        private void HandlePlay()
        {
            // The event fires before Hide, so listeners run while the popup is still active.
            Debug.Log($"[StagePopup] Play: {_stageId}");
            OnPlayClicked?.Invoke(_stageId);
            Hide();
        }

        private void HandleClose()
        {
            OnCloseClicked?.Invoke();
            Hide();
        }

        /// <summary>
        /// Null or empty rewards give "-" in either state, and an already-cleared stage gives one
        /// message. Otherwise each entry becomes its icon and amount, joined by two spaces; for
        /// example, Gold 100 and Gems 5 give the gold icon then 100, and the gem icon then 5.
        /// </summary>
        private static string FormatRewards(RewardEntry[] rewards, bool isFirstClear)
        {
            if (rewards == null || rewards.Length == 0) return "-";
            if (!isFirstClear) return LocFallback("campaign.no_additional_reward", "No additional reward");

            var sb = new System.Text.StringBuilder();
            foreach (var r in rewards)
            {
                // The separator is added only before the second entry and each one after it.
                if (sb.Length > 0) sb.Append("  ");

                // 보상 타입별 아이콘/텍스트
                string icon = r.type switch
                {
                    RewardType.Gold => "🪙",
                    RewardType.Dust => "✨",
                    RewardType.Gems => "💎",
                    RewardType.Pack => "📦",
                    RewardType.Card => "🃏",
                    RewardType.ProfileIcon => "🖼",
                    _ => "?",
                };

                sb.Append($"{icon} {r.amount}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Loc 테이블이 있으면 번역된 값 반환, 없으면 fallback 반환.
        /// </summary>
        static string LocFallback(string key, string fallback)
        {
            return Loc.Has(key) ? Loc.Get(key) : fallback;
        }

        /// <summary>
        /// 스테이지 ID에서 표시용 타이틀 생성 (Loc 없을 때).
        /// "ch1_s3" → "Ch.1 - Stage 3"
        /// </summary>
        static string FormatStageTitle(string stageId)
        {
            // A null or empty id gives "???".
            if (string.IsNullOrEmpty(stageId)) return "???";
            try
            {
                // For "ch1_s3", parts are "ch1" and "s3", which parse to 1 and 3. Any parse
                // failure or a missing second part throws, and the raw id is returned. Parts after
                // the second are ignored, so "ch2_s4_x" gives "Ch.2 - Stage 4".
                var parts = stageId.Split('_');
                int ch = int.Parse(parts[0].Replace("ch", ""));
                int num = int.Parse(parts[1].Replace("s", ""));
                return $"Ch.{ch} - Stage {num}";
            }
            catch { return stageId; }
        }
    }
}
