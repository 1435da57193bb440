using System;
using UnityEngine;

namespace ProjectDual.Cards
{
    /// <summary>
    /// 보상 하나를 정의하는 구조체.
    /// 업적 완료, 캠페인 클리어, 시즌패스 티어 등에서 사용합니다.
    /// </summary>
    [Serializable]
    public class RewardEntry
    {
        [Tooltip("보상 종류")]
        public RewardType type;

        [Tooltip("수량 (Gold/Dust/Gems/Pack) 또는 무시 (Card/Icon)")]
        public int amount;

        [Tooltip("Card 타입일 때 지급할 카드 ID")]
        public int cardId;

        public override string ToString()
        {
            // Card rewards print the id and ignore amount; every other type prints its amount,
            // e.g. "Gold ×50".
            return type == RewardType.Card
                ? $"Card #{cardId}"
                : $"{type} ×{amount}";
        }
    }
}
