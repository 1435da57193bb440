/*
 * Implements the action-queue context for the battle manager: queued actions call these members to
 * change board cells, base HP, energy, hand, deck and discard, and to read card and unit effect
 * data. The public ViaQueue methods build GameAction values and enqueue them, so attacks, summons
 * and spells resolve in queue order instead of at once. Cell edits read a BoardCell with
 * GetCellInternal, then build or modify it and write it back with SetCellInternal. Hand changes
 * end by compacting the hand, updating the hand count and resending the hand to its owner. Every
 * enqueue method and every discard helper returns early unless HasStateAuthority holds, and random
 * picks use UnityEngine.Random.
 */
using System.Collections.Generic;
using Fusion;
using ProjectDual.ActionQueue;
using ProjectDual.Cards;
using ProjectDual;
using UnityEngine;

namespace ProjectDual.Net
{
    public partial class BattleNetGameManager : NetworkBehaviour, ActionQueue.IActionQueueContext
    {
        // =======================================================================
        // IActionQueueContext - High-level Effect Interface
        // =======================================================================

        void ActionQueue.IActionQueueContext.ApplyHeal(int side, int cellIndex, int amount)
        {
            // Out-of-range indices and empty cells are ignored silently, so a heal aimed at a unit
            // that has already died does nothing.
            if (cellIndex < 0 || cellIndex >= CellCount) return;
            BoardCell c = GetCellInternal(side, cellIndex);
            if (!IsOccupied(c)) return;

            // A stored maxHp of 0 means the cell has no cap of its own, so the unit type's default
            // max HP is used instead.
            int cap = (c.maxHp > 0) ? c.maxHp : GetUnitMaxHp(c.unitType);
            // Taking the larger of cap and current HP means a heal never lowers a unit that is
            // already above its cap. Example: hp 7 with cap 5 and a heal of 2 gives min(9, 7) = 7;
            // hp 3 with cap 5 and a heal of 4 gives min(7, 5) = 5.
            int unitMaxHp = Mathf.Max(cap, c.hp);
            int newHp = Mathf.Min(c.hp + amount, unitMaxHp);
            
            // The cell is rebuilt field by field, keeping every field but hp and maxHp. maxHp is
            // written back as at least 1, so a cell that fell back to the unit default now stores
            // that cap.
            var updated = new BoardCell
            {
                unitType = c.unitType,
                owner = c.owner,
                hp = (byte)newHp,
                atk = c.atk,
                maxHp = (byte)Mathf.Max(cap, 1),
                flags = c.flags
            };
            SetCellInternal(side, cellIndex, updated);
            
            if (log) Debug.Log($"[GM] ApplyHeal: ({side},{cellIndex}) heal={amount} hp={c.hp}->{newHp} maxHp={cap}");
        }

        /// <summary>
        /// Adds atkBuff to attack and hpBuff to both hp and maxHp, so a positive HP buff raises
        /// current and maximum HP together.
        /// </summary>
        void ActionQueue.IActionQueueContext.ApplyBuff(int side, int cellIndex, int atkBuff, int hpBuff)
        {
            if (cellIndex < 0 || cellIndex >= CellCount) return;
            BoardCell c = GetCellInternal(side, cellIndex);
            if (!IsOccupied(c)) return;

            // The clamps keep every value inside a byte. HP and maxHp floor at 1, so a negative
            // buff never kills. Example: atk 3, hp 2, maxHp 2 with buffs -5 and -4 gives atk 0, hp
            // 1, maxHp 1.
            int newAtk = Mathf.Clamp(c.atk + atkBuff, 0, 255);
            int newHp = Mathf.Clamp(c.hp + hpBuff, 1, 255);
            int newMaxHp = Mathf.Clamp(c.maxHp + hpBuff, 1, 255);
            
            var updated = new BoardCell
            {
                unitType = c.unitType,
                owner = c.owner,
                hp = (byte)newHp,
                maxHp = (byte)newMaxHp,
                atk = (byte)newAtk,
                flags = c.flags
            };
            SetCellInternal(side, cellIndex, updated);
            
            if (log) Debug.Log($"[GM] ApplyBuff: ({side},{cellIndex}) atk+{atkBuff} hp+{hpBuff}");
        }

