/*
 * Background music choices; values cluster by menu, battle and result.
 */
namespace ProjectDual.Audio
{
    /// <summary>
    /// BGM 타입
    /// </summary>
    public enum BGMType
    {
        None = 0,
        MainMenu = 1,
        Battle = 10,
        BattleIntense = 11,
        Victory = 20,
        Defeat = 21
    }
}
