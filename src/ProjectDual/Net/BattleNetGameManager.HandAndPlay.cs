/*
 * Runs on both the state authority and clients of the networked battle, covering board edits
 * (bounce, transform), row-based combat resolution, card play, the per-side hand with its private
 * sync, and deck-list editing. A card play starts with RequestPlayCardWithPlay on the client, goes
 * by RPC to the state authority, and is turned into a caster side. PlayCardInternal then validates
 * it, spends energy, consumes the hand slot, pushes a private hand sync and queues the effects;
 * the AI enters there directly as side 1. Hand syncs are serialized per side and decoded into
 * _lastHand. The decoded hand goes to BattleStateManager, or is parked as pending until
 * TryApplyPendingHandSync can deliver it.
 */
using Fusion;
using Fusion.Sockets;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ProjectDual;
using ProjectDual.Cards;
using ProjectDual.Units;
using ProjectDual.UI;
using UnityEngine;

namespace ProjectDual.Net
{
    public partial class BattleNetGameManager
    {
        /// <summary>
        /// Returns -1 when the cell is empty; otherwise returns the unit's card id as a number,
        /// even when the hand is full and the card is dropped. The card goes into the lowest empty
        /// hand slot, and the networked hand count is recounted only on the state authority.
        /// </summary>
        public int BounceUnitToHand(int side, int index)
        {
            var cell = GetCellInternal(side, index);
            if (!IsOccupied(cell)) return -1;
            ushort unitType = cell.unitType;
            CardId cardId = CardContent.GetCardIdByUnitType(unitType);
            // The cell is cleared before the hand is checked, so the unit always leaves the board,
            // whether or not its card finds a slot.
            SetCellInternal(side, index, default);
            if (cardId != CardId.None)
            {
                int emptySlot = FindFirstEmptyHandSlot(side);
                if (emptySlot >= 0)
                {
                    SetHandId(side, emptySlot, cardId);
                    UpdateHandCountIfAuthority(side);
                    if (log) Debug.Log($"[Board] BounceUnitToHand: card added to hand slot={emptySlot}");
                }
                else
                {
                    if (log) Debug.Log($"[Board] BounceUnitToHand: hand full, card lost");
                }
            }
            if (log) Debug.Log($"[Board] BounceUnitToHand: ({side},{index}) type={unitType} cardId={cardId}");
            return (ushort)cardId;
        }

        /// <summary>
        /// Same as BounceUnitToHand but discards the returned card id.
        /// </summary>
        public void BounceUnit(int side, int cellIndex)
        {
            BounceUnitToHand(side, cellIndex);
        }

        /// <summary>
        /// Replaces the unit with a fresh cell built by MakeUnit for the new type. Only the owner
        /// is carried over from the old cell; an empty cell is left untouched.
        /// </summary>
        public void TransformUnit(int side, int index, int newUnitType)
        {
            var cell = GetCellInternal(side, index);
            if (!IsOccupied(cell)) return;

            var newCell = MakeUnit(cell.owner, (ushort)newUnitType);
            // Clears the JustSummoned bit the new cell may carry, so the transformed unit is not
            // treated as newly summoned. The unchecked cast is needed because ~ on the flag yields
            // a negative int.
            newCell.flags &= unchecked((byte)~CellFlags.JustSummoned);
            SetCellInternal(side, index, newCell);

            if (log) Debug.Log($"[Board] TransformUnit: ({side},{index}) -> type={newUnitType}");
        }

        /// <summary>
        /// Row-major indexing: with BoardCols of 4, row 1 col 2 gives 6, and ToRow/ToCol turn 6
        /// back into row 1, col 2.
        /// </summary>
        private static int ToIndex(int row, int col) => row * BoardCols + col;
        public static int ToRow(int index) => index / BoardCols;
        public static int ToCol(int index) => index % BoardCols;