        void ActionQueue.IActionQueueContext.CheckVictoryCondition()
        {
            // Victory resolution is delegated to the manager's shared end-of-match check, so the
            // queue can ask for it after any action that may have changed base HP.
            CheckAndEndMatchIfNeeded();
        }

        void ActionQueue.IActionQueueContext.ApplyBaseHeal(int side, int amount)
        {
            // Base heals are capped at the starting base HP. Side 0 updates BaseHP0; any other
            // side value updates BaseHP1.
            int StartingBaseHP = startingBaseHP;
            if (side == 0)
                BaseHP0 = Mathf.Min(BaseHP0 + amount, StartingBaseHP);
            else
                BaseHP1 = Mathf.Min(BaseHP1 + amount, StartingBaseHP);
            
            if (log) Debug.Log($"[GM] ApplyBaseHeal: side={side} heal={amount} -> Base{side} HP={(side == 0 ? BaseHP0 : BaseHP1)}");
        }

        /// <summary>現在のエネルギーを取得</summary>
        public int GetCurrentEnergy(int side) => side == 0 ? Energy0 : Energy1;
        /// <summary>最大エネルギーを取得</summary>
        public int GetMaxEnergy(int side) => side == 0 ? EnergyCap0 : EnergyCap1;
        /// <summary>
        /// The explicit interface members forward to the public getters, so the queue and other
        /// callers read energy through the same side-0-or-else-side-1 lookup.
        /// </summary>
        int ActionQueue.IActionQueueContext.GetCurrentEnergy(int side) => GetCurrentEnergy(side);
        int ActionQueue.IActionQueueContext.GetMaxEnergy(int side) => GetMaxEnergy(side);

        /// <summary>指定 Unit に対応する Card を Discard パイルへ積む。サーバーのみ実行。</summary>
        void ActionQueue.IActionQueueContext.PushUnitCardToDiscard(int side, int unitType)
        {
            // Discard pile changes happen only on the state authority. If no card maps to the unit
            // type, nothing is pushed.
            if (!HasStateAuthority) return;
            if (CardContent.TryGetByUnitType(unitType, out CardDef cardDef))
            {
                PushDiscard(side, cardDef.Id);
                if (log) Debug.Log($"[ActionQueue] PushUnitCardToDiscard: side={side} unit={unitType} → card={cardDef.Id}");
            }
        }

        /// <summary>
        /// Gained energy is capped at the side's current maximum. Example: 3 energy with a cap of 5
        /// and a gain of 4 gives 5.
        /// </summary>
        void ActionQueue.IActionQueueContext.GainEnergy(int side, int amount)
        {
            int max = GetMaxEnergy(side);
            int current = GetCurrentEnergy(side);
            int newEnergy = Mathf.Min(current + amount, max);

            if (side == 0)
                Energy0 = newEnergy;
            else
                Energy1 = newEnergy;

            if (log) Debug.Log($"[GM] GainEnergy: side={side} amount={amount} -> {current} -> {newEnergy}");
        }

        void ActionQueue.IActionQueueContext.SpendEnergy(int side, int amount)
        {
            int current = GetCurrentEnergy(side);
            // Spending floors at 0 and does not check whether enough energy was available.
            // Example: spending 5 from 3 gives 0.
            int newEnergy = Mathf.Max(0, current - amount);

            if (side == 0)
                Energy0 = newEnergy;
            else
                Energy1 = newEnergy;

            if (log) Debug.Log($"[GM] SpendEnergy: side={side} amount={amount} -> {current} -> {newEnergy}");
        }

        void ActionQueue.IActionQueueContext.DiscardRandomCards(int side, int count)
        {
            // Routes to a helper that empties random hand slots without pushing the removed cards
            // to the discard pile; DiscardRandomFromHand is the variant that does push them.
            DiscardRandomCardsInternal(side, count);
        }

