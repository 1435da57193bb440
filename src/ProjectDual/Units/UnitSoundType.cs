namespace ProjectDual.Units
{
    /// <summary>
    /// 유닛 사운드 타입
    /// </summary>
    public enum UnitSoundType
    {
        Summon,   // 소환
        Attack,   // 공격
        Hit,      // 피격
        /// <summary>
        /// Death is the last value and has no inline comment.
        /// </summary>
        Death
    }
}
