using System;
using System.Collections.Generic;
using UnityEngine;
using ProjectDual.Cards;
using ProjectDual.Units;

namespace ProjectDual.ActionQueue
{
    /// <summary>
    /// A game action that can be queued, ordered by CardUID, and executed.
    /// Supports the hierarchical targeting system (bible Section 3.3):
    /// - Actions have explicit sides instead of isEnemyTarget bools
    /// - Effect actions carry targeting info from CardEffectEntry
    /// - CardEffect actions carry source type (Play/Spell/Testament)
    /// </summary>
    [Serializable]
    public class GameAction
    {
        public GameActionType Type;
        
        /// <summary>
        /// Side of the source (who did this action).
        /// </summary>
        public int SourceSide;
        
        /// <summary>
        /// Cell index of the source (-1 = base/player).
        /// </summary>
        public int SourceIndex = -1;
        
        /// <summary>
        /// Side of the target (who receives the action).
        /// </summary>
        public int TargetSide;
        
        /// <summary>
        /// Cell index of the target (-1 = base/player).
        /// </summary>
        public int TargetIndex = -1;
        
        public int Value;
        public int Value2;
        public int UnitType;
        public int CardId;
        public bool ResultsInDeath;
        
        /// <summary>
        /// Timestamp for ordering within same batch.
        /// </summary>
        public float CreatedTime;

        /// <summary>
        /// Set CreatedTime from the current Unity clock.
        /// Call before enqueueing so actions sort in the order they were created.
        /// </summary>
        public void SetCreatedTimeNow() => CreatedTime = UnityEngine.Time.time;

        // --- New fields for hierarchical targeting system ---

        /// <summary>
        /// How this card effect was triggered (Play, Spell, or Testament).
        /// Only used when Type == CardEffect.
        /// </summary>
        public EffectSource EffectSource;

        /// <summary>
        /// Side of player-selected explicit target (-1 if none).
        /// Used for Form 1 (PlayCard — player-selected) targeting.
        /// </summary>
        public int SelectedTargetSide = -1;

        /// <summary>
        /// Cell index of player-selected explicit target (-1 if none).
        /// </summary>
        public int SelectedTargetIndex = -1;

        /// <summary>
        /// Cell index to summon into for PlayCard actions (-1 if none).
        /// </summary>
        public int SummonIndex = -1;

        // --- Fields for Effect action type (granular card effects) ---

        /// <summary>
        /// The specific effect type to execute (Damage, Heal, BuffStats, etc.).
        /// </summary>
        public EffectType EffectType;

        /// <summary>
        /// How targets are selected at runtime (Select, Auto, All, ChosenCell).
        /// </summary>
        public TargetingMode TargetingMode;

        /// <summary>
        /// Which units are eligible (Enemy, Ally, Base, All).
        /// </summary>
        public TargetFilter TargetFilter;

        /// <summary>
        /// When this effect fires (OnPlay, Testament, etc.).
        /// </summary>
        public EffectTrigger EffectTrigger;

        /// <summary>
        /// The numeric value for the effect (damage, heal, card count, etc.).
        /// </summary>
        public int EffectValue;

        /// <summary>
        /// The second numeric value (element, buff ATK, etc.).
        /// </summary>
        public int EffectValue2;

        // --- Card Movement Fields ---
        
        /// <summary>
        /// Filter parameters for card search actions (keywords, element, unit type, cost range).
        /// </summary>
        public CardSearchFilter SearchFilter;

        /// <summary>
        /// Card ID for shuffle-back operations.
        /// </summary>
        public CardId ShuffleCardId;

        // --- Execution tracking ---

        /// <summary>
        /// Whether this action has been executed.
        /// </summary>
        public bool IsExecuted;

        /// <summary>
        /// Whether this action has been visualized.
        /// </summary>
        public bool IsVisualized;

        /// <summary>
        /// Derived actions created during execution.
        /// </summary>
        public List<GameAction> DerivedActions = new();

        public GameAction()
        {
            // These reassignments repeat the field initializers, keeping -1 as "none" and the
            // base/player marker on every construction path.
            CreatedTime = 0f;
            TargetIndex = -1;
            SourceIndex = -1;
            SelectedTargetSide = -1;
            SelectedTargetIndex = -1;
        }

        /// <summary>
        /// Chains to the parameterless constructor so the -1 defaults hold before the type is set.
        /// </summary>
        public GameAction(GameActionType type) : this()
        {
            Type = type;
        }
        
