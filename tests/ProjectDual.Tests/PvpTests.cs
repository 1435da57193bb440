/*
 * Runs the ranked PvP flow end to end on seeded player data: a data folder holds the player's
 * profile, one deck and one waiting opponent in the matchmaking queue. Each test starts the game
 * on that folder, goes through the lobby menus until the battle manager spawns, and then checks
 * how the match was paired, played and ended. The helpers from Match and World do the ticking, the
 * clicks and the text reads. The first test starts the game a second time on the same folder to
 * check that the rating, wins, losses, stats and gold were saved.
 */
using System;
using System.IO;
using Firebase.Firestore;
using Fusion;
using ProjectDual.ActionQueue;
using ProjectDual.App;
using ProjectDual.Backend;
using ProjectDual.Host;
using ProjectDual.Net;
using ProjectDual.UI.Battle;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static ProjectDual.Tests.Match;
using static ProjectDual.Tests.World;
using Object = UnityEngine.Object;

namespace ProjectDual.Tests
{
    /// <summary>
    /// Ranked PvP from a seeded start: the player (rating 1000) is matched with a waiting opponent in
    /// matchmaking_queue (Rival, rating 1100, icon 3), the Shared session starts, both players are in
    /// (the stand-in's remote player, who sends nothing), the battle loads through the runner and the
    /// result moves the rating by EloRatingSystem against the opponent's rating; back in the lobby, the
    /// next AI match is not rated against that opponent.
    /// </summary>
    public class PvpTests
    {
        /// <summary>
        /// Both ratings go into EloRatingSystem.GetRatingChange in the asserts, so the expected
        /// change always follows the seeded values rather than a fixed number.
        /// </summary>
        private const int MyRating = 1000, RivalRating = 1100;

        /// <summary>
        /// Builds the locale, an anonymous signed-in account "me", a PvP schedule open 0 to 24 on
        /// every day, the profile at MyRating, the 30-card deck d1, and a "rival" queue entry in
        /// status waiting with empty matchedWith and sessionName. rivalRating lets a test place the
        /// opponent further away in rating.
        /// </summary>
        private static string Seeded(int rivalRating = RivalRating)
        {
            // Written as a __timestamp object, so createdAt and updatedAt hold the current UTC
            // time at the moment the folder is built.
            string now = "{\"__timestamp\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}";
            return World.Folder(
                ("PlayerPrefs.json", "{\"ProjectDual_Locale\":\"en\"}"),
                ("auth.json", "{\"currentUserId\":\"me\",\"accounts\":[{\"userId\":\"me\",\"anonymous\":true}]}"),
                ("firestore.json", "{"
                + "\"config/pvp_schedule\":{\"enabled\":true,\"weekday\":{\"open\":0,\"close\":24},\"weekend\":{\"open\":0,\"close\":24}},"
                + "\"users/me/data/profile\":{\"displayName\":\"Tester\",\"rating\":" + MyRating + ",\"profileIconId\":2,\"selectedDeckId\":\"d1\","
                + "\"tutorialCompleted\":true,\"basicDeckGranted\":true,\"starterDeckGranted\":true,\"tosAccepted\":true,\"pvpUnlocked\":true,\"freePveUnlocked\":true},"
                + "\"users/me/decks/d1\":{\"id\":\"d1\",\"name\":\"Fire\",\"createdAt\":" + now + ",\"cards\":[101,101,113,113,100,100,102,102,103,103,"
                + "104,104,105,105,140,140,155,155,128,128,1001,1001,1059,1059,1032,1032,1033,1033,1046,1046]},"
                + "\"matchmaking_queue/rival\":{\"userId\":\"rival\",\"displayName\":\"Rival\",\"profileIconId\":3,\"selectedDeckId\":\"r1\","
                + "\"rating\":" + rivalRating + ",\"status\":\"waiting\",\"matchedWith\":\"\",\"opponentRating\":0,\"opponentProfileIconId\":0,"
                + "\"sessionName\":\"\",\"createdAt\":" + now + ",\"updatedAt\":" + now + "}}"));
        }

        /// <summary>Title → Lobby → the deck's play button → PvP (the matching panel searches at once), to the battle loaded through the runner.</summary>
        private static BattleNetGameManager MatchAndLoadBattle(World w, float searchSeconds = 10f)
        {
            // The tap waits until UserDataManager has also loaded, so the seeded profile and deck
            // are read before the lobby buttons are used.
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Title" && UserDataManager.Instance.IsLoaded, 20f, "title");
            w.Do("tap");
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
            // One second of game time passes before the first lobby click, as Seed.Lobby also
            // does.
            w.Run(1f);
            w.Do("click deckManagerButton");
            w.Do("click DeckSlot1");
            w.Do("click DeckBrowserController/playButton");
            w.Do("click playModePanel/pvpButton");
            BattleNetGameManager gm = null;
            // No wait follows the PvP button, so searchSeconds has to cover the matchmaking
            // search, the session start and the battle load together. The condition assigns gm, so
            // the spawned manager is returned.
            w.RunUntil(() => (gm = Object.FindFirstObjectByType<BattleNetGameManager>()) != null && gm.IsNetSpawned, searchSeconds, "battle spawned");
            return gm;
        }

