using System;
using System.Collections.Generic;
using UnityEngine;
using ProjectDual.Cards;
using ProjectDual.Backend;

namespace ProjectDual.Gacha
{
    /// <summary>
    /// 가챠 확률 및 카드 팩 시스템
    /// </summary>
    public static class GachaSystem
    {
        // === 설정 ===
        public const int CardsPerPack = 5;
        /// <summary>
        /// Every pack costs this much gold, so opening n packs costs n times this: three packs cost
        /// 300.
        /// </summary>
        public const int PackPrice = 100;

        // 희귀도별 등장 확률
        private const float CommonRate = 0.65f;     // 65%
        private const float RareRate = 0.22f;       // 22%
        private const float EpicRate = 0.10f;       // 10%
        /// <summary>
        /// The four rates sum to 1.0, so the Common branch of RollRarity takes whatever remains
        /// after the other three bands.
        /// </summary>
        private const float LegendaryRate = 0.03f;  // 3%

        // 천장 시스템 (Pity System)
        public const int EpicPityThreshold = 10;     // 10팩 동안 Epic 미획득 시 확정
        /// <summary>
        /// These thresholds are not read in this class; the pity object decides when a guarantee
        /// applies.
        /// </summary>
        public const int LegendaryPityThreshold = 30; // 30팩 동안 Legendary 미획득 시 확정

        // 카드 풀 캐시
        private static Dictionary<Rarity, List<int>> _cardPool;
        private static bool _poolBuilt = false;

        /// <summary>
        /// 희귀도별 카드 풀 구성
        /// </summary>
        private static void BuildCardPool()
        {
            // The pool is built once and then reused, so cards added later show up only after
            // ResetPool clears this flag.
            if (_poolBuilt) return;

            _cardPool = new Dictionary<Rarity, List<int>>
            {
                { Rarity.Common, new List<int>() },
                { Rarity.Rare, new List<int>() },
                { Rarity.Epic, new List<int>() },
                { Rarity.Legendary, new List<int>() }
            };

            // CardContent에서 모든 카드 순회
            foreach (var card in CardContent.GetAllCards())
            {
                // Cards that are not valid, or whose rarity has no list here, never enter the pool
                // and so can never drop.
                if (!card.IsValid) continue;
                if (_cardPool.ContainsKey(card.rarity))
                {
                    _cardPool[card.rarity].Add(card.cardId);
                }
            }

            _poolBuilt = true;
            Debug.Log($"[Gacha] Card pool built: " +
                      $"Common={_cardPool[Rarity.Common].Count}, " +
                      $"Rare={_cardPool[Rarity.Rare].Count}, " +
                      $"Epic={_cardPool[Rarity.Epic].Count}, " +
                      $"Legendary={_cardPool[Rarity.Legendary].Count}");
        }

        /// <summary>
        /// 카드 풀 리셋 (테스트 또는 리프레시용)
        /// </summary>
        public static void ResetPool()
        {
            _poolBuilt = false;
            _cardPool = null;
        }

        /// <summary>
        /// 도메인 리로드 꺼진 시 정적 상태 초기화
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // This hook runs at subsystem registration so the cache is rebuilt even when the
            // editor keeps static fields between play sessions.
            _poolBuilt = false;
            _cardPool = null;
        }

