/*
 * Lets card effects change and query the battle on this networked manager: unit cells, base HP,
 * energy, hand, keywords, random cells and random unit types. Each method that changes state
 * returns at once unless this peer holds state authority, and visual events reach clients through
 * RPC calls. The second half searches, removes from and summons out of each side's draw and
 * discard stacks. These are per-side arrays with a live count, kept contiguous by shifting later
 * entries left on removal. Turn triggers put TurnStart or TurnEnd actions on the action queue when
 * it exists.
 */
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using ProjectDual.Cards;
using ProjectDual.Units;
using ProjectDual.ActionQueue;

namespace ProjectDual.Net
{
    public partial class BattleNetGameManager : NetworkBehaviour, IActionQueueContext, INetworkRunnerCallbacks, CardEffectExecutor.IGameContext
    {
        // ════════════════════════════════════════════════════════════════
        // IGameContext 구현 - 상태 변경 메서드
        // ════════════════════════════════════════════════════════════════

        #region 유닛 효과 (IGameContext 구현)

        public void BuffHp(int side, int cellIndex, int amount)
        {
            // Only the state-authority peer writes board state; on any other peer the call does
            // nothing.
            if (!HasStateAuthority) return;
            if (!this.IsOccupied(side, cellIndex)) return;

            BoardCell cell = GetCellInternal(side, cellIndex);
            // The sum is floored at 1, so a negative buff never kills: hp 3 with amount -5 gives
            // max(1, -2) = 1.
            cell.hp = (byte)Mathf.Max(1, cell.hp + amount);
            // Like every change in this file, the edited cell only takes effect once it is written
            // back through SetCellInternal.
            SetCellInternal(side, cellIndex, cell);

            if (log)
                Debug.Log($"[Effects] BuffHp: ({side},{cellIndex}) +{amount} hp={cell.hp}");
        }

        public void KillUnit(int side, int cellIndex)
        {
            if (!HasStateAuthority) return;
            if (!this.IsOccupied(side, cellIndex)) return;

            if (log)
                Debug.Log($"[Effects] Kill: ({side},{cellIndex})");

            // No hp check is made; any occupied cell is cleared, and an empty cell returns
            // silently above.
            this.ClearCellInternal(side, cellIndex);
        }

        /// <summary>
        /// This is an explicit interface member, reachable only through the IGameContext reference.
        /// Unlike SpawnUnitDirect, it builds the cell with MakeUnit, does not clamp side and does
        /// not set the attacks-used entry.
        /// </summary>
        void CardEffectExecutor.IGameContext.SummonUnit(int side, int cellIndex, int unitType)
        {
            if (!HasStateAuthority) return;
            // The range check comes before the occupancy test so that GetCellInternal only sees
            // valid indices.
            if (cellIndex < 0 || cellIndex >= CellCount) return;
            if (!UnitContent.IsValid(unitType)) return;
            // An occupied target leaves the board as it is; the unit already there is never
            // replaced.
            if (IsOccupied(GetCellInternal(side, cellIndex))) return;

            BoardCell newCell = MakeUnit((byte)side, (ushort)unitType);
            SetCellInternal(side, cellIndex, newCell);

            if (log)
                Debug.Log($"[Effects] SummonUnit: type={unitType} at ({side},{cellIndex})");
        }

        #endregion

        #region 플레이어 효과 (IGameContext 구현)

        int CardEffectExecutor.IGameContext.GetBaseHp(int side)
        {
            // Any side other than 0 reads side 1, so side 5 or -1 returns BaseHP1. The setters
            // below split on side in the same way.
            return side == 0 ? BaseHP0 : BaseHP1;
        }

        void CardEffectExecutor.IGameContext.SetBaseHp(int side, int hp)
        {
            if (!HasStateAuthority) return;
            // Negative values are raised to 0. No upper cap applies here, whereas HealBase caps at
            // startingBaseHP.
            hp = Mathf.Max(0, hp);
            if (side == 0) BaseHP0 = hp;
            else BaseHP1 = hp;

            if (log)
                Debug.Log($"[Effects] SetBaseHp: side={side} hp={hp}");
        }

        int CardEffectExecutor.IGameContext.GetMaxBaseHp(int side)
        {
            // Both sides get the same value, the configured starting base HP.
            return startingBaseHP;
        }

