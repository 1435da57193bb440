/*
 * Maps each card rarity to a display colour, a localized name, crystal craft and disenchant
 * values, and a per-deck copy limit; unknown rarities get a fallback value. CardSearchFilter is a
 * serializable set of conditions that Matches checks against a CardDef and GetDescription turns
 * into localized text. Its cost and stat bounds use a negative value to mean "no bound", so the
 * factory methods set every unused bound to -1. A default struct has all bounds at 0 instead, and
 * the 0 maximums then reject any card with a cost or stat above 0. EffectResult collects the
 * counts and grid positions produced when a spell effect runs, and Reset zeros it for reuse.
 */
using System.Collections.Generic;

namespace ProjectDual.Cards
{
    /// <summary>
    /// 레어리티(등급) 헬퍼
    /// </summary>
    public static class RarityHelper
    {
        /// <summary>
        /// Alpha is always 1; a value outside the four named rarities falls back to opaque white.
        /// </summary>
        public static UnityEngine.Color GetColor(Rarity rarity)
        {
            return rarity switch
            {
                Rarity.Common => new UnityEngine.Color(0.6f, 0.6f, 0.6f, 1f),     // 회색
                Rarity.Rare => new UnityEngine.Color(0.2f, 0.5f, 1f, 1f),        // 파란색
                Rarity.Epic => new UnityEngine.Color(0.7f, 0.3f, 0.9f, 1f),      // 보라색
                Rarity.Legendary => new UnityEngine.Color(1f, 0.8f, 0.2f, 1f),   // 금색
                _ => UnityEngine.Color.white
            };
        }
        
        /// <summary>
        /// Names come from localization keys; an unlisted rarity returns the literal "?" instead of
        /// a key lookup.
        /// </summary>
        public static string GetName(Rarity rarity)
        {
            return rarity switch
            {
                Rarity.Common => Loc.Get("rarity.alt.common"),
                Rarity.Rare => Loc.Get("rarity.alt.rare"),
                Rarity.Epic => Loc.Get("rarity.alt.epic"),
                Rarity.Legendary => Loc.Get("rarity.alt.legendary"),
                _ => "?"
            };
        }
        
        /// <summary>
        /// 카드 제작 비용 (크리스탈)
        /// </summary>
        public static int GetCraftCost(Rarity rarity)
        {
            // Unlisted rarities cost 0 crystals to craft.
            return rarity switch
            {
                Rarity.Common => 40,
                Rarity.Rare => 100,
                Rarity.Epic => 400,
                Rarity.Legendary => 1600,
                _ => 0
            };
        }
        
        /// <summary>
        /// 카드 분해 시 획득 크리스탈
        /// </summary>
        public static int GetDisenchantValue(Rarity rarity)
        {
            // Crafting costs 8, 5, 4 and 4 times the disenchant value for Common through Legendary
            // (40/5, 100/20, 400/100, 1600/400). An unlisted rarity yields 0.
            return rarity switch
            {
                Rarity.Common => 5,
                Rarity.Rare => 20,
                Rarity.Epic => 100,
                Rarity.Legendary => 400,
                _ => 0
            };
        }
        
        /// <summary>
        /// 최대 보유 가능 수량 (레어리티별)
        /// 일반(1) → 2장, 희귀(2) → 2장, 영웅(3) → 2장, 전설(4) → 1장
        /// </summary>
        public static int GetMaxCopies(Rarity rarity)
        {
            // Only Legendary is limited to one copy; every other rarity, including unlisted
            // values, allows two.
            return rarity switch
            {
                Rarity.Common => 2,
                Rarity.Rare => 2,
                Rarity.Epic => 2,
                Rarity.Legendary => 1,
                _ => 2  // 기본값
            };
        }
    }
    
    // ────────────────────────────────────────────────────────────
    // 카드 검색 필터
    // ────────────────────────────────────────────────────────────
    
    /// <summary>
    /// 주문서 Search 효과용 카드 검색 필터
    /// 조건을 조합하여 원하는 카드만 검색 가능
    /// </summary>
    [System.Serializable]
    public struct CardSearchFilter
    {
        /// <summary>
        /// Header only groups the fields in the Unity inspector and has no effect on matching.
        /// </summary>
        [UnityEngine.Header("Type Filter")]
        public bool onlySummonCards;      // 소환 카드만
        /// <summary>
        /// If both type flags are set, Matches rejects every card, because a card either is or is
        /// not a summon card.
        /// </summary>
        public bool onlySpellCards;       // 주문서만
        