        /// <summary>
        /// 카드 팩 열기 (5장)
        /// </summary>
        public static PackResult OpenPack(GachaPityData pity, UserCollectionData collection, bool isFree = false)
        {
            // OpenPack calls pity methods without a null check, so pity must not be null, although
            // RollRarity tolerates null.
            BuildCardPool();

            var result = new PackResult
            {
                cards = new List<GachaCardResult>(CardsPerPack),
                totalDust = 0,
                goldSpent = isFree ? 0 : PackPrice
            };

            // Rare 보장 여부 추적
            bool hasRareOrBetter = false;
            bool pityApplied = false;

            for (int i = 0; i < CardsPerPack; i++)
            {
                // 희귀도 결정 (마지막 슬롯은 Rare 보장)
                Rarity rarity;
                // This floor applies only to the last slot, so a Rare rolled earlier means the
                // last slot gets a normal roll.
                if (i == CardsPerPack - 1 && !hasRareOrBetter)
                {
                    // 마지막 슬롯이고 아직 Rare 이상이 없으면 보장
                    rarity = RollRarityWithMinimum(Rarity.Rare, pityApplied ? null : pity);
                }
                else
                {
                    rarity = RollRarity(pityApplied ? null : pity);
                }

                // Epic and Legendary also count here, because rarities are compared by their enum
                // order.
                if (rarity >= Rarity.Rare)
                {
                    hasRareOrBetter = true;
                }
                if (rarity >= Rarity.Epic)
                {
                    pityApplied = true;
                }

                // 해당 희귀도에서 카드 선택
                int cardId = PickRandomCard(rarity);

                // 보유 현황 확인
                int ownedCount = collection?.GetCardCount(cardId) ?? 0;
                int maxCopies = RarityHelper.GetMaxCopies(rarity);
                // A card is a duplicate only when the owned count has already reached the copy
                // limit. Below the limit it is kept and gives no dust.
                bool isDuplicate = ownedCount >= maxCopies;
                // With a null collection the owned count is 0, so every card is reported as new
                // and none gives dust.
                bool isNew = ownedCount == 0;
                // The dust value follows the rolled rarity. If PickRandomCard fell back to a lower
                // rarity, the value still uses the rarity that was rolled.
                int dustValue = isDuplicate ? RarityHelper.GetDisenchantValue(rarity) : 0;

                result.cards.Add(new GachaCardResult
                {
                    cardId = cardId,
                    rarity = rarity,
                    isNew = isNew,
                    isDuplicate = isDuplicate,
                    dustValue = dustValue
                });

                result.totalDust += dustValue;
            }

            // 천장 시스템 업데이트
            pity.IncrementPity();

            // Epic/Legendary 획득 시 pity 리셋
            foreach (var card in result.cards)
            {
                // Pity is incremented first and only then reset, so a pack that contains a
                // guaranteed card clears its counter before the next pack.
                if (card.rarity == Rarity.Legendary)
                {
                    pity.ResetLegendaryPity();
                }
                else if (card.rarity == Rarity.Epic)
                {
                    pity.ResetEpicPity();
                }
            }

            return result;
        }

        /// <summary>
        /// 희귀도 랜덤 결정 (천장 시스템 적용)
        /// </summary>
        private static Rarity RollRarity(GachaPityData pity)
        {
            // 천장 보장 (Pity System)
            if (pity != null)
            {
                // The pity flags are read for each slot that receives pity. OpenPack stops passing
                // pity once the pack holds an Epic or better, so only one slot is forced.
                if (pity.IsLegendaryGuaranteed)
                {
                    return Rarity.Legendary;
                }
                
                if (pity.IsEpicGuaranteed)
                {
                    return Rarity.Epic;
                }
            }

            // 일반 랜덤 (고정 확률)
            float roll = UnityEngine.Random.value;

            // Cumulative bands: a roll below 0.03 gives Legendary, below 0.13 gives Epic, below
            // 0.35 gives Rare, and anything else gives Common. For example, 0.20 gives Rare.
            if (roll < LegendaryRate)
            {
                return Rarity.Legendary;
            }
            else if (roll < LegendaryRate + EpicRate)
            {
                return Rarity.Epic;
            }
            else if (roll < LegendaryRate + EpicRate + RareRate)
            {
                return Rarity.Rare;
            }
            else
            {
                return Rarity.Common;
            }
        }

