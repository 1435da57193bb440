/*
 * Drives the Lobby scene end to end through the World harness. Each test starts a world with
 * ToLobby, or with Onboarded on top of it, then clicks and types on objects by name. After each
 * step it runs simulated time and checks both the live UserDataManager state and the Firestore
 * documents under the player's user path. NewDeck builds on Onboarded, so deck tests begin from a
 * player with a registered nickname and exactly one starter deck. State that carries across steps
 * lives in the UserDataManager singleton, in PlayerPrefs and in the default Firestore instance,
 * which is why the helpers wait for saves before reading the store.
 */
using System.Linq;
using Firebase.Firestore;
using ProjectDual.Backend;
using ProjectDual.Cards;
using ProjectDual.Host;
using ProjectDual.UI.DeckBuilder;
using ProjectDual.UI.Lobby;
using ProjectDual.UI.Shop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ProjectDual.Tests.World;

namespace ProjectDual.Tests
{
    /// <summary>The Lobby jobs, from the start through the Lobby scene's own controllers and the typed commands.</summary>
    public class LobbyTests
    {
        // ------------------------------------------------------------ helpers

        private static UserDataManager Udm => UserDataManager.Instance;

        /// <summary>Starts, loads the player's data (the tutorial counted as played, it runs in Battle) and taps into the Lobby.</summary>
        private static World ToLobby(string data = null)
        {
            // Passing a previous world's DataFolder makes this start reuse what the earlier run
            // stored, which the language test depends on.
            var w = World.Start(data);
            // Waits up to 10 seconds of run time for the singleton to exist and report its data as
            // loaded; Profile is only touched after that.
            w.RunUntil(() => Udm != null && Udm.IsLoaded, 10f, "user data loaded");
            Udm.Profile.TutorialCompleted = true;
            w.Run(1f);
            w.Do("tap");
            // The quick-match button is the marker that the Lobby scene is up, and the half second
            // after it lets the scene's controllers finish starting before any click.
            w.RunUntil(() => Commands.Find("quickMatchButton") != null, 10f, "lobby");
            w.Run(0.5f);
            return w;
        }

        /// <summary>Lobby after onboarding: English, nickname Tester, starter content.</summary>
        private static World Onboarded()
        {
            var w = ToLobby();
            // Onboarding shows the language panel first and the nickname panel second, so the
            // language must be chosen before a nickname can be typed.
            w.Do("click EnglishButton");
            TypeNickname(w, "Tester");
            w.Do("click nicknameSetupPanel/confirmButton");
            // Both conditions are awaited so callers can count on Udm.Decks[0] being the starter
            // deck.
            w.RunUntil(() => !Udm.NeedsOnboarding && Udm.Decks.Count == 1, 10f, "starter content");
            w.Run(0.5f);
            return w;
        }

        /// <summary>Types a nickname and waits out the panel's check (a real-time debounce, then checkNickname).</summary>
        private static void TypeNickname(World w, string name)
        {
            w.Do("type nicknameInput " + name);
            // The debounce runs on real time, so each poll sleeps 2 ms of wall clock to let it
            // pass. The loop ends once validationText stops showing the localized checking
            // message, and it gives up after 60 seconds.
            w.RunUntil(() => { System.Threading.Thread.Sleep(2); return Text("validationText") != Loc.Get("nick.checking"); }, 60f, "nickname check");
            w.Run(0.2f);
        }

        /// <summary>Runs a click and lets the awaited saves finish.</summary>
        private static void Click(World w, string name, float seconds = 0.5f)
        {
            // Do returns a result string; asserting it contains "clicked" makes a wrong or
            // unclickable name fail right here, not at some later assert.
            Assert.Contains("clicked", w.Do("click " + name));
            w.Run(seconds);
        }

        /// <summary>
        /// The tests treat a null from Commands.Find as the panel or control being closed.
        /// </summary>
        private static bool Shown(string name) => Commands.Find(name) != null;

        /// <summary>
        /// Blocks on Result to read one document under users/{UserId}/, so Stored("data/profile")
        /// reads users/&lt;id&gt;/data/profile.
        /// </summary>
        private static DocumentSnapshot Stored(string path) =>
            FirebaseFirestore.DefaultInstance.Document($"users/{Udm.UserId}/{path}").GetSnapshotAsync().Result;