        /// <summary>
        /// Only the state authority resolves combat, and only with both players seated. Each
        /// attacking unit adds its atk to the frontmost enemy unit in its own row. If that row is
        /// empty, the damage goes to the single cross target, and only when the enemy has no units
        /// at all does it hit the base. All targets are picked before any damage lands, so damage
        /// on one unit sums and overkill is never redirected.
        /// </summary>
        private void ResolveCombat_RowCol(int attackerSide)
        {
            if (!HasStateAuthority) return;
            if (Player0 == PlayerRef.None || Player1 == PlayerRef.None) return;

            // Any out-of-range attacker side is forced to 0 or 1, so the defender is always the
            // other side.
            attackerSide = Mathf.Clamp(attackerSide, 0, 1);
            int defenderSide = 1 - attackerSide;
            int[] dmgToCell = new int[BattleNetGameManager.CellCount];
            int baseDmg = 0;
            int kills = 0;
            int totalDmgToUnits = 0;

            bool enemyHasUnit = HasAnyUnitInternal(defenderSide);
            // cross is -1 only when the enemy board is empty, so whenever enemyHasUnit holds it is
            // a valid fallback index.
            int cross = enemyHasUnit ? FindFrontTargetAnyCellByFront(defenderSide) : -1;

            for (int r = 0; r < BoardRows; r++)
            {
                int rowTarget = FindFrontTargetInRow(defenderSide, r);
                foreach (int a in EnumerateRowFrontToBack(attackerSide, r))
                {
                    var cell = GetCellInternal(attackerSide, a);
                    if (!IsOccupied(cell)) continue;

                    int target = rowTarget;
                    if (target < 0 && enemyHasUnit) target = cross;

                    // Example: two attackers with atk 2 and 3 in a row with no enemy unit, while
                    // the enemy has a unit elsewhere: both add to cross, giving it 5; with the
                    // enemy board empty, baseDmg grows by 5 instead.
                    if (target < 0) baseDmg += cell.atk;
                    else dmgToCell[target] += cell.atk;
                }
            }

            for (int i = 0; i < BattleNetGameManager.CellCount; i++)
            {
                if (dmgToCell[i] <= 0) continue;
                var defCell = GetCellInternal(defenderSide, i);
                if (!IsOccupied(defCell)) continue;

                int before = defCell.hp;
                // Only damage up to the unit's current hp counts, so 5 damage on a unit with 3 hp
                // adds 3 here and adds one kill.
                totalDmgToUnits += Mathf.Min(dmgToCell[i], before);
                int after = before - dmgToCell[i];
                if (after <= 0) { kills++; SetCellInternal(defenderSide, i, default); }
                else { defCell.hp = (byte)after; SetCellInternal(defenderSide, i, defCell); }
            }

            if (baseDmg > 0)
            {
                // Base HP is floored at 0 and never goes negative.
                if (defenderSide == 0) BaseHP0 = Mathf.Max(0, BaseHP0 - baseDmg);
                else BaseHP1 = Mathf.Max(0, BaseHP1 - baseDmg);
            }

            // The summary values are kept for later reads; they are overwritten on every
            // resolution.
            LastCombatAttackerSide = attackerSide;
            LastCombatBaseDmg = baseDmg;
            LastCombatKills = kills;
            LastCombatTotalDmgToUnits = totalDmgToUnits;

            if (log)
                Debug.Log($"[Combat] attackerSide={attackerSide} dmgApplied + baseDmg={baseDmg} | BaseHP0={BaseHP0} BaseHP1={BaseHP1}");
        }

        private bool HasAnyUnitInternal(int side)
        {
            for (int i = 0; i < BattleNetGameManager.CellCount; i++)
                if (IsOccupied(GetCellInternal(side, i))) return true;
            return false;
        }

        /// <summary>
        /// Side 0 faces from column 3 downward and from row 2 downward; side 1 faces from column 0
        /// and row 0 upward. The bounds checks in the scans skip any computed position outside the
        /// board.
        /// </summary>
        private static int FrontCol(int side) => (side == 0) ? 3 : 0;
        private static int StepFromFrontCol(int side) => (side == 0) ? -1 : +1;
        private static int FrontRow(int side) => (side == 0) ? 2 : 0;
        private static int StepFromFront(int side) => (side == 0) ? -1 : +1;

        /// <summary>
        /// Yields cell indices lazily, from the side's front column toward its back.
        /// </summary>
        private System.Collections.Generic.IEnumerable<int> EnumerateRowFrontToBack(int side, int row)
        {
            int start = FrontCol(side);
            int step = StepFromFrontCol(side);
            for (int k = 0; k < BoardCols; k++)
            {
                int col = start + step * k;
                if (col < 0 || col >= BoardCols) continue;
                yield return ToIndex(row, col);
            }
        }

