using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            gm.CardPlayedFx += (side, hand, card) => { if (side == 1) played.Add(card); };
            gm.OnAttackExecuted += (aSide, aIdx, tSide, tIdx, dmg, killed, type) => { if (aSide == 1) attacks.Add((aIdx, tIdx)); };
            gm.OnBaseAttacked += (aSide, aIdx, dmg) => { if (aSide == 1) baseHits.Add(aIdx); };

            w.Do("click endTurnButton");
            w.RunUntil(() => gm.ActivePlayer == gm.Player1, 5f, "AI turn");
            WaitForMyTurn(w, gm, 20f);

            Assert.NotEmpty(played);                               // what it can pay for, and nothing more
            Assert.DoesNotContain(Ironhide, played);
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

            CloseTutorialModal(w, 0);                       // step 0: pages
            CloseTutorialModal(w, 1);                       // step 1: summon a unit and end the turn
            w.Do("click HandView/HandCard_1/button");       // Vine Weevil, 1 energy
            w.Do("click LocalBoard/PlaneRoot/Cell_07");
            w.RunUntil(() => !gm.IsQueueProcessing, 5f);
            w.Do("click endTurnButton");
            CloseTutorialModal(w, 2);                       // step 2: the AI's scripted unit
            Assert.Equal(141, gm.GetCell(1, 7).unitType);   // TutorialDeck.AIScript turn 1: ThornLizard to cell 7
            CloseTutorialModal(w, 3);                       // step 3: attack the AI's unit
            w.Run(0.5f);                                    // the mission is shown
            w.Do("click LocalBoard/PlaneRoot/Cell_07");
            w.Do($"click {Cell("EnemyBoard", 7)}");
            w.Do($"click {Cell("EnemyBoard", 7)}");
            w.RunUntil(() => tm.CurrentStepIndex == 4, 10f, "attack mission done");
            w.Do("click endTurnButton");
            CloseTutorialModal(w, 4);                       // step 4: spells
            CloseTutorialModal(w, 5);                       // step 5: the base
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

        private const string Uid = "UID1";

        /// <summary>
        /// Starts on a seeded player past onboarding (rating 1000, 500 gold, a selected 30-card
        /// deck; extra profile fields in <paramref name="profile"/>) and taps into the Lobby.
        /// </summary>
        private static World SeededLobby(string profile = "")
        {
            var dir = Path.Combine(Path.GetTempPath(), "pd-test-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "auth.json"), "{\"currentUserId\":\"" + Uid + "\",\"accounts\":[{\"userId\":\"" + Uid + "\",\"anonymous\":true}]}");
            File.WriteAllText(Path.Combine(dir, "PlayerPrefs.json"), "{\"ProjectDual_Locale\":\"en\"}");
            var cards = string.Join(",", new[] { 100, 101, 102, 103, 104, 105, 113, 114, 127, 128, 129, 140, 141, 142, 144 }.SelectMany(id => new[] { id, id }));
            File.WriteAllText(Path.Combine(dir, "firestore.json"),
                "{\"config/pvp_schedule\":{\"enabled\":true,\"weekday\":{\"open\":0,\"close\":24},\"weekend\":{\"open\":0,\"close\":24}},"
                + "\"users/" + Uid + "/data/profile\":{\"displayName\":\"Tester\",\"tutorialCompleted\":true,\"basicDeckGranted\":true,\"starterDeckGranted\":true,"
                + "\"tosAccepted\":true,\"rating\":1000,\"gold\":500,\"selectedDeckId\":\"deck1\"" + profile + "},"
                + "\"users/" + Uid + "/decks/deck1\":{\"id\":\"deck1\",\"name\":\"Fire Deck\",\"createdAt\":{\"__timestamp\":\"2026-01-01T00:00:00Z\"},\"cards\":[" + cards + "]}}");
            var w = World.Start(dir);
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Title", 10f, "Title");
            w.Do("tap");
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby" && UserDataManager.Instance.IsLoaded, 10f, "Lobby");
            w.Run(1f);
            return w;
        }

        /// <summary>The deck browser's Play on the seeded deck opens the play modes.</summary>
        private static void OpenPlayModes(World w)
        {
            w.Do("click deckManagerButton");
            w.Do("click DeckSlot1");
            w.Do("click DeckBrowserController/playButton");
        }

        /// <summary>The battle the lobby loaded, through its mulligan (when it has one) to the player's turn.</summary>
        private static BattleNetGameManager ToMyTurn(World w)
        {
            BattleNetGameManager gm = null;
            w.RunUntil(() => (gm = Object.FindFirstObjectByType<BattleNetGameManager>()) != null && gm.IsNetSpawned, 20f, "battle spawned");
            w.RunUntil(() => Commands.Find("mulliganCardPrefab(Clone)") != null, 15f, "mulligan cards shown");
            w.Do("click mulliganConfirmButton");
            WaitForMyTurn(w, gm);
            return gm;
        }

        /// <summary>The enemy base falls (the game's own damage call) and the turn ends: the match is won.</summary>
        private static void Win(World w, BattleNetGameManager gm)
        {
            gm.DamageBase(1, gm.BaseHP1);
            w.Do("click endTurnButton");
            w.RunUntil(() => gm.MatchEnded && gm.Winner == gm.Player0, 10f, "win");
        }

        [Fact]
        public void AChallengeByElementAndDifficultyPaysTheFirstClearThenTheRepeatRewardAndMarksItCleared()
        {
            using var w = SeededLobby(",\"freePveUnlocked\":true,\"pvpUnlocked\":true");
            foreach (var expected in new[] { "+100 Gold", "+20 Gold" })
            {
                OpenPlayModes(w);
                w.Do("click playModePanel/pveButton");
                w.Do("click enemySelectPanel/fireButton");
                w.Do("click challengePanel/normalButton");
                var gm = ToMyTurn(w);
                Assert.Equal(2, MatchContext.AiDifficulty);
                Win(w, gm);
                w.RunUntil(() => Text("resultTitleText") == "VICTORY!", 10f, "victory shown");
                Assert.Equal(expected, Text("goldRewardText"));
                w.Do("click confirmButton");
                w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
                w.Run(1f);
            }
            Assert.Equal(620, Saved<int>("gold"));
            Assert.True(Saved<Dictionary<string, bool>>("pveClearedStages")["Fire_2"]);
        }

        [Fact]
        public void ACampaignStageIsWonForStarsRewardsAndTheUnlockAndItsResultPanelGoesOnRetriesAndReturns()
        {
            using var w = SeededLobby(",\"campaignStars\":{\"ch1_s1\":3,\"ch1_s2\":3,\"ch1_s3\":3}");
            w.Do("click campaignButton");
            w.Do("click Chapter1/button");
            w.Do("click Stage4/button");
            w.Do("click stagePopup/playButton");
            var gm = ToMyTurn(w);
            Assert.Equal("ch1_s4", MatchContext.CampaignStageId);
            Win(w, gm);
            w.RunUntil(() => Commands.Find("nextStageButton") != null, 10f, "campaign result");
            Assert.Equal(3, Saved<Dictionary<string, int>>("campaignStars")["ch1_s4"]);   // won within 8 turns
            Assert.Equal(600, Saved<int>("gold"));
            Assert.True(Saved<bool>("shopUnlocked"));                                      // the chapter's unlock

            w.Do("click nextStageButton");
            w.RunUntil(() => MatchContext.CampaignStageId == "ch2_s1", 5f, "next stage");
            gm = ToMyTurn(w);
            gm.RequestSurrender();
            w.RunUntil(() => Commands.Find("retryButton") != null, 10f, "defeat result");
            Assert.False(Saved<Dictionary<string, int>>("campaignStars").ContainsKey("ch2_s1"));

            w.Do("click retryButton");
            w.RunUntil(() => Object.FindFirstObjectByType<BattleNetGameManager>() != gm, 10f, "the stage again");
            gm = ToMyTurn(w);
            Assert.Equal("ch2_s1", MatchContext.CampaignStageId);
            gm.RequestSurrender();
            w.RunUntil(() => Commands.Find("campaignMapButton") != null, 10f, "defeat result");
            w.Do("click campaignMapButton");
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
        }

        [Fact]
        public void AfterTheMatchmakingTimeoutTheFallbackAIPlaysAPoolDeckForTheRatingAndTheWinIsSaved()
        {
            using var w = SeededLobby(",\"pvpUnlocked\":true");
            OpenPlayModes(w);
            w.Do("click playModePanel/pvpButton");
            w.RunUntil(() => MatchmakingManager.Instance.State == MatchmakingState.Waiting, 5f, "waiting");
            w.Run(121f);
            var gm = ToMyTurn(w);
            var deck = Resources.Load<AIDeckPoolSO>("Assets/AIDeckPoolSO").GetDeckById(MatchContext.AiDeckId);
            Assert.NotNull(deck);
            Assert.NotEqual(AIDifficulty.Easy, deck.difficulty);                            // rating 1000: Medium or Hard
            Win(w, gm);
            w.RunUntil(() => Text("resultTitleText") == "VICTORY!", 10f, "victory shown");
            Assert.Equal("+20 Gold", Text("goldRewardText"));
            w.Do("click confirmButton");
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
            Assert.Equal(1, Saved<int>("wins"));
            Assert.Equal(520, Saved<int>("gold"));
        }
    }
}