        /// <summary>
        /// Card counts sit in the collection document's "cards" map, keyed by the card id as a
        /// string. A missing key counts as 0, and the value is converted because the map hands it
        /// back as object.
        /// </summary>
        private static int StoredCount(int cardId) =>
            Stored("data/collection").GetValue<System.Collections.Generic.Dictionary<string, object>>("cards")
                .TryGetValue(cardId.ToString(), out var n) ? System.Convert.ToInt32(n) : 0;

        /// <summary>
        /// Looked up fresh on each read, so it finds whichever builder is in the scene at that
        /// moment.
        /// </summary>
        private static DeckBuilderController Builder => Object.FindFirstObjectByType<DeckBuilderController>();

        /// <summary>Opens the deck manager and creates a deck in the first empty slot; the builder opens on it.</summary>
        private static DeckData NewDeck(World w)
        {
            Click(w, "deckManagerButton");
            // Deck slots are numbered from 1, so a player with one deck gets DeckSlot2. The
            // one-second run gives the new deck time to be created before the builder is read.
            Click(w, "DeckSlot" + (Udm.Decks.Count + 1), 1f);
            return Builder.GetCurrentDeck();
        }

        // ------------------------------------------------------------ onboarding

        [Fact]
        public void LanguageChosenOnFirstEntrySwitchesTextsAndComesBackAtTheNextStart()
        {
            string data;
            using (var w = ToLobby())
            {
                // Kept so the second ToLobby starts on the same stored data.
                data = w.DataFolder;
                Assert.True(Shown("languageSelectionPanel/EnglishButton"));
                Click(w, "EnglishButton");
                // The choice is persisted in PlayerPrefs under ProjectDual_Locale, and that stored
                // value is what the second start reads back.
                Assert.Equal("en", PlayerPrefs.GetString("ProjectDual_Locale"));
                Assert.False(Shown("languageSelectionPanel"));
                Assert.Equal("Choose a Nickname", Text("nicknameSetupPanel/titleText"));
            }
            using (var w = ToLobby(data))
            {
                // With the language already stored but no nickname chosen yet, the second start
                // skips straight to the English nickname panel.
                Assert.False(Shown("languageSelectionPanel"));
                Assert.Equal("Choose a Nickname", Text("nicknameSetupPanel/titleText"));
            }
        }

        [Fact]
        public void NicknameIsCheckedRegisteredAndStarterContentGranted()
        {
            using var w = ToLobby();
            // Seeds the store so "Taken" is owned by another uid. Registration later lands at
            // nicknames/tester, so the documents are keyed by the lower-cased name.
            FirebaseFirestore.DefaultInstance.Document("nicknames/taken").SetAsync(
                new System.Collections.Generic.Dictionary<string, object> { { "uid", "other" }, { "nickname", "Taken" } });
            // Picking Korean switches the nickname panel's title to the Korean text.
            Click(w, "KoreanButton");
            Assert.Equal("닉네임 설정", Text("nicknameSetupPanel/titleText"));
            var confirm = Commands.Find("nicknameSetupPanel/confirmButton").GetComponent<Button>();

            // refused: empty, too short, taken
            w.Do("type nicknameInput ");
            // Confirming an empty name leaves the panel open.
            Click(w, "nicknameSetupPanel/confirmButton");
            Assert.True(Shown("nicknameSetupPanel"));
            w.Do("type nicknameInput a");
            // A single character gets the too-short message, with 2 as the minimum, and confirm
            // stays disabled without waiting for the server check.
            Assert.Equal(Loc.Format("nick.too_short", 2), Text("validationText"));
            Assert.False(confirm.interactable);
            TypeNickname(w, "Taken");
            Assert.NotEqual(Loc.Get("nick.available"), Text("validationText"));
            Assert.False(confirm.interactable);
            // None of the refused names reached the profile, which keeps the Guest name.
            Assert.Equal("Guest", Udm.Profile.DisplayName);

            // The random button fills the input with a name; the 1.5 seconds give it time to
            // arrive.
            Click(w, "randomButton", 1.5f);
            Assert.False(string.IsNullOrEmpty(Commands.Find("nicknameInput").GetComponent<TMP_InputField>().text));

            TypeNickname(w, "Tester");
            Assert.Equal(Loc.Get("nick.available"), Text("validationText"));
            Click(w, "nicknameSetupPanel/confirmButton", 2f);
            // Registration and the starter grant are done once NeedsOnboarding clears.
            w.RunUntil(() => !Udm.NeedsOnboarding, 10f, "starter content");
            w.Run(0.5f);

            Assert.False(Shown("nicknameSetupPanel"));
            Assert.Equal("Tester", Udm.Profile.DisplayName);
            Assert.True(FirebaseFirestore.DefaultInstance.Document("nicknames/tester").GetSnapshotAsync().Result.Exists);
            var deck = Assert.Single(Udm.Decks);
            Assert.True(Stored("decks/" + deck.Id).Exists);
            var profile = Stored("data/profile");
            // The profile document records the starter grant and the terms acceptance alongside
            // the display name.
            Assert.True(profile.GetValue<bool>("starterDeckGranted"));
            Assert.True(profile.GetValue<bool>("tosAccepted"));
            Assert.Equal("Tester", profile.GetValue<string>("displayName"));
            Assert.Equal(Loc.Get("lobby.starter.done"), Text("Lobby/statusText"));
        }

