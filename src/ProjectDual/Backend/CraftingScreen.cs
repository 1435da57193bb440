/*
 * Two value types carry crafting results: a deck check flag with its error list, and per-grade
 * card counts and dust for bulk disenchant, whose totals are summed on each read.
 */
using System.Collections.Generic;

namespace ProjectDual.Backend
{
    public struct DeckValidationResult
    {
        public bool IsValid;
        public List<string> Errors;

        /// <summary>
        /// Only this constructor creates the Errors list; a default-constructed value leaves Errors
        /// null.
        /// </summary>
        public DeckValidationResult(bool valid)
        {
            IsValid = valid;
            Errors = new List<string>();
        }
    }

    /// <summary>
    /// 일괄 분해 미리보기 (등급별 수량+가루)
    /// </summary>
    public struct BulkDisenchantPreview
    {
        public int CommonCount, CommonDust;
        public int RareCount, RareDust;
        public int EpicCount, EpicDust;
        public int TotalCount => CommonCount + RareCount + EpicCount;
        public int TotalDust => CommonDust + RareDust + EpicDust;
        public bool HasExtras => TotalCount > 0;
    }
}