        [UnityEngine.Header("Classification Filter")]
        public Tribe tribe;               // 종족
        /// <summary>
        /// None and All both switch the element condition off.
        /// </summary>
        public Element element;           // 속성
        
        [UnityEngine.Header("Cost Filter")]
        public int minCost;               // 최소 코스트
        /// <summary>
        /// The negative-means-unbounded rule holds for the minimum too, since Matches checks
        /// minCost only when it is &gt;= 0.
        /// </summary>
        public int maxCost;               // 최대 코스트 (음수면 무제한)
        
        [UnityEngine.Header("Stat Filter (Units Only)")]
        public int minAtk;                // 최소 공격력
        public int maxAtk;                // 최대 공격력
        /// <summary>
        /// The stat bounds are compared with the summoned unit's definition (atk and maxHp), not
        /// with any value stored on the card.
        /// </summary>
        public int minHp;                 // 최소 체력
        public int maxHp;                 // 최대 체력
        
        /// <summary>
        /// Only positive IDs are applied, and card.Id is cast to ushort before the comparison.
        /// </summary>
        [UnityEngine.Header("Exclude")]
        public int excludeCardId;         // 제외할 카드 ID (0이면 미적용)
        
        /// <summary>
        /// 카드가 필터 조건에 맞는지 확인
        /// </summary>
        public bool Matches(CardDef card)
        {
            // 제외 카드 체크
            if (excludeCardId > 0 && (ushort)card.Id == excludeCardId)
                return false;
            
            // 타입 필터
            if (onlySummonCards && !card.IsSummonCard)
                return false;
            // The checks run in a fixed order and return false at the first one that fails, so
            // later conditions are not evaluated for a rejected card.
            if (onlySpellCards && card.IsSummonCard)
                return false;
            
            // 속성 필터
            if (element != Element.None && element != Element.All)
            {
                // Element is compared for every card type, so an element filter can match spell
                // cards as well.
                if (card.GetElement() != element)
                    return false;
            }
            
            // 종족 필터 (소환 카드만)
            if (tribe != Tribe.None && tribe != Tribe.All)
            {
                // An active tribe condition rejects spell cards even when onlySummonCards is
                // false, so ByElement and ByTribe filters differ in whether spells can pass.
                if (!card.IsSummonCard)
                    return false;
                if (card.GetTribe() != tribe)
                    return false;
            }
            
            // 코스트 필터
            if (minCost >= 0 && card.cost < minCost)
                return false;
            // Example: with ByCost(2, 4), a card costing 5 fails here and one costing 1 fails the
            // minimum check above; ByCost(2, -1) accepts any cost of 2 or more.
            if (maxCost >= 0 && card.cost > maxCost)
                return false;
            
            // 스탯 필터 (소환 카드만)
            if (card.IsSummonCard && ProjectDual.Units.UnitContent.TryGetDef(card.SummonUnitType, out var unitDef))
            {
                // These checks run only for summon cards whose unit definition is found. A summon
                // card with no definition skips all stat bounds and can still match.
                if (minAtk >= 0 && unitDef.atk < minAtk)
                    return false;
                if (maxAtk >= 0 && unitDef.atk > maxAtk)
                    return false;
                if (minHp >= 0 && unitDef.maxHp < minHp)
                    return false;
                if (maxHp >= 0 && unitDef.maxHp > maxHp)
                    return false;
            }
            
            // Reached only when no active condition failed.
            return true;
        }
        
        /// <summary>
        /// 모든 카드 대상 필터 (기본값)
        /// </summary>
        public static CardSearchFilter AnyCard()
        {
            // Every bound is set to -1 so that nothing is limited; leaving them at the default 0
            // would reject all cards with cost, attack or health above 0.
            return new CardSearchFilter
            {
                minCost = -1,
                maxCost = -1,
                minAtk = -1,
                maxAtk = -1,
                minHp = -1,
                maxHp = -1
            };
        }
        
        /// <summary>
        /// 유닛 카드만 대상
        /// </summary>
        public static CardSearchFilter AnyUnit()
        {
            // Same as AnyCard, but with the summon-only flag set.
            return new CardSearchFilter
            {
                onlySummonCards = true,
                minCost = -1,
                maxCost = -1,
                minAtk = -1,
                maxAtk = -1,
                minHp = -1,
                maxHp = -1
            };
        }
        
