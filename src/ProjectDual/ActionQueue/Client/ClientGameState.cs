/*
 * Holds the client's copy of both boards, base HP, energy and hands. The replayed action stream
 * changes it one call at a time, and LoadSnapshot replaces it wholesale. Board methods check side
 * and cell through Valid and ignore bad coordinates, while side-only methods fold any side into 0
 * or 1 through S. A cell whose unitType is 0 is empty, and the damage, heal, buff, silence,
 * transform and keyword calls skip it. Hands hold card ids in draw order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.ActionQueue.Client
{
    /// <summary>
    /// 클라이언트 게임 상태
    /// The client's replica of the match, replayed from the host's ActionStream by
    /// ActionStreamPlayer and reset from the host's state snapshot. Snapshot layout (the same as
    /// BattleNetGameManager.CreateStateSnapshot): base HP 0/1, energy 0/1, max energy 0/1, then
    /// for side 0 and then side 1, five values per cell: unitType, hp, atk, maxHp, stealth (1/0).
    /// </summary>
    public class ClientGameState : MonoBehaviour, IClientGameState
    {
        /// <summary>
        /// Snapshot length is HeaderSize + Sides × CellCount × ValuesPerCell = 6 + 2 × 12 × 5 = 126
        /// values; changing any of these four constants changes the layout that LoadSnapshot and
        /// CreateSnapshot share.
        /// </summary>
        private const int Sides = 2;
        private const int CellCount = 12;
        private const int HeaderSize = 6;
        private const int ValuesPerCell = 5;

        /// <summary>
        /// default(Cell) is an empty cell, since unitType 0 marks no unit, and ClearCell relies on
        /// this. attacksUsed is not in the snapshot, so LoadSnapshot resets it to 0 for every cell.
        /// </summary>
        private struct Cell
        {
            public int unitType;
            public int hp;
            public int atk;
            public int maxHp;
            public bool stealthed;
            public int attacksUsed;
        }

        [SerializeField] private bool log = false;

        private readonly Cell[,] _cells = new Cell[Sides, CellCount];
        private readonly int[] _baseHp = new int[Sides];
        private readonly int[] _energy = new int[Sides];
        private readonly int[] _maxEnergy = new int[Sides];
        private readonly List<int>[] _hand = { new List<int>(), new List<int>() };
        /// <summary>
        /// Stays -1 until SetLocalSide is called.
        /// </summary>
        private int _localSide = -1;

        public void SetLocalSide(int side)
        {
            _localSide = side;
            if (log) Debug.Log($"[ClientGameState] Local side={_localSide}");
        }

        /// <summary>
        /// Accepts only sides 0..1 and indexes 0..11, so board calls with other coordinates do
        /// nothing and queries return 0 or false.
        /// </summary>
        private static bool Valid(int side, int index) => side >= 0 && side < Sides && index >= 0 && index < CellCount;
        /// <summary>
        /// Folds any side into an array slot: 0 and negatives map to 0, everything else to 1, so
        /// side 5 changes side 1's base, energy and hand.
        /// </summary>
        private static int S(int side) => side <= 0 ? 0 : 1;

        // === Board ===

        public void ApplyDamage(int side, int index, int damage, bool resultsInDeath)
        {
            if (!Valid(side, index) || _cells[side, index].unitType == 0) return;
            // Example: hp 4 taking 6 damage gives Max(0, -2) = 0 and the cell is cleared;
            // resultsInDeath clears it even when some hp would remain.
            int hp = Mathf.Max(0, _cells[side, index].hp - damage);
            if (resultsInDeath || hp <= 0) ClearCell(side, index);
            else _cells[side, index].hp = hp;
        }

        public void ApplyHeal(int side, int index, int amount)
        {
            if (!Valid(side, index) || _cells[side, index].unitType == 0) return;
            // The cap is the larger of maxHp and current hp, so healing never lowers a unit
            // already above its max. Example: maxHp 5, hp 3, heal 4 gives Min(7, 5) = 5.
            int cap = Mathf.Max(_cells[side, index].maxHp, _cells[side, index].hp);
            _cells[side, index].hp = Mathf.Min(_cells[side, index].hp + amount, cap);
        }

        public void ClearCell(int side, int index)
        {
            if (!Valid(side, index)) return;
            _cells[side, index] = default;
        }

        public void SpawnUnit(int side, int index, int unitType, int hp, int atk)
        {
            if (!Valid(side, index)) return;
            // Overwrites whatever the cell held; the unit starts with maxHp equal to hp, no
            // stealth and no attacks used.
            _cells[side, index] = new Cell { unitType = unitType, hp = hp, atk = atk, maxHp = hp };
        }

        public void ApplyBuff(int side, int index, int atkChange, int hpChange)
        {
            if (!Valid(side, index) || _cells[side, index].unitType == 0) return;
            // Attack stays within 0..255 and hp and maxHp within 1..255, so a negative hp buff
            // never kills. Example: atk 3 with atkChange -5 becomes 0; hp 2 with hpChange -4
            // becomes 1.
            _cells[side, index].atk = Mathf.Clamp(_cells[side, index].atk + atkChange, 0, 255);
            _cells[side, index].hp = Mathf.Clamp(_cells[side, index].hp + hpChange, 1, 255);
            _cells[side, index].maxHp = Mathf.Clamp(_cells[side, index].maxHp + hpChange, 1, 255);
        }

        public void ApplyBaseDamage(int side, int damage)
        {
            // Base HP floors at 0, so overkill damage leaves 0 rather than a negative value.
            _baseHp[S(side)] = Mathf.Max(0, _baseHp[S(side)] - damage);
        }

        public void ApplyBaseHeal(int side, int amount)
        {
            _baseHp[S(side)] += amount;
        }

        // === Resources ===

        public void SetEnergy(int side, int current, int max)
        {
            _energy[S(side)] = current;
            _maxEnergy[S(side)] = max;
        }

        public void SpendEnergy(int side, int amount)
        {
            _energy[S(side)] = Mathf.Max(0, _energy[S(side)] - amount);
        }

        public void GainEnergy(int side, int amount)
        {
            // Capped at the side's max energy, so 4 of 5 energy plus 3 ends at 5; only SetEnergy
            // raises the max.
            _energy[S(side)] = Mathf.Min(_energy[S(side)] + amount, _maxEnergy[S(side)]);
        }

        // === Cards ===

        public void DrawCard(int side, int cardId)
        {
            _hand[S(side)].Add(cardId);
        }

        public void DiscardCard(int side, int handIndex)
        {
            var hand = _hand[S(side)];
            if (handIndex >= 0 && handIndex < hand.Count) hand.RemoveAt(handIndex);
        }

        /// <summary>The deck stays on the host; the client has nothing of it to remove.</summary>
        public void DiscardFromDeck(int side, int count)
        {
            if (log) Debug.Log($"[ClientGameState] DiscardFromDeck: side={side} count={count}");
        }

        public void DiscardFromHand(int side, int count)
        {
            var hand = _hand[S(side)];
            // Removes from the front, the oldest cards drawn, since DrawCard appends. count is
            // clamped to 0..hand size: 5 with a 3-card hand removes all 3, a negative count
            // removes none.
            hand.RemoveRange(0, Mathf.Clamp(count, 0, hand.Count));
        }

        public void PlayCard(int side, int cardId, int handIndex)
        {
            var hand = _hand[S(side)];
            // Uses the given slot when it holds the same card; otherwise removes the first copy of
            // cardId anywhere in the hand, and nothing when the hand lacks it.
            if (handIndex >= 0 && handIndex < hand.Count && hand[handIndex] == cardId) hand.RemoveAt(handIndex);
            else hand.Remove(cardId);
        }

        // === Status ===

        public void BreakStealth(int side, int index)
        {
            if (Valid(side, index)) _cells[side, index].stealthed = false;
        }

        public void IncrementAttacksUsed(int side, int index)
        {
            if (Valid(side, index)) _cells[side, index].attacksUsed++;
        }

        public void ResetAttacksUsed(int side, int index)
        {
            if (Valid(side, index)) _cells[side, index].attacksUsed = 0;
        }

        // === Special Effects ===

        /// <summary>Silence puts the unit back to its base stats.</summary>
        public void SilenceUnit(int side, int index)
        {
            if (!Valid(side, index) || _cells[side, index].unitType == 0) return;
            // A unit type with no definition in UnitContent keeps its current stats; stealth and
            // attacksUsed are left as they are in either case.
            if (Units.UnitContent.TryGetDef(_cells[side, index].unitType, out var def))
            {
                _cells[side, index].hp = def.maxHp;
                _cells[side, index].atk = def.atk;
                _cells[side, index].maxHp = def.maxHp;
            }
        }

        public void BounceUnit(int side, int index)
        {
            ClearCell(side, index);
        }

        public void TransformUnit(int side, int index, int newUnitType)
        {
            if (!Valid(side, index) || _cells[side, index].unitType == 0) return;
            int hp = 0, atk = 0;
            // If newUnitType has no definition, the cell gets that type with 0 hp and 0 atk, so
            // IsCellOccupied reports it empty. Stealth and attacksUsed reset because a new Cell
            // replaces the old one.
            if (Units.UnitContent.TryGetDef(newUnitType, out var def)) { hp = def.maxHp; atk = def.atk; }
            _cells[side, index] = new Cell { unitType = newUnitType, hp = hp, atk = atk, maxHp = hp };
        }

        /// <summary>Keyword 3 is stealth; the others are not kept on the client.</summary>
        public void GrantKeyword(int side, int index, int keywordId)
        {
            if (!Valid(side, index) || _cells[side, index].unitType == 0) return;
            if (keywordId == 3) _cells[side, index].stealthed = true;
        }

        // === Queries ===

        public int GetCellHp(int side, int index) => Valid(side, index) ? _cells[side, index].hp : 0;
        public int GetCellAtk(int side, int index) => Valid(side, index) ? _cells[side, index].atk : 0;
        public int GetCellUnitType(int side, int index) => Valid(side, index) ? _cells[side, index].unitType : 0;
        /// <summary>
        /// Needs both a unit type above 0 and hp above 0.
        /// </summary>
        public bool IsCellOccupied(int side, int index) => Valid(side, index) && _cells[side, index].unitType > 0 && _cells[side, index].hp > 0;
        public int GetBaseHp(int side) => _baseHp[S(side)];

        // === Snapshot ===

        public void LoadSnapshot(ushort[] snapshotData)
        {
            // Null or short data leaves the current state untouched; longer data is accepted and
            // values past index 125 are ignored.
            if (snapshotData == null || snapshotData.Length < HeaderSize + Sides * CellCount * ValuesPerCell)
            {
                Debug.LogWarning($"[ClientGameState] Snapshot too short: {snapshotData?.Length ?? 0}");
                return;
            }

            int idx = 0;
            _baseHp[0] = snapshotData[idx++];
            _baseHp[1] = snapshotData[idx++];
            _energy[0] = snapshotData[idx++];
            _energy[1] = snapshotData[idx++];
            _maxEnergy[0] = snapshotData[idx++];
            _maxEnergy[1] = snapshotData[idx++];

            // Cell i of side s starts at 6 + (s × 12 + i) × 5; for example side 1, cell 3 starts
            // at 6 + 15 × 5 = 81. Hands are not in the snapshot and keep their contents.
            for (int side = 0; side < Sides; side++)
            {
                for (int i = 0; i < CellCount; i++)
                {
                    _cells[side, i] = new Cell
                    {
                        unitType = snapshotData[idx++],
                        hp = snapshotData[idx++],
                        atk = snapshotData[idx++],
                        maxHp = snapshotData[idx++],
                        stealthed = snapshotData[idx++] != 0,
                    };
                }
            }

            if (log) Debug.Log($"[ClientGameState] Snapshot loaded: HP {_baseHp[0]}/{_baseHp[1]}, EN {_energy[0]}/{_energy[1]}");
        }

        public ushort[] CreateSnapshot()
        {
            // Writes the same 126-value layout LoadSnapshot reads, so a snapshot made here loads
            // back to the same board, base HP and energy.
            var data = new ushort[HeaderSize + Sides * CellCount * ValuesPerCell];
            int idx = 0;
            data[idx++] = (ushort)_baseHp[0];
            data[idx++] = (ushort)_baseHp[1];
            data[idx++] = (ushort)_energy[0];
            data[idx++] = (ushort)_energy[1];
            data[idx++] = (ushort)_maxEnergy[0];
            data[idx++] = (ushort)_maxEnergy[1];

            for (int side = 0; side < Sides; side++)
            {
                for (int i = 0; i < CellCount; i++)
                {
                    var c = _cells[side, i];
                    data[idx++] = (ushort)c.unitType;
                    data[idx++] = (ushort)c.hp;
                    data[idx++] = (ushort)c.atk;
                    data[idx++] = (ushort)c.maxHp;
                    data[idx++] = (ushort)(c.stealthed ? 1 : 0);
                }
            }
            return data;
        }
    }
}
