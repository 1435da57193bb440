// Test helper: a single-player match started with the calls the lobby's StartAIMatch makes, and the
// steps the battle tests share.
using ProjectDual.ActionQueue;
using ProjectDual.AI;
using ProjectDual.App;
using ProjectDual.Host;
using ProjectDual.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace ProjectDual.Tests
{
    public static class Match
    {
        public const int CrimsonBlade = 102;  // 2 cost, 2/2
        public const int SteelShield = 103;   // taunt, 1/3
        public const int Ironhide = 105;      // 4 cost
        public const int RedFang = 113;       // charge, 3/2
        public const int GhostHound = 114;    // stealth, 3/2

        /// <summary>From Title: the runner, the AI match context (Fire), the battle load; returns the spawned battle.</summary>
        public static BattleNetGameManager StartAIMatch(World w, float skill = 0.5f)
        {
            w.RunUntil(() => AppRoot.I != null && SceneManager.GetActiveScene().name == "Title", 20f, "title");
            var start = AppRoot.I.Net.StartSinglePlayerAsync();
            w.RunUntil(() => start.IsCompleted, 5f, "runner started");
            Assert.True(start.Result);
            MatchContext.SetSinglePlayerContext(
                playerName: "Tester", localProfileIconId: 0, avatarIndex: 0, aiDeckElement: "Fire", aiSkillLevel: skill,
                isOpponentFirst: false, aiDifficulty: 1, aiDeckIdOverride: "", aiStrategyOverride: AIStrategyType.Basic,
                aiRatingOverride: 0, isSpeedMode: false);
            AppRoot.I.SceneRouter.LoadBattle();
            BattleNetGameManager gm = null;
            w.RunUntil(() => (gm = Object.FindFirstObjectByType<BattleNetGameManager>()) != null && gm.IsNetSpawned, 5f, "battle spawned");
            return gm;
        }

        public static void ConfirmMulligan(World w)
        {
            w.RunUntil(() => Commands.Find("mulliganCardPrefab(Clone)") != null, 15f, "mulligan cards shown");
            w.Do("click mulliganConfirmButton");
        }

        /// <summary>Until the local player's turn with the board ready for input (or, with orMatchEnd, the match's end).</summary>
        public static void WaitForMyTurn(World w, BattleNetGameManager gm, float timeout = 40f, bool orMatchEnd = false)
            => w.RunUntil(() => (orMatchEnd && gm.MatchEnded) || (gm.CurrentPhase == BattleNetGameManager.GamePhase.Playing && gm.IsLocalPlayerTurn
                && !gm.IsQueueProcessing && BattleStateManager.Instance.CurrentMode == BattleStateManager.InputMode.Ready), timeout, "my turn");

        /// <summary>A unit on a cell, by the game's own summon call.</summary>
        public static void Summon(BattleNetGameManager gm, int side, int cell, int unitType)
            => ((IActionQueueContext)gm).SummonUnitForQueue(side, cell, unitType);

        /// <summary>The object name of a cell by its data index (the enemy board is shown mirrored).</summary>
        public static string Cell(string board, int dataIndex)
            => $"{board}/PlaneRoot/Cell_{GameObject.Find(board).GetComponent<BoardWorldView>().GetViewIndexFromData(dataIndex):00}";
    }
}