        /// <summary>
        /// True if this Effect action needs runtime target selection resolution.
        /// </summary>
        public bool RequiresTargetSelection =>
            Type == GameActionType.Effect
            && TargetingMode == TargetingMode.Select
            && TargetIndex < 0
            && TargetSide < 0;

        /// <summary>
        /// Record an action derived from this one during execution.
        /// </summary>
        public void AddDerivedAction(GameAction action)
        {
            // Null actions are ignored rather than stored, so consumers iterating DerivedActions
            // never see null entries.
            if (action != null && DerivedActions != null)
            {
                DerivedActions.Add(action);
            }
        }
        
        // --- Factory methods ---
        
        public static GameAction Attack(int attackerSide, int attackerIndex, int targetSide, int targetIndex, int damage)
        {
            return new GameAction(GameActionType.Attack)
            {
                SourceSide = attackerSide,
                SourceIndex = attackerIndex,
                TargetSide = targetSide,
                TargetIndex = targetIndex,
                Value = damage
            };
        }

        public static GameAction AttackBase(int attackerSide, int attackerIndex, int damage)
        {
            // Sides are 0 and 1, so the opponent is always 1 - attackerSide. For example, attacker
            // side 0 hits base side 1. The index -1 marks the base rather than a cell.
            return new GameAction(GameActionType.AttackBase)
            {
                SourceSide = attackerSide,
                SourceIndex = attackerIndex,
                TargetSide = 1 - attackerSide,
                TargetIndex = -1,
                Value = damage
            };
        }

        /// <summary>
        /// The attacker defaults to (-1,-1) when the damage has no unit source.
        /// </summary>
        public static GameAction TakeDamage(int side, int cellIndex, int damage, int unitType, bool resultsInDeath = false,
            int attackerSide = -1, int attackerIndex = -1)
        {
            return new GameAction(GameActionType.TakeDamage)
            {
                SourceSide = attackerSide,
                SourceIndex = attackerIndex,
                TargetSide = side,
                TargetIndex = cellIndex,
                Value = damage,
                UnitType = unitType,
                ResultsInDeath = resultsInDeath
            };
        }

        public static GameAction TakeHeal(int side, int cellIndex, int healAmount, int unitType)
        {
            return new GameAction(GameActionType.TakeHeal)
            {
                TargetSide = side,
                TargetIndex = cellIndex,
                Value = healAmount,
                UnitType = unitType
            };
        }

        public static GameAction Death(int side, int cellIndex, int unitType)
        {
            // Death and CellClear put the affected cell in the Source fields, not the Target
            // fields.
            return new GameAction(GameActionType.Death)
            {
                SourceSide = side,
                SourceIndex = cellIndex,
                UnitType = unitType
            };
        }

        public static GameAction CellClear(int side, int cellIndex)
        {
            return new GameAction(GameActionType.CellClear)
            {
                SourceSide = side,
                SourceIndex = cellIndex
            };
        }
        
        /// <summary>
        /// Create a card effect action with explicit source and targeting info.
        /// </summary>
        public static GameAction CardEffect(EffectSource source, int casterSide, int casterIndex,
            int cardId, int selectedTargetSide = -1, int selectedTargetIndex = -1)
        {
            return new GameAction(GameActionType.CardEffect)
            {
                EffectSource = source,
                SourceSide = casterSide,
                SourceIndex = casterIndex,
                CardId = cardId,
                SelectedTargetSide = selectedTargetSide,
                SelectedTargetIndex = selectedTargetIndex
            };
        }
        
        /// <summary>
        /// Convenience: create a Play card effect action.
        /// </summary>
        public static GameAction Play(int side, int cellIndex, int cardId,
            int selectedTargetSide = -1, int selectedTargetIndex = -1)
        {
            // Play and Testament keep the unit's cell as SourceIndex. Spell, below, uses -1
            // because it has no caster cell.
            return CardEffect(EffectSource.Unit, side, cellIndex, cardId,
                selectedTargetSide, selectedTargetIndex);
        }

        /// <summary>
        /// Convenience: create a Testament card effect action.
        /// </summary>
        public static GameAction Testament(int side, int cellIndex, int cardId)
        {
            return CardEffect(EffectSource.Trigger, side, cellIndex, cardId);
        }

