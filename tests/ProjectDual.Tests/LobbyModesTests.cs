/*
 * Tests start in the lobby on data seeded by Seed.Lobby, whose profile JSON fragment, extra
 * documents and optional schedule set up each case, then drive the lobby by typed commands through
 * World.Do. Results are checked both in the live profile and in stored documents read back with
 * Stored. Campaign, achievement and mail cases also call CampaignManager, AchievementManager,
 * UserDataManager and MailManager directly to record clears, add cards and retry claims, which
 * must be refused a second time. Matchmaking cases put an opponent in the queue with a chosen
 * rating, optionally close PvP, and follow MatchmakingManager.State and the queue documents.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Firebase.Firestore;
using ProjectDual.Achievement;
using ProjectDual.App;
using ProjectDual.Backend;
using ProjectDual.Campaign;
using ProjectDual.Cards;
using ProjectDual.Net;
using ProjectDual.UI.Lobby;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static ProjectDual.Tests.World;
using Object = UnityEngine.Object;

namespace ProjectDual.Tests
{
    /// <summary>The lobby's play modes, campaign, achievements, mailbox and matchmaking, from the start on seeded data.</summary>
    public class LobbyModesTests
    {
        /// <summary>
        /// The seeded user's id, used in every stored document path.
        /// </summary>
        private const string Uid = Seed.Uid;
        /// <summary>
        /// Open and close are both 0 on weekdays and weekends, so PvP is never open and the message
        /// is shown.
        /// </summary>
        private const string Closed = "{\"enabled\":true,\"weekday\":{\"open\":0,\"close\":0},\"weekend\":{\"open\":0,\"close\":0},\"message\":\"PvP closed today\"}";

        private static UserProfileData Profile => UserDataManager.Instance.Profile;

        /// <summary>
        /// Reads a field of the stored profile document, so cases check what was saved, not only
        /// the live profile.
        /// </summary>
        private static T Saved<T>(string field) => Stored($"users/{Uid}/data/profile").GetValue<T>(field);

        /// <summary>
        /// Includes inactive objects, so hidden panels can be found and checked.
        /// </summary>
        private static T Find<T>() where T : Object => Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);

        /// <summary>The deck browser's Play on the seeded deck opens the play modes.</summary>
        private static void PlayRequested(World w)
        {
            // Opens the deck manager, picks the seeded deck and presses Play, which brings up the
            // play mode panel.
            w.Do("click deckManagerButton");
            w.Do("click DeckSlot1");
            w.Do("click DeckBrowserController/playButton");
        }

        private static void BattleRequested(World w)
        {
            // A battle start means the Battle scene is loaded and the network runner is running.
            w.RunUntil(() => SceneManager.GetActiveScene().name == SceneRouter.BattleSceneName, 5f, "Battle");
            Assert.True(AppRoot.I.Net.Runner.IsRunning);
        }

        // ------------------------------------------------------------ play modes

        [Fact]
        public void FreePveIsLockedUntilTheCampaignUnlocksIt()
        {
            using var w = Seed.Lobby();
            PlayRequested(w);
            var screen = w.Do("screen");
            Assert.Contains("playModePanel/pveButton [Button, off]", screen);
            Assert.Contains("playModePanel/pveLockText \"Clear campaign chapter 2 to unlock\"", screen);
            w.Do("click playModePanel/pveButton");
            // Clicking the disabled button doesn't open the enemy select panel.
            Assert.False(Find<EnemySelectPanel>().gameObject.activeSelf);
        }

        [Fact]
        public void PveChallengeShowsClearedMarksAndStartsTheAiMatch()
        {
            // PvE and PvP are unlocked and only the Fire_1 stage is marked cleared.
            using var w = Seed.Lobby(",\"freePveUnlocked\":true,\"pvpUnlocked\":true,\"pveClearedStages\":{\"Fire_1\":true}");
            PlayRequested(w);
            w.Do("click playModePanel/pveButton");
            w.Do("click enemySelectPanel/fireButton");
            var screen = w.Do("screen");
            Assert.Contains("challengePanel/easyRewardText \"10G\"", screen);
            Assert.Contains("challengePanel/normalRewardText \"100G\"", screen);
            Assert.True(Find<ChallengePanelController>().transform.Find("easyClearMark").gameObject.activeSelf);
            // With only Fire_1 cleared, the easy mark shows and the normal mark does not.
            Assert.False(Find<ChallengePanelController>().transform.Find("normalClearMark").gameObject.activeSelf);

            w.Do("click challengePanel/normalButton");
            BattleRequested(w);
            Assert.True(MatchContext.IsSinglePlayer);
            Assert.False(MatchContext.IsCampaignStage);
            Assert.Equal("Fire", MatchContext.AiDeckElement);
            // The normal challenge starts the AI on the Fire deck at difficulty 2.
            Assert.Equal(2, MatchContext.AiDifficulty);
        }

        // ------------------------------------------------------------ campaign

        [Fact]
        public void CampaignMapChapterAndStagePopupStartTheStage()
        {
            using var w = Seed.Lobby();
            w.Do("click campaignButton");
            // Chapter 2 is off before chapter 1 is cleared.
            Assert.Contains("Chapter2/button [Button, off]", w.Do("screen"));
            w.Do("click Chapter1/button");
            w.Do("click Stage1/button");
            Assert.Contains("stagePopup/rewardStatusText \"First Clear Reward\"", w.Do("screen"));
            w.Do("click stagePopup/playButton");
            BattleRequested(w);
            Assert.True(MatchContext.IsCampaignStage);
            Assert.Equal("ch1_s1", MatchContext.CampaignStageId);
        }

        [Fact]
        public void StageResultsGiveStarsFirstClearAndRetryRewardsAndUnlocks()
        {
            using var w = Seed.Lobby();
            var cm = CampaignManager.Instance;
            // A clear with 15 earns 1 star and a clear with 5 earns 3, so a lower value gives more
            // stars; the first clear is new and lifts gold to 550.
            var first = w.Wait(cm.RecordStageClear("ch1_s1", 15));
            Assert.Equal(1, first.Stars);
            Assert.True(first.IsNewClear);
            Assert.Equal(550, Profile.Gold);
            // A retry that improves the stars pays a single gold reward.
            var retry = w.Wait(cm.RecordStageClear("ch1_s1", 5));
            Assert.Equal(3, retry.Stars);
            Assert.Equal(RewardType.Gold, Assert.Single(retry.Rewards).type);
            Assert.True(Profile.Gold > 550);
            int gold = Profile.Gold;
            // A clear that adds no stars pays nothing and returns null Rewards.
            Assert.Null(w.Wait(cm.RecordStageClear("ch1_s1", 5)).Rewards);
            Assert.Equal(gold, Profile.Gold);

            foreach (var s in new[] { "ch1_s2", "ch1_s3" }) w.Wait(cm.RecordStageClear(s, 5));
            Assert.False(cm.IsShopUnlocked);
            // Clearing the last stage of chapter 1 unlocks the shop; the earlier stages don't.
            Assert.Equal(UnlockType.Shop, w.Wait(cm.RecordStageClear("ch1_s4", 5)).Unlocked);
            foreach (var s in new[] { "ch2_s1", "ch2_s2", "ch2_s3" }) w.Wait(cm.RecordStageClear(s, 5));
            // Clearing the last stage of chapter 2 unlocks PvP and also free PvE.
            Assert.Equal(UnlockType.Pvp, w.Wait(cm.RecordStageClear("ch2_s4", 5)).Unlocked);
            Assert.True(cm.IsPvpUnlocked && cm.IsFreePveUnlocked);
            Assert.True(Saved<bool>("shopUnlocked") && Saved<bool>("pvpUnlocked") && Saved<bool>("freePveUnlocked"));
            // Stars are stored as long values keyed by stage id.
            Assert.Equal(3, Saved<System.Collections.Generic.Dictionary<string, long>>("campaignStars")["ch2_s4"]);
        }

        [Fact]
        public void StarMilestoneRewardIsClaimedOnce()
        {
            // All four chapter 1 stages at 3 stars give 12 stars, enough for the first milestone.
            using var w = Seed.Lobby(",\"campaignStars\":{\"ch1_s1\":3,\"ch1_s2\":3,\"ch1_s3\":3,\"ch1_s4\":3}");
            w.Do("click campaignButton");
            var screen = w.Do("screen");
            Assert.Contains("Milestone1/button [Button]", screen);
            Assert.Contains("Milestone2/rewardSlot/amountText \"x2\"", screen);
            w.Do("click Milestone1/button");
            w.Run(0.5f);
            Assert.Equal(600, Profile.Gold);
            // The claimed milestone is stored by its value, 10.
            Assert.Equal(new long[] { 10 }, Saved<long[]>("claimedStarMilestones"));
            Assert.Contains("Lobby/rewardPopup/gridContent/slotPrefab(Clone)/amountText \"x100\"", w.Do("screen"));

            w.Do("click Milestone1/button");
            w.Run(0.5f);
            // The second click and a direct claim of the same milestone are both refused and pay
            // no gold.
            Assert.False(w.Wait(CampaignManager.Instance.ClaimMilestoneAsync(CampaignManager.Instance.Config.StarMilestones[0])));
            Assert.Equal(600, Profile.Gold);
        }

        // ------------------------------------------------------------ achievements

        [Fact]
        public void AchievementProgressFromEventsIsClaimedOnceInThePanel()
        {
            // Stored rating progress of 1250 already completes the 1200 rating achievement, so the
            // badge starts at 1.
            using var w = Seed.Lobby(",\"dust\":100,\"achievementProgress\":{\"ach_rating_1200\":1250}");
            var screen = w.Do("screen");
            Assert.Contains("Lobby/achievementBadgeText \"1\"", screen);
            Assert.Contains("Lobby/AchievementBadge/countText \"1\"", screen);
            var am = AchievementManager.Instance;
            // Building and saving a deck through the deck manager completes the deck-building
            // achievement.
            foreach (var c in new[] { "deckManagerButton", "DeckSlot1", "editDeckButton", "deckListView/content/cardPrefab(Clone)#1", "saveButton", "deckManager/closeButton" })
                w.Do("click " + c);
            Assert.True(am.CanClaim("ach_build_deck"));
            w.Wait(CampaignManager.Instance.RecordStageClear("ch1_s1", 5));
            // The clear is recorded and the stage-clear event is also sent to the achievement
            // manager directly.
            am.OnStageClear("ch1_s1", 3);
            var udm = UserDataManager.Instance;
            // Crafting a card completes the first crafting achievement.
            Assert.True(w.Wait(udm.CraftCardAsync(100, Rarity.Common)) && am.CanClaim("ach_craft_1"));
            Assert.False(am.CanClaim("ach_collect_50") || am.CanClaim("ach_legendary_1"));
            // Adding these cards makes both the collect-50 and the legendary achievements
            // claimable, as neither was before.
            w.Wait(udm.AddCardsAsync(new System.Collections.Generic.Dictionary<int, int> { { 177, 1 }, { 101, 48 } }));
            Assert.True(am.CanClaim("ach_ch1_s1_clear") && am.CanClaim("ach_collect_50") && am.CanClaim("ach_legendary_1"));
            // The run gives the progress time to be saved, and ach_collect_50 is stored at 50.
            w.Run(3f);
            Assert.Equal(50, Saved<System.Collections.Generic.Dictionary<string, long>>("achievementProgress")["ach_collect_50"]);
            screen = w.Do("screen");
            Assert.Contains("Lobby/achievementBadgeText \"6\"", screen);
            Assert.Contains("Lobby/AchievementBadge/countText \"6\"", screen);

            w.Do("click achievementButton");
            int gold = Profile.Gold;
            // Claiming the first listed achievement pays 50 gold, stores it as claimed and lowers
            // the badge from 6 to 5.
            w.Do("click itemPrefab(Clone)/claimButton");
            w.Run(0.5f);
            Assert.Equal(gold + 50, Profile.Gold);
            var claimed = Assert.Single(Saved<string[]>("claimedAchievements"));
            Assert.Contains("Lobby/achievementBadgeText \"5\"", w.Do("screen"));
            // A second claim of the same achievement is refused.
            Assert.False(w.Wait(am.ClaimReward(claimed)));
            Assert.Equal(gold + 50, Profile.Gold);
        }

        // ------------------------------------------------------------ mailbox

        private const string Mail =
            ",\"users/" + Uid + "/mail/welcome\":{\"type\":\"system\",\"title\":\"Welcome\",\"body\":\"A gift\",\"read\":false,\"claimed\":false,\"rewards\":{\"gold\":100},"
            + "\"createdAt\":{\"__timestamp\":\"2026-01-01T00:00:00Z\"},\"expiresAt\":{\"__timestamp\":\"2099-12-31T00:00:00Z\"}}"
            + ",\"users/" + Uid + "/mail/old\":{\"type\":\"system\",\"title\":\"Old\",\"body\":\"gone\",\"read\":false,\"claimed\":false,\"rewards\":{\"gold\":999},"
            + "\"createdAt\":{\"__timestamp\":\"2025-01-01T00:00:00Z\"},\"expiresAt\":{\"__timestamp\":\"2025-02-01T00:00:00Z\"}}"
            + ",\"globalMail/event1\":{\"type\":\"event\",\"title\":\"Event\",\"body\":\"For all\",\"active\":true,\"rewards\":{\"dust\":50,\"packs\":1},"
            + "\"createdAt\":{\"__timestamp\":\"2026-06-01T00:00:00Z\"},\"expiresAt\":{\"__timestamp\":\"2099-12-31T00:00:00Z\"}}";

        [Fact]
        public void MailboxShowsUnexpiredMailAndClaimsOneThenAllOnce()
        {
            using var w = Seed.Lobby(docs: Mail);
            // Only two unexpired mails count: the personal welcome mail and the global event mail;
            // the expired one is left out.
            Assert.Contains("Lobby/mailboxBadgeText \"2\"", w.Do("screen"));
            w.Do("click mailboxButton");
            var screen = w.Do("screen");
            Assert.DoesNotContain("\"Old\"", screen);
            // The event mail is the one shown in the detail view when the mailbox opens.
            Assert.Contains("mailboxPanel/detailTitleText \"Event\"", screen);

            w.Do("click mailboxPanel/claimButton");
            w.Run(0.5f);
            Assert.Equal(50, Profile.Dust);
            Assert.Equal(1, Profile.FreePacks);
            // A global mail is marked claimed in the user's own claimedGlobalMail document, not in
            // the shared one.
            Assert.True(Stored($"users/{Uid}/claimedGlobalMail/event1").Exists);

            // Selecting the second item marks the welcome mail as read.
            w.Do("click mailItemPrefab(Clone)/selectButton#2");
            w.Run(0.5f);
            Assert.True(Stored($"users/{Uid}/mail/welcome").GetValue<bool>("read"));
            w.Do("click mailboxPanel/claimAllButton");
            w.Run(0.5f);
            // Claim All adds the welcome mail's 100 gold, reaching 600.
            Assert.Equal(600, Profile.Gold);
            Assert.True(Stored($"users/{Uid}/mail/welcome").GetValue<bool>("claimed"));
            Assert.Contains("Lobby/mailboxBadgeText \"0\"", w.Do("screen"));

            // Claiming either mail again is refused and changes neither gold nor dust.
            Assert.False(w.Wait(MailManager.Instance.ClaimRewardAsync("welcome")));
            Assert.False(w.Wait(MailManager.Instance.ClaimRewardAsync("event1")));
            Assert.Equal(600, Profile.Gold);
            Assert.Equal(50, Profile.Dust);
        }

        // ------------------------------------------------------------ matchmaking

        private static string Waiting(int rating) =>
            ",\"matchmaking_queue/OPP1\":{\"userId\":\"OPP1\",\"displayName\":\"Rival\",\"rating\":" + rating + ",\"status\":\"waiting\","
            + "\"createdAt\":{\"__timestamp\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}}";

        /// <summary>
        /// Opens play modes from the deck browser and presses PvP.
        /// </summary>
        private static void OpenMatching(World w)
        {
            PlayRequested(w);
            w.Do("click playModePanel/pvpButton");
        }

        [Fact]
        public void OutsidePvpHoursMatchingIsRefusedWithTheSchedule()
        {
            // The Closed schedule keeps PvP shut although an opponent is waiting.
            using var w = Seed.Lobby(",\"pvpUnlocked\":true", Waiting(1000), Closed);
            PlayRequested(w);
            Assert.Contains("playModePanel/pvpScheduleText \"PvP closed today\"", w.Do("screen"));
            w.Do("click playModePanel/pvpButton");
            Assert.Contains("matchingPanel/statusText \"PvP is closed right now\"", w.Do("screen"));
            w.Do("click quickMatchButton");
            // Quick match is refused with a lobby status line mentioning PvP.
            Assert.Contains("PvP", w.Do("screen").Split('\n').First(l => l.StartsWith("Lobby/statusText")));
            Assert.Equal(MatchmakingState.Idle, MatchmakingManager.Instance.State);
            // The refusal leaves the manager idle and the waiting opponent untouched.
            Assert.Equal("waiting", Stored("matchmaking_queue/OPP1").GetValue<string>("status"));
        }

        [Fact]
        public void AWaitingOpponentInRangeIsMatchedIntoASharedSession()
        {
            // An opponent rated 1100 is in range, so it is matched at once.
            using var w = Seed.Lobby(",\"pvpUnlocked\":true", Waiting(1100));
            OpenMatching(w);
            w.RunUntil(() => MatchmakingManager.Instance.State == MatchmakingState.Connecting, 5f, "matched");
            var opp = Stored("matchmaking_queue/OPP1");
            Assert.Equal("matched", opp.GetValue<string>("status"));
            // The opponent's queue document now points at the seeded user.
            Assert.Equal(Uid, opp.GetValue<string>("matchedWith"));
            Assert.Equal("Rival", MatchContext.OpponentDisplayName);
            Assert.False(MatchContext.IsSinglePlayer);
            w.RunUntil(() => SceneManager.GetActiveScene().name == SceneRouter.BattleSceneName, 5f, "Battle");
            // A PvP match runs Fusion in Shared mode.
            Assert.Equal(Fusion.GameMode.Shared, AppRoot.I.Net.Runner.GameMode);
        }

        [Fact]
        public void WithNoOpponentInRangeThePlayerWaitsCancelsOrTimesOutIntoAnAiMatch()
        {
            // An opponent rated 3500 is out of range, so the player is queued to wait.
            using var w = Seed.Lobby(",\"pvpUnlocked\":true", Waiting(3500));
            OpenMatching(w);
            w.RunUntil(() => MatchmakingManager.Instance.State == MatchmakingState.Waiting, 5f, "waiting");
            Assert.Equal("waiting", Stored($"matchmaking_queue/{Uid}").GetValue<string>("status"));
            Assert.Equal("waiting", Stored("matchmaking_queue/OPP1").GetValue<string>("status"));
            w.Do("click matchingPanel/cancelButton");
            w.Run(0.5f);
            Assert.Equal(MatchmakingState.Cancelled, MatchmakingManager.Instance.State);
            // Cancelling removes the player's own queue document.
            Assert.False(Stored($"matchmaking_queue/{Uid}").Exists);

            w.Do("click quickMatchButton");
            w.RunUntil(() => MatchmakingManager.Instance.State == MatchmakingState.Waiting, 5f, "waiting again");
            // 121s of waiting with no opponent ends the search in an AI match, and the player's
            // queue document is removed.
            w.Run(121f);
            BattleRequested(w);
            Assert.True(MatchContext.IsSinglePlayer);
            Assert.False(Stored($"matchmaking_queue/{Uid}").Exists);
        }
    }
}
