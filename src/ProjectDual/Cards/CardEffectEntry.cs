/*
 * Describes one card effect as a value type. Factories fill in preset entries, and read-only
 * properties classify them. GetDescription turns an entry into localized display text. Each field
 * is public and serializable, so a card can hold an array of entries that are built by the static
 * factories or edited in the Unity Inspector. The classifiers are plain comparisons on type,
 * trigger and condition, so they change only when those fields change. GetDescription starts from
 * a base sentence, which GetBaseDescription builds from type and GetTargetText. It then adds a
 * pattern suffix, a condition prefix and a trigger prefix through PatternResolver and the Loc text
 * lookups.
 */
using System;
using UnityEngine;

namespace ProjectDual.Cards
{
    /// <summary>
    /// 카드 효과 단일 항목
    /// 하나의 카드에 여러 효과를 배열로 가질 수 있음
    /// </summary>
    [Serializable]
    public struct CardEffectEntry
    {
        /// <summary>
        /// Each Header attribute only groups the fields that follow it under a caption in the Unity
        /// Inspector. It has no effect on runtime behaviour or on how the struct is serialized.
        /// </summary>
        [Header("Effect")]
        public EffectType type;
        /// <summary>
        /// In the shown code, value is also the keyword id for GrantKeyword and the unit type for
        /// SummonToken. Every search and summon-from factory sets it to 1. Kill and FullHeal set it
        /// to 0, and their description text does not read it.
        /// </summary>
        public int value;   // Summon: 유닛 종류 / Damage·Heal·Buff: 수치 / Draw: 매수
        /// <summary>
        /// GetBaseDescription uses the multi-hit damage text only when value2 is greater than 1. So
        /// 0, which factories that never assign it leave in place, and 1 both read as a single hit.
        /// GetTokenDescription raises any value below 1 to 1.
        /// </summary>
        public int value2;  // BuffBoth·DebuffBoth: 체력 / Damage: 타격 횟수 / SummonToken: 소환 수

        [Header("Targeting")]
        public TargetingMode targetingMode;
        /// <summary>
        /// GetTargetText reads this filter together with targetingMode to pick the target phrase.
        /// The DamageBase and HealBase texts read it directly to choose between the ally-base and
        /// enemy-base wording.
        /// </summary>
        public TargetFilter targetFilter;

        /// <summary>
        /// GetDescription appends the pattern's display name in brackets only when the pattern is
        /// not Single. Entries that leave this field unassigned hold the enum's zero value.
        /// </summary>
        [Header("Pattern")]
        public PatternId pattern;

        /// <summary>
        /// IsTriggered is true for every trigger except OnPlay, OnDeath included, while IsTestament
        /// matches OnDeath alone. IsPlay needs both OnPlay and a non-Summon type, so an OnPlay
        /// Summon entry counts as neither IsPlay nor IsTestament.
        /// </summary>
        [Header("Timing")]
        public EffectTrigger trigger;   // OnPlay(기본) or OnDeath(유언)

        /// <summary>
        /// IsConditional is true for any condition other than Always. IsTargetCondition is
        /// narrower: it matches only TargetHpBelow and TargetAtkBelow, so every target condition is
        /// also conditional.
        /// </summary>
        [Header("Condition")]
        public EffectCondition condition;
        /// <summary>
        /// GetConditionText inserts this number for the count, base-HP, random-chance and
        /// target-threshold conditions. The IfPrevious conditions and IfHandEmpty ignore it.
        /// </summary>
        public int conditionValue;

        /// <summary>
        /// The search, summon-from-deck, summon-from-discard and SummonRandom description texts all
        /// read searchFilter. IsSearchEffect, however, matches only SearchDeck, SearchDiscard,
        /// SummonFromDeck and SummonFromDiscard.
        /// </summary>
        [Header("Card Search (for Search/Recruit effects)")]
        public CardSearchFilter searchFilter;
        public string summonAdjacent;

        /// <summary>비어있는 효과 항목 여부</summary>
        public bool IsValid => type != EffectType.None;

        /// <summary>대상 선택이 필요한지 확인</summary>
        public bool RequiresSelection => targetingMode == TargetingMode.Select;

        /// <summary>트리거 효과인지 확인</summary>
        public bool IsTriggered => trigger != EffectTrigger.OnPlay;

        /// <summary>조건부 발동인지 확인</summary>
        public bool IsConditional => condition != EffectCondition.Always;

        /// <summary>대상 조건인지 확인 (TargetHpBelow, TargetAtkBelow)</summary>
        public bool IsTargetCondition => condition == EffectCondition.TargetHpBelow ||
                                         condition == EffectCondition.TargetAtkBelow;

        /// <summary>Summon 효과인지 확인</summary>
        public bool IsSummon => type == EffectType.Summon;

        /// <summary>소환이 아닌 OnPlay 효과인지 확인</summary>
        public bool IsPlay => trigger == EffectTrigger.OnPlay && !IsSummon;

        /// <summary>유언(OnDeath) 효과인지 확인</summary>
        public bool IsTestament => trigger == EffectTrigger.OnDeath;

        /// <summary>덱/묘지 검색 효과인지 확인</summary>
        public bool IsSearchEffect => type == EffectType.SearchDeck ||
                                      type == EffectType.SearchDiscard ||
                                      type == EffectType.SummonFromDeck ||
                                      type == EffectType.SummonFromDiscard;

        // === Factory Methods ===

