/*
 * Declares the game-side operations the action queue uses to read and change a match: board cells
 * and unit stats, unit lookup tables, energy, hand and deck, triggers, keywords, random targeting
 * and the recorded action stream with its broadcast. Cells travel as plain object values, so
 * callers fetch one with GetCell and pass it to the accessors that read occupancy, HP, attack and
 * unit type. Units are otherwise named by side and cell index, and card effects come back as lists
 * of CardEffectEntry.
 */
using System.Collections.Generic;
using ProjectDual.Cards;

namespace ProjectDual.ActionQueue
{
    /// <summary>
    /// ActionQueue가 게임 상태를 변경하기 위한 인터페이스.
    /// </summary>
    public interface IActionQueueContext
    {
        /// <summary>
        /// 이 클라이언트가 State Authority 보유 여부.
        /// Host/Single Player: true, Client: false
        /// </summary>
        bool HasStateAuthority { get; }

        // Board state
        int CellCount { get; }
        /// <summary>
        /// Returns an untyped cell; only the accessors below that take an object read it, and
        /// SetCell writes one back.
        /// </summary>
        object GetCell(int side, int index);
        void SetCell(int side, int index, object cell);
        void ClearCell(int side, int index);
        bool IsCellOccupied(object cell);
        int GetCellHp(object cell);
        int GetCellAtk(object cell);
        int GetCellUnitType(object cell);
        /// <summary>
        /// Takes and returns a cell value rather than a position, so putting the damaged result on
        /// the board goes through SetCell.
        /// </summary>
        object CreateCellWithDamage(object cell, int damage);

        // Game logic helpers
        int GetUnitMaxHp(int unitType);
        void SummonUnitForQueue(int side, int cellIndex, int unitType);
        int GetUnitCardId(int side, int cellIndex);
        void IncrementAttacksUsed(int side, int index);
        void ApplyBaseAttack(int attackerSide, int attackerIndex, int damage);
        void ApplyBaseHeal(int side, int amount);
        void ApplyHeal(int side, int cellIndex, int amount);
        void ApplyBuff(int side, int cellIndex, int atkBuff, int hpBuff);
        void CheckVictoryCondition();
        void BreakStealth(int side, int index);
        void SilenceUnit(int side, int index);
        int BounceUnitToHand(int side, int index);
        void TransformUnit(int side, int index, int newUnitType);
        List<CardEffectEntry> GetCardEffects(int cardId);
        void DrawCards(int side, int count);
        void DiscardRandomCards(int side, int count);
        void DiscardRandomFromDeck(int side, int count);
        void DiscardRandomFromHand(int side, int count);
        /// <summary>
        /// Takes a unit type, not a card id, unlike GetUnitCardId above.
        /// </summary>
        void PushUnitCardToDiscard(int side, int unitType);
        void GainEnergy(int side, int amount);
        void SpendEnergy(int side, int amount);
        int GetCurrentEnergy(int side);
        int GetMaxEnergy(int side);

        // Trigger system
        List<CardEffectEntry> GetUnitTriggerEffects(int unitType, EffectTrigger trigger);
        /// <summary>
        /// Each tuple gives a unit's side, cell index and unit type, the same triple other members
        /// take as separate arguments.
        /// </summary>
        List<(int side, int index, int unitType)> GetUnitsWithTrigger(EffectTrigger trigger);
        /// <summary>
        /// Returns a PatternId, the shared attack and targeting pattern enum.
        /// </summary>
        PatternId GetUnitAttackPattern(int unitType);
        int BoardCols { get; }
        int BoardRows { get; }

        // Action Stream (recording)
        void RecordActionToStream(GameAction action);

        // Network broadcast for effect-recorded Action Stream
        void BroadcastActionStream();

        // Keyword system
        void GrantKeyword(int side, int cellIndex, int keywordId);
        // Targeting helpers for AI effects
        int FindRandomEmptyCell(int side);
        int FindRandomEmptyAdjacentCell(int side, int originCell);
        int GetRandomUnitType(CardSearchFilter filter);

        // State queries
        int GetBaseHp(int side);
        int GetHandCount(int side);
        int CountUnitsOnSide(int side);
    }
}
