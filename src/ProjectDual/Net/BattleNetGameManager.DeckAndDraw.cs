/*
 * Builds and runs each side's draw pile, discard pile and hand for a networked card battle, and
 * most of the methods that change them return early unless this peer has state authority. Deck
 * lists come from saved user decks, tutorial or campaign content, starter decks or decks received
 * in PvP, with extra copies trimmed by rarity. They are then copied into count-tracked arrays
 * whose highest filled index is the top of the draw pile. Draws take from that top, can recycle
 * the discard pile when the draw pile is empty, and deal growing fatigue damage when nothing is
 * left. A draw into a full hand sends the card to the discard pile instead. Hand changes are
 * followed by a private hand sync, a hand-count update and an effects RPC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Fusion;
using ProjectDual.Cards;
using ProjectDual.ActionQueue;

namespace ProjectDual.Net
{
    public partial class BattleNetGameManager : NetworkBehaviour, IActionQueueContext
    {
        #region Deck Init

        /// <summary>
        /// Rebuilds one side's draw and discard piles from its deck list. Tutorial sides and a
        /// campaign AI with a stage deck load a fixed order with no shuffle. Every other case
        /// copies the deck list and shuffles it with the given seed, so the same seed always gives
        /// the same order.
        /// </summary>
        void ResetRuntimePilesFromDeckList(int side, int seed)
        {
            side = ClampSide(side);

            // These run before the list is read, so the count below is taken from the list after
            // any default deck or limit trimming.
            BuildDefaultDeckIfNeededForSide(side);
            EnsureDeckWithinLimitForSide(side);

            var list = GetDeckListForSide(side);

            // Only the first count entries of the list are used, so with a 35-card list and a
            // limit of 30 the last five are never copied.
            int count = Mathf.Min(list.Count, GetDeckLimitClamped());
            EnsureRuntimeCapacityForSide(side, count, count);

            bool isTutorialPlayer = MatchContext.IsTutorial && side == 0;
            bool isTutorialAI = MatchContext.IsTutorial && side == 1;
            // All three conditions must hold; a campaign stage with no stage deck for side 1 falls
            // through to the shuffled branch.
            bool isCampaignAI = MatchContext.IsCampaignStage && side == 1
                && CampaignDecks.GetStageDeck(MatchContext.CampaignStageId) != null;

            if (isTutorialPlayer)
            {
                var pDeck = Tutorial.TutorialDeck.PlayerDeck;
                // The count is taken from the fixed tutorial deck rather than the deck list, so
                // capacity is ensured again for this new size.
                count = Mathf.Min(pDeck.Length, GetDeckLimitClamped());
                EnsureRuntimeCapacityForSide(side, count, count);

                // The fixed deck is written in reverse so its first entry sits at the highest
                // index, which PopDraw takes first. With three cards, entry 0 goes to index 2 and
                // entry 2 to index 0.
                for (int i = 0; i < count; i++)
                    _drawStack[side][count - 1 - i] = pDeck[i];

                _drawCount[side] = count;
                _discardCount[side] = 0;

                if (log) Debug.Log($"[Deck] Tutorial fixed draw order: {count}장 (no shuffle)");
            }
            else if (isTutorialAI)
            {
                var eDeck = Tutorial.TutorialDeck.EnemyDeck;
                count = Mathf.Min(eDeck.Length, GetDeckLimitClamped());
                EnsureRuntimeCapacityForSide(side, count, count);

                for (int i = 0; i < count; i++)
                    _drawStack[side][count - 1 - i] = eDeck[i];

                _drawCount[side] = count;
                _discardCount[side] = 0;

                if (log) Debug.Log($"[Deck] Tutorial AI fixed draw order: {count}장 (no shuffle)");
            }
            else if (isCampaignAI)
            {
                var stageDeck = CampaignDecks.GetStageDeck(MatchContext.CampaignStageId);
                // The stage deck is looked up a second time; if it is null here the piles keep
                // their previous contents, but the log line still runs.
                if (stageDeck != null)
                {
                    count = Mathf.Min(stageDeck.Length, GetDeckLimitClamped());
                    EnsureRuntimeCapacityForSide(side, count, count);

                    for (int i = 0; i < count; i++)
                        _drawStack[side][count - 1 - i] = stageDeck[i];

                    _drawCount[side] = count;
                    _discardCount[side] = 0;
                }

                if (log) Debug.Log($"[Deck] Campaign AI fixed draw order: {count}장 (no shuffle)");
            }
            else
            {
                // The discard count is reset along with the draw pile, so any earlier discard pile
                // is dropped when the piles are rebuilt.
                for (int i = 0; i < count; i++)
                    _drawStack[side][i] = list[i];

                _drawCount[side] = count;
                _discardCount[side] = 0;

                ShuffleArray(_drawStack[side], _drawCount[side], seed);
            }
        }

        /// <summary>
        /// Fisher-Yates shuffle over only the first count entries; slots at or past count are never
        /// touched. With count 3 it swaps index 2 with a pick from 0..2, then index 1 with a pick
        /// from 0..1.
        /// </summary>
        void ShuffleArray(CardId[] arr, int count, int seed)
        {
            if (arr == null || count <= 1) return;

            // A System.Random built from a fixed seed yields the same sequence each time, so equal
            // seeds give equal orders.
            var rng = new System.Random(seed);
            for (int i = count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (arr[i], arr[j]) = (arr[j], arr[i]);
            }
        }

        #endregion

        #region ── 덱 스택 Helpers ──

        /// <summary>
        /// Replaces the draw pile with the whole discard pile and shuffles it. The draw count is
        /// set to the discard count rather than added to it, so this only keeps every card when the
        /// draw pile is already empty, which is the case at its call in DrawOne.
        /// </summary>
        bool TryRecycleDiscardIntoDraw(int side, int seed)
        {
            side = ClampSide(side);
            // An empty discard pile returns false, which leaves DrawOne to apply fatigue.
            if (_discardCount[side] <= 0) return false;

            EnsureRuntimeCapacityForSide(side, _discardCount[side], _discardCount[side]);

            Array.Copy(
                _discardStack[side], 0,
                _drawStack[side], 0,
                _discardCount[side]
            );

            // The discard array is not cleared, only its count; every read goes through the
            // counts, so entries past them are ignored.
            _drawCount[side] = _discardCount[side];
            _discardCount[side] = 0;

            ShuffleArray(_drawStack[side], _drawCount[side], seed);
            return true;
        }

        /// <summary>
        /// Appends to the top of the discard pile. CardId.None is ignored, so an empty hand slot or
        /// a failed draw never adds an entry.
        /// </summary>
        void PushDiscard(int side, CardId id)
        {
            side = ClampSide(side);
            if (id == CardId.None) return;
            // The draw capacity is kept at its current count while the discard capacity grows by
            // one for the new card.
            EnsureRuntimeCapacityForSide(side, _drawCount[side], _discardCount[side] + 1);
            _discardStack[side][_discardCount[side]++] = id;
        }

        /// <summary>
        /// Takes the card at the highest filled index and writes None into the freed slot. An empty
        /// pile returns None with no fatigue; DrawOne handles that case.
        /// </summary>
        CardId PopDraw(int side)
        {
            side = ClampSide(side);
            if (_drawCount[side] <= 0) return CardId.None;

            var id = _drawStack[side][--_drawCount[side]];
            _drawStack[side][_drawCount[side]] = CardId.None;
            return id;
        }

        /// <summary>
        /// Index 0 is the bottom because draws come from the top, so every card shifts up one. With
        /// [A, B] and count 2, adding X gives [X, A, B] and count 3, and the next pop still returns
        /// B.
        /// </summary>
        void AddToBottomOfDeck(int side, CardId card)
        {
            side = ClampSide(side);
            if (card == CardId.None) return;

            EnsureCapacity(ref _drawStack[side], _drawCount[side] + 1);

            for (int i = _drawCount[side]; i > 0; i--)
                _drawStack[side][i] = _drawStack[side][i - 1];

            _drawStack[side][0] = card;
            _drawCount[side]++;
        }

        void ShuffleDeck(int side)
        {
            side = ClampSide(side);
            if (_drawCount[side] <= 1) return;

            // The seed is made from the side and the current network tick, so a shuffle for the
            // same side on the same tick gets the same seed.
            int seed = MakeSeed(side, (int)Runner.Tick * 17);
            ShuffleArray(_drawStack[side], _drawCount[side], seed);
        }

        #endregion

        #region ── Fatigue / Draw ──

        /// <summary>
        /// Each call raises the side's fatigue counter by one and deals damage equal to the new
        /// value. Three hits in a row deal 1, 2 and 3, six in total, and HP never drops below 0.
        /// </summary>
        void ApplyFatigueDamageIfAuthority(int side)
        {
            if (!HasStateAuthority) return;
            side = ClampSide(side);

            int prev = (side == 0) ? Fatigue0 : Fatigue1;
            int next = prev + 1;
            if (side == 0) Fatigue0 = next; else Fatigue1 = next;

            int dmg = next;
            if (side == 0) BaseHP0 = Mathf.Max(0, BaseHP0 - dmg);
            else BaseHP1 = Mathf.Max(0, BaseHP1 - dmg);

            // FatigueEventId goes up on every hit, so each hit can be told apart even when the
            // side and damage match the previous one.
            LastFatigueSide = side;
            LastFatigueDamage = dmg;
            FatigueEventId++;

            // Runs after the HP change so the match can end on the hit that brings a base to 0.
            CheckAndEndMatchIfNeeded();
        }

        /// <summary>
        /// The free slot is checked before drawing, so a full hand never removes a card from the
        /// deck here. False means either no free slot or a draw that returned None, which may
        /// already have applied fatigue.
        /// </summary>
        bool TryDrawOneToEmptyHandSlotIfAuthority(int side)
        {
            if (!HasStateAuthority) return false;
            side = ClampSide(side);

            int emptyIndex = FindFirstEmptyHandSlot(side);
            if (emptyIndex < 0) return false;

            var id = DrawOne(side);
            if (id == CardId.None) return false;

            SetHandId(side, emptyIndex, id);
            return true;
        }

        /// <summary>
        /// First the discard pile is recycled if that option is on, then fatigue is applied if the
        /// draw pile is still empty. Only after both does it pop from the draw pile.
        /// </summary>
        CardId DrawOne(int side)
        {
            side = ClampSide(side);

            if (_drawCount[side] <= 0)
            {
                if (reshuffleDiscardWhenEmpty)
                {
                    // The seed mixes the side with a fixed constant, so a recycle for the same
                    // side reuses the same seed.
                    int recycleSeed = MakeSeed(side, 0x51F7);
                    TryRecycleDiscardIntoDraw(side, recycleSeed);
                }

                if (_drawCount[side] <= 0)
                {
                    // Fatigue is applied only on the authority; elsewhere this just returns None.
                    ApplyFatigueDamageIfAuthority(side);
                    return CardId.None;
                }
            }

            return PopDraw(side);
        }

        /// <summary>
        /// Slots at or past the target are cleared, and empty slots before it are filled from the
        /// deck while filled slots keep their cards. With a target of 4, slots 0 to 3 are drawn
        /// into if empty and the rest are emptied.
        /// </summary>
        void FillHandToSize(int side, int targetSize)
        {
            side = ClampSide(side);
            targetSize = Mathf.Clamp(targetSize, 0, MaxHandSize);

            for (int i = 0; i < MaxHandSize; i++)
            {
                if (i >= targetSize)
                {
                    SetHandId(side, i, CardId.None);
                    continue;
                }

                if (GetHandId(side, i) != CardId.None) continue;

                var id = DrawOne(side);
                // A draw that returns None leaves the slot empty, and each such slot on an empty
                // deck adds another fatigue hit.
                SetHandId(side, i, id);
            }
        }

        #endregion

        #region ── DrawCards (Overflow 시 자동 버림) ──

        /// <summary>
        /// Returns how many cards reached the hand. Cards drawn into a full hand go to the discard
        /// pile and are not counted.
        /// </summary>
        public int DrawCards(int side, int count)
        {
            if (!HasStateAuthority) return 0;
            side = ClampSide(side);
            // A negative count becomes 0, so the call returns 0 and sends no effects.
            count = Mathf.Max(0, count);

            // The hand size before any draw is sent to the draw effect as its starting point.
            int handCountBefore = CountHandCards(side);
            int actuallyDrawn = 0;
            int overflowCount = 0;

            for (int i = 0; i < count; i++)
            {
                bool gotSlot = TryDrawOneToEmptyHandSlotIfAuthority(side);
                if (gotSlot)
                {
                    actuallyDrawn++;
                    continue;
                }

                // TryDrawOne returns false only when no slot is free, or when the deck ran dry and
                // fatigue was already applied. In that second case a slot is still free, so the
                // loop stops without another draw.
                if (FindFirstEmptyHandSlot(side) >= 0) break;
                // The hand is full, so a card is still drawn from the deck and then discarded. If
                // the deck is empty, DrawOne may apply fatigue and return None, which ends the
                // loop.
                var id = DrawOne(side);
                if (id == CardId.None) break;

                PushDiscard(side, id);
                overflowCount++;

                // Each discarded card gets its own effect RPC carrying its id.
                RPC_OverflowFx((byte)side, (ushort)id);

                if (log) Debug.Log($"[DrawCards] OVERFLOW: side={side} card={id}");
            }

            // The hand sync, count update and draw effect are sent only when at least one card
            // reached the hand. When every draw overflows, only the per-card overflow RPCs have
            // gone out.
            if (actuallyDrawn > 0)
            {
                var battleState = BattleStateManager.Instance;
                // The drawing animation starts only when this side is the local battle state's
                // side.
                if (battleState != null && side == battleState.MySide)
                {
                    battleState.BeginAnimation(BattleStateManager.AnimationState.Drawing);
                }

                SendHandSyncPrivateToSideIfAuthority(side);
                UpdateHandCountIfAuthority(side);

                RPC_DrawHandFx((byte)side,
                               (byte)actuallyDrawn,
                               (byte)handCountBefore,
                               DrawFxFlag_None);

                if (log) Debug.Log($"[DrawCards] side={side} requested={count} actual={actuallyDrawn} overflow={overflowCount}");
            }
            else
            {
                if (overflowCount > 0 && log)
                    Debug.Log($"[DrawCards] side={side} ALL OVERFLOW: count={overflowCount}");
            }

            return actuallyDrawn;
        }

        /// <summary>
        /// Puts a card made outside the deck into the first free hand slot. With a full hand, the
        /// Discard rule pushes it onto the discard pile and any other rule stores it nowhere; both
        /// return false.
        /// </summary>
        public bool TryAddGeneratedCardToHandIfAuthority(int side, CardId id, HandOverflowRule? overflowRule = null)
        {
            if (!HasStateAuthority) return false;
            side = ClampSide(side);
            if (id == CardId.None) return false;

            // A rule passed by the caller overrides the configured default.
            var rule = overflowRule ?? generatedCardOverflowRule;

            int emptyIndex = FindFirstEmptyHandSlot(side);
            if (emptyIndex >= 0)
            {
                SetHandId(side, emptyIndex, id);

                SendHandSyncPrivateToSideIfAuthority(side);
                UpdateHandCountIfAuthority(side);

                int handCount = CountHandCards(side);
                // The hand already holds the new card, so the count minus one is the size before
                // it. A hand of 3 after the add reports a start of 2.
                RPC_DrawHandFx((byte)side,
                               1,
                               (byte)(handCount - 1),
                               DrawFxFlag_None);
                return true;
            }

            if (rule == HandOverflowRule.Discard)
            {
                PushDiscard(side, id);
            }

            return false;
        }

        #endregion

        #region ── Hand 소비: Consume / ConsumeDiscard ──

        /// <summary>
        /// Clears the slot, discards the given usedId rather than reading the slot, and shifts the
        /// remaining cards left. The slot must be cleared before compacting so the gap is closed.
        /// </summary>
        void ConsumeAndReplace(int side, int handIndex, CardId usedId)
        {
            side = ClampSide(side);
            handIndex = ClampHandIndex(handIndex);

            SetHandId(side, handIndex, CardId.None);
            PushDiscard(side, usedId);

            CompactHandLeft(side);

            UpdateHandCountIfAuthority(side);
        }

        /// <summary>
        /// Same as ConsumeAndReplace except the card goes to no pile, so it cannot come back
        /// through a discard recycle.
        /// </summary>
        void ConsumeWithoutDiscard(int side, int handIndex)
        {
            side = ClampSide(side);
            handIndex = ClampHandIndex(handIndex);

            SetHandId(side, handIndex, CardId.None);
            CompactHandLeft(side);

            UpdateHandCountIfAuthority(side);
        }

        #endregion

        #region ── Init (Host/Server) ──

        /// <summary>
        /// Runs once per match: the flag is set before any work, so a second call does nothing.
        /// Fatigue state is reset, then each side gets rebuilt piles and a starting hand.
        /// </summary>
        public void InitDecksAndHandsIfAuthority()
        {
            if (!HasStateAuthority) return;
            if (_deckInited) return;
            _deckInited = true;

            LoadSelectedDeckFromUserData();

            Fatigue0 = 0;
            Fatigue1 = 0;
            LastFatigueSide = -1;
            LastFatigueDamage = 0;
            FatigueEventId = 0;

            // The side of the current active player gets the first-player hand size, and the other
            // side gets the second-player size.
            int firstSide = ClampSide(GetSideOfPlayer(ActivePlayer));

            for (int s = 0; s < 2; s++)
            {
                // Each side gets its own seed from its index, so the two sides shuffle separately.
                int seed = MakeSeed(s, 0);
                ResetRuntimePilesFromDeckList(s, seed);

                // Clearing is needed because FillHandToSize keeps any slot that already holds a
                // card.
                for (int i = 0; i < MaxHandSize; i++)
                    SetHandId(s, i, CardId.None);

                int targetSize = (s == firstSide) ? startingHandFirst : startingHandSecond;
                FillHandToSize(s, targetSize);

                SendHandSyncPrivateToSideIfAuthority(s);
                UpdateHandCountIfAuthority(s);
            }
        }

        /// <summary>
        /// Chooses the player deck in this order: campaign stage, tutorial, the selected saved
        /// deck, the first valid saved deck, a starter deck in single player, and finally the
        /// inspector list as it stands. The campaign and tutorial paths set the opponent deck
        /// themselves and skip the AI setup.
        /// </summary>
        void LoadSelectedDeckFromUserData()
        {
            if (MatchContext.IsCampaignStage)  { LoadCampaignDeck(MatchContext.CampaignStageId); return; }
            if (MatchContext.IsTutorial)       { LoadTutorialDecks(); return; }

            var userData = Backend.UserDataManager.Instance;

            // Logging only; no deck state changes inside this block.
            if (log)
            {
                Debug.Log($"[Deck Load] ── 덱 로드 시작 ──");
                Debug.Log($"[Deck Load] UDM={(userData != null ? "OK" : "NULL")}  " +
                          $"IsLoaded={userData?.IsLoaded ?? false}  " +
                          $"Profile={(userData?.Profile != null ? "OK" : "NULL")}");
                if (userData?.Profile != null)
                    Debug.Log($"[Deck Load] SelectedDeckId='{userData.Profile.SelectedDeckId ?? "null"}'  " +
                              $"Decks.Count={userData.Decks?.Count ?? -1}");
                if (userData?.Decks != null)
                    for (int i = 0; i < userData.Decks.Count; i++)
                    {
                        var d = userData.Decks[i];
                        Debug.Log($"[Deck Load]   [{i}] Id='{d.Id}' Name='{d.Name}' Cards={d.CardCount}");
                    }
            }

            var selectedDeck = userData?.SelectedDeck;
            if (selectedDeck != null && selectedDeck.Cards != null && selectedDeck.Cards.Count > 0)
            {
                startingDeck.Clear();
                foreach (var cardIdInt in selectedDeck.Cards)
                    startingDeck.Add((CardId)(ushort)cardIdInt);
                if (log) Debug.Log($"[Deck Load] ✅ SelectedDeck 로드 성공: '{selectedDeck.Name}' ({startingDeck.Count}장)");
                ValidateAndSanitizeDeck(startingDeck, $"SelectedDeck:{selectedDeck.Name}");
                SetupAIDeckIfNeeded();
            }
            else
            {
                if (log) Debug.LogWarning("[Deck Load] ⚠️ SelectedDeck = null, 폴백 시도...");
                if (userData?.Decks != null)
                {
                    for (int i = 0; i < userData.Decks.Count; i++)
                    {
                        var d = userData.Decks[i];
                        // The first saved deck that passes IsValid is used, so the order of the
                        // saved list decides the fallback.
                        if (d != null && d.IsValid)
                        {
                            startingDeck.Clear();
                            foreach (var c in d.Cards) startingDeck.Add((CardId)(ushort)c);
                            Debug.LogWarning($"[Deck Load] ⚠️ 폴백 → 첫 유효 덱: '{d.Name}' ({startingDeck.Count}장)");
                            ValidateAndSanitizeDeck(startingDeck, $"Fallback:{d.Name}");
                            SetupAIDeckIfNeeded();
                            return;
                        }
                    }
                }
                // Starter decks are only a fallback in single player; otherwise the inspector list
                // is used next.
                if (IsSinglePlayer && starterDeckConfig != null)
                {
                    foreach (var entry in starterDeckConfig.ValidDecks)
                    {
                        if (entry != null && entry.IsValid)
                        {
                            startingDeck.Clear();
                            foreach (var id in entry.cardIds) startingDeck.Add((CardId)(ushort)id);
                            Debug.LogWarning($"[Deck Load] ⚠️ 폴백 → StarterDeck: '{entry.deckName}' ({startingDeck.Count}장)");
                            ValidateAndSanitizeDeck(startingDeck, $"StarterDeck:{entry.deckName}");
                            SetupAIDeckIfNeeded();
                            return;
                        }
                    }
                }
                // startingDeck is not cleared here, so whatever it already holds becomes the
                // player deck.
                Debug.LogError($"[Deck Load] ❌ 모든 폴백 실패! Inspector startingDeck 사용 ({startingDeck.Count}장) — 구 ID일 수 있음!");
                ValidateAndSanitizeDeck(startingDeck, "Inspector");
                SetupAIDeckIfNeeded();
            }
        }

        /// <summary>
        /// 덱 로드 후 검증 — 희귀도별 최대 복사본 수 초과 시 자동 보정
        /// </summary>
        bool ValidateAndSanitizeDeck(List<CardId> deck, string source)
        {
            if (deck == null || deck.Count == 0) return false;
            bool corrected = false;

            var counts = new Dictionary<int, int>();
            foreach (var cid in deck)
            {
                int c = (int)cid;
                if (!counts.ContainsKey(c)) counts[c] = 0;
                counts[c]++;
            }

            foreach (var kvp in counts)
            {
                int cid = kvp.Key;
                int count = kvp.Value;
                // The key is narrowed back through ushort to get the card definition whose rarity
                // sets the copy limit.
                var def = CardContent.Get((CardId)(ushort)cid);
                int maxAllowed = RarityHelper.GetMaxCopies(def.rarity);

                if (count > maxAllowed)
                {
                    int excess = count - maxAllowed;
                    Debug.LogWarning($"[Deck Validate] ⚠️ [{source}] 카드 {cid} ({def.name}): " +
                        $"{count}장 → {maxAllowed}장 (초과 {excess}장 제거, {def.rarity})");

                    for (int i = 0; i < excess; i++)
                    {
                        // Each pass removes only the last remaining copy, so the earlier copies in
                        // list order are kept.
                        for (int j = deck.Count - 1; j >= 0; j--)
                        {
                            if ((int)deck[j] == cid)
                            {
                                deck.RemoveAt(j);
                                break;
                            }
                        }
                    }
                    corrected = true;
                }
            }

            if (corrected)
            {
                Debug.LogWarning($"[Deck Validate] ⚠️ [{source}] 수정 후 {deck.Count}장 (30장 미만이면 게임 진행에 문제 없음)");
            }
            else if (log)
            {
                Debug.Log($"[Deck Validate] ✅ [{source}] 검증 통과 ({deck.Count}장)");
            }

            return corrected;
        }

        /// <summary>
        /// Single Player 모드에서 AI 덱 설정
        /// 우선순위: 1) MatchContext.AiDeckId (DeckPool) → 2) AiDeckElement (StarterDeck) → 3) aiUsesPlayerDeck (미러)
        /// </summary>
        void SetupAIDeckIfNeeded()
        {
            // Every source below clears mirrorDeckToOpponent. If no source applies, the opponent
            // list and the mirror flag are left as they were.
            if (!IsSinglePlayer) return;

            if (!string.IsNullOrEmpty(MatchContext.AiDeckId) && aiDeckPool != null)
            {
                var entry = aiDeckPool.GetDeckById(MatchContext.AiDeckId);
                if (entry != null && entry.IsValid)
                {
                    opponentStartingDeck.Clear();
                    var cardIds = entry.ToCardIdList();
                    foreach (var id in cardIds)
                        opponentStartingDeck.Add((CardId)(ushort)id);
                    mirrorDeckToOpponent = false;

                    if (log) Debug.Log($"[AI Deck] ✅ DeckPool: {MatchContext.AiDeckId} " +
                        $"({opponentStartingDeck.Count}장, strategy={entry.strategyType})");
                    ValidateAndSanitizeDeck(opponentStartingDeck, $"AIDeckPool:{MatchContext.AiDeckId}");
                    return;
                }
                Debug.LogWarning($"[AI Deck] ⚠️ DeckPool '{MatchContext.AiDeckId}' 미발견, 폴백 진행");
            }

            string aiElement = MatchContext.AiDeckElement;
            if (!string.IsNullOrEmpty(aiElement) && starterDeckConfig != null)
            {
                var deckEntry = starterDeckConfig.GetDeckByElement(aiElement);
                if (deckEntry != null && deckEntry.IsValid)
                {
                    opponentStartingDeck.Clear();
                    foreach (var id in deckEntry.cardIds)
                        opponentStartingDeck.Add((CardId)(ushort)id);
                    mirrorDeckToOpponent = false;

                    if (log) Debug.Log($"[AI Deck] ✅ StarterDeck: {aiElement} ({opponentStartingDeck.Count}장)");
                    ValidateAndSanitizeDeck(opponentStartingDeck, $"Starter:{aiElement}");
                    return;
                }
                Debug.LogWarning($"[AI Deck] ⚠️ '{aiElement}' 스타터덱 미발견, 폴백 진행");
            }

            if (aiUsesPlayerDeck)
            {
                opponentStartingDeck.Clear();
                // The mirror copies the player deck after it has been sanitized, so it is not
                // validated again.
                opponentStartingDeck.AddRange(startingDeck);
                mirrorDeckToOpponent = false;
                if (log) Debug.Log($"[AI Deck] 미러 덱 사용 ({opponentStartingDeck.Count}장)");
                return;
            }

            if (log) Debug.Log($"[AI Deck] Inspector opponentStartingDeck ({opponentStartingDeck.Count}장)");
        }

        /// <summary>
        /// Replaces both decks with the fixed tutorial lists without rarity checks and turns off
        /// mirroring.
        /// </summary>
        void LoadTutorialDecks()
        {
            startingDeck.Clear();
            foreach (var cid in Tutorial.TutorialDeck.GetPlayerDeckList())
                startingDeck.Add(cid);
            if (log) Debug.Log($"[Deck Load] ✅ 튜토리얼 플레이어 덱 ({startingDeck.Count}장)");

            opponentStartingDeck.Clear();
            foreach (var cid in Tutorial.TutorialDeck.GetEnemyDeckList())
                opponentStartingDeck.Add(cid);
            mirrorDeckToOpponent = false;
            if (log) Debug.Log($"[Deck Load] ✅ 튜토리얼 AI 고정 덱 ({opponentStartingDeck.Count}장)");
        }

        /// <summary>
        /// The player deck comes from the selected deck, otherwise from the first saved deck with
        /// no IsValid check. When neither exists, startingDeck keeps its current contents.
        /// </summary>
        void LoadCampaignDeck(string stageId)
        {
            var userData = Backend.UserDataManager.Instance;
            var selectedDeck = userData?.SelectedDeck;
            if (selectedDeck != null && selectedDeck.Cards != null && selectedDeck.Cards.Count > 0)
            {
                startingDeck.Clear();
                foreach (var cardIdInt in selectedDeck.Cards)
                    startingDeck.Add((CardId)(ushort)cardIdInt);
                if (log) Debug.Log($"[Campaign Deck] ✅ 플레이어 덱: '{selectedDeck.Name}' ({startingDeck.Count}장)");
                ValidateAndSanitizeDeck(startingDeck, $"Campaign:Player:{selectedDeck.Name}");
            }
            else if (userData?.Decks != null && userData.Decks.Count > 0)
            {
                var fallback = userData.Decks[0];
                startingDeck.Clear();
                foreach (var cardIdInt in fallback.Cards)
                    startingDeck.Add((CardId)(ushort)cardIdInt);
                if (log) Debug.Log($"[Campaign Deck] ⚠️ 선택 덱 없음 → Fallback: '{fallback.Name}' ({startingDeck.Count}장)");
                ValidateAndSanitizeDeck(startingDeck, $"Campaign:Fallback:{fallback.Name}");
            }
            else
            {
                Debug.LogWarning("[Campaign Deck] ❌ 사용 가능한 덱 없음!");
            }

            // A stage list with cards becomes the AI deck. Without one, the opponent mirrors the
            // player.
            var cardList = CampaignDecks.GetStageDeckList(stageId);
            if (cardList != null && cardList.Count > 0)
            {
                opponentStartingDeck.Clear();
                foreach (var cardId in cardList)
                    opponentStartingDeck.Add(cardId);
                mirrorDeckToOpponent = false;
                if (log) Debug.Log($"[Campaign Deck] ✅ AI 고정 덱: {stageId} ({opponentStartingDeck.Count}장)");
            }
            else
            {
                Debug.LogWarning($"[Campaign Deck] ❌ Stage '{stageId}' 덱 없음 → mirror 사용");
                mirrorDeckToOpponent = true;
            }
        }

        /// <summary>
        /// PvP 모드에서 수신한 덱을 특정 side에 적용
        /// </summary>
        public void ApplyReceivedDeckForSide(int side, ushort[] cardIds)
        {
            if (!HasStateAuthority) return;
            side = ClampSide(side);

            var targetDeck = (side == 0) ? startingDeck : opponentStartingDeck;

            targetDeck.Clear();
            foreach (var id in cardIds)
                targetDeck.Add((CardId)id);

            ValidateAndSanitizeDeck(targetDeck, $"PvP:Side{side}");

            if (side != 0)
                mirrorDeckToOpponent = false;

            if (log) Debug.Log($"[PvP Deck] Side {side} 덱 적용 완료: {targetDeck.Count}장, mirror={mirrorDeckToOpponent}");

            // Before init, only the deck list changes. After init, this side's piles are rebuilt,
            // its old hand and discard pile are dropped, and a fresh starting hand is dealt using
            // a seed different from the init seed.
            if (_deckInited)
            {
                int seed = MakeSeed(side, 1);
                ResetRuntimePilesFromDeckList(side, seed);

                for (int i = 0; i < MaxHandSize; i++)
                    SetHandId(side, i, CardId.None);

                int firstSide = ClampSide(GetSideOfPlayer(ActivePlayer));
                int targetSize = (side == firstSide) ? startingHandFirst : startingHandSecond;
                FillHandToSize(side, targetSize);

                SendHandSyncPrivateToSideIfAuthority(side);
                UpdateHandCountIfAuthority(side);

                if (log) Debug.Log($"[PvP Deck] Side {side} 핸드 재분배: {targetSize}장");
            }
        }

        /// <summary>
        /// Draws the turn-start cards for the active player's side and sends one combined draw
        /// effect. The hand sync is sent even when nothing changed.
        /// </summary>
        public void BroadcastTurnStartDrawHandFxIfAuthority()
        {
            if (!HasStateAuthority) return;

            int side = GetSideOfPlayer(ActivePlayer);
            int beforeCount = CountHandCards(side);

            bool anyOverflow = false;
            int totalDrawn = 0;

            for (int i = 0; i < turnStartDrawCount; i++)
            {
                bool gotSlot = TryDrawOneToEmptyHandSlotIfAuthority(side);
                if (gotSlot)
                {
                    totalDrawn++;
                    continue;
                }

                // A failed draw with a free slot means the deck is empty and fatigue was applied,
                // so no overflow draw follows. The loop keeps going, so later iterations each add
                // another fatigue hit.
                if (FindFirstEmptyHandSlot(side) >= 0) continue;
                var overflow = DrawOne(side);
                if (overflow != CardId.None)
                {
                    anyOverflow = true;
                    PushDiscard(side, overflow);

                    RPC_OverflowFx((byte)side, (ushort)overflow);

                    if (log) Debug.Log($"[TurnStartDraw] OVERFLOW: side={side} card={overflow}");
                }
            }

            SendHandSyncPrivateToSideIfAuthority(side);

            int afterCount = CountHandCards(side);
            // The added count comes from the change in hand size and is clamped at 0.
            byte addedCount = (byte)Mathf.Max(0, afterCount - beforeCount);
            // Any overflow in the loop marks the effect with the burn flag.
            byte overflowFlag = anyOverflow ? DrawFxFlag_Burn : DrawFxFlag_None;

            RPC_DrawHandFx((byte)side, addedCount, (byte)beforeCount, overflowFlag);

            // The draw trigger is queued only when cards reached the hand and an action queue
            // exists.
            if (totalDrawn > 0 && _actionQueue != null)
            {
                _actionQueue.EnqueueAction(GameAction.OnCardDrawTrigger(side, totalDrawn));
                if (log) Debug.Log($"[TurnStartDraw] OnCardDrawTrigger enqueued: side={side} count={totalDrawn}");
            }
        }

        #endregion

        #region ── Play Card: Request / Execute ──

        /// <summary>
        /// Client-side entry point. It does nothing until the network object and runner exist. When
        /// an active player is set, only that local player may send.
        /// </summary>
        public void RequestPlayCard(ushort cardId, int targetIndex, byte handIndex)
        {
            if (!Object || Runner == null) return;
            if (ActivePlayer != PlayerRef.None && Runner.LocalPlayer != ActivePlayer) return;

            // While an action resolves, requests are queued up to MaxQueueSize and later ones are
            // dropped. Otherwise the play goes straight to the RPC.
            if (IsResolving)
            {
                if (_playQueue.Count < MaxQueueSize)
                {
                    _playQueue.Enqueue(new PendingPlayRequest
                    {
                        cardId = cardId,
                        targetIndex = targetIndex,
                        handIndex = handIndex
                    });
                    if (log) Debug.Log($"[Card] Queued: cardId={cardId} target={targetIndex} hand={handIndex} (queue={_playQueue.Count})");
                }
                else
                {
                    if (log) Debug.LogWarning("[Card] Queue full, request dropped");
                }
                return;
            }

            RPC_PlayCard(cardId, targetIndex, handIndex);
        }

        #endregion
    }
}