        /// <summary>Through the mulligan (the silent remote side's ends by its timer) to the local player's turn.</summary>
        private static void ReachMyTurn(World w, BattleNetGameManager gm)
        {
            ConfirmMulligan(w);
            // The 100-second limit, well above WaitForMyTurn's default of 40, leaves room for the
            // remote mulligan to run out its timer.
            WaitForMyTurn(w, gm, 100f);
        }

        // ---------------------------------------------------------------- jobs

        [Theory]
        [InlineData(false)]  // surrender from the settings panel
        [InlineData(true)]   // the enemy base falls
        public void MatchedSessionLoadsTheBattleAndItsResultMovesTheRatingByElo(bool win)
        {
            // Declared outside the first using, so the second start can reopen the same folder
            // after the first world is disposed.
            string data;
            using (var w = World.Start(Seeded()))
            {
                data = w.DataFolder;
                var gm = MatchAndLoadBattle(w);
                var runner = AppRoot.I.Net.Runner;
                // The queue entry as saved after matching. The session name it carries must equal
                // the session the runner joined.
                var rival = Stored("matchmaking_queue/rival");
                Assert.Equal("matched", rival.GetValue<string>("status"));
                Assert.Equal(GameMode.Shared, runner.GameMode);
                Assert.Equal(rival.GetValue<string>("sessionName"), runner.SessionInfo.Name);
                Assert.Equal("Battle", SceneManager.GetActiveScene().name);
                Assert.True(gm.HasStateAuthority);
                Assert.Equal(runner.LocalPlayer, gm.Player0);
                // Player0 is the local runner player and Player1 is the remote one, whose encoded
                // ref is 2.
                Assert.Equal(PlayerRef.FromEncoded(2), gm.Player1);
                Assert.Equal(3, MatchContext.OpponentProfileIconId);
                Assert.Equal(30, gm.GetDeckCountForSide(1));  // no deck comes from the remote side: the host's deck is mirrored

                ReachMyTurn(w, gm);
                Assert.Equal("Tester", Text("myNameText"));
                Assert.Equal("Rival", Text("enemyNameText"));
                // Ending the turn and letting the remote's idle turn time out should advance
                // TurnCount by two, for example from 1 to 3.
                int turn = gm.TurnCount;
                w.Do("click endTurnButton");
                w.RunUntil(() => gm.ActivePlayer == gm.Player1, 5f, "remote turn");
                w.RunUntil(() => gm.IsLocalPlayerTurn, 20f, "the timer ends the remote's idle turn");
                Assert.Equal(turn + 2, gm.TurnCount);

                if (win)
                {
                    ((IActionQueueContext)gm).SummonUnitForQueue(0, 0, 113);  // Red Fang, charge
                    // Leaves the enemy base at 2 HP, so a base at 20 takes 18 damage. The charge
                    // unit just summoned on side 0, cell 0 can then attack straight away and end
                    // the match.
                    gm.DamageBase(1, gm.BaseHP1 - 2);
                    // The short run lets the summon reach the queue, so the drain check does not
                    // pass before processing has started.
                    w.Run(0.2f);
                    w.RunUntil(() => !gm.IsQueueProcessing, 10f, "queue drained");
                    w.Do("click LocalBoard/PlaneRoot/Cell_00");
                    w.Do("click enemyBaseButton");
                }
                else
                {
                    // The loss path surrenders through the settings panel and its confirm dialog,
                    // after which Winner is expected to be Player1.
                    w.Do("click settingsButton");
                    w.Do("click surrenderButton");
                    w.Do("click confirmYesButton");
                }
                w.RunUntil(() => gm.MatchEnded, 5f, "match end");
                Assert.Equal(win ? gm.Player0 : gm.Player1, gm.Winner);
                w.RunUntil(() => Text("resultTitleText") == (win ? "VICTORY!" : "DEFEAT"), 5f, "result shown");
                // A "+" is prefixed only when the change is positive, so a loss shows the negative
                // number as it stands.
                int change = EloRatingSystem.GetRatingChange(MyRating, RivalRating, win, 0);
                Assert.Equal((change > 0 ? "+" : "") + change, Text("ratingChangeText"));
            }

            // The second start reads back what the first one saved: MyRating plus the Elo change,
            // one win or one loss counted only in the PvP stats, and 30 gold for a win or 10 for a
            // loss.
            using (var w = World.Start(data))
            {
                w.RunUntil(() => UserDataManager.Instance != null && UserDataManager.Instance.IsLoaded, 20f, "data loaded");
                var u = UserDataManager.Instance;
                Assert.Equal(MyRating + EloRatingSystem.GetRatingChange(MyRating, RivalRating, win, 0), u.Profile.Rating);
                Assert.Equal((win ? 1 : 0, win ? 0 : 1), (u.Profile.Wins, u.Profile.Losses));
                Assert.Equal((win ? 1 : 0, win ? 0 : 1, 0, 0), (u.StatsData.PvpWins, u.StatsData.PvpLosses, u.StatsData.PveWins, u.StatsData.PveLosses));
                Assert.Equal(win ? 30 : 10, u.Profile.Gold);
            }
        }

