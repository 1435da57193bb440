/*
 * Tests play a single-player match against the AI through the battle scene, with side 0 as the
 * local player and side 1 as the AI whose turns show as ActivePlayer == Player1.
 * StartAndReachMyTurn seeds Unity's random generator so the coin flip gives side 0 the first turn,
 * then confirms the mulligan and waits for that turn. Each case then acts either by typed UI
 * commands through World.Do or by BattleNetGameManager's Request* calls, and calls Settle so the
 * action queue drains before it checks cells, energy, hand and base HP. AI units are placed with
 * Summon at no cost. Each case builds its own World and disposes it with using; the end-of-match
 * case reopens the saved data folder to check what was stored.
 */
using ProjectDual.ActionQueue;
using ProjectDual.AI;
using ProjectDual.App;
using ProjectDual.Audio;
using ProjectDual.Backend;
using ProjectDual.Cards;
using ProjectDual.Host;
using ProjectDual.Net;
using ProjectDual.UI.Battle;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static ProjectDual.Tests.World;
using static ProjectDual.Tests.Match;
using Object = UnityEngine.Object;

namespace ProjectDual.Tests
{
    /// <summary>
    /// A single-player match started with the calls the lobby's StartAIMatch makes, played through
    /// the battle screen (typed commands) and BattleNetGameManager's Request* methods. The AI's
    /// units a case needs are put on the board with the game's summon call.
    /// </summary>
    public class BattleTests
    {
        /// <summary>
        /// Card ids given to the player by GiveCard, which casts them to CardId.
        /// </summary>
        private const int CourageFire = 1059;  // spell: 3 damage to a chosen enemy unit
        private const int FireBolt = 1001;     // spell: 3 damage to the enemy base, no target

        // ---------------------------------------------------------------- helpers

        /// <summary>Through the mulligan to the local player's turn, with the board ready for input.</summary>
        private static BattleNetGameManager StartAndReachMyTurn(World w)
        {
            Random.InitState(2);   // the coin flip's draw (0.77): the player goes first, before any AI unit
            // The seed must be set before this call, because the flip is drawn while the match
            // starts; the returned manager is what every case's Request* calls and state checks go
            // through.
            var gm = StartAIMatch(w);
            ConfirmMulligan(w);
            WaitForMyTurn(w, gm);
            return gm;
        }

        /// <summary>
        /// Runs 0.2s first so a just-sent click or request can reach the action queue before the
        /// drain check, which could otherwise pass at once on an idle queue. It then waits up to
        /// 10s for IsQueueProcessing to turn false and fails with "queue drained" if it doesn't.
        /// </summary>
        private static void Settle(World w, BattleNetGameManager gm)
        {
            w.Run(0.2f);
            w.RunUntil(() => !gm.IsQueueProcessing, 10f, "queue drained");
        }

        /// <summary>The hand slot showing the card, after giving it to the player.</summary>
        private static int GiveCard(World w, BattleNetGameManager gm, int cardId)
        {
            // Side 0 gets the card. The assert makes a refused add, such as a full hand, fail the
            // case here rather than as a -1 slot later.
            Assert.True(gm.TryAddGeneratedCardToHandIfAuthority(0, (CardId)cardId));
            // Gives the hand view time to show the new card before its slot is searched.
            w.Run(0.2f);
            return FindCard(cardId);
        }

