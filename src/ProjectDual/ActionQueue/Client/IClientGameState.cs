/*
 * Declares the client-side game state operations, grouped into board, resource, card, status,
 * special-effect, query and snapshot calls. Board calls name a unit by an int side and a cell
 * index, while base, energy and card calls take a side alone. Mutators cover damage, healing,
 * spawning, buffs, energy, hand and deck changes, attack counters and effects such as silence,
 * bounce and transform. Query methods read cell and base values back.
 */
namespace ProjectDual.ActionQueue.Client
{
    /// <summary>
    /// 클라이언트 게임 상태 인터페이스
    /// ActionQueueExecutor의 각 핸들러에 전달되는 대상 객체
    /// </summary>
    public interface IClientGameState
    {
        // === Board ===
        void ApplyDamage(int side, int index, int damage, bool resultsInDeath);
        void ApplyHeal(int side, int index, int amount);
        void ClearCell(int side, int index);
        void SpawnUnit(int side, int index, int unitType, int hp, int atk);
        void ApplyBuff(int side, int index, int atkChange, int hpChange);
        void ApplyBaseDamage(int side, int damage);
        void ApplyBaseHeal(int side, int amount);

        // === Resources ===
        void SetEnergy(int side, int current, int max);
        void SpendEnergy(int side, int amount);
        void GainEnergy(int side, int amount);

        // === Cards ===
        void DrawCard(int side, int cardId);
        void DiscardCard(int side, int handIndex);
        /// <summary>
        /// DiscardFromDeck and DiscardFromHand take a count, whereas DiscardCard above names one
        /// hand slot by its index.
        /// </summary>
        void DiscardFromDeck(int side, int count);
        void DiscardFromHand(int side, int count);
        void PlayCard(int side, int cardId, int handIndex);

        // === Status ===
        void BreakStealth(int side, int index);
        void IncrementAttacksUsed(int side, int index);
        void ResetAttacksUsed(int side, int index);

        // === Special Effects ===
        void SilenceUnit(int side, int index);
        void BounceUnit(int side, int index);
        void TransformUnit(int side, int index, int newUnitType);
        void GrantKeyword(int side, int index, int keywordId);

        // === Queries (Event Redirection용) ===
        int GetCellHp(int side, int index);
        int GetCellAtk(int side, int index);
        int GetCellUnitType(int side, int index);
        bool IsCellOccupied(int side, int index);
        int GetBaseHp(int side);

        // === Snapshot ===
        void LoadSnapshot(ushort[] snapshotData);
        /// <summary>
        /// Returns the state in the same ushort[] form that LoadSnapshot accepts.
        /// </summary>
        ushort[] CreateSnapshot();
    }
}