        /// <summary>
        /// Yields the cell indices of one column, from the side's front row toward its back.
        /// </summary>
        private System.Collections.Generic.IEnumerable<int> EnumerateColumnFrontToBack(int side, int col)
        {
            int start = FrontRow(side);
            int step = StepFromFront(side);
            for (int k = 0; k < BoardRows; k++)
            {
                int row = start + step * k;
                if (row < 0 || row >= BoardRows) continue;
                yield return ToIndex(row, col);
            }
        }

        /// <summary>
        /// Returns the first occupied cell met from the front of the row, or -1 if the row is
        /// empty.
        /// </summary>
        private int FindFrontTargetInRow(int side, int row)
        {
            int start = FrontCol(side);
            int step = StepFromFrontCol(side);
            for (int k = 0; k < BoardCols; k++)
            {
                int col = start + step * k;
                if (col < 0 || col >= BoardCols) continue;
                int idx = ToIndex(row, col);
                if (IsOccupied(GetCellInternal(side, idx))) return idx;
            }
            return -1;
        }

        /// <summary>
        /// Same scan along a column, from the given side's front row; -1 when the column is empty.
        /// </summary>
        private int FindFrontTargetInColumn(int enemySide, int col)
        {
            int start = FrontRow(enemySide);
            int step = StepFromFront(enemySide);
            for (int k = 0; k < BoardRows; k++)
            {
                int row = start + step * k;
                if (row < 0 || row >= BoardRows) continue;
                int idx = ToIndex(row, col);
                if (IsOccupied(GetCellInternal(enemySide, idx))) return idx;
            }
            return -1;
        }

        /// <summary>
        /// Scans columns front to back and, within each column, rows from 0 upward. When several
        /// units share the frontmost occupied column, the lowest row wins.
        /// </summary>
        private int FindFrontTargetAnyCellByFront(int side)
        {
            int start = FrontCol(side);
            int step = StepFromFrontCol(side);
            for (int k = 0; k < BoardCols; k++)
            {
                int col = start + step * k;
                if (col < 0 || col >= BoardCols) continue;
                for (int row = 0; row < BoardRows; row++)
                {
                    int idx = ToIndex(row, col);
                    if (IsOccupied(GetCellInternal(side, idx))) return idx;
                }
            }
            return -1;
        }

        /// <summary>
        /// Any side other than 0 reads side 1's count.
        /// </summary>
        public int GetHandCount(int side) => (side == 0) ? HandCount0 : HandCount1;

        /// <summary>
        /// Counts non-None slots instead of assuming the cards sit packed at the start, so gaps are
        /// handled. Clients return without changes.
        /// </summary>
        private void UpdateHandCountIfAuthority(int side)
        {
            if (!HasStateAuthority) return;
            side = ClampSide(side);
            int count = 0;
            for (int i = 0; i < BattleNetGameManager.MaxHandSize; i++)
            {
                if (GetHandId(side, i) != CardId.None) count++;
            }
            if (side == 0) HandCount0 = count;
            else HandCount1 = count;
        }

        public event Action<byte, byte, ushort> CardPlayedFx;
        public event Action<byte, byte, byte, byte> DrawHandFx;
        public event Action<byte, ushort> OverflowFx;