        /// <summary>
        /// Create a PlayCard action for spell (from hand) or Play (from deck).
        /// PlayCard owns the play ceremony + effect resolution.
        /// Caster selects its own targets (no interrupt flow for own-caster).
        /// </summary>
        public static GameAction PlayCard(int casterSide, int cardId,
            int summonIndex = -1,
            int selectedTargetSide = -1, int selectedTargetIndex = -1)
        {
            // PlayCard is always tagged as a Spell source with no caster cell (-1), even when it
            // is summoning into SummonIndex.
            return new GameAction(GameActionType.PlayCard)
            {
                EffectSource = EffectSource.Card,
                SourceSide = casterSide,
                SourceIndex = -1,
                CardId = cardId,
                SummonIndex = summonIndex,
                SelectedTargetSide = selectedTargetSide,
                SelectedTargetIndex = selectedTargetIndex
            };
        }

        /// <summary>
        /// Convenience: create a Spell card effect action.
        /// </summary>
        public static GameAction Spell(int casterSide, int cardId,
            int selectedTargetSide = -1, int selectedTargetIndex = -1)
        {
            // The -1 source index marks a caster with no board cell.
            return CardEffect(EffectSource.Card, casterSide, -1, cardId,
                selectedTargetSide, selectedTargetIndex);
        }
        
        /// <summary>
        /// Create a granular per-effect action from a CardEffectEntry.
        /// The resulting action will be expanded by EffectExpander before execution.
        /// </summary>
        public static GameAction Effect(in CardEffectEntry effect, int sourceSide, int sourceIndex,
            EffectSource source, int sourceId, int targetSide = -1, int targetIndex = -1)
        {
            // TargetSide and TargetIndex default to -1, meaning unresolved. For Select mode, that
            // is what makes RequiresTargetSelection true until a concrete target is written in.
            return new GameAction(GameActionType.Effect)
            {
                SourceSide = sourceSide,
                SourceIndex = sourceIndex,
                EffectSource = source,
                EffectType = effect.type,
                TargetingMode = effect.targetingMode,
                TargetFilter = effect.targetFilter,
                EffectTrigger = effect.trigger,
                EffectValue = effect.value,
                EffectValue2 = effect.value2,
                CardId = source == EffectSource.Card ? sourceId : 0,
                UnitType = source != EffectSource.Card ? sourceId : 0,
                TargetSide = targetSide,
                TargetIndex = targetIndex
            };
        }
        
        /// <summary>
        /// Clone this action with updated target — used by EffectExpander for multi-target effects.
        /// </summary>
        public GameAction WithTarget(int targetSide, int targetIndex)
        {
            // The clone starts as a fresh action. IsExecuted and IsVisualized are false,
            // CreatedTime is 0 and DerivedActions is a new empty list, so the execution state of
            // the original never leaks into the per-target copies.
            return new GameAction(Type)
            {
                SourceSide = SourceSide,
                SourceIndex = SourceIndex,
                TargetSide = targetSide,
                TargetIndex = targetIndex,
                Value = Value,
                Value2 = Value2,
                UnitType = UnitType,
                CardId = CardId,
                ResultsInDeath = ResultsInDeath,
                EffectSource = EffectSource,
                SelectedTargetSide = SelectedTargetSide,
                SelectedTargetIndex = SelectedTargetIndex,
                SummonIndex = SummonIndex,
                EffectType = EffectType,
                TargetingMode = TargetingMode,
                TargetFilter = TargetFilter,
                EffectTrigger = EffectTrigger,
                EffectValue = EffectValue,
                EffectValue2 = EffectValue2
            };
        }
        
        // --- Summon actions ---

        public static GameAction Summon(int side, int cellIndex, int unitType, int cardId = 0,
            int selectedTargetSide = -1, int selectedTargetIndex = -1)
        {
            return new GameAction(GameActionType.SummonUnit)
            {
                SourceSide = side,
                SourceIndex = cellIndex,
                UnitType = unitType,
                CardId = cardId,
                SelectedTargetSide = selectedTargetSide,
                SelectedTargetIndex = selectedTargetIndex
            };
        }

        public static GameAction SpawnVisual(int side, int cellIndex, int unitType)
        {
            return new GameAction(GameActionType.SpawnVisual)
            {
                SourceSide = side,
                SourceIndex = cellIndex,
                UnitType = unitType
            };
        }

        // --- Card actions ---
        
