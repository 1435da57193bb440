using System.Collections.Generic;
using ProjectDual.Cards;

namespace ProjectDual.Gacha
{
    /// <summary>
    /// 카드팩 1개 개봉 결과 (GachaSystem.OpenPack)
    /// </summary>
    public struct PackResult
    {
        public List<GachaCardResult> cards;
        public int totalDust;
        public int goldSpent;

        public int NewCardCount => cards?.FindAll(c => c.isNew).Count ?? 0;
        public int DuplicateCount => cards?.FindAll(c => c.isDuplicate).Count ?? 0;
    }

    /// <summary>
    /// 팩에서 나온 카드 1장 (중복이면 dustValue만큼 가루로 전환)
    /// </summary>
    public struct GachaCardResult
    {
        public int cardId;
        public Rarity rarity;
        public bool isNew;
        public bool isDuplicate;
        public int dustValue;

        public CardDef GetCardDef() => CardContent.Get(cardId);
    }
}