        /// <summary>
        /// Client-side pre-checks matching the server's, to avoid sending doomed RPCs. When no
        /// active player is set, any player may request; the authority checks everything again.
        /// </summary>
        public void RequestPlayCardWithPlay(ushort cardId, byte summonIndex, byte handIndex, byte playTargetSide, byte playTargetIndex)
        {
            if (!Object || Runner == null) return;
            if (CurrentPhase != GamePhase.Playing)
            {
                if (log) Debug.LogWarning($"[Card] Play rejected: Phase={CurrentPhase} (not Playing)");
                return;
            }
            if (ActivePlayer != PlayerRef.None && Runner.LocalPlayer != ActivePlayer) return;
            if (IsResolving)
            {
                if (log) Debug.LogWarning($"[Card] Play play rejected during resolve");
                return;
            }
            RPC_PlayCardWithPlay(cardId, summonIndex, handIndex, playTargetSide, playTargetIndex);
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        private void RPC_PlayCardWithPlay(ushort cardId, byte summonIndex, byte handIndex, byte playTargetSide, byte playTargetIndex, RpcInfo info = default)
        {
            if (!HasStateAuthority) return;
            if (Runner == null) return;

            // When Source is None, the call is treated as coming from the local player.
            PlayerRef src = info.Source;
            if (src == PlayerRef.None && Runner != null) src = Runner.LocalPlayer;
            if (ActivePlayer != PlayerRef.None && src != ActivePlayer) return;
            int casterSide = GetSideOfPlayer(src);
            // A sender that holds no seat gets a negative side, and the request is dropped.
            if (casterSide < 0) return;

            PlayCardInternal(casterSide, cardId, summonIndex, handIndex, playTargetSide, playTargetIndex);
        }

        /// <summary>
        /// Plays as side 1 without the active-player check the RPC path applies.
        /// </summary>
        private void PlayCardForAI(ushort cardId, byte summonIndex, byte handIndex, byte playTargetSide, byte playTargetIndex)
        {
            if (!HasStateAuthority) return;
            PlayCardInternal(1, cardId, summonIndex, handIndex, playTargetSide, playTargetIndex);
        }

        /// <summary>
        /// Checks run in a fixed order: match, resolve state, phase, card definition, hand slot,
        /// energy. For summons nothing is spent until every check passes. For spells, energy and
        /// the card are spent before the target is validated, so a fizzled spell still costs both.
        /// </summary>
        private void PlayCardInternal(int casterSide, ushort cardId, byte summonIndex, byte handIndex, byte playTargetSide, byte playTargetIndex)
        {
            if (MatchEnded) return;
            if (IsResolving) return;

            if (CurrentPhase != GamePhase.Playing)
            {
                if (log) Debug.LogWarning($"[Card] PlayCard rejected: Phase={CurrentPhase} (not Playing)");
                return;
            }

            CardId card = (CardId)cardId;

            if (!CardContent.TryGet(card, out var def))
            {
                if (log) Debug.LogWarning($"[Card] Unknown card id={cardId}");
                return;
            }

            if (casterSide < 0) return;

            int effectiveHandIndex = handIndex;
            // Once decks are running, a stale hand index is corrected to the first slot that holds
            // this card. Example: the client sends slot 2 but the card now sits in slot 0, so slot
            // 0 is used. If no slot holds the card, the play is rejected.
            if (_deckInited && GetHandId(casterSide, handIndex) != card)
            {
                effectiveHandIndex = -1;
                for (int i = 0; i < BattleNetGameManager.MaxHandSize; i++)
                {
                    if (GetHandId(casterSide, i) == card)
                    {
                        effectiveHandIndex = i;
                        break;
                    }
                }
                if (effectiveHandIndex < 0)
                {
                    if (log) Debug.LogWarning($"[Card] Card {card} not found in hand (desync)");
                    return;
                }
                if (log) Debug.Log($"[Card] Hand index corrected: {handIndex} → {effectiveHandIndex} (cardId={card})");
            }

            int energy = GetEnergy(casterSide);
            if (energy < def.cost)
            {
                if (log) Debug.LogWarning($"[Card] Not enough energy");
                return;
            }

            // A non-summon card is accepted only with summonIndex 255, the "no summon cell" value;
            // sending a summon cell with it rejects the play.
            if (!def.IsSummonCard)
            {
                if (summonIndex == 255)
                {
                    SetEnergy(casterSide, energy - def.cost);
                    if (_deckInited)
                    {
                        ConsumeAndReplace(casterSide, effectiveHandIndex, card);
                        SendHandSyncPrivateToSideIfAuthority(casterSide);
                    }
                    
                    // The play effect is broadcast before target validation, so a fizzled spell
                    // still shows as played.
                    RPC_PlayCardFx((byte)casterSide, (byte)effectiveHandIndex, cardId);
                    
                    var filter = def.GetTargetFilter();
                    if (filter != TargetFilter.None)
                    {
                        if (!IsValidSpellTargetOnServer(casterSide, playTargetSide, playTargetIndex, filter))
                        {
                            if (log) Debug.Log($"[Card] ★ Spell FIZZLED: {def.name} - target ({playTargetSide},{playTargetIndex}) invalid for filter={filter}");

                            RPC_SpellFizzle((byte)casterSide, cardId);
                            return;
                        }
                    }

                    if (log) Debug.Log($"[Card] PlaySpell: {def.name} target=({playTargetSide},{playTargetIndex})");
                    ExecuteSpellViaQueue(cardId, casterSide, playTargetSide, playTargetIndex);
                    return;
                }
                else
                {
                    if (log) Debug.LogWarning($"[Card] Not a summon card: {def.name}");
                    return;
                }
            }

            // Summon path: the card must map to a valid unit type, and the chosen cell must be
            // inside the board and empty on the caster's own side.
            int unitType = def.SummonUnitType;
            if (!UnitContent.IsValid(unitType))
            {
                if (log) Debug.LogWarning($"[Card] Invalid unitType={unitType}");
                return;
            }

            if (summonIndex >= BattleNetGameManager.CellCount || IsOccupied(casterSide, summonIndex))
            {
                if (log) Debug.LogWarning($"[Card] Invalid summon index or occupied");
                return;
            }

            byte actualPlaySide = playTargetSide;
            int actualPlayIndex = playTargetIndex;

            // A play target of 255 means no target.
            if (actualPlayIndex != 255 && actualPlayIndex < BattleNetGameManager.CellCount)
            {
                // Only the unit's first Select play effect is inspected. If its filter is one of
                // the five listed cell filters, the target is kept even on an empty cell;
                // otherwise an empty target cell turns the Play effect off by setting the index to
                // 255.
                bool playTargetEmpty = true;
                if (UnitContent.TryGetDef(unitType, out var unitDef))
                {
                    foreach (var eff in unitDef.GetPlayEffects())
                    {
                        if (eff.targetingMode == TargetingMode.Select)
                        {
                            if (eff.targetFilter == TargetFilter.EnemyCell ||
                                eff.targetFilter == TargetFilter.AllyCell ||
                                eff.targetFilter == TargetFilter.AnyCell ||
                                eff.targetFilter == TargetFilter.EnemyEmpty ||
                                eff.targetFilter == TargetFilter.AllyEmpty)
                            {
                                playTargetEmpty = false;
                            }
                            break;
                        }
                    }
                }
                if (playTargetEmpty && !IsOccupied(actualPlaySide, actualPlayIndex))
                {
                    if (log) Debug.Log($"[Card] Play target empty at ({actualPlaySide},{actualPlayIndex}), skipping Play");
                    actualPlayIndex = 255;
                }
            }

            // Energy is spent only here, after every summon check has passed.
            SetEnergy(casterSide, energy - def.cost);

            if (_deckInited)
            {
                // Summons use ConsumeWithoutDiscard, while spells use ConsumeAndReplace above; the
                // private sync follows each, so the owner's client sees the new hand.
                ConsumeWithoutDiscard(casterSide, effectiveHandIndex);
                SendHandSyncPrivateToSideIfAuthority(casterSide);
            }

            RPC_PlayCardFx((byte)casterSide, (byte)effectiveHandIndex, cardId);

            if (log) Debug.Log($"[Card] PlayCardWithPlay: {def.name} summon={summonIndex} " +
                $"PlayTarget=({actualPlaySide},{actualPlayIndex})");

            PlayCardViaQueue(def, casterSide, summonIndex, actualPlaySide, actualPlayIndex);
        }

        /// <summary>
        /// Sends at most one queued request per call, and only while nothing is resolving, so plays
        /// are paced across calls.
        /// </summary>
        private void ProcessCardPlayQueue()
        {
            if (Runner == null) return;
            if (IsResolving) return;
            if (_playQueue.Count == 0) return;

            var req = _playQueue.Dequeue();
            RPC_PlayCard(req.cardId, req.targetIndex, req.handIndex);
        }

        /// <summary>
        /// Payload layout: byte 0 is the message tag, byte 1 the side, then each hand slot as a
        /// little-endian ushort from offset 2; id 258 is written as 2 then 1. A host that owns the
        /// side decodes it directly; a remote owner receives it as reliable data keyed by tag and
        /// side.
        /// </summary>
        private void SendHandSyncPrivateToSideIfAuthority(int side)
        {
            if (!HasStateAuthority || Runner == null) return;
            side = ClampSide(side);
            PlayerRef target = (side == 0) ? Player0 : Player1;

            if (target == PlayerRef.None)
            {
                if (log) Debug.LogWarning($"[SendHandSyncPrivate] Player for side={side} is None, skipping");
                return;
            }

            var payload = new byte[BattleNetGameManager.ReliableHandMsgSize];
            payload[0] = ReliableMsg_HandSyncPrivate;
            payload[1] = (byte)side;
            for (int i = 0; i < BattleNetGameManager.MaxHandSize; i++)
            {
                ushort id = (ushort)GetHandId(side, i);
                payload[2 + i * 2] = (byte)(id & 0xFF);
                payload[2 + i * 2 + 1] = (byte)((id >> 8) & 0xFF);
            }

            if (target == Runner.LocalPlayer)
            {
                ReceiveHandSyncPrivate((byte)side, payload, 2);
            }
            else
            {
                var key = ReliableKey.FromInts(ReliableMsg_HandSyncPrivate, side, 0, 0);
                Runner.SendReliableDataToPlayer(target, key, payload);
                UpdateHandCountIfAuthority(side);
                if (log) Debug.Log($"[SendHandSyncPrivate] Sent to {target} (side={side})");
            }
        }

        /// <summary>
        /// Decodes the payload from srcOffset using the layout SendHandSyncPrivateToSideIfAuthority
        /// writes, and stores the raw ids in _lastHand before deciding where the hand goes. With no
        /// LocalPlayerState yet, the hand is parked as pending. If the local side is unknown, the
        /// received side is adopted. The hand is applied only when the sides match.
        /// </summary>
        private void ReceiveHandSyncPrivate(byte side, byte[] src, int srcOffset)
        {
            int s = Mathf.Clamp(side, 0, 1);
            _hasLastHand[s] = true;

            var sb = new StringBuilder();
            var recvCards = new CardId[MaxHandSize];
            for (int i = 0; i < BattleNetGameManager.MaxHandSize; i++)
            {
                ushort id = (ushort)(src[srcOffset + i * 2] | (src[srcOffset + i * 2 + 1] << 8));
                _lastHand[s, i] = id;
                recvCards[i] = (CardId)id;
                if (id != 0) sb.Append($"{(CardId)id}({id}), ");
            }
            if (log) Debug.Log($"[ReceiveHandSync] side={s}, cards=[{sb}]");

            var localPS = LocalPlayerState.Instance;
            if (localPS == null)
            {
                _pendingHandCards = recvCards;
                _pendingHandSide = s;
                if (log) Debug.LogWarning($"[ReceiveHandSync] LocalPlayerState NULL → saved pending (side={s})");
                return;
            }

            if (log) Debug.Log($"[ReceiveHandSync] LocalPlayerState.MySide={localPS.MySide}, received side={s}");

            if (localPS.MySide < 0)
            {
                localPS.ConfirmSide(s);
                if (log) Debug.Log($"[ReceiveHandSync] ConfirmSide({s}) called");
            }

            if (localPS.MySide == s)
            {
                ApplyHandToStateManager(recvCards, s);
            }
            else
            {
                if (log) Debug.LogWarning($"[ReceiveHandSync] MySide({localPS.MySide}) != received side({s}), NOT updating hand!");
            }
        }

        /// <summary>
        /// Clears the pending hand once BattleStateManager takes it; otherwise keeps the hand as
        /// pending for TryApplyPendingHandSync.
        /// </summary>
        private void ApplyHandToStateManager(CardId[] handCards, int side)
        {
            var bsm = BattleStateManager.Instance;
            if (bsm != null)
            {
                bsm.SetHand(handCards);
                _pendingHandCards = null;
                _pendingHandSide = -1;
                if (log) Debug.Log($"[ReceiveHandSync] BattleStateManager.SetHand(CardId[]) called directly");
            }
            else
            {
                _pendingHandCards = handCards;
                _pendingHandSide = side;
                if (log) Debug.LogWarning($"[ReceiveHandSync] BattleStateManager NULL → saved pending (side={side})");
            }
        }

        /// <summary>
        /// Returns true only when the pending hand was delivered. On false the pending data stays,
        /// so callers can retry later, for example once the scene objects exist.
        /// </summary>
        public bool TryApplyPendingHandSync()
        {
            if (_pendingHandCards == null || _pendingHandSide < 0) return false;

            var localPS = LocalPlayerState.Instance;
            if (localPS == null) return false;

            if (localPS.MySide < 0)
            {
                localPS.ConfirmSide(_pendingHandSide);
                if (log) Debug.Log($"[PendingHandSync] ConfirmSide({_pendingHandSide}) called");
            }

            if (localPS.MySide == _pendingHandSide)
            {
                var bsm = BattleStateManager.Instance;
                if (bsm == null) return false;
                bsm.SetHand(_pendingHandCards);
                if (log) Debug.Log($"[PendingHandSync] ★ Applied pending hand sync (side={_pendingHandSide})");
                _pendingHandCards = null;
                _pendingHandSide = -1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// ClampSide maps 0 and below to 0 and anything above to 1, so -1 becomes 0 and 5 becomes
        /// 1. ClampHandIndex pins indices to [0, MaxHandSize-1], so out-of-range hand accesses hit
        /// the edge slot.
        /// </summary>
        private int ClampSide(int side) => (side <= 0) ? 0 : 1;
        private int ClampHandIndex(int i) => Mathf.Clamp(i, 0, BattleNetGameManager.MaxHandSize - 1);

        private CardId GetHandId(int side, int i)
        {
            side = ClampSide(side);
            i = ClampHandIndex(i);
            return _hand[side, i];
        }

        private void SetHandId(int side, int i, CardId id)
        {
            side = ClampSide(side);
            i = ClampHandIndex(i);
            _hand[side, i] = id;
        }

        /// <summary>
        /// Reads only slots 0 to 2, whatever MaxHandSize is.
        /// </summary>
        private void SnapshotHand(int side, out ushort c0, out ushort c1, out ushort c2)
        {
            side = ClampSide(side);
            c0 = (ushort)GetHandId(side, 0);
            c1 = (ushort)GetHandId(side, 1);
            c2 = (ushort)GetHandId(side, 2);
        }

        /// <summary>
        /// Returns false until a hand sync for this side has arrived, or when dst is null. Up to
        /// MaxHandSize ids are copied, and any extra dst entries are set to None.
        /// </summary>
        public bool CopyLastHandTo(int side, CardId[] dst)
        {
            side = ClampSide(side);
            if (!_hasLastHand[side] || dst == null) return false;
            int n = Mathf.Min(dst.Length, BattleNetGameManager.MaxHandSize);
            for (int i = 0; i < n; i++) dst[i] = (CardId)_lastHand[side, i];
            for (int i = n; i < dst.Length; i++) dst[i] = CardId.None;
            return true;
        }

        /// <summary>
        /// Returns the lowest None slot, or -1 when every slot is filled.
        /// </summary>
        private int FindFirstEmptyHandSlot(int side)
        {
            side = ClampSide(side);
            for (int i = 0; i < BattleNetGameManager.MaxHandSize; i++)
                if (GetHandId(side, i) == CardId.None) return i;
            return -1;
        }

        /// <summary>
        /// Shifts cards left while keeping their order, then clears the tail; A, None, B becomes A,
        /// B, None.
        /// </summary>
        private void CompactHandLeft(int side)
        {
            side = ClampSide(side);
            int w = 0;
            for (int r = 0; r < BattleNetGameManager.MaxHandSize; r++)
            {
                var id = GetHandId(side, r);
                if (id == CardId.None) continue;
                if (w != r) SetHandId(side, w, id);
                w++;
            }
            for (int i = w; i < BattleNetGameManager.MaxHandSize; i++)
                if (GetHandId(side, i) != CardId.None) SetHandId(side, i, CardId.None);
        }

        private int CountHandCards(int side)
        {
            side = ClampSide(side);
            int c = 0;
            for (int i = 0; i < BattleNetGameManager.MaxHandSize; i++)
                if (GetHandId(side, i) != CardId.None) c++;
            return c;
        }

        private int GetDeckLimitClamped()
        {
            // In speed mode the deck size is SpeedModeConfig.DeckSize. Otherwise it is maxDeckSize, but
            // at least 1.
            if (MatchContext.IsSpeedMode) return SpeedModeConfig.DeckSize;
            return Mathf.Max(1, maxDeckSize);
        }

        public int GetDeckMax() => GetDeckLimitClamped();
        /// <summary>
        /// Returns 0 when startingDeck is null, unlike GetDeckCount below.
        /// </summary>
        public int GetDeckListCount() => startingDeck?.Count ?? 0;

        /// <summary>
        /// Side 0 always edits startingDeck, and side 1 does too when mirrorDeckToOpponent is set.
        /// Changes to either side then alter the same list.
        /// </summary>
        private List<CardId> GetDeckListForSide(int side)
        {
            side = ClampSide(side);
            if (side == 0) return startingDeck;
            if (mirrorDeckToOpponent) return startingDeck;
            return opponentStartingDeck;
        }

        public int GetDeckCountForSide(int side) => GetDeckListForSide(side).Count;
        /// <summary>
        /// Complete means exactly the limit, not at least it.
        /// </summary>
        public bool IsDeckBuildCompleteForSide(int side) => GetDeckCountForSide(side) == GetDeckLimitClamped();

        public int GetDeckCount() => startingDeck.Count;
        public bool IsDeckBuildComplete() => startingDeck.Count == GetDeckLimitClamped();

        public bool TryAddCardToDeckList(CardId id) => TryAddCardToDeckListForSide(0, id);
        public bool TryRemoveCardFromDeckList(CardId id) => TryRemoveCardFromDeckListForSide(0, id);

        /// <summary>
        /// Rejects None and any add that would exceed the limit; duplicates are allowed.
        /// </summary>
        public bool TryAddCardToDeckListForSide(int side, CardId id)
        {
            if (id == CardId.None) return false;

            var deckList = GetDeckListForSide(side);
            int max = GetDeckLimitClamped();
            if (deckList.Count >= max) return false;

            deckList.Add(id);
            return true;
        }

        /// <summary>
        /// List.Remove drops only the first matching copy.
        /// </summary>
        public bool TryRemoveCardFromDeckListForSide(int side, CardId id)
        {
            return GetDeckListForSide(side).Remove(id);
        }

        /// <summary>
        /// Both decks must hold exactly the required count; with mirroring, both sides read the
        /// same list.
        /// </summary>
        public bool AreDecksValidForMatch()
        {
            int required = GetDeckLimitClamped();
            return GetDeckListForSide(0).Count == required && GetDeckListForSide(1).Count == required;
        }

        private void EnsureDeckWithinLimit() => EnsureDeckWithinLimitForSide(0);

        /// <summary>
        /// Keeps the first max entries and drops the rest.
        /// </summary>
        private void EnsureDeckWithinLimitForSide(int side)
        {
            var deckList = GetDeckListForSide(side);
            int max = GetDeckLimitClamped();
            if (deckList.Count <= max) return;
            deckList.RemoveRange(max, deckList.Count - max);
        }

        /// <summary>
        /// Tick (or Environment.TickCount without a runner) XOR side*1237 XOR salt. At tick 100,
        /// side 0 gives 100 and side 1 gives 1201, so the two sides differ within a tick.
        /// </summary>
        private int MakeSeed(int side, int salt = 0)
        {
            return ((Runner != null) ? (int)Runner.Tick : Environment.TickCount) ^ (side * 1237) ^ salt;
        }

        /// <summary>
        /// A null array is created at exactly the needed size. Otherwise the length doubles until
        /// it fits, and Array.Resize keeps the existing elements; length 3 with 10 needed grows to
        /// 6, then 12.
        /// </summary>
        private static void EnsureCapacity(ref CardId[] arr, int needed)
        {
            if (needed <= 0) needed = 1;

            if (arr == null)
            {
                arr = new CardId[needed];
                return;
            }

            if (arr.Length >= needed) return;

            int newSize = arr.Length;
            if (newSize <= 0) newSize = 1;

            while (newSize < needed)
                newSize <<= 1;

            Array.Resize(ref arr, newSize);
        }

        private void EnsureRuntimeCapacityForSide(int side, int drawNeeded, int discardNeeded)
        {
            side = ClampSide(side);
            EnsureCapacity(ref _drawStack[side], drawNeeded);
            EnsureCapacity(ref _discardStack[side], discardNeeded);
        }

        /// <summary>
        /// Runs only when the option is on and the deck is empty. The deck is filled by cycling
        /// through DefaultHand3 until the limit: with cards A, B, C and a limit of 8 it becomes A B
        /// C A B C A B.
        /// </summary>
        private void BuildDefaultDeckIfNeededForSide(int side)
        {
            if (!buildDefaultDeckIfEmpty) return;

            var deckList = GetDeckListForSide(side);
            if (deckList.Count > 0) return;

            int max = GetDeckLimitClamped();
            var default3 = CardContent.DefaultHand3;

            if (default3 == null || default3.Length == 0)
            {
                Debug.LogWarning("[Deck] CardContent.DefaultHand3 is empty. Cannot auto-generate deck.");
                return;
            }

            deckList.Clear();

            while (deckList.Count < max)
            {
                for (int i = 0; i < default3.Length && deckList.Count < max; i++)
                    deckList.Add(default3[i]);
            }
        }
    }
}
