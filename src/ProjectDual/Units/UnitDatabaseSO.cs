/*
 * Holds the authored UnitDefSO assets and a lookup from unitType to runtime UnitDef. The lookup is
 * built lazily: TryGet and UpdateDef both build it on first use, and UpdateDef changes only the
 * lookup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.Units
{
    [CreateAssetMenu(menuName = "ProjectDual/Databases/Unit Database", fileName = "UnitDatabase")]
    public class UnitDatabaseSO : ScriptableObject
    {
        [Header("All Units")]
        public List<UnitDefSO> units = new();

        // unitType → UnitDef (Build에서 생성, UpdateDef는 여기만 바꿈)
        private Dictionary<int, UnitDef> _defs;

        /// <summary>units 목록에서 조회 테이블 생성. 중복 unitType은 첫 항목 유지.</summary>
        public void Build()
        {
            _defs = new Dictionary<int, UnitDef>();
            if (units == null) return;
            foreach (var unit in units)
            {
                // Null entries and a unitType of zero or below never enter the table.
                if (unit == null || unit.unitType <= 0) continue;
                if (_defs.ContainsKey(unit.unitType))
                {
                    Debug.LogWarning($"[UnitDatabaseSO] Duplicate unitType={unit.unitType}, keeping first");
                    continue;
                }
                _defs.Add(unit.unitType, unit.ToDef());
            }
        }

        public bool TryGet(int unitType, out UnitDef def)
        {
            if (_defs == null) Build();
            return _defs.TryGetValue(unitType, out def);
        }

        /// <summary>런타임 정의 교체 (units 목록은 그대로)</summary>
        public void UpdateDef(int unitType, UnitDef def)
        {
            if (_defs == null) Build();
            // Replaces or adds the entry. A later call to Build rebuilds the table from units and
            // drops such replacements.
            _defs[unitType] = def;
        }
    }
}