        // ------------------------------------------------------------ decks

        [Fact]
        public void DeckBrowserListsSelectsCreatesAndDeletesDecks()
        {
            using var w = Onboarded();
            var basic = Udm.Decks[0];
            // The Stored check shows that a new deck is saved as soon as it is created, before any
            // builder save.
            var created = NewDeck(w);
            Assert.Equal(2, Udm.Decks.Count);
            Assert.True(Stored("decks/" + created.Id).Exists);

            Click(w, "DeckBuilderController/backButton");
            // After going back from the builder, slot 1 holds the starter deck and slot 2 the new
            // one.
            Assert.Equal(basic.Name, Text("DeckSlot1/nameText"));
            Assert.Equal(created.Name, Text("DeckSlot2/nameText"));
            Click(w, "DeckSlot1");
            // Clicking a slot stores it as Profile.SelectedDeckId and fills the preview.
            Assert.Equal(basic.Id, Udm.Profile.SelectedDeckId);
            Assert.Equal(basic.Name, Text("previewDeckName"));

            // Slot 2 is selected first so that delete targets the created deck; its slot then
            // shows the empty-slot label.
            Click(w, "DeckSlot2");
            Click(w, "deleteDeckButton", 1f);
            Assert.Single(Udm.Decks);
            Assert.False(Stored("decks/" + created.Id).Exists);
            Assert.Equal(Loc.Get("deck.browser.empty_slot"), Text("DeckSlot2/nameText"));
        }

        [Fact]
        public void DeckBuilderAddsRemovesFiltersPagesRenamesClearsWarnsAndSaves()
        {
            using var w = Onboarded();
            var deck = NewDeck(w);

            // add within the copy limit, remove from the deck list
            for (int i = 0; i < 3; i++) Click(w, "CardSlot1/button", 0.1f);
            Assert.Equal(2, deck.CardCount);
            Assert.Equal("2/30", Text("cardCountText"));
            Assert.Contains(Loc.Get("deck.status.copy_limit"), Text("DeckBuilderController/statusText"));
            // Clicking the entry in the deck list removes one copy.
            Click(w, "deckListView/content/cardPrefab(Clone)", 0.1f);
            Assert.Equal(1, deck.CardCount);

            // page, filters and search
            Click(w, "nextButton");
            // Unfiltered, the collection spans 5 pages, and next moves to page 2.
            Assert.Equal("2/5", Text("pageText"));
            Click(w, "elementToggleButton");
            // Each filter is checked only against the cards shown in the page slots.
            Click(w, "FireButton");
            Assert.NotEmpty(Page());
            Assert.All(Page(), c => Assert.Equal(Element.Fire, c.element));
            Click(w, "HumanButton");
            Assert.All(Page(), c => Assert.Equal(Tribe.Human, c.tribe));
            Click(w, "costToggleButton");
            Click(w, "Cost3Button");
            Assert.NotEmpty(Page());
            Assert.All(Page(), c => Assert.Equal(3, c.cost));
            // The reset clears the filters before the search, so "Imp" matches exactly one card
            // and slot 2 stays empty.
            Click(w, "resetFilterButton");
            w.Do("type searchInput Imp");
            Assert.Equal("Explosion Imp", Text("CardSlot1/nameText"));
            Assert.True(string.IsNullOrEmpty(Text("CardSlot2/nameText")));

            // rename: 2-12 characters
            Assert.False(Shown("renameInputField"));
            Click(w, "renameButton");
            Assert.Equal(deck.Name, Commands.Find("renameInputField").GetComponent<TMP_InputField>().text);
            w.Do("type renameInputField A");
            // "A" is below the 2-character minimum, so confirming leaves the name as it was.
            Click(w, "renameConfirmButton");
            Assert.NotEqual("A", deck.Name);
            w.Do("type renameInputField MyDeck");
            Click(w, "renameConfirmButton");
            Assert.Equal("MyDeck", Text("deckNameText"));
            Assert.False(Shown("renameInputField"));

            Click(w, "clearDeckButton");
            Assert.Equal(0, deck.CardCount);
            // One card added to the cleared deck creates the unsaved change that the close then
            // asks about.
            Click(w, "CardSlot1/button", 0.1f);

            // unsaved changes: the close asks, Save stores the deck
            Click(w, "deckManager/closeButton");
            Assert.True(Shown("unsavedChangesDialog"));
            Click(w, "dialogSaveButton", 1f);
            Assert.False(Shown("deckManager"));
            var stored = Stored("decks/" + deck.Id);
            Assert.Equal("MyDeck", stored.GetValue<string>("name"));
            // The stored deck has the new name and only the single card added after the clear.
            Assert.Single(stored.GetValue<System.Collections.Generic.List<object>>("cards"));
        }

