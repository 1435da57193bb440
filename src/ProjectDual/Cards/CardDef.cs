/*
 * Holds one card's serialized data and derives its behaviour from the effects list: whether it
 * summons or is a spell, how it targets, and which effects fire on play or act as searches. Most
 * queries scan effects in list order and answer from the first matching entry, so entry order
 * decides the result when several entries match. A null effects list is treated like an empty one,
 * and every query then falls back to a default. Tribe and element can come from the summoned
 * unit's definition, which is looked up in Units.UnitContent by the first Summon effect's value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.Cards
{
    [Serializable]
    public struct CardDef
    {
        public int cardId;
        public string name;
        public string nameEN;
        public int cost;
        public Tribe tribe;
        public Sprite artwork;
        public Element element;
        public Rarity rarity;
        public AnimationClip spellFXClip;
        public List<CardEffectEntry> effects;

        /// <summary>언어에 따라 이름 반환</summary>
        public string LocalizedName => Loc.IsKo ? name : (string.IsNullOrEmpty(nameEN) ? name : nameEN);

        /// <summary>
        /// Both directions pass through ushort, so out-of-range ids wrap: cardId 65537 reads back
        /// as id 1, and the setter always stores a value from 0 to 65535.
        /// </summary>
        public CardId Id { get => (CardId)(ushort)cardId; set => cardId = (ushort)value; }
        /// <summary>
        /// Only positive ids count, so Empty, with id 0, is never valid.
        /// </summary>
        public bool IsValid => cardId > 0;

        /// <summary>
        /// True as soon as any entry is a Summon effect; a null or empty list yields false.
        /// </summary>
        public bool IsSummonCard
        {
            get
            {
                if (effects == null) return false;
                for (int i = 0; i < effects.Count; i++)
                    if (effects[i].type == EffectType.Summon) return true;
                return false;
            }
        }

        /// <summary>
        /// Exact complement of IsSummonCard, so a card with no effects at all counts as a spell.
        /// </summary>
        public bool IsSpellCard => !IsSummonCard;

        /// <summary>
        /// Takes the value of the first Summon entry as the unit type id; any later Summon entries
        /// are ignored, and 0 is returned when there is none.
        /// </summary>
        public int SummonUnitType
        {
            get
            {
                if (effects == null) return 0;
                for (int i = 0; i < effects.Count; i++)
                    if (effects[i].type == EffectType.Summon) return effects[i].value;
                return 0;
            }
        }

        public bool RequiresSelection
        {
            get
            {
                if (effects == null) return false;
                for (int i = 0; i < effects.Count; i++)
                    if (effects[i].targetingMode == TargetingMode.Select) return true;
                return false;
            }
        }

        /// <summary>
        /// Reads the tribe from the summoned unit's definition, not from this struct's tribe field;
        /// a spell, or a unit id the lookup cannot find, gives Tribe.None.
        /// </summary>
        public Tribe GetTribe()
        {
            if (!IsSummonCard) return Tribe.None;
            if (Units.UnitContent.TryGetDef(SummonUnitType, out var unitDef))
                return unitDef.tribe;
            return Tribe.None;
        }

        /// <summary>카드 자체 속성 반환. 소환카드이고 속성 미설정 시 소환유닛의 속성 사용</summary>
        public Element GetElement()
        {
            // An element set on the card wins; otherwise a summon card falls back to its unit's
            // element, and a spell stays None.
            if (element != Element.None) return element;
            if (IsSummonCard && Units.UnitContent.TryGetDef(SummonUnitType, out var unitDef))
                return unitDef.element;
            return Element.None;
        }

        public bool HasSearchEffect
        {
            get
            {
                if (effects == null) return false;
                for (int i = 0; i < effects.Count; i++)
                    if (effects[i].IsSearchEffect) return true;
                return false;
            }
        }

        /// <summary>
        /// Returns the filter of the first Select entry even when that filter is None; later Select
        /// entries are never consulted.
        /// </summary>
        public TargetFilter GetTargetFilter()
        {
            if (effects == null) return TargetFilter.None;
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i].targetingMode == TargetingMode.Select)
                    return effects[i].targetFilter;
            }
            return TargetFilter.None;
        }

        /// <summary>타겟 자격조건 반환. 없으면 EffectCondition.Always</summary>
        public EffectCondition GetTargetCondition()
        {
            // Uses the same match as GetTargetConditionValue, so the condition and its value
            // always come from the same entry.
            if (effects == null) return EffectCondition.Always;
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i].targetingMode == TargetingMode.Select
                    && effects[i].IsTargetCondition)
                    return effects[i].condition;
            }
            return EffectCondition.Always;
        }

        public int GetTargetConditionValue()
        {
            if (effects == null) return 0;
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i].targetingMode == TargetingMode.Select
                    && effects[i].IsTargetCondition)
                    return effects[i].conditionValue;
            }
            return 0;
        }

        /// <summary>
        /// Unlike GetTargetFilter, any mode other than None and Self qualifies, and entries without
        /// a filter are skipped: a Self entry with a filter is passed over in favour of a later
        /// non-Self entry that has one.
        /// </summary>
        public TargetFilter GetPreviewFilter()
        {
            if (effects == null) return TargetFilter.None;
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i].targetFilter != TargetFilter.None
                    && effects[i].targetingMode != TargetingMode.None
                    && effects[i].targetingMode != TargetingMode.Self)
                    return effects[i].targetFilter;
            }
            return TargetFilter.None;
        }

        /// <summary>
        /// The first entry with any mode wins, which can be Self.
        /// </summary>
        public TargetingMode GetTargetingMode()
        {
            if (effects == null) return TargetingMode.None;
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i].targetingMode != TargetingMode.None)
                    return effects[i].targetingMode;
            }
            return TargetingMode.None;
        }

        public PatternId GetSelectPattern()
        {
            // Single is the default when no Select entry exists.
            if (effects == null) return PatternId.Single;
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i].targetingMode == TargetingMode.Select)
                    return effects[i].pattern;
            }
            return PatternId.Single;
        }

        /// <summary>
        /// Only the first Select entry is judged; if its type is not in the case list, false is
        /// returned without checking later Select entries.
        /// </summary>
        public bool IsSelectEffectDamageType()
        {
            if (effects == null) return false;
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i].targetingMode == TargetingMode.Select)
                {
                    switch (effects[i].type)
                    {
                        case EffectType.Damage:
                        case EffectType.DebuffAtk:
                        case EffectType.DebuffHp:
                        case EffectType.DebuffBoth:
                        case EffectType.Kill:
                        case EffectType.Silence:
                        case EffectType.Bounce:
                        case EffectType.DamageBase:
                            return true;
                        default:
                            return false;
                    }
                }
            }
            return false;
        }

        /// <summary>발동 타이밍별 효과 순회</summary>
        public IEnumerable<CardEffectEntry> GetOnPlayEffects()
        {
            // Runs lazily, so nothing is scanned until the caller enumerates, and results follow
            // list order.
            if (effects == null) yield break;
            for (int i = 0; i < effects.Count; i++)
            {
                // Only OnPlay effects are returned; other triggers are skipped.
                if (effects[i].trigger != EffectTrigger.OnPlay) continue;
                yield return effects[i];
            }
        }

        public bool HasEffectType(EffectType type)
        {
            if (effects == null) return false;
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i].type == type) return true;
            }
            return false;
        }

        /// <summary>탐색 계열 효과만 순회</summary>
        public IEnumerable<CardEffectEntry> GetSearchEffects()
        {
            // Also lazy, and entries come back in list order, filtered by each entry's
            // IsSearchEffect.
            if (effects == null) yield break;
            for (int i = 0; i < effects.Count; i++)
            {
                if (!effects[i].IsSearchEffect) continue;
                yield return effects[i];
            }
        }

        /// <summary>
        /// Builds a new value on every access; with id 0 and null effects, IsValid is false and
        /// every query returns its default.
        /// </summary>
        public static CardDef Empty => new CardDef
        {
            cardId = 0,
            name = "",
            nameEN = "",
            cost = 0,
            artwork = null,
            element = Element.None,
            rarity = Rarity.Common,
            effects = null
        };

        public override string ToString()
        {
            // GetTribe and GetElement may each do a unit lookup, so formatting a summon card can
            // query UnitContent up to twice.
            return $"[{cardId}] {name} (cost={cost}, tribe={GetTribe()}, element={GetElement()}, effects={effects?.Count ?? 0})";
        }
    }
}