        [Fact]
        public void AnOpponentOutsideTheBaseRangeIsMatchedOnceTheWaitWidensTheRange()
        {
            // The gap is 500. With a base range of 300 that grows by 100 every 10 s, the range
            // reaches 500 after 20 s, which fits within the 30-second search.
            using var w = World.Start(Seeded(MyRating + 500));   // base range 300, +100 each 10 s waited
            MatchAndLoadBattle(w, 30f);
            var rival = Stored("matchmaking_queue/rival");
            // Only the opponent's entry is checked: its status must be matched, with matchedWith
            // set to "me".
            Assert.Equal(("matched", "me"), (rival.GetValue<string>("status"), rival.GetValue<string>("matchedWith")));
        }

        [Fact]
        public void LosingTheConnectionMidMatchShowsTheWinUntilItIsConfirmed()
        {
            using var w = World.Start(Seeded());
            var gm = MatchAndLoadBattle(w);
            ReachMyTurn(w, gm);

            var runner = AppRoot.I.Net.Runner;
            // The runner is shut down with a cloud-timeout reason and the disconnect callback is
            // then called by hand, so the game has to handle both callbacks of a single connection
            // loss.
            w.Wait(runner.Shutdown(shutdownReason: ShutdownReason.PhotonCloudTimeout));
            gm.OnDisconnectedFromServer(runner, Fusion.Sockets.NetDisconnectReason.Timeout);   // the second callback of one loss
            w.RunUntil(() => Text("resultTitleText") == "VICTORY!", 5f, "victory shown");
            // After one more second the scene is still Battle and VICTORY is still shown, so the
            // result stays up until it is confirmed.
            w.Run(1f);
            Assert.Equal("Battle", SceneManager.GetActiveScene().name);
            Assert.Equal("VICTORY!", Text("resultTitleText"));
        }

        [Fact]
        public void TheOpponentLeavingMidMatchGivesTheWinAndTheNextAIMatchIsNotRated()
        {
            using var w = World.Start(Seeded());
            var gm = MatchAndLoadBattle(w);
            ReachMyTurn(w, gm);

            // SimulateRemotePlayerLeft must report true, otherwise no remote leave took place.
            Assert.True(AppRoot.I.Net.Runner.SimulateRemotePlayerLeft());
            w.RunUntil(() => gm.MatchEnded, 5f, "match end");
            Assert.Equal(gm.Player0, gm.Winner);
            w.RunUntil(() => Text("resultTitleText") == "VICTORY!", 5f, "victory shown");
            var u = UserDataManager.Instance;
            int rating = MyRating + EloRatingSystem.GetRatingChange(MyRating, RivalRating, true, 0);
            Assert.Equal(rating, u.Profile.Rating);
            // The win must also reach the saved stats document, not only the in-memory profile.
            Assert.Equal(1, Stored("users/me/data/stats").GetValue<long>("pvpWins"));

            // Confirming returns to the lobby. The same deck path with the PvE button, the fire
            // enemy and the easy challenge then starts an AI match.
            w.Do("click confirmButton");
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
            w.Run(1f);
            w.Do("click deckManagerButton");
            w.Do("click DeckSlot1");
            w.Do("click DeckBrowserController/playButton");
            w.Do("click playModePanel/pveButton");
            w.Do("click enemySelectPanel/fireButton");
            w.Do("click challengePanel/easyButton");
            w.RunUntil(() => (gm = Object.FindFirstObjectByType<BattleNetGameManager>()) != null && gm.IsNetSpawned, 5f, "AI battle spawned");
            Assert.True(gm.IsSinglePlayer);
            // Surrendering the AI match must leave the rating unchanged while PveLosses becomes 1
            // and PvpLosses stays at 0.
            gm.RequestSurrender();
            w.RunUntil(() => Text("resultTitleText") == "DEFEAT", 5f, "defeat shown");
            Assert.Equal(rating, u.Profile.Rating);
            Assert.Equal((1, 1, 0), (u.StatsData.PvpWins, u.StatsData.PveLosses, u.StatsData.PvpLosses));
        }
    }
}
