using UnityEngine;

namespace ProjectDual.Cards
{
    /// <summary>
    /// Card ID Helper — ID ranges (100–9999)
    ///
    /// Type ranges:
    ///   100–199   Unit
    ///   1000–1099 Spell
    ///   9000–9999 Special/System — not collectible
    ///
    /// This class provides lightweight, zero-allocation range checks.
    /// </summary>
    public static class CardIdHelper
    {
        // ════════════════════════════════════════════════════════════
        // TYPE RANGE CONSTANTS
        // ════════════════════════════════════════════════════════════

        /// <summary>Unit card range: 100–199 (100 slots).</summary>
        public const ushort UNIT_MIN = 100;
        /// <summary>
        /// Range bounds are inclusive on both ends, so 100 and 199 are both units and 200 is
        /// Unknown.
        /// </summary>
        public const ushort UNIT_MAX = 199;

        /// <summary>Spell card range: 1000–1099 (100 slots).</summary>
        public const ushort SPELL_MIN = 1000;
        public const ushort SPELL_MAX = 1099;

        /// <summary>Special/System card range: 9000–9999 (pre-allocated).</summary>
        public const ushort SPECIAL_MIN = 9000;
        public const ushort SPECIAL_MAX = 9999;

        // ════════════════════════════════════════════════════════════
        // TYPE CHECKS — O(1), no allocation
        // ════════════════════════════════════════════════════════════

        /// <summary>True if the card ID is in the Unit range (100–199).</summary>
        public static bool IsUnit(int id)
        {
            // Takes int rather than ushort so negative or oversized IDs compare safely and just
            // return false.
            return id >= UNIT_MIN && id <= UNIT_MAX;
        }

        /// <summary>True if the card ID is in the Spell range (1000–1099).</summary>
        public static bool IsSpell(int id)
        {
            return id >= SPELL_MIN && id <= SPELL_MAX;
        }

        /// <summary>True if the card ID is in the Special/System range (9000–9999).</summary>
        public static bool IsSpecial(int id)
        {
            return id >= SPECIAL_MIN && id <= SPECIAL_MAX;
        }

        /// <summary>True if the ID falls within any known valid range.</summary>
        public static bool IsValid(int id)
        {
            // IDs in the gaps, such as 200–999 or 1100–8999, are invalid even though they fit in a
            // ushort.
            return IsUnit(id) || IsSpell(id) || IsSpecial(id);
        }

        /// <summary>
        /// True if the ID is player-collectible (Unit or Spell).
        /// Excludes Special/System and unknown IDs.
        /// </summary>
        public static bool IsCollectible(int id)
        {
            // Special IDs pass IsValid but fail here, so valid does not imply collectible.
            return IsUnit(id) || IsSpell(id);
        }

        /// <summary>Returns a human-readable type name for a card ID (debug use).</summary>
        public static string GetTypeName(int id)
        {
            // Ranges never overlap, so the check order only affects speed, not the result.
            if (IsUnit(id))    return "Unit";
            if (IsSpell(id))   return "Spell";
            if (IsSpecial(id)) return "Special";
            return "Unknown";
        }
    }
}
