/*
 * Runtime unit definition built by UnitDefSO.ToDef, holding stats, keywords, classification,
 * effect entries and presentation assets. Its queries all walk effects in list order and skip
 * entries whose IsValid is false. They treat a null list as having no effects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ProjectDual.Cards;

namespace ProjectDual.Units
{
    /// <summary>
    /// 유닛 정의 (런타임 값 타입). UnitDefSO.ToDef / UnitJsonEntry.ToUnitDef 로 생성.
    /// Plain value type: copies share the same effects list.
    /// </summary>
    [Serializable]
    public struct UnitDef
    {
        /// <summary>
        /// The key that UnitDatabaseSO uses for lookups.
        /// </summary>
        public int unitType;
        public string name;
        public string nameEN;
        public string description;
        public int cost;
        public int maxHp;
        public int atk;
        public PatternId attackPattern;
        public float spriteCellSize;

        // 키워드
        public bool hasCharge;
        public bool hasTaunt;
        public bool hasStealth;
        public bool hasOverflow;

        // 분류
        public Tribe tribe;
        public Element element;

        // 효과
        public List<CardEffectEntry> effects;

        // 비주얼/사운드
        public Sprite sprite;
        public AnimatorOverrideController animatorOverride;
        public AnimationClip abilityFXClip;
        public AudioClip summonSound;
        public AudioClip attackSound;
        public AudioClip hitSound;
        public AudioClip deathSound;

        /// <summary>등장(Play) 효과 존재 여부 (Summon 항목 제외)</summary>
        public bool HasPlay
        {
            get
            {
                if (effects == null) return false;
                for (int i = 0; i < effects.Count; i++)
                    if (effects[i].IsValid && effects[i].IsPlay) return true;
                return false;
            }
        }

        /// <summary>유언(OnDeath) 효과 존재 여부</summary>
        public bool HasTestament
        {
            get
            {
                if (effects == null) return false;
                for (int i = 0; i < effects.Count; i++)
                    if (effects[i].IsValid && effects[i].IsTestament) return true;
                return false;
            }
        }

        /// <summary>특정 트리거의 효과가 있는지 확인</summary>
        public bool HasTrigger(EffectTrigger trigger)
        {
            if (effects == null) return false;
            for (int i = 0; i < effects.Count; i++)
                if (effects[i].IsValid && effects[i].trigger == trigger) return true;
            return false;
        }

        /// <summary>특정 트리거의 효과를 result에 추가 (result는 비우지 않음)</summary>
        public void GetEffectsByTrigger(EffectTrigger trigger, List<CardEffectEntry> result)
        {
            if (effects == null) return;
            for (int i = 0; i < effects.Count; i++)
                if (effects[i].IsValid && effects[i].trigger == trigger) result.Add(effects[i]);
        }

        /// <summary>등장(Play) 효과 순회</summary>
        public IEnumerable<CardEffectEntry> GetPlayEffects()
        {
            // This is an iterator, so nothing runs until the sequence is enumerated. The list's
            // contents are read during enumeration, not at the call, and a null list gives an
            // empty sequence.
            if (effects == null) yield break;
            for (int i = 0; i < effects.Count; i++)
            {
                if (!effects[i].IsValid || !effects[i].IsPlay) continue;
                yield return effects[i];
            }
        }
    }
}
