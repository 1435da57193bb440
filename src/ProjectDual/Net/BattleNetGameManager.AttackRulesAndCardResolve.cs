/*
 * Encodes the combat and card-play rules for a two-sided board replicated with Photon Fusion:
 * which units may attack, which enemy cells an attacker may target under stealth and taunt, and
 * how a played card is checked and deferred. The opponent is always computed as 1 - side, and
 * cells are flat indices that ToRow, ToCol and ToIndex convert to grid positions. A card play
 * travels from a client RPC to the state authority, which validates it, spends energy, updates the
 * hand and stores the card in the pending fields with IsResolving set. ResolvePendingCardInternal
 * later reads and clears those fields and hands the effect to the action queue. While IsResolving
 * is true, attacks and further card plays are refused by the checks in this code.
 */
using System;
using Fusion;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;
using ProjectDual;
using ProjectDual.Cards;
using ProjectDual.Audio;
using ProjectDual.ActionQueue;
using ProjectDual.Units;
using System.Collections.Generic;

namespace ProjectDual.Net
{
    public partial class BattleNetGameManager : NetworkBehaviour, IActionQueueContext, INetworkRunnerCallbacks, CardEffectExecutor.IGameContext
    {
        public AttackMode CurrentAttackMode => attackMode;

        /// <summary>
        /// Clamps the configured count so a value of zero or below still yields one attack per unit
        /// per turn; CanUnitAttack and GetRemainingAttacks both compare against this clamped value.
        /// </summary>
        public int AttacksPerUnitPerTurn => Mathf.Max(1, attacksPerUnitPerTurn);

        public bool AllowDirectBaseAttack => allowDirectBaseAttack;

        public event Action<int, int, int, int, int, bool, int> OnAttackExecuted;
        public event Action<int, int, int> OnBaseAttacked;

        /// <summary>
        /// Client-side gate before sending the attack RPC: it returns silently when the network
        /// object or runner is missing, the match has ended or a card is still resolving, and it
        /// warns when another player holds the turn. An ActivePlayer of None skips the turn check
        /// entirely, and the indices are passed through unchanged.
        /// </summary>
        public void RequestAttack(int attackerIndex, int targetIndex)
        {
            if (!Object || Runner == null) return;
            if (MatchEnded) return;
            if (IsResolving) return;
            if (ActivePlayer != PlayerRef.None && Runner.LocalPlayer != ActivePlayer)
            {
                Debug.LogWarning($"[Combat] RequestAttack: Not my turn");
                return;
            }
            RPC_Attack(attackerIndex, targetIndex);
        }

        /// <summary>
        /// Answers whether the unit in a cell may attack now; only the Manual attack mode allows
        /// it, so every other mode returns false regardless of the board.
        /// </summary>
        public bool CanUnitAttack(int side, int cellIndex)
        {
            if (attackMode != AttackMode.Manual) return false;
            if (MatchEnded) return false;
            if (IsResolving) return false;
            if (cellIndex < 0 || cellIndex >= CellCount) return false;

            BoardCell cell = GetCell(side, cellIndex);
            if (!IsOccupied(cell)) return false;

            // 소환 턴에는 공격 불가 (차지 없으면)
            if ((cell.flags & 2) != 0 &&
                !UnitContent.HasCharge(cell.unitType) &&
                (cell.flags & 8) == 0)
            {
                return false;
            }

            // Each unit has its own used-attack counter that is compared with the clamped per-turn
            // limit; with a limit of 1, a unit that has attacked once gets false.
            return GetAttacksUsed(side, cellIndex) < AttacksPerUnitPerTurn;
        }

        /// <summary>
        /// Unlike CanUnitAttack, this ignores attack mode, occupancy and summon flags; the Max
        /// keeps the result from going negative, so a limit of 1 with 2 recorded uses returns 0
        /// rather than -1.
        /// </summary>
        public int GetRemainingAttacks(int side, int cellIndex)
        {
            if (cellIndex < 0 || cellIndex >= CellCount) return 0;
            int used = GetAttacksUsed(side, cellIndex);
            return Mathf.Max(0, AttacksPerUnitPerTurn - used);
        }

