using UnityEngine;

namespace ProjectDual.Cards
{
    /// <summary>
    /// PatternResolver - Converts pattern from CardDef into an active mask of affected cells
    /// Includes lines, crosses, L-shapes (UR/UL/DR/DL), squares, rows/columns and board-wide patterns.
    /// </summary>
    public static class PatternResolver
    {
        /// <summary>
        /// Fill an active mask given an origin index and pattern
        /// - originIndex: linear index (y*cols + x)
        /// - mask: preallocated bool[] with length >= cols*rows
        /// - cols, rows: board dimensions
        /// </summary>
        public static void FillMask(int originIndex, PatternId pattern, int cols, int rows, bool[] mask)
        {
            // Bounds check helpers
            bool In(int x, int y) => x >= 0 && x < cols && y >= 0 && y < rows;
            // Row-major indexing: on a 5-column board, cell (2,1) is index 1*5+2 = 7.
            int Idx(int x, int y) => y * cols + x;
            void Mark(int x, int y)
            {
                // Out-of-board neighbours are dropped, so edge origins hit fewer cells; Plus at
                // corner (0,0) hits 3 cells.
                if (!In(x, y)) return;
                int p = Idx(x, y);
                if (p >= 0 && p < mask.Length) mask[p] = true;
            }

            // A null mask is a no-op; otherwise the whole mask is cleared first, so leftover flags
            // from an earlier call never survive.
            if (mask == null) return;
            System.Array.Clear(mask, 0, mask.Length);

            int total = cols * rows;
            // An out-of-range origin leaves the mask all false, so the affected count is 0.
            if (originIndex < 0 || originIndex >= total) return;

            // Example: on a 5-column board, index 7 gives ox=2, oy=1.
            int ox = originIndex % cols;
            int oy = originIndex / cols;

            // Always include origin by default (most patterns include origin)
            mask[originIndex] = true;

            switch (pattern)
            {
                case PatternId.Single:
                    // only origin (center)
                    break;

                case PatternId.LineH3:
                    // horizontal 3 centered (origin + left + right)
                    Mark(ox - 1, oy); Mark(ox + 1, oy);
                    break;

                case PatternId.LineV3:
                    // vertical 3 centered (origin + up + down)
                    Mark(ox, oy - 1); Mark(ox, oy + 1);
                    break;

                case PatternId.Plus:
                    // Cross shape (+), only the four directions (no diagonals)
                    Mark(ox - 1, oy);
                    Mark(ox + 1, oy);
                    Mark(ox, oy - 1);
                    Mark(ox, oy + 1);
                    break;

                case PatternId.X:
                    // Diagonal cross (×)
                    Mark(ox - 1, oy - 1);
                    Mark(ox + 1, oy - 1);
                    Mark(ox - 1, oy + 1);
                    Mark(ox + 1, oy + 1);
                    break;

                case PatternId.L_UR:
                    // Up + Right (L pointing UR)
                    Mark(ox, oy - 1);
                    Mark(ox + 1, oy);
                    break;

                case PatternId.L_UL:
                    // Up + Left (L pointing UL)
                    Mark(ox, oy - 1);
                    Mark(ox - 1, oy);
                    break;

                case PatternId.L_DR:
                    // Down + Right
                    Mark(ox, oy + 1);
                    Mark(ox + 1, oy);
                    break;

                case PatternId.L_DL:
                    // Down + Left
                    Mark(ox, oy + 1);
                    Mark(ox - 1, oy);
                    break;

                case PatternId.Square2x2:
                {
                    // 2x2 block to the right/down of origin (keeps origin as top-left)
                    Mark(ox + 1, oy);
                    // Origin is the top-left corner, so at the right or bottom edge the block
                    // shrinks to 2 or 1 cells.
                    Mark(ox, oy + 1);
                    Mark(ox + 1, oy + 1);
                    break;
                }

                case PatternId.Square3x3:
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            Mark(ox + dx, oy + dy);
                        }
                    }
                    break;
                }

                case PatternId.Row:
                    // Entire row (horizontal line)
                    for (int x = 0; x < cols; x++) Mark(x, oy);
                    break;

                case PatternId.Column:
                    // Entire column
                    for (int y = 0; y < rows; y++) Mark(ox, y);
                    break;

                case PatternId.Adjacent4:
                    // Four orthogonal neighbors (no center)
                    mask[originIndex] = false; // we explicitly exclude origin
                    Mark(ox - 1, oy); Mark(ox + 1, oy);
                    Mark(ox, oy - 1); Mark(ox, oy + 1);
                    break;

                case PatternId.Diagonal4:
                    // Four diagonal corners (no center)
                    mask[originIndex] = false;
                    Mark(ox - 1, oy - 1); Mark(ox + 1, oy - 1);
                    Mark(ox - 1, oy + 1); Mark(ox + 1, oy + 1);
                    break;

