/*
 * Checks localization by starting the game in-process with World, ticking briefly, then reading
 * Loc and LocalizedText labels. A fresh data folder starts in Korean and reports that a language
 * choice is needed. Choosing English on the selection panel relabels live text at once, and a
 * second start on the same folder skips the choice and comes up in English. One test skips the
 * game and parses both locale JSON resources directly, to compare their keys and placeholders.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ProjectDual.Localization;
using ProjectDual.UI.Lobby;
using TMPro;
using UnityEngine;
using Xunit;

namespace ProjectDual.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void ChoosingEnglishSwitchesTextsAtOnceAndTheNextStartComesUpInEnglish()
        {
            // The data folder outlives the first World, so the second start reads back what the
            // language choice saved.
            string data;
            using (var w = World.Start())
            {
                // A tenth of a second of ticks lets startup run before any Loc call; the other
                // game-backed tests do the same.
                w.Run(0.1f);
                data = w.DataFolder;
                Assert.True(LanguageSelectionPanel.NeedsLanguageSelection());

                var label = new GameObject("Title").AddComponent<TextMeshProUGUI>();
                // SetKey fills the text right away, so the label shows the Korean title before any
                // language change.
                label.gameObject.AddComponent<LocalizedText>().SetKey("nick.title");
                Assert.Equal("닉네임 설정", label.text);

                // The panel is made bare and SelectEnglish called directly, with no click; the
                // existing label must update with no restart.
                new GameObject("LanguageSelectionPanel").AddComponent<LanguageSelectionPanel>().SelectEnglish();
                Assert.Equal("Choose a Nickname", label.text);
            }

            using (var w = World.Start(data))
            {
                w.Run(0.1f);
                Assert.False(LanguageSelectionPanel.NeedsLanguageSelection());
                Assert.True(Loc.IsEn);
                Assert.Equal("Choose a Nickname", Loc.Get("nick.title"));
            }
        }

        [Fact]
        public void LookupGivesTheCurrentLanguageOrTheOneAskedFor()
        {
            using var w = World.Start();
            w.Run(0.1f);
            Assert.Equal("ko", Loc.Code);
            Assert.Equal("닉네임 설정", Loc.Get("nick.title"));
            // The language argument picks a table for this lookup only; the current language stays
            // Korean.
            Assert.Equal("Choose a Nickname", Loc.Get("nick.title", "en"));
        }

        [Fact]
        public void FormatFillsTheArguments()
        {
            using var w = World.Start();
            w.Run(0.1f);
            // Format fills {0} and {1} of the current Korean entry, so 1 and 2 give the (1/2)
            // ending.
            Assert.Equal("플레이어 입장 중... (1/2)", Loc.Format("lobby.match.progress", 1, 2));
        }

        [Fact]
        public void BothTablesHoldTheSameKeysWithTheSamePlaceholders()
        {
            // Each table maps a key to its placeholders, de-duplicated, sorted and joined: a value
            // "{1} of {0}, {1} left" gives "{0},{1}". ToDictionary throws on a repeated key, so a
            // duplicate key in either file fails the test.
            var tables = new[] { "ko", "en" }.Select(code => JsonDocument.Parse(Resources.Load<TextAsset>("Locale/" + code).text)
                .RootElement.GetProperty("entries").EnumerateArray().ToDictionary(
                    e => e.GetProperty("key").GetString(),
                    e => string.Join(",", Regex.Matches(e.GetProperty("value").GetString(), @"\{\d+\}").Select(m => m.Value).Distinct().Order())))
                .ToArray();
            // Sorting by key makes file order irrelevant; a key in only one table, or a different
            // placeholder set, makes the sequences unequal.
            Assert.Equal(tables[0].OrderBy(e => e.Key), tables[1].OrderBy(e => e.Key));
        }

        [Fact]
        public void MissingKeyFallsBackToTheKeyOrTheGivenFallback()
        {
            using var w = World.Start();
            w.Run(0.1f);
            Assert.False(Loc.Has("no.such.key"));
            // With no entry, Get returns the key itself, while GetOr returns the text it was
            // given.
            Assert.Equal("no.such.key", Loc.Get("no.such.key"));
            Assert.Equal("fallback", Loc.GetOr("no.such.key", "fallback"));
        }
    }
}