        public static GameAction DrawCard(int side, int count = 1)
        {
            // Count-based card actions keep the count in Value and the acting side in SourceSide,
            // with no target fields set.
            return new GameAction(GameActionType.DrawCard)
            {
                SourceSide = side,
                Value = count
            };
        }

        public static GameAction OnCardDrawTrigger(int side, int count = 1)
        {
            return new GameAction(GameActionType.OnCardDrawTrigger)
            {
                SourceSide = side,
                Value = count
            };
        }

        /// <summary>
        /// Discard a number of cards from hand.
        /// </summary>
        public static GameAction DiscardCard(int side, int count = 1)
        {
            return new GameAction(GameActionType.DiscardCard)
            {
                SourceSide = side,
                Value = count
            };
        }
        
        /// <summary>
        /// Force-discard cards from the top of the deck.
        /// </summary>
        public static GameAction DiscardFromDeck(int side, int count = 1)
        {
            return new GameAction(GameActionType.DiscardFromDeck)
            {
                SourceSide = side,
                Value = count
            };
        }

        // --- Card movement actions ---

        public static GameAction SearchDeck(int side, CardSearchFilter filter, int count = 1)
        {
            // Card-movement factories produce Effect actions keyed by EffectType, so they take the
            // Effect path and not a dedicated action type. The count lives in EffectValue, not
            // Value.
            return new GameAction(GameActionType.Effect)
            {
                SourceSide = side,
                EffectType = EffectType.SearchDeck,
                EffectValue = count,
                SearchFilter = filter
            };
        }

        public static GameAction SearchDiscard(int side, CardSearchFilter filter, int count = 1)
        {
            return new GameAction(GameActionType.Effect)
            {
                SourceSide = side,
                EffectType = EffectType.SearchDiscard,
                EffectValue = count,
                SearchFilter = filter
            };
        }

        public static GameAction SummonFromDeck(int side, CardSearchFilter filter, int targetCell = -1, int count = 1)
        {
            // A negative targetCell leaves the summon cell unchosen (-1).
            return new GameAction(GameActionType.Effect)
            {
                SourceSide = side,
                TargetIndex = targetCell,
                EffectType = EffectType.SummonFromDeck,
                EffectValue = count,
                SearchFilter = filter
            };
        }

        public static GameAction SummonFromDiscard(int side, CardSearchFilter filter, int targetCell = -1, int count = 1)
        {
            return new GameAction(GameActionType.Effect)
            {
                SourceSide = side,
                TargetIndex = targetCell,
                EffectType = EffectType.SummonFromDiscard,
                EffectValue = count,
                SearchFilter = filter
            };
        }

        public static GameAction AddTopCard(int side, int count = 1)
        {
            return new GameAction(GameActionType.Effect)
            {
                SourceSide = side,
                EffectType = EffectType.AddTopCard,
                EffectValue = count
            };
        }

        public static GameAction ShuffleIntoDeck(int side, CardId cardId)
        {
            // The CardId enum is stored through a ushort cast into the int CardId field.
            // ShuffleCardId is left untouched by this factory.
            return new GameAction(GameActionType.Effect)
            {
                SourceSide = side,
                CardId = (ushort)cardId,
                EffectType = EffectType.ShuffleIntoDeck
            };
        }

        // --- Buff/debuff actions ---
        
        public static GameAction ApplyBuff(int side, int cellIndex, int atkBuff, int hpBuff)
        {
            return new GameAction(GameActionType.ApplyBuff)
            {
                TargetSide = side,
                TargetIndex = cellIndex,
                Value = atkBuff,
                Value2 = hpBuff
            };
        }

        public static GameAction ApplyDebuff(int side, int cellIndex, int atkDebuff, int hpDebuff)
        {
            // Debuffs reuse the ApplyBuff type with negated amounts. Math.Abs means a caller may
            // pass either 2 or -2 and still get -2, so a debuff can never raise stats.
            return new GameAction(GameActionType.ApplyBuff)
            {
                TargetSide = side,
                TargetIndex = cellIndex,
                Value = -Math.Abs(atkDebuff),
                Value2 = -Math.Abs(hpDebuff)
            };
        }
        
        // --- New unit manipulation actions ---

        public static GameAction Silence(int targetSide, int targetIndex)
        {
            return new GameAction(GameActionType.Silence)
            {
                TargetSide = targetSide,
                TargetIndex = targetIndex
            };
        }