        /// <summary>
        /// 최소 희귀도 보장으로 랜덤 결정
        /// </summary>
        private static Rarity RollRarityWithMinimum(Rarity minimum, GachaPityData pity)
        {
            var rolled = RollRarity(pity);
            
            // 굴린 결과가 최소 보장보다 낮으면 보장 값 사용
            if (rolled < minimum)
            {
                // Raising a low roll to the minimum moves all Common odds onto Rare, so Rare comes
                // out 87% of the time in this slot.
                return minimum;
            }
            
            return rolled;
        }

        /// <summary>
        /// 특정 희귀도에서 랜덤 카드 선택 (균등)
        /// </summary>
        private static int PickRandomCard(Rarity rarity)
        {
            // An empty rarity steps down one tier at a time. Legendary can recurse down to Common,
            // and an empty Common returns card id 0.
            if (_cardPool == null || !_cardPool.ContainsKey(rarity) || _cardPool[rarity].Count == 0)
            {
                if (rarity != Rarity.Common)
                {
                    // 한 단계 낮은 희귀도로 재시도
                    Rarity fallback = rarity - 1;
                    return PickRandomCard(fallback);
                }
                Debug.LogWarning("[Gacha] No cards available in pool!");
                return 0;
            }

            var pool = _cardPool[rarity];
            int index = UnityEngine.Random.Range(0, pool.Count);
            return pool[index];
        }

        /// <summary>
        /// 골드가 충분한지 확인 (팩 개수 기준)
        /// </summary>
        public static bool CanAffordGold(int packCount = 1)
        {
            var userMgr = UserDataManager.Instance;
            if (userMgr?.Profile == null) return false;
            
            // A large packCount can overflow int here and turn the cost negative.
            int totalCost = PackPrice * packCount;
            return userMgr.HasEnoughGold(totalCost);
        }

        /// <summary>
        /// 무료 팩 사용 가능 여부
        /// </summary>
        public static bool HasFreePacks()
        {
            // This reads the live manager each time, so it returns false before the manager
            // exists.
            return UserDataManager.Instance != null && UserDataManager.Instance.HasFreePacks;
        }

        /// <summary>
        /// 무료 팩 개수
        /// </summary>
        public static int FreePackCount => UserDataManager.Instance?.FreePackCount ?? 0;

        /// <summary>
        /// 팩을 열 수 있는지 확인 (무료 팩 또는 골드 충분)
        /// </summary>
        public static bool CanOpenPack()
        {
            return HasFreePacks() || CanAffordGold(1);
        }

        /// <summary>
        /// 골드가 충분한지 확인 - CanAffordGold 별칭
        /// </summary>
        public static bool CanAfford(int packCount = 1)
        {
            return CanAffordGold(packCount);
        }

        /// <summary>
        /// 현재 골드 가져오기
        /// </summary>
        public static int CurrentGold => UserDataManager.Instance?.Profile?.Gold ?? 0;

        /// <summary>
        /// 현재 더스트 가져오기
        /// </summary>
        public static int CurrentDust => UserDataManager.Instance?.Profile?.Dust ?? 0;

        /// <summary>
        /// 현재 Epic 천장 진행도
        /// </summary>
        public static int EpicPityProgress => UserDataManager.Instance?.Profile?.GachaPity?.EpicPity ?? 0;

        /// <summary>
        /// 현재 Legendary 천장 진행도
        /// </summary>
        public static int LegendaryPityProgress => UserDataManager.Instance?.Profile?.GachaPity?.LegendaryPity ?? 0;

        /// <summary>
        /// 총 개봉한 팩 수
        /// </summary>
        public static int TotalPacksOpened => UserDataManager.Instance?.Profile?.GachaPity?.TotalPacks ?? 0;

        /// <summary>
        /// 가챠 확률 설명 문자열
        /// </summary>
        public static string GetRateDescription()
        {
            // Float scaling can print values such as 22.000002 instead of 22.
            return $"Common {CommonRate * 100f}% / Rare {RareRate * 100f}% / Epic {EpicRate * 100f}% / Legendary {LegendaryRate * 100f}%";
        }
    }
}