        /// <summary>
        /// Simple mask with no stealth or taunt handling: when direct base attacks are off and the
        /// enemy has at least one unit, only occupied enemy cells are marked; otherwise every cell
        /// is marked true. A null or undersized mask is left untouched, so callers must size it to
        /// at least CellCount.
        /// </summary>
        public void GetAttackableTargets(int attackerSide, bool[] outMask)
        {
            if (outMask == null || outMask.Length < CellCount) return;

            int enemySide = 1 - attackerSide;
            bool enemyHasUnits = HasAnyUnitInternal(enemySide);

            for (int i = 0; i < CellCount; i++)
            {
                if (!allowDirectBaseAttack && enemyHasUnits)
                {
                    outMask[i] = IsOccupied(enemySide, i);
                }
                else
                {
                    outMask[i] = true;
                }
            }
        }

        /// <summary>
        /// Per-attacker mask built in two passes: the first marks visible enemy units, or every
        /// cell when direct base attacks are allowed, and the second clears cells shielded by a
        /// taunt neighbour. The second pass must follow the first because it only inspects cells
        /// still marked true. canAttackBase comes from the attacker's position, not from the mask,
        /// and is false when the mask is rejected.
        /// </summary>
        public void GetAttackableTargets(int attackerSide, int attackerIndex, bool[] outMask, out bool canAttackBase)
        {
            if (outMask == null || outMask.Length < CellCount)
            {
                canAttackBase = false;
                return;
            }

            int enemySide = 1 - attackerSide;

            // ★★★ v3: 스텔스 유닛은 공격 대상에서 제외 ★★★
            for (int i = 0; i < CellCount; i++)
            {
                // With direct base attacks enabled, every cell, including empty and stealthed
                // ones, starts as a candidate; taunt protection can still remove some in the next
                // pass.
                if (allowDirectBaseAttack)
                {
                    outMask[i] = true;
                }
                else if (IsOccupied(enemySide, i) && !IsCellStealthed(enemySide, i))
                {
                    outMask[i] = true;
                }
                else
                {
                    outMask[i] = false;
                }
            }

            // 도발 보호 처리
            for (int i = 0; i < CellCount; i++)
            {
                if (!outMask[i]) continue;
                if (IsCellProtectedByTaunt(enemySide, i))
                {
                    outMask[i] = false;
                }
            }

            canAttackBase = CanAttackBaseFromPosition(attackerSide, attackerIndex);
        }