        /// <summary>
        /// Unlike the deck and hand-to-discard helpers, this one passes side through without
        /// ClampSide.
        /// </summary>
        private void DiscardRandomCardsInternal(int side, int count)
        {
            if (!HasStateAuthority) return;

            int handCount = CountHandCards(side);
            if (handCount == 0) return;

            // The request is capped by the cards actually in hand, so asking for 5 with 2 in hand
            // removes 2.
            int discardCount = Mathf.Min(count, handCount);
            
            for (int i = 0; i < discardCount; i++)
            {
                // The list of filled slots is rebuilt on every pass, because the previous pass
                // emptied one slot and must not be picked again.
                List<int> nonEmptyIndices = new List<int>();
                for (int j = 0; j < MaxHandSize; j++)
                {
                    if (GetHandId(side, j) != CardId.None)
                        nonEmptyIndices.Add(j);
                }

                if (nonEmptyIndices.Count == 0) break;

                int randomIdx = nonEmptyIndices[UnityEngine.Random.Range(0, nonEmptyIndices.Count)];
                CardId discardedId = GetHandId(side, randomIdx);
                SetHandId(side, randomIdx, CardId.None);
                
                if (log) Debug.Log($"[GM] DiscardRandom: side={side} slot={randomIdx} card={discardedId}");
            }

            // Compaction runs once after all removals, so slot indices stay stable while the loop
            // picks by index. The count update and the resend then reflect the final hand.
            CompactHandLeft(side);
            UpdateHandCountIfAuthority(side);

            // クライアントへ通知
            PlayerRef p = (side == 0) ? Player0 : Player1;
            // If no player occupies the seat, the hand is changed but nobody is sent an update.
            if (p != PlayerRef.None)
            {
                SendCurrentHandToPlayerIfAuthority(p, false);
            }
        }

        void ActionQueue.IActionQueueContext.DiscardRandomFromDeck(int side, int count)
        {
            // Routes to the deck helper, which moves random cards from the draw stack into the
            // discard pile.
            DiscardRandomFromDeckInternal(side, count);
        }

        private void DiscardRandomFromDeckInternal(int side, int count)
        {
            if (!HasStateAuthority) return;
            // Side is clamped before indexing _drawStack and _drawCount, so a bad side value
            // cannot index outside the per-side arrays.
            side = ClampSide(side);

            // _drawCount is the number of live cards in the side's draw stack; the slots past it
            // are unused.
            int deckCount = _drawCount[side];
            if (deckCount <= 0) return;

            int discardCount = Mathf.Min(count, deckCount);
            
            for (int i = 0; i < discardCount; i++)
            {
                // The count is read again each pass, because the previous pass shrank it by one.
                deckCount = _drawCount[side];
                if (deckCount <= 0) break;

                // The pick is uniform over the live slots 0 to count-1, and the card is pushed to
                // discard before its slot is overwritten.
                int randomIdx = UnityEngine.Random.Range(0, deckCount);
                CardId discardedId = _drawStack[side][randomIdx];
                
                // Discardに移動
                PushDiscard(side, discardedId);

                // デッキから削除（末尾と交換して削除）
                _drawStack[side][randomIdx] = _drawStack[side][deckCount - 1];
                // Swap-with-last removal takes constant time but changes the order. Example:
                // [A,B,C,D] with the pick at 1 discards B, moves D into slot 1 and clears slot 3,
                // leaving [A,D,C] and a count of 3.
                _drawStack[side][deckCount - 1] = CardId.None;
                _drawCount[side]--;
                
                if (log) Debug.Log($"[GM] DiscardFromDeck: side={side} card={discardedId} (deck {deckCount}->{_drawCount[side]})");
            }
        }

        void ActionQueue.IActionQueueContext.DiscardRandomFromHand(int side, int count)
        {
            // Routes to the helper that discards random hand cards into the discard pile.
            DiscardRandomFromHandInternal(side, count);
        }