        public void DamageBase(int side, int damage)
        {
            if (!HasStateAuthority) return;

            int current = side == 0 ? BaseHP0 : BaseHP1;
            // Floored at 0: a base at 5 taking 8 damage ends at 0.
            int newHp = Mathf.Max(0, current - damage);

            if (side == 0) BaseHP0 = newHp;
            else BaseHP1 = newHp;

            if (log)
                Debug.Log($"[Effects] DamageBase: side={side} -{damage}");
        }

        public void HealBase(int side, int amount)
        {
            if (!HasStateAuthority) return;

            int current = side == 0 ? BaseHP0 : BaseHP1;
            int maxHp = this.startingBaseHP;
            // Capped at the starting value: 28 + 5 with startingBaseHP 30 gives 30.
            int newHp = Mathf.Min(current + amount, maxHp);

            if (side == 0) BaseHP0 = newHp;
            else BaseHP1 = newHp;

            if (log)
                Debug.Log($"[Effects] HealBase: side={side} +{amount}");
        }

        void CardEffectExecutor.IGameContext.SetEnergy(int side, int energy)
        {
            if (!HasStateAuthority) return;
            // Clamped against the shared MaxEnergy, not against the per-side EnergyCap that
            // GetEnergyCap returns.
            energy = Mathf.Clamp(energy, 0, MaxEnergy);
            if (side == 0) Energy0 = energy;
            else Energy1 = energy;
        }

        int CardEffectExecutor.IGameContext.GetEnergyCap(int side)
        {
            return side == 0 ? EnergyCap0 : EnergyCap1;
        }

        public void GainEnergy(int side, int amount)
        {
            if (!HasStateAuthority) return;

            int current = this.GetEnergy(side);
            // The clamp also covers negative amounts: energy 2 gaining -5 becomes 0.
            int newEnergy = Mathf.Clamp(current + amount, 0, this.MaxEnergy);

            if (side == 0) Energy0 = newEnergy;
            else Energy1 = newEnergy;
        }

        public void SpendEnergy(int side, int amount)
        {
            if (!HasStateAuthority) return;
            // Zero or negative amounts are ignored, so this method can never add energy.
            if (amount <= 0) return;

            int current = this.GetEnergy(side);
            // Spending more than is held empties the pool, and no failure is reported: 3 - 5 gives
            // 0.
            int newEnergy = Mathf.Max(0, current - amount);

            if (side == 0) Energy0 = newEnergy;
            else Energy1 = newEnergy;

            if (log)
                Debug.Log($"[Effects] SpendEnergy: side={side} amount={amount}");
        }

        int CardEffectExecutor.IGameContext.DrawCards(int side, int count)
        {
            if (!HasStateAuthority) return 0;

            int drawn = 0;
            // A failed draw does not stop the loop but is not counted, so asking for 3 when only
            // one succeeds returns 1. A count of zero or less returns 0.
            for (int i = 0; i < count; i++)
            {
                if (TryDrawOneToEmptyHandSlotIfAuthority(side))
                    drawn++;
            }
            return drawn;
        }

        int CardEffectExecutor.IGameContext.GetHandCount(int side)
        {
            // This forwards to the class's own GetHandCount. The interface member does not call
            // itself, because an explicit member is not reachable by its simple name; the same
            // holds for the forwards below.
            return GetHandCount(side);
        }

        void CardEffectExecutor.IGameContext.SilenceUnit(int side, int cellIndex)
        {
            SilenceUnit(side, cellIndex);
        }

        void CardEffectExecutor.IGameContext.BounceUnit(int side, int cellIndex)
        {
            BounceUnit(side, cellIndex);
        }

        void CardEffectExecutor.IGameContext.TransformUnit(int side, int cellIndex, int newUnitType)
        {
            TransformUnit(side, cellIndex, newUnitType);
        }

        int CardEffectExecutor.IGameContext.GetUnitType(int side, int cellIndex)
        {
            // An empty cell returns 0, the same value GetRandomUnitType uses for "no match".
            if (!this.IsOccupied(side, cellIndex)) return 0;
            BoardCell cell = GetCellInternal(side, cellIndex);
            return cell.unitType;
        }