        /// <summary>
        /// Scans one row of the given side; rows outside 0..BoardRows-1 return false instead of
        /// indexing past the board.
        /// </summary>
        public bool HasUnitInRow(int side, int row)
        {
            if (row < 0 || row >= BoardRows) return false;
            for (int col = 0; col < BoardCols; col++)
            {
                int idx = ToIndex(row, col);
                if (IsOccupied(side, idx)) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a taunt cell to the cell it shields, which is the neighbour one column lower in the
        /// same row. For example, a taunt at column 2 protects column 1 of its row, while a taunt
        /// in column 0 protects nothing and yields -1. The side argument does not enter the
        /// calculation.
        /// </summary>
        public int GetProtectedCellByTaunt(int side, int tauntIndex)
        {
            int row = ToRow(tauntIndex);
            int tauntCol = ToCol(tauntIndex);
            int protectedCol = tauntCol - 1;
            if (protectedCol < 0) return -1;
            return ToIndex(row, protectedCol);
        }

        /// <summary>
        /// A unit counts as taunt either through its unit type or through the bit with value 4 in
        /// its cell flags, so both sources are honoured here.
        /// </summary>
        public bool IsCellTaunt(int side, int cellIndex)
        {
            BoardCell cell = GetCell(side, cellIndex);
            if (!IsOccupied(cell)) return false;
            return UnitContent.HasTaunt(cell.unitType) || (cell.flags & 4) != 0;
        }

        /// <summary>
        /// A taunt unit is never itself shielded, so the early return keeps taunts attackable.
        /// Otherwise every cell of the side is scanned for a visible taunt whose protected
        /// neighbour is this cell; this loop tests UnitContent.HasTaunt on the unit type directly
        /// rather than calling IsCellTaunt.
        /// </summary>
        public bool IsCellProtectedByTaunt(int side, int cellIndex)
        {
            if (IsCellTaunt(side, cellIndex)) return false;

            for (int tauntCell = 0; tauntCell < CellCount; tauntCell++)
            {
                BoardCell cell = GetCell(side, tauntCell);
                // ★ v3: 스텔스 유닛의 도발은 효과 없음
                if (IsOccupied(cell) && UnitContent.HasTaunt(cell.unitType) && !IsCellStealthed(side, tauntCell))
                {
                    if (GetProtectedCellByTaunt(side, tauntCell) == cellIndex)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Row-wide check that includes flag-granted taunt through IsCellTaunt and skips stealthed
        /// taunts; rows out of range return false.
        /// </summary>
        public bool HasTauntInRow(int side, int row)
        {
            if (row < 0 || row >= BoardRows) return false;
            for (int col = 0; col < BoardCols; col++)
            {
                int idx = ToIndex(row, col);
                // ★ v3: 스텔스 유닛의 도발은 효과 없음
                if (IsOccupied(GetCell(side, idx)) && IsCellTaunt(side, idx) && !IsCellStealthed(side, idx)) return true;
            }
            return false;
        }

        /// <summary>
        /// Thin alias: the enemy side and the attacker's row go straight to HasTauntInRow.
        /// </summary>
        public bool IsTauntBlockingRow(int enemySide, int attackerRow)
        {
            return HasTauntInRow(enemySide, attackerRow);
        }

        /// <summary>
        /// Collects enemy taunt cells in the attacker's row index, read on the other side's grid.
        /// The list is cleared first so one buffer can be reused, and it must not be null. An empty
        /// result means no visible taunt restricts this attacker.
        /// </summary>
        public void GetMustAttackTaunts(int attackerSide, int attackerIndex, List<int> outIndices)
        {
            outIndices.Clear();
            int enemySide = 1 - attackerSide;
            int attackerRow = ToRow(attackerIndex);

            for (int col = 0; col < BoardCols; col++)
            {
                int idx = ToIndex(attackerRow, col);
                // ★ v3: 스텔스 유닛의 도발은 필수 공격 대상에서 제외
                if (IsOccupied(GetCell(enemySide, idx)) && IsCellTaunt(enemySide, idx) && !IsCellStealthed(enemySide, idx))
                    outIndices.Add(idx);
            }
        }

        /// <summary>
        /// Allocates a new list on every call and fills it through GetMustAttackTaunts; the
        /// returned bool is simply whether that list is non-empty.
        /// </summary>
        public bool HasTauntBlockingAttack(int attackerSide, int attackerIndex, out List<int> tauntIndices)
        {
            tauntIndices = new List<int>();
            GetMustAttackTaunts(attackerSide, attackerIndex, tauntIndices);
            return tauntIndices.Count > 0;
        }

        /// <summary>
        /// Server-side entry for playing a card: any peer may invoke it, but the body runs only on
        /// the state authority. Checks run in a fixed order (match state, turn owner, card lookup,
        /// summon unit validity, caster side, hand slot, energy, target). Every rejection returns
        /// before energy, hand or pending state is touched, so a refused play leaves the game
        /// unchanged.
        /// </summary>
        [Rpc(sources: RpcSources.All, targets: RpcTargets.StateAuthority)]
        private void RPC_PlayCard(ushort cardId, int targetIndex, byte handIndex, RpcInfo info = default)
        {
            if (!Object.HasStateAuthority) return;
            if (Runner == null) return;

            PlayerRef sender = info.Source;
            // When the authority invokes the RPC locally, the source can be None, so the local
            // player is treated as the sender.
            if (sender == PlayerRef.None && Runner != null)
                sender = Runner.LocalPlayer;

            if (MatchEnded) return;
            if (IsResolving) return;
            if (ActivePlayer != PlayerRef.None && sender != ActivePlayer)
            {
                if (log) Debug.LogWarning($"[Card] Reject: not sender's turn. sender={sender} active={ActivePlayer}");
                return;
            }

            CardId id = (CardId)cardId;
            if (!CardContent.TryGet(id, out var card))
            {
                if (log) Debug.LogWarning($"[Card] Unknown card id={cardId}");
                return;
            }
            if (card.IsSummonCard)
            {
                int unitType = card.SummonUnitType;
                if (!UnitContent.IsValid(unitType))
                {
                    if (log) Debug.LogWarning($"[Card] Invalid unitType={unitType} for SummonUnit (card={card.name})");
                    return;
                }
            }

            int casterSide = GetSideOfPlayer(sender);
            if (casterSide < 0) return;

            // Once the deck is initialised, the card the client names must match the card the
            // server holds at that hand index; any mismatch rejects the play.
            if (_deckInited)
            {
                CardId expected = GetHandId(casterSide, handIndex);
                if (expected != id)
                {
                    if (log) Debug.LogWarning($"[Card] Reject desync/hack. side={casterSide} idx={handIndex} expected={expected} got={id}");
                    return;
                }
            }

            // Energy is read here but deducted only after target validation passes.
            int curEn = GetEnergy(casterSide);
            if (curEn < card.cost)
            {
                if (log) Debug.LogWarning($"[Card] Not enough energy. side={casterSide} EN={curEn} cost={card.cost} card={card.name}");
                return;
            }

            // 타겟 시점 규칙
            var tf  = card.GetTargetFilter();
            var tm  = card.GetTargetingMode();

            // validationSide is the grid that enemy-facing filters are checked against; every
            // other filter validates on the caster's own side.
            int validationSide = casterSide;
            switch (tf)
            {
                case TargetFilter.EnemyUnit:
                case TargetFilter.EnemyEmpty:
                case TargetFilter.EnemyCell:
                case TargetFilter.EnemyBase:
                    validationSide = 1 - casterSide;
                    break;
            }

            // ★★★ v3: EnemyUnit 필터 카드는 적에 유닛이 있는지 확인 ★★★
            // 스텔스를 고려: 실제 가시적인 적 유닛만 카운트
            bool enemyHasUnits = false;
            // Visible means occupied and not stealthed, so a board holding only stealthed enemies
            // counts as empty here and lets an EnemyUnit card be played with no target.
            if (tf == TargetFilter.EnemyUnit)
            {
                int enemySide = 1 - casterSide;
                for (int i = 0; i < CellCount; i++)
                {
                    if (IsOccupied(enemySide, i) && !IsCellStealthed(enemySide, i))
                    {
                        enemyHasUnits = true;
                        break;
                    }
                }
            }

            // Random 또는 All 카드 또는 None 모드는 targetIndex 무시
            int validatedTargetIndex = targetIndex;
            // Cards that choose targets themselves or hit everything discard the client's index;
            // -1 is kept and later stored as the 255 no-target value.
            if (tm == TargetingMode.None || tm == TargetingMode.Random || tm == TargetingMode.All)
            {
                validatedTargetIndex = -1;
            }
            else
            {
                if (validatedTargetIndex < 0 || validatedTargetIndex >= CellCount)
                {
                    // EnemyUnit 필터인데 적이 없으면 targetIndex 무시 허용 (전체 효과 카드)
                    if (tf == TargetFilter.EnemyUnit && !enemyHasUnits)
                    {
                        validatedTargetIndex = -1;
                    }
                    else
                    {
                        if (log) Debug.LogWarning($"[Card] Invalid targetIndex={validatedTargetIndex} card={card.name} filter={tf}");
                        return;
                    }
                }
                else if (card.IsSummonCard)
                {
                    // Summon cards are checked before any filter branch, so a summon only needs a
                    // free cell on the caster's side whatever its filter reports.
                    if (IsOccupied(casterSide, validatedTargetIndex))
                    {
                        if (log) Debug.LogWarning($"[Card] SummonUnit rejected (cell occupied). side={casterSide} idx={validatedTargetIndex}");
                        return;
                    }
                }
                else if (tf == TargetFilter.AllyEmpty)
                {
                    if (IsOccupied(casterSide, validatedTargetIndex))
                    {
                        if (log) Debug.LogWarning($"[Card] AllyEmpty rejected (occupied). side={casterSide} idx={validatedTargetIndex}");
                        return;
                    }
                }
                else if (tf == TargetFilter.EnemyEmpty)
                {
                    if (IsOccupied(validationSide, validatedTargetIndex))
                    {
                        if (log) Debug.LogWarning($"[Card] EnemyEmpty rejected (occupied). side={validationSide} idx={validatedTargetIndex}");
                        return;
                    }
                }
                else if (tf == TargetFilter.AllyUnit)
                {
                    if (!IsOccupied(casterSide, validatedTargetIndex))
                    {
                        if (log) Debug.LogWarning($"[Card] AllyUnit rejected (empty). side={casterSide} idx={validatedTargetIndex}");
                        return;
                    }
                }
                else if (tf == TargetFilter.EnemyUnit)
                {
                    // 적 유닛이 있는 경우에만 타겟 유닛 검사
                    if (enemyHasUnits)
                    {
                        if (!IsOccupied(validationSide, validatedTargetIndex))
                        {
                            if (log) Debug.LogWarning($"[Card] EnemyUnit rejected (empty)...");
                            return;
                        }
                        // ★★★ v3: 스텔스 유닛은 타겟 지정 불가 ★★★
                        if (IsCellStealthed(validationSide, validatedTargetIndex))
                        {
                            if (log) Debug.LogWarning($"[Card] EnemyUnit rejected (stealthed). targetSide={validationSide} idx={validatedTargetIndex}");
                            return;
                        }
                    }
                    else
                    {
                        // 적이 없으면 targetIndex 무시
                        validatedTargetIndex = -1;
                    }
                }
                else if (tf == TargetFilter.AnyUnit)
                {
                    // AnyUnit: 아군 또는 적 유닛 (적 스텔스 유닛 제외)
                    int enemyS = 1 - casterSide;
                    // The same index is checked on both grids. The target passes if either side
                    // has a unit there, with a stealthed enemy ignored, so an ally unit in that
                    // cell still passes even when the enemy unit opposite is stealthed.
                    bool hasAlly = IsOccupied(casterSide, validatedTargetIndex);
                    bool hasEnemy = IsOccupied(enemyS, validatedTargetIndex);
                    // 적 유닛이 있어도 스텔스면 hasEnemy를 false로 처리
                    if (hasEnemy && IsCellStealthed(enemyS, validatedTargetIndex))
                        hasEnemy = false;
                    if (!hasAlly && !hasEnemy)
                    {
                        if (log) Debug.LogWarning($"[Card] AnyUnit rejected (empty or stealthed). idx={validatedTargetIndex}");
                        return;
                    }
                }
            }

            // From here on the play is accepted: energy drops by the cost, and the pending fields
            // record what ResolvePendingCardInternal reads and clears. Setting IsResolving here
            // makes later RequestAttack, CanUnitAttack and RPC_PlayCard calls refuse until
            // resolution clears it.
            SetEnergy(casterSide, curEn - card.cost);

            IsResolving     = true;
            ResolveTimer    = TickTimer.CreateFromSeconds(Runner, resolveDelaySeconds);
            PendingCardId   = cardId;
            PendingCasterSide = (byte)casterSide;
            PendingHandIndex = handIndex;
            // 255 marks no target; ResolvePendingCardInternal turns it back into -1.
            PendingTargetIndex = (validatedTargetIndex >= 0) ? (ushort)validatedTargetIndex : (ushort)255;

            if (_deckInited)
            {
                // ★ SummonUnit 카드는 버리지 않고 소비만 한다.
                // 그 외 카드는 즉시 버리고 새 카드를 손패에 뽑는다.
                if (card.IsSummonCard)
                {
                    ConsumeWithoutDiscard(casterSide, handIndex);
                }
                else
                {
                    ConsumeAndReplace(casterSide, handIndex, id);
                }
                // 비밀 정보인 손패는 해당 플레이어에게만 보낸다.
                SendHandSyncPrivateToSideIfAuthority(casterSide);
            }
            // The effect broadcast reaches all peers with the caster side, hand slot and card id
            // before the card's effect itself resolves.
            RPC_PlayCardFx((byte)casterSide, handIndex, cardId);
            if (log)
                Debug.Log($"[Card] ACCEPT side={casterSide} card={card.name} idx={validatedTargetIndex} -> resolve in {resolveDelaySeconds:0.##}s (EN {GetEnergy(casterSide)})");
        }

        /// <summary>
        /// Broadcast hooks: only the state authority sends, and every peer invokes the local event
        /// if anything is subscribed.
        /// </summary>
        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
        private void RPC_OverflowFx(byte side, ushort cardId, RpcInfo info = default)
        {
            if (log) Debug.Log($"[Cards] RPC_OverflowFx: side={side} cardId={cardId}");
            OverflowFx?.Invoke(side, cardId);
        }

        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
        private void RPC_PlayCardFx(byte casterSide, byte handIndex, ushort cardId)
        {
            CardPlayedFx?.Invoke(casterSide, handIndex, cardId);
        }

        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
        private void RPC_DrawHandFx(byte side, byte drawCount, byte prevHandCount, byte drawFxFlag, RpcInfo info = default)
        {
            DrawHandFx?.Invoke(side, drawCount, prevHandCount, drawFxFlag);
        }

        /// <summary>
        /// Finishes a card accepted by RPC_PlayCard. Only the state authority runs it, and only
        /// while IsResolving is set, so a repeated call does nothing. The resolving flag, timer and
        /// pending fields are cleared before the effect runs, so the effect executes with no
        /// pending card recorded.
        /// </summary>
        private void ResolvePendingCardInternal()
        {
            if (!Object.HasStateAuthority) return;
            if (Runner == null) return;
            if (!IsResolving) return;

            IsResolving = false;
            ResolveTimer = default;

            // Values are copied into locals first because the pending fields are reset on the
            // following lines.
            ushort cardId  = PendingCardId;
            byte   caster  = PendingCasterSide;
            int    tgtIdx  = (PendingTargetIndex != 255) ? PendingTargetIndex : -1;

            PendingCardId      = 0;
            PendingCasterSide  = 0;
            PendingHandIndex   = 0;
            PendingTargetIndex = 255;

            CardId id = (CardId)cardId;
            if (!CardContent.TryGet(id, out var card))
            {
                if (log) Debug.LogWarning($"[Resolve] Unknown card id={cardId}");
                return;
            }

            // Only the index was stored, so the target side is derived again from the filter with
            // the same enemy-facing rule used for validationSide in RPC_PlayCard.
            int targetSide = caster;
            TargetFilter filter = card.GetTargetFilter();

            switch (filter)
            {
                case TargetFilter.EnemyUnit:
                case TargetFilter.EnemyEmpty:
                case TargetFilter.EnemyCell:
                case TargetFilter.EnemyBase:
                    int enemySide = 1 - caster;
                    targetSide = enemySide;
                    break;
            }

            // 카드 효과를 액션 큐를 통해 실행
            ExecuteCardViaQueue(card, caster, tgtIdx, targetSide);

            if (log) Debug.Log($"[Resolve] Card executed: {card.name} target=({targetSide},{tgtIdx})");
        }

        /// <summary>
        /// Buffs only raise values and saturate at the byte maximum, so attack 250 with +10 becomes
        /// 255. Non-positive amounts are ignored, and empty cells are left alone.
        /// </summary>
        private void ApplyBuff(int side, int cellIndex, int atkBuff, int hpBuff)
        {
            BoardCell cell = GetCellInternal(side, cellIndex);
            if (!IsOccupied(cell)) return;
            if (atkBuff > 0) cell.atk = (byte)Mathf.Min(255, cell.atk + atkBuff);
            if (hpBuff > 0) cell.hp = (byte)Mathf.Min(255, cell.hp + hpBuff);
            SetCellInternal(side, cellIndex, cell);
        }

        /// <summary>
        /// Attack is floored at 0. Health that would reach 0 or below clears type, owner, hp and
        /// atk, e.g. hp 3 with a debuff of 5 gives -2 and removes the unit. Other cell fields are
        /// kept, and the cell is written back in both branches.
        /// </summary>
        private void ApplyDebuff(int side, int cellIndex, int atkDebuff, int hpDebuff)
        {
            BoardCell cell = GetCellInternal(side, cellIndex);
            if (!IsOccupied(cell)) return;
            if (atkDebuff > 0) cell.atk = (byte)Mathf.Max(0, cell.atk - atkDebuff);
            if (hpDebuff > 0)
            {
                int newHp = cell.hp - hpDebuff;
                if (newHp <= 0)
                {
                    cell.unitType = 0;
                    cell.owner = 0;
                    cell.hp = 0;
                    cell.atk = 0;
                }
                else
                {
                    cell.hp = (byte)newHp;
                }
            }
            SetCellInternal(side, cellIndex, cell);
        }

        /// <summary>
        /// ★ 1.0: 스펠 타겟 유효성 검증
        /// 적 스텔스 유닛은 스펠 타겟으로 지정할 수 없다.
        /// EnemyUnitOrBase 필터는 적 기지 또는 가시적인 적 유닛을 허용한다.
        /// </summary>
        private bool IsValidSpellTargetOnServer(int casterSide, int targetSide, int targetIndex, TargetFilter filter)
        {
            // EnemyUnitOrBase is handled first because any index of CellCount or more means the
            // enemy base. For every other filter, an out-of-range index passes only for None.
            // Stealthed enemy units fail EnemyUnit and AnyUnit, ally units pass AnyUnit regardless
            // of stealth, and filters not listed fall to false.
            if (filter == TargetFilter.EnemyUnitOrBase)
            {
                int eo = 1 - casterSide;
                if (targetSide != eo) return false;
                if (targetIndex >= CellCount) return true; // EnemyBase 대상
                if (targetIndex < 0) return false;
                return IsOccupied(GetCell(targetSide, targetIndex)) && !IsCellStealthed(targetSide, targetIndex);
            }

            // 칸 범위 밖 인덱스는 None 필터에서만 허용
            if (targetIndex < 0 || targetIndex >= CellCount)
            {
                return filter == TargetFilter.None;
            }
            int enemySide = 1 - casterSide;
            bool hasUnit   = IsOccupied(GetCell(targetSide, targetIndex));
            bool isStealth = IsCellStealthed(targetSide, targetIndex);

            switch (filter)
            {
                case TargetFilter.None:
                    return true; // 타겟팅 없는 카드는 어떤 인덱스든 허용

                case TargetFilter.AllyUnit:
                    return (targetSide == casterSide) && hasUnit;

                case TargetFilter.EnemyUnit:
                    // A stealthed enemy unit is rejected explicitly before the occupied check
                    // decides the result.
                    if (targetSide == enemySide && hasUnit && isStealth) return false;
                    return (targetSide == enemySide) && hasUnit;

                case TargetFilter.AnyUnit:
                    if (targetSide == enemySide && hasUnit && isStealth) return false;
                    return hasUnit;

                case TargetFilter.AllyEmpty:
                    return (targetSide == casterSide) && !hasUnit;

                case TargetFilter.EnemyEmpty:
                    return (targetSide == enemySide) && !hasUnit;

                case TargetFilter.AllyCell:
                    return (targetSide == casterSide);

                case TargetFilter.EnemyCell:
                    return (targetSide == enemySide);

                case TargetFilter.AnyCell:
                    return true;

                case TargetFilter.EnemyBase:
                    return (targetSide == enemySide);

                case TargetFilter.AllyBase:
                    return (targetSide == casterSide);

                default:
                    return false;
            }
        }

        /// <summary>
        /// ★ 1.0: 스펠 무효 연출 RPC — 스텔스 타겟 등으로 효과가 없을 때 호출
        /// </summary>
        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
        private void RPC_SpellFizzle(byte casterSide, ushort cardId)
        {
            // Runs on every peer: the local event fires first, then the discard sound plays at
            // full volume.
            if (log) Debug.Log($"[Card] ★ RPC_SpellFizzle: side={casterSide}, cardId={cardId}");
            OnSpellFizzle?.Invoke(casterSide, cardId);
            AudioManager.Play(SFXType.CardDiscard, 1f);
        }

        /// <summary>카드 스펠이 타겟 문제(스텔스 등)로 효과가 없을 때 호출되는 이벤트</summary>
        public event Action<int, int> OnSpellFizzle;
    }
}
