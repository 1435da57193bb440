/*
 * Runs the host side of a match start and gives the card effect system access to the board.
 * FlipCoin picks ActivePlayer, and then the PhaseTransitionSequence coroutine moves CurrentPhase
 * from Setup to Mulligan to Playing. During the mulligan it waits on the Mulligan0Done and
 * Mulligan1Done flags, which CompleteMulliganForSide sets when a player's RPC request, the AI
 * shortcut or the mulligan timer triggers it. Clients send their deck ids to the state authority
 * by RPC. InitEffectSystem creates the effect queue, whose completion events pass killed positions
 * to ClearCellInternal. The IGameContext members and the damage, heal and buff helpers read and
 * write cells through GetCellInternal and SetCellInternal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using ProjectDual.ActionQueue;
using ProjectDual.Backend;
using ProjectDual.Cards;
using ProjectDual.Units;

namespace ProjectDual.Net
{
    public partial class BattleNetGameManager : NetworkBehaviour, IActionQueueContext, CardEffectExecutor.IGameContext
    {
        /// <summary>
        /// The coin flip picks the first player (ActivePlayer). Spawned calls it before the hands
        /// are dealt, so the hand sizes follow it.
        /// </summary>
        void FlipCoin()
        {
            // In the tutorial ActivePlayer is left unchanged, so whoever it already names goes
            // first.
            if (MatchContext.IsTutorial)
            {
                if (log) Debug.Log("[Phase] Tutorial: Player goes first (forced)");
            }
            else
            {
                // Random.value lies in [0,1), so about half the time ActivePlayer moves to the
                // next player and the other half it keeps its current value.
                if (UnityEngine.Random.value < 0.5f)
                {
                    ActivePlayer = GetNextPlayer(ActivePlayer);
                    if (log) Debug.Log("[Phase] Coin flip result: Player1 goes first");
                }
                else
                {
                    if (log) Debug.Log("[Phase] Coin flip result: Player0 goes first");
                }
            }
        }

        System.Collections.IEnumerator PhaseTransitionSequence()
        {
            // Only the state authority runs the sequence; other peers see the networked phase
            // fields and the broadcast RPCs.
            if (!HasStateAuthority) yield break;

            CurrentPhase = GamePhase.Setup;
            // FirstPlayerSide is stored here because the coin grant after the mulligan derives the
            // second player's side from it.
            FirstPlayerSide = GetSideOfPlayer(ActivePlayer);
            CurrentTurnSide = FirstPlayerSide;

            // The loop only logs hand counts; it does not deal or change cards.
            for (int s = 0; s < 2; s++)
            {
                int handCount = CountHandCards(s);
                if (log) Debug.Log($"[Phase] Hand already synced for side {s}, count={handCount}");
            }

            // The tutorial waits a fixed 0.15 s instead of the configurable setupDuration.
            yield return new WaitForSeconds(MatchContext.IsTutorial ? 0.15f : setupDuration);
            if (log) Debug.Log("[Phase] Setup completed");

            if (MatchContext.IsTutorial)
            {
                if (log) Debug.Log("[Phase] Tutorial: Mulligan skipped");
                // Both flags are set directly so that any code checking mulligan completion treats
                // both sides as done. The hand syncs and the all-done broadcast still go out, so
                // clients move on as in a normal match.
                Mulligan0Done = true;
                Mulligan1Done = true;
                for (int s = 0; s < 2; s++) SendHandSyncPrivateToSideIfAuthority(s);
                RPC_BroadcastMulliganAllDone();
                yield return new WaitForSeconds(0.1f);
            }
            else
            {
                Mulligan0Done = false;
                Mulligan1Done = false;
                // The timer must exist before the wait loop below, which polls it every frame to
                // end the mulligan.
                MulliganTimer = TickTimer.CreateFromSeconds(Runner, mulliganTimeLimit);
                CurrentPhase = GamePhase.Mulligan;

                if (log) Debug.Log("[Phase] Mulligan started");

                // Only sides with a joined player get a private hand sync.
                if (Player0 != PlayerRef.None) SendHandSyncPrivateToSideIfAuthority(0);
                if (Player1 != PlayerRef.None) SendHandSyncPrivateToSideIfAuthority(1);

                // Against the AI, side 1 keeps its whole hand after a 0.5 s delay; the empty array
                // means no cards are swapped.
                if (IsSinglePlayer && enableAI)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (!Mulligan1Done)
                    {
                        CompleteMulliganForSide(1, new byte[0]);
                        if (log) Debug.Log("[Phase] AI Mulligan auto-completed");
                    }
                }

                // The loop yields one frame per pass. It ends when both flags are set or when the
                // timer expires, and on expiry every unfinished side is completed with an empty
                // selection, keeping its hand.
                while (!Mulligan0Done || !Mulligan1Done)
                {
                    if (MulliganTimer.Expired(Runner))
                    {
                        if (log) Debug.Log("[Phase] Mulligan timeout!");
                        if (!Mulligan0Done) CompleteMulliganForSide(0, new byte[0]);
                        if (!Mulligan1Done) CompleteMulliganForSide(1, new byte[0]);
                        break;
                    }
                    yield return null;
                }

                if (log) Debug.Log("[Phase] Mulligan ended, syncing hands");
                // Every hand is resent after the mulligan, because swaps may have changed either
                // side's cards.
                for (int s = 0; s < 2; s++) SendHandSyncPrivateToSideIfAuthority(s);
                RPC_BroadcastMulliganAllDone();
                yield return new WaitForSeconds(0.3f);

                // The coin card is added only when the feature is on, a coin card id is set and
                // the second player's hand has a free slot. With a full hand (handIdx -1) no coin
                // is given.
                if (giveCoinToSecondPlayer && secondPlayerCoinCardId != CardId.None)
                {
                    // Sides are 0 and 1, so 1 - FirstPlayerSide gives the other side; for example,
                    // first player 0 gives side 1.
                    int secondPlayerSide = 1 - FirstPlayerSide;
                    int handIdx = FindFirstEmptyHandSlot(secondPlayerSide);
                    if (handIdx >= 0)
                    {
                        SetHandId(secondPlayerSide, handIdx, secondPlayerCoinCardId);
                        UpdateHandCountIfAuthority(secondPlayerSide);
                        SendHandSyncPrivateToSideIfAuthority(secondPlayerSide);
                        if (log) Debug.Log($"[Phase] Coin granted to second player (side={secondPlayerSide}, slot={handIdx})");
                    }
                }
            }

            CurrentPhase = GamePhase.Playing;
            if (log) Debug.Log("[Phase] Playing started");

            // The first turn timer starts only after the phase switches to Playing.
            StartNewTurnTimer();

            if (log) Debug.Log($"[Phase] First turn timer started, ActivePlayer={ActivePlayer}");

            BroadcastTurnStartDrawHandFxIfAuthority();

            if (log) Debug.Log($"[Phase] First turn draw for ActivePlayer={ActivePlayer} (side={GetSideOfPlayer(ActivePlayer)})");

            yield return new WaitForSeconds(0.1f);

            // After a 0.1 s wait, both hands are resynced so clients get the hand state that
            // follows the first-turn handling above.
            for (int i = 0; i < 2; i++)
            {
                SendHandSyncPrivateToSideIfAuthority(i);
            }
        }

        public void RequestMulligan(byte[] cardIndicesToReplace)
        {
            // A null Runner means there is no network session, so the request is dropped.
            if (Runner == null) return;
            RPC_RequestMulligan(cardIndicesToReplace);
        }

        [Rpc(sources: RpcSources.All, targets: RpcTargets.StateAuthority)]
        private void RPC_RequestMulligan(byte[] cardIndices, RpcInfo info = default)
        {
            if (!HasStateAuthority) return;
            // Requests that arrive outside the mulligan phase, such as late ones after a timeout,
            // are ignored.
            if (CurrentPhase != GamePhase.Mulligan) return;

            PlayerRef sender = info.Source;
            // When the host calls its own RPC, info.Source can be None, so the local player is
            // used as the sender instead.
            if (sender == PlayerRef.None && Runner != null) sender = Runner.LocalPlayer;
            int side = GetSideOfPlayer(sender);

            // A side that has already finished cannot mulligan again, so duplicate requests do
            // nothing.
            if (side == 0 && Mulligan0Done) return;
            if (side == 1 && Mulligan1Done) return;

            if (log) Debug.Log($"[Mulligan] RPC_RequestMulligan from side={side}, replacing {cardIndices?.Length ?? 0} cards");
            CompleteMulliganForSide(side, cardIndices);
        }

        private void CompleteMulliganForSide(int side, byte[] cardIndices)
        {
            // The done flag is set first, so a side that keeps its hand still counts as finished.
            if (side == 0) Mulligan0Done = true;
            else Mulligan1Done = true;

            int replacedCount = 0;
            // A null or empty selection skips the swap, but the side still gets its hand sync and
            // its completion broadcast.
            if (cardIndices != null && cardIndices.Length > 0)
            {
                replacedCount = cardIndices.Length;
                PerformMulliganSwap(side, cardIndices);
            }

            SendHandSyncPrivateToSideIfAuthority(side);

            if (log) Debug.Log($"[Mulligan] Side {side} replaced {replacedCount} cards");

            RPC_BroadcastMulliganComplete((byte)side);

            if (log) Debug.Log($"[Mulligan] Side {side} completed. 0Done={Mulligan0Done}, 1Done={Mulligan1Done}");
        }

        /// <summary>
        /// The swap works in three passes. It clears the chosen slots, draws one replacement per
        /// card removed into the first empty slots, and then returns the old cards to the bottom of
        /// the deck and shuffles. Because the draws happen before the old cards go back, a returned
        /// card cannot come back as its own replacement.
        /// </summary>
        private void PerformMulliganSwap(int side, byte[] handIndices)
        {
            if (!HasStateAuthority) return;

            int count = handIndices.Length;
            if (count == 0) return;

            CardId[] oldIds = new CardId[count];
            int removed = 0;
            for (int i = 0; i < count; i++)
            {
                int handIdx = handIndices[i];
                // Indices outside 0..MaxHandSize-1 are skipped.
                if (handIdx >= 0 && handIdx < MaxHandSize)
                {
                    oldIds[i] = GetHandId(side, handIdx);
                    SetHandId(side, handIdx, CardId.None);
                    // Only slots that held a card count toward removed. For example, indices
                    // {1,1,4} with slot 4 already empty clear slot 1 once, and the repeated 1 and
                    // the empty 4 read None, so removed is 1 and one card is drawn.
                    if (oldIds[i] != CardId.None) removed++;
                }
            }

            for (int i = 0; i < removed; i++)
            {
                int emptySlot = FindFirstEmptyHandSlot(side);
                // Drawing stops once no empty slot remains. If DrawOne returns None, the slot is
                // left empty.
                if (emptySlot < 0) break;

                CardId newCard = DrawOne(side);
                if (newCard != CardId.None)
                {
                    SetHandId(side, emptySlot, newCard);
                }
            }

            for (int i = 0; i < count; i++)
            {
                if (oldIds[i] != CardId.None)
                {
                    AddToBottomOfDeck(side, oldIds[i]);
                }
            }

            // The shuffle runs after the old cards are put at the bottom, so they are mixed into
            // the deck instead of staying last.
            ShuffleDeck(side);
            UpdateHandCountIfAuthority(side);

            if (log) Debug.Log($"[Mulligan] Side {side} swapped {count} cards");
        }

        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
        private void RPC_BroadcastMulliganStart()
        {
            if (log) Debug.Log($"[RPC] MulliganStart");
            OnMulliganStart?.Invoke();
        }

        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
        private void RPC_BroadcastMulliganComplete(byte side)
        {
            if (log) Debug.Log($"[RPC] MulliganComplete: side={side}");
            OnMulliganComplete?.Invoke(side);
        }

        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
        private void RPC_BroadcastMulliganAllDone()
        {
            if (log) Debug.Log($"[RPC] MulliganAllDone");
            OnMulliganAllDone?.Invoke();
        }

        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
        private void RPC_BroadcastCoinFlipResult(byte firstPlayerSide)
        {
            if (log) Debug.Log($"[RPC] CoinFlipResult: firstPlayerSide={firstPlayerSide}");
            OnCoinFlipResult?.Invoke(firstPlayerSide);
        }

        // ================================================================
        // 클라이언트 덱 전송 및 수신
        // ================================================================

        private void SubmitLocalDeckToHost()
        {
            // A missing UserDataManager instance counts as having no deck, and nothing is sent;
            // per the warning, the host's mirror deck is used in that case.
            var deck = UserDataManager.Instance?.SelectedDeck;
            if (deck == null || deck.Cards == null || deck.Cards.Count == 0)
            {
                Debug.LogWarning("[PvP Deck] 클라이언트 덱이 없음 — 호스트 미러 덱 사용");
                return;
            }

            // Card ids are narrowed to ushort to build the RPC payload.
            ushort[] cardIds = new ushort[deck.Cards.Count];
            for (int i = 0; i < deck.Cards.Count; i++)
                cardIds[i] = (ushort)deck.Cards[i];

            if (log) Debug.Log($"[PvP Deck] 클라이언트 덱 전송: {deck.Name} ({cardIds.Length}장)");
            RPC_SubmitClientDeck(cardIds);
        }

        [Rpc(sources: RpcSources.All, targets: RpcTargets.StateAuthority)]
        private void RPC_SubmitClientDeck(ushort[] cardIds, RpcInfo info = default)
        {
            if (!HasStateAuthority) return;

            PlayerRef sender = info.Source;
            // A sender that maps to no side gets a negative side and is rejected below along with
            // null or empty decks.
            int side = GetSideOfPlayer(sender);
            if (log) Debug.Log($"[PvP Deck] RPC_SubmitClientDeck from player={sender}, side={side}, cards={cardIds?.Length ?? 0}");

            if (side < 0 || cardIds == null || cardIds.Length == 0)
            {
                Debug.LogWarning("[PvP Deck] 무효한 덱 수신");
                return;
            }

            ApplyReceivedDeckForSide(side, cardIds);
        }

        // ================================================================
        // EffectQueueSystem 통합
        // ================================================================

        /// <summary>
        /// 효과 큐 시스템
        /// </summary>
        public EffectQueueSystem EffectQueue => _effectQueue;

        /// <summary>
        /// 효과 실행 완료 이벤트
        /// </summary>
        public event Action<int, int, EffectResult> OnEffectExecuted;

        /// <summary>
        /// 트리거 효과 실행 완료 이벤트
        /// </summary>
        public event Action<EffectTrigger, int, int, EffectResult> OnTriggerEffectExecuted;

        /// <summary>
        /// 효과 시스템 초기화
        /// </summary>
        internal void InitEffectSystem()
        {
            // The queue takes this manager as its context. Its completion event feeds
            // HandleEffectCompleted, which raises OnEffectExecuted and clears killed cells.
            _effectQueue = new EffectQueueSystem(this, log);
            _effectQueue.OnExecutionCompleted += HandleEffectCompleted;
            _effectQueue.OnQueueEmpty += HandleQueueEmpty;

            if (log) Debug.Log("[Effects] System initialized");
        }

        /// <summary>
        /// 효과 시스템 정리
        /// </summary>
        internal void CleanupEffectSystem()
        {
            if (_effectQueue != null)
            {
                // Both handlers are detached and pending work is cleared before the reference is
                // dropped, so the old queue no longer calls back into this manager.
                _effectQueue.OnExecutionCompleted -= HandleEffectCompleted;
                _effectQueue.OnQueueEmpty -= HandleQueueEmpty;
                _effectQueue.Clear();
                _effectQueue = null;
            }

            if (log) Debug.Log("[Effects] System cleaned up");
        }

        private void HandleEffectCompleted(EffectRequest request, EffectResult result)
        {
            // Results that were not executed raise no event and remove no units.
            if (result.executed)
            {
                // Subscribers are notified before the killed cells are cleared, so at that point
                // the board still holds the dead units.
                OnEffectExecuted?.Invoke(request.casterSide, request.targetCell, result);
                ProcessDeathsFromResult(result);
            }
        }

        private void HandleTriggerExecuted(EffectTrigger trigger, int side, int cellIndex, EffectResult result)
        {
            if (result.executed)
            {
                OnTriggerEffectExecuted?.Invoke(trigger, side, cellIndex, result);
                ProcessDeathsFromResult(result);
            }
        }

        private void ProcessDeathsFromResult(EffectResult result)
        {
            // A null or empty kill list means there is nothing to remove.
            if (result.killedPositions == null || result.killedPositions.Count == 0)
                return;

            foreach (var pos in result.killedPositions)
            {
                // Each entry is a pair of side (Item1) and cell index (Item2).
                int side = pos.Item1;
                int cellIndex = pos.Item2;
                ClearCellInternal(side, cellIndex);
            }
        }

        // ================================================================
        // CardEffectExecutor.IGameContext 구현
        // ================================================================

        int CardEffectExecutor.IGameContext.CellCount => CellCount;
        int CardEffectExecutor.IGameContext.BoardCols => BoardCols;
        int CardEffectExecutor.IGameContext.BoardRows => BoardRows;

        (ushort unitType, byte owner, byte hp, byte atk) CardEffectExecutor.IGameContext.GetCell(int side, int cellIndex)
        {
            // An out-of-range index returns an all-zero tuple, the same as an empty cell with
            // unitType 0.
            if (cellIndex < 0 || cellIndex >= CellCount)
                return (0, 0, 0, 0);

            var cell = GetCellInternal(side, cellIndex);
            return (cell.unitType, cell.owner, cell.hp, cell.atk);
        }

        void CardEffectExecutor.IGameContext.SetCell(int side, int cellIndex, ushort unitType, byte owner, byte hp, byte atk)
        {
            // On peers without state authority, writes are ignored and the board is unchanged.
            if (!HasStateAuthority) return;
            if (cellIndex < 0 || cellIndex >= CellCount) return;

            var existing = GetCellInternal(side, cellIndex);
            // The existing maxHp and flags carry over, so effects that rewrite hp or atk keep
            // them. maxHp is looked up only when it was 0 and a unit is being placed; for example,
            // an empty cell given unitType 5 gets GetUnitMaxHp(5).
            byte maxHp = existing.maxHp;
            byte flags = existing.flags;

            if (maxHp == 0 && unitType > 0)
                maxHp = GetUnitMaxHp(unitType);

            var newCell = new BoardCell
            {
                unitType = unitType,
                owner = owner,
                hp = hp,
                atk = atk,
                maxHp = maxHp,
                flags = flags
            };

            SetCellInternal(side, cellIndex, newCell);
        }

        void CardEffectExecutor.IGameContext.ClearCell(int side, int cellIndex)
        {
            if (!HasStateAuthority) return;
            if (cellIndex < 0 || cellIndex >= CellCount) return;

            // A default BoardCell has all fields zero, which marks the cell as empty.
            SetCellInternal(side, cellIndex, new BoardCell());

            if (log) Debug.Log($"[Effects] ClearCell: ({side},{cellIndex})");
        }

        private void ClearCellInternal(int side, int cellIndex)
        {
            // Unlike the IGameContext ClearCell, this version has no authority check and no log.
            // It is used by the effect completion handlers.
            if (cellIndex < 0 || cellIndex >= CellCount) return;
            SetCellInternal(side, cellIndex, new BoardCell());
        }

        public int GetUnitHp(int side, int cellIndex)
        {
            // Empty cells report 0 for hp here, and the same applies to atk and unit type below.
            if (!this.IsOccupied(side, cellIndex)) return 0;
            return GetCellInternal(side, cellIndex).hp;
        }

        public int GetUnitAtk(int side, int cellIndex)
        {
            if (!this.IsOccupied(side, cellIndex)) return 0;
            return GetCellInternal(side, cellIndex).atk;
        }

        public int GetUnitType(int side, int cellIndex)
        {
            if (!this.IsOccupied(side, cellIndex)) return 0;
            return GetCellInternal(side, cellIndex).unitType;
        }

        int CardEffectExecutor.IGameContext.GetUnitMaxHp(int unitType)
        {
            // An invalid unit type gives 0 instead of a content lookup.
            if (!UnitContent.IsValid(unitType)) return 0;
            return UnitContent.GetMaxHp(unitType);
        }

        int CardEffectExecutor.IGameContext.GetUnitCount(int side)
        {
            int count = 0;
            // Counts the occupied cells of one side across all CellCount cells.
            for (int i = 0; i < CellCount; i++)
            {
                if (this.IsOccupied(side, i))
                    count++;
            }
            return count;
        }

        public void DealDamage(int side, int cellIndex, int damage)
        {
            if (!HasStateAuthority) return;
            if (!this.IsOccupied(side, cellIndex)) return;

            var cell = GetCellInternal(side, cellIndex);
            // HP is floored at 0; for example, hp 3 taking 5 damage gives 0. The unit stays in the
            // cell, since this method does not clear it.
            int newHp = Mathf.Max(0, cell.hp - damage);
            cell.hp = (byte)newHp;
            SetCellInternal(side, cellIndex, cell);

            if (log) Debug.Log($"[Effects] Damage: ({side},{cellIndex}) -{damage} hp={newHp}");
        }

        public void Heal(int side, int cellIndex, int amount)
        {
            if (!HasStateAuthority) return;
            if (!this.IsOccupied(side, cellIndex)) return;

            var cell = GetCellInternal(side, cellIndex);
            // The cap comes from UnitContent for the unit type, not from the cell's stored maxHp.
            // For example, hp 4 with max 6 healed by 5 becomes 6.
            int maxHp = UnitContent.GetMaxHp(cell.unitType);
            int newHp = Mathf.Min(maxHp, cell.hp + amount);
            cell.hp = (byte)newHp;
            SetCellInternal(side, cellIndex, cell);

            if (log) Debug.Log($"[Effects] Heal: ({side},{cellIndex}) +{amount} hp={newHp}");
        }

        public void BuffAtk(int side, int cellIndex, int amount)
        {
            if (!HasStateAuthority) return;
            if (!this.IsOccupied(side, cellIndex)) return;

            var cell = GetCellInternal(side, cellIndex);
            // A negative amount lowers attack, floored at 0; for example, atk 2 with -3 becomes 0.
            cell.atk = (byte)Mathf.Max(0, cell.atk + amount);
            SetCellInternal(side, cellIndex, cell);

            if (log) Debug.Log($"[Effects] BuffAtk: ({side},{cellIndex}) +{amount} atk={cell.atk}");
        }
    }
}
