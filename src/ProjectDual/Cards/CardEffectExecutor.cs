/*
 * Runs the effects that a card or a unit ability lists, one entry at a time, and sums what they
 * did into one result. ExecuteCard runs the OnPlay entries of a card, and ExecuteTriggerEffects
 * runs the entries of any given trigger. Both pass each entry through ExecuteEffect. ExecuteEffect
 * checks the entry's condition, resolves its targets into a shared static buffer, and then applies
 * the effect through the IGameContext interface, which reads and writes board cells, bases,
 * energy, hand and summons. All calls share the static buffers and result state, so they must run
 * one at a time. Each IfPrevious* condition reads the result of the entry before it in the same
 * loop.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.Cards
{
    /// <summary>
    /// カード効果実行エンジン
    /// </summary>
    public static class CardEffectExecutor
    {
        // ターゲットバッファ（ヒープアロケーション抑制のため static 再利用）
        private static readonly List<(int side, int cellIndex)> _targetBuffer = new List<(int, int)>(16);
        /// <summary>
        /// Per-cell flags filled by PatternResolver.FillMask for the current pattern origin.
        /// ResolvePatternTargets checks each index against this array's length, so cells at index
        /// 16 or above are never treated as inside a pattern.
        /// </summary>
        private static readonly bool[] _patternMask = new bool[16];
        // 前回の効果結果（条件判定用）
        private static EffectResult _previousResult = EffectResult.Empty;
        /// <summary>
        /// _currentResult gathers the outcome of the one entry that ExecuteEffect is running; the
        /// Apply* helpers add to it directly. _previousResult holds the outcome of the entry before
        /// it, for EvaluateCondition. Both stay set between calls.
        /// </summary>
        private static EffectResult _currentResult = EffectResult.Empty;
        
        /// <summary>
        /// カードの効果を実行
        /// </summary>
        /// <param name="def">カード定義</param>
        /// <param name="casterSide">プレイヤー側</param>
        /// <param name="selectedCell">選択セルインデックス</param>
        /// <param name="selectedSide">選択セル側</param>
        /// <param name="context">ゲームコンテキスト</param>
        /// <param name="log">ログ出力</param>
        /// <returns>実行結果</returns>
        public static EffectResult ExecuteCard(
            in CardDef def,
            int casterSide,
            int selectedCell,
            int selectedSide,
            IGameContext context,
            bool log = false)
        {
            // With no context nothing can be read or written, so the card does nothing and the
            // caller gets the empty result.
            if (context == null)
            {
                Debug.LogError("[CardEffectExecutor] Context is null");
                return EffectResult.Empty;
            }
            
            // A card with a null or empty effect list counts as not executed. The warning only
            // appears when logging is on.
            if (def.effects == null || def.effects.Count == 0)
            {
                if (log) Debug.LogWarning($"[CardEffectExecutor] Card {def.name} has no effects");
                return EffectResult.Empty;
            }
            
            if (log) Debug.Log($"[CardEffectExecutor] Executing {def.name} with {def.effects.Count} effect(s)");
            
            // Reset runs before the loop so that an IfPrevious* condition on the first entry does
            // not read what the last card or trigger run left behind.
            _previousResult.Reset();
            _currentResult.Reset();
            
            // The aggregate gets its own fresh lists. Each entry's position lists are appended
            // into them, so later entries do not overwrite earlier ones.
            EffectResult finalResult = EffectResult.Empty;
            finalResult.targets = new List<(int, int)>();
            finalResult.killedPositions = new List<(int, int)>();
            finalResult.damagedPositions = new List<(int, int)>();
            finalResult.healedPositions = new List<(int, int)>();
            
            // 即時発動（OnPlay）効果を順次実行
            foreach (CardEffectEntry entry in def.effects)
            {
                // Only OnPlay entries run when a card is played; other triggers go through
                // ExecuteTriggerEffects.
                if (!entry.IsValid || entry.trigger != EffectTrigger.OnPlay) continue;
                
                // ExecuteCard never passes casterCell, so it is -1 here. A SummonToken entry with
                // no target pattern therefore skips the adjacent-cell placement and uses any empty
                // cell.
                EffectResult entryResult = ExecuteEffect(entry, casterSide, selectedCell, selectedSide, context, log);
                
                // An entry whose condition failed comes back with executed false. Its zero counts
                // are left out, but it still becomes _previousResult below.
                if (entryResult.executed)
                {
                    finalResult.executed = true;
                    finalResult.targetsHit += entryResult.targetsHit;
                    finalResult.totalDamage += entryResult.totalDamage;
                    finalResult.totalHeal += entryResult.totalHeal;
                    finalResult.unitsKilled += entryResult.unitsKilled;
                    finalResult.unitsBuffed += entryResult.unitsBuffed;
                    finalResult.cardsDrawn += entryResult.cardsDrawn;
                    
                    if (entryResult.targets != null) finalResult.targets.AddRange(entryResult.targets);
                    if (entryResult.killedPositions != null) finalResult.killedPositions.AddRange(entryResult.killedPositions);
                    if (entryResult.damagedPositions != null) finalResult.damagedPositions.AddRange(entryResult.damagedPositions);
                    if (entryResult.healedPositions != null) finalResult.healedPositions.AddRange(entryResult.healedPositions);
                }
                
                // This is set for every OnPlay entry, whether or not it ran. After a skipped
                // entry, an IfPreviousDamaged on the next entry sees zero damage and is skipped
                // too.
                _previousResult = entryResult;
            }
            
            if (log) Debug.Log($"[CardEffectExecutor] Completed {def.name}: " +
                $"damage={finalResult.totalDamage}, heal={finalResult.totalHeal}, killed={finalResult.unitsKilled}");
            
            // executed is true if at least one OnPlay entry passed its condition, even if that
            // entry then hit no targets.
            return finalResult;
        }
        /// <summary>
        /// 単一の効果を実行
        /// </summary>
        public static EffectResult ExecuteEffect(
            in CardEffectEntry effect,
            int casterSide,
            int selectedCell,
            int selectedSide,
            IGameContext context,
            bool log = false,
            int casterCell = -1)
        {
            // The four lists are new for each entry. This keeps an earlier entry's returned lists
            // from being cleared or extended by the next call, which reuses the same static field.
            _currentResult.Reset();
            _currentResult.targets = new List<(int, int)>();
            _currentResult.killedPositions = new List<(int, int)>();
            _currentResult.damagedPositions = new List<(int, int)>();
            _currentResult.healedPositions = new List<(int, int)>();
            
            // 条件判定
            if (!EvaluateCondition(effect.condition, effect.conditionValue, casterSide, context))
            {
                // The condition fails before any targets are resolved, so _targetBuffer still
                // holds the previous entry's targets. Only the empty result returned here is
                // meaningful.
                if (log) Debug.Log($"[Effect] {effect.type} skipped - condition {effect.condition} not met");
                return _currentResult; // executed = false
            }
            
            if (log) Debug.Log($"[Effect] {effect.type} mode={effect.targetingMode} filter={effect.targetFilter}");
            
            // ターゲット解決（_targetBuffer に格納）
            ResolveTargets(effect, casterSide, selectedCell, selectedSide, context);
            
            // executed means the condition passed. It does not mean anything was hit; for example,
            // a Select with no valid cell still reports executed with targetsHit 0.
            _currentResult.executed = true;
            // This copies the buffer before the Damage branch strips base entries, so the result's
            // targets still list a (side, -1) base entry.
            _currentResult.targets.AddRange(_targetBuffer);
            
            // 効果種別に応じて実行
            switch (effect.type)
            {
                // Select resolution only accepts cells below CellCount, so an index at or past
                // CellCount leaves the buffer empty. With the EnemyUnitOrBase filter, that index
                // stands for the enemy base. Example: caster side 0, CellCount 9, selected cell 9
                // gives no unit targets, so the side 1 base takes effect.value damage and one hit
                // is counted.
                case EffectType.Damage:
                    // Base ターゲット検出: ターゲットモードで何も取れなかった場合、敵ベースにフォールバック
                    if (effect.targetFilter == TargetFilter.EnemyUnitOrBase &&
                       effect.targetingMode == TargetingMode.Select &&
                       _targetBuffer.Count == 0 && selectedCell >= context.CellCount)
                    {
                        // 選択セルが敵ベースの場合（SelectCellIndex >= CellCount）
                        ApplyBaseDamage(TargetFilter.EnemyBase, effect.value, casterSide, context, log);
                        // ApplyBaseDamage adds to totalDamage but not to targetsHit, so the base
                        // hit is counted here.
                        _currentResult.targetsHit = 1;
                    }
                    else
                    {
                        // 敵ベースが含まれているかチェック
                        // _targetBuffer内に cellIdx=-1 のエントリがあればベースダメージに分離
                        bool hasBaseTarget = false;
                        // The loop walks backwards so that RemoveAt does not shift entries it has
                        // yet to check. Base entries (cell index below 0) come from the
                        // EnemyUnitOrBase filter in Random or All mode. They are removed before
                        // unit damage, and then one base hit follows however many were drawn.
                        for (int i = _targetBuffer.Count - 1; i >= 0; i--)
                        {
                            if (_targetBuffer[i].cellIndex < 0)
                            {
                                hasBaseTarget = true;
                                _targetBuffer.RemoveAt(i);
                            }
                        }
                        // Unit damage runs first, on the remaining cell targets. A cell listed
                        // twice, as Random mode can produce, is damaged twice, unless the first
                        // hit cleared it.
                        ApplyDamageToTargets(effect.value, _targetBuffer, context, log);
                        if (hasBaseTarget)
                        {
                            // The base is always the enemy's here, because the filter passed in is
                            // fixed to EnemyBase.
                            ApplyBaseDamage(TargetFilter.EnemyBase, effect.value, casterSide, context, log);
                            _currentResult.targetsHit++;
                        }
                    }
                    break;
                    
                // Heal, Kill and the buff and debuff cases all read the resolved buffer. Each
                // helper skips base entries and empty cells by itself.
                case EffectType.Heal:
                    ApplyHealToTargets(effect.value, _targetBuffer, context, log);
                    break;
                    
                case EffectType.Kill:
                    ApplyKillToTargets(_targetBuffer, context, log);
                    break;
                    
                // BuffAtk and BuffHp use only value; the other stat gets 0. BuffBoth below uses
                // value for attack and value2 for HP.
                case EffectType.BuffAtk:
                    ApplyBuffToTargets(effect.value, 0, _targetBuffer, context, log);
                    break;
                    
                case EffectType.BuffHp:
                    ApplyBuffToTargets(0, effect.value, _targetBuffer, context, log);
                    break;
                    
                case EffectType.BuffBoth:
                    ApplyBuffToTargets(effect.value, effect.value2, _targetBuffer, context, log);
                    break;
                    
                // The debuff cases pass positive amounts that are subtracted. A debuff that takes
                // HP to 0 or below clears the unit.
                case EffectType.DebuffAtk:
                    ApplyDebuffToTargets(effect.value, 0, _targetBuffer, context, log);
                    break;
                    
                case EffectType.DebuffHp:
                    ApplyDebuffToTargets(0, effect.value, _targetBuffer, context, log);
                    break;
                    
                case EffectType.DebuffBoth:
                    ApplyDebuffToTargets(effect.value, effect.value2, _targetBuffer, context, log);
                    break;
                    
                // DrawCards returns how many cards were really drawn, which may be fewer than
                // asked. One hit is counted only if at least one card came.
                case EffectType.Draw:
                    int drawn = context.DrawCards(casterSide, effect.value);
                    _currentResult.cardsDrawn = drawn;
                    _currentResult.targetsHit = drawn > 0 ? 1 : 0;
                    if (log) Debug.Log($"[Effect] Drew {drawn} card(s)");
                    break;
                    
                case EffectType.GainEnergy:
                    int currentEnergy = context.GetEnergy(casterSide);
                    int energyCap = context.GetEnergyCap(casterSide);
                    // Energy is capped at the side's cap. Example: 7 energy, gain 3, cap 8 gives
                    // 8. The log still prints the requested 3.
                    int newEnergy = Mathf.Min(currentEnergy + effect.value, energyCap);
                    context.SetEnergy(casterSide, newEnergy);
                    _currentResult.targetsHit = 1;
                    if (log) Debug.Log($"[Effect] Gained {effect.value} energy ({currentEnergy}->{newEnergy})");
                    break;
                    
                // This case ignores the resolved targets. The filter only picks the side: AllyBase
                // hits the caster's base, and any other filter hits the enemy's base.
                case EffectType.DamageBase:
                    ApplyBaseDamage(effect.targetFilter, effect.value, casterSide, context, log);
                    _currentResult.targetsHit = 1;
                    break;
                    
                // HealBase picks its side the other way around: only EnemyBase heals the enemy,
                // and any other filter heals the caster's base.
                case EffectType.HealBase:
                    ApplyBaseHeal(effect.targetFilter, effect.value, casterSide, context, log);
                    _currentResult.targetsHit = 1;
                    break;
                    
                case EffectType.Summon:
                    // タイルターゲット（ターゲットモード不使用、セル選択で直接召喚）
                    if (selectedCell >= 0 && !context.IsOccupied(casterSide, selectedCell))
                    {
                        // Summon ignores the targeting mode. It places unit type effect.value on
                        // the caster's own side at the selected cell, and only if that cell is
                        // empty.
                        context.SummonUnit(casterSide, selectedCell, effect.value);
                        _currentResult.targetsHit = 1;
                        if (log) Debug.Log($"[Effect] Summoned unit type {effect.value} at ({casterSide},{selectedCell})");
                    }
                    break;

                case EffectType.Silence:
                    // _targetBuffer内のユニットを沈黙
                    foreach (var (side, cellIdx) in _targetBuffer)
                    {
                        // Negative indices are base entries and are skipped. Empty cells are
                        // skipped too, so only units standing there are silenced and counted.
                        if (cellIdx >= 0 && context.IsOccupied(side, cellIdx))
                        {
                            context.SilenceUnit(side, cellIdx);
                            _currentResult.targetsHit++;
                            if (log) Debug.Log($"[Effect] Silence: ({side},{cellIdx})");
                        }
                    }
                    break;

                // Bounce hands each occupied target cell to the context's BounceUnit. Only those
                // cells count as hits.
                case EffectType.Bounce:
                    // _targetBuffer内のユニットを手札に戻す
                    foreach (var (side, cellIdx) in _targetBuffer)
                    {
                        if (cellIdx >= 0 && context.IsOccupied(side, cellIdx))
                        {
                            context.BounceUnit(side, cellIdx);
                            _currentResult.targetsHit++;
                            if (log) Debug.Log($"[Effect] Bounce: ({side},{cellIdx})");
                        }
                    }
                    break;

                // Each occupied target becomes unit type effect.value. The existing unit stays on
                // the same side and cell.
                case EffectType.Transform:
                    // _targetBuffer内のユニットを別ユニットに変身
                    foreach (var (side, cellIdx) in _targetBuffer)
                    {
                        if (cellIdx >= 0 && context.IsOccupied(side, cellIdx))
                        {
                            context.TransformUnit(side, cellIdx, effect.value);
                            _currentResult.targetsHit++;
                            if (log) Debug.Log($"[Effect] Transform: ({side},{cellIdx}) -> type={effect.value}");
                        }
                    }
                    break;

                case EffectType.SummonCopy:
                    // ターゲット1体と同じ種族のユニットを自分の空きセルに召喚
                    // _targetBuffer[0] のセルから unit type を取得
                    if (_targetBuffer.Count > 0)
                    {
                        // Only the first resolved target is copied. Further targets in the buffer
                        // are ignored.
                        var (copySide, copyCell) = _targetBuffer[0];
                        if (copyCell >= 0 && context.IsOccupied(copySide, copyCell))
                        {
                            int copyTypeId = context.GetUnitType(copySide, copyCell);
                            int summonCell = context.FindRandomEmptyCell(casterSide);
                            // Nothing is summoned if the caster's side has no empty cell (negative
                            // index) or the copied type is 0.
                            if (summonCell >= 0 && copyTypeId > 0)
                            {
                                context.SummonUnit(casterSide, summonCell, copyTypeId);
                                _currentResult.targetsHit = 1;
                                if (log) Debug.Log($"[Effect] SummonCopy: type={copyTypeId} at ({casterSide},{summonCell})");
                            }
                        }
                    }
                    break;

                case EffectType.SummonRandom:
                    // 指定条件に合う無作為なユニットを自分の空きセルに召喚
                    {
                        // The empty cell is found before a type is drawn, so a full board stops
                        // this early. A type of 0 or less from GetRandomUnitType also summons
                        // nothing.
                        int randomEmptyCell = context.FindRandomEmptyCell(casterSide);
                        if (randomEmptyCell >= 0)
                        {
                            int randomUnitType = context.GetRandomUnitType(effect.searchFilter);
                            if (randomUnitType > 0)
                            {
                                context.SummonUnit(casterSide, randomEmptyCell, randomUnitType);
                                _currentResult.targetsHit = 1;
                                if (log) Debug.Log($"[Effect] SummonRandom: type={randomUnitType} at ({casterSide},{randomEmptyCell})");
                            }
                        }
                    }
                    break;

                case EffectType.SummonToken:
                    // 指定トークンを自分のフィールドに召喚
                    {
                        // value is the token's unit type and value2 is how many to place.
                        // Placement follows three paths in order: empty caster cells from a
                        // resolved pattern, cells around casterCell, or any empty cell.
                        int tokenType = effect.value;
                        // A value2 of 0 or below means one token. Example: value2 3 places up to
                        // three tokens, value2 0 places one.
                        int count = Mathf.Max(1, effect.value2 > 0 ? effect.value2 : 1);
                        if (tokenType <= 0)
                        {
                            if (log) Debug.LogWarning("[Effect] SummonToken: invalid tokenType=0");
                        }
                        else if (_targetBuffer.Count > 0)
                        {
                            // 配置パターン指定あり: _targetBuffer内の空きセルから召喚
                            List<int> availableCells = new List<int>();
                            foreach (var (side, cellIdx) in _targetBuffer)
                            {
                                // Only empty cells on the caster's own side count. Enemy-side or
                                // occupied pattern cells are dropped here.
                                if (side == casterSide && cellIdx >= 0 && !context.IsOccupied(side, cellIdx))
                                {
                                    availableCells.Add(cellIdx);
                                }
                            }
                            // Cells are drawn at random without replacement, so no cell gets two
                            // tokens. Example: count 3 with 2 free pattern cells places 2. If
                            // every pattern cell is taken, nothing is placed and none of the
                            // fallback paths are tried.
                            for (int i = 0; i < count && availableCells.Count > 0; i++)
                            {
                                int randIdx = Random.Range(0, availableCells.Count);
                                int left = availableCells[randIdx];
                                availableCells.RemoveAt(randIdx);
                                context.SummonUnit(casterSide, left, tokenType);
                                _currentResult.targetsHit++;
                                if (log) Debug.Log($"[Effect] SummonToken(pattern): type={tokenType} at ({casterSide},{left}) [{i+1}/{count}]");
                            }
                        }
                        else if (casterCell >= 0)
                        {
                            // 配置パターン未指定時: 発動者の場所を含む隣接セルから召喚
                            for (int i = 0; i < count; i++)
                            {
                                // 最初の1体は発動者のセルに召喚を試みる
                                int emptyCell = -1;
                                // Only the first token may take the caster's own cell, and only if
                                // that cell is empty. Otherwise a random empty neighbour is tried.
                                if (i == 0 && !context.IsOccupied(casterSide, casterCell))
                                {
                                    emptyCell = casterCell;
                                }
                                // それ以降、または発動者のセルが既に埋まっている場合は隣接セルから
                                if (emptyCell < 0)
                                {
                                    emptyCell = context.FindRandomEmptyAdjacentCell(casterSide, casterCell);
                                }
                                // それでも見つからない場合は任意の空きセルから（フォールバック）
                                if (emptyCell < 0)
                                {
                                    // If no neighbour is free, any empty cell on the caster's side
                                    // is used. This keeps the count reachable while the board has
                                    // room.
                                    emptyCell = context.FindRandomEmptyCell(casterSide);
                                }
                                // A negative index means the caster's side is full, so the
                                // remaining tokens are dropped.
                                if (emptyCell < 0) break;
                                context.SummonUnit(casterSide, emptyCell, tokenType);
                                _currentResult.targetsHit++;
                                if (log) Debug.Log($"[Effect] SummonToken(adjacent): type={tokenType} at ({casterSide},{emptyCell}) [{i+1}/{count}]");
                            }
                        }
                        else
                        {
                            // フォールバック: 任意の空きセルから
                            for (int i = 0; i < count; i++)
                            {
                                // This path is taken when there is no pattern and no caster cell,
                                // as when ExecuteCard runs. Each token goes to a random empty cell
                                // until the count is met or the side is full.
                                int emptyCell = context.FindRandomEmptyCell(casterSide);
                                if (emptyCell < 0) break;
                                context.SummonUnit(casterSide, emptyCell, tokenType);
                                _currentResult.targetsHit++;
                                if (log) Debug.Log($"[Effect] SummonToken(random): type={tokenType} at ({casterSide},{emptyCell}) [{i+1}/{count}]");
                            }
                        }
                    }
                    break;
                    
                case EffectType.GrantKeyword:
                    // ターゲットのユニットに能力を付与
                    foreach (var (side, cellIdx) in _targetBuffer)
                    {
                        // GetCell's unit type is checked rather than IsOccupied. Each unit granted
                        // the keyword adds to both targetsHit and unitsBuffed.
                        if (cellIdx >= 0 && context.GetCell(side, cellIdx).unitType != 0)
                        {
                            context.GrantKeyword(side, cellIdx, effect.value);
                            _currentResult.targetsHit++;
                            _currentResult.unitsBuffed++;
                            if (log) Debug.Log($"[Effect] GrantKeyword({effect.value}) at ({side},{cellIdx})");
                        }
                    }
                    break;
                    
                // FullHeal lets the context set HP, and ApplyFullHealToTargets only works out how
                // much was restored, for the result.
                case EffectType.FullHeal:
                    // HPを種族の最大HPに回復
                    ApplyFullHealToTargets(_targetBuffer, context, log);
                    break;
                    
                // An effect type not handled here still reports executed true, with no hits.
                default:
                    if (log) Debug.LogWarning($"[Effect] Unknown effect type: {effect.type}");
                    break;
            }
            
            // The value returned is the shared _currentResult field. Callers read it before their
            // next ExecuteEffect call, which resets that field.
            return _currentResult;
        }
        
        /// <summary>
        /// The heal amount is worked out from the unit type's max HP before FullHeal is called.
        /// Example: HP 3 with max 8 adds 5 to totalHeal. Units at or above max HP are skipped and
        /// not counted.
        /// </summary>
        private static void ApplyFullHealToTargets(List<(int side, int cellIndex)> targets, IGameContext context, bool log)
        {
            foreach (var (side, cellIndex) in targets)
            {
                if (cellIndex < 0) continue;
                var cell = context.GetCell(side, cellIndex);
                ushort unitType = cell.unitType;
                if (unitType == 0) continue;
                byte currentHp = cell.hp;
                int maxHp = context.GetUnitMaxHp(unitType);
                int healAmount = maxHp - currentHp;
                if (healAmount > 0)
                {
                    context.FullHeal(side, cellIndex);
                    _currentResult.totalHeal += healAmount;
                    _currentResult.targetsHit++;
                    _currentResult.healedPositions.Add((side, cellIndex));
                    if (log) Debug.Log($"[Effect] FullHeal at ({side},{cellIndex}) hp={currentHp}->{maxHp}");
                }
            }
        }

        /// <summary>
        /// ターゲットを解決
        /// </summary>
        private static void ResolveTargets(
            in CardEffectEntry effect,
            int casterSide,
            int selectedCell,
            int selectedSide,
            IGameContext context)
        {
            // Every mode starts from an empty buffer. Each Resolve* helper below only appends to
            // it.
            _targetBuffer.Clear();
            
            switch (effect.targetingMode)
            {
                // Select accepts only cells on the board (0 to CellCount-1). Any other index, such
                // as one meant for the base, leaves the buffer empty, which the Damage case treats
                // as a base target.
                case TargetingMode.Select:
                    // 選択したセルのみがターゲット
                    if (selectedCell >= 0 && selectedCell < context.CellCount)
                    {
                        // もしパターンが指定されていたら、選択セルを中心にパターンを拡大
                        if (effect.pattern != PatternId.Single)
                        {
                            // With a pattern, the side comes from the target filter, not from the
                            // selected side. The selected cell only sets the pattern's origin.
                            ResolvePatternTargets(effect.targetFilter, effect.pattern, casterSide, selectedCell, context);
                        }
                        else
                        {
                            // With no pattern, the chosen cell is the one target, on the side the
                            // player picked. Whether a unit stands there is checked later by each
                            // effect.
                            _targetBuffer.Add((selectedSide, selectedCell));
                        }
                    }
                    break;
                    
                // Self uses selectedCell on the caster's side. Trigger runs pass the triggering
                // unit's own cell, so the unit targets itself.
                case TargetingMode.Self:
                    // 発動者自身のセルのみがターゲット
                    if (selectedCell >= 0)
                    {
                        _targetBuffer.Add((casterSide, selectedCell));
                    }
                    break;
                    
                case TargetingMode.Random:
                    // 指定対象中のランダムな対象
                    // Damage効果で value2 > 1 の場合は value2 回抽選する
                    int randomHitCount = (effect.type == EffectType.Damage && effect.value2 > 1) ? effect.value2 : 1;
                    // Each pass draws once, independently. Example: a Damage entry with value2 3
                    // makes three draws, and one unit may be drawn more than once. Other effect
                    // types always draw once.
                    for (int r = 0; r < randomHitCount; r++)
                    {
                        ResolveRandomTarget(effect.targetFilter, casterSide, context);
                    }
                    break;
                    
                // All with a pattern and a selected cell limits the targets to the pattern around
                // that cell. Otherwise every target that fits the filter is taken.
                case TargetingMode.All:
                    // 指定された全ての対象
                    if (effect.pattern != PatternId.Single && selectedCell >= 0)
                    {
                        ResolvePatternTargets(effect.targetFilter, effect.pattern, casterSide, selectedCell, context);
                    }
                    else
                    {
                        ResolveAllTargets(effect.targetFilter, casterSide, context);
                    }
                    break;
                    
                // None leaves the buffer empty. Effects such as Draw, GainEnergy and the base
                // effects do not read it.
                case TargetingMode.None:
                    // ターゲット不要（ドロー・エネルギー獲得等）
                    break;
            }
        }
        
        /// <summary>
        /// ランダムターゲット解決
        /// </summary>
        private static void ResolveRandomTarget(TargetFilter filter, int casterSide, IGameContext context)
        {
            // The candidates are collected afresh for each draw, so repeated draws can land on the
            // same target.
            List<(int side, int cellIndex)> candidates = new List<(int, int)>();
            
            int allySide = casterSide;
            // Sides are 0 and 1, so the enemy is 1 - casterSide. Example: caster 1 gives enemy 0.
            int enemySide = 1 - casterSide;
            
            switch (filter)
            {
                case TargetFilter.AllyUnit:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (context.IsOccupied(allySide, i))
                            candidates.Add((allySide, i));
                    }
                    break;
                    
                case TargetFilter.EnemyUnit:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (context.IsOccupied(enemySide, i))
                            candidates.Add((enemySide, i));
                    }
                    break;
                    
                // The enemy base joins as one extra candidate, with cell -1. Example: with 3 enemy
                // units, the base has a 1 in 4 chance of being drawn.
                case TargetFilter.EnemyUnitOrBase:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (context.IsOccupied(enemySide, i))
                            candidates.Add((enemySide, i));
                    }
                    // ベースもターゲットに追加
                    candidates.Add((enemySide, -1));
                    break;
                    
                // AnyUnit puts both sides' units in one pool, checking the ally side first at each
                // cell.
                case TargetFilter.AnyUnit:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (context.IsOccupied(allySide, i))
                            candidates.Add((allySide, i));
                        if (context.IsOccupied(enemySide, i))
                            candidates.Add((enemySide, i));
                    }
                    break;
                    
                // The Empty filters pick cells with no unit. Filters without a case here give no
                // candidates, and the draw adds nothing.
                case TargetFilter.AllyEmpty:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (!context.IsOccupied(allySide, i))
                            candidates.Add((allySide, i));
                    }
                    break;
                    
                case TargetFilter.EnemyEmpty:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (!context.IsOccupied(enemySide, i))
                            candidates.Add((enemySide, i));
                    }
                    break;
            }
            
            // Random.Range with int bounds excludes its upper bound, so the index stays within the
            // list. An empty list adds no target.
            if (candidates.Count > 0)
            {
                int idx = Random.Range(0, candidates.Count);
                _targetBuffer.Add(candidates[idx]);
            }
        }
        
        /// <summary>
        /// 全対象解決
        /// </summary>
        private static void ResolveAllTargets(TargetFilter filter, int casterSide, IGameContext context)
        {
            // This method appends to the buffer without clearing it. Each filter walks cells 0 to
            // CellCount-1 in order.
            int allySide = casterSide;
            int enemySide = 1 - casterSide;
            
            switch (filter)
            {
                case TargetFilter.AllyUnit:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (context.IsOccupied(allySide, i))
                            _targetBuffer.Add((allySide, i));
                    }
                    break;
                    
                case TargetFilter.EnemyUnit:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (context.IsOccupied(enemySide, i))
                            _targetBuffer.Add((enemySide, i));
                    }
                    break;
                    
                // The enemy base is appended once, as cell -1, after the enemy units. The Damage
                // case splits it off.
                case TargetFilter.EnemyUnitOrBase:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (context.IsOccupied(enemySide, i))
                            _targetBuffer.Add((enemySide, i));
                    }
                    _targetBuffer.Add((enemySide, -1));
                    break;
                    
                // Ally and enemy units are interleaved cell by cell in the order they are added.
                case TargetFilter.AnyUnit:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (context.IsOccupied(allySide, i))
                            _targetBuffer.Add((allySide, i));
                        if (context.IsOccupied(enemySide, i))
                            _targetBuffer.Add((enemySide, i));
                    }
                    break;
                    
                case TargetFilter.AllyEmpty:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (!context.IsOccupied(allySide, i))
                            _targetBuffer.Add((allySide, i));
                    }
                    break;
                    
                case TargetFilter.EnemyEmpty:
                    for (int i = 0; i < context.CellCount; i++)
                    {
                        if (!context.IsOccupied(enemySide, i))
                            _targetBuffer.Add((enemySide, i));
                    }
                    break;
            }
        }
        
        /// <summary>
        /// パターン内ターゲット解決
        /// </summary>
        private static void ResolvePatternTargets(TargetFilter filter, PatternId pattern, int casterSide, int originCell, IGameContext context)
        {
            // The rows, columns and origin cell are handed to PatternResolver, which sets the flag
            // for each cell the pattern covers.
            int cols = context.BoardCols;
            int rows = context.BoardRows;
            int cellCount = context.CellCount;
            int allySide = casterSide;
            int enemySide = 1 - casterSide;
            
            // 起点セルを中心にパターンマスクを生成
            PatternResolver.FillMask(originCell, pattern, cols, rows, _patternMask);
            
            switch (filter)
            {
                case TargetFilter.EnemyUnit:
                    for (int i = 0; i < cellCount; i++)
                    {
                        // Both the mask and CellCount bound the loop, so the shorter of the two
                        // limits which cells can match.
                        if (i < _patternMask.Length && _patternMask[i])
                        {
                            if (context.IsOccupied(enemySide, i))
                                _targetBuffer.Add((enemySide, i));
                        }
                    }
                    break;
                case TargetFilter.AllyUnit:
                    for (int i = 0; i < cellCount; i++)
                    {
                        if (i < _patternMask.Length && _patternMask[i])
                        {
                            if (context.IsOccupied(allySide, i))
                                _targetBuffer.Add((allySide, i));
                        }
                    }
                    break;
                case TargetFilter.AnyUnit:
                    for (int i = 0; i < cellCount; i++)
                    {
                        if (i < _patternMask.Length && _patternMask[i])
                        {
                            if (context.IsOccupied(allySide, i))
                                _targetBuffer.Add((allySide, i));
                            if (context.IsOccupied(enemySide, i))
                                _targetBuffer.Add((enemySide, i));
                        }
                    }
                    break;
                // マスフィルターの場合
                case TargetFilter.EnemyCell:
                    // The Cell filters take every masked cell on that side, occupied or not. Each
                    // effect then decides what to do with empty cells.
                    for (int i = 0; i < cellCount; i++)
                    {
                        if (i < _patternMask.Length && _patternMask[i])
                        {
                            _targetBuffer.Add((enemySide, i));
                        }
                    }
                    break;
                case TargetFilter.AllyCell:
                    for (int i = 0; i < cellCount; i++)
                    {
                        if (i < _patternMask.Length && _patternMask[i])
                        {
                            _targetBuffer.Add((allySide, i));
                        }
                    }
                    break;
                // Filters with no pattern case, such as EnemyUnitOrBase or the Empty filters,
                // ignore the mask and take every match on the board.
                default:
                    // その他のフィルターはAllで解決したものにフォールバック（マスクは使わない）
                    ResolveAllTargets(filter, casterSide, context);
                    break;
            }
        }
        
        /// <summary>
        /// 条件判定
        /// </summary>
        private static bool EvaluateCondition(EffectCondition condition, int conditionValue, int casterSide, IGameContext context)
        {
            // Conditions compare live counts from the context, or the previous entry's result.
            // They are checked before targets are resolved.
            switch (condition)
            {
                // The previous result is the last entry run in this ExecuteCard or
                // ExecuteTriggerEffects loop. It is reset at the start of each loop.
                case EffectCondition.IfPreviousKilled:
                    return _previousResult.unitsKilled > 0;
                    
                case EffectCondition.IfPreviousDamaged:
                    return _previousResult.totalDamage > 0;
                    
                case EffectCondition.IfPreviousHealed:
                    return _previousResult.totalHeal > 0;
                    
                case EffectCondition.IfUnitCountLessThan:
                    // LessThan is strict: with conditionValue 3, two units pass and three fail.
                    return context.GetUnitCount(casterSide) < conditionValue;
                    
                // The GreaterThan checks pass at equality: with conditionValue 3, three units
                // pass.
                case EffectCondition.IfUnitCountGreaterThan:
                    return context.GetUnitCount(casterSide) >= conditionValue;
                    
                case EffectCondition.IfEnemyUnitCountLessThan:
                    return context.GetUnitCount(1 - casterSide) < conditionValue;
                    
                case EffectCondition.IfEnemyUnitCountGreaterThan:
                    return context.GetUnitCount(1 - casterSide) >= conditionValue;
                    
                case EffectCondition.IfHandCountLessThan:
                    return context.GetHandCount(casterSide) < conditionValue;
                    
                case EffectCondition.IfHandCountGreaterThan:
                    return context.GetHandCount(casterSide) >= conditionValue;
                    
                case EffectCondition.IfHandEmpty:
                    return context.GetHandCount(casterSide) == 0;
                    
                // Base HP checks use the caster's own base. Less is strict, and More passes at
                // equality.
                case EffectCondition.IfBaseHpLess:
                    return context.GetBaseHp(casterSide) < conditionValue;
                    
                case EffectCondition.IfBaseHpMore:
                    return context.GetBaseHp(casterSide) >= conditionValue;
                    
                case EffectCondition.IfRandomChance:
                    // Random.Range(0, 100) gives 0 to 99, so conditionValue is a percentage. 30
                    // passes 30 in 100 times, 0 never passes, and 100 or more always passes.
                    return Random.Range(0, 100) < conditionValue;
                    
                // Any other condition, including no condition, lets the effect run.
                default:
                    return true;
            }
        }
        
        #region 効果適用メソッド
        
        /// <summary>
        /// Damage is added to totalDamage in full, even past the unit's remaining HP. Example: HP 2
        /// hit for 5 adds 5 and clears the cell. Base entries and empty cells are skipped.
        /// </summary>
        private static void ApplyDamageToTargets(int damage, List<(int side, int cellIndex)> targets, IGameContext context, bool log)
        {
            foreach (var (side, cellIndex) in targets)
            {
                if (cellIndex < 0) continue; // Baseは別処理
                
                var cell = context.GetCell(side, cellIndex);
                ushort unitType = cell.unitType;
                byte owner = cell.owner;
                byte currentHp = cell.hp;
                byte currentAtk = cell.atk;
                
                if (unitType == 0) continue;
                
                // The new HP is worked out in int and floored at 0, so the byte HP cannot wrap
                // below zero.
                int newHp = Mathf.Max(0, currentHp - damage);
                
                _currentResult.totalDamage += damage;
                _currentResult.damagedPositions.Add((side, cellIndex));
                _currentResult.targetsHit++;
                
                // At 0 HP the cell is cleared and the kill recorded, which IfPreviousKilled then
                // reads. Otherwise the unit keeps its type, owner and attack with lower HP.
                if (newHp <= 0)
                {
                    // 撃破
                    context.ClearCell(side, cellIndex);
                    _currentResult.unitsKilled++;
                    _currentResult.killedPositions.Add((side, cellIndex));
                    if (log) Debug.Log($"[Effect] Unit at ({side},{cellIndex}) killed");
                }
                else
                {
                    // SetCell rewrites all four fields, so owner and attack are passed back
                    // unchanged from the values just read.
                    context.SetCell(side, cellIndex, unitType, owner, (byte)newHp, currentAtk);
                    if (log) Debug.Log($"[Effect] Unit at ({side},{cellIndex}) took {damage} damage, hp={currentHp}->{newHp}");
                }
            }
        }
        
        /// <summary>
        /// Only the HP really gained is counted. Units that gain nothing are not written, counted
        /// or listed as healed.
        /// </summary>
        private static void ApplyHealToTargets(int healAmount, List<(int side, int cellIndex)> targets, IGameContext context, bool log)
        {
            foreach (var (side, cellIndex) in targets)
            {
                if (cellIndex < 0) continue;
                
                var cell = context.GetCell(side, cellIndex);
                ushort unitType = cell.unitType;
                byte owner = cell.owner;
                byte currentHp = cell.hp;
                byte currentAtk = cell.atk;
                
                if (unitType == 0) continue;
                
                // 種族データから最大HPを取得
                int maxHp = context.GetUnitMaxHp(unitType);
                // 現在HPが最大HPを上回っている場合は現在HPを上限とする
                maxHp = Mathf.Max(maxHp, currentHp);
                // The cap is the unit type's max HP, raised to current HP when a unit is already
                // above it, so a heal never lowers HP. Example: HP 4, max 6, heal 5 gives 6. HP 9
                // with max 6 stays 9.
                int newHp = Mathf.Min(currentHp + healAmount, maxHp);
                // The clamp keeps the value within the byte range of the cell's HP, with a floor
                // of 1.
                newHp = Mathf.Clamp(newHp, 1, 255);
                // Example: 4 to 6 is an actual heal of 2. This is what goes into totalHeal and
                // what decides whether the cell is written.
                int actualHeal = newHp - currentHp;
                
                if (actualHeal > 0)
                {
                    context.SetCell(side, cellIndex, unitType, owner, (byte)newHp, currentAtk);
                    _currentResult.totalHeal += actualHeal;
                    _currentResult.targetsHit++;
                    _currentResult.healedPositions.Add((side, cellIndex));
                    if (log) Debug.Log($"[Effect] Unit at ({side},{cellIndex}) healed {actualHeal}, hp={currentHp}->{newHp}");
                }
            }
        }
        
        /// <summary>
        /// Kill clears each occupied target at once, whatever its HP, and records a kill and a hit
        /// for it.
        /// </summary>
        private static void ApplyKillToTargets(List<(int side, int cellIndex)> targets, IGameContext context, bool log)
        {
            foreach (var (side, cellIndex) in targets)
            {
                if (cellIndex < 0) continue;
                
                var cell = context.GetCell(side, cellIndex);
                if (cell.unitType == 0) continue;
                
                context.ClearCell(side, cellIndex);
                _currentResult.unitsKilled++;
                _currentResult.killedPositions.Add((side, cellIndex));
                _currentResult.targetsHit++;
                if (log) Debug.Log($"[Effect] Unit at ({side},{cellIndex}) instantly killed");
            }
        }
        
        /// <summary>
        /// Each occupied target counts as buffed, even if clamping leaves a stat unchanged.
        /// </summary>
        private static void ApplyBuffToTargets(int atkBuff, int hpBuff, List<(int side, int cellIndex)> targets, IGameContext context, bool log)
        {
            foreach (var (side, cellIndex) in targets)
            {
                if (cellIndex < 0) continue;
                
                var cell = context.GetCell(side, cellIndex);
                ushort unitType = cell.unitType;
                byte owner = cell.owner;
                byte currentHp = cell.hp;
                byte currentAtk = cell.atk;
                
                if (unitType == 0) continue;
                
                // Attack stays between 0 and 255, so a negative buff cannot wrap the byte.
                int newAtk = Mathf.Clamp(currentAtk + atkBuff, 0, 255);
                // HP is kept at 1 or more, so a negative HP buff never kills. Example: HP 2 with
                // -5 gives 1.
                int newHp = Mathf.Clamp(currentHp + hpBuff, 1, 255);
                
                context.SetCell(side, cellIndex, unitType, owner, (byte)newHp, (byte)newAtk);
                _currentResult.unitsBuffed++;
                _currentResult.targetsHit++;
                if (log) Debug.Log($"[Effect] Unit at ({side},{cellIndex}) buffed ATK+{atkBuff} HP+{hpBuff}");
            }
        }
        
        /// <summary>
        /// Unlike a buff, an HP debuff can clear a unit. Debuffed units are not added to targetsHit
        /// or unitsBuffed; only kills are recorded.
        /// </summary>
        private static void ApplyDebuffToTargets(int atkDebuff, int hpDebuff, List<(int side, int cellIndex)> targets, IGameContext context, bool log)
        {
            foreach (var (side, cellIndex) in targets)
            {
                if (cellIndex < 0) continue;
                
                var cell = context.GetCell(side, cellIndex);
                ushort unitType = cell.unitType;
                byte owner = cell.owner;
                byte currentHp = cell.hp;
                byte currentAtk = cell.atk;
                
                if (unitType == 0) continue;
                
                // Attack is floored at 0. Example: attack 2 with debuff 5 gives 0.
                int newAtk = Mathf.Clamp(currentAtk - atkDebuff, 0, 255);
                int newHp = currentHp - hpDebuff;
                
                // Example: HP 3 with HP debuff 3 gives 0, so the unit is cleared and counted as
                // killed, which IfPreviousKilled can read.
                if (newHp <= 0)
                {
                    context.ClearCell(side, cellIndex);
                    _currentResult.unitsKilled++;
                    _currentResult.killedPositions.Add((side, cellIndex));
                    if (log) Debug.Log($"[Effect] Unit at ({side},{cellIndex}) killed by debuff");
                }
                else
                {
                    // A negative debuff raises HP, so the top is capped at the byte maximum of
                    // 255.
                    newHp = Mathf.Min(newHp, 255);
                    context.SetCell(side, cellIndex, unitType, owner, (byte)newHp, (byte)newAtk);
                    if (log) Debug.Log($"[Effect] Unit at ({side},{cellIndex}) debuffed ATK-{atkDebuff} HP-{hpDebuff}");
                }
            }
        }
        
        private static void ApplyBaseDamage(TargetFilter filter, int damage, int casterSide, IGameContext context, bool log)
        {
            // Only AllyBase targets the caster's base; every other filter hits the enemy's base.
            int targetSide = filter == TargetFilter.AllyBase ? casterSide : 1 - casterSide;
            
            int currentHp = context.GetBaseHp(targetSide);
            // Base HP is floored at 0. No check for defeat happens here.
            int newHp = Mathf.Max(0, currentHp - damage);
            context.SetBaseHp(targetSide, newHp);
            
            // The full damage is added even past the base's remaining HP. targetsHit is left to
            // the caller.
            _currentResult.totalDamage += damage;
            if (log) Debug.Log($"[Effect] Base ({targetSide}) took {damage} damage, hp={currentHp}->{newHp}");
        }
        
        private static void ApplyBaseHeal(TargetFilter filter, int healAmount, int casterSide, IGameContext context, bool log)
        {
            // The default is the opposite of ApplyBaseDamage: only EnemyBase heals the enemy, and
            // everything else heals the caster.
            int targetSide = filter == TargetFilter.EnemyBase ? 1 - casterSide : casterSide;
            
            int currentHp = context.GetBaseHp(targetSide);
            int maxHp = context.GetMaxBaseHp(targetSide);
            // Healing is capped at the base's max HP. Example: 18 HP, max 20, heal 5 gives 20 with
            // an actual heal of 2.
            int newHp = Mathf.Min(currentHp + healAmount, maxHp);
            int actualHeal = newHp - currentHp;
            context.SetBaseHp(targetSide, newHp);
            
            // Only the real HP gained is added, so a full base adds 0 and an IfPreviousHealed
            // after it fails.
            _currentResult.totalHeal += actualHeal;
            if (log) Debug.Log($"[Effect] Base ({targetSide}) healed {actualHeal}, hp={currentHp}->{newHp}");
        }

        #endregion

        #region トリガー条件型の効果解決

        /// <summary>
        /// 能力の効果を発動トリガー条件指定で実行
        /// </summary>
        /// <param name="effects">効果定義の読み取り専用リスト</param>
        /// <param name="trigger">発動トリガー</param>
        /// <param name="unitSide">効果発動ユニット側</param>
        /// <param name="unitCellIndex">効果発動ユニットセルインデックス</param>
        /// <param name="context">ゲームコンテキスト</param>
        /// <param name="log">ログ出力</param>
        /// <returns>実行結果</returns>
        public static EffectResult ExecuteTriggerEffects(
            IReadOnlyList<CardEffectEntry> effects,
            EffectTrigger trigger,
            int unitSide,
            int unitCellIndex,
            IGameContext context,
            bool log = false)
        {
            // With no entries this returns at once, without touching _previousResult. No null
            // check on context is made here.
            if (effects == null || effects.Count == 0)
                return EffectResult.Empty;

            // The aggregate starts with its own lists, so results from several trigger entries
            // build up, as in ExecuteCard.
            EffectResult finalResult = EffectResult.Empty;
            finalResult.targets = new List<(int, int)>();
            finalResult.killedPositions = new List<(int, int)>();
            finalResult.damagedPositions = new List<(int, int)>();
            finalResult.healedPositions = new List<(int, int)>();
            
            // As in ExecuteCard, _previousResult is reset here and updated after each entry, so
            // IfPrevious* conditions see only the preceding trigger entry.
            _previousResult.Reset();
            foreach (var entry in effects)
            {
                // Only valid entries with the requested trigger run. Other entries neither run nor
                // change _previousResult.
                if (!entry.IsValid || entry.trigger != trigger) continue;

                // トリガー効果では、選択セル等は効果発動ユニット自身（SelfやAllなど）とする
                int selCell = unitCellIndex;
                // The triggering unit stands in for the player's choice. Select and Self modes aim
                // at its own cell, and pattern modes centre on it.
                int selSide = unitSide;

                // The unit's cell is also passed as casterCell. A SummonToken with no pattern then
                // places its first token on that cell if empty, or next to it.
                EffectResult entryResult = ExecuteEffect(entry, unitSide, selCell, selSide, context, log, unitCellIndex);
                
                if (entryResult.executed)
                {
                    finalResult.executed = true;
                    finalResult.targetsHit += entryResult.targetsHit;
                    finalResult.totalDamage += entryResult.totalDamage;
                    finalResult.totalHeal += entryResult.totalHeal;
                    finalResult.unitsKilled += entryResult.unitsKilled;
                    finalResult.unitsBuffed += entryResult.unitsBuffed;
                    finalResult.cardsDrawn += entryResult.cardsDrawn;
                    
                    if (entryResult.targets != null) finalResult.targets.AddRange(entryResult.targets);
                    if (entryResult.killedPositions != null) finalResult.killedPositions.AddRange(entryResult.killedPositions);
                    if (entryResult.damagedPositions != null) finalResult.damagedPositions.AddRange(entryResult.damagedPositions);
                    if (entryResult.healedPositions != null) finalResult.healedPositions.AddRange(entryResult.healedPositions);
                }
                // The previous result is set even when this entry's condition failed, so the next
                // entry's IfPrevious* check sees zero counts.
                _previousResult = entryResult;
            }
            
            // The returned result uses the same sums as ExecuteCard, so callers can treat played
            // cards and triggers alike.
            return finalResult;
        }

        /// <summary>
        /// 指定トリガーの効果が能力に含まれているか判定
        /// </summary>
        public static bool HasTrigger(IReadOnlyList<CardEffectEntry> effects, EffectTrigger trigger)
        {
            // A null or empty list has no triggers.
            if (effects == null || effects.Count == 0) return false;
            foreach (var entry in effects)
            {
                // This uses the same test as ExecuteTriggerEffects, so true means at least one
                // entry would be considered for that trigger. Conditions are not checked.
                if (entry.IsValid && entry.trigger == trigger) return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// ゲームコンテキストインターフェース
        /// </summary>
        public interface IGameContext
        {
            /// <summary>
            /// CellCount is the number of cells on each side. Every full-board scan here runs from
            /// 0 to CellCount-1 on one side.
            /// </summary>
            int CellCount { get; }
            int BoardCols { get; }
            int BoardRows { get; }
            
            /// <summary>
            /// Sides are 0 and 1, and cells are indices on that side. Many effects check this first
            /// and skip empty cells.
            /// </summary>
            bool IsOccupied(int side, int cellIndex);
            /// <summary>
            /// This writes every field of a cell at once. Callers pass back the fields they are not
            /// changing.
            /// </summary>
            void SetCell(int side, int cellIndex, ushort unitType, byte owner, byte hp, byte atk);
            (ushort unitType, byte owner, byte hp, byte atk) GetCell(int side, int cellIndex);
            /// <summary>
            /// Cleared cells read back with unit type 0, which the damage, kill and buff helpers
            /// take to mean empty.
            /// </summary>
            void ClearCell(int side, int cellIndex);
            
            /// <summary>
            /// Base HP is kept per side. ApplyBaseHeal uses GetMaxBaseHp as its cap.
            /// </summary>
            int GetBaseHp(int side);
            void SetBaseHp(int side, int hp);
            int GetMaxBaseHp(int side);
            
            /// <summary>
            /// The GainEnergy case reads the energy and its cap, then writes back the capped sum.
            /// </summary>
            int GetEnergy(int side);
            void SetEnergy(int side, int energy);
            int GetEnergyCap(int side);
            
            /// <summary>
            /// Returns how many cards were really drawn. The Draw case stores that number in
            /// cardsDrawn.
            /// </summary>
            int DrawCards(int side, int count);
            /// <summary>
            /// The unit type comes straight from the effect's value or a looked-up type. The cell
            /// is always on the given side.
            /// </summary>
            void SummonUnit(int side, int cellIndex, int unitType);
            
            /// <summary>指定した種族で召喚した場合の最大HPを取得</summary>
            int GetUnitMaxHp(int unitType);
            
            /// <summary>
            /// Unit and hand counts per side feed only the condition checks.
            /// </summary>
            int GetUnitCount(int side);
            int GetHandCount(int side);
            
            void SilenceUnit(int side, int cellIndex);
            void BounceUnit(int side, int cellIndex);
            void TransformUnit(int side, int cellIndex, int newUnitType);
            /// <summary>
            /// Callers treat a negative return as no free cell and stop summoning.
            /// </summary>
            int FindRandomEmptyCell(int side);
            /// <summary>
            /// Used only for the SummonToken placement around the caster, with FindRandomEmptyCell
            /// as its fallback.
            /// </summary>
            int FindRandomEmptyAdjacentCell(int side, int originCell);
            /// <summary>
            /// The SummonRandom case summons only when this returns a type above 0.
            /// </summary>
            int GetRandomUnitType(CardSearchFilter filter);
            /// <summary>指定セルに配置されているユニットの種族Typeを取得（0=空セル）</summary>
            int GetUnitType(int side, int cellIndex);
            
            /// <summary>指定ユニットに能力を付与</summary>
            void GrantKeyword(int side, int cellIndex, int keywordId);
            
            /// <summary>指定ユニットのHPを最大に回復</summary>
            void FullHeal(int side, int cellIndex);
        }
    }
}