        /// <summary>
        /// Scans slots 0 to MaxHandSize-1 of the local hand and returns the first slot holding the
        /// card, so with two copies the lower slot wins; -1 means the card is not in hand.
        /// </summary>
        private static int FindCard(int cardId)
        {
            for (int i = 0; i < BattleStateManager.MaxHandSize; i++)
                if ((int)BattleStateManager.Instance.GetCard(i) == cardId) return i;
            return -1;
        }

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void AIMatchLoadsBattleDealsFlipsTheCoinAndRunsTheMulligan()
        {
            using var w = World.Start();
            Random.InitState(1);   // the coin flip's draw (0.25): Player1 goes first
            var gm = StartAIMatch(w);
            Assert.Equal("Battle", SceneManager.GetActiveScene().name);
            Assert.True(gm.HasStateAuthority);
            Assert.NotEqual(Fusion.PlayerRef.None, gm.Player1);

            var coin = Object.FindFirstObjectByType<CoinFlipEffect>();
            w.RunUntil(() => coin.IsPlaying, 10f, "coin flip");
            // Seed 1 puts side 1, the AI, first.
            Assert.Equal(1, gm.FirstPlayerSide);
            Assert.Equal(5, BattleStateManager.Instance.HandCount);  // the hand sizes follow the flip
            Assert.Equal(6, gm.GetHandCount(1));

            ConfirmMulligan(w);
            // The Playing phase starts only after both sides have finished the mulligan, as the
            // next assert confirms.
            w.RunUntil(() => gm.CurrentPhase == BattleNetGameManager.GamePhase.Playing, 5f, "playing");
            Assert.True(gm.Mulligan0Done && gm.Mulligan1Done);
            // With side 1 first this expects the local player not to be on turn.
            Assert.Equal(gm.FirstPlayerSide == 0, gm.IsLocalPlayerTurn);
        }

        [Fact]
        public void ADrawOnAnEmptyDeckDealsOneFatigueHit()
        {
            using var w = World.Start();
            var gm = StartAndReachMyTurn(w);
            gm.ApplyReceivedDeckForSide(0, new ushort[] { 100, 101, 102, 103, 104, 105 });   // all six in the opening hand, none left to draw
            int hp = gm.BaseHP0;
            // With the deck replaced by the six cards already in hand, this draw finds nothing and
            // costs side 0 exactly 1 base HP.
            gm.DrawCards(0, 1);
            Assert.Equal(hp - 1, gm.BaseHP0);
        }

        [Fact]
        public void PlayingAUnitCardSummonsItToTheChosenCell()
        {
            using var w = World.Start();
            var gm = StartAndReachMyTurn(w);
            // Extra energy so the 2-cost card is affordable whatever the turn's starting energy.
            gm.GainEnergy(0, 2);
            int slot = GiveCard(w, gm, CrimsonBlade);
            // Taken after GiveCard, so the hand count includes the new card and the play must
            // lower it by one.
            int energy = gm.Energy0, hand = BattleStateManager.Instance.HandCount;

            // Selecting the hand card and then a local cell is the screen's summon input; the cell
            // path comes from Cell with the board name and index.
            w.Do($"click HandView/HandCard_{slot}/button");
            w.Do($"click {Cell("LocalBoard", 5)}");
            Settle(w, gm);

            Assert.Equal(CrimsonBlade, gm.GetCell(0, 5).unitType);
            Assert.Equal(energy - 2, gm.Energy0);
            Assert.Equal(hand - 1, BattleStateManager.Instance.HandCount);
            // The summoned unit's health label in cell 5 shows 2, the same health the attack and
            // spell cases rely on.
            Assert.Equal("2", Text("LocalBoard/PlaneRoot/Cell_05/Unit/hpText"));
        }

        [Fact]
        public void CastingASpellOnAChosenEnemyUnitKillsItAndABaseSpellHitsTheBase()
        {
            using var w = World.Start();
            var gm = StartAndReachMyTurn(w);
            // An AI unit is placed at enemy cell 2 with no energy spent, giving the spell a
            // target.
            Summon(gm, 1, 2, CrimsonBlade);
            gm.GainEnergy(0, 2);
            int slot = GiveCard(w, gm, CourageFire);
            int energy = gm.Energy0, hand = BattleStateManager.Instance.HandCount;

            w.Do($"click HandView/HandCard_{slot}/button");
            w.Do($"click {Cell("EnemyBoard", 2)}");
            Settle(w, gm);

            // The 3-damage spell removes the 2-HP unit, so the cell reads as empty.
            Assert.False(gm.IsOccupied(1, 2));
            Assert.Equal(energy - 2, gm.Energy0);
            Assert.Equal(hand - 1, BattleStateManager.Instance.HandCount);

            gm.GainEnergy(0, 2);
            int hp = gm.BaseHP1;
            // FireBolt needs no target, so the cell argument is 255 where the other cases pass a
            // board index; GiveCard runs first and supplies the slot.
            gm.RequestPlayCardWithPlay(FireBolt, 255, (byte)GiveCard(w, gm, FireBolt), 255, 255);
            Settle(w, gm);
            Assert.Equal(hp - 3, gm.BaseHP1);
        }

