/*
 * Defines the serializable enums that describe cards and their effects: rarity, effect conditions,
 * targeting mode and filter, element, tribe, effect type and trigger, plus unlock, reward and
 * achievement kinds. Most are byte-backed so each value fits one byte. Several spread their values
 * in tens to group related entries, such as conditions on unit counts, hand size, base HP, chance
 * and target stats.
 */
using System;

namespace ProjectDual.Cards
{
    [Serializable]
    public enum Rarity : byte
    {
        Common,
        Rare,
        Epic,
        Legendary
    }

    [Serializable]
    public enum EffectCondition : byte
    {
        Always = 0,
        IfPreviousKilled = 1,
        IfPreviousDamaged = 2,
        IfPreviousHealed = 3,
        IfUnitCountLessThan = 10,
        IfUnitCountGreaterThan = 11,
        IfEnemyUnitCountLessThan = 12,
        IfEnemyUnitCountGreaterThan = 13,
        IfHandCountLessThan = 20,
        IfHandCountGreaterThan = 21,
        IfHandEmpty = 22,
        IfBaseHpLess = 30,
        IfBaseHpMore = 31,
        IfRandomChance = 40,
        TargetHpBelow = 50,
        TargetAtkBelow = 51,
        /// <summary>
        /// Aliases reuse existing values, so None equals Always (0) and IfHandCountMore equals
        /// IfHandCountGreaterThan (21); a switch cannot list two names of one value as separate
        /// cases, and ToString yields only one of them.
        /// </summary>
        None = Always,
        IfAllyCountLess = IfUnitCountLessThan,
        IfAllyCountMore = IfUnitCountGreaterThan,
        IfEnemyCountLess = IfEnemyUnitCountLessThan,
        IfEnemyCountMore = IfEnemyUnitCountGreaterThan,
        IfHandCountLess = IfHandCountLessThan,
        IfHandCountMore = IfHandCountGreaterThan
    }

    [Serializable]
    public enum TargetingMode : byte
    {
        None,
        Select,
        Random,
        All,
        Self,
    }

    [Serializable]
    public enum TargetFilter : byte
    {
        None = 0,
        AllyUnit = 1,
        EnemyUnit = 2,
        AnyUnit = 3,
        EnemyUnitOrBase = 4,
        /// <summary>
        /// Cell filters start at 10 and base filters at 20, after the unit filters at 1 to 4.
        /// </summary>
        AllyEmpty = 10,
        EnemyEmpty = 11,
        AllyCell = 12,
        EnemyCell = 13,
        AnyCell = 14,
        AllyBase = 20,
        EnemyBase = 21,
    }

    [Serializable]
    public enum Element : byte
    {
        None = 0,
        Light = 1,
        Dark = 2,
        Water = 3,
        Fire = 4,
        Nature = 5,
        /// <summary>
        /// All is 255, the largest byte value, not a combination of the element values, since this
        /// is not a flags enum.
        /// </summary>
        All = 255
    }

    [Serializable]
    public enum Tribe : byte
    {
        None = 0,
        Human = 1,
        Machine = 2,
        Beast = 3,
        Dragon = 4,
        Undead = 5,
        Elemental = 6,
        Demon = 7,
        All = 255
    }

    [Serializable]
    public enum EffectType : byte
    {
        None = 0,
        Summon = 1,
        Damage = 2,
        Heal = 3,
        Draw = 4,
        /// <summary>
        /// Buffs sit at 10 to 12 and their matching debuffs at 20 to 22, so BuffAtk 10 pairs with
        /// DebuffAtk 20 by adding 10; declaration order here differs from that numbering.
        /// </summary>
        BuffAtk = 10,
        DebuffAtk = 20,
        BuffHp = 11,
        DebuffHp = 21,
        BuffBoth = 12,
        DebuffBoth = 22,
        Kill = 30,
        Silence = 31,
        Transform = 32,
        Bounce = 33,
        GainEnergy = 40,
        DiscardRandom = 41,
        DiscardRandomFromDeck = 42,
        DiscardRandomFromHand = 43,
        DamageBase = 50,
        HealBase = 51,
        FullHeal = 52,
        SummonCopy = 60,
        SummonRandom = 61,
        SummonToken = 62,
        SearchDeck = 70,
        SearchDiscard = 71,
        SummonFromDeck = 72,
        SummonFromDiscard = 73,
        AddTopCard = 74,
        ShuffleIntoDeck = 75,
        GrantKeyword = 80,
    }

    [Serializable]
    public enum EffectTrigger : byte
    {
        OnPlay = 0,
        OnSummoned = 1,
        OnDeath = 2,
        OnAttack = 3,
        OnDamaged = 4,
        OnHealed = 5,
        OnKill = 6,
        /// <summary>
        /// Turn triggers start at 10 and triggers about other cards at 20, after the unit's own
        /// events at 0 to 6.
        /// </summary>
        OnTurnStart = 10,
        OnTurnEnd = 11,
        OnEnemyTurnStart = 12,
        OnEnemyTurnEnd = 13,
        OnAllyDeath = 20,
        OnEnemyDeath = 21,
        OnAllyPlayed = 22,
        OnEnemyPlayed = 23,
        OnCardDraw = 24,
        OnSpellCast = 25,
    }

    [Serializable]
    public enum UnlockType : byte
    {
        None,
        Shop,
        Pvp,
    }

    [Serializable]
    public enum RewardType : byte
    {
        Gold,
        Dust,
        Gems,
        Pack,
        Card,
        ProfileIcon,
    }
    [Serializable]
    public enum AchievementCategory : byte
    {
        Campaign,
        Battle,
        Collection,
    }

    [Serializable]
    public enum AchievementCondition : byte
    {
        // Campaign
        ClearStage = 0,
        ClearChapter = 1,
        ClearCampaign = 2,
        ChapterStars = 3,
        TotalStars = 4,
        // Battle
        WinCount = 10,
        PvpWinCount = 11,
        WinStreak = 12,
        PerfectWin = 13,
        FastWin = 14,
        // Collection
        CollectCards = 20,
        CollectLegendary = 21,
        CraftCard = 22,
        BuildDeck = 23,
        ReachRating = 24,
    }

    /// <summary>
    /// Unlike the enums above, this one has no Serializable attribute and keeps the default int
    /// backing.
    /// </summary>
    public enum EffectQueueState
    {
        Idle,
        WaitingForTarget,
        Executing,
    }

    public enum EffectSource : byte
    {
        Card,
        Unit,
        Trigger,
        System,
    }
}