        public static GameAction Bounce(int targetSide, int targetIndex)
        {
            return new GameAction(GameActionType.Bounce)
            {
                TargetSide = targetSide,
                TargetIndex = targetIndex
            };
        }

        public static GameAction Transform(int targetSide, int targetIndex, int newUnitType)
        {
            // UnitType holds the type that the target becomes, not its current type.
            return new GameAction(GameActionType.Transform)
            {
                TargetSide = targetSide,
                TargetIndex = targetIndex,
                UnitType = newUnitType
            };
        }

        public static GameAction GrantKeyword(int targetSide, int targetIndex, int keywordId)
        {
            // The keyword id travels in Value.
            return new GameAction(GameActionType.GrantKeyword)
            {
                TargetSide = targetSide,
                TargetIndex = targetIndex,
                Value = keywordId
            };
        }

        public static GameAction DiscardFromHand(int side, int count = 1)
        {
            return new GameAction(GameActionType.DiscardFromHand)
            {
                SourceSide = side,
                Value = count
            };
        }
        
        // --- Turn and energy actions ---
        
        public static GameAction TurnStart(int side)
        {
            return new GameAction(GameActionType.TurnStart)
            {
                SourceSide = side
            };
        }

        public static GameAction TurnEnd(int side)
        {
            return new GameAction(GameActionType.TurnEnd)
            {
                SourceSide = side
            };
        }

        public static GameAction GainEnergy(int side, int amount)
        {
            return new GameAction(GameActionType.GainEnergy)
            {
                SourceSide = side,
                Value = amount
            };
        }

        public static GameAction SpendEnergy(int side, int amount)
        {
            return new GameAction(GameActionType.SpendEnergy)
            {
                SourceSide = side,
                Value = amount
            };
        }

        // --- FX actions ---

        public static GameAction PatternFX(int targetSide, int originCell, int pattern, int element)
        {
            // TargetIndex holds the origin cell of the pattern, Value holds the pattern id and
            // Value2 holds the element.
            return new GameAction(GameActionType.PatternFX)
            {
                TargetSide = targetSide,
                TargetIndex = originCell,
                Value = pattern,
                Value2 = element
            };
        }
        
        /// <summary>
        /// Trigger area-wide visual FX for All-scope debuffs. Visualization only —
        /// does not mutate any state. Effect logic is handled per-target by the
        /// caller (QueueAllyAtkBuff etc. or the expander).
        /// Value = targetFilter (TargetFilter casted to int).
        /// Value2 = element (Element casted to int).
        /// </summary>
        public static GameAction AreaFX(int casterSide, int targetFilter, int element)
        {
            // Value and Value2 carry enum values cast to int, so receivers must cast them back to
            // TargetFilter and Element.
            return new GameAction(GameActionType.AreaFX)
            {
                SourceSide = casterSide,
                Value = targetFilter,
                Value2 = element
            };
        }

        public override string ToString()
        {
            // CardEffect, Effect and PlayCard print their own fields, because the generic Value
            // and Unit fields are unused or misleading for them.
            if (Type == GameActionType.CardEffect)
                return $"[{EffectSource}] Src=({SourceSide},{SourceIndex}) " +
                       $"Card={CardId} SelTgt=({SelectedTargetSide},{SelectedTargetIndex})";

            if (Type == GameActionType.Effect)
                return $"[Effect:{EffectType}] Src=({SourceSide},{SourceIndex}) " +
                       $"Mode={TargetingMode} Filter={TargetFilter} " +
                       $"Tgt=({TargetSide},{TargetIndex}) Val={EffectValue}" +
                       (RequiresTargetSelection ? " [NEEDS_TARGET]" : "");

            if (Type == GameActionType.PlayCard)
                return $"[PlayCard] Card={CardId} Caster={SourceSide} " +
                       $"Summon={SummonIndex} SelTgt=({SelectedTargetSide},{SelectedTargetIndex})";

            return $"[{Type}] Src=({SourceSide},{SourceIndex}) " +
                   $"Tgt=({TargetSide},{TargetIndex}) Val={Value} Unit={UnitType}";
        }
        
        // --- Serialization helpers for network transfer ---
        
