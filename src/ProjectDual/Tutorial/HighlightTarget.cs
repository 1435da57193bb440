using UnityEngine;
using ProjectDual.UI.Battle;

namespace ProjectDual.Tutorial
{
    public enum HighlightTarget
    {
        /// <summary>
        /// None means nothing is highlighted.
        /// </summary>
        None,
        HandCard,       // 손패 카드
        HandArea,       // 손패 영역 전체
        BoardCell,      // 보드 칸
        EndTurnButton,  // 턴 종료 버튼
        MyUnit,         // 내 유닛
        EnemyUnit,      // 적 유닛
        EnemyBase,      // 적 기지
        ManaUI,         // 마나 UI
        /// <summary>
        /// The last three targets are lobby buttons, not battle elements.
        /// </summary>
        DeckEditButton, // 덱 편집 버튼 (로비)
        ShopButton,     // 상점 버튼 (로비)
        BattleButton    // 배틀 시작 버튼 (로비)
    }
}