        private void DiscardRandomFromHandInternal(int side, int count)
        {
            if (!HasStateAuthority) return;
            side = ClampSide(side);

            int handCount = CountHandCards(side);
            if (handCount == 0) return;

            // Capped by the hand size, just as in the plain random-discard helper.
            int discardCount = Mathf.Min(count, handCount);
            
            for (int i = 0; i < discardCount; i++)
            {
                // 手札から非空のスロットを収集
                List<int> nonEmptyIndices = new List<int>();
                for (int j = 0; j < MaxHandSize; j++)
                {
                    if (GetHandId(side, j) != CardId.None)
                        nonEmptyIndices.Add(j);
                }

                if (nonEmptyIndices.Count == 0) break;

                // ランダムに選ぶ
                int randomIdx = nonEmptyIndices[UnityEngine.Random.Range(0, nonEmptyIndices.Count)];
                // The card id is read before the slot is cleared, because after SetHandId the slot
                // holds CardId.None and the identity would be lost.
                CardId discardedId = GetHandId(side, randomIdx);
                
                // Discardに移動
                PushDiscard(side, discardedId);
                SetHandId(side, randomIdx, CardId.None);
                
                if (log) Debug.Log($"[GM] DiscardFromHand: side={side} slot={randomIdx} card={discardedId}");
            }

            // As with the other hand discard, compaction, the count update and the client resend
            // run once, after every removal.
            CompactHandLeft(side);
            UpdateHandCountIfAuthority(side);

            PlayerRef p = (side == 0) ? Player0 : Player1;
            if (p != PlayerRef.None)
            {
                SendCurrentHandToPlayerIfAuthority(p, false);
            }
        }

        List<CardEffectEntry> ActionQueue.IActionQueueContext.GetCardEffects(int cardId)
        {
            // Ids of 0 or below return null without a lookup. Unknown ids also return null, so
            // callers through the interface must handle null.
            if (cardId <= 0) return null;
            if (CardContent.TryGet((CardId)cardId, out CardDef card))
            {
                return card.effects;
            }
            return null;
        }

        /// <summary>カードIDから効果リストを取得（パブリック版）</summary>
        public List<CardEffectEntry> GetCardEffects(int cardId)
        {
            if (CardContent.TryGet((CardId)cardId, out CardDef card))
            {
                return card.effects;
            }
            return new List<CardEffectEntry>();
        }

        /// <summary>
        /// Forwards to the manager's existing draw routine, so queue-driven draws follow the same
        /// rules as normal draws.
        /// </summary>
        void ActionQueue.IActionQueueContext.DrawCards(int side, int count)
        {
            // 既存の DrawCards を呼び出す
            DrawCards(side, count);
        }

        void ActionQueue.IActionQueueContext.RecordActionToStream(ActionQueue.GameAction action)
        {
            // Each resolved action is recorded into the manager's action stream;
            // BroadcastActionStream below sends the stream out.
            RecordActionToStream(action);
        }

        void ActionQueue.IActionQueueContext.BroadcastActionStream()
        {
            BroadcastActionStream();
        }

        #region Handlers

