/*
 * Works out which board positions a card effect can hit or does hit. Positions are (side, cell)
 * pairs: the enemy side is always 1 minus the caster's side, cells run from 0 to cols*rows-1, and
 * cell -1 stands for a side's base. The selection helpers decide whether the player must pick a
 * cell and which cells are offered. ResolveTargets turns an effect plus the pick into the final
 * list, delegating to whole-side scans, a single random unit, or a pattern mask filled by
 * PatternResolver. Occupancy comes only from the caller's isOccupied callback, and results are
 * written into a caller-owned list that is cleared first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace ProjectDual.Cards
{
    public static class TargetResolver
    {
        /// <summary>
        /// Only the Select mode asks the player for a position; Self, All, Random and None resolve
        /// without input.
        /// </summary>
        public static bool RequiresSelection(TargetingMode mode) =>
            mode == TargetingMode.Select;
        public static bool RequiresSelection(in CardEffectEntry effect) =>
            effect.targetingMode == TargetingMode.Select;
        /// <summary>
        /// A null or empty effect list needs no selection. Otherwise the scan ends at the first
        /// effect whose RequiresSelection is true.
        /// </summary>
        public static bool AnyRequiresSelection(IReadOnlyList<CardEffectEntry> effects)
        {
            if (effects == null || effects.Count == 0) return false;
            foreach (var e in effects)
                if (e.RequiresSelection) return true;
            return false;
        }
        /// <summary>
        /// Returns the filter of the first selecting effect in list order, so later selecting
        /// effects do not change which cells are offered. Returns None when no effect selects.
        /// </summary>
        public static TargetFilter GetFirstSelectionFilter(IReadOnlyList<CardEffectEntry> effects)
        {
            if (effects == null) return TargetFilter.None;
            foreach (var e in effects)
                if (e.RequiresSelection) return e.targetFilter;
            return TargetFilter.None;
        }
        /// <summary>
        /// Fills resultList with the positions a player may pick for the filter. Unit filters keep
        /// occupied cells, Empty filters keep unoccupied ones, Cell filters keep every cell, and
        /// Base filters add the single (side, -1) entry. None and any unlisted filter leave the
        /// list empty.
        /// </summary>
        public static void GetSelectableCells(
            TargetFilter filter, 
            int casterSide, 
            int cellCount, 
            Func<int, int, bool> isOccupied, 
            List<(int side, int cell)> resultList)
        {
            // A null list is ignored rather than thrown on. The list is cleared so that entries
            // from a previous call never remain.
            if (resultList == null) return;
            resultList.Clear();
            int enemySide = 1 - casterSide;
            switch (filter)
            {
                case TargetFilter.AllyUnit:
                    for (int i = 0; i < cellCount; i++)
                        if (isOccupied(casterSide, i)) resultList.Add((casterSide, i));
                    break;
                case TargetFilter.EnemyUnit:
                    for (int i = 0; i < cellCount; i++)
                        if (isOccupied(enemySide, i)) resultList.Add((enemySide, i));
                    break;
                case TargetFilter.AnyUnit:
                    // Any filters interleave by cell. With cellCount 2, both sides full and
                    // casterSide 0, the result is (0,0),(1,0),(0,1),(1,1).
                    for (int i = 0; i < cellCount; i++)
                    {
                        if (isOccupied(casterSide, i)) resultList.Add((casterSide, i));
                        if (isOccupied(enemySide, i)) resultList.Add((enemySide, i));
                    }
                    break;
                case TargetFilter.AllyEmpty:
                    for (int i = 0; i < cellCount; i++)
                        if (!isOccupied(casterSide, i)) resultList.Add((casterSide, i));
                    break;
                case TargetFilter.EnemyEmpty:
                    for (int i = 0; i < cellCount; i++)
                        if (!isOccupied(enemySide, i)) resultList.Add((enemySide, i));
                    break;
                case TargetFilter.AllyCell:
                    for (int i = 0; i < cellCount; i++) resultList.Add((casterSide, i));
                    break;
                case TargetFilter.EnemyCell:
                    for (int i = 0; i < cellCount; i++) resultList.Add((enemySide, i));
                    break;
                case TargetFilter.AnyCell:
                    for (int i = 0; i < cellCount; i++)
                    {
                        resultList.Add((casterSide, i));
                        resultList.Add((enemySide, i));
                    }
                    break;
                case TargetFilter.AllyBase:
                    resultList.Add((casterSide, -1));
                    break;
                case TargetFilter.EnemyBase:
                    resultList.Add((enemySide, -1));
                    break;
            }
        }
        /// <summary>
        /// Reports whether the filter would offer at least one position, stopping at the first hit
        /// instead of building a list.
        /// </summary>
        public static bool HasSelectableTargets(
            TargetFilter filter, 
            int casterSide,
            int cellCount, 
            Func<int, int, bool> isOccupied)
        {
            int enemySide = 1 - casterSide;
            switch (filter)
            {
                // None reports true here, although GetSelectableCells offers nothing for it.
                case TargetFilter.None:
                    return true;
                case TargetFilter.AllyUnit:
                    for (int i = 0; i < cellCount; i++)
                        if (isOccupied(casterSide, i)) return true;
                    return false;
                case TargetFilter.EnemyUnit:
                    for (int i = 0; i < cellCount; i++)
                        if (isOccupied(enemySide, i)) return true;
                    return false;
                case TargetFilter.AnyUnit:
                    for (int i = 0; i < cellCount; i++)
                    {
                        if (isOccupied(casterSide, i)) return true;
                        if (isOccupied(enemySide, i)) return true;
                    }
                    return false;
                case TargetFilter.AllyEmpty:
                    for (int i = 0; i < cellCount; i++)
                        if (!isOccupied(casterSide, i)) return true;
                    return false;
                case TargetFilter.EnemyEmpty:
                    for (int i = 0; i < cellCount; i++)
                        if (!isOccupied(enemySide, i)) return true;
                    return false;
                // Cell and base filters report true without consulting occupancy, even when
                // cellCount is 0.
                case TargetFilter.AllyCell:
                case TargetFilter.EnemyCell:
                case TargetFilter.AnyCell:
                case TargetFilter.AllyBase:
                case TargetFilter.EnemyBase:
                    return true;
            }
            // Filters not named above report no targets.
            return false;
        }
        /// <summary>
        /// Produces the final targets of one effect. selectedCell is read by Self, Select and All.
        /// selectedSide only matters for AnyUnit and AnyCell, through DetermineTargetSide.
        /// patternMask lets the caller reuse a scratch buffer across calls.
        /// </summary>
        public static void ResolveTargets(
            in CardEffectEntry effect,
            int casterSide,
            int selectedCell,
            int selectedSide,
            int cols,
            int rows,
            Func<int, int, bool> isOccupied,
            List<(int side, int cell)> resultList,
            bool[] patternMask = null)
        {
            if (resultList == null) return;
            resultList.Clear();
            int cellCount = cols * rows;
            // A supplied mask shorter than the board is replaced by a fresh array, leaving the
            // caller's buffer untouched. For example, a 6-element buffer on a 3x3 board gives way
            // to a new 9-element one.
            bool[] mask = patternMask ?? new bool[cellCount];
            if (mask.Length < cellCount) mask = new bool[cellCount];
            switch (effect.targetingMode)
            {
                // Self targets the given cell on the caster's side exactly as passed, with no
                // range check, so -1 yields (casterSide, -1), the same pair the base filters use.
                case TargetingMode.Self:
                    resultList.Add((casterSide, selectedCell));
                    break;
                case TargetingMode.Select:
                    // An out-of-range pick, such as -1, resolves to an empty list.
                    if (selectedCell >= 0 && selectedCell < cellCount)
                    {
                        int targetSide = DetermineTargetSide(effect.targetFilter, casterSide, selectedSide);
                        AddPatternTargets(targetSide, selectedCell, effect.pattern, 
                            cols, rows, isOccupied, resultList, mask, IsUnitFilter(effect.targetFilter));
                    }
                    break;
                case TargetingMode.All:
                    {
                        // All with a valid pick and a non-Single pattern becomes an area effect
                        // centred on the pick. Otherwise the filter is applied to the whole side.
                        bool useCenterPattern = selectedCell >= 0 && selectedCell < cellCount
                            && effect.pattern != PatternId.Single;
                        if (useCenterPattern)
                        {
                            int targetSide = DetermineTargetSide(effect.targetFilter, casterSide, selectedSide);
                            AddPatternTargets(targetSide, selectedCell, effect.pattern,
                                cols, rows, isOccupied, resultList, mask, IsUnitFilter(effect.targetFilter));
                        }
                        else
                        {
                            // ResolveAllTargets handles only unit and base filters, so All with an
                            // Empty or Cell filter takes this branch and yields nothing.
                            ResolveAllTargets(effect.targetFilter, casterSide, cellCount, isOccupied, resultList);
                        }
                        break;
                    }
                case TargetingMode.Random:
                    ResolveRandomTarget(effect.targetFilter, casterSide, cellCount, isOccupied, resultList);
                    break;
            }
        }
        private static void ResolveAllTargets(
            TargetFilter filter,
            int casterSide,
            int cellCount,
            Func<int, int, bool> isOccupied,
            List<(int side, int cell)> resultList)
        {
            int enemySide = 1 - casterSide;
            switch (filter)
            {
                case TargetFilter.AllyUnit:
                    for (int i = 0; i < cellCount; i++)
                        if (isOccupied(casterSide, i)) resultList.Add((casterSide, i));
                    break;
                case TargetFilter.EnemyUnit:
                    for (int i = 0; i < cellCount; i++)
                        if (isOccupied(enemySide, i)) resultList.Add((enemySide, i));
                    break;
                case TargetFilter.AnyUnit:
                    for (int i = 0; i < cellCount; i++)
                    {
                        if (isOccupied(casterSide, i)) resultList.Add((casterSide, i));
                        if (isOccupied(enemySide, i)) resultList.Add((enemySide, i));
                    }
                    break;
                case TargetFilter.AllyBase:
                    resultList.Add((casterSide, -1));
                    break;
                case TargetFilter.EnemyBase:
                    resultList.Add((enemySide, -1));
                    break;
            }
        }
        /// <summary>
        /// Collects every occupied cell allowed by a unit filter and adds one of them, chosen
        /// uniformly. UnityEngine.Random.Range with int bounds excludes the upper bound, so the
        /// index stays inside candidates. Non-unit filters, or a board with no matching units, add
        /// nothing.
        /// </summary>
        private static void ResolveRandomTarget(
            TargetFilter filter,
            int casterSide,
            int cellCount,
            Func<int, int, bool> isOccupied,
            List<(int side, int cell)> resultList)
        {
            var candidates = new List<(int side, int cell)>();
            int enemySide = 1 - casterSide;
            switch (filter)
            {
                case TargetFilter.AllyUnit:
                    for (int i = 0; i < cellCount; i++)
                        if (isOccupied(casterSide, i)) candidates.Add((casterSide, i));
                    break;
                case TargetFilter.EnemyUnit:
                    for (int i = 0; i < cellCount; i++)
                        if (isOccupied(enemySide, i)) candidates.Add((enemySide, i));
                    break;
                case TargetFilter.AnyUnit:
                    for (int i = 0; i < cellCount; i++)
                    {
                        if (isOccupied(casterSide, i)) candidates.Add((casterSide, i));
                        if (isOccupied(enemySide, i)) candidates.Add((enemySide, i));
                    }
                    break;
            }
            if (candidates.Count > 0)
            {
                int randomIdx = UnityEngine.Random.Range(0, candidates.Count);
                resultList.Add(candidates[randomIdx]);
            }
        }
        /// <summary>
        /// Asks PatternResolver.FillMask to fill mask for the pattern at originIndex, then adds
        /// each marked cell on targetSide. With unitOnly, unoccupied cells are dropped; otherwise
        /// marked cells are kept whether empty or not. Example: cols 3 and rows 2 give 6 cells; if
        /// cells 1 and 4 are marked and only 4 is occupied, a unit filter yields just (targetSide,
        /// 4).
        /// </summary>
        private static void AddPatternTargets(
            int targetSide,
            int originIndex,
            PatternId pattern,
            int cols,
            int rows,
            Func<int, int, bool> isOccupied,
            List<(int side, int cell)> resultList,
            bool[] mask,
            bool unitOnly)
        {
            int cellCount = cols * rows;
            PatternResolver.FillMask(originIndex, pattern, cols, rows, mask);
            // Also bounded by mask.Length, since this method does not check the buffer size
            // itself.
            for (int i = 0; i < cellCount && i < mask.Length; i++)
            {
                if (!mask[i]) continue;
                if (unitOnly && !isOccupied(targetSide, i)) continue;
                resultList.Add((targetSide, i));
            }
        }
        /// <summary>
        /// Ally filters map to the caster's side and Enemy filters to the opposite side. Only
        /// AnyUnit and AnyCell use the side the player picked. None and unlisted filters fall back
        /// to the caster's side.
        /// </summary>
        public static int DetermineTargetSide(TargetFilter filter, int casterSide, int selectedSide)
        {
            switch (filter)
            {
                case TargetFilter.AllyUnit:
                case TargetFilter.AllyEmpty:
                case TargetFilter.AllyCell:
                case TargetFilter.AllyBase:
                    return casterSide;
                case TargetFilter.EnemyUnit:
                case TargetFilter.EnemyEmpty:
                case TargetFilter.EnemyCell:
                case TargetFilter.EnemyBase:
                    return 1 - casterSide;
                case TargetFilter.AnyUnit:
                case TargetFilter.AnyCell:
                    return selectedSide;
                default:
                    return casterSide;
            }
        }
        /// <summary>
        /// Unit filters are the ones for which pattern targets must be occupied.
        /// </summary>
        public static bool IsUnitFilter(TargetFilter filter) =>
            filter == TargetFilter.AllyUnit || filter == TargetFilter.EnemyUnit || filter == TargetFilter.AnyUnit;
        /// <summary>
        /// Base filters count as ally or enemy filters too; the Any filters and None are neither.
        /// </summary>
        public static bool IsAllyFilter(TargetFilter filter) =>
            filter == TargetFilter.AllyUnit || filter == TargetFilter.AllyEmpty ||
            filter == TargetFilter.AllyCell || filter == TargetFilter.AllyBase;
        public static bool IsEnemyFilter(TargetFilter filter) =>
            filter == TargetFilter.EnemyUnit || filter == TargetFilter.EnemyEmpty ||
            filter == TargetFilter.EnemyCell || filter == TargetFilter.EnemyBase;
        /// <summary>
        /// Looks up one localisation key per filter; a value outside the listed cases falls back to
        /// its enum name.
        /// </summary>
        public static string GetFilterDisplayName(TargetFilter filter)
        {
            return filter switch
            {
                TargetFilter.None => Loc.Get("target.none"),
                TargetFilter.AllyUnit => Loc.Get("target.ally_unit"),
                TargetFilter.EnemyUnit => Loc.Get("target.enemy_unit"),
                TargetFilter.AnyUnit => Loc.Get("target.any_unit"),
                TargetFilter.AllyEmpty => Loc.Get("target.ally_empty"),
                TargetFilter.EnemyEmpty => Loc.Get("target.enemy_empty"),
                TargetFilter.AllyCell => Loc.Get("target.ally_cell"),
                TargetFilter.EnemyCell => Loc.Get("target.enemy_cell"),
                TargetFilter.AnyCell => Loc.Get("target.any_cell"),
                TargetFilter.AllyBase => Loc.Get("target.ally_base"),
                TargetFilter.EnemyBase => Loc.Get("target.enemy_base"),
                _ => filter.ToString()
            };
        }
        /// <summary>
        /// Uses the same scheme as GetFilterDisplayName, keyed by targeting mode.
        /// </summary>
        public static string GetModeDisplayName(TargetingMode mode)
        {
            return mode switch
            {
                TargetingMode.None => Loc.Get("targeting.none"),
                TargetingMode.Self => Loc.Get("targeting.self"),
                TargetingMode.Select => Loc.Get("targeting.select"),
                TargetingMode.All => Loc.Get("targeting.all"),
                TargetingMode.Random => Loc.Get("targeting.random"),
                _ => mode.ToString()
            };
        }
    }
}