        [Fact]
        public void AUnitAttacksAnEnemyUnitAndAnotherTheEnemyBase()
        {
            using var w = World.Start();
            var gm = StartAndReachMyTurn(w);
            Summon(gm, 0, 4, RedFang);     // row 1
            Summon(gm, 0, 0, RedFang);     // row 0
            Summon(gm, 1, 5, CrimsonBlade); // row 1
            // Summons go through the queue, so it is drained before any unit is clicked.
            Settle(w, gm);

            // Local cell 4 is selected as the attacker, then enemy cell 5 is clicked twice before
            // settling; the checks below need the attack to have resolved.
            w.Do($"click {Cell("LocalBoard", 4)}");
            w.Do($"click {Cell("EnemyBoard", 5)}");
            w.Do($"click {Cell("EnemyBoard", 5)}");
            Settle(w, gm);
            Assert.False(gm.IsOccupied(1, 5));   // 3 damage on 2 HP
            Assert.False(gm.IsOccupied(0, 4));   // 2 back on 2 HP: both fall

            int hp = gm.BaseHP1;
            // The second unit, in row 0, is selected and the enemy base button is its target.
            w.Do($"click {Cell("LocalBoard", 0)}");
            w.Do("click enemyBaseButton");
            Settle(w, gm);
            // The base loses the attacker's 3 attack.
            Assert.Equal(hp - 3, gm.BaseHP1);
        }

        [Fact]
        public void EndTurnPassesTheTurnToTheAIAndTheTimerEndsATurnOnceItsLastPlayResolves()
        {
            using var w = World.Start();
            var gm = StartAndReachMyTurn(w);
            // Baseline for counting turns: each hand-off, by button or timer, adds one.
            int turn = gm.TurnCount;

            w.Do("click endTurnButton");
            // After End Turn the active player becomes Player1 and TurnCount goes up by one.
            w.RunUntil(() => gm.ActivePlayer == gm.Player1, 5f, "AI turn");
            Assert.Equal(turn + 1, gm.TurnCount);
            WaitForMyTurn(w, gm);
            Assert.Equal(turn + 2, gm.TurnCount);
            // On its new turn side 0's energy is refilled to its cap, never above 10.
            Assert.Equal(System.Math.Min(10, gm.EnergyCap0), gm.Energy0);

            // A late play, and a long AI turn to come: charge units facing taunt units
            for (int i = 1; i < BattleNetGameManager.CellCount; i++) { Summon(gm, 0, i, SteelShield); Summon(gm, 1, i, RedFang); }
            gm.GainEnergy(0, 2);
            int slot = GiveCard(w, gm, CrimsonBlade);
            // Waits until under 0.1s of the turn is left, allowing up to a full turn's length.
            w.RunUntil(() => gm.TurnRemainingSeconds(gm.Runner) < 0.1f, gm.TurnDurationSeconds, "the turn's last moment");
            Assert.True(gm.IsLocalPlayerTurn);
            gm.RequestPlayCardWithPlay(CrimsonBlade, 0, (byte)slot, 255, 255);   // the timer runs out while it resolves
            // The turn ends only after the late play has resolved: the unit stands in cell 0 and
            // TurnCount is one past the earlier check.
            w.RunUntil(() => gm.ActivePlayer == gm.Player1, 5f, "the timer ends the turn");
            Assert.Equal(CrimsonBlade, gm.GetCell(0, 0).unitType);
            Assert.Equal(turn + 3, gm.TurnCount);
            // The AI's turn, full of attacks into taunt units, must hand back before its own timer
            // would run out.
            w.RunUntil(() => gm.IsLocalPlayerTurn, gm.TurnDurationSeconds, "the AI ends its long turn before its timer");
        }

