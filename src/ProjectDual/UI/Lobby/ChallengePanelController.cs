/*
 * Presents a difficulty choice (Easy, Normal, Hard) for one element chosen elsewhere and reports
 * the pick, together with that element, through OnChallengeSelected. Setup should run before the
 * buttons are used: it stores the element that the click handlers later forward, fills in the
 * title, and turns a cleared-difficulty bitmask into clear markers and gold reward labels. Each
 * difficulty button handler logs and routes through SelectDifficulty, while the back handler hides
 * the panel and raises OnBack. The static helpers map a difficulty number to a skill level,
 * first-clear and repeat rewards, and a clear-record key, without needing an instance.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace ProjectDual.UI.Lobby
{
    /// <summary>
    /// 챌린지 모드 스킬 레벨 선택 패널.
    /// 원소 선택 후 난이도 선택 (Easy/Normal/Hard).
    /// 스킬 레벨에 따라 AI 배럴 모델/행동 패턴이 변경된다.
    /// </summary>
    public class ChallengePanelController : MonoBehaviour
    {
        // ══════════════════════════════════════════════════════════════
        // Constants
        // ══════════════════════════════════════════════════════════════

        public const int DIFFICULTY_EASY = 1;
        /// <summary>
        /// The values 1 to 3 are what OnChallengeSelected carries and what the static lookups
        /// accept; Setup's bitmask uses bit (difficulty − 1), so Hard = 3 maps to bit 2.
        /// </summary>
        public const int DIFFICULTY_NORMAL = 2;
        public const int DIFFICULTY_HARD = 3;

        /// <summary>
        /// GetSkillLevel returns these; an unknown difficulty falls back to the Normal value, 0.7.
        /// </summary>
        public const float SKILL_EASY = 0.5f;
        public const float SKILL_NORMAL = 0.7f;
        public const float SKILL_HARD = 1.0f;

        /// <summary>
        /// UpdateRewardText shows the first-clear amount until that difficulty's bit is set in
        /// Setup's mask, and the repeat amount after that.
        /// </summary>
        public const int FIRST_CLEAR_EASY = 50;
        public const int FIRST_CLEAR_NORMAL = 100;
        public const int FIRST_CLEAR_HARD = 200;

        public const int REPEAT_EASY = 10;
        public const int REPEAT_NORMAL = 20;
        public const int REPEAT_HARD = 30;

        // ══════════════════════════════════════════════════════════════
        // Inspector
        // ══════════════════════════════════════════════════════════════

        [Header("Clear Markers (난이도별 클리어 표시)")]
        [SerializeField] private GameObject easyClearMark;
        [SerializeField] private GameObject normalClearMark;
        [SerializeField] private GameObject hardClearMark;

        [Header("Reward Preview (선택적)")]
        [SerializeField] private TMP_Text easyRewardText;
        [SerializeField] private TMP_Text normalRewardText;
        [SerializeField] private TMP_Text hardRewardText;

        [Header("Header")]
        [SerializeField] private TMP_Text titleText;

        // ══════════════════════════════════════════════════════════════
        // Events
        // ══════════════════════════════════════════════════════════════

        public event Action<string, int> OnChallengeSelected; // (element, difficulty)
        public event Action OnBack;

        // ══════════════════════════════════════════════════════════════
        // State
        // ══════════════════════════════════════════════════════════════

        private string _currentElement = "";

        // ══════════════════════════════════════════════════════════════
        // Button Handlers (called from Editor-wired buttons)
        // ══════════════════════════════════════════════════════════════

        public void OnClickEasy()
        {
            Debug.Log($"[ChallengePanel] OnClickEasy: element={_currentElement}");
            SelectDifficulty(DIFFICULTY_EASY);
        }

        public void OnClickNormal()
        {
            Debug.Log($"[ChallengePanel] OnClickNormal: element={_currentElement}");
            SelectDifficulty(DIFFICULTY_NORMAL);
        }

        public void OnClickHard()
        {
            Debug.Log($"[ChallengePanel] OnClickHard: element={_currentElement}");
            SelectDifficulty(DIFFICULTY_HARD);
        }

        public void OnClickBack()
        {
            Debug.Log("[ChallengePanel] OnClickBack");
            // The panel hides itself before raising OnBack, so a subscriber that reactivates it
            // inside the handler is not undone afterwards.
            gameObject.SetActive(false);
            OnBack?.Invoke();
        }

        // ══════════════════════════════════════════════════════════════
        // Public API
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// 원소 설정 + 클리어 상태 표시. clearedDifficulties 비트마스크: bit0=Easy, bit1=Normal, bit2=Hard.
        /// </summary>
        public void Setup(string element, int clearedDifficulties = 0)
        {
            // The click handlers read this stored element, and a later Setup call replaces it.
            _currentElement = element;

            // Known element names get a localized label; any other name is shown as passed, so
            // "Ice" gives "CHALLENGE - Ice".
            if (titleText != null)
                titleText.text = $"CHALLENGE - {element switch { "Fire" => Loc.Get("element.fire"), "Water" => Loc.Get("element.water"), "Nature" => Loc.Get("element.nature"), "Dark" => Loc.Get("element.dark"), "Light" => Loc.Get("element.light"), _ => element }}";

            // Example: clearedDifficulties = 5 (0b101) sets the first and third flags, so the Easy
            // and Hard marks show and the Normal mark hides; bits above bit 2 are ignored.
            bool undead = (clearedDifficulties & (1 << 0)) != 0;
            bool master = (clearedDifficulties & (1 << 1)) != 0;
            bool chaos = (clearedDifficulties & (1 << 2)) != 0;

            // Each marker is optional in the Inspector, and an unassigned one is skipped.
            if (easyClearMark != null)
                easyClearMark.SetActive(undead);
            if (normalClearMark != null)
                normalClearMark.SetActive(master);
            if (hardClearMark != null)
                hardClearMark.SetActive(chaos);

            // Example: with only Easy cleared (mask 1), the Easy label reads "10G", Normal reads
            // "100G" and Hard reads "200G".
            UpdateRewardText(easyRewardText, undead, FIRST_CLEAR_EASY, REPEAT_EASY);
            UpdateRewardText(normalRewardText, master, FIRST_CLEAR_NORMAL, REPEAT_NORMAL);
            UpdateRewardText(hardRewardText, chaos, FIRST_CLEAR_HARD, REPEAT_HARD);

            // The binary mask is padded to three digits, so 2 prints as 0b010, while masks above 7
            // print with more digits.
            Debug.Log($"[ChallengePanel] Setup: element={element} cleared=0b{Convert.ToString(clearedDifficulties, 2).PadLeft(3, '0')}");
        }

        private void UpdateRewardText(TMP_Text text, bool cleared, int firstReward, int repeatReward)
        {
            // An unassigned reward label is left untouched rather than throwing.
            if (text == null) return;
            text.text = cleared ? $"{repeatReward}G" : $"{firstReward}G";
        }

        private void SelectDifficulty(int difficulty)
        {
            // With no subscribers the count logs as 0, and the selection is only logged, then
            // dropped.
            Debug.Log($"[ChallengePanel] SelectDifficulty: element={_currentElement} difficulty={difficulty} subscribers={OnChallengeSelected?.GetInvocationList().Length ?? 0}");
            OnChallengeSelected?.Invoke(_currentElement, difficulty);
        }

        // ══════════════════════════════════════════════════════════════
        // Static: AI 스킬 레벨 계산
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// 난이도에 따른 AI 스킬 레벨 반환.
        /// </summary>
        public static float GetSkillLevel(int difficulty)
        {
            // An unrecognized difficulty gets the Normal skill level here, while the two reward
            // lookups return 0 for the same input.
            switch (difficulty)
            {
                case DIFFICULTY_EASY: return SKILL_EASY;
                case DIFFICULTY_NORMAL: return SKILL_NORMAL;
                case DIFFICULTY_HARD: return SKILL_HARD;
                default: return SKILL_NORMAL;
            }
        }

        /// <summary>
        /// 난이도에 따른 초회 클리어 보상 재화 반환.
        /// </summary>
        public static int GetFirstClearReward(int difficulty)
        {
            // Any value outside 1 to 3 yields 0 gold.
            switch (difficulty)
            {
                case DIFFICULTY_EASY: return FIRST_CLEAR_EASY;
                case DIFFICULTY_NORMAL: return FIRST_CLEAR_NORMAL;
                case DIFFICULTY_HARD: return FIRST_CLEAR_HARD;
                default: return 0;
            }
        }

        /// <summary>
        /// 난이도에 따른 반복 클리어 보상 재화 반환.
        /// </summary>
        public static int GetRepeatReward(int difficulty)
        {
            switch (difficulty)
            {
                case DIFFICULTY_EASY: return REPEAT_EASY;
                case DIFFICULTY_NORMAL: return REPEAT_NORMAL;
                case DIFFICULTY_HARD: return REPEAT_HARD;
                default: return 0;
            }
        }

        /// <summary>
        /// 클리어 기록 키 생성 (예: "Fire_1").
        /// </summary>
        public static string GetClearKey(string element, int difficulty)
        {
            // Example: "Water" with difficulty 3 gives "Water_3"; the element string is used as
            // given, so "water" and "Water" produce different keys.
            return $"{element}_{difficulty}";
        }
    }
}
