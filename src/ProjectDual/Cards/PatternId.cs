namespace ProjectDual.Cards
{
    /// <summary>
    /// 카드 효과가 사용하는 공격/타겟팅 패턴 ID
    /// 값은 기존 int 패턴 (0=Single, 1=LineH3, 2=LineV3, ...)을 그대로 따릅니다.
    /// </summary>
    public enum PatternId : byte
    {
        /// <summary>
        /// Single through X use 0–4, and the numbers jump by family after that.
        /// </summary>
        Single            = 0,
        LineH3            = 1,
        LineV3            = 2,
        Plus              = 3,
        X                 = 4,
        /// <summary>
        /// The L shapes take 10–13, and the areas and lines take 20 and up, which leaves gaps for
        /// each family.
        /// </summary>
        L_UR              = 10,
        L_UL              = 11,
        L_DR              = 12,
        L_DL              = 13,
        Square2x2         = 20,
        Square3x3         = 21,
        Row               = 22,
        Column            = 23,
        Adjacent4         = 24,
        Diagonal4         = 25,
        All               = 26,
        /// <summary>
        /// This differs from All only in leaving out the origin cell.
        /// </summary>
        AllExceptOrigin   = 27,
    }
}
