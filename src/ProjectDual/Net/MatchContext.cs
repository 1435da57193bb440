using ProjectDual.AI;

namespace ProjectDual.Net
{
    /// <summary>
    /// The settings of the match about to be played, written by the lobby, matchmaking or the
    /// campaign before the Battle scene loads and read there. Each Set*Context call replaces the
    /// whole context; IsTutorial is set after SetSinglePlayerContext for the tutorial match.
    /// </summary>
    public static class MatchContext
    {
        public static bool IsSinglePlayer { get; private set; }
        public static bool IsTutorial { get; set; }
        public static bool IsCampaignStage { get; private set; }
        public static bool IsSpeedMode { get; private set; }

        public static string MyDisplayName { get; private set; } = "Player";
        public static int MyProfileIconId { get; private set; }
        public static string OpponentDisplayName { get; private set; } = "";
        public static int OpponentProfileIconId { get; private set; }

        // AI opponent (single player and campaign)
        public static string AiDeckElement { get; private set; } = "";
        public static string AiDeckId { get; private set; } = "";
        /// <summary>The challenge difficulty (1..3); 0 for matches that are not a chosen challenge.</summary>
        public static int AiDifficulty { get; private set; }
        /// <summary>The AI's skill (0 = random, 1 = best play each time).</summary>
        public static float AiSkillLevel { get; private set; }
        public static AIStrategyType AiStrategy { get; private set; }
        /// <summary>The player's rating the AI plays up to (PvP fallback); 0 when not given.</summary>
        public static int AiRating { get; private set; }
        /// <summary>Campaign stage: the AI makes no misplays / never ends its turn early.</summary>
        public static bool AiNoMisplay { get; private set; }
        public static bool AiNoEarlyEnd { get; private set; }

        // Campaign stage
        public static string CampaignStageId { get; private set; } = "";
        /// <summary>Starting base HP of the player and the AI; 0 means the battle's default.</summary>
        public static int PlayerBaseHp { get; private set; }
        public static int AiBaseHp { get; private set; }

        /// <summary>A match against the AI (free play, tutorial, PvP fallback).</summary>
        public static void SetSinglePlayerContext(
            string playerName,
            int localProfileIconId,
            int avatarIndex,
            string aiDeckElement,
            float aiSkillLevel,
            bool isOpponentFirst,
            int aiDifficulty,
            string aiDeckIdOverride,
            AIStrategyType aiStrategyOverride,
            int aiRatingOverride,
            bool isSpeedMode)
        {
            Reset();
            IsSinglePlayer = true;
            IsSpeedMode = isSpeedMode;
            MyDisplayName = playerName;
            MyProfileIconId = localProfileIconId;
            OpponentDisplayName = "AI";
            OpponentProfileIconId = avatarIndex;
            AiDeckElement = aiDeckElement ?? "";
            AiDeckId = aiDeckIdOverride ?? "";
            AiDifficulty = aiDifficulty;
            AiSkillLevel = aiSkillLevel;
            AiStrategy = aiStrategyOverride;
            AiRating = aiRatingOverride;
        }

        /// <summary>A ranked match against another player in a shared session.</summary>
        public static void SetMultiplayerContext(
            string myName,
            int myProfileIconId,
            string opponentName,
            int opponentProfileIconId,
            bool isSpeedMode)
        {
            Reset();
            IsSpeedMode = isSpeedMode;
            MyDisplayName = myName;
            MyProfileIconId = myProfileIconId;
            OpponentDisplayName = opponentName ?? "";
            OpponentProfileIconId = opponentProfileIconId;
        }

        /// <summary>A campaign stage against its AI, with the stage's base HP.</summary>
        public static void SetCampaignContext(
            string playerName,
            int profileIconId,
            string stageId,
            string aiName,
            float aiSkillLevel,
            AIStrategyType aiStrategy,
            bool aiNoMisplay,
            bool aiNoEarlyEnd,
            int seed,
            int playerBaseHp,
            int aiBaseHp,
            bool speedMode)
        {
            Reset();
            IsSinglePlayer = true;
            IsCampaignStage = true;
            IsSpeedMode = speedMode;
            MyDisplayName = playerName;
            MyProfileIconId = profileIconId;
            OpponentDisplayName = aiName ?? "";
            CampaignStageId = stageId ?? "";
            AiSkillLevel = aiSkillLevel;
            AiStrategy = aiStrategy;
            AiNoMisplay = aiNoMisplay;
            AiNoEarlyEnd = aiNoEarlyEnd;
            PlayerBaseHp = playerBaseHp;
            AiBaseHp = aiBaseHp;
        }

        private static void Reset()
        {
            IsSinglePlayer = false;
            IsTutorial = false;
            IsCampaignStage = false;
            IsSpeedMode = false;
            MyDisplayName = "Player";
            MyProfileIconId = 0;
            OpponentDisplayName = "";
            OpponentProfileIconId = 0;
            AiDeckElement = "";
            AiDeckId = "";
            AiDifficulty = 0;
            AiSkillLevel = 0f;
            AiStrategy = AIStrategyType.Basic;
            AiRating = 0;
            AiNoMisplay = false;
            AiNoEarlyEnd = false;
            CampaignStageId = "";
            PlayerBaseHp = 0;
            AiBaseHp = 0;
        }
    }
}
