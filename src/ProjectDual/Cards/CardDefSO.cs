using System.Collections.Generic;
using UnityEngine;
using ProjectDual.Units;

namespace ProjectDual.Cards
{
    /// <summary>
    /// Card Definition ScriptableObject.
    /// 
    /// 마법 카드 vs 소환 카드:
    ///   - Summon 효과가 없으면 마법 카드 (속성/족속 없음)
    ///   - Summon 효과가 있으면 소환 카드 (족속/속성은 소환될 유닛의 정의에서 가져옴)
    /// 
    /// 카드 값이 비어 있으면 소환 유닛의 정의에서 가져옴:
    ///   - name, nameEN, cost, artwork, tribe, element
    /// CardDefSO는 카드 고유 데이터를 보유:
    ///   - displayName(선택), displayNameEN(선택), description, effects
    /// </summary>
    [CreateAssetMenu(menuName = "ProjectDual/Cards/Card Definition", fileName = "CardDef_")]
    public class CardDefSO : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("카드 고유 ID (CardId enum과 매핑)")]
        public int cardId;

        [Header("Cost")]
        [Tooltip("마나 코스트 (0이면 유닛 코스트 사용)")]
        [Min(0)]
        public int cost;

        [Header("Visual")]
        [Tooltip("카드 아트워크 (null이면 유닛 스프라이트 사용)")]
        public Sprite artwork;

        [Header("Classification")]
        [Tooltip("FX 연출용 속성 (마법 카드: 주문 이펙트 색상, 소환 카드: Play/Testament 이펙트 색상)\nNone이면 소환 유닛의 element를 자동 사용\n※ 게임 로직(Search/필터링)에는 UnitDefSO.element 사용")]
        public Element element;

        [Tooltip("카드 레어도")]
        public Rarity rarity;

        [Header("FX")]
        [Tooltip("카드 전용 FX 클립 (null이면 속성별 기본 FX 사용)")]
        public AnimationClip spellFXClip;

        [Header("Display")]
        [Tooltip("카드 이름 (빈값이면 유닛 이름 사용)")]
        public string displayName = "";

        public string displayNameEN = "";

        [TextArea(2, 4)]
        [Tooltip("카드 설명 (빈값이면 효과 설명 자동 생성)")]
        public string description = "";

        [TextArea(2, 4)]
        public string descriptionEN = "";

        [Header("Effects")]
        [Tooltip("카드 효과 목록 - 순서대로 실행\n★ 소환 카드: Summon 효과 포함")]
        public List<CardEffectEntry> effects = new List<CardEffectEntry>();

        #region Properties

        /// <summary>카드 ID (enum 형태)</summary>
        public CardId Id
        {
            // The setter narrows through ushort, so an enum value above 65535 wraps before it is
            // stored in the int field, while the getter casts back without a check.
            get => (CardId)cardId;
            set => cardId = (ushort)value;
        }

        /// <summary>Summon 효과가 있으면 소환 카드, 없으면 마법 카드</summary>
        public bool IsSummonCard
        {
            get
            {
                // A null effects list counts as a spell card, so IsSpellCard is then true.
                if (effects == null) return false;
                for (int i = 0; i < effects.Count; i++)
                {
                    if (effects[i].type == EffectType.Summon)
                        return true;
                }
                return false;
            }
        }

        /// <summary>Summon 유닛 타입 (마법 카드면 0)</summary>
        public int SummonUnitType
        {
            get
            {
                if (effects == null) return 0;
                for (int i = 0; i < effects.Count; i++)
                {
                    // Only the first Summon entry decides the unit; later Summon entries never
                    // affect tribe, element, name, cost or artwork.
                    if (effects[i].type == EffectType.Summon)
                        return effects[i].value;
                }
                return 0;
            }
        }

        /// <summary>마법 카드 여부 (Summon 효과 없음)</summary>
        public bool IsSpellCard => !IsSummonCard;

        #endregion

        #region Derived Properties (유닛 정의 참조)

        /// <summary>
        /// 족속 반환.
        /// 소환 카드: SummonUnitType 유닛 정의의 tribe
        /// 마법 카드: Tribe.None
        /// </summary>
        public Tribe GetTribe()
        {
            // Spell cards never look up a unit, even if SummonUnitType would match one.
            if (!IsSummonCard) return Tribe.None;
            if (UnitContent.TryGetDef(SummonUnitType, out var unitDef))
                return unitDef.tribe;
            // A summon card whose unit id is missing from UnitContent falls back to Tribe.None
            // instead of failing.
            return Tribe.None;
        }

        /// <summary>
        /// FX 연출용 속성 반환. 수동 설정된 element 우선, 없으면 소환 유닛의 element.
        /// ※ 게임 로직(Search 필터 등)에는 유닛 정의의 element를 직접 사용할 것.
        /// </summary>
        public Element GetElement()
        {
            // 마법 카드 또는 수동 설정된 속성이 있으면 우선
            if (element != Element.None)
                return element;

            // 소환 카드는 유닛 정의의 element도 확인
            if (IsSummonCard && UnitContent.TryGetDef(SummonUnitType, out var unitDef))
                return unitDef.element;

            // Reached for spell cards left at Element.None and for summon cards whose unit is not
            // found.
            return Element.None;
        }

        /// <summary>
        /// 런타임용 CardDef 생성.
        /// ★ effects를 Summon/Spell로 분리하지 않고 원본 통째로 전달
        /// </summary>
        public CardDef ToDef()
        {
            // Every derived field is resolved here once, so later changes to the unit definition
            // are not seen by an already built CardDef.
            return new CardDef
            {
                cardId = cardId,
                name = GetDisplayName(),
                nameEN = GetDisplayNameEN(),
                cost = GetEffectiveCost(),
                artwork = GetEffectiveArtwork(),
                tribe = GetTribe(),
                element = GetElement(),
                rarity = rarity,
                spellFXClip = spellFXClip != null ? spellFXClip : null,
                // ★ effects를 통째로 전달 (분리 안 함!)
                effects = effects != null ? new List<CardEffectEntry>(effects) : new List<CardEffectEntry>()
            };
        }

        /// <summary>표시 이름 (displayName → 유닛 name → 폴백)</summary>
        public string GetDisplayName()
        {
            if (!string.IsNullOrEmpty(displayName)) return displayName;
            if (IsSummonCard && UnitContent.TryGetDef(SummonUnitType, out var unitDef))
                return unitDef.name;
            // Last fallback, e.g. card 42 with no name and no unit shows as "Card_42".
            return $"Card_{cardId}";
        }

        /// <summary>표시 이름 (영문, displayNameEN → 유닛 nameEN → GetDisplayName 폴백)</summary>
        public string GetDisplayNameEN()
        {
            if (!string.IsNullOrEmpty(displayNameEN)) return displayNameEN;
            if (IsSummonCard && UnitContent.TryGetDef(SummonUnitType, out var unitDef))
                return string.IsNullOrEmpty(unitDef.nameEN) ? unitDef.name : unitDef.nameEN;
            return GetDisplayName();
        }

        /// <summary>유효 코스트 (카드 오버라이드 → 유닛 cost)</summary>
        public int GetEffectiveCost()
        {
            // Cost 0 means "use the unit cost", so a summon card cannot override to a free card; a
            // spell with 0 stays 0.
            if (cost > 0) return cost;
            if (IsSummonCard && UnitContent.TryGetDef(SummonUnitType, out var unitDef))
                return unitDef.cost;
            return 0;
        }

        /// <summary>유효 아트워크 (카드 오버라이드 → 유닛 sprite)</summary>
        public Sprite GetEffectiveArtwork()
        {
            if (artwork != null) return artwork;
            if (IsSummonCard && UnitContent.TryGetDef(SummonUnitType, out var unitDef))
                return unitDef.sprite;
            return null;
        }

        /// <summary>
        /// 카드 설명 텍스트.
        /// description이 비어있으면 effects에서 자동 생성.
        /// </summary>
        public string GetEffectDescription()
        {
            if (!string.IsNullOrEmpty(description)) return description;

            if (effects == null || effects.Count == 0) return "";

            var parts = new List<string>();
            for (int i = 0; i < effects.Count; i++)
            {
                var entry = effects[i];
                // Summon entries are skipped because the unit itself is shown on the card; invalid
                // entries are skipped too.
                if (!entry.IsValid || entry.IsSummon) continue;

                parts.Add(entry.GetDescription());
            }

            // Entries are joined one per line, in effect order; with no usable entries the result
            // is an empty string.
            return string.Join("\n", parts);
        }

        /// <summary>선택이 필요한 카드 여부 (선택이 필요한 효과가 하나라도 있으면)</summary>
        public bool RequiresSelection()
        {
            if (effects == null) return false;
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i].RequiresSelection)
                    return true;
            }
            return false;
        }

        /// <summary>첫 번째로 설정된 효과의 TargetFilter 반환</summary>
        public TargetFilter GetTargetFilter()
        {
            if (effects == null) return TargetFilter.None;
            for (int i = 0; i < effects.Count; i++)
            {
                // Returns the first non-None filter, which may come from a different effect than
                // the one that needs selection.
                if (effects[i].targetFilter != TargetFilter.None)
                    return effects[i].targetFilter;
            }
            return TargetFilter.None;
        }

        /// <summary>
        /// 조건부 효과의 condition 반환 — RequiresSelection && IsTargetCondition 기준.
        /// 독립 효과(HP 회복 등)는 무시하고 타겟 조건만 추출.
        /// </summary>
        public EffectCondition GetTargetCondition()
        {
            if (effects == null) return EffectCondition.Always;
            for (int i = 0; i < effects.Count; i++)
            {
                // Both checks are required so that a conditional effect without a target, such as
                // a heal, does not set the targeting condition.
                if (effects[i].RequiresSelection && effects[i].IsTargetCondition)
                    return effects[i].condition;
            }
            // Always is the neutral result when no effect targets with a condition.
            return EffectCondition.Always;
        }

        /// <summary>
        /// 조건 임계값 반환 (예: HpBelowOrEqual=3 → 3).
        /// RequiresSelection && IsTargetCondition 기준으로 타겟 조건값만 추출.
        /// </summary>
        public int GetTargetConditionValue()
        {
            if (effects == null) return 0;
            for (int i = 0; i < effects.Count; i++)
            {
                // Uses the same match as GetTargetCondition so the value and the condition always
                // come from the same entry.
                if (effects[i].RequiresSelection && effects[i].IsTargetCondition)
                    return effects[i].conditionValue;
            }
            return 0;
        }

        #endregion
    }
}
