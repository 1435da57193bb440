/*
 * Keeps speed-mode tuning constants and an on/off flag stored in PlayerPrefs, and derives the turn
 * time limit and the deck size from them.
 */
using UnityEngine;

namespace ProjectDual
{
    public static class SpeedModeConfig
    {
        public const float BaseTurnDuration = 7f;
        public const float TurnDurationGrowth = 1f;
        public const float MaxTurnDuration = 30f;

        public const int DeckSize = 20;
        public const int NormalDeckSize = 30;

        public const float AnimationSpeedMultiplier = 0.35f;
        public const float ActionDelayMultiplier = 0.2f;

        public const bool AutoAttackEnabled = true;

        private const string PrefKey = "SpeedMode_Enabled";

        public static bool IsEnabled
        {
            get => PlayerPrefs.GetInt(PrefKey, 0) == 1;
            set
            {
                PlayerPrefs.SetInt(PrefKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static float GetTurnDuration(int turnCount)
        {
            int turn = Mathf.Max(1, turnCount);
            // The limit grows one second per turn from seven and is capped at thirty: turn 1 gives
            // 7, turn 10 gives 16, and turn 24 onward gives 30. Counts below 1 are treated as turn
            // 1.
            return Mathf.Min(BaseTurnDuration + (turn - 1) * TurnDurationGrowth, MaxTurnDuration);
        }

        public static int GetDeckSize(bool isSpeedMode)
        {
            return isSpeedMode ? DeckSize : NormalDeckSize;
        }
    }
}