        [Fact]
        public void SettingsPanelChangesTheVolumeAndLeavesToTheLobby()
        {
            using var w = World.Start();
            StartAndReachMyTurn(w);

            w.Do("click settingsButton");
            // The slider's value is set directly and its listener must update both the audio
            // volume and the label.
            Commands.Find("bgmSlider").GetComponent<Slider>().value = 0.4f;
            // Compared to 3 decimal places, since the volume is a float.
            Assert.Equal(0.4f, AudioManager.Instance.BGMVolume, 3);
            // The label shows the volume as a whole percentage: 0.4 becomes "40%".
            Assert.Equal("40%", Text("bgmValueText"));
            w.Do("click sfxMuteToggle");
            Assert.True(AudioManager.Instance.IsSFXMuted);

            // Leaving asks for confirmation, and only Yes returns to the Lobby scene.
            w.Do("click leaveButton");
            w.Do("click confirmYesButton");
            w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
        }

        [Fact]
        public void SurrenderEndsTheMatchAsALossAndRecordsIt()
        {
            using var w = World.Start();
            var gm = StartAndReachMyTurn(w);

            // The local side surrenders, so Player1 wins and the loss is recorded in the profile.
            gm.RequestSurrender();
            w.RunUntil(() => Text("resultTitleText") == "DEFEAT", 5f, "defeat shown");
            Assert.Equal(gm.Player1, gm.Winner);
            Assert.Equal(1, UserDataManager.Instance.Profile.Losses);
            // The record line gives wins, losses and the win rate to one decimal: 0 wins from 1
            // match is 0.0%.
            Assert.Equal("0W / 1L (0.0%)", Text("recordText"));
        }

        // ---------------------------------------------------------------- rule refusals

        [Fact]
        public void PlaysAreRefusedWithoutEnoughEnergyOrOnAnOccupiedCell()
        {
            using var w = World.Start();
            var gm = StartAndReachMyTurn(w);
            // Local cell 3 is occupied for the second refusal.
            Summon(gm, 0, 3, CrimsonBlade);
            Settle(w, gm);

            int expensive = GiveCard(w, gm, Ironhide);
            // Spends all but 1 energy, leaving too little for Ironhide.
            gm.SpendEnergy(0, gm.Energy0 - 1);
            gm.RequestPlayCardWithPlay(Ironhide, 6, (byte)expensive, 255, 255);
            Settle(w, gm);
            Assert.False(gm.IsOccupied(0, 6));
            Assert.Equal(1, gm.Energy0);
            // A refused play leaves the card in the same slot and the energy untouched.
            Assert.Equal(expensive, FindCard(Ironhide));

            // Enough energy is added that the only reason left to refuse the play is the occupied
            // cell.
            gm.GainEnergy(0, 5);
            int cheap = GiveCard(w, gm, CrimsonBlade);
            int energy = gm.Energy0;
            gm.RequestPlayCardWithPlay(CrimsonBlade, 3, (byte)cheap, 255, 255);
            Settle(w, gm);
            // Nothing is spent and the card stays where it was.
            Assert.Equal(energy, gm.Energy0);
            Assert.Equal(cheap, FindCard(CrimsonBlade));
        }

        [Fact]
        public void AttacksOnATauntShieldedOrStealthedUnitAreRefused()
        {
            using var w = World.Start();
            var gm = StartAndReachMyTurn(w);
            Summon(gm, 0, 4, RedFang);
            Summon(gm, 1, 6, SteelShield);  // taunt at column 2 shields column 1
            Summon(gm, 1, 5, CrimsonBlade);
            Summon(gm, 1, 9, GhostHound);
            Settle(w, gm);
            // Both protections are checked first, so the refusals below are down to them and not
            // to setup.
            Assert.True(gm.IsCellProtectedByTaunt(1, 5));
            Assert.True(gm.IsCellStealthed(1, 9));

            // Attacker at local cell 4 tries the taunt-shielded unit and then the stealthed unit.
            gm.RequestAttack(4, 5);
            Settle(w, gm);
            gm.RequestAttack(4, 9);
            Settle(w, gm);
            Assert.Equal(2, gm.GetCell(1, 5).hp);
            Assert.Equal(2, gm.GetCell(1, 9).hp);
            // Refused attacks don't use up the attacker's attack, so it can still attack
            // afterwards.
            Assert.True(gm.CanUnitAttack(0, 4));

            gm.RequestAttack(4, 6);  // the taunt unit itself may be attacked
            Settle(w, gm);
            // The taunt unit is gone: its cell's unitType reads 0.
            Assert.Equal(0, gm.GetCell(1, 6).unitType);
        }

