namespace ProjectDual.Net
{
    // ==================== SelectionType ====================

    /// <summary>
    /// 카드 선택 방식
    /// </summary>
    public enum SelectionType
    {
        None,           // 선택 없음
        CardSelected,   // 카드 슬롯에 있을 때 → 미드레인 선택 가능
        Targeting,      // 드래그 중일 때 → 드롭 위치 선택 가능
        AttackReady     // 유닛 준비된 상태 → 공격 대상 선택 가능
    }

    // ==================== TargetingType ====================

    /// <summary>
    /// 타겟팅 종류
    /// </summary>
    public enum TargetingType
    {
        /// <summary>
        /// This says what a pick is for. SelectionType says which stage of picking the input is in.
        /// </summary>
        None,
        SummonPosition, // 소환 위치 선택
        Play,           // 카드 플레이
        Spell,          // 스펠 타겟
        Attack          // 공격 대상
    }
}
