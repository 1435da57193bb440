using Fusion;
using UnityEngine;
using ProjectDual.ActionQueue;
using ProjectDual.Cards;
using ProjectDual.Units;

namespace ProjectDual.Net
{
    public partial class BattleNetGameManager : NetworkBehaviour, IActionQueueContext, INetworkRunnerCallbacks, CardEffectExecutor.IGameContext
    {
        #region Networked Match State

        // Boards: CellCount cells per side, row-major (row × BoardCols + column).
        [Networked] private NetworkArray<BoardCell> Board0 { get; } = new NetworkArray<BoardCell>(CellCount);
        [Networked] private NetworkArray<BoardCell> Board1 { get; } = new NetworkArray<BoardCell>(CellCount);

        // Attacks made this turn by the unit in each cell.
        [Networked] private NetworkArray<byte> AttacksUsed0 { get; } = new NetworkArray<byte>(CellCount);
        [Networked] private NetworkArray<byte> AttacksUsed1 { get; } = new NetworkArray<byte>(CellCount);

        // Players: side 0 is Player0, side 1 is Player1 (the AI in single player).
        [Networked] public PlayerRef Player0 { get; private set; }
        [Networked] public PlayerRef Player1 { get; private set; }
        [Networked] public PlayerRef ActivePlayer { get; private set; }

        [Networked] public GamePhase CurrentPhase { get; private set; }
        [Networked] public int TurnCount { get; private set; }
        [Networked] private int TurnEventId { get; set; }

        [Networked] public int BaseHP0 { get; private set; }
        [Networked] public int BaseHP1 { get; private set; }

        [Networked] public int Energy0 { get; private set; }
        [Networked] public int Energy1 { get; private set; }
        [Networked] public int EnergyCap0 { get; private set; }
        [Networked] public int EnergyCap1 { get; private set; }

        [Networked] private int HandCount0 { get; set; }
        [Networked] private int HandCount1 { get; set; }

        // Fatigue: empty-deck draws per side and the last hit.
        [Networked] private int Fatigue0 { get; set; }
        [Networked] private int Fatigue1 { get; set; }
        [Networked] private int LastFatigueSide { get; set; }
        [Networked] private int LastFatigueDamage { get; set; }
        [Networked] private int FatigueEventId { get; set; }

        // Result of the last row/column combat round.
        [Networked] private int LastCombatAttackerSide { get; set; }
        [Networked] private int LastCombatBaseDmg { get; set; }
        [Networked] private int LastCombatKills { get; set; }
        [Networked] private int LastCombatTotalDmgToUnits { get; set; }

        [Networked] public bool Mulligan0Done { get; private set; }
        [Networked] public bool Mulligan1Done { get; private set; }
        [Networked] public TickTimer MulliganTimer { get; private set; }

        [Networked] private TickTimer TurnTimer { get; set; }
        [Networked] private bool LastTurnWasTimeout { get; set; }
        [Networked] private PlayerRef LastTurnPlayer { get; set; }

        // A card accepted by RPC_PlayCard, waiting for ResolveTimer.
        [Networked] private bool IsResolving { get; set; }
        [Networked] private TickTimer ResolveTimer { get; set; }
        [Networked] private ushort PendingCardId { get; set; }
        [Networked] private byte PendingCasterSide { get; set; }
        [Networked] private byte PendingHandIndex { get; set; }
        [Networked] private ushort PendingTargetIndex { get; set; }

        /// <summary>True while the ActionQueue resolves actions (board auto-sync is paused).</summary>
        [Networked] public bool IsQueueProcessing { get; private set; }

        [Networked] public bool MatchEnded { get; private set; }
        /// <summary>None with MatchEnded set is a draw.</summary>
        [Networked] public PlayerRef Winner { get; private set; }
        [Networked] private int MatchEventId { get; set; }
        [Networked] private TickTimer ReturnLobbyTimer { get; set; }

        #endregion

        #region Sides

        /// <summary>0 for Player0, 1 for Player1, -1 for anyone else (or None).</summary>
        public int GetSideOfPlayer(PlayerRef player)
        {
            if (player == PlayerRef.None) return -1;
            if (player == Player0) return 0;
            if (player == Player1) return 1;
            return -1;
        }

        /// <summary>The side of this peer's player; 0 until the seats are known.</summary>
        public int GetLocalSide()
        {
            if (Runner == null) return 0;
            return ClampSide(GetSideOfPlayer(Runner.LocalPlayer));
        }

        #endregion

        #region Cells

        private BoardCell GetCellInternal(int side, int index)
        {
            return (side == 0) ? Board0.Get(index) : Board1.Get(index);
        }

        private void SetCellInternal(int side, int index, BoardCell cell)
        {
            if (side == 0) Board0.Set(index, cell);
            else Board1.Set(index, cell);
        }

        /// <summary>The cell at (side, index); an empty cell for an index off the board.</summary>
        public BoardCell GetCell(int side, int index)
        {
            if (index < 0 || index >= CellCount) return default;
            return GetCellInternal(side, index);
        }

        /// <summary>A cell holds a unit while its unitType is set; a unit at 0 HP stays until its death clears the cell.</summary>
        public bool IsOccupied(BoardCell cell) => cell.unitType != 0;

