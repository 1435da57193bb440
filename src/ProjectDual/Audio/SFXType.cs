/*
 * Sound effect ids, grouped in hundreds by area: cards at 100, combat at 200, spells at 300,
 * player at 400, turn at 500, UI at 600, matching at 700 and special events at 800.
 */
namespace ProjectDual.Audio
{
    public enum SFXType
    {
        None = 0,

        // 카드 관련
        CardDraw = 100,
        CardPlay = 101,
        CardDiscard = 102,
        CardSummon = 103,
        CardSpell = 104,

        // 전투 관련
        Attack = 200,
        Hit = 201,
        Death = 202,
        Block = 203,

        // 스킬/마법
        SpellFire = 300,
        SpellWater = 301,
        SpellLight = 302,
        SpellDark = 303,
        SpellNature = 304,
        /// <summary>
        /// Healing, buff and debuff sounds start at 310, leaving 305 to 309 unnamed after the
        /// element sounds.
        /// </summary>
        SpellHeal = 310,
        SpellBuff = 311,
        SpellDebuff = 312,

        // 플레이어
        PlayerDamage = 400,
        PlayerHeal = 401,
        PlayerLowHp = 402,

        // 턴
        TurnStart = 500,
        TurnEnd = 501,
        TurnWarning = 502,
        TurnTimeout = 503,

        // UI
        ButtonClick = 600,
        ButtonHover = 601,
        MenuOpen = 602,
        MenuClose = 603,

        // 매칭
        MatchSearching = 700,
        MatchFound = 701,
        MatchStart = 702,

        // 특수
        Mulligan = 800,
        Victory = 810,
        Defeat = 811,
        LevelUp = 820,
        Reward = 821,
    }
}
