/*
 * Editor-assigned asset listing every CardDefSO plus a fixed three-slot default hand; it holds
 * only data and performs none of the tooltip's fallback itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.Cards
{
    [CreateAssetMenu(menuName = "ProjectDual/Databases/Card Database", fileName = "CardDatabase")]
    public class CardDatabaseSO : ScriptableObject
    {
        [Header("All Cards")]
        public List<CardDefSO> cards = new();

        [Header("Default Hand (3) - CardDefSO를 직접 드래그하세요")]
        [Tooltip("손패에 들어갈 카드 3장을 직접 지정합니다. 비어있으면 cards 리스트의 처음 3장을 사용합니다.")]
        public CardDefSO[] defaultHand3 = new CardDefSO[3];
    }
}
