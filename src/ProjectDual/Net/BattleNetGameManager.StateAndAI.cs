using System.Collections.Generic;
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

        #region AI Turn

        /// <summary>
        /// The AI opponent's turn in single player (ticked by FixedUpdateNetwork on the state
        /// authority). After a think delay it takes one action per aiActionDelay, each only once the
        /// queue has resolved the last one: plays a card, else attacks, else ends its turn. It acts
        /// through the same validated paths as a player, with its own side (AI_SIDE).
        /// </summary>
        private void ProcessAITurnIfNeeded()
        {
            if (MatchEnded || Runner == null) return;

            if (GetSideOfPlayer(ActivePlayer) != AI_SIDE)
            {
                _isAITurn = false;
                return;
            }

            if (!_isAITurn)
            {
                _isAITurn = true;
                _aiTurnProcessing = true;
                _aiActionsThisTurn = 0;
                _aiActionTimer = 0f;
                _aiThinkTimer = Random.Range(aiThinkDelayMin, aiThinkDelayMax);
                DetectAISettings();
                if (MatchContext.IsTutorial) _aiTutorialTurn++;
                if (log) Debug.Log($"[BattleNetGameManager] AI turn start: turn={TurnCount} energy={GetEnergy(AI_SIDE)} skill={_aiSkillLevel:F2} strategy={_activeStrategy}");
            }

            // Wait for the last action (or the TurnEnd) to resolve before deciding again.
            if (IsResolving || IsQueueProcessing || _pendingTurnTransition) return;

            if (_aiThinkTimer > 0f) { _aiThinkTimer -= Runner.DeltaTime; return; }
            if (_aiActionTimer > 0f) { _aiActionTimer -= Runner.DeltaTime; return; }

            // No new action once the turn's time is nearly up (the queue waits up to 5 s on one
            // action's visuals), so the AI ends its turn before the timer does.
            if (_aiTurnProcessing && _aiActionsThisTurn < MaxAIActionsPerTurn
                && TurnTimer.RemainingTime(Runner) > AITurnEndMarginSeconds)
            {
                bool acted = MatchContext.IsTutorial
                    ? AITryTutorialAction()
                    : (AITryPlayCard() || AITryAttack());
                if (acted)
                {
                    _aiActionsThisTurn++;
                    _aiActionTimer = aiActionDelay;
                    return;
                }
            }

            _aiTurnProcessing = false;
            _aiActionTimer = aiActionDelay;
            if (log) Debug.Log($"[BattleNetGameManager] AI ends turn after {_aiActionsThisTurn} actions");
            EndTurnInternal(false, PlayerRef.None);
        }

        /// <summary>Reads the AI settings of the match once (MatchContext is written before the scene loads).</summary>
        private void DetectAISettings()
        {
            if (!_aiSkillDetected)
            {
                _aiSkillLevel = Mathf.Clamp01(MatchContext.AiSkillLevel);
                _aiSkillDetected = true;
            }
            if (!_aiStrategyDetected)
            {
                _activeStrategy = MatchContext.AiStrategy;
                _stageNoMisplay = MatchContext.AiNoMisplay;
                _stageNoEarlyEnd = MatchContext.AiNoEarlyEnd;
                _aiStrategyDetected = true;
            }
            if (!_playerRatingDetected)
            {
                _playerRating = MatchContext.AiRating;
                // Against Gold players the AI never ends early; against Diamond it never misplays.
                if (_playerRating >= GOLD_FLOOR) _stageNoEarlyEnd = true;
                if (_playerRating >= DIAMOND_FLOOR) _stageNoMisplay = true;
                _playerRatingDetected = true;
            }
        }

        /// <summary>Tutorial: the scripted summon of this AI turn (TutorialDeck.AIScript), at most one per turn.</summary>
        private bool AITryTutorialAction()
        {
            if (_aiActionsThisTurn > 0) return false;
            if (!Tutorial.TutorialDeck.TryGetAIAction(_aiTutorialTurn, out var action)) return false;
            if (action.cardId == CardId.None || action.cellIndex < 0 || action.cellIndex >= CellCount) return false;
            if (IsOccupied(AI_SIDE, action.cellIndex)) return false;
            if (!CardContent.TryGet(action.cardId, out var def) || def.cost > GetEnergy(AI_SIDE)) return false;

            for (int i = 0; i < MaxHandSize; i++)
            {
                if (GetHandId(AI_SIDE, i) != action.cardId) continue;
                if (log) Debug.Log($"[BattleNetGameManager] AI (tutorial turn {_aiTutorialTurn}) plays {def.name} to cell {action.cellIndex}");
                PlayCardForAI((ushort)action.cardId, (byte)action.cellIndex, (byte)i, 255, 255);
                return true;
            }
            return false;
        }

        /// <summary>Scores each card it can afford and place (or aim), then plays the pick.</summary>
        private bool AITryPlayCard()
        {
            int energy = GetEnergy(AI_SIDE);
            float noise = Mathf.Lerp(CardNoiseMax, CardNoiseMin, _aiSkillLevel);
            _cardCandidates.Clear();

            for (int i = 0; i < MaxHandSize; i++)
            {
                CardId id = GetHandId(AI_SIDE, i);
                if (id == CardId.None || !CardContent.TryGet(id, out var def)) continue;
                if (def.cost > energy) continue;

                float score = def.cost;
                if (def.IsSummonCard)
                {
                    if (FindFirstEmptyCell(AI_SIDE) < 0) continue;
                    score += 0.5f * (UnitContent.GetAtk(def.SummonUnitType) + UnitContent.GetMaxHp(def.SummonUnitType));
                }
                else if (!AIChooseTarget(def.effects, out _, out _, out float targetScore)) continue;
                else score += targetScore;

                _cardCandidates.Add((i, id, score + Random.Range(0f, noise)));
            }

            if (_cardCandidates.Count == 0) return false;
            _cardCandidates.Sort((a, b) => b.score.CompareTo(a.score));
            var pick = _cardCandidates[AIPickIndex(_cardCandidates.Count)];
            CardContent.TryGet(pick.cardId, out var card);

            byte summonIndex = 255, targetSide = 255, targetIndex = 255;
            if (card.IsSummonCard)
            {
                summonIndex = (byte)AIChooseCell(card.SummonUnitType);
                if (UnitContent.TryGetDef(card.SummonUnitType, out var unitDef)
                    && !AIChooseTarget(new List<CardEffectEntry>(unitDef.GetPlayEffects()), out targetSide, out targetIndex, out _))
                {
                    targetSide = 255;
                    targetIndex = 255;
                }
            }
            else
            {
                AIChooseTarget(card.effects, out targetSide, out targetIndex, out _);
            }

            if (log) Debug.Log($"[BattleNetGameManager] AI plays {card.name} (cost {card.cost}/{energy}) cell={summonIndex} target=({targetSide},{targetIndex})");
            PlayCardForAI((ushort)pick.cardId, summonIndex, (byte)pick.index, targetSide, targetIndex);
            return true;
        }

        /// <summary>
        /// The empty AI cell with the best score: attackers where the row is open to the enemy base
        /// or behind an own taunt, taunts in front of an own unit; front columns first.
        /// </summary>
        private int AIChooseCell(int unitType)
        {
            bool taunt = UnitContent.HasTaunt(unitType);
            float noise = PlacementNoise;
            _placementCandidates.Clear();

            for (int i = 0; i < CellCount; i++)
            {
                if (IsOccupied(AI_SIDE, i)) continue;
                int row = ToRow(i), col = ToCol(i);
                float score = 0.25f * (BoardCols - 1 - Mathf.Abs(col - FrontCol(AI_SIDE)));
                if (taunt)
                {
                    if (col > 0 && IsOccupied(AI_SIDE, ToIndex(row, col - 1))) score += 2f;
                    if (HasTargetableUnitInRow(1 - AI_SIDE, row)) score += 1f;
                }
                else
                {
                    if (!HasTargetableUnitInRow(1 - AI_SIDE, row)) score += 2f;
                    if (col < BoardCols - 1 && IsCellTaunt(AI_SIDE, ToIndex(row, col + 1))) score += 1f;
                }
                _placementCandidates.Add((i, score + Random.Range(0f, noise)));
            }

            _placementCandidates.Sort((a, b) => b.score.CompareTo(a.score));
            return _placementCandidates.Count > 0 ? _placementCandidates[0].cellIdx : FindFirstEmptyCell(AI_SIDE);
        }

        /// <summary>
        /// The target of the first Select effect: the side its filter allows (harmful effects on
        /// enemies, the rest on allies), checked with the server's own target rule. False when the
        /// effect has no valid target; an untargeted card gets (255,255).
        /// </summary>
        private bool AIChooseTarget(List<CardEffectEntry> effects, out byte side, out byte index, out float bestScore)
        {
            side = 255; index = 255; bestScore = 0f;
            if (effects == null) return true;
            int e = effects.FindIndex(x => x.targetingMode == TargetingMode.Select);
            if (e < 0 || effects[e].targetFilter == TargetFilter.None) return true;

            var eff = effects[e];
            bool harmful = eff.type == EffectType.Damage || eff.type == EffectType.Kill
                || eff.type == EffectType.DebuffAtk || eff.type == EffectType.DebuffHp || eff.type == EffectType.DebuffBoth
                || eff.type == EffectType.Silence || eff.type == EffectType.Transform || eff.type == EffectType.Bounce
                || eff.type == EffectType.DamageBase;
            int wantSide = harmful ? 1 - AI_SIDE : AI_SIDE;
            bool found = false;
            bestScore = float.MinValue;

            for (int s = 0; s < 2; s++)
            {
                for (int i = 0; i <= CellCount; i++)
                {
                    // Past the cells: the enemy base, sent as 255 as the HUD sends it.
                    if (!IsValidSpellTargetOnServer(AI_SIDE, s, i == CellCount ? 255 : i, eff.targetFilter)) continue;
                    var cell = GetCell(s, i);
                    float score = (s == wantSide ? 2f : -2f) + (IsOccupied(cell) ? cell.atk + 0.5f * cell.hp : 0f);
                    if (harmful && eff.type == EffectType.Damage && IsOccupied(cell) && eff.value >= cell.hp) score += 3f;
                    if (i == CellCount) score = 1f;
                    if (found && score <= bestScore) continue;
                    found = true;
                    bestScore = score;
                    side = (byte)s;
                    index = (byte)(i == CellCount ? 255 : i);
                }
            }
            if (!found) bestScore = 0f;
            return found;
        }

        /// <summary>
        /// Scores every attack the rules allow its units (no taunt-shielded or stealthed target;
        /// the base only where CanAttackBaseFromPosition allows) and queues the pick.
        /// </summary>
        private bool AITryAttack()
        {
            // A weaker AI sometimes stops attacking early.
            if (!_stageNoEarlyEnd && _aiActionsThisTurn > 0 && Random.value < (1f - _aiSkillLevel) * 0.1f)
                return false;

            var mask = new bool[CellCount];
            var options = new List<(int attacker, int target, float score)>();
            float noise = Mathf.Lerp(CardNoiseMax, CardNoiseMin, _aiSkillLevel);

            for (int a = 0; a < CellCount; a++)
            {
                if (!CanUnitAttack(AI_SIDE, a)) continue;
                var attacker = GetCell(AI_SIDE, a);
                if (attacker.atk <= 0) continue;

                GetValidAttackTargets(AI_SIDE, a, mask, out bool canAttackBase);
                for (int t = 0; t < CellCount; t++)
                {
                    if (!mask[t]) continue;
                    var target = GetCell(1 - AI_SIDE, t);
                    if (!IsOccupied(target) || target.hp <= 0 || IsCellStealthed(1 - AI_SIDE, t)
                        || IsCellProtectedByTaunt(1 - AI_SIDE, t)) continue;
                    bool kills = attacker.atk >= target.hp;
                    bool dies = target.atk >= attacker.hp;
                    float score = (kills ? target.atk + 0.5f * target.hp + 1f : 0.5f * attacker.atk) - (dies ? attacker.atk + 0.5f * attacker.hp : 0f);
                    if (score > 0f) options.Add((a, t, score + Random.Range(0f, noise)));
                }
                if (canAttackBase)
                {
                    float score = attacker.atk >= BaseHP0 ? 100f : 1.5f * attacker.atk;
                    options.Add((a, -1, score + Random.Range(0f, noise)));
                }
            }

            if (options.Count == 0) return false;
            options.Sort((x, y) => y.score.CompareTo(x.score));
            var pick = options[AIPickIndex(options.Count)];
            if (log) Debug.Log($"[BattleNetGameManager] AI attacks ({AI_SIDE},{pick.attacker}) -> {(pick.target < 0 ? "base" : pick.target.ToString())}");
            // RPC_Attack would take the local player as its source, so the AI side goes straight
            // to the queue paths, as AutoAttackIdleUnits does, with the same checks made above.
            if (pick.target < 0) ExecuteBaseAttackViaQueue(AI_SIDE, pick.attacker);
            else ExecuteAttackViaQueue(AI_SIDE, pick.attacker, 1 - AI_SIDE, pick.target);
            return true;
        }

        /// <summary>
        /// The best candidate, or (a misplay, by skill) any of the top few: the pool shrinks from
        /// PoolSizeMax to PoolSizeMin as the skill rises.
        /// </summary>
        private int AIPickIndex(int count)
        {
            if (_stageNoMisplay || Random.value < _aiSkillLevel) return 0;
            int pool = Mathf.RoundToInt(Mathf.Lerp(PoolSizeMax, PoolSizeMin, _aiSkillLevel));
            return Random.Range(0, Mathf.Min(pool, count));
        }

        #endregion
    }
}
