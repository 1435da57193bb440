/*
 * Checks and carries out attacks on a two-sided board, and runs the turn, energy, player-seating
 * and match-end logic for the battle manager. A client calls RPC_Attack. The state authority
 * checks turn ownership, that the attacker is present, how many attacks it has used, and the taunt
 * and stealth rules, then passes the attack to ExecuteAttackViaQueue or ExecuteBaseAttackViaQueue.
 * Per-cell attack counters in AttacksUsed0/AttacksUsed1 are cleared for a side at its turn start.
 * Sides map to players through _turnOrder, which is rebuilt from Player0 and Player1. Match end
 * goes through EndMatchInternal, which sets MatchEnded once and can arm the lobby-return timer.
 */
using System;
using Fusion;
using Fusion.Sockets;
using ProjectDual.Units;
using UnityEngine;
using UnityEngine.SceneManagement;
using ProjectDual.InGameNet;

namespace ProjectDual.Net
{
    public partial class BattleNetGameManager : NetworkBehaviour
    {
        /// <summary>
        /// Only enemies in the attacker's own row can block a base attack. The base is open if
        /// direct attacks are enabled, if the defender has no units at all, or if every occupied
        /// cell in that row is stealthed or reported by IsCellProtectedByTaunt. For example, with
        /// one enemy in the attacker's row that is stealthed, the loop finds no blocker and returns
        /// true. The attacker cell itself is not checked here.
        /// </summary>
        public bool CanAttackBaseFromPosition(int attackerSide, int attackerIndex)
        {
            // Sides are 0 and 1, so subtracting from 1 gives the opposing side.
            int targetSide = 1 - attackerSide;
            int attackerRow = ToRow(attackerIndex);

            if (allowDirectBaseAttack)
            {
                return true;
            }

            if (!HasAnyUnitInternal(targetSide))
            {
                return true;
            }

            for (int col = 0; col < BoardCols; col++)
            {
                int enemyIndex = ToIndex(attackerRow, col);
                if (IsOccupied(GetCell(targetSide, enemyIndex)) &&
                    !IsCellStealthed(targetSide, enemyIndex) &&
                    !IsCellProtectedByTaunt(targetSide, enemyIndex))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads stealth from the unit type through UnitContent.HasStealth rather than from
        /// IsCellStealthed, and ignores taunt. A row outside 0..BoardRows-1 yields false.
        /// </summary>
        public bool HasTargetableUnitInRow(int side, int row)
        {
            if (row < 0 || row >= BoardRows) return false;
            for (int col = 0; col < BoardCols; col++)
            {
                int index = ToIndex(row, col);
                BoardCell cell = GetCell(side, index);
                if (IsOccupied(cell) && !UnitContent.HasStealth(cell.unitType))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// If outMask is null or shorter than CellCount, it is left untouched. If the unit cannot
        /// attack, the mask is cleared. Otherwise GetAttackableTargets fills it, and stealthed
        /// enemy cells are then removed.
        /// </summary>
        public void GetValidAttackTargets(int attackerSide, int attackerIndex, bool[] outMask)
        {
            if (outMask == null || outMask.Length < CellCount) return;

            if (!CanUnitAttack(attackerSide, attackerIndex))
            {
                for (int i = 0; i < CellCount; i++) outMask[i] = false;
                return;
            }

            bool canAttackBase;
            GetAttackableTargets(attackerSide, attackerIndex, outMask, out canAttackBase);

            int enemySide = 1 - attackerSide;
            for (int i = 0; i < CellCount; i++)
            {
                if (outMask[i] && IsCellStealthed(enemySide, i))
                    outMask[i] = false;
            }
        }

        /// <summary>
        /// Same as the overload above, but it also reports canAttackBase and does not remove
        /// stealthed cells itself. canAttackBase is false on every early return.
        /// </summary>
        public void GetValidAttackTargets(int attackerSide, int attackerIndex, bool[] outMask, out bool canAttackBase)
        {
            canAttackBase = false;
            if (outMask == null || outMask.Length < CellCount) return;

            if (!CanUnitAttack(attackerSide, attackerIndex))
            {
                for (int i = 0; i < CellCount; i++) outMask[i] = false;
                return;
            }

            GetAttackableTargets(attackerSide, attackerIndex, outMask, out canAttackBase);
        }

        /// <summary>
        /// Side-level check with no row blocking: in Manual mode during a live match, the base is
        /// open only when direct attacks are enabled or the defender has no units.
        /// </summary>
        public bool CanAttackEnemyBase(int attackerSide)
        {
            if (attackMode != AttackMode.Manual) return false;
            if (MatchEnded) return false;

            int defenderSide = 1 - attackerSide;
            if (allowDirectBaseAttack) return true;
            return !HasAnyUnitInternal(defenderSide);
        }

        /// <summary>
        /// Adds the Manual-mode, match-state, index-range and attacker-occupancy checks that
        /// CanAttackBaseFromPosition does not make.
        /// </summary>
        public bool CanAttackEnemyBase(int attackerSide, int attackerIndex)
        {
            if (attackMode != AttackMode.Manual) return false;
            if (MatchEnded) return false;
            if (attackerIndex < 0 || attackerIndex >= CellCount) return false;
            if (!IsOccupied(attackerSide, attackerIndex)) return false;
            return CanAttackBaseFromPosition(attackerSide, attackerIndex);
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        private void RPC_Attack(int attackerIndex, int targetIndex, RpcInfo info = default)
        {
            // Every check below runs only on the state authority, after SimCtx.BeginAuthority
            // accepts the call.
            if (!SimCtx.BeginAuthority(this)) return;
            if (Runner == null) return;
            if (MatchEnded) return;
            if (IsResolving) return;

            PlayerRef src = info.Source;
            // A call with no source player is treated as coming from the local player.
            if (src == PlayerRef.None && Runner != null) src = Runner.LocalPlayer;

            // With no active player set, the turn check is skipped and any source may attack.
            if (ActivePlayer != PlayerRef.None && src != ActivePlayer)
            {
                if (log) Debug.LogWarning($"[Combat] Attack REJECTED: Not active player. src={src}, active={ActivePlayer}");
                return;
            }

            int attackerSide = GetSideOfPlayer(src);
            int defenderSide = 1 - attackerSide;

            if (attackerIndex < 0 || attackerIndex >= CellCount)
            {
                if (log) Debug.LogWarning($"[Combat] Attack REJECTED: Invalid attackerIndex={attackerIndex}");
                return;
            }

            if (!IsOccupied(GetCellInternal(attackerSide, attackerIndex)))
            {
                if (log) Debug.LogWarning($"[Combat] Attack REJECTED: No unit at attackerIndex={attackerIndex}");
                return;
            }

            // Uses the per-turn counter that ResetAttacksUsedForSide clears. A unit at or above
            // AttacksPerUnitPerTurn is rejected before CanUnitAttack is consulted.
            int used = GetAttacksUsed(attackerSide, attackerIndex);
            if (used >= AttacksPerUnitPerTurn)
            {
                if (log) Debug.LogWarning($"[Combat] Attack REJECTED: Unit already attacked. used={used}");
                return;
            }

            if (!CanUnitAttack(attackerSide, attackerIndex))
            {
                if (log) Debug.LogWarning($"[Combat] Attack REJECTED: Unit cannot attack yet at attackerIndex={attackerIndex}");
                return;
            }

            // Any out-of-range target index means the enemy base. For example, -1 or CellCount
            // both take this branch, subject to the same-row blocking rule.
            if (targetIndex < 0 || targetIndex >= CellCount)
            {
                if (!CanAttackBaseFromPosition(attackerSide, attackerIndex))
                {
                    if (log) Debug.LogWarning("[Combat] Attack REJECTED: Cannot attack base while enemy units exist");
                    return;
                }

                ExecuteBaseAttackViaQueue(attackerSide, attackerIndex);
                return;
            }

            BoardCell defCell = GetCellInternal(defenderSide, targetIndex);
            if (!IsOccupied(defCell))
            {
                if (log) Debug.LogWarning($"[Combat] Attack REJECTED: No enemy unit at targetIndex={targetIndex}");
                return;
            }

            // An occupied cell can still hold hp at or below 0, so a cell being occupied is not
            // enough to count as a live target.
            if (defCell.hp <= 0)
            {
                if (log) Debug.LogWarning($"[Combat] Attack REJECTED: Target already dead (HP={defCell.hp}) at targetIndex={targetIndex}");
                return;
            }

            // Taunt protection is checked before stealth, so a cell that is both gets the taunt
            // rejection message.
            if (IsCellProtectedByTaunt(defenderSide, targetIndex))
            {
                if (log) Debug.LogWarning($"[Combat] Attack REJECTED: Target is protected by taunt at index={targetIndex}");
                return;
            }

            if (IsCellStealthed(defenderSide, targetIndex))
            {
                if (log) Debug.LogWarning($"[Combat] Attack REJECTED: Target is stealthed at index={targetIndex}");
                return;
            }

            ExecuteAttackViaQueue(attackerSide, attackerIndex, defenderSide, targetIndex);
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_AttackFx(byte attackerSide, byte attackerIndex, byte targetSide, byte targetIndex, byte damage, bool killed, byte targetUnitType)
        {
            // Byte arguments cannot carry -1, so 255 marks "no target cell" and is turned back
            // into -1 for OnAttackExecuted listeners.
            int tIdx = (targetIndex == 255) ? -1 : targetIndex;
            OnAttackExecuted?.Invoke(attackerSide, attackerIndex, targetSide, tIdx, damage, killed, targetUnitType);
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_BaseAttackFx(byte attackerSide, byte attackerIndex, byte damage)
        {
            OnBaseAttacked?.Invoke(attackerSide, attackerIndex, damage);
        }

        // ========================
        // 공격 추적
        // ========================

        private int GetAttacksUsed(int side, int index)
        {
            // An out-of-range index reads as 0 attacks used. Any side other than 0 reads the
            // side-1 array.
            if (index < 0 || index >= CellCount) return 0;
            return (side == 0) ? AttacksUsed0.Get(index) : AttacksUsed1.Get(index);
        }

        private void SetAttacksUsed(int side, int index, int value)
        {
            if (index < 0 || index >= CellCount) return;
            // The networked arrays hold bytes, so values are clamped to 0..255. For example, 300
            // is stored as 255.
            byte v = (byte)Mathf.Clamp(value, 0, 255);
            if (side == 0) AttacksUsed0.Set(index, v);
            else AttacksUsed1.Set(index, v);
        }

        /// <summary>
        /// Read-modify-write through the clamped setter, so repeated increments stop at 255 instead
        /// of wrapping to 0.
        /// </summary>
        private void IncrementAttacksUsed(int side, int index)
        {
            int used = GetAttacksUsed(side, index);
            SetAttacksUsed(side, index, used + 1);
        }

        /// <summary>
        /// State-authority only. Zeroes every cell's counter for the side, then clears that side's
        /// just-summoned flags so the units can attack this turn.
        /// </summary>
        public void ResetAttacksUsedForSide(int side)
        {
            if (!HasStateAuthority) return;

            for (int i = 0; i < CellCount; i++)
            {
                if (side == 0) AttacksUsed0.Set(i, 0);
                else AttacksUsed1.Set(i, 0);
            }

            ClearAllJustSummoned(side);
        }

        /// <summary>
        /// Only Auto mode resolves combat here. In Manual mode, attacks arrive through RPC_Attack
        /// instead.
        /// </summary>
        private void ProcessCombatByMode(int attackerSide)
        {
            if (attackMode == AttackMode.Auto)
            {
                ResolveCombat_RowCol(attackerSide);
            }
        }

        /// <summary>
        /// Speed mode only. Each row is walked front to back, and each unit that CanUnitAttack
        /// allows either hits the target FindAutoAttackTarget picks in its row or, when none is
        /// found and the row rule allows it, the base. A unit with neither option does not act.
        /// </summary>
        private void AutoAttackIdleUnits(int attackerSide)
        {
            if (!HasStateAuthority) return;
            if (!MatchContext.IsSpeedMode) return;

            int enemySide = 1 - attackerSide;
            int autoAttackCount = 0;

            for (int row = 0; row < BoardRows; row++)
            {
                foreach (int i in EnumerateRowFrontToBack(attackerSide, row))
                {
                    if (!IsOccupied(attackerSide, i)) continue;
                    if (!CanUnitAttack(attackerSide, i)) continue;

                    int bestTarget = FindAutoAttackTarget(enemySide, row);
                    if (bestTarget >= 0)
                    {
                        ExecuteAttackViaQueue(attackerSide, i, enemySide, bestTarget);
                        autoAttackCount++;
                    }
                    else if (CanAttackBaseFromPosition(attackerSide, i))
                    {
                        ExecuteBaseAttackViaQueue(attackerSide, i);
                        autoAttackCount++;
                    }
                }
            }

            if (log && autoAttackCount > 0)
                Debug.Log($"[Combat] ★ AutoAttack: side={attackerSide}, {autoAttackCount} units auto-attacked");
        }

        /// <summary>
        /// Targets are chosen in two passes within one row. First comes any visible taunting unit,
        /// scanning columns from 0 upward. Then comes the first visible, non-taunt-protected unit,
        /// starting at the enemy's front column and stepping toward its back. For example, with
        /// FrontCol 2, step -1 and three columns, the order is 2, 1, 0. Returns -1 if the row has
        /// no valid target.
        /// </summary>
        private int FindAutoAttackTarget(int enemySide, int row)
        {
            for (int col = 0; col < BoardCols; col++)
            {
                int idx = ToIndex(row, col);
                if (IsOccupied(GetCell(enemySide, idx))
                    && !IsCellStealthed(enemySide, idx)
                    && IsCellTaunt(enemySide, idx))
                    return idx;
            }

            int frontCol = FrontCol(enemySide);
            int step = StepFromFrontCol(enemySide);
            for (int k = 0; k < BoardCols; k++)
            {
                int col = frontCol + (step * k);
                // Skips any column the stepping moves outside the board, which depends on the
                // values FrontCol and StepFromFrontCol return.
                if (col < 0 || col >= BoardCols) continue;
                int idx = ToIndex(row, col);
                if (IsOccupied(GetCell(enemySide, idx))
                    && !IsCellStealthed(enemySide, idx)
                    && !IsCellProtectedByTaunt(enemySide, idx))
                    return idx;
            }

            return -1;
        }

        /// <summary>
        /// State-authority entry point used at turn start, so the active side's counters and summon
        /// flags reset together.
        /// </summary>
        private void OnTurnStartCombatReset(int activeSide)
        {
            if (!HasStateAuthority) return;
            ResetAttacksUsedForSide(activeSide);
        }

        public event Action<GamePhase> OnPhaseChanged;
        public event Action<int> OnCoinFlipResult;
        public event Action OnMulliganStart;
        public event Action<int> OnMulliganComplete;
        public event Action OnMulliganAllDone;

        /// <summary>
        /// Fires OnPhaseChanged once per change of CurrentPhase, and only when this is polled.
        /// Several changes between polls produce a single event for the latest phase.
        /// </summary>
        private void CheckPhaseChanged()
        {
            if (CurrentPhase != _lastPhase)
            {
                _lastPhase = CurrentPhase;
                OnPhaseChanged?.Invoke(CurrentPhase);
            }
        }

        // ────────────────────────────────────────
        // 보드 캐시
        // ────────────────────────────────────────
        private void CacheBoardViews()
        {
            // Finds every BoardWorldView in the loaded scenes, in no particular order, and stores
            // them in _cachedBoards.
            _cachedBoards = FindObjectsByType<BoardWorldView>(FindObjectsSortMode.None);
        }

        public bool IsNetSpawned { get; private set; }

        public bool IsSinglePlayer => Runner != null && Runner.GameMode == GameMode.Single;

        // ========================
        // 턴/자원
        // ========================

        public int MaxEnergy => Mathf.Max(1, maxEnergy);
        /// <summary>
        /// The getters clamp the configured values: MaxEnergy is at least 1, and per-turn and
        /// starting energy are never negative.
        /// </summary>
        public int EnergyPerTurn => Mathf.Max(0, energyPerTurn);
        public int StartingEnergy => Mathf.Max(0, startingEnergy);

        /// <summary>
        /// In speed mode the duration comes from SpeedModeConfig for the current TurnCount.
        /// Otherwise the configured value is used, with a floor of one second.
        /// </summary>
        public float TurnDurationSeconds
        {
            get
            {
                if (MatchContext.IsSpeedMode)
                    return SpeedModeConfig.GetTurnDuration(TurnCount);
                return Mathf.Max(1f, turnDurationSeconds);
            }
        }

        /// <summary>
        /// Without a runner, no turn is treated as local.
        /// </summary>
        public bool IsLocalPlayerTurn
        {
            get
            {
                if (Runner == null) return false;
                return Runner.LocalPlayer == ActivePlayer;
            }
        }

        public static bool LastMatchWasDisconnect { get; private set; }

        public void RequestLeaveToLobby()
        {
            // _loadingLobby prevents a second scene load when leave is requested more than once.
            if (_loadingLobby) return;

            if (log) Debug.Log("[BattleNetGameManager] RequestLeaveToLobby()");

            if (Runner != null)
            {
                // With a runner the scene is not loaded here; loading is left to the shutdown
                // path (OnShutdown -> LoadLobbyLocal), which sets the flag.
                Runner.Shutdown(destroyGameObject: true, shutdownReason: ShutdownReason.Ok);
                return;
            }

            // The flag is set before LoadScene so that LoadLobbyLocal, if called afterwards,
            // returns at once.
            _loadingLobby = true;
            SceneManager.LoadScene(lobbySceneBuildIndex);
        }

        /// <summary>
        /// In single player, the state authority ends the match directly with the opposing side as
        /// winner, and a peer without authority does nothing. Otherwise the request goes to the
        /// authority by RPC.
        /// </summary>
        public void RequestSurrender()
        {
            if (MatchEnded) return;
            if (Runner == null) return;

            if (IsSinglePlayer)
            {
                if (HasStateAuthority)
                {
                    int localSide = GetSideOfPlayer(Runner.LocalPlayer);
                    int enemySide = 1 - localSide;
                    EndMatchInternal(GetPlayerBySide(enemySide), "Surrender (SP)");
                }
                return;
            }

            if (log) Debug.Log("[BattleNetGameManager] RequestSurrender()");
            RPC_RequestSurrender();
        }

        /// <summary>
        /// The side of the player who sent the call loses, and the opposite side's player is
        /// recorded as winner.
        /// </summary>
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        private void RPC_RequestSurrender(RpcInfo info = default)
        {
            if (!SimCtx.BeginAuthority(this)) return;
            if (MatchEnded) return;

            PlayerRef src = info.Source;
            int surrenderSide = GetSideOfPlayer(src);
            int winnerSide = 1 - surrenderSide;

            if (log) Debug.Log($"[BattleNetGameManager] Surrender from side={surrenderSide}, winner=side{winnerSide}");
            EndMatchInternal(GetPlayerBySide(winnerSide), $"Surrender by side {surrenderSide}");
        }

        /// <summary>
        /// The load happens at most once per _loadingLobby flag. Later calls from other shutdown
        /// paths are ignored.
        /// </summary>
        private void LoadLobbyLocal(string why)
        {
            if (_loadingLobby) return;
            _loadingLobby = true;

            if (log) Debug.LogWarning($"[BattleNetGameManager] LoadLobbyLocal ({why}) -> Scene {lobbySceneBuildIndex}");
            SceneManager.LoadScene(lobbySceneBuildIndex);
        }

        /// <summary>
        /// First compares Player0 and Player1 with their values from the previous call and resends
        /// the current hand to any newly seated player. Then it fills empty slots from the runner's
        /// active players. A player seated in the fill step is therefore only noticed by the
        /// hand-resend check on a later call.
        /// </summary>
        private void AssignPlayersFromRunnerIfAuthority()
        {
            if (!HasStateAuthority) return;

            if (_prevPlayer0 != Player0 || _prevPlayer1 != Player1)
            {
                PlayerRef oldP0 = _prevPlayer0;
                PlayerRef oldP1 = _prevPlayer1;
                _prevPlayer0 = Player0;
                _prevPlayer1 = Player1;

                if (Player0 != PlayerRef.None && Player0 != oldP0)
                    SendCurrentHandToPlayerIfAuthority(Player0, alsoBroadcastDrawFx: false);
                if (Player1 != PlayerRef.None && Player1 != oldP1)
                    SendCurrentHandToPlayerIfAuthority(Player1, alsoBroadcastDrawFx: false);
            }

            if (Runner == null) return;

            foreach (var p in Runner.ActivePlayers)
            {
                if (p == PlayerRef.None) continue;
                // Slots fill in the order ActivePlayers returns players. The p != Player0 check
                // keeps the same player from taking both sides.
                if (Player0 == PlayerRef.None) Player0 = p;
                else if (Player1 == PlayerRef.None && p != Player0) Player1 = p;
            }

            if (IsSinglePlayer)
            {
                if (Player1 == PlayerRef.None)
                {
                    // In single-player, an empty Player1 is given the PlayerRef.FromEncoded(999)
                    // value, which the log reports as the AI on side 1.
                    Player1 = PlayerRef.FromEncoded(999);
                    if (log) Debug.Log("[GM] Single Player: AI assigned as Player1 (side 1)");
                }
            }

            RebuildTurnOrderFromPlayers();
        }

        /// <summary>
        /// Index 0 is meant to be side 0 and index 1 side 1. Empty slots are skipped, so if only
        /// Player1 is set, it ends up at index 0 and GetPlayerBySide(0) returns it.
        /// </summary>
        private void RebuildTurnOrderFromPlayers()
        {
            _turnOrder.Clear();
            if (Player0 != PlayerRef.None) _turnOrder.Add(Player0);
            if (Player1 != PlayerRef.None) _turnOrder.Add(Player1);
        }

        /// <summary>
        /// Rebuilds only when a seat changes relative to the cached pair. Hand resends wait until
        /// the deck is initialised and are skipped during Setup and Mulligan.
        /// </summary>
        private void RebuildTurnOrderIfPlayersChanged()
        {
            if (Player0 == _cachedPlayer0 && Player1 == _cachedPlayer1)
                return;

            PlayerRef oldP0 = _cachedPlayer0;
            PlayerRef oldP1 = _cachedPlayer1;
            _cachedPlayer0 = Player0;
            _cachedPlayer1 = Player1;
            RebuildTurnOrderFromPlayers();

            if (HasStateAuthority && Runner != null && _deckInited)
            {
                if (CurrentPhase == GamePhase.Setup || CurrentPhase == GamePhase.Mulligan)
                {
                    if (log) Debug.Log($"[RebuildTurnOrder] Skip hand sync during {CurrentPhase}");
                    return;
                }

                if (Player0 != PlayerRef.None && Player0 != oldP0)
                    SendCurrentHandToPlayerIfAuthority(Player0, alsoBroadcastDrawFx: false);
                if (Player1 != PlayerRef.None && Player1 != oldP1)
                    SendCurrentHandToPlayerIfAuthority(Player1, alsoBroadcastDrawFx: false);
            }
        }

        /// <summary>
        /// The message layout is byte 0 for the type, byte 1 for the side, then two little-endian
        /// bytes per hand slot. For example, card id 300 is written as 0x2C, 0x01. The local
        /// player's copy is applied directly with data starting at offset 2, and any other player
        /// receives it as reliable data.
        /// </summary>
        private void SendCurrentHandToPlayerIfAuthority(PlayerRef player, bool alsoBroadcastDrawFx = false)
        {
            if (!HasStateAuthority || Runner == null) return;
            if (!_deckInited)
            {
                if (log) Debug.LogWarning($"[SendCurrentHand] _deckInited=false, cannot send to {player}");
                return;
            }

            int side = ClampSide(GetSideOfPlayer(player));
            int handCount = CountHandCards(side);

            if (log) Debug.Log($"[SendCurrentHand] Sending to {player} (side={side}, handCount={handCount})");

            byte[] msg = new byte[ReliableHandMsgSize];
            msg[0] = ReliableMsg_HandSyncPrivate;
            msg[1] = (byte)side;

            for (int i = 0; i < MaxHandSize; i++)
            {
                // The hand id is cast to ushort, so only its low 16 bits are sent.
                ushort id = (ushort)GetHandId(side, i);
                msg[2 + i * 2] = (byte)(id & 0xFF);
                msg[2 + i * 2 + 1] = (byte)((id >> 8) & 0xFF);
            }

            if (player == Runner.LocalPlayer)
            {
                if (log) Debug.Log($"[SendCurrentHand] LocalPlayer - calling ReceiveHandSyncPrivate directly");
                ReceiveHandSyncPrivate((byte)side, msg, 2);
                if (alsoBroadcastDrawFx)
                {
                    RPC_DrawHandFx((byte)side, 0, 0, DrawFxFlag_None);
                }
                return;
            }

            if (log) Debug.Log($"[SendCurrentHand] Sending ReliableData to {player}");
            Runner.SendReliableDataToPlayer(player, default(ReliableKey), msg);
            if (alsoBroadcastDrawFx)
            {
                RPC_DrawHandFx((byte)side, 0, 0, DrawFxFlag_None);
            }
        }

        /// <summary>
        /// Raises the side's energy cap by EnergyPerTurn, clamped to MaxEnergy, then refills energy
        /// to the new cap. For example, cap 3, +1 per turn and max 10 gives cap 4 and energy 4. Any
        /// side other than 0 is treated as side 1. Attack counters for that side are reset in the
        /// same step.
        /// </summary>
        private void GrantStartTurnEnergy(PlayerRef player)
        {
            if (!HasStateAuthority) return;

            int side = GetSideOfPlayer(player);

            if (side == 0)
            {
                EnergyCap0 = Mathf.Clamp(EnergyCap0 + EnergyPerTurn, 0, MaxEnergy);
                Energy0 = EnergyCap0;
            }
            else
            {
                EnergyCap1 = Mathf.Clamp(EnergyCap1 + EnergyPerTurn, 0, MaxEnergy);
                Energy1 = EnergyCap1;
            }

            ResetAttacksUsedForSide(side);
        }

        /// <summary>
        /// If both bases are at 0 or below, winner stays None. The method returns true whenever
        /// either base is at 0 or below.
        /// </summary>
        private bool CheckAndEndMatchIfNeeded()
        {
            bool p0Dead = (BaseHP0 <= 0);
            bool p1Dead = (BaseHP1 <= 0);

            if (!p0Dead && !p1Dead) return false;

            PlayerRef winner = PlayerRef.None;
            if (p0Dead && !p1Dead) winner = GetPlayerBySide(1);
            else if (!p0Dead && p1Dead) winner = GetPlayerBySide(0);

            EndMatchInternal(winner, "BaseHP reached 0");
            return true;
        }

        /// <summary>
        /// State-authority only and runs at most once per match. MatchEventId is bumped so
        /// observers can detect the end. The lobby-return delay is never shorter than 0.5 seconds.
        /// </summary>
        private void EndMatchInternal(PlayerRef winner, string reason)
        {
            if (!HasStateAuthority) return;
            if (MatchEnded) return;

            MatchEnded = true;
            Winner = winner;
            MatchEventId++;

            if (log) Debug.LogWarning($"[BattleNetGameManager] MATCH ENDED | Winner={Winner} | reason={reason}");

            if (autoReturnToLobby && Runner != null)
                ReturnLobbyTimer = TickTimer.CreateFromSeconds(Runner, Mathf.Max(0.5f, returnToLobbyDelaySeconds));
        }

        /// <summary>
        /// The duration is read once, when the timer is created. A speed-mode duration therefore
        /// follows the TurnCount at that moment.
        /// </summary>
        private void StartNewTurnTimer()
        {
            if (Runner == null) return;
            TurnTimer = TickTimer.CreateFromSeconds(Runner, TurnDurationSeconds);
        }

        /// <summary>
        /// Side is the position in _turnOrder: 0 is the first entry, and anything else is the
        /// second. If the list is too short, the result is None.
        /// </summary>
        private PlayerRef GetPlayerBySide(int side)
        {
            if (side == 0)
            {
                if (_turnOrder.Count < 1) return PlayerRef.None;
                return _turnOrder[0];
            }
            else
            {
                if (_turnOrder.Count < 2) return PlayerRef.None;
                return _turnOrder[1];
            }
        }

        /// <summary>
        /// Appends to the end, so the player's side depends on how many entries already exist.
        /// </summary>
        private void EnsureInTurnOrder(PlayerRef player)
        {
            if (player == PlayerRef.None) return;
            if (_turnOrder.Contains(player)) return;
            _turnOrder.Add(player);
        }

        /// <summary>
        /// If the turn order is empty, the local player is used, and None only when there is also
        /// no runner.
        /// </summary>
        private PlayerRef GetFirstPlayerFallback()
        {
            if (_turnOrder.Count > 0) return _turnOrder[0];
            if (Runner != null) return Runner.LocalPlayer;
            return PlayerRef.None;
        }
    }
}
