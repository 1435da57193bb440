/*
 * Tests compare the card and unit registries with the JSON data files under Resources.Root, read
 * here directly with System.Text.Json, and check the fallbacks for unknown ids, the campaign stage
 * decks, in-memory unit patches, UnitJsonEntry conversion and the starter-deck rules. Most cases
 * start a World and run 0.1s so the registries load before they are read; the UnitJsonEntry case
 * needs none.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using ProjectDual.Cards;
using ProjectDual.Units;
using UnityEngine;
using Xunit;

namespace ProjectDual.Tests
{
    public class GameDataTests
    {
        /// <summary>
        /// Reads path + ".json" under Resources.Root and returns the elements of its array named
        /// list; a missing file or property throws and fails the case.
        /// </summary>
        private static JsonElement[] ReadData(string path, string list)
            => JsonDocument.Parse(File.ReadAllText(Path.Combine(Resources.Root, path + ".json")))
                .RootElement.GetProperty(list).EnumerateArray().ToArray();

        /// <summary>
        /// Returns the named property as an int, or fallback when the property is absent.
        /// </summary>
        private static int Int(JsonElement e, string name, int fallback = 0)
            => e.TryGetProperty(name, out var v) ? v.GetInt32() : fallback;

        [Fact]
        public void CardAndUnitDefinitionsLoadWithTheValuesOfTheDataFiles()
        {
            using var w = World.Start();
            w.Run(0.1f);
            var units = ReadData("Databases/UnitDatabase", "units");
            var cards = ReadData("Databases/CardDatabase", "cards");
            // Equal counts show that no entry is dropped or added on loading.
            Assert.Equal(units.Length, UnitContent.RegisteredUnitCount);
            Assert.Equal(cards.Length, CardContent.RegisteredCardCount);

            foreach (var u in units)
            {
                Assert.True(UnitContent.TryGetDef(Int(u, "unitType"), out var def));
                Assert.Equal((Int(u, "cost"), Int(u, "atk"), Int(u, "maxHp")), (def.cost, def.atk, def.maxHp));
                // Whether the hasTaunt key is present, not its value, is compared with the unit's
                // flag.
                Assert.Equal(u.TryGetProperty("hasTaunt", out _), def.hasTaunt);
            }
            foreach (var c in cards)
            {
                var def = CardContent.Get(Int(c, "cardId"));
                // A unit card without its own cost costs what the unit it summons costs.
                var unit = units.FirstOrDefault(u => Int(u, "unitType") == def.SummonUnitType);
                // When the card has no cost key, a summon card expects its unit's cost and any
                // other card expects 0.
                Assert.Equal(Int(c, "cost", def.IsSummonCard ? Int(unit, "cost") : 0), def.cost);
            }
        }

        [Fact]
        public void UnknownIdsGiveTheEmptyDefinitionAndSafeStats()
        {
            using var w = World.Start();
            w.Run(0.1f);
            Assert.False(CardContent.TryGet((CardId)999, out var card));
            Assert.Equal(0, card.cardId);
            Assert.False(UnitContent.TryGetDef(999, out _));
            // Unknown unit id 999 still gives usable stats: cost 999, max HP 1 and attack 0.
            Assert.Equal((999, 1, 0), (UnitContent.GetCost(999), UnitContent.GetMaxHp(999), UnitContent.GetAtk(999)));
        }

        [Fact]
        public void EveryCampaignStageDeckHoldsThirtyKnownCards()
        {
            using var w = World.Start();
            w.Run(0.1f);
            // Chapters 1 to 5 with stages 1 to 4 give 20 stage ids, from ch1_s1 to ch5_s4.
            for (int c = 1; c <= 5; c++)
                for (int s = 1; s <= 4; s++)
                {
                    var deck = CampaignDecks.GetStageDeck($"ch{c}_s{s}");
                    Assert.Equal(30, deck.Length);
                    foreach (var id in deck)
                    {
                        Assert.True(CardContent.TryGet(id, out var def), $"ch{c}_s{s}: {id}");
                        // A summon card in a stage deck must name a registered unit.
                        Assert.True(!def.IsSummonCard || UnitContent.IsValid(def.SummonUnitType), $"unit of {id}");
                    }
                }
        }

        [Fact]
        public void APatchedUnitStaysInMemoryUntilReload()
        {
            using var w = World.Start();
            w.Run(0.1f);
            UnitContent.TryGetDef(101, out var def);
            int atk = def.atk;
            def.atk = atk + 5;
            // UpdateDef changes the loaded definition in memory only; ForceReload brings back the
            // file's values.
            UnitContent.UpdateDef(101, def);
            Assert.Equal(atk + 5, UnitContent.GetAtk(101));
            UnitContent.ForceReload();
            Assert.Equal(atk, UnitContent.GetAtk(101));
        }

        [Fact]
        public void UnitJsonEntryClampsStatsAndReadsAbilityNames()
        {
            var def = new UnitJsonEntry { unitType = 7, cost = -2, maxHp = -3, atk = -1, attackPattern = "row",
                abilities = { "Taunt", "CHARGE", "flying" } }.ToUnitDef();
            // Negative cost and attack become 0 and negative max HP becomes 1.
            Assert.Equal((0, 1, 0), (def.cost, def.maxHp, def.atk));
            // Without a name the unit is called "Unit_" plus its unitType.
            Assert.Equal("Unit_7", def.name);
            Assert.Equal(PatternId.Row, def.attackPattern);
            // Ability names match in any letter case, and "flying" sets none of the four flags
            // checked here.
            Assert.True(def.hasTaunt && def.hasCharge && !def.hasStealth && !def.hasOverflow);
        }

        [Fact]
        public void StarterDecksAreValidByTheConfigsOwnRules()
        {
            using var w = World.Start();
            w.Run(0.1f);
            // The config is loaded by its resource path.
            var cfg = Resources.Load<StarterDeckConfigSO>("Assets/StarterDeckConfigSO");
            Assert.Equal(5, cfg.ValidDeckCount);
            Assert.True(cfg.HasValidBasicDeck);
            foreach (var deck in cfg.ValidDecks.Append(cfg.BasicDeck))
            {
                Assert.Equal(cfg.DeckSize, deck.CardCount);
                foreach (var copies in deck.cardIds.GroupBy(id => id))
                {
                    Assert.True(CardContent.TryGetDef(copies.Key, out var def), $"{deck.deckName}: {copies.Key}");
                    // Each card may appear at most MaxCopies times, or MaxLegendaryCopies times
                    // when legendary.
                    Assert.True(copies.Count() <= (def.rarity == Rarity.Legendary ? cfg.MaxLegendaryCopies : cfg.MaxCopies));
                }
            }
            Assert.Equal("Starter_Water", cfg.GetDeckByElement("water").deckName);
        }

        [Fact]
        public void ADeckShortOfThirtyCardsIsNotOffered()
        {
            using var w = World.Start();
            var cfg = ScriptableObject.CreateInstance<StarterDeckConfigSO>();
            // A config read from JSON with one 2-card deck has no deck of the full size.
            JsonUtility.FromJsonOverwrite("{\"starterDecks\": [{\"element\": \"Fire\", \"cardIds\": [101, 101]}]}", cfg);
            Assert.Equal(0, cfg.ValidDeckCount);
            // A deck that fails the rules is not returned even by its own element.
            Assert.Null(cfg.GetDeckByElement("Fire"));
        }
    }
}
