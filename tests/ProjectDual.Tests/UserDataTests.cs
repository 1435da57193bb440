/*
 * Exercises the player's data operations on UserDataManager, each test starting the game on a
 * fresh data folder and waiting for the manager that Boot creates to finish loading. Game calls
 * return tasks that World.Wait drives by ticking the engine loop until they complete. Results are
 * checked on the in-memory profile, collection, stats and decks, and on the documents stored under
 * the user's path, read back through Stored. Cards are picked from the catalog by rarity rather
 * than by fixed id. The later tests check that refused operations leave balances and counts
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Firebase.Firestore;
using ProjectDual.Backend;
using ProjectDual.Cards;
using ProjectDual.Gacha;
using ProjectDual.UI.Lobby;
using Xunit;

namespace ProjectDual.Tests
{
    /// <summary>The player's data jobs, through UserDataManager as the Boot scene creates it.</summary>
    public class UserDataTests
    {
        /// <summary>
        /// Ticks up to 10 game seconds until the singleton exists and reports loaded; Instance can
        /// still be null right after World.Start, so every test goes through this first.
        /// </summary>
        private static UserDataManager Loaded(World w)
        {
            w.RunUntil(() => UserDataManager.Instance != null && UserDataManager.Instance.IsLoaded, 10f, "user data loaded");
            return UserDataManager.Instance;
        }

        /// <summary>
        /// Reads users/{uid}/{path} as saved, so persistence is checked apart from the in-memory
        /// objects.
        /// </summary>
        private static DocumentSnapshot Stored(UserDataManager u, string path) =>
            FirebaseFirestore.DefaultInstance.Document($"users/{u.UserId}/{path}").GetSnapshotAsync().Result;

        /// <summary>
        /// The first valid card of that rarity in catalog order; First throws if there is none,
        /// which fails the test.
        /// </summary>
        private static int CardOf(Rarity rarity) => CardContent.GetAllCards().First(c => c.IsValid && c.rarity == rarity).cardId;

        // ------------------------------------------------------------ jobs

        [Fact]
        public void NewPlayerDataIsLoadedAfterSignInAndStored()
        {
            using var w = World.Start();
            var u = Loaded(w);

            Assert.Equal(AuthManager.Instance.UserId, u.UserId);
            Assert.False(string.IsNullOrEmpty(u.UserId));
            // A new account needs onboarding, is named Guest and has no decks, yet its profile,
            // collection and stats documents are already written.
            Assert.True(u.NeedsOnboarding);
            Assert.Equal("Guest", u.Profile.DisplayName);
            Assert.Empty(u.Decks);
            Assert.True(Stored(u, "data/profile").Exists);
            Assert.True(Stored(u, "data/collection").Exists);
            Assert.True(Stored(u, "data/stats").Exists);
        }

        [Fact]
        public void StarterContentIsGrantedOnce()
        {
            using var w = World.Start();
            var u = Loaded(w);

            // An empty element still grants the starter content: one 30-card deck that is selected
            // and fully backed by owned copies, plus some gold.
            w.Wait(u.GrantStarterContentAsync(""));
            Assert.False(u.NeedsOnboarding);
            Assert.True(u.Profile.BasicDeckGranted);
            var deck = Assert.Single(u.Decks);
            Assert.Equal(30, deck.CardCount);
            Assert.Same(deck, u.SelectedDeck);
            Assert.All(deck.Cards, id => Assert.True(u.Collection.GetCardCount(id) >= deck.GetCardCount(id)));
            int gold = u.Profile.Gold, cards = u.Collection.TotalCardCount;
            Assert.True(gold > 0);

            // A second grant, even with an element given, must change nothing: still one deck, the
            // same gold and the same card total.
            w.Wait(u.GrantStarterContentAsync("Fire"));
            Assert.Single(u.Decks);
            Assert.Equal(gold, u.Profile.Gold);
            Assert.Equal(cards, u.Collection.TotalCardCount);
        }

        [Fact]
        public void DecksAndCurrenciesComeBackAfterRestart()
        {
            string folder;
            string deckId, deletedId;
            List<int> cards;
            int gold;
            Dictionary<string, int> collection;
            // The first run grants content, saves a deck of the granted deck's first 30 cards,
            // selects it, then creates and deletes a third deck.
            using (var w = World.Start())
            {
                folder = w.DataFolder;
                var u = Loaded(w);
                w.Wait(u.GrantStarterContentAsync(""));

                var deck = w.Wait(u.CreateDeckAsync("Mine"));
                deck.Cards.AddRange(u.Decks[0].Cards.Take(30));
                Assert.True(w.Wait(u.SaveDeckAsync(deck)));
                u.SetSelectedDeck(deck.Id, true);
                var extra = w.Wait(u.CreateDeckAsync("Gone"));
                Assert.True(w.Wait(u.DeleteDeckAsync(extra.Id)));
                // SetSelectedDeck is not waited on, so a tenth of a second of ticks follows before
                // the World is disposed.
                w.Run(0.1f);

                deckId = deck.Id; deletedId = extra.Id; cards = deck.Cards.ToList();
                gold = u.Profile.Gold;
                // Copied so the check after restart compares against the first run's values, not
                // its live dictionary.
                collection = new Dictionary<string, int>(u.Collection.Cards);
            }

            using (var w = World.Start(folder))
            {
                var u = Loaded(w);
                // Two decks come back, the granted one and Mine; the deleted one must not, and the
                // selection, its cards, gold and collection must match.
                Assert.Equal(2, u.Decks.Count);
                Assert.DoesNotContain(u.Decks, d => d.Id == deletedId);
                Assert.Equal(deckId, u.SelectedDeck.Id);
                Assert.Equal(cards, u.SelectedDeck.Cards);
                Assert.Equal(gold, u.Profile.Gold);
                Assert.Equal(collection, u.Collection.Cards);
                Assert.False(u.NeedsOnboarding);
            }
        }

        [Fact]
        public void CraftingSpendsDustAndAddsTheCard()
        {
            using var w = World.Start();
            var u = Loaded(w);
            int card = CardOf(Rarity.Rare);
            // Dust is the craft cost plus 7, so a successful craft leaves exactly 7 in memory and
            // in the stored profile; the stored collection keeps counts under the field path
            // cards.{id}.
            w.Wait(u.AddDustAsync(RarityHelper.GetCraftCost(Rarity.Rare) + 7));

            Assert.True(w.Wait(u.CraftCardAsync(card, Rarity.Rare)));
            Assert.Equal(7, u.Profile.Dust);
            Assert.Equal(1, u.Collection.GetCardCount(card));
            Assert.Equal(7L, Stored(u, "data/profile").GetValue<long>("dust"));
            Assert.Equal(1L, Stored(u, "data/collection").GetValue<long>($"cards.{card}"));
        }

        [Fact]
        public void DisenchantingRemovesTheCardAndAddsDust()
        {
            using var w = World.Start();
            var u = Loaded(w);
            int card = CardOf(Rarity.Epic);
            // One copy is added first; disenchanting it yields the epic dust value and removes the
            // card's field from the stored collection instead of leaving a zero.
            w.Wait(u.AddCardsAsync(card, 1));

            Assert.True(w.Wait(u.DisenchantCardAsync(card, Rarity.Epic)));
            Assert.Equal(RarityHelper.GetDisenchantValue(Rarity.Epic), u.Profile.Dust);
            Assert.Equal(0, u.Collection.GetCardCount(card));
            Assert.False(Stored(u, "data/collection").ContainsField($"cards.{card}"));
        }

        [Fact]
        public void BulkDisenchantTurnsExtraCopiesIntoDustAsPreviewed()
        {
            using var w = World.Start();
            var u = Loaded(w);
            int common = CardOf(Rarity.Common), epic = CardOf(Rarity.Epic), legendary = CardOf(Rarity.Legendary);
            // With 5 commons, 2 epics and 3 legendaries, the preview counts 3 commons and no
            // epics, and its dust covers only those 3 commons; after the run 2 commons, 2 epics
            // and all 3 legendaries remain.
            w.Wait(u.AddCardsAsync(new Dictionary<int, int> { { common, 5 }, { epic, 2 }, { legendary, 3 } }));

            var preview = u.PreviewDisenchantAllExtrasDetailed();
            Assert.Equal(3, preview.CommonCount);
            Assert.Equal(0, preview.EpicCount);
            Assert.Equal(3 * RarityHelper.GetDisenchantValue(Rarity.Common), preview.TotalDust);
            // The short preview must return the detailed preview's totals, and the bulk run must
            // return that same pair.
            Assert.Equal((preview.TotalCount, preview.TotalDust), u.PreviewDisenchantAllExtras());

            Assert.Equal((preview.TotalCount, preview.TotalDust), w.Wait(u.DisenchantAllExtrasAsync()));
            Assert.Equal(2, u.Collection.GetCardCount(common));
            Assert.Equal(2, u.Collection.GetCardCount(epic));
            Assert.Equal(3, u.Collection.GetCardCount(legendary));
            Assert.Equal(preview.TotalDust, u.Profile.Dust);
            Assert.False(u.PreviewDisenchantAllExtrasDetailed().HasExtras);
        }

        [Fact]
        public void PackBoughtWithGoldOrAFreePackAddsItsCards()
        {
            using var w = World.Start();
            var u = Loaded(w);
            // Gold of one more than the price plus one free pack lets each payment path buy once,
            // leaving 1 gold.
            w.Wait(u.AddGoldAsync(GachaSystem.PackPrice + 1));
            w.Wait(u.AddFreePacksAsync(1));

            // The shop's purchase: a free pack first, then gold, then the pack's cards and dust.
            foreach (var spend in new[] { u.SpendFreePackAsync(), u.SpendGoldAsync(GachaSystem.PackPrice) })
            {
                // Both spend tasks were started when the array was built, before either is waited
                // on here; each must succeed before its pack is opened.
                Assert.True(w.Wait(spend));
                int before = u.Collection.TotalCardCount;
                var pack = GachaSystem.OpenPack(u.Profile.GachaPity, u.Collection);
                // Cards the pack flags as duplicates are left out, so the card total grows by
                // exactly the non-duplicate count.
                var added = pack.cards.Where(c => !c.isDuplicate).GroupBy(c => c.cardId).ToDictionary(g => g.Key, g => g.Count());
                w.Wait(u.AddCardsAsync(added));
                // After two opens and two profile saves, the stored gachaPity.totalPacks must read
                // 2.
                w.Wait(u.SaveProfileAsync());
                Assert.Equal(before + added.Values.Sum(), u.Collection.TotalCardCount);
            }
            Assert.Equal(0, u.FreePackCount);
            Assert.Equal(1, u.Profile.Gold);
            Assert.Equal(2L, Stored(u, "data/profile").GetValue<long>("gachaPity.totalPacks"));
        }

        [Fact]
        public void TutorialIsFlaggedDoneAndProfileIconSet()
        {
            using var w = World.Start();
            var u = Loaded(w);

            // Both setters must report success and be written to the stored profile fields
            // tutorialCompleted and profileIconId.
            Assert.True(w.Wait(u.SetTutorialCompletedAsync()));
            Assert.True(w.Wait(u.SetProfileIconAsync(4)));
            Assert.Equal(4, u.GetProfileIconId());
            var stored = Stored(u, "data/profile");
            Assert.True(stored.GetValue<bool>("tutorialCompleted"));
            Assert.Equal(4L, stored.GetValue<long>("profileIconId"));
        }

        [Fact]
        public void FinishedPvpMatchChangesRatingRecordAndGold()
        {
            using var w = World.Start();
            var u = Loaded(w);

            // A win against a 1000-rated opponent from a new profile: the change equals the Elo
            // change from rating 0 with the last argument 0, so Rating ends equal to the change.
            int change = w.Wait(u.RecordGameResultAsync(true, 1000));
            Assert.Equal(EloRatingSystem.GetRatingChange(0, 1000, true, 0), change);
            Assert.True(change > 0);
            Assert.Equal(change, u.Profile.Rating);
            Assert.Equal((1, 1, 0), (u.Profile.TotalGames, u.Profile.Wins, u.Profile.Losses));
            Assert.Equal(1, u.StatsData.PvpWins);
            // The new profile holds no gold, so the granted amount is its whole balance.
            int gold = w.Wait(u.GrantMatchRewardAsync(false, true));
            Assert.True(gold > 0);
            Assert.Equal(gold, u.Profile.Gold);
            Assert.Equal((long)change, Stored(u, "data/profile").GetValue<long>("rating"));
            Assert.Equal(1L, Stored(u, "data/stats").GetValue<long>("pvpWins"));
        }

        [Fact]
        public void PveChallengePaysFirstClearThenRepeatReward()
        {
            using var w = World.Start();
            var u = Loaded(w);

            // An opponent rating of 0 gives no rating change, and the win counts in PveWins.
            Assert.Equal(0, w.Wait(u.RecordGameResultAsync(true, 0)));
            Assert.Equal(1, u.StatsData.PveWins);
            // Fire stage 3 with the hard flag pays the first-clear amount, then the repeat amount;
            // stage 2 without it pays 0 here. Gold ends at the sum of the two hard payouts, and
            // the clear is stored under Fire_3.
            Assert.Equal(ChallengePanelController.FIRST_CLEAR_HARD, w.Wait(u.GrantPveRewardAsync("Fire", 3, true)));
            Assert.Equal(ChallengePanelController.REPEAT_HARD, w.Wait(u.GrantPveRewardAsync("Fire", 3, true)));
            Assert.Equal(0, w.Wait(u.GrantPveRewardAsync("Fire", 2, false)));
            Assert.True(u.Profile.PveClearedStages["Fire_3"]);
            Assert.Equal(ChallengePanelController.FIRST_CLEAR_HARD + ChallengePanelController.REPEAT_HARD, u.Profile.Gold);
        }

        // ------------------------------------------------------------ refusals and rules

        [Fact]
        public void CraftIsRefusedWithoutEnoughDustOrAtTheCopyLimit()
        {
            using var w = World.Start();
            var u = Loaded(w);
            int legendary = CardOf(Rarity.Legendary);
            int cost = RarityHelper.GetCraftCost(Rarity.Legendary);
            // One dust short of the legendary cost, the craft fails and dust and count stay as
            // they were.
            w.Wait(u.AddDustAsync(cost - 1));

            Assert.False(w.Wait(u.CraftCardAsync(legendary, Rarity.Legendary)));
            Assert.Equal(cost - 1, u.Profile.Dust);
            Assert.Equal(0, u.Collection.GetCardCount(legendary));

            // Adding cost + 1 brings dust to twice the cost, so one craft leaves exactly the cost;
            // the second craft is refused at the copy limit and takes no dust.
            w.Wait(u.AddDustAsync(cost + 1));
            Assert.True(w.Wait(u.CraftCardAsync(legendary, Rarity.Legendary)));
            Assert.False(w.Wait(u.CraftCardAsync(legendary, Rarity.Legendary)));
            Assert.Equal(1, u.Collection.GetCardCount(legendary));
            Assert.Equal(cost, u.Profile.Dust);
        }

        [Fact]
        public void DisenchantIsRefusedWithNoCopyLeft()
        {
            using var w = World.Start();
            var u = Loaded(w);
            int card = CardOf(Rarity.Common);

            // With no copy owned the disenchant fails and no dust is added.
            Assert.False(w.Wait(u.DisenchantCardAsync(card, Rarity.Common)));
            Assert.Equal(0, u.Profile.Dust);
        }

        [Fact]
        public void PackIsRefusedWithoutGoldOrFreePack()
        {
            using var w = World.Start();
            var u = Loaded(w);
            w.Wait(u.AddGoldAsync(GachaSystem.PackPrice - 1));

            // With gold one below the price and no free pack, CanOpenPack is false and both spends
            // fail, leaving gold at price − 1.
            Assert.False(GachaSystem.CanOpenPack());
            Assert.False(w.Wait(u.SpendGoldAsync(GachaSystem.PackPrice)));
            Assert.False(w.Wait(u.SpendFreePackAsync()));
            Assert.Equal(GachaSystem.PackPrice - 1, u.Profile.Gold);
        }
    }
}
