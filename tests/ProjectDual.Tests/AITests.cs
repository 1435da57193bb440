/*
 * Drives full matches against the AI opponent through the World harness: each test starts a world,
 * either fresh or as a seeded lobby, and reaches a battle through UI clicks or the Match and World
 * helpers. It then advances time with RunUntil and Run until a condition holds. The checks cover
 * the AI's legal choices on a prepared board, a match where the player only ends turns, the
 * scripted tutorial, PvE challenges, a campaign stage and the matchmaking fallback AI. Outcomes
 * are read from BattleNetGameManager state and events, from on-screen texts, and from the stored
 * profile through Saved. The private helpers are used in order: OpenPlayModes before a mode
 * button, ToMyTurn once the battle loads, and Win after ToMyTurn, because Win ends the player's
 * turn.
 */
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
using static ProjectDual.Tests.Match;
using static ProjectDual.Tests.World;
using Object = UnityEngine.Object;

namespace ProjectDual.Tests
{
    /// <summary>
    /// The AI opponent (BattleNetGameManager.ProcessAITurnIfNeeded): its choices obey the rules and
    /// a match against it ends.
    /// </summary>
    public class AITests
    {
        /// <summary>A field of the player's profile as saved in the Firestore stand-in.</summary>
        private static T Saved<T>(string field) => Stored($"users/{UserDataManager.Instance.UserId}/data/profile").GetValue<T>(field);

        [Fact]
        public void OnItsTurnTheAIPlaysOnlyWhatItsEnergyPaysForAndAttacksOnlyWhatTheRulesAllow()
        {
            using var w = World.Start();
            var gm = StartAIMatch(w, 1f);
            ConfirmMulligan(w);
            WaitForMyTurn(w, gm, orMatchEnd: true);
            // The AI's own units are removed first, so its only attackers are the two RedFangs
            // summoned at cells 4 and 8, which the attack and base-hit lists below record by cell
            // index.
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

            // The handlers are attached after the setup and keep only side-1 events, so the lists
            // hold just what the AI does during its coming turn.
            var played = new List<int>();
            var attacks = new List<(int attacker, int target)>();
            var baseHits = new List<int>();
            gm.CardPlayedFx += (side, hand, card) => { if (side == 1) played.Add(card); };
            gm.OnAttackExecuted += (aSide, aIdx, tSide, tIdx, dmg, killed, type) => { if (aSide == 1) attacks.Add((aIdx, tIdx)); };
            gm.OnBaseAttacked += (aSide, aIdx, dmg) => { if (aSide == 1) baseHits.Add(aIdx); };

            w.Do("click endTurnButton");
            // Player1 becoming active means the AI's turn has begun; the wait after it lets that
            // turn finish and hands the turn back, or ends the match.
            w.RunUntil(() => gm.ActivePlayer == gm.Player1, 5f, "AI turn");
            WaitForMyTurn(w, gm, 20f, true);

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
            ConfirmMulligan(w);
            // At most 40 of the player's turns are ended, and if the AI has not won by then the
            // assertions fail. WaitForMyTurn also returns at match end, hence the MatchEnded check
            // before asking to end the turn.
            for (int turn = 0; turn < 40 && !gm.MatchEnded; turn++)
            {
                WaitForMyTurn(w, gm, 60f, true);
                if (!gm.MatchEnded) gm.RequestEndTurn();
            }
            Assert.True(gm.MatchEnded);
            // Player1 is the AI here, and BaseHP0, the player's base, must have fallen to 0 or
            // below.
            Assert.Equal(gm.Player1, gm.Winner);
            Assert.True(gm.BaseHP0 <= 0);
        }

        // ---------------------------------------------------------------- modes

        /// <summary>Closes the page modal of the tutorial's step once it is shown.</summary>
        private static void CloseTutorialModal(World w, int step)
        {
            // The counter is one-based: step 0 shows "1 / 6" and step 5 shows "6 / 6".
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
            // Polls until the nickname check's "checking" message is gone, whatever the verdict,
            // before the nickname is confirmed.
            w.RunUntil(() => { System.Threading.Thread.Sleep(2); return Commands.Find("validationText")?.GetComponent<TMPro.TMP_Text>().text != Loc.Get("nick.checking"); }, 60f, "nickname check");
            w.Run(0.2f);
            w.Do("click nicknameSetupPanel/confirmButton");   // onboarding goes on to the tutorial match

            BattleNetGameManager gm = null;
            // gm is assigned inside the predicate, so when the wait ends it holds the spawned
            // manager; both conditions are needed because the manager can exist before it is
            // spawned.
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
            // The step index reaching 4 is taken as the attack mission being done; if the attack
            // was not accepted, this wait times out.
            w.RunUntil(() => tm.CurrentStepIndex == 4, 10f, "attack mission done");
            w.Do("click endTurnButton");
            CloseTutorialModal(w, 4);                       // step 4: spells
            CloseTutorialModal(w, 5);                       // step 5: the base
            // The tutorial becomes inactive while the match goes on; the test then wins that match
            // itself.
            w.RunUntil(() => !tm.IsActive, 10f, "tutorial completed");

            WaitForMyTurn(w, gm, orMatchEnd: true);
            gm.DamageBase(1, gm.BaseHP1);
            w.Do("click endTurnButton");
            w.RunUntil(() => Text("resultTitleText") == "VICTORY!", 10f, "victory shown");
            Assert.True(Saved<bool>("tutorialCompleted"));
            w.Do("click confirmButton");
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
            w.RunUntil(() => !UserDataManager.Instance.NeedsOnboarding, 10f, "onboarding goes on to the starter content");
        }