        /// <summary>
        /// 특정 종족 유닛 카드만 대상
        /// </summary>
        public static CardSearchFilter ByTribe(Tribe tribe)
        {
            // The summon-only flag is redundant with an active tribe, since Matches already
            // rejects spells for one; passing None or All leaves only the summon restriction.
            return new CardSearchFilter
            {
                onlySummonCards = true,
                tribe = tribe,
                minCost = -1,
                maxCost = -1,
                minAtk = -1,
                maxAtk = -1,
                minHp = -1,
                maxHp = -1
            };
        }
        
        /// <summary>
        /// 특정 속성 카드만 대상
        /// </summary>
        public static CardSearchFilter ByElement(Element element)
        {
            // Spell cards remain eligible because onlySummonCards stays false.
            return new CardSearchFilter
            {
                element = element,
                minCost = -1,
                maxCost = -1,
                minAtk = -1,
                maxAtk = -1,
                minHp = -1,
                maxHp = -1
            };
        }
        
        /// <summary>
        /// 코스트 범위로 검색
        /// </summary>
        public static CardSearchFilter ByCost(int min, int max)
        {
            // min and max are passed through unchanged, so a negative argument leaves that side of
            // the range open; the stat bounds are all opened.
            return new CardSearchFilter
            {
                minCost = min,
                maxCost = max,
                minAtk = -1,
                maxAtk = -1,
                minHp = -1,
                maxHp = -1
            };
        }
        
        /// <summary>
        /// 종족 + 속성으로 검색
        /// </summary>
        public static CardSearchFilter ByTribeAndElement(Tribe tribe, Element element)
        {
            // Combines ByTribe and ByElement; both conditions must hold and the result is limited
            // to summon cards.
            return new CardSearchFilter
            {
                onlySummonCards = true,
                tribe = tribe,
                element = element,
                minCost = -1,
                maxCost = -1,
                minAtk = -1,
                maxAtk = -1,
                minHp = -1,
                maxHp = -1
            };
        }
        
        /// <summary>
        /// 필터 설명 문자열 생성
        /// </summary>
        public string GetDescription()
        {
            // Parts are appended in a fixed order (type, tribe, element, cost, attack, health) and
            // then joined with spaces.
            var parts = new List<string>();
            
            // Both type labels are added if both flags are set, even though Matches would then
            // accept no card.
            if (onlySummonCards) parts.Add(Loc.Get("filter.unit"));
            if (onlySpellCards) parts.Add(Loc.Get("filter.spell"));
            
            // Uses the same None/All exclusions as Matches, so the text lists only conditions that
            // actually filter.
            if (tribe != Tribe.None && tribe != Tribe.All) parts.Add(GetTribeName(tribe));
            if (element != Element.None && element != Element.All) parts.Add(GetElementName(element));
            
            // Example: minCost 2 with maxCost -1 produces the cost_min text with 2; minCost -1
            // with maxCost 3 falls through to cost_max with 3.
            if (minCost >= 0 || maxCost >= 0)
            {
                if (minCost >= 0 && maxCost >= 0)
                    parts.Add(Loc.Format("filter.cost_range", minCost, maxCost));
                else if (minCost >= 0)
                    parts.Add(Loc.Format("filter.cost_min", minCost));
                else
                    parts.Add(Loc.Format("filter.cost_max", maxCost));
            }
            
            // The attack range text is built with the same min/max/range choice as the cost text.
            if (minAtk >= 0 || maxAtk >= 0)
            {
                if (minAtk >= 0 && maxAtk >= 0)
                    parts.Add(Loc.Format("filter.atk_range", minAtk, maxAtk));
                else if (minAtk >= 0)
                    parts.Add(Loc.Format("filter.atk_min", minAtk));
                else
                    parts.Add(Loc.Format("filter.atk_max", maxAtk));
            }
            
            // The health range text is built with the same choice again.
            if (minHp >= 0 || maxHp >= 0)
            {
                if (minHp >= 0 && maxHp >= 0)
                    parts.Add(Loc.Format("filter.hp_range", minHp, maxHp));
                else if (minHp >= 0)
                    parts.Add(Loc.Format("filter.hp_min", minHp));
                else
                    parts.Add(Loc.Format("filter.hp_max", maxHp));
            }
            
            // A filter with no active conditions is described by the generic filter.card text.
            return parts.Count > 0 ? string.Join(" ", parts) : Loc.Get("filter.card");
        }
        
