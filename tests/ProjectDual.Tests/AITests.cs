using System.Collections.Generic;
using ProjectDual.ActionQueue;
using ProjectDual.AI;
using ProjectDual.App;
using ProjectDual.Backend;
using ProjectDual.Cards;
using ProjectDual.Host;
using ProjectDual.Net;
using ProjectDual.UI.Battle;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace ProjectDual.Tests
{
    /// <summary>
    /// The AI opponent (BattleNetGameManager.ProcessAITurnIfNeeded): its choices obey the rules and
    /// a match against it ends.
    /// </summary>
    public class AITests
    {
        private const int CrimsonBlade = 102;  // 2 cost, 2/2
        private const int SteelShield = 103;   // taunt, 1/3
        private const int Ironhide = 105;      // 4 cost
        private const int RedFang = 113;       // charge, 3/2
        private const int GhostHound = 114;    // stealth, 3/2

        private static BattleNetGameManager StartAIMatch(World w, float skill)
        {
            w.RunUntil(() => AppRoot.I != null && SceneManager.GetActiveScene().name == "Title", 20f, "title");
            var start = AppRoot.I.Net.StartSinglePlayerAsync();
            w.RunUntil(() => start.IsCompleted, 5f, "runner started");
            MatchContext.SetSinglePlayerContext(
                playerName: "Tester", localProfileIconId: 0, avatarIndex: 0, aiDeckElement: "Fire", aiSkillLevel: skill,
                isOpponentFirst: false, aiDifficulty: 1, aiDeckIdOverride: "", aiStrategyOverride: AIStrategyType.Basic,
                aiRatingOverride: 0, isSpeedMode: false);
            AppRoot.I.SceneRouter.LoadBattle();
            BattleNetGameManager gm = null;
            w.RunUntil(() => (gm = Object.FindFirstObjectByType<BattleNetGameManager>()) != null && gm.IsNetSpawned, 5f, "battle spawned");
            w.RunUntil(() => Commands.Find("mulliganCardPrefab(Clone)") != null, 15f, "mulligan cards shown");
            w.Do("click mulliganConfirmButton");
            return gm;
        }

        private static void WaitForMyTurn(World w, BattleNetGameManager gm, float timeout = 40f)
            => w.RunUntil(() => gm.MatchEnded || (gm.CurrentPhase == BattleNetGameManager.GamePhase.Playing && gm.IsLocalPlayerTurn
                && !gm.IsQueueProcessing && BattleStateManager.Instance.CurrentMode == BattleStateManager.InputMode.Ready), timeout, "my turn");

        /// <summary>A field of the player's profile as saved in the Firestore stand-in.</summary>
        private static T Saved<T>(string field) => Firebase.Firestore.FirebaseFirestore.DefaultInstance
            .Document($"users/{UserDataManager.Instance.UserId}/data/profile").GetSnapshotAsync().Result.GetValue<T>(field);

        private static string Text(string name) => Commands.Find(name)?.GetComponent<TMPro.TMP_Text>().text;

        /// <summary>The object name of a cell by its data index (the enemy board is shown mirrored).</summary>
        private static string Cell(string board, int dataIndex)
            => $"{board}/PlaneRoot/Cell_{GameObject.Find(board).GetComponent<BoardWorldView>().GetViewIndexFromData(dataIndex):00}";

        private static void Summon(BattleNetGameManager gm, int side, int cell, int unitType)
            => ((IActionQueueContext)gm).SummonUnitForQueue(side, cell, unitType);

        [Fact]
        public void OnItsTurnTheAIPlaysOnlyWhatItsEnergyPaysForAndAttacksOnlyWhatTheRulesAllow()
        {
            using var w = World.Start();
            var gm = StartAIMatch(w, 1f);
            WaitForMyTurn(w, gm);
            for (int i = 0; i < BattleNetGameManager.CellCount; i++)
                if (gm.IsOccupied(1, i)) gm.KillUnit(1, i);
            Summon(gm, 0, 6, SteelShield);   // taunt at column 2 shields column 1
            Summon(gm, 0, 5, CrimsonBlade);
            Summon(gm, 0, 9, GhostHound);    // stealthed
            Summon(gm, 1, 4, RedFang);       // row 1: the base is blocked by the taunt unit
            Summon(gm, 1, 8, RedFang);       // row 2: the base is open (only a stealthed unit there)
            // On its first or second turn the AI has at most 2 energy: CrimsonBlade, not Ironhide.
            Assert.True(gm.TryAddGeneratedCardToHandIfAuthority(1, (CardId)Ironhide));
            Assert.True(gm.TryAddGeneratedCardToHandIfAuthority(1, (CardId)CrimsonBlade));

            var played = new List<int>();
            var attacks = new List<(int attacker, int target)>();
            var baseHits = new List<int>();
            gm.CardPlayedFx += (side, hand, card) => { if (side == 1) { played.Add(card); Assert.True(gm.Energy1 >= 0); } };
            gm.OnAttackExecuted += (aSide, aIdx, tSide, tIdx, dmg, killed, type) => { if (aSide == 1) attacks.Add((aIdx, tIdx)); };
            gm.OnBaseAttacked += (aSide, aIdx, dmg) => { if (aSide == 1) baseHits.Add(aIdx); };

            w.Do("click endTurnButton");
            w.RunUntil(() => gm.ActivePlayer == gm.Player1, 5f, "AI turn");
            WaitForMyTurn(w, gm, 20f);

            Assert.NotEmpty(played);
            Assert.DoesNotContain(Ironhide, played);
            Assert.True(gm.Energy1 >= 0);
            Assert.DoesNotContain(attacks, a => a.target == 5 || a.target == 9);   // shielded, stealthed
            Assert.DoesNotContain(4, baseHits);                    // row 1 has no base access
            Assert.Contains(8, baseHits);                          // row 2 has
            Assert.Contains(attacks, a => a.attacker == 4 && a.target == 6);   // the taunt unit itself may be hit
        }

        [Fact]
        public void AMatchAgainstTheAIEndsWithItsWinWhenThePlayerOnlyEndsTurns()
        {
            using var w = World.Start();
            var gm = StartAIMatch(w, 0.3f);
            for (int turn = 0; turn < 40 && !gm.MatchEnded; turn++)
            {
                WaitForMyTurn(w, gm, 60f);
                if (!gm.MatchEnded) gm.RequestEndTurn();
            }
            Assert.True(gm.MatchEnded);
            Assert.Equal(gm.Player1, gm.Winner);
            Assert.True(gm.BaseHP0 <= 0);
        }

        // ---------------------------------------------------------------- modes

        /// <summary>Closes the page modal of the tutorial's step once it is shown.</summary>
        private static void CloseTutorialModal(World w, int step)
        {
            w.RunUntil(() => Commands.Find("overlayUI/stepCounterText")?.GetComponent<TMPro.TMP_Text>().text == $"{step + 1} / 6", 60f, "tutorial step " + step);
            w.Do("click overlayUI/closeButton");
        }

        [Fact]
        public void TheBattleTutorialRunsItsStepsAgainstTheScriptedAIAndIsMarkedDone()
        {
            using var w = World.Start();
            w.RunUntil(() => UserDataManager.Instance != null && UserDataManager.Instance.IsLoaded, 10f, "user data loaded");
            w.Run(1f);
            w.Do("tap");
            w.RunUntil(() => Commands.Find("EnglishButton") != null, 10f, "lobby onboarding");
            w.Do("click EnglishButton");
            w.Do("type nicknameInput Tester");
            w.RunUntil(() => { System.Threading.Thread.Sleep(2); return Commands.Find("validationText")?.GetComponent<TMPro.TMP_Text>().text != Loc.Get("nick.checking"); }, 60f, "nickname check");
            w.Run(0.2f);
            w.Do("click nicknameSetupPanel/confirmButton");   // onboarding goes on to the tutorial match

            BattleNetGameManager gm = null;
            w.RunUntil(() => (gm = Object.FindFirstObjectByType<BattleNetGameManager>()) != null && gm.IsNetSpawned, 20f, "battle spawned");
            Assert.True(MatchContext.IsTutorial);
            var tm = ProjectDual.Tutorial.TutorialManager.Instance;

            CloseTutorialModal(w, 0);                         // step 0: pages
            CloseTutorialModal(w, 1);                         // step 1: summon a unit and end the turn
            w.Do("click HandView/HandCard_1/button");      // Vine Weevil, 1 energy
            w.Do("click LocalBoard/PlaneRoot/Cell_07");
            w.RunUntil(() => !gm.IsQueueProcessing, 5f);
            w.Do("click endTurnButton");
            CloseTutorialModal(w, 2);                         // step 2: the AI's scripted unit
            Assert.Equal(141, gm.GetCell(1, 7).unitType);  // TutorialDeck.AIScript turn 1: ThornLizard to cell 7
            CloseTutorialModal(w, 3);                      // step 3: attack the AI's unit
            w.Run(0.5f);                                   // the mission is shown
            w.Do("click LocalBoard/PlaneRoot/Cell_07");
            w.Do($"click {Cell("EnemyBoard", 7)}");
            w.Do($"click {Cell("EnemyBoard", 7)}");
            w.RunUntil(() => tm.CurrentStepIndex == 4, 10f, "attack mission done");
            w.Do("click endTurnButton");
            CloseTutorialModal(w, 4);                      // step 4: spells
            CloseTutorialModal(w, 5);                      // step 5: the base
            w.RunUntil(() => !tm.IsActive, 10f, "tutorial completed");

            WaitForMyTurn(w, gm);
            gm.DamageBase(1, gm.BaseHP1);
            w.Do("click endTurnButton");
            w.RunUntil(() => Text("resultTitleText") == "VICTORY!", 10f, "victory shown");
            Assert.True(Saved<bool>("tutorialCompleted"));
            w.Do("click confirmButton");
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
            w.RunUntil(() => !UserDataManager.Instance.NeedsOnboarding, 10f, "onboarding goes on to the starter content");
        }
    }
}