        void CardEffectExecutor.IGameContext.GrantKeyword(int side, int cellIndex, int keywordId)
        {
            if (!HasStateAuthority) return;
            if (cellIndex < 0 || cellIndex >= CellCount) return;
            if (!IsOccupied(side, cellIndex)) return;

            BoardCell cell = GetCellInternal(side, cellIndex);

            // Keyword ids map to flag bits: 1 (Charge) sets 8 and clears 2, 2 (Taunt) sets 4, 3
            // (Stealth) sets 1.
            switch (keywordId)
            {
                case 1: // Charge
                    cell.flags |= 8;        // HasCharge
                    // unchecked is needed because ~2 is the int -3, which does not fit in a byte.
                    // The cast gives 0xFD, which clears only the 2 bit.
                    cell.flags &= unchecked((byte)~2);  // Exhausted 제거
                    SetCellInternal(side, cellIndex, cell);

                    // KeyWord 획득 시 즉시 추가 공격 가능하도록
                    NetworkArray<byte> attacksArray = (side == 0) ? AttacksUsed0 : AttacksUsed1;
                    // The attacks-used entry is reset after the cell is stored, so a unit that
                    // already attacked this turn can attack again.
                    attacksArray.Set(cellIndex, 0);  // 0으로 설정하여 추가 공격 가능

                    if (log) Debug.Log($"[Effects] GrantKeyword: Charge at ({side},{cellIndex})");
                    break;
                case 2: // Taunt
                    cell.flags |= 4;        // HasTaunt
                    SetCellInternal(side, cellIndex, cell);
                    if (log) Debug.Log($"[Effects] GrantKeyword: Taunt at ({side},{cellIndex})");
                    break;
                case 3: // Stealth
                    cell.flags |= 1;        // HasStealth
                    SetCellInternal(side, cellIndex, cell);
                    if (log) Debug.Log($"[Effects] GrantKeyword: Stealth at ({side},{cellIndex})");
                    break;
                default:
                    // Unknown ids return before the RPC, so no effect is broadcast for them.
                    if (log) Debug.LogWarning($"[Effects] Unknown keywordId: {keywordId}");
                    return;
            }

            // 클라이언트 전체에 이펙트 전송
            RPC_GrantKeywordFx((byte)side, (byte)cellIndex, (byte)keywordId);
        }

        void CardEffectExecutor.IGameContext.FullHeal(int side, int cellIndex)
        {
            if (!HasStateAuthority) return;
            if (cellIndex < 0 || cellIndex >= CellCount) return;
            if (!IsOccupied(side, cellIndex)) return;

            BoardCell cell = GetCellInternal(side, cellIndex);
            int maxHp = UnitContent.GetMaxHp(cell.unitType);
            // Measured against the unit definition's max: hp 2 with max 5 gives healAmount 3.
            int healAmount = maxHp - cell.hp;

            // Units at or above max, for example after BuffHp, are left as they are, and no effect
            // is sent.
            if (healAmount <= 0) return;

            cell.hp = (byte)maxHp;
            SetCellInternal(side, cellIndex, cell);

            if (log)
                Debug.Log($"[Effects] FullHeal: ({side},{cellIndex}) +{healAmount} hp={maxHp}");

            // The heal amount sent to clients is capped at 255 to fit the byte parameter.
            RPC_FullHealFx((byte)side, (byte)cellIndex, (byte)Mathf.Min(healAmount, 255));
        }

        #endregion

        #region 타겟팅 헬퍼 (IGameContext 구현)

        int CardEffectExecutor.IGameContext.FindRandomEmptyCell(int side)
        {
            // Collects every empty index on the side and picks one uniformly with Unity's Random.
            // Unlike the deck searches, this pick is not seeded from the tick.
            List<int> emptyCells = new List<int>();

            for (int i = 0; i < CellCount; i++)
            {
                if (!this.IsOccupied(side, i))
                    emptyCells.Add(i);
            }

            // -1 means the side has no empty cell.
            if (emptyCells.Count == 0) return -1;
            return emptyCells[UnityEngine.Random.Range(0, emptyCells.Count)];
        }

