using ProjectDual.Cards;

namespace ProjectDual
{
    /// <summary>
    /// 캠페인 보스 전용 카드 ID. CardId enum에 이름이 없는 주문 범위(1000–1999)의 빈 값.
    /// </summary>
    public static class CampaignBossCardIds
    {
        public const CardId VoidRift = (CardId)1062;
        public const CardId AbyssCore = (CardId)1063;
    }
}