        /// <summary>The cards on the collection page's shown slots.</summary>
        private static System.Collections.Generic.List<CardDef> Page() =>
            Enumerable.Range(1, 8).Select(i => Commands.Find($"CardSlot{i}")).Where(g => g != null)
                .Select(g => CardContent.Get(g.GetComponent<CollectionCardSlot>().CardId)).ToList();

        [Fact]
        public void DeckCodeExportsAndImportsAndABadCodeIsRefused()
        {
            using var w = Onboarded();
            var basic = Udm.Decks[0];
            Click(w, "deckManagerButton");
            Click(w, "editDeckButton");
            Click(w, "exportButton");
            // Export puts the code on the system clipboard.
            string code = GUIUtility.systemCopyBuffer;
            Assert.StartsWith("PD1-", code);
            // The deck is compared as (cardId, count) pairs, so two copies of card 5 become (5, 2)
            // on both sides.
            Assert.Equal(basic.Cards.GroupBy(c => c).Select(g => (g.Key, g.Count())).OrderBy(x => x.Key),
                DeckBuilderController.DecodeDeckCode(code).OrderBy(x => x.cardId));

            var deck = Builder.GetCurrentDeck();
            Click(w, "clearDeckButton");
            Click(w, "importButton");
            w.Do("type importInputField not-a-code");
            Click(w, "importConfirmButton");
            // An invalid code leaves the cleared deck empty and sets the invalid-code status.
            Assert.Equal(0, deck.CardCount);
            Assert.Equal(Loc.Get("deck.code.invalid"), Text("DeckBuilderController/statusText"));

            Click(w, "importButton");
            w.Do("type importInputField " + code);
            Click(w, "importConfirmButton");
            // Importing the exported code restores all 30 cards of the starter deck.
            Assert.Equal(30, deck.CardCount);
            Assert.Equal(basic.Cards.OrderBy(c => c), deck.Cards.OrderBy(c => c));

            // the size limit: a full deck takes no more cards
            Click(w, "CardSlot8/button", 0.1f);
            Assert.Equal(30, deck.CardCount);
            Assert.Equal(Loc.Get("deck.status.max_cards"), Text("DeckBuilderController/statusText"));
        }

        // ------------------------------------------------------------ crafting