        // -------------------------
        // プレイ対象指定
        // -------------------------

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_RequestPlayTargeting(byte side, byte cellIndex, ushort cardId, ushort unitType, byte filter)
        {
            // Sent by the state authority to every peer. Each peer compares its own local side
            // with the caster side, and only the caster's client raises the targeting event.
            if (log) Debug.Log($"[GM] RPC_RequestPlayTargeting: side={side}, cell={cellIndex}");
            
            int localSide = GetLocalSide();
            if (localSide == side)
            {
                if (log) Debug.Log($"[GM] ★ This is my Play! Showing targeting UI");
                // The filter travels as a byte and is cast back to TargetFilter here, so its
                // values must fit in a byte.
                OnPlayTargetingRequired?.Invoke(side, cellIndex, cardId, unitType, (TargetFilter)filter);
            }
            else
            {
                if (log) Debug.Log($"[GM] Not my Play (localSide={localSide}, casterSide={side})");
            }
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        private void RPC_CompletePlay(byte targetSide, byte targetIndex)
        {
            Debug.LogWarning("[GM] RPC_CompletePlay is obsolete");
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        private void RPC_SkipPlay()
        {
            Debug.LogWarning("[GM] RPC_SkipPlay is obsolete");
        }

        /// <summary> 攻撃を ActionQueue に入れて順に処理（サーバーから呼ぶ）。 </summary>
        public void AttackViaQueue(int attackerSide, int attackerIndex, int targetSide, int targetIndex)
        {
            // Server only, and a missing queue means nothing happens. The attack counter is not
            // touched in either case.
            if (!HasStateAuthority) return;
            if (_actionQueue == null) return; // 未初期化なら何もしない

            BoardCell attacker = GetCellInternal(attackerSide, attackerIndex);
            if (!IsOccupied(attacker)) return;

            // The attack counter goes up when the attack is enqueued, not when it resolves, so the
            // unit cannot queue a second attack before the first one is processed.
            IncrementAttacksUsed(attackerSide, attackerIndex);
            int atk = attacker.atk;
            // Damage is the attacker's attack at enqueue time. A buff or debuff that lands before
            // the queue reaches this action does not change that amount.
            ProjectDual.ActionQueue.GameAction act = ProjectDual.ActionQueue.GameAction.Attack(attackerSide, attackerIndex, targetSide, targetIndex, atk);
            _actionQueue.EnqueueAction(act);
            BoardCell target = GetCellInternal(targetSide, targetIndex);
            // The visual effect fires at once. Its lethal flag compares the target's current HP
            // with atk, so it reflects the board at enqueue time, and the damage is clamped to a
            // byte for the RPC.
            RPC_AttackFx((byte)attackerSide, (byte)attackerIndex, (byte)targetSide, (byte)targetIndex, (byte)Mathf.Clamp(atk, 0, 255), target.hp <= atk, (byte)target.unitType);

            if (log)
                Debug.Log($"[GM] ★ Attack enqueued: ({attackerSide},{attackerIndex}) -> ({targetSide},{targetIndex}) dmg={atk}");
        }

        /// <summary> 攻撃を実行（RpcAttackUnit から呼ぶ）。キュー経由で実行する。 </summary>
        public void ExecuteAttackViaQueue(int attackerSide, int attackerIndex, int targetSide, int targetIndex)
        {
            // Thin entry point used by the unit-attack request path; all checks live in
            // AttackViaQueue.
            AttackViaQueue(attackerSide, attackerIndex, targetSide, targetIndex);
        }

        /// <summary> ★ ベース攻撃を ActionQueue に入れて順に処理（サーバーから呼ぶ）。 </summary>
        public void AttackBaseViaQueue(int attackerSide, int attackerIndex)
        {
            if (!HasStateAuthority) return;
            if (_actionQueue == null) return;

            BoardCell attacker = GetCellInternal(attackerSide, attackerIndex);
            if (!IsOccupied(attacker)) return;

            // As with unit attacks, the counter goes up when the attack is queued. No
            // visual-effect RPC is sent here.
            IncrementAttacksUsed(attackerSide, attackerIndex);
            int atk = attacker.atk;
            ProjectDual.ActionQueue.GameAction act = ProjectDual.ActionQueue.GameAction.AttackBase(attackerSide, attackerIndex, atk);
            _actionQueue.EnqueueAction(act);

            if (log)
                Debug.Log($"[GM] ★ Base attack enqueued: ({attackerSide},{attackerIndex})");
        }

        /// <summary> ベース攻撃を実行（RpcAttackBase から呼ぶ）。キュー経由で実行する。 </summary>
        public void ExecuteBaseAttackViaQueue(int attackerSide, int attackerIndex)
        {
            // Thin entry point used by the base-attack request path; all checks live in
            // AttackBaseViaQueue.
            AttackBaseViaQueue(attackerSide, attackerIndex);
        }

        /// <summary>Unit の Summon を ActionQueue に入れて実行（サーバーから呼ぶ）。</summary>
        public void SummonUnitViaQueue(int side, int cellIndex, int unitType, int cardId = 0, int selectedTargetSide = -1, int selectedTargetIndex = -1)
        {
            if (!HasStateAuthority) return;
            if (_actionQueue == null) return;
            // No occupancy or cell-range check is done here, so checking the summon cell is left
            // to whoever resolves the action. A target of -1 means no selected target.
            ProjectDual.ActionQueue.GameAction act = ProjectDual.ActionQueue.GameAction.Summon(side, cellIndex, unitType, cardId, selectedTargetSide, selectedTargetIndex);
            _actionQueue.EnqueueAction(act);
            if (log) Debug.Log($"[GM] ★ Summon enqueued: ({side},{cellIndex}) type={unitType} card={cardId}");
        }

        /// <summary>Spell を ActionQueue に入れて実行（サーバーから呼ぶ）。</summary>
        public void ExecuteSpellViaQueue(int cardId, int casterSide, int selectedTargetSide = -1, int selectedTargetIndex = -1)
        {
            if (!HasStateAuthority) return;
            if (_actionQueue == null) return;
            // Target side and index of -1 mean the spell was cast without a selected target.
            ProjectDual.ActionQueue.GameAction act = ProjectDual.ActionQueue.GameAction.Spell(casterSide, cardId, selectedTargetSide, selectedTargetIndex);
            _actionQueue.EnqueueAction(act);
            if (log) Debug.Log($"[GM] ★ Spell enqueued: cardId={cardId} caster={casterSide} target=({selectedTargetSide},{selectedTargetIndex})");
        }

        /// <summary>def のカードで PlayCard アクションを ActionQueue に入れて実行（サーバーのみ）。</summary>
        public void PlayCardViaQueue(in ProjectDual.Cards.CardDef def, int casterSide, int summonIndex, int playTargetSide, int playTargetIndex)
        {
            if (!HasStateAuthority) return;
            if (_actionQueue == null) return;
            // Only the card's id goes into the action, so later resolution looks the definition up
            // again by id.
            ProjectDual.ActionQueue.GameAction act = ProjectDual.ActionQueue.GameAction.PlayCard(casterSide, def.cardId, summonIndex, playTargetSide, playTargetIndex);
            _actionQueue.EnqueueAction(act);
            if (log) Debug.Log($"[GM] ★ PlayCard enqueued: card={def.name} summon={summonIndex} " +
                $"PlayTarget=({playTargetSide},{playTargetIndex})");
        }

        /// <summary>
        /// カード確定時: Summon カードは PlayCard、それ以外は Spell として ActionQueue に入れる（サーバーのみ）。
        /// </summary>
        public void ExecuteCardViaQueue(in ProjectDual.Cards.CardDef def, int casterSide, int selectedCell, int selectedSide)
        {
            if (!HasStateAuthority) return;
            if (_actionQueue == null) return;

            // Summon cards use selectedCell as the cell to summon into and get no separate play
            // target.
            if (def.IsSummonCard)
            {
                PlayCardViaQueue(in def, casterSide, summonIndex: selectedCell, playTargetSide: -1, playTargetIndex: -1);
                return;
            }

            // SPELL: PlayCard に載せず Spell として ActionQueue に入れる
            ExecuteSpellViaQueue(def.cardId, casterSide, selectedSide, selectedCell);
        }

        #endregion

        #region ActionQueue Context Methods

        /// <summary>アクションキューが処理中かどうか（演出等で判定に使用）</summary>
        public bool IsActionQueueProcessing => _actionQueue != null && _actionQueue.IsProcessing;
        /// <summary>アクションキューが空かどうか</summary>
        public bool IsActionQueueEmpty => _actionQueue == null || _actionQueue.IsEmpty;

        #endregion

        // =======================================================================
        // UnitTrigger 用コンテキストメソッド
        // =======================================================================

        /// <summary>指定した unitType の Unit から指定トリガーのエフェクトを取得</summary>
        List<CardEffectEntry> ActionQueue.IActionQueueContext.GetUnitTriggerEffects(int unitType, EffectTrigger trigger)
        {
            // A new list is returned on every call. It is empty when the unit type is unknown or
            // has no effects.
            var result = new List<CardEffectEntry>();
            
            if (!ProjectDual.Units.UnitContent.TryGetDef(unitType, out var unitDef))
            {
                return result;
            }
            
            if (unitDef.effects == null || unitDef.effects.Count == 0)
            {
                return result;
            }
            
            // UnitDef の effects をスキャンして trigger と一致するものを追加
            foreach (var entry in unitDef.effects)
            {
                // Only valid entries whose trigger matches are kept, in the order the unit
                // definition lists them.
                if (entry.IsValid && entry.trigger == trigger)
                {
                    result.Add(entry);
                }
            }
            
            if (log && result.Count > 0)
            {
                UnityEngine.Debug.Log($"[GM] GetUnitTriggerEffects: unitType={unitType} trigger={trigger} found={result.Count}");
            }
            
            return result;
        }

        /// <summary>盤面上で指定トリガーを持つ全ユニットを走査</summary>
        List<(int side, int index, int unitType)> ActionQueue.IActionQueueContext.GetUnitsWithTrigger(EffectTrigger trigger)
        {
            var result = new List<(int side, int index, int unitType)>();
            
            // Scans side 0, then side 1, each in cell index order, so the result order is the same
            // on every run.
            for (int side = 0; side < 2; side++)
            {
                for (int index = 0; index < CellCount; index++)
                {
                    BoardCell c = GetCellInternal(side, index);
                    if (!IsOccupied(c)) continue;
                    
                    int unitType = c.unitType;
                    if (!ProjectDual.Units.UnitContent.TryGetDef(unitType, out var unitDef)) continue;
                    
                    // trigger を含むエフェクトがあるか確認
                    if (unitDef.effects == null || unitDef.effects.Count == 0) continue;
                    
                    foreach (var entry in unitDef.effects)
                    {
                        if (entry.IsValid && entry.trigger == trigger)
                        {
                            result.Add((side, index, unitType));
                            // The break adds each unit at most once, even if several of its
                            // effects share the trigger.
                            break;
                        }
                    }
                }
            }

            if (log && result.Count > 0)
            {
                UnityEngine.Debug.Log($"[GM] GetUnitsWithTrigger: trigger={trigger} found={result.Count} units");
            }

            return result;
        }

        /// <summary>
        /// Silence, bounce and transform forward to the manager's own implementations, so
        /// queue-driven and direct calls share one code path.
        /// </summary>
        void ActionQueue.IActionQueueContext.SilenceUnit(int side, int index)
        {
            SilenceUnit(side, index);
        }

        int ActionQueue.IActionQueueContext.BounceUnitToHand(int side, int index)
        {
            return BounceUnitToHand(side, index);
        }

        void ActionQueue.IActionQueueContext.TransformUnit(int side, int index, int newUnitType)
        {
            TransformUnit(side, index, newUnitType);
        }

        /// <summary>
        /// Board dimensions are exposed so queued effects can do the same row and column math used
        /// below.
        /// </summary>
        int ActionQueue.IActionQueueContext.BoardCols => BoardCols;
        int ActionQueue.IActionQueueContext.BoardRows => BoardRows;

        PatternId ActionQueue.IActionQueueContext.GetUnitAttackPattern(int unitType)
        {
            if (!ProjectDual.Units.UnitContent.TryGetDef(unitType, out var unitDef))
                return PatternId.Single; // デフォルト
            return unitDef.attackPattern;
        }

        void ActionQueue.IActionQueueContext.GrantKeyword(int side, int cellIndex, int keywordId)
        {
            // Server only. Out-of-range or empty cells are ignored before the cell is read.
            if (!HasStateAuthority) return;
            if (cellIndex < 0 || cellIndex >= CellCount) return;
            if (!IsOccupied(side, cellIndex)) return;

            var cell = GetCellInternal(side, cellIndex);

            switch (keywordId)
            {
                case 1: // Haste
                    // Sets the bit with value 8 and clears the bit with value 2, since 253 has
                    // every bit set except that one. Only then is the cell written back.
                    cell.flags |= 8;
                    cell.flags &= 253;
                    SetCellInternal(side, cellIndex, cell);
                    // 攻撃回数をリセットして即座に攻撃可能にする
                    var ref0 = side == 0 ? AttacksUsed0 : AttacksUsed1;
                    // This case also sets the cell's attack counter to 0, so the unit can attack
                    // again this turn.
                    ref0.Set(cellIndex, 0); // 攻撃回数リセット
                    break;
                    
                case 2: // Vigilance
                    cell.flags |= 4;
                    SetCellInternal(side, cellIndex, cell);
                    break;
                    
                case 3: // Rush
                    cell.flags |= 1;
                    SetCellInternal(side, cellIndex, cell);
                    break;
                    
                // An unknown keyword returns before the FX RPC, so clients see no effect for it.
                default:
                    if (log) Debug.LogWarning($"[AQ Context] Unknown keywordId: {keywordId}");
                    return;
            }

            // FXを発動
            RPC_GrantKeywordFx((byte)side, (byte)cellIndex, (byte)keywordId);
        }

        /// <summary>
        /// Returns -1 when every cell on the side is taken; otherwise each empty cell is equally
        /// likely.
        /// </summary>
        int ActionQueue.IActionQueueContext.FindRandomEmptyCell(int side)
        {
            var emptyCells = new List<int>();
            for (int i = 0; i < CellCount; i++)
            {
                if (!IsOccupied(side, i))
                    emptyCells.Add(i);
            }

            if (emptyCells.Count == 0) return -1;
            return emptyCells[UnityEngine.Random.Range(0, emptyCells.Count)];
        }

        /// <summary>指定セルの上下左右にある空きセルからランダムに返す。置けるセルがなければ -1。</summary>
        int ActionQueue.IActionQueueContext.FindRandomEmptyAdjacentCell(int side, int originCell)
        {
            if (originCell < 0 || originCell >= CellCount)
                return -1;
            // Cells are stored row by row. Example with BoardCols 3: origin 4 is row 1, column 1,
            // and its neighbours are cells 1, 7, 3 and 5.
            int r = originCell / BoardCols;
            int c = originCell % BoardCols;
            var candidates = new List<int>(4);
            void TryAdd(int nr, int nc)
            {
                // Neighbours off the board are skipped, so a corner cell has at most two
                // candidates and an edge cell at most three.
                if (nr < 0 || nr >= BoardRows || nc < 0 || nc >= BoardCols) return;
                int idx = nr * BoardCols + nc;
                if (!IsOccupied(side, idx)) candidates.Add(idx);
            }
            TryAdd(r - 1, c);
            TryAdd(r + 1, c);
            TryAdd(r, c - 1);
            TryAdd(r, c + 1);
            if (candidates.Count == 0) return -1;
            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        int ActionQueue.IActionQueueContext.GetRandomUnitType(CardSearchFilter filter)
        {
            // 条件に合う Unit（＝条件に合う Card のうち summon できるもの）を全て抽出する
            var candidates = new List<int>();
            // Every byte-sized unit type from 1 to 255 is tried. A type counts only if it has both
            // a unit definition and a card that maps to it.
            for (int unitType = 1; unitType <= 255; unitType++)
            {
                if (!ProjectDual.Units.UnitContent.TryGetDef(unitType, out var udef)) continue;
                if (!CardContent.TryGetByUnitType(unitType, out var cdef)) continue;

                // Summon 可能なカードのみ
                if (filter.onlySummonCards && !cdef.IsSummonCard) continue;
                // コスト範囲
                if (filter.maxCost >= 0 && cdef.cost > filter.maxCost) continue;
                // A negative bound switches that side of the cost range off. Example: maxCost 3
                // with minCost -1 accepts any card costing 3 or less.
                if (filter.minCost >= 0 && cdef.cost < filter.minCost) continue;
                // 種族・属性
                if (filter.tribe != Tribe.None && filter.tribe != Tribe.All && udef.tribe != filter.tribe) continue;
                // A tribe or element filter of None or All matches every unit.
                if (filter.element != Element.None && filter.element != Element.All && udef.element != filter.element) continue;

                candidates.Add(unitType);
            }

            // 0 signals that nothing matched, so callers must treat 0 as no unit.
            if (candidates.Count == 0) return 0; // 合致なし

            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        int ActionQueue.IActionQueueContext.GetBaseHp(int side)
        {
            // Side 0 reads BaseHP0; any other value reads BaseHP1.
            return side == 0 ? BaseHP0 : BaseHP1;
        }

        int ActionQueue.IActionQueueContext.GetHandCount(int side)
        {
            return CountHandCards(side);
        }

        /// <summary>
        /// Counts the occupied cells on one side by checking every cell index.
        /// </summary>
        int ActionQueue.IActionQueueContext.CountUnitsOnSide(int side)
        {
            int count = 0;
            for (int i = 0; i < CellCount; i++)
            {
                if (IsOccupied(side, i)) count++;
            }
            return count;
        }

        /// <summary>
        /// Interpolates from the largest noise at skill 0 to the smallest at skill 1. Mathf.Lerp
        /// clamps its third argument to 0..1, so 0.5 gives the midpoint and values outside that
        /// range stop at the ends.
        /// </summary>
        float PlacementNoise => Mathf.Lerp(PlacementNoiseMax, PlacementNoiseMin, _aiSkillLevel);

    }
}