        private const string Uid = Seed.Uid;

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
            // Same pattern as in the tutorial test: the lookup runs on each poll until a spawned
            // manager is found.
            w.RunUntil(() => (gm = Object.FindFirstObjectByType<BattleNetGameManager>()) != null && gm.IsNetSpawned, 20f, "battle spawned");
            ConfirmMulligan(w);
            WaitForMyTurn(w, gm, orMatchEnd: true);
            return gm;
        }

        /// <summary>The enemy base falls (the game's own damage call) and the turn ends: the match is won.</summary>
        private static void Win(World w, BattleNetGameManager gm)
        {
            // The damage equals the enemy base's remaining HP, so that base falls to 0; the result
            // is only awaited after the end-turn click.
            gm.DamageBase(1, gm.BaseHP1);
            w.Do("click endTurnButton");
            w.RunUntil(() => gm.MatchEnded && gm.Winner == gm.Player0, 10f, "win");
        }

        [Fact]
        public void AChallengeByElementAndDifficultyPaysTheFirstClearThenTheRepeatRewardAndMarksItCleared()
        {
            // Two runs of the same Fire/Normal challenge: the first win pays the first-clear 100
            // gold, the second the repeat 20.
            using var w = Seed.Lobby(",\"freePveUnlocked\":true,\"pvpUnlocked\":true");
            foreach (var expected in new[] { "+100 Gold", "+20 Gold" })
            {
                OpenPlayModes(w);
                w.Do("click playModePanel/pveButton");
                w.Do("click enemySelectPanel/fireButton");
                w.Do("click challengePanel/normalButton");
                var gm = ToMyTurn(w);
                // Normal maps to AI difficulty 2, which is also the suffix of the Fire_2 clear key
                // checked at the end.
                Assert.Equal(2, MatchContext.AiDifficulty);
                Win(w, gm);
                w.RunUntil(() => Text("resultTitleText") == "VICTORY!", 10f, "victory shown");
                Assert.Equal(expected, Text("goldRewardText"));
                w.Do("click confirmButton");
                w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
                w.Run(1f);
            }
            // 620 = 500 + 100 + 20, so the seeded profile starts with 500 gold, as the 520 after
            // one 20-gold win in the fallback test also implies.
            Assert.Equal(620, Saved<int>("gold"));
            Assert.True(Saved<Dictionary<string, bool>>("pveClearedStages")["Fire_2"]);
        }

        [Fact]
        public void ACampaignStageIsWonForStarsRewardsAndTheUnlockAndItsResultPanelGoesOnRetriesAndReturns()
        {
            // Chapter 1's stages 1 to 3 are seeded with 3 stars each, and the test then opens
            // Stage4 directly.
            using var w = Seed.Lobby(",\"campaignStars\":{\"ch1_s1\":3,\"ch1_s2\":3,\"ch1_s3\":3}");
            w.Do("click campaignButton");
            w.Do("click Chapter1/button");
            w.Do("click Stage4/button");
            w.Do("click stagePopup/playButton");
            var gm = ToMyTurn(w);
            Assert.Equal("ch1_s4", MatchContext.CampaignStageId);
            Win(w, gm);
            w.RunUntil(() => Commands.Find("nextStageButton") != null, 10f, "campaign result");
            Assert.Equal(3, Saved<Dictionary<string, int>>("campaignStars")["ch1_s4"]);   // won within 8 turns
            // 600 is the same 500-gold start the other tests imply, plus 100 from this stage win.
            Assert.Equal(600, Saved<int>("gold"));
            Assert.True(Saved<bool>("shopUnlocked"));                                      // the chapter's unlock

            w.Do("click nextStageButton");
            // Stage 4's next stage is chapter 2's first, so Next loads ch2_s1.
            w.RunUntil(() => MatchContext.CampaignStageId == "ch2_s1", 5f, "next stage");
            gm = ToMyTurn(w);
            gm.RequestSurrender();
            w.RunUntil(() => Commands.Find("retryButton") != null, 10f, "defeat result");
            // A surrender counts as a defeat, so ch2_s1 gets no stars entry.
            Assert.False(Saved<Dictionary<string, int>>("campaignStars").ContainsKey("ch2_s1"));

            w.Do("click retryButton");
            // The lookup may still find the surrendered match's manager until the new battle
            // replaces it, so this waits for a different instance; otherwise ToMyTurn could return
            // the old one.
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
            using var w = Seed.Lobby(",\"pvpUnlocked\":true");
            OpenPlayModes(w);
            w.Do("click playModePanel/pvpButton");
            // Time is only run once the search is Waiting, so the timeout is counted from a queued
            // search.
            w.RunUntil(() => MatchmakingManager.Instance.State == MatchmakingState.Waiting, 5f, "waiting");
            // 121 seconds takes the wait past the matchmaking timeout, after which the fallback AI
            // match loads.
            w.Run(121f);
            var gm = ToMyTurn(w);
            // The fallback deck is looked up in the AI deck pool by the id MatchContext records
            // for this match.
            var deck = Resources.Load<AIDeckPoolSO>("Assets/AIDeckPoolSO").GetDeckById(MatchContext.AiDeckId);
            Assert.NotNull(deck);
            Assert.NotEqual(AIDifficulty.Easy, deck.difficulty);                            // rating 1000: Medium or Hard
            Win(w, gm);
            w.RunUntil(() => Text("resultTitleText") == "VICTORY!", 10f, "victory shown");
            // The fallback win pays 20 gold; with the 500 start that gives the 520 below, and wins
            // becomes 1.
            Assert.Equal("+20 Gold", Text("goldRewardText"));
            w.Do("click confirmButton");
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
            Assert.Equal(1, Saved<int>("wins"));
            Assert.Equal(520, Saved<int>("gold"));
        }
    }
}
