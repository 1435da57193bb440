/*
 * Authoring asset for one unit. UnitDatabaseSO.Build calls ToDef on each listed asset and keys the
 * result by unitType. For that reason unitType must be positive, and when two assets share a value
 * only the first one's def is used. ToDef copies the fields into a UnitDef, renaming displayName
 * and displayNameEN to name and nameEN.
 */
using System.Collections.Generic;
using UnityEngine;
using ProjectDual.Cards;

namespace ProjectDual.Units
{
    /// <summary>
    /// Unit Definition ScriptableObject.
    /// 소환 카드(CardDefSO의 Summon 효과 value)가 이 unitType을 가리킴.
    /// </summary>
    [CreateAssetMenu(menuName = "ProjectDual/Units/Unit Definition", fileName = "UnitDef_")]
    public class UnitDefSO : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("유닛 고유 타입 (BoardCell.unitType)")]
        public int unitType;

        public string displayName = "";
        public string displayNameEN = "";

        [Header("Stats")]
        public int cost;
        /// <summary>
        /// The defaults of one HP and a 100 sprite cell size apply to new assets, and ToDef copies
        /// them unchanged.
        /// </summary>
        public int maxHp = 1;
        public int atk;
        public PatternId attackPattern;

        [Header("Keywords")]
        public bool hasCharge;
        public bool hasTaunt;
        public bool hasStealth;
        public bool hasOverflow;

        [Header("Classification")]
        public Tribe tribe;
        public Element element;

        [Header("Effects")]
        [Tooltip("유닛 효과 목록 (OnPlay = 등장, OnDeath = 유언 ...)")]
        public List<CardEffectEntry> effects = new List<CardEffectEntry>();

        [Header("Visual")]
        public Sprite sprite;
        public float spriteCellSize = 100f;
        public AnimatorOverrideController animatorOverride;
        public AnimationClip abilityFXClip;

        [Header("Sound")]
        public AudioClip summonSound;
        public AudioClip attackSound;
        public AudioClip hitSound;
        public AudioClip deathSound;

        /// <summary>런타임용 UnitDef 생성 (effects는 복사본)</summary>
        public UnitDef ToDef()
        {
            // Fields are read from the asset at call time, so later asset edits reach only defs
            // built afterwards. The effects list is copied into a new list, so adding or removing
            // entries on the def leaves the asset's list unchanged. A null list becomes an empty
            // one.
            return new UnitDef
            {
                unitType = unitType,
                name = displayName,
                nameEN = displayNameEN,
                cost = cost,
                maxHp = maxHp,
                atk = atk,
                attackPattern = attackPattern,
                spriteCellSize = spriteCellSize,
                hasCharge = hasCharge,
                hasTaunt = hasTaunt,
                hasStealth = hasStealth,
                hasOverflow = hasOverflow,
                tribe = tribe,
                element = element,
                effects = effects != null ? new List<CardEffectEntry>(effects) : new List<CardEffectEntry>(),
                sprite = sprite,
                animatorOverride = animatorOverride,
                abilityFXClip = abilityFXClip,
                summonSound = summonSound,
                attackSound = attackSound,
                hitSound = hitSound,
                deathSound = deathSound
            };
        }
    }
}