        int CardEffectExecutor.IGameContext.FindRandomEmptyAdjacentCell(int side, int originCell)
        {
            if (originCell < 0 || originCell >= CellCount) return -1;

            // Indices are row-major: with BoardCols 3, index 7 is row 2, column 1.
            int r = originCell / BoardCols;
            int c = originCell % BoardCols;
            var candidates = new List<int>(4);

            // This local function skips coordinates off the grid, so an edge or corner cell yields
            // fewer than four candidates.
            void TryAddEmpty(int rr, int cc)
            {
                if (rr < 0 || rr >= BoardRows || cc < 0 || cc >= BoardCols) return;
                int adj = rr * BoardCols + cc;
                if (!this.IsOccupied(side, adj)) candidates.Add(adj);
            }

            // Only the four orthogonal neighbours are tried, in the order up, down, left, right;
            // diagonals are never considered.
            TryAddEmpty(r - 1, c);
            TryAddEmpty(r + 1, c);
            TryAddEmpty(r, c - 1);
            TryAddEmpty(r, c + 1);

            if (candidates.Count == 0) return -1;
            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        int CardEffectExecutor.IGameContext.GetRandomUnitType(CardSearchFilter filter)
        {
            List<int> matches = new List<int>();

            // Scans unit types 1 to 255. A type counts only if it has both a unit definition and a
            // card linked to it.
            for (int i = 1; i <= 255; i++)
            {
                if (UnitContent.TryGetDef(i, out UnitDef unit))
                {
                    if (CardContent.TryGetByUnitType(i, out CardDef card))
                    {
                        if (filter.onlySummonCards && !card.IsSummonCard)
                            continue;

                        // A negative maxCost or minCost turns that bound off: maxCost -1 with
                        // minCost 2 keeps every card costing 2 or more.
                        if (filter.maxCost >= 0 && card.cost > filter.maxCost)
                            continue;
                        if (filter.minCost >= 0 && card.cost < filter.minCost)
                            continue;

                        // 종족/속성은 0(None)을 "제한 없음"으로 사용
                        if (filter.tribe != Tribe.None && filter.tribe != Tribe.All && unit.tribe != filter.tribe)
                            continue;
                        // Both None and All mean no restriction for tribe and for element.
                        if (filter.element != Element.None && filter.element != Element.All && unit.element != filter.element)
                            continue;

                        matches.Add(i);
                    }
                }
            }

            // 0 means no unit type matched; otherwise every match has equal odds.
            return matches.Count == 0 ? 0 : matches[UnityEngine.Random.Range(0, matches.Count)];
        }

        #endregion

        // ════════════════════════════════════════════════════════════════
        // 턴/액션 시스템
        // ════════════════════════════════════════════════════════════════

        #region 턴/액션 시스템

        public int GetPlayerHandCount(int side)
        {
            return GetHandCount(side);
        }

        public void TriggerTurnStart(int side)
        {
            // Nothing is queued while the action queue does not exist.
            if (_actionQueue == null) return;
            _actionQueue.EnqueueAction(GameAction.TurnStart(side));
            if (log) Debug.Log($"[GM] TriggerTurnStart: enqueued TurnStart for side={side}");
        }

        public void TriggerTurnEnd(int side)
        {
            if (_actionQueue == null) return;
            _actionQueue.EnqueueAction(GameAction.TurnEnd(side));
            if (log) Debug.Log($"[GM] TriggerTurnEnd: enqueued TurnEnd for side={side}");
        }

        public void DebugLogEffectQueue()
        {
            // Does nothing when no effect queue exists.
            _effectQueue?.DebugLogQueue();
        }

        #endregion

        // ════════════════════════════════════════════════════════════════
        // 덱/핸드/무덤 시스템
        // ════════════════════════════════════════════════════════════════

        #region 덱/핸드/무덤 시스템

        // ── 이벤트 ──
        public event System.Action<byte, ushort, byte> CardSearchedFx;

        // ════════════════════════════════════════════════════════════════
        // 덱에서 카드 탐색
        // ════════════════════════════════════════════════════════════════

        public List<CardId> SearchDeckForCards(int side, CardSearchFilter filter, int maxResults = -1)
        {
            // Side is clamped first so it is a valid index into the per-side arrays.
            side = ClampSide(side);
            var results = new List<CardId>();

            if (_drawCount[side] <= 0)
                return results;

            // Walks from index 0 up to the live count and skips None slots. A positive maxResults
            // stops at that many matches; zero or negative means no limit.
            for (int i = 0; i < _drawCount[side]; i++)
            {
                CardId id = _drawStack[side][i];
                if (id == CardId.None) continue;

                if (CardContent.TryGet(id, out CardDef def) && filter.Matches(def))
                {
                    results.Add(id);
                    if (maxResults > 0 && results.Count >= maxResults)
                        break;
                }
            }

            return results;
        }

        public CardId SearchDeckAndAddToHand(int side, CardSearchFilter filter)
        {
            if (!HasStateAuthority) return CardId.None;
            side = ClampSide(side);

            // Each copy in the deck is a separate candidate, so a card with two copies is twice as
            // likely to be chosen.
            var candidates = SearchDeckForCards(side, filter);

            if (candidates.Count == 0)
            {
                if (log)
                    Debug.Log($"[SearchDeck] side={side} - No matching cards found");
                this.RPC_SearchFailedFx((byte)side, Loc.Get("search.no_target"));
                return CardId.None;
            }

            // The seed is built from side and the current tick, so the same side on the same tick
            // always makes the same pick.
            System.Random rng = new System.Random(MakeSeed(side, (int)Runner.Tick));
            CardId selected = candidates[rng.Next(candidates.Count)];

            // ★ 디버그: 제거 전 카운트
            int beforeCount = _drawCount[side];
            // These copy counts before and after removal are logged every time; unlike the other
            // logs, they ignore the log flag.
            int sameCardCount = 0;
            for (int i = 0; i < _drawCount[side]; i++)
            {
                if (_drawStack[side][i] == selected) sameCardCount++;
            }
            Debug.Log($"[SearchDeck] ★ BEFORE remove: side={side} card={selected} deckSize={beforeCount} sameCardInDeck={sameCardCount}");

            // Only the first matching copy is removed. If none is found the method returns None
            // and nothing else changes.
            if (!RemoveCardFromDeck(side, selected))
            {
                if (log)
                    Debug.LogWarning($"[SearchDeck] Failed to remove {selected} from deck");
                return CardId.None;
            }

            // ★ 디버그: 제거 후 카운트
            int afterCount = _drawCount[side];
            int sameCardAfter = 0;
            for (int i = 0; i < _drawCount[side]; i++)
            {
                if (_drawStack[side][i] == selected) sameCardAfter++;
            }
            Debug.Log($"[SearchDeck] ★ AFTER remove: side={side} card={selected} deckSize={afterCount} sameCardRemaining={sameCardAfter}");

            // On success clients are told the card came from the deck.
            if (TryAddGeneratedCardToHandIfAuthority(side, selected))
            {
                if (log)
                    Debug.Log($"[SearchDeck] side={side} found and added: {selected}");
                RPC_CardSearchedFx((byte)side, (byte)(ushort)selected, SearchSource_Deck);
                return selected;
            }

            // 핸드 꽉 찼으면 버림 더미로
            PushDiscard(side, selected);
            if (log)
                Debug.Log($"[SearchDeck] side={side} hand full, {selected} discarded");

            // The card id is returned even when it went to the discard pile, so the return value
            // alone does not show whether the card reached the hand.
            return selected;
        }

        private bool RemoveCardFromDeck(int side, CardId cardId)
        {
            side = ClampSide(side);

            // Finds the first copy, shifts the later entries left by one and clears the last used
            // slot: [A,B,C] with B removed becomes [A,C,None], count 2.
            for (int i = 0; i < _drawCount[side]; i++)
            {
                if (_drawStack[side][i] == cardId)
                {
                    for (int j = i; j < _drawCount[side] - 1; j++)
                        _drawStack[side][j] = _drawStack[side][j + 1];
                    _drawStack[side][_drawCount[side] - 1] = CardId.None;
                    _drawCount[side]--;
                    return true;
                }
            }
            return false;
        }

        // ════════════════════════════════════════════════════════════════
        // 버림 더미에서 카드 탐색
        // ════════════════════════════════════════════════════════════════

        public List<CardId> SearchDiscardForCards(int side, CardSearchFilter filter, int maxResults = -1)
        {
            // Same scan as SearchDeckForCards, but over the discard stack and its count.
            side = ClampSide(side);
            var results = new List<CardId>();

            if (_discardCount[side] <= 0)
                return results;

            for (int i = 0; i < _discardCount[side]; i++)
            {
                CardId id = _discardStack[side][i];
                if (id == CardId.None) continue;

                if (CardContent.TryGet(id, out CardDef def) && filter.Matches(def))
                {
                    results.Add(id);
                    if (maxResults > 0 && results.Count >= maxResults)
                        break;
                }
            }

            return results;
        }

        public CardId SearchDiscardAndAddToHand(int side, CardSearchFilter filter)
        {
            if (!HasStateAuthority) return CardId.None;
            side = ClampSide(side);

            // Candidates follow discard order, and each copy counts separately toward the random
            // pick.
            var candidates = SearchDiscardForCards(side, filter);

            if (candidates.Count == 0)
            {
                if (log)
                    Debug.Log($"[SearchDiscard] side={side} - No matching cards found");
                this.RPC_SearchFailedFx((byte)side, Loc.Get("search.no_recover"));
                return CardId.None;
            }

            // Seeded from side and tick, like the deck search.
            System.Random rng = new System.Random(MakeSeed(side, (int)Runner.Tick));
            CardId selected = candidates[rng.Next(candidates.Count)];

            // 무덤에서 제거
            if (!RemoveCardFromDiscard(side, selected))
            {
                if (log)
                    Debug.LogWarning($"[SearchDiscard] Failed to remove {selected} from discard");
                return CardId.None;
            }

            // Clients are told the card left the discard pile before the hand is tried, so this
            // RPC is sent even if the card goes straight back.
            RPC_DiscardRemovedFx((byte)side, (byte)(ushort)selected);

            // 핸드에 추가 시도
            if (TryAddGeneratedCardToHandIfAuthority(side, selected))
            {
                if (log)
                    Debug.Log($"[SearchDiscard] side={side} recovered: {selected}");
                RPC_CardSearchedFx((byte)side, (byte)(ushort)selected, SearchSource_Discard);
                return selected;
            }

            // 핸드 꽉 찼으면 다시 버림 더미로
            PushDiscard(side, selected);
            if (log)
                Debug.Log($"[SearchDiscard] side={side} hand full, {selected} back to discard");

            // When the hand is full the card is pushed back onto the discard pile and its id is
            // still returned.
            return selected;
        }

        private bool RemoveCardFromDiscard(int side, CardId cardId)
        {
            side = ClampSide(side);

            // Same first-copy removal and left shift as RemoveCardFromDeck, applied to the discard
            // stack.
            for (int i = 0; i < _discardCount[side]; i++)
            {
                if (_discardStack[side][i] == cardId)
                {
                    for (int j = i; j < _discardCount[side] - 1; j++)
                        _discardStack[side][j] = _discardStack[side][j + 1];
                    _discardStack[side][_discardCount[side] - 1] = CardId.None;
                    _discardCount[side]--;
                    return true;
                }
            }
            return false;
        }

        // ════════════════════════════════════════════════════════════════
        // 덱에서 유닛 소환
        // ════════════════════════════════════════════════════════════════

        public int SummonFromDeck(int side, CardSearchFilter filter, int targetCellIndex = -1)
        {
            if (!HasStateAuthority) return 0;
            side = ClampSide(side);

            // Candidates are limited to summon cards, whatever the caller set in the filter.
            filter.onlySummonCards = true;
            var candidates = SearchDeckForCards(side, filter);

            if (candidates.Count == 0)
            {
                if (log)
                    Debug.Log($"[SummonFromDeck] side={side} - No matching unit cards");
                this.RPC_SearchFailedFx((byte)side, Loc.Get("search.no_summon"));
                return 0;
            }

            int cell = targetCellIndex;
            // A target that is out of range or occupied falls back to the first empty cell.
            if (cell < 0 || cell >= CellCount || IsOccupied(side, cell))
            {
                cell = FindFirstEmptyCell(side);
            }

            // A full side fails here, before the random pick, so no card leaves the deck.
            if (cell < 0)
            {
                if (log)
                    Debug.Log($"[SummonFromDeck] side={side} - No empty cells");
                this.RPC_SearchFailedFx((byte)side, Loc.Get("search.no_empty"));
                return 0;
            }

            System.Random rng = new System.Random(MakeSeed(side, (int)Runner.Tick));
            CardId selected = candidates[rng.Next(candidates.Count)];

            if (!CardContent.TryGet(selected, out CardDef card))
                return 0;

            // A card with no positive SummonUnitType aborts before removal, so the deck stays as
            // it was.
            int unitType = card.SummonUnitType;
            if (unitType <= 0)
                return 0;

            // ★ 디버그
            int beforeCount = _drawCount[side];
            int sameCardCount = 0;
            for (int i = 0; i < beforeCount; i++)
            {
                if (_drawStack[side][i] == selected) sameCardCount++;
            }
            Debug.Log($"[SummonFromDeck] ★ BEFORE remove: side={side} card={selected} deckSize={beforeCount} sameCardInDeck={sameCardCount}");

            // Removal happens only after a cell and a unit type are confirmed.
            if (!RemoveCardFromDeck(side, selected))
                return 0;

            Debug.Log($"[SummonFromDeck] ★ AFTER remove: deckSize={_drawCount[side]}");

            // The source card goes to the discard pile, then the unit is placed directly in the
            // chosen cell.
            PushDiscard(side, selected);

            // skipPlay is passed as true; in SpawnUnitDirect it only appears in the log.
            SpawnUnitDirect(side, cell, unitType, true);

            if (log)
                Debug.Log($"[SummonFromDeck] side={side} cell={cell} unit={unitType} (from {selected})");

            RPC_SummonedFx((byte)side, (byte)cell, (ushort)unitType, SearchSource_Deck);
            // Returns the summoned unit type, or 0 on any failure path above.
            return unitType;
        }

        // ════════════════════════════════════════════════════════════════
        // 버림 더미에서 유닛 소환
        // ════════════════════════════════════════════════════════════════

        public int SummonFromDiscard(int side, CardSearchFilter filter, int targetCellIndex = -1)
        {
            if (!HasStateAuthority) return 0;
            side = ClampSide(side);

            filter.onlySummonCards = true;
            // Candidates come from the discard pile, limited to summon cards.
            var candidates = SearchDiscardForCards(side, filter);

            if (candidates.Count == 0)
            {
                if (log)
                    Debug.Log($"[SummonFromDiscard] side={side} - No matching unit cards");
                this.RPC_SearchFailedFx((byte)side, Loc.Get("search.no_revive"));
                return 0;
            }

            int cell = targetCellIndex;
            // Falls back to the first empty cell in the same way as SummonFromDeck.
            if (cell < 0 || cell >= CellCount || IsOccupied(side, cell))
            {
                cell = FindFirstEmptyCell(side);
            }

            if (cell < 0)
            {
                if (log)
                    Debug.Log($"[SummonFromDiscard] side={side} - No empty cells");
                this.RPC_SearchFailedFx((byte)side, Loc.Get("search.no_empty"));
                return 0;
            }

            System.Random rng = new System.Random(MakeSeed(side, (int)Runner.Tick));
            CardId selected = candidates[rng.Next(candidates.Count)];

            if (!CardContent.TryGet(selected, out CardDef card))
                return 0;

            int unitType = card.SummonUnitType;
            if (unitType <= 0)
                return 0;

            // The card is removed from the discard pile and is not pushed back, so its unit takes
            // its place on the board.
            if (!RemoveCardFromDiscard(side, selected))
                return 0;

            RPC_DiscardRemovedFx((byte)side, (byte)(ushort)selected);

            SpawnUnitDirect(side, cell, unitType, true);

            if (log)
                Debug.Log($"[SummonFromDiscard] side={side} cell={cell} unit={unitType} (from {selected})");

            // The summon effect is tagged with the discard source so clients can tell it apart
            // from a deck summon.
            RPC_SummonedFx((byte)side, (byte)cell, (ushort)unitType, SearchSource_Discard);
            return unitType;
        }

        // ════════════════════════════════════════════════════════════════
        // 유닛 직접 스폰 (카드 경유 없이)
        // ════════════════════════════════════════════════════════════════

        public void SpawnUnitDirect(int side, int cellIndex, int unitType, bool skipPlay = false)
        {
            // Callers pass any side; it is clamped after the authority check.
            if (!HasStateAuthority) return;
            side = ClampSide(side);

            if (cellIndex < 0 || cellIndex >= CellCount) return;
            // An occupied cell is never overwritten; the call returns silently.
            if (IsOccupied(side, cellIndex)) return;

            // An unknown unit type returns before any write.
            if (!UnitContent.TryGetDef(unitType, out var def))
            {
                if (log) Debug.LogWarning($"[SpawnUnitDirect] Unknown unitType={unitType}");
                return;
            }

            // Only type, owner, hp and atk are set from the definition; other fields, such as
            // flags, keep what was read from the cell.
            BoardCell cell = GetCellInternal(side, cellIndex);
            cell.unitType = (ushort)unitType;
            cell.owner = (byte)side;
            cell.hp = (byte)def.maxHp;
            cell.atk = (byte)def.atk;
            SetCellInternal(side, cellIndex, cell);

            // Charge units start at 0 attacks used and can attack at once. Others start at 1,
            // matching GrantKeyword's reset to 0 for Charge as the value that allows an attack.
            var attacksArray = (side == 0) ? AttacksUsed0 : AttacksUsed1;
            if (def.hasCharge)
                attacksArray.Set(cellIndex, 0);
            else
                attacksArray.Set(cellIndex, 1);

            if (log)
                Debug.Log($"[SpawnUnitDirect] side={side} cell={cellIndex} unit={def.name} skipPlay={skipPlay}");
        }

        // ════════════════════════════════════════════════════════════════
        // 덱 맨 위 카드를 핸드로
        // ════════════════════════════════════════════════════════════════

        public CardId AddTopCardToHand(int side)
        {
            if (!HasStateAuthority) return CardId.None;
            side = ClampSide(side);

            if (_drawCount[side] <= 0)
            {
                if (log)
                    Debug.Log($"[AddTopCard] side={side} - Deck empty");
                return CardId.None;
            }

            // PopDraw takes the top card. A None result ends the call without touching the hand or
            // the discard pile.
            CardId topCard = PopDraw(side);
            if (topCard == CardId.None)
                return CardId.None;

            // If the hand accepts the generated card, the card is returned with no search RPC.
            if (TryAddGeneratedCardToHandIfAuthority(side, topCard))
            {
                if (log)
                    Debug.Log($"[AddTopCard] side={side} added: {topCard}");
                return topCard;
            }

            // 핸드 꽉 찼으면 버림 더미로
            PushDiscard(side, topCard);
            if (log)
                Debug.Log($"[AddTopCard] side={side} hand full, {topCard} discarded");

            // A card discarded because the hand was full is still returned.
            return topCard;
        }

        // ════════════════════════════════════════════════════════════════
        // 덱에 카드 넣고 셔플
        // ════════════════════════════════════════════════════════════════

        public void ShuffleCardIntoDeck(int side, CardId cardId)
        {
            if (!HasStateAuthority) return;
            if (cardId == CardId.None) return;
            side = ClampSide(side);

            // Grows the stack when needed, appends at the live count, then shuffles the whole deck
            // so the new card's position is random.
            EnsureCapacity(ref _drawStack[side], _drawCount[side] + 1);
            _drawStack[side][_drawCount[side]++] = cardId;

            ShuffleDeck(side);

            if (log)
                Debug.Log($"[ShuffleIntoDeck] side={side} card={cardId}");
        }

        // ════════════════════════════════════════════════════════════════
        // 덱/무덤 카드 수 조회
        // ════════════════════════════════════════════════════════════════

        public int GetDrawPileCount(int side)
        {
            side = ClampSide(side);
            // Counts are live entries only, not the array length, which can be larger after
            // EnsureCapacity.
            return _drawCount[side];
        }

        public int GetDiscardPileCount(int side)
        {
            side = ClampSide(side);
            return _discardCount[side];
        }

        #endregion

        #region 덱/무덤 Fx RPCs

        /// <summary>
        /// Raises CardSearchedFx on every peer so listeners can play the search effect with its
        /// side, card and source.
        /// </summary>
        [Rpc(RpcSources.InputAuthority, RpcTargets.All)]
        private void RPC_CardSearchedFx(byte side, ushort cardId, byte sourceType)
        {
            CardSearchedFx?.Invoke(side, cardId, sourceType);
        }

        #endregion
    }
}