        /// <summary>유닛 소환</summary>
        public static CardEffectEntry Summon(int unitType)
        {
            // Select mode with the AllyEmpty filter makes the player pick an empty ally cell. The
            // Summon description is a fixed text key, so the unit type stored in value does not
            // appear in it.
            return new CardEffectEntry
            {
                type = EffectType.Summon,
                value = unitType,
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.AllyEmpty,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>선택 대상 단일 데미지</summary>
        public static CardEffectEntry DamageSelect(int amount, PatternId pattern = PatternId.Single)
        {
            // This factory and PlayDamageSelect are the only ones that take a pattern argument.
            // Passing anything but Single adds the pattern's display name to the description, for
            // example " [name]" after the damage sentence.
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.EnemyUnit,
                pattern = pattern,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>랜덤 대상 데미지</summary>
        public static CardEffectEntry DamageRandom(int amount, int hitCount = 1)
        {
            // The hit count goes into value2. For example, DamageRandom(2, 3) stores value 2 and
            // value2 3, so GetBaseDescription formats the damage_multi text with the random-enemy
            // target phrase, 2 and 3. The default hitCount of 1 gives the single-hit text.
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                value2 = hitCount,
                targetingMode = TargetingMode.Random,
                targetFilter = TargetFilter.EnemyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>모든 적 데미지</summary>
        public static CardEffectEntry DamageAllEnemies(int amount)
        {
            // This factory differs from DamageAll only in its filter. EnemyUnit here makes
            // GetTargetText return the all-enemy-units phrase instead of the all-units phrase.
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                targetingMode = TargetingMode.All,
                targetFilter = TargetFilter.EnemyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>모든 유닛(아군+적) 데미지</summary>
        public static CardEffectEntry DamageAll(int amount)
        {
            // AnyUnit with All targeting covers both sides. The target phrase comes from the
            // target.all.any_unit key.
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                targetingMode = TargetingMode.All,
                targetFilter = TargetFilter.AnyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>선택 대상 회복</summary>
        public static CardEffectEntry HealSelect(int amount)
        {
            // AllyUnit with Select targeting limits the player's choice to friendly units. The
            // heal text takes the target phrase and value.
            return new CardEffectEntry
            {
                type = EffectType.Heal,
                value = amount,
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.AllyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>모든 아군 회복</summary>
        public static CardEffectEntry HealAllAllies(int amount)
        {
            return new CardEffectEntry
            {
                type = EffectType.Heal,
                value = amount,
                targetingMode = TargetingMode.All,
                targetFilter = TargetFilter.AllyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>버프 (공격력 + 체력)</summary>
        public static CardEffectEntry BuffSelect(int atk, int hp)
        {
            // The attack bonus goes into value and the health bonus into value2. Both numbers feed
            // the buff_both text in that order: BuffSelect(2, 1) formats it with the target
            // phrase, 2 and 1.
            return new CardEffectEntry
            {
                type = EffectType.BuffBoth,
                value = atk,
                value2 = hp,
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.AllyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>모든 아군 버프</summary>
        public static CardEffectEntry BuffAllAllies(int atk, int hp)
        {
            return new CardEffectEntry
            {
                type = EffectType.BuffBoth,
                value = atk,
                value2 = hp,
                targetingMode = TargetingMode.All,
                targetFilter = TargetFilter.AllyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>카드 드로우</summary>
        public static CardEffectEntry Draw(int count)
        {
            // With targeting mode None, GetTargetText falls through to its default branch, and the
            // None filter yields an empty phrase there. The draw text uses only value anyway.
            return new CardEffectEntry
            {
                type = EffectType.Draw,
                value = count,
                targetingMode = TargetingMode.None,
                targetFilter = TargetFilter.None,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>선택 대상 처형</summary>
        public static CardEffectEntry Kill()
        {
            // value is set to 0 because the kill text takes only the target phrase.
            return new CardEffectEntry
            {
                type = EffectType.Kill,
                value = 0,
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.EnemyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        // === 마법 카드용 Factory Methods ===

        /// <summary>선택 대상 단일 데미지 (마법 카드용)</summary>
        public static CardEffectEntry PlayDamageSelect(int amount, PatternId pattern = PatternId.Single)
        {
            // Field for field, this produces the same entry as DamageSelect with the same
            // arguments.
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.EnemyUnit,
                pattern = pattern,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>랜덤 대상 데미지 (마법 카드용)</summary>
        public static CardEffectEntry PlayDamageRandom(int amount)
        {
            // This matches DamageRandom(amount), except that value2 stays 0 rather than 1. Both
            // give the single-hit damage text, because neither exceeds 1.
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                targetingMode = TargetingMode.Random,
                targetFilter = TargetFilter.EnemyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>랜덤 대상 데미지 (유닛 + 적 기지 포함, 마법 카드용)</summary>
        public static CardEffectEntry PlayDamageRandomWithBase(int amount)
        {
            // EnemyUnitOrBase lets the random pick land on the enemy base as well as on units. The
            // target phrase comes from target.random.enemy_or_base.
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                targetingMode = TargetingMode.Random,
                targetFilter = TargetFilter.EnemyUnitOrBase,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>모든 적 데미지 (마법 카드용)</summary>
        public static CardEffectEntry PlayDamageAllEnemies(int amount)
        {
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                targetingMode = TargetingMode.All,
                targetFilter = TargetFilter.EnemyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>카드 뽑기 (마법 카드용)</summary>
        public static CardEffectEntry PlayDraw(int count)
        {
            // Field for field, this produces the same entry as Draw(count).
            return new CardEffectEntry
            {
                type = EffectType.Draw,
                value = count,
                targetingMode = TargetingMode.None,
                targetFilter = TargetFilter.None,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>선택 대상 버프 (마법 카드용)</summary>
        public static CardEffectEntry PlayBuffSelect(int atk, int hp)
        {
            // Field for field, this produces the same entry as BuffSelect(atk, hp).
            return new CardEffectEntry
            {
                type = EffectType.BuffBoth,
                value = atk,
                value2 = hp,
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.AllyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>모든 아군 버프 (마법 카드용)</summary>
        public static CardEffectEntry PlayBuffAllAllies(int atk, int hp)
        {
            // Field for field, this produces the same entry as BuffAllAllies(atk, hp).
            return new CardEffectEntry
            {
                type = EffectType.BuffBoth,
                value = atk,
                value2 = hp,
                targetingMode = TargetingMode.All,
                targetFilter = TargetFilter.AllyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        // === 유언 카드용 Factory Methods ===

        /// <summary>모든 적 데미지 (유언)</summary>
        public static CardEffectEntry TestamentDamageAllEnemies(int amount)
        {
            // The only difference from DamageAllEnemies is the OnDeath trigger. That makes
            // IsTestament and IsTriggered true and makes GetDescription prefix the on-death
            // trigger text.
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                targetingMode = TargetingMode.All,
                targetFilter = TargetFilter.EnemyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnDeath,
                condition = EffectCondition.Always
            };
        }

        /// <summary>랜덤 적 데미지 (유언)</summary>
        public static CardEffectEntry TestamentDamageRandom(int amount)
        {
            // This is DamageRandom(amount) with trigger OnDeath and value2 left at 0, so the text
            // is the single-hit damage sentence behind the on-death prefix.
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                targetingMode = TargetingMode.Random,
                targetFilter = TargetFilter.EnemyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnDeath,
                condition = EffectCondition.Always
            };
        }

        /// <summary>카드 드로우 (유언)</summary>
        public static CardEffectEntry TestamentDraw(int count)
        {
            // This is Draw(count) with trigger OnDeath, so the description is the draw sentence
            // preceded by the on-death trigger text.
            return new CardEffectEntry
            {
                type = EffectType.Draw,
                value = count,
                targetingMode = TargetingMode.None,
                targetFilter = TargetFilter.None,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnDeath,
                condition = EffectCondition.Always
            };
        }

        /// <summary>유닛 소환 (유언)</summary>
        public static CardEffectEntry TestamentSummon(int unitType)
        {
            // Self targeting with the AllyEmpty filter describes a summon into the dying unit's
            // own position, as the inline comment notes. GetTargetText returns the self phrase for
            // Self, whatever the filter is.
            return new CardEffectEntry
            {
                type = EffectType.Summon,
                value = unitType,
                targetingMode = TargetingMode.Self, // 유언 유닛 위치
                targetFilter = TargetFilter.AllyEmpty,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnDeath,
                condition = EffectCondition.Always
            };
        }

        // === 지속 효과 카드용 Factory Methods ===

        /// <summary>매 턴 종료 시 랜덤 적에게 데미지</summary>
        public static CardEffectEntry OnTurnEndDamageRandom(int amount)
        {
            // OnTurnEnd is neither OnPlay nor OnDeath, so IsTriggered is true while IsPlay and
            // IsTestament are false. The description gains the turn-end trigger prefix.
            return new CardEffectEntry
            {
                type = EffectType.Damage,
                value = amount,
                targetingMode = TargetingMode.Random,
                targetFilter = TargetFilter.EnemyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnTurnEnd,
                condition = EffectCondition.Always
            };
        }

        /// <summary>매 턴 종료 시 자신 회복</summary>
        public static CardEffectEntry OnTurnEndHealSelf(int amount)
        {
            // Under Self targeting, GetTargetText ignores the AllyUnit filter and returns the self
            // phrase. The heal text then reads as healing the source unit by value.
            return new CardEffectEntry
            {
                type = EffectType.Heal,
                value = amount,
                targetingMode = TargetingMode.Self,
                targetFilter = TargetFilter.AllyUnit,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnTurnEnd,
                condition = EffectCondition.Always
            };
        }

        /// <summary>매 턴 시작 시 카드 드로우</summary>
        public static CardEffectEntry OnTurnStartDraw(int count)
        {
            // This is the Draw entry with an OnTurnStart trigger, so the description is the draw
            // sentence behind the turn-start prefix.
            return new CardEffectEntry
            {
                type = EffectType.Draw,
                value = count,
                targetingMode = TargetingMode.None,
                targetFilter = TargetFilter.None,
                pattern = PatternId.Single,
                trigger = EffectTrigger.OnTurnStart,
                condition = EffectCondition.Always
            };
        }

        /// <summary>영웅 카드 전용 — 임시 덱에서 인간족 카드 서치</summary>
        public static CardEffectEntry SearchDeckHuman() => SearchDeckByTribe(Tribe.Human);
        /// <summary>영웅 카드 전용 — 임시 덱에서 기계족 카드 서치</summary>
        public static CardEffectEntry SearchDeckMachine() => SearchDeckByTribe(Tribe.Machine);
        /// <summary>영웅 카드 전용 — 임시 덱에서 야수족 카드 서치</summary>
        public static CardEffectEntry SearchDeckBeast() => SearchDeckByTribe(Tribe.Beast);
        /// <summary>영웅 카드 전용 — 임시 덱에서 드래곤족 카드 서치</summary>
        public static CardEffectEntry SearchDeckDragon() => SearchDeckByTribe(Tribe.Dragon);
        /// <summary>영웅 카드 전용 — 임시 덱에서 언데드족 카드 서치</summary>
        public static CardEffectEntry SearchDeckUndead() => SearchDeckByTribe(Tribe.Undead);
        /// <summary>영웅 카드 전용 — 임시 덱에서 엘리멘탈족 카드 서치</summary>
        public static CardEffectEntry SearchDeckElemental() => SearchDeckByTribe(Tribe.Elemental);
        /// <summary>영웅 카드 전용 — 임시 덱에서 악마족 카드 서치</summary>
        public static CardEffectEntry SearchDeckDemon() => SearchDeckByTribe(Tribe.Demon);

        /// <summary>영웅 카드 전용 — 임시 덱에서 부족별 카드 서치</summary>
        public static CardEffectEntry SearchDeckByTribe(Tribe tribe)
        {
            // This initializer does not assign pattern or condition, so they hold their enums'
            // zero values. GetDescription compares those values with Single and Always to decide
            // on the suffix and prefix. The tribe goes into searchFilter through
            // CardSearchFilter.ByTribe, and value is fixed at 1.
            return new CardEffectEntry
            {
                type = EffectType.SearchDeck,
                value = 1,
                targetingMode = TargetingMode.None,
                targetFilter = TargetFilter.None,
                trigger = EffectTrigger.OnPlay,
                searchFilter = CardSearchFilter.ByTribe(tribe)
            };
        }

        /// <summary>영웅 카드 전용 — 임시 덱에서 빛 속성 카드 서치</summary>
        public static CardEffectEntry SearchDeckLight() => SearchDeckByElement(Element.Light);

        /// <summary>영웅 카드 전용 — 임시 덱에서 어둠 속성 카드 서치</summary>
        public static CardEffectEntry SearchDeckDark() => SearchDeckByElement(Element.Dark);

        /// <summary>영웅 카드 전용 — 임시 덱에서 물 속성 카드 서치</summary>
        public static CardEffectEntry SearchDeckWater() => SearchDeckByElement(Element.Water);

        /// <summary>영웅 카드 전용 — 임시 덱에서 불 속성 카드 서치</summary>
        public static CardEffectEntry SearchDeckFire() => SearchDeckByElement(Element.Fire);

        /// <summary>영웅 카드 전용 — 임시 덱에서 자연 속성 카드 서치</summary>
        public static CardEffectEntry SearchDeckNature() => SearchDeckByElement(Element.Nature);

        /// <summary>영웅 카드 전용 — 임시 덱에서 속성별 카드 서치</summary>
        public static CardEffectEntry SearchDeckByElement(Element element)
        {
            // This mirrors SearchDeckByTribe but builds the filter with
            // CardSearchFilter.ByElement. The named element factories above all delegate here.
            return new CardEffectEntry
            {
                type = EffectType.SearchDeck,
                value = 1,
                targetingMode = TargetingMode.None,
                targetFilter = TargetFilter.None,
                trigger = EffectTrigger.OnPlay,
                searchFilter = CardSearchFilter.ByElement(element)
            };
        }

        /// <summary>영웅 카드 전용 — 임시 묘지에서 유닛 카드 서치</summary>
        public static CardEffectEntry SearchDiscardAnyUnit()
        {
            // The filter comes from CardSearchFilter.AnyUnit. The search_discard text shows that
            // filter's own description.
            return new CardEffectEntry
            {
                type = EffectType.SearchDiscard,
                value = 1,
                targetingMode = TargetingMode.None,
                targetFilter = TargetFilter.None,
                trigger = EffectTrigger.OnPlay,
                searchFilter = CardSearchFilter.AnyUnit()
            };
        }

        /// <summary>영웅 카드 전용 — 임시 묘지에서 부족별 카드 서치</summary>
        public static CardEffectEntry SearchDiscardByTribe(Tribe tribe)
        {
            // This is the discard-pile counterpart of SearchDeckByTribe and uses the same ByTribe
            // filter.
            return new CardEffectEntry
            {
                type = EffectType.SearchDiscard,
                value = 1,
                targetingMode = TargetingMode.None,
                targetFilter = TargetFilter.None,
                trigger = EffectTrigger.OnPlay,
                searchFilter = CardSearchFilter.ByTribe(tribe)
            };
        }

        // === 영웅 카드용 소환 Factory Methods ===

        /// <summary>영웅 카드 전용 — 임시 덱에서 부족별 카드를 소환</summary>
        public static CardEffectEntry SummonByTribe(Tribe tribe)
        {
            // SummonFromDeck uses Random targeting over empty ally cells, so no player selection
            // is needed and RequiresSelection is false.
            return new CardEffectEntry
            {
                type = EffectType.SummonFromDeck,
                value = 1,
                targetingMode = TargetingMode.Random,
                targetFilter = TargetFilter.AllyEmpty,
                trigger = EffectTrigger.OnPlay,
                searchFilter = CardSearchFilter.ByTribe(tribe)
            };
        }

        /// <summary>영웅 카드 전용 — 임시 덱에서 최대 코스트 이하 유닛 카드 소환</summary>
        public static CardEffectEntry SummonByCost(int maxCost)
        {
            // Only maxCost carries the caller's limit. Every other range bound is set to -1, and
            // onlySummonCards is true. For example, SummonByCost(3) leaves minCost at -1 and
            // maxCost at 3.
            return new CardEffectEntry
            {
                type = EffectType.SummonFromDeck,
                value = 1,
                targetingMode = TargetingMode.Random,
                targetFilter = TargetFilter.AllyEmpty,
                trigger = EffectTrigger.OnPlay,
                searchFilter = new CardSearchFilter
                {
                    onlySummonCards = true,
                    minCost = -1,
                    maxCost = maxCost,
                    minAtk = -1,
                    maxAtk = -1,
                    minHp = -1,
                    maxHp = -1
                }
            };
        }

        /// <summary>영웅 카드 전용 — 임시 묘지에서 유닛 카드를 소환</summary>
        public static CardEffectEntry SummonFromDiscard()
        {
            // This is built like SummonByTribe but with type SummonFromDiscard and an AnyUnit
            // filter.
            return new CardEffectEntry
            {
                type = EffectType.SummonFromDiscard,
                value = 1,
                targetingMode = TargetingMode.Random,
                targetFilter = TargetFilter.AllyEmpty,
                trigger = EffectTrigger.OnPlay,
                searchFilter = CardSearchFilter.AnyUnit()
            };
        }

        /// <summary>영웅 카드 전용 — 임시 묘지에서 부족별 카드를 소환</summary>
        public static CardEffectEntry SummonFromDiscardByTribe(Tribe tribe)
        {
            // This combines the discard-pile source with a ByTribe filter, using the same Random,
            // AllyEmpty targeting as the other summon-from factories.
            return new CardEffectEntry
            {
                type = EffectType.SummonFromDiscard,
                value = 1,
                targetingMode = TargetingMode.Random,
                targetFilter = TargetFilter.AllyEmpty,
                trigger = EffectTrigger.OnPlay,
                searchFilter = CardSearchFilter.ByTribe(tribe)
            };
        }

        // === 소환 카드용 Factory Methods (OnPlay 트리거) ===

        /// <summary>소환 카드 전용 — OnPlay 타이밍에 부족별 카드 덱 서치</summary>
        public static CardEffectEntry PlaySearchByTribe(Tribe tribe)
        {
            // CardEffectEntry is a struct, so entry is a separate copy of the returned value.
            // Reassigning its trigger changes only the entry this method returns.
            var entry = SearchDeckByTribe(tribe);
            entry.trigger = EffectTrigger.OnPlay;
            return entry;
        }

        /// <summary>소환 카드 전용 — OnPlay 타이밍에 속성별 카드 덱 서치</summary>
        public static CardEffectEntry PlaySearchByElement(Element element)
        {
            // This is built on SearchDeckByElement, with the trigger set explicitly on the local
            // copy.
            var entry = SearchDeckByElement(element);
            entry.trigger = EffectTrigger.OnPlay;
            return entry;
        }

        /// <summary>소환 카드 전용 — OnDeath(유언) 타이밍에 임시 묘지에서 카드 소환</summary>
        public static CardEffectEntry TestamentSummon()
        {
            // This overload takes no arguments and builds on SummonFromDiscard.
            // TestamentSummon(int) instead builds a unit-type Summon with Self targeting.
            var entry = SummonFromDiscard();
            // Changing the trigger to OnDeath turns the discard summon into a testament entry.
            // IsTestament becomes true and the description gains the on-death prefix.
            entry.trigger = EffectTrigger.OnDeath;
            return entry;
        }

        /// <summary>소환 카드 전용 — OnDeath(유언) 타이밍에 부족별 카드 소환</summary>
        public static CardEffectEntry TestamentSummonByTribe(Tribe tribe)
        {
            // This starts from SummonByTribe, a deck-based summon with Random targeting, and only
            // the trigger is changed below.
            var entry = SummonByTribe(tribe);
            entry.trigger = EffectTrigger.OnDeath;
            return entry;
        }

        // === Keyword Effects ===

        /// <summary>키워드 부여: 대상(아군 유닛)에게 충전 부여 (이번 턴 이동 가능)</summary>
        public static CardEffectEntry GrantCharge()
        {
            // value 1 equals KeywordId.Charge. In GetBaseDescription that value selects the
            // grant_rush text key.
            return new CardEffectEntry
            {
                type = EffectType.GrantKeyword,
                value = 1, // KeywordId.Charge
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.AllyUnit,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>키워드 부여: 대상(아군 유닛)에게 도발 부여</summary>
        public static CardEffectEntry GrantTaunt()
        {
            // value 2 equals KeywordId.Taunt and selects the grant_taunt text.
            return new CardEffectEntry
            {
                type = EffectType.GrantKeyword,
                value = 2, // KeywordId.Taunt
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.AllyUnit,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>키워드 부여: 대상(아군 유닛)에게 은신 부여</summary>
        public static CardEffectEntry GrantStealth()
        {
            // value 3 equals KeywordId.Stealth and selects the grant_stealth text.
            return new CardEffectEntry
            {
                type = EffectType.GrantKeyword,
                value = 3, // KeywordId.Stealth
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.AllyUnit,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        // === Utility Effects ===

        /// <summary>HP 완전 회복: 대상 유닛의 HP를 최대치로 회복</summary>
        public static CardEffectEntry FullHealSelect()
        {
            // value stays 0 because the full_heal text takes only the target phrase.
            return new CardEffectEntry
            {
                type = EffectType.FullHeal,
                value = 0,
                targetingMode = TargetingMode.Select,
                targetFilter = TargetFilter.AllyUnit,
                trigger = EffectTrigger.OnPlay,
                condition = EffectCondition.Always
            };
        }

        /// <summary>키워드 ID 상수</summary>
        public static class KeywordId
        {
            /// <summary>
            /// These numbers match the literals used by the Grant factories and by the keyword
            /// switch in GetBaseDescription. Overflow (4) has description text but no factory in
            /// this struct.
            /// </summary>
            public const int Charge = 1;
            public const int Taunt = 2;
            public const int Stealth = 3;
            public const int Overflow = 4;
        }

        /// <summary>효과 설명 텍스트 생성</summary>
        public string GetDescription()
        {
            // The order of the steps decides the final layout: "trigger condition: base
            // [pattern]". The trigger is added last so that it ends up outermost, in front of the
            // condition.
            string str = GetBaseDescription();

            // 패턴 정보 추가
            if (pattern != PatternId.Single)
            {
                // This runs only when the pattern is not Single, so single-cell effects carry no
                // bracket suffix.
                string patternName = PatternResolver.GetPatternDisplayName(pattern);
                str += $" [{patternName}]";
            }

            // 조건 추가
            if (condition != EffectCondition.Always)
            {
                // The condition text and a colon go in front of the base sentence and any pattern
                // suffix.
                str = GetConditionText() + ": " + str;
            }

            // 트리거 추가
            if (trigger != EffectTrigger.OnPlay)
            {
                // Any trigger other than OnPlay, OnDeath included, adds its text and a space at
                // the very front.
                str = GetTriggerText() + " " + str;
            }

            return str;
        }

        /// <summary>
        /// This builds the core sentence for the entry's type. Unlisted types fall to the default
        /// case and produce an empty string, so GetDescription can return just the prefixes or
        /// suffix.
        /// </summary>
        private string GetBaseDescription()
        {
            // The target phrase is computed once, up front, even for types whose text does not use
            // it, such as Draw or SearchDeck.
            string targetText = GetTargetText();

            switch (type)
            {
                case EffectType.Summon:
                    return Loc.Get("effect.summon");
                case EffectType.Damage:
                    // value2 chooses the wording. DamageRandom(3, 2) gives the multi-hit text with
                    // 3 and 2, while value2 of 0 or 1 gives the plain damage text with 3.
                    return value2 > 1
                        ? Loc.Format("effect.damage_multi", targetText, value, value2)
                        : Loc.Format("effect.damage", targetText, value);
                case EffectType.Heal:
                    return Loc.Format("effect.heal", targetText, value);
                case EffectType.Draw:
                    return Loc.Format("effect.draw", value);
                case EffectType.BuffAtk:
                    return Loc.Format("effect.buff_atk", targetText, value);
                case EffectType.BuffHp:
                    return Loc.Format("effect.buff_hp", targetText, value);
                case EffectType.BuffBoth:
                    return Loc.Format("effect.buff_both", targetText, value, value2);
                case EffectType.DebuffAtk:
                    return Loc.Format("effect.debuff_atk", targetText, value);
                case EffectType.DebuffHp:
                    return Loc.Format("effect.debuff_hp", targetText, value);
                case EffectType.DebuffBoth:
                    return Loc.Format("effect.debuff_both", targetText, value, value2);
                case EffectType.Kill:
                    return Loc.Format("effect.kill", targetText);
                case EffectType.GainEnergy:
                    return Loc.Format("effect.gain_energy", value);
                case EffectType.DamageBase:
                    // Only AllyBase picks the ally wording, so any other filter, None included,
                    // reads as damage to the enemy base.
                    return targetFilter == TargetFilter.AllyBase
                        ? Loc.Format("effect.damage_base_ally", value)
                        : Loc.Format("effect.damage_base_enemy", value);
                case EffectType.HealBase:
                    // The default is the reverse of DamageBase: only EnemyBase picks the enemy
                    // wording, and every other filter reads as healing the ally base.
                    return targetFilter == TargetFilter.EnemyBase
                        ? Loc.Format("effect.heal_base_enemy", value)
                        : Loc.Format("effect.heal_base_ally", value);
                case EffectType.SearchDeck:
                    return Loc.Format("effect.search_deck", searchFilter.GetDescription());
                case EffectType.SearchDiscard:
                    return Loc.Format("effect.search_discard", searchFilter.GetDescription());
                case EffectType.SummonFromDeck:
                    return Loc.Format("effect.summon_from_deck", searchFilter.GetDescription());
                case EffectType.SummonFromDiscard:
                    return Loc.Format("effect.summon_from_discard", searchFilter.GetDescription());
                case EffectType.AddTopCard:
                    return Loc.Get("effect.add_top_card");
                case EffectType.GrantKeyword:
                    // The keyword id in value picks the text key. Values 1 to 4 have their own
                    // keys, and anything else falls back to the generic grant_keyword text.
                    return value switch
                    {
                        1 => Loc.Format("effect.grant_rush", targetText),
                        2 => Loc.Format("effect.grant_taunt", targetText),
                        3 => Loc.Format("effect.grant_stealth", targetText),
                        4 => Loc.Format("effect.grant_overflow", targetText),
                        _ => Loc.Format("effect.grant_keyword", targetText),
                    };
                case EffectType.FullHeal:
                    return Loc.Format("effect.full_heal", targetText);
                case EffectType.SummonToken:
                    // Token text needs the unit definition lookup and a count, so it is built in
                    // GetTokenDescription.
                    return GetTokenDescription();
                case EffectType.SummonCopy:
                    return Loc.Format("effect.summon_copy", targetText);
                case EffectType.SummonRandom:
                    return Loc.Format("effect.summon_random", searchFilter.GetDescription());
                case EffectType.Silence:
                    return Loc.Format("effect.silence", targetText);
                case EffectType.Transform:
                    return Loc.Format("effect.transform", targetText);
                case EffectType.Bounce:
                    return Loc.Format("effect.bounce", targetText);
                case EffectType.DiscardRandom:
                    return Loc.Format("effect.discard_random", value);
                case EffectType.DiscardRandomFromDeck:
                    return Loc.Format("effect.discard_from_deck", value);
                case EffectType.DiscardRandomFromHand:
                    return Loc.Format("effect.discard_from_hand", value);
                case EffectType.ShuffleIntoDeck:
                    return Loc.Get("effect.shuffle_into_deck");
                default:
                    // This is the empty fallback for any type without a case above.
                    return "";
            }
        }

        private string GetTokenDescription()
        {
            // For SummonToken, value holds the unit type and value2 holds the number of tokens.
            int unitType = value;
            // The count is raised to at least 1, so a value2 of 0 or less still describes one
            // token.
            int tokenCount = Mathf.Max(1, value2);

            // The default name and the empty stats string stay in use when UnitContent.GetDef
            // returns no value for the unit type.
            string tokenName = Loc.Get("effect.token_name_default");
            string statsText = "";
            var tokenDef = ProjectDual.Units.UnitContent.GetDef(unitType);
            if (tokenDef.HasValue)
            {
                // In Korean, the stored name is shown. Otherwise nameEN is used, falling back to
                // name when nameEN is null.
                tokenName = Loc.IsKo ? tokenDef.Value.name : (tokenDef.Value.nameEN ?? tokenDef.Value.name);
                // The stats read as " atk/maxHp" with a leading space, for example " 2/3", so they
                // can follow the name directly.
                statsText = $" {tokenDef.Value.atk}/{tokenDef.Value.maxHp}";
            }

            // For one token, the single-token text is used without a count. From two tokens up,
            // the multi text adds tokenCount.
            if (tokenCount <= 1)
            {
                return Loc.Format("effect.summon_token", tokenName, statsText);
            }

            return Loc.Format("effect.summon_token_multi", tokenName, statsText, tokenCount);
        }

        /// <summary>
        /// This builds the phrase naming what the effect hits from the targeting mode and the
        /// filter. Filters without an entry in a branch, such as the base filters or None, give an
        /// empty phrase.
        /// </summary>
        private string GetTargetText()
        {
            switch (targetingMode)
            {
                // Select uses the target.select keys. Its branch covers the same nine filters as
                // the All and Random branches, in a different order.
                case TargetingMode.Select:
                    return targetFilter switch
                    {
                        TargetFilter.EnemyUnit => Loc.Get("target.select.enemy_unit"),
                        TargetFilter.AllyUnit => Loc.Get("target.select.ally_unit"),
                        TargetFilter.AnyUnit => Loc.Get("target.select.any_unit"),
                        TargetFilter.EnemyUnitOrBase => Loc.Get("target.select.enemy_or_base"),
                        TargetFilter.AllyEmpty => Loc.Get("target.select.ally_empty"),
                        TargetFilter.EnemyEmpty => Loc.Get("target.select.enemy_empty"),
                        TargetFilter.EnemyCell => Loc.Get("target.select.enemy_cell"),
                        TargetFilter.AllyCell => Loc.Get("target.select.ally_cell"),
                        TargetFilter.AnyCell => Loc.Get("target.select.any_cell"),
                        _ => ""
                    };

                // All uses the target.all keys, one per filter, with EnemyUnitOrBase phrased as
                // every enemy unit or base.
                case TargetingMode.All:
                    return targetFilter switch
                    {
                        TargetFilter.EnemyUnit => Loc.Get("target.all.enemy_unit"),
                        TargetFilter.EnemyUnitOrBase => Loc.Get("target.all.enemy_or_base"),
                        TargetFilter.AllyUnit => Loc.Get("target.all.ally_unit"),
                        TargetFilter.AnyUnit => Loc.Get("target.all.any_unit"),
                        TargetFilter.EnemyCell => Loc.Get("target.all.enemy_cell"),
                        TargetFilter.AllyCell => Loc.Get("target.all.ally_cell"),
                        TargetFilter.AnyCell => Loc.Get("target.all.any_cell"),
                        TargetFilter.AllyEmpty => Loc.Get("target.all.ally_empty"),
                        TargetFilter.EnemyEmpty => Loc.Get("target.all.enemy_empty"),
                        _ => ""
                    };

                // Random uses the target.random keys. This is the phrase for the random damage,
                // summon-from and turn-end factories.
                case TargetingMode.Random:
                    return targetFilter switch
                    {
                        TargetFilter.EnemyUnit => Loc.Get("target.random.enemy_unit"),
                        TargetFilter.EnemyUnitOrBase => Loc.Get("target.random.enemy_or_base"),
                        TargetFilter.AllyUnit => Loc.Get("target.random.ally_unit"),
                        TargetFilter.AnyUnit => Loc.Get("target.random.any_unit"),
                        TargetFilter.AllyEmpty => Loc.Get("target.random.ally_empty"),
                        TargetFilter.EnemyEmpty => Loc.Get("target.random.enemy_empty"),
                        TargetFilter.EnemyCell => Loc.Get("target.random.enemy_cell"),
                        TargetFilter.AllyCell => Loc.Get("target.random.ally_cell"),
                        TargetFilter.AnyCell => Loc.Get("target.random.any_cell"),
                        _ => ""
                    };

                // Self ignores the filter entirely and returns one fixed phrase.
                case TargetingMode.Self:
                    return Loc.Get("target.self");

                // Targeting None, and any other mode not listed above, lands here and uses the
                // target.fallback keys for the same set of filters.
                default:
                    return targetFilter switch
                    {
                        TargetFilter.EnemyUnit => Loc.Get("target.fallback.enemy_unit"),
                        TargetFilter.AllyUnit => Loc.Get("target.fallback.ally_unit"),
                        TargetFilter.AnyUnit => Loc.Get("target.fallback.any_unit"),
                        TargetFilter.EnemyCell => Loc.Get("target.fallback.enemy_cell"),
                        TargetFilter.AllyCell => Loc.Get("target.fallback.ally_cell"),
                        TargetFilter.AnyCell => Loc.Get("target.fallback.any_cell"),
                        TargetFilter.EnemyUnitOrBase => Loc.Get("target.fallback.enemy_or_base"),
                        TargetFilter.AllyEmpty => Loc.Get("target.fallback.ally_empty"),
                        TargetFilter.EnemyEmpty => Loc.Get("target.fallback.enemy_empty"),
                        _ => ""
                    };
            }
        }

        /// <summary>
        /// This maps each trigger to its localized prefix. GetDescription calls it only for
        /// non-OnPlay triggers, so the on_play entry is reached only by other callers.
        /// </summary>
        private string GetTriggerText()
        {
            // Triggers without an entry return an empty string, which still leaves a leading space
            // in front of the description.
            return trigger switch
            {
                EffectTrigger.OnPlay => Loc.Get("effect.trigger.on_play"),
                EffectTrigger.OnSummoned => Loc.Get("effect.trigger.on_summoned"),
                EffectTrigger.OnDeath => Loc.Get("effect.trigger.on_death"),
                EffectTrigger.OnAttack => Loc.Get("effect.trigger.on_attack"),
                EffectTrigger.OnDamaged => Loc.Get("effect.trigger.on_damaged"),
                EffectTrigger.OnHealed => Loc.Get("effect.trigger.on_healed"),
                EffectTrigger.OnKill => Loc.Get("effect.trigger.on_kill"),
                EffectTrigger.OnTurnStart => Loc.Get("effect.trigger.on_turn_start"),
                EffectTrigger.OnTurnEnd => Loc.Get("effect.trigger.on_turn_end"),
                EffectTrigger.OnEnemyTurnStart => Loc.Get("effect.trigger.on_enemy_turn_start"),
                EffectTrigger.OnEnemyTurnEnd => Loc.Get("effect.trigger.on_enemy_turn_end"),
                EffectTrigger.OnAllyDeath => Loc.Get("effect.trigger.on_ally_death"),
                EffectTrigger.OnEnemyDeath => Loc.Get("effect.trigger.on_enemy_death"),
                EffectTrigger.OnAllyPlayed => Loc.Get("effect.trigger.on_ally_played"),
                EffectTrigger.OnEnemyPlayed => Loc.Get("effect.trigger.on_enemy_played"),
                EffectTrigger.OnCardDraw => Loc.Get("effect.trigger.on_card_draw"),
                EffectTrigger.OnSpellCast => Loc.Get("effect.trigger.on_spell_cast"),
                _ => ""
            };
        }

        /// <summary>
        /// Conditions that compare against a number format conditionValue into their text. The
        /// IfPrevious checks and IfHandEmpty use fixed phrases.
        /// </summary>
        private string GetConditionText()
        {
            // Always and any other unlisted condition map to an empty string. GetDescription only
            // calls this for conditions other than Always.
            return condition switch
            {
                EffectCondition.IfPreviousKilled => Loc.Get("condition.if_killed"),
                EffectCondition.IfPreviousDamaged => Loc.Get("condition.if_damaged"),
                EffectCondition.IfPreviousHealed => Loc.Get("condition.if_healed"),
                EffectCondition.IfUnitCountLessThan => Loc.Format("condition.if_ally_less", conditionValue),
                EffectCondition.IfUnitCountGreaterThan => Loc.Format("condition.if_ally_more", conditionValue),
                EffectCondition.IfEnemyUnitCountLessThan => Loc.Format("condition.if_enemy_less", conditionValue),
                EffectCondition.IfEnemyUnitCountGreaterThan => Loc.Format("condition.if_enemy_more", conditionValue),
                EffectCondition.IfHandCountLessThan => Loc.Format("condition.if_hand_less", conditionValue),
                EffectCondition.IfHandCountGreaterThan => Loc.Format("condition.if_hand_more", conditionValue),
                EffectCondition.IfHandEmpty => Loc.Get("condition.if_hand_empty"),
                EffectCondition.IfBaseHpLess => Loc.Format("condition.if_base_hp_less", conditionValue),
                EffectCondition.IfBaseHpMore => Loc.Format("condition.if_base_hp_more", conditionValue),
                EffectCondition.IfRandomChance => Loc.Format("condition.if_random_chance", conditionValue),
                EffectCondition.TargetHpBelow => Loc.Format("condition.target_hp_below", conditionValue),
                EffectCondition.TargetAtkBelow => Loc.Format("condition.target_atk_below", conditionValue),
                _ => ""
            };
        }
    }
}