                case PatternId.All:
                    // Every cell on the board
                    for (int i = 0; i < total && i < mask.Length; i++) mask[i] = true;
                    break;

                case PatternId.AllExceptOrigin:
                    for (int i = 0; i < total && i < mask.Length; i++) mask[i] = (i != originIndex);
                    break;

                default:
                    // If unknown pattern, just keep single (mask already true at origin)
                    break;
            }
        }

        /// <summary>
        /// Convenience method to count how many cells would be affected by pattern (useful for UI previews)
        /// </summary>
        public static int GetAffectedCount(int originIndex, PatternId pattern, int boardSize)
        {
            // Square board shortcut: boardSize is used as both cols and rows.
            return GetAffectedCount(originIndex, pattern, boardSize, boardSize);
        }

        public static int GetAffectedCount(int originIndex, PatternId pattern, int cols, int rows)
        {
            int total = cols * rows;
            // A fresh array per call allocates; avoid this in per-frame loops.
            var mask = new bool[total];
            FillMask(originIndex, pattern, cols, rows, mask);
            int count = 0;
            for (int i = 0; i < mask.Length; i++) if (mask[i]) count++;
            return count;
        }

        /// <summary>
        /// Debug display helper
        /// </summary>
        public static string GetPatternDisplayName(PatternId pattern)
        {
            return pattern switch
            {
                PatternId.Single => Loc.Get("pattern.single"),
                PatternId.LineH3 => Loc.Get("pattern.line_h3"),
                PatternId.LineV3 => Loc.Get("pattern.line_v3"),
                PatternId.Plus => Loc.Get("pattern.plus"),
                PatternId.X => Loc.Get("pattern.x"),
                PatternId.L_UR => "L (↑→)",
                PatternId.L_UL => "L (↑←)",
                PatternId.L_DR => "L (↓→)",
                PatternId.L_DL => "L (↓←)",
                PatternId.Square2x2 => "2×2",
                PatternId.Square3x3 => "3×3",
                PatternId.Row => Loc.Get("pattern.row"),
                PatternId.Column => Loc.Get("pattern.column"),
                PatternId.Adjacent4 => Loc.Get("pattern.adjacent4"),
                PatternId.Diagonal4 => Loc.Get("pattern.diagonal4"),
                PatternId.All => Loc.Get("pattern.all"),
                PatternId.AllExceptOrigin => Loc.Get("pattern.all_except"),
                _ => pattern.ToString()
            };
        }

        /// <summary>
        /// Returns whether the pattern includes the origin cell
        /// </summary>
        public static bool IncludesOrigin(PatternId pattern)
        {
            // Must stay in line with the cases in FillMask that clear the origin, or UI previews
            // will disagree with the mask.
            return pattern switch
            {
                PatternId.Adjacent4 => false,
                PatternId.Diagonal4 => false,
                PatternId.AllExceptOrigin => false,
                _ => true // Most patterns include origin
            };
        }

        // ====================================================
        // Helper to read a pattern from a database object.
        //    Tries field `pattern`, then property `Pattern`, and casts to PatternId.
        // ====================================================
        public static PatternId GetPatternFromDef(object def, PatternId fallback = PatternId.Single)
        {
            if (def == null) return fallback;
            try
            {
                var t = def.GetType();

                // 1) try field `pattern` (public or non-public)
                var fld = t.GetField("pattern", System.Reflection.BindingFlags.Instance |
                                                System.Reflection.BindingFlags.Public |
                                                System.Reflection.BindingFlags.NonPublic);
                if (fld != null)
                {
                    object v = fld.GetValue(def);
                    if (v is PatternId p) return p;
                    if (v is byte b) return (PatternId)b;
                    // Clamped to the byte range before the cast, so 300 becomes 255; the result
                    // may still not be a named PatternId.
                    if (v is int i) return (PatternId)Mathf.Clamp(i, 0, 255);
                    // Convert.ToByte throws for enum values outside 0–255; the catch below then
                    // returns the fallback.
                    if (v != null && v.GetType().IsEnum) return (PatternId)System.Convert.ToByte(v);
                }

                // 2) try property `Pattern` (public or non-public)
                var prop = t.GetProperty("Pattern", System.Reflection.BindingFlags.Instance |
                                                    System.Reflection.BindingFlags.Public |
                                                    System.Reflection.BindingFlags.NonPublic);
                // The property is only tried when there is no `pattern` field or its value matched
                // none of the types above.
                if (prop != null)
                {
                    object v = prop.GetValue(def);
                    if (v is PatternId p) return p;
                    if (v is byte b) return (PatternId)b;
                    if (v is int i) return (PatternId)Mathf.Clamp(i, 0, 255);
                    if (v != null && v.GetType().IsEnum) return (PatternId)System.Convert.ToByte(v);
                }
            }
            catch
            {
                // swallow - fallback to provided default
            }
            // Reached on null def, missing members, unsupported value types, or any reflection
            // exception.
            return fallback;
        }
    }
}