        public bool IsOccupied(int side, int cellIndex) => IsOccupied(GetCell(side, cellIndex));

        public bool IsCellStealthed(int side, int cellIndex)
        {
            var cell = GetCell(side, cellIndex);
            return IsOccupied(cell) && (cell.flags & CellFlags.Stealthed) != 0;
        }

        void IActionQueueContext.BreakStealth(int side, int index)
        {
            if (index < 0 || index >= CellCount) return;
            var cell = GetCellInternal(side, index);
            if ((cell.flags & CellFlags.Stealthed) == 0) return;
            cell.flags &= unchecked((byte)~CellFlags.Stealthed);
            SetCellInternal(side, index, cell);
            if (log) Debug.Log($"[GM] BreakStealth: ({side},{index})");
        }

        /// <summary>
        /// A fresh unit of the type at full HP, marked JustSummoned (it cannot attack this turn
        /// unless it has charge) and Stealthed when the unit has stealth.
        /// </summary>
        private BoardCell MakeUnit(byte owner, ushort unitType)
        {
            int maxHp = UnitContent.GetMaxHp(unitType);
            byte flags = CellFlags.JustSummoned;
            if (UnitContent.HasStealth(unitType)) flags |= CellFlags.Stealthed;
            return new BoardCell
            {
                unitType = unitType,
                owner = owner,
                hp = (byte)Mathf.Clamp(maxHp, 0, 255),
                atk = (byte)Mathf.Clamp(UnitContent.GetAtk(unitType), 0, 255),
                maxHp = (byte)Mathf.Clamp(maxHp, 0, 255),
                flags = flags
            };
        }

        private byte GetUnitMaxHp(int unitType) => (byte)Mathf.Clamp(UnitContent.GetMaxHp(unitType), 0, 255);

        private int FindFirstEmptyCell(int side)
        {
            for (int i = 0; i < CellCount; i++)
                if (!IsOccupied(side, i)) return i;
            return -1;
        }

        /// <summary>Units summoned on an earlier turn lose their summoning sickness.</summary>
        private void ClearAllJustSummoned(int side)
        {
            for (int i = 0; i < CellCount; i++)
            {
                var cell = GetCellInternal(side, i);
                if ((cell.flags & CellFlags.JustSummoned) == 0) continue;
                cell.flags &= unchecked((byte)~CellFlags.JustSummoned);
                SetCellInternal(side, i, cell);
            }
        }

        /// <summary>Silence puts the unit back to its base stats.</summary>
        public void SilenceUnit(int side, int index)
        {
            if (!HasStateAuthority) return;
            if (index < 0 || index >= CellCount) return;
            var cell = GetCellInternal(side, index);
            if (!IsOccupied(cell)) return;
            if (!UnitContent.TryGetDef(cell.unitType, out var def)) return;

            cell.hp = (byte)Mathf.Clamp(def.maxHp, 0, 255);
            cell.maxHp = cell.hp;
            cell.atk = (byte)Mathf.Clamp(def.atk, 0, 255);
            SetCellInternal(side, index, cell);

            if (log) Debug.Log($"[Board] SilenceUnit: ({side},{index}) -> hp={cell.hp} atk={cell.atk}");
        }

        private void InitBoardsIfAuthority()
        {
            if (!HasStateAuthority) return;
            Board0.Clear();
            Board1.Clear();
            AttacksUsed0.Clear();
            AttacksUsed1.Clear();
        }

        #endregion

        #region Energy

        public int GetEnergy(int side) => GetCurrentEnergy(side);

        private void SetEnergy(int side, int energy) => ((CardEffectExecutor.IGameContext)this).SetEnergy(side, energy);

        #endregion

        #region Summon Request

        /// <summary>Summons a unit of the type to a cell of the local player's board, without a card.</summary>
        public void RequestSummon(int cellIndex, int unitType)
        {
            if (!Object || Runner == null) return;
            if (ActivePlayer != PlayerRef.None && Runner.LocalPlayer != ActivePlayer) return;
            RPC_Summon((byte)cellIndex, (ushort)unitType);
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        private void RPC_Summon(byte cellIndex, ushort unitType, RpcInfo info = default)
        {
            if (!HasStateAuthority) return;
            if (MatchEnded || CurrentPhase != GamePhase.Playing) return;

            PlayerRef src = info.Source;
            if (src == PlayerRef.None && Runner != null) src = Runner.LocalPlayer;
            if (ActivePlayer != PlayerRef.None && src != ActivePlayer) return;

            int side = GetSideOfPlayer(src);
            if (side < 0 || cellIndex >= CellCount || IsOccupied(side, cellIndex) || !UnitContent.IsValid(unitType))
            {
                if (log) Debug.LogWarning($"[GM] Summon rejected: side={side} cell={cellIndex} type={unitType}");
                return;
            }

            SummonUnitViaQueue(side, cellIndex, unitType);
        }

        #endregion

        /// <summary>The AI opponent's turn in single player (ticked by FixedUpdateNetwork).</summary>
        partial void ProcessAITurnIfNeeded();
    }
}