        [Fact]
        public void CardDetailDisenchantsAndCraftsACardAndTheDeckFollowsWhatIsOwnedAndSaved()
        {
            using var w = Onboarded();
            var deck = NewDeck(w);
            string name = Text("CardSlot1/nameText");
            // The id is found by matching the shown name against every card definition, so this
            // step needs card names to be unique.
            int cardId = CardContent.GetAllCards().First(c => c.name == name).cardId;
            // Dust is raised in memory so the later craft is affordable.
            Udm.Profile.Dust = 1000;

            Click(w, "CardSlot1/craftButton");
            Assert.Equal(name, Text("cardDetailPanel/cardNameText"));
            Click(w, "cardDetailPanel/disenchantButton", 1f);
            // The disenchant leaves one copy, both in memory and in the stored collection, and
            // adds dust.
            Assert.Equal(1, Udm.Collection.GetCardCount(cardId));
            Assert.Equal(1, StoredCount(cardId));
            int dust = Udm.Profile.Dust;
            Assert.True(dust > 1000);
            Click(w, "CardSlot1/button", 0.1f);
            Click(w, "CardSlot1/button", 0.1f);
            // Two clicks add only one copy, because the deck takes no more copies than the player
            // owns.
            Assert.Equal(1, deck.GetCardCount(cardId));

            // Crafting brings back the second copy and costs dust, and the stored dust matches the
            // new balance.
            Click(w, "cardDetailPanel/craftButton", 1f);
            Assert.Equal(2, Udm.Collection.GetCardCount(cardId));
            Assert.Equal(2, StoredCount(cardId));
            Assert.True(Udm.Profile.Dust < dust);
            Assert.Equal(Udm.Profile.Dust, Stored("data/profile").GetValue<int>("dust"));
            Click(w, "CardSlot1/button", 0.1f);
            Assert.Equal(2, deck.GetCardCount(cardId));

            // Save stores the edits, Discard leaves the deck as last saved
            Click(w, "saveButton");
            // Each pass adds a card and then discards it, once on the open deck and once after
            // reopening it. Both times the deck falls back to the 2 cards saved just before.
            foreach (var c in new[] { "CardSlot2/button", "deckManager/closeButton", "dialogDiscardButton", "deckManagerButton", "DeckSlot2", "editDeckButton", "CardSlot2/button", "deckManager/closeButton", "dialogDiscardButton" })
                Click(w, c);
            Assert.Equal(2, Udm.Decks.Find(d => d.Id == deck.Id).CardCount);
            Assert.Equal(2, Stored("decks/" + deck.Id).GetValue<System.Collections.Generic.List<object>>("cards").Count);
        }

        [Fact]
        public void BulkDisenchantPreviewsAndRemovesExtraCopies()
        {
            using var w = Onboarded();
            int cardId = Udm.Decks[0].Cards[0];
            // Three more copies go past what the bulk disenchant keeps, and the preview counts
            // exactly those three.
            var add = Udm.AddCardsAsync(cardId, 3);
            w.RunUntil(() => add.IsCompleted, 5f);
            int dust = Udm.Profile.Dust;
            NewDeck(w);

            Click(w, "disenchantAllButton");
            // The expected dust comes from the same UserDataManager preview the panel uses.
            var preview = Udm.PreviewDisenchantAllExtrasDetailed();
            Assert.Equal(3, preview.TotalCount);
            Assert.Equal($"+{preview.TotalDust} Dust", Text("bulkDisenchantPanel/totalDustText"));
            Click(w, "bulkDisenchantPanel/confirmButton", 1f);
            Assert.Equal(2, Udm.Collection.GetCardCount(cardId));
            Assert.Equal(2, StoredCount(cardId));
            // Dust grows by exactly the preview total, and the stored profile matches.
            Assert.Equal(dust + preview.TotalDust, Udm.Profile.Dust);
            Assert.Equal(Udm.Profile.Dust, Stored("data/profile").GetValue<int>("dust"));

            // after the result, the panel opens again on new extras and disenchants them too
            Click(w, "bulkDisenchantPanel/cancelButton", 1f);
            add = Udm.AddCardsAsync(cardId, 3);
            w.RunUntil(() => add.IsCompleted, 5f);
            // Closing and reopening the builder through the deck manager brings the bulk panel
            // back on the new extras.
            foreach (var c in new[] { "deckManager/closeButton", "deckManagerButton", "DeckSlot2", "editDeckButton", "disenchantAllButton" })
                Click(w, c);
            Click(w, "bulkDisenchantPanel/confirmButton", 1f);
            Assert.Equal(2, Udm.Collection.GetCardCount(cardId));
        }

        // ------------------------------------------------------------ shop