        /// <summary>
        /// Tribes without a case return an empty string, which GetDescription still adds as a part,
        /// giving a doubled space in the joined text.
        /// </summary>
        private static string GetTribeName(Tribe t) => t switch
        {
            Tribe.Human => Loc.Get("tribe.human"),
            Tribe.Machine => Loc.Get("tribe.machine"),
            Tribe.Beast => Loc.Get("tribe.beast"),
            Tribe.Dragon => Loc.Get("tribe.dragon"),
            Tribe.Undead => Loc.Get("tribe.undead"),
            Tribe.Elemental => Loc.Get("tribe.elemental"),
            Tribe.Demon => Loc.Get("tribe.demon"),
            _ => ""
        };
        
        /// <summary>
        /// Elements without a case return an empty string in the same way.
        /// </summary>
        private static string GetElementName(Element e) => e switch
        {
            Element.Light => Loc.Get("element.light"),
            Element.Dark => Loc.Get("element.dark"),
            Element.Water => Loc.Get("element.water"),
            Element.Fire => Loc.Get("element.fire"),
            Element.Nature => Loc.Get("element.nature"),
            _ => ""
        };
    }
    
    // ────────────────────────────────────────────────────────────
    // 효과 실행 결과
    // ────────────────────────────────────────────────────────────
    
    /// <summary>
    /// 주문서 효과 실행 결과
    /// </summary>
    [System.Serializable]
    public struct EffectResult
    {
        /// <summary>
        /// 효과 실행 여부
        /// </summary>
        public bool executed;
        
        /// <summary>
        /// 피해를 입은 대상 수
        /// </summary>
        public int targetsHit;
        
        /// <summary>
        /// 총 피해량
        /// </summary>
        public int totalDamage;
        
        /// <summary>
        /// 총 회복량
        /// </summary>
        public int totalHeal;
        
        /// <summary>
        /// 처치당한 유닛 수
        /// </summary>
        public int unitsKilled;
        
        /// <summary>
        /// 버프를 받은 유닛 수
        /// </summary>
        public int unitsBuffed;
        
        /// <summary>
        /// 카드 드로우 수
        /// </summary>
        public int cardsDrawn;
        
        /// <summary>
        /// 카드 검색 수
        /// </summary>
        public int cardsSearched;
        
        /// <summary>
        /// 대상 유닛 위치들 (col, row)
        /// </summary>
        public List<(int col, int row)> targets;
        
        /// <summary>
        /// 처치당한 유닛의 위치들
        /// </summary>
        public List<(int col, int row)> killedPositions;
        
        /// <summary>
        /// 피해를 입은 유닛의 위치들
        /// </summary>
        public List<(int col, int row)> damagedPositions;
        
        /// <summary>
        /// 회복한 유닛의 위치들
        /// </summary>
        public List<(int col, int row)> healedPositions;
        
        /// <summary>
        /// 빈 결과 (효과 미실행) 생성
        /// </summary>
        public static EffectResult Empty => new EffectResult
        {
            executed = false,
            targets = new List<(int, int)>(),
            killedPositions = new List<(int, int)>(),
            damagedPositions = new List<(int, int)>(),
            healedPositions = new List<(int, int)>()
        };
        
        /// <summary>
        /// 모든 필드 초기화
        /// </summary>
        public void Reset()
        {
            // Counters are zeroed, but the lists are cleared in place and keep their instances.
            // Because this is a struct, calling Reset on a copy zeroes only the copy's counters,
            // yet it also empties the lists that the original shares by reference.
            executed = false;
            targetsHit = 0;
            totalDamage = 0;
            totalHeal = 0;
            unitsKilled = 0;
            unitsBuffed = 0;
            cardsDrawn = 0;
            cardsSearched = 0;
            // The null-conditional operator skips lists that are null, as they are in a
            // default-constructed result that was not created through Empty; they stay null
            // afterwards.
            targets?.Clear();
            killedPositions?.Clear();
            damagedPositions?.Clear();
            healedPositions?.Clear();
        }
    }
}