        [Fact]
        public void NothingIsAcceptedFromThePlayerOnTheAIsTurn()
        {
            using var w = World.Start();
            var gm = StartAndReachMyTurn(w);
            Summon(gm, 0, 4, RedFang);
            Summon(gm, 1, 4, CrimsonBlade);
            int slot = GiveCard(w, gm, CrimsonBlade);
            w.Do("click endTurnButton");
            // Waits for the AI's turn with its queue idle, so the requests below meet a settled
            // state.
            w.RunUntil(() => gm.ActivePlayer == gm.Player1 && !gm.IsQueueProcessing, 5f, "AI turn");
            // Extra energy, so a refusal can't be put down to lacking energy.
            gm.GainEnergy(0, 5);
            int turn = gm.TurnCount, energy = gm.Energy0;

            // An attack, a play and an end turn from side 0 during the AI's turn; none may change
            // anything.
            gm.RequestAttack(4, 4);
            gm.RequestPlayCardWithPlay(CrimsonBlade, 7, (byte)FindCard(CrimsonBlade), 255, 255);
            gm.RequestEndTurn();
            Settle(w, gm);

            Assert.Equal(2, gm.GetCell(1, 4).hp);
            Assert.False(gm.IsOccupied(0, 7));
            Assert.Equal(energy, gm.Energy0);
            Assert.Equal(turn, gm.TurnCount);
            Assert.Equal(gm.Player1, gm.ActivePlayer);
        }

        // ---------------------------------------------------------------- end of match

        [Fact]
        public void WhenTheEnemyBaseFallsTheWinIsShownSavedAndThePlayerReturnsToTheLobby()
        {
            // The data folder outlives the first World so the second can restart on the same saved
            // profile.
            string data;
            using (var w = World.Start())
            {
                data = w.DataFolder;
                var gm = StartAndReachMyTurn(w);
                Summon(gm, 0, 0, RedFang);
                // Leaves the AI base at 2 HP, so RedFang's 3-damage hit ends the match and HP must
                // stop at 0, not fall to -1.
                gm.DamageBase(1, gm.BaseHP1 - 2);
                Settle(w, gm);

                w.Do($"click {Cell("LocalBoard", 0)}");
                w.Do("click enemyBaseButton");
                w.RunUntil(() => gm.MatchEnded, 5f, "match end");
                Assert.Equal(0, gm.BaseHP1);
                Assert.Equal(gm.Player0, gm.Winner);

                w.RunUntil(() => Text("resultTitleText") == "VICTORY!", 5f, "victory shown");
                Assert.Equal("1W / 0L (100.0%)", Text("recordText"));
                // The win pays 50 gold, later checked in the stored profile.
                Assert.Equal("+50 Gold", Text("goldRewardText"));
                Assert.Equal("0", Text("ratingValueText"));
                // After the match ends, an attack and an end turn are sent and must leave the base
                // HP at 0.
                gm.RequestAttack(0, -1);
                gm.RequestEndTurn();
                Assert.Equal(0, gm.BaseHP1);

                w.Do("click confirmButton");
                w.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", 5f, "lobby");
            }

            // A fresh start on the kept folder must load the stored profile before the win and
            // gold can be read.
            using (var w = World.Start(data))
            {
                w.RunUntil(() => UserDataManager.Instance != null && UserDataManager.Instance.IsLoaded, 20f, "data loaded");
                Assert.Equal(1, UserDataManager.Instance.Profile.Wins);
                Assert.Equal(50, UserDataManager.Instance.Profile.Gold);
            }
        }
    }
}