        [Fact]
        public void ShopBackBetweenOpenAllFlipsStopsThemAndTheShopSellsAgain()
        {
            using var w = Onboarded();
            Udm.Profile.Gold = 1000;
            // Two purchases must add exactly 2 to TotalPacks, even though back is pressed in the
            // middle of the first pack's reveal.
            int packs = Udm.Profile.GachaPity.TotalPacks;
            Click(w, "Shop/purchaseButton", 3f);
            Click(w, "openAllButton", 0.4f);   // the first flip is done, the next not begun
            Click(w, "Shop/backButton", 0.1f);
            Assert.False(Shown("Shop"));
            Click(w, "ShopButton", 2f);
            Click(w, "Shop/purchaseButton", 3f);
            Assert.Equal(packs + 2, Udm.Profile.GachaPity.TotalPacks);
        }

        [Fact]
        public void ShopOpensPacksWithAFreePackThenGoldAndRefusesWithoutGold()
        {
            using var w = Onboarded();
            // The free pack is awaited so the first purchase uses it and leaves gold untouched.
            var free = Udm.AddFreePacksAsync(1);
            w.RunUntil(() => free.IsCompleted, 5f);
            // Sets the pity counter the test treats as forcing a legendary into the next pack,
            // which the rarity checks below expect.
            Udm.Profile.GachaPity.LegendaryPity = 39;
            int gold = Udm.Profile.Gold, cards = Udm.Collection.TotalCardCount, dust = Udm.Profile.Dust;

            // the lobby's shop button opens the shop, its back button closes it
            Click(w, "Shop/backButton");
            Assert.False(Shown("Shop"));
            Click(w, "ShopButton");
            Assert.True(Shown("Shop/purchaseButton"));

            Click(w, "Shop/purchaseButton", 3f);
            // The free pack is spent before any gold.
            Assert.Equal(gold, Udm.Profile.Gold);
            Assert.Equal(0, Udm.Profile.FreePacks);
            // Tapping one card reveals only that slot.
            Click(w, "Shop/Cards/Card1", 1f);
            Assert.True(Commands.Find("Shop/Cards/Card1").GetComponent<GachaCardSlot>().IsRevealed);
            Assert.False(Commands.Find("Shop/Cards/Card2").GetComponent<GachaCardSlot>().IsRevealed);
            Click(w, "openAllButton", 3f);
            var slots = Enumerable.Range(1, 5).Select(i => Commands.Find($"Shop/Cards/Card{i}").GetComponent<GachaCardSlot>()).ToList();
            Assert.All(slots, s => Assert.True(s.IsRevealed));
            Assert.All(slots, s => Assert.False(string.IsNullOrEmpty(Text($"Card{s.SlotIndex + 1}/nameText"))));
            var rarities = slots.Select(s => s.CardResult.rarity).ToList();
            Assert.Contains(Rarity.Legendary, rarities);                 // pity
            Assert.Contains(rarities, r => r != Rarity.Legendary);      // on one slot only
            // Passes if either the collection grew or the dust did.
            Assert.True(Udm.Collection.TotalCardCount > cards || Udm.Profile.Dust > dust);
            // The stored pity map comes back as objects, so the pack total is converted before
            // being compared with 1.
            Assert.Equal(1L, System.Convert.ToInt64(Stored("data/profile").GetValue<System.Collections.Generic.Dictionary<string, object>>("gachaPity")["totalPacks"]));
            Assert.True(Shown("Shop/summaryText"));

            Click(w, "Shop/confirmButton", 1f);
            Click(w, "Shop/purchaseButton", 3f);
            // The paid pack costs 100 gold, both in memory and in the stored profile.
            Assert.Equal(gold - 100, Udm.Profile.Gold);
            Assert.Equal(gold - 100, Stored("data/profile").GetValue<int>("gold"));
            Click(w, "openAllButton", 3f);
            Click(w, "Shop/confirmButton", 1f);

            // no free pack, no gold: refused
            Assert.False(Commands.Find("Shop/purchaseButton").GetComponent<Button>().interactable);
            int total = Udm.Profile.GachaPity.TotalPacks;
            Click(w, "Shop/purchaseButton", 2f);
            // The click on the disabled button opens no pack, and gold stays at zero.
            Assert.Equal(total, Udm.Profile.GachaPity.TotalPacks);
            Assert.Equal(0, Udm.Profile.Gold);
        }
    }
}