        /// <summary>
        /// Serialize to a lightweight format for networking.
        /// Returns bytes: [Type(1), SrcSide(1), SrcIdx(1), TgtSide(1), TgtIdx(1), Value(2), UnitType(2), Death(1)]
        /// </summary>
        public void Serialize(out byte type, out byte srcSide, out byte srcIdx,
            out byte tgtSide, out byte tgtIdx, out short value, out ushort unitType, out bool death)
        {
            // Only the core fields travel in this format. Effect targeting, EffectValue, CardId,
            // SelectedTarget and SummonIndex are not included, so Effect, CardEffect and PlayCard
            // actions need their companion Serialize methods as well.
            type = (byte)Type;
            srcSide = (byte)SourceSide;
            // A negative index means the base or player, and it is sent as the reserved byte 255.
            // Real cell indices must therefore stay within 0..254. For example, -1 goes out as 255
            // and Deserialize turns it back into -1.
            srcIdx = (byte)(SourceIndex < 0 ? 255 : SourceIndex);
            tgtSide = (byte)TargetSide;
            tgtIdx = (byte)(TargetIndex < 0 ? 255 : TargetIndex);
            // Value is narrowed to 16 bits, so only amounts within -32768..32767 survive the trip.
            // A buff of -3 arrives as -3, but 40000 would not round-trip.
            value = (short)Value;
            // UnitType is narrowed to an unsigned 16-bit value, so the unit type ids sent here
            // must lie within 0..65535.
            unitType = (ushort)UnitType;
            death = ResultsInDeath;
        }

        /// <summary>
        /// Deserialize from network format.
        /// </summary>
        public static GameAction Deserialize(byte type, byte srcSide, byte srcIdx,
            byte tgtSide, byte tgtIdx, short value, ushort unitType, bool death)
        {
            return new GameAction((GameActionType)type)
            {
                SourceSide = srcSide == 255 ? -1 : srcSide,
                SourceIndex = srcIdx == 255 ? -1 : srcIdx,
                TargetSide = tgtSide,
                TargetIndex = tgtIdx == 255 ? -1 : tgtIdx,
                Value = value,
                UnitType = unitType,
                ResultsInDeath = death
            };
        }

        /// <summary>
        /// Serialize CardEffect extra fields for networking.
        /// Bytes: EffectSource(1), CardId(1), SelTgtSide(1), SelTgtIdx(1)
        /// </summary>
        public void SerializeCardEffect(out byte effectSource, out byte cardId,
            out byte selTgtSide, out byte selTgtIdx)
        {
            effectSource = (byte)EffectSource;
            // CardId is packed into a single byte, so card ids sent this way must be within
            // 0..255.
            cardId = (byte)CardId;
            // The selected-target side and index both use 255 to mean "none" (-1).
            selTgtSide = (byte)(SelectedTargetSide < 0 ? 255 : SelectedTargetSide);
            selTgtIdx = (byte)(SelectedTargetIndex < 0 ? 255 : SelectedTargetIndex);
        }

        /// <summary>
        /// Serialize PlayCard extra fields for networking.
        /// Bytes: CardId(1), SummonIndex(1), SelTgtSide(1), SelTgtIdx(1)
        /// </summary>
        public void SerializePlayCard(out byte cardId, out byte summonIdx,
            out byte selTgtSide, out byte selTgtIdx)
        {
            // The same one-byte limit applies as in SerializeCardEffect, and 255 again means
            // "none" for the index fields.
            cardId = (byte)CardId;
            summonIdx = (byte)(SummonIndex < 0 ? 255 : SummonIndex);
            selTgtSide = (byte)(SelectedTargetSide < 0 ? 255 : SelectedTargetSide);
            selTgtIdx = (byte)(SelectedTargetIndex < 0 ? 255 : SelectedTargetIndex);
        }

        /// <summary>
        /// Deserialize a PlayCard action from network format.
        /// </summary>
        public static GameAction DeserializePlayCard(byte srcSide, byte cardId, byte summonIdx,
            byte selTgtSide, byte selTgtIdx)
        {
            // SourceIndex keeps its default of -1 because a PlayCard caster has no board cell.
            // EffectSource is not part of the packed bytes, so it stays at the enum default here
            // rather than the Spell value set by PlayCard().
            return new GameAction(GameActionType.PlayCard)
            {
                SourceSide = srcSide,
                CardId = cardId,
                SummonIndex = summonIdx == 255 ? -1 : summonIdx,
                SelectedTargetSide = selTgtSide == 255 ? -1 : selTgtSide,
                SelectedTargetIndex = selTgtIdx == 255 ? -1 : selTgtIdx
            };
        }
    }
}
