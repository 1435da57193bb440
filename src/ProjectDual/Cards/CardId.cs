/*
 * Numeric card ids stored as ushort, split into unit, spell and token ranges that the section
 * comments mark. Every value is explicit, so each name keeps its number regardless of where it is
 * declared, and the ushort backing caps any id at 65535. None is 0, so an unset or default CardId
 * reads as None. Unit ids leave a few numbers unnamed, while spell ids are contiguous.
 */
namespace ProjectDual.Cards
{
    public enum CardId : ushort
    {
        None = 0,

        //============================== UNITS (100 - 999)
        ExplosionImp = 100,
        /// <summary>
        /// Unit ids run upward from 100; 1 to 99 name no card.
        /// </summary>
        FlameHound = 101,
        CrimsonBlade = 102,
        SteelShield = 103,
        MechBlade = 104,
        Ironhide = 105,
        EmberWing = 106,
        FlameWyvern = 107,
        DaggerMaster = 108,
        MechSentinel = 109,
        Phoenix = 110,
        PyreFiend = 111,
        SunElemental = 112,
        RedFang = 113,
        GhostHound = 114,
        ShadowScout = 115,
        BoneGuard = 116,
        MechGlider = 117,
        VortexImp = 118,
        WraithShadow = 119,
        AbyssalBeetle = 120,
        SoulReaper = 121,
        AbyssalScout = 122,
        AbyssalDemon = 123,
        ThunderDragon = 124,
        /// <summary>
        /// 125 has no name; casting 125 to CardId still compiles, but Enum.IsDefined reports it as
        /// undefined.
        /// </summary>
        Shieldman = 126,
        FrostClaw = 127,
        FrostShaman = 128,
        FrostGolem = 129,
        MechCannon = 130,
        FrostDestroyer = 131,
        DeepStrike = 132,
        FrostFairy = 133,
        FrostGhost = 134,
        FrostDemon = 135,
        FrostTalon = 136,
        FrostDrake = 137,
        MechTempest = 138,
        /// <summary>
        /// 139 is skipped between MechTempest and VineWeevil.
        /// </summary>
        VineWeevil = 140,
        ThornLizard = 141,
        PrimalWarrior = 142,
        MossGolem = 143,
        MechSprout = 144,
        IronVineFiend = 145,
        JadeClaw = 146,
        Koilong = 147,
        GreenGuard = 148,
        MechClaw = 149,
        GreenForestFiend = 150,
        PhantomObserver = 151,
        /// <summary>
        /// 152 is left unnamed, like 125 and 139.
        /// </summary>
        SandGolem = 153,
        LightHound = 154,
        SpinBlade = 155,
        RockGuard = 156,
        MechShield = 157,
        GoldenStatue = 158,
        SkyClaw = 159,
        PhantomGuardian = 160,
        WhiteSerpent = 161,
        WallGuardian = 162,
        DawnMessenger = 163,
        DawnLancer = 164,
        MechBlink = 165,
        /// <summary>
        /// 166 to 169 are unused, so the last unit ids restart at 170 and end at 177.
        /// </summary>
        BlazeHunter = 170,
        Morgas = 171,
        Novarion = 172,
        Glacius = 173,
        Abyssdra = 174,
        Raktion = 175,
        WoodworkColossus = 176,
        Seraph = 177,

        //==============================SPELLS (1000 - 1999)

        //==============================ShooterSpells
        Arrow = 1000,

        //--AttackBase
        FireBolt = 1001,
        PoisonSting = 1002,
        Lightning = 1003,

        //--AttackRandom
        ChainExplosion = 1004,
        PiercingShot = 1005,
        DoomArrow = 1006,
        ArcaneBurst = 1007,
        Snipe = 1008,
        BaseBarrage = 1009,

        //--AttackSelect
        ThornVine = 1010,
        PoisonFog = 1011,
        ElectricShock = 1012,
        Landmine = 1013,
        CrossFire = 1014,
        DiagonalSlash = 1015,
        HookArrow = 1016,
        FireRain = 1017,
        FireStorm = 1018,
        HeatSweep = 1019,
        GlacierPillar = 1020,
        ChainLightning = 1021,
        Glacier = 1022,
        Earthquake = 1023,
        FocusBombard = 1024,

        //--AttackAll
        MeteorShower = 1025,

        //==============================WARRIORSPELLS
        //--DebufStats
        Execution = 1026,
        WeakExecution = 1027,
        Assassination = 1028,
        Annihilation = 1029,

        //--BufStats
        StrengthBlessing = 1030,
        IronArmor = 1031,
        Encouragement = 1032,
        BattleCry = 1033,
        Berserker = 1034,
        GuardianLight = 1035,
        IronWill = 1036,

        //--BufState
        GrantCharge = 1037,
        GrantStealth = 1038,
        GrantTaunt = 1039,
        FormationBuff = 1040,
        FormationDefense = 1041,
        FocusBuff = 1042,

        //--BufAll
        Rally = 1043,
        WarBanner = 1044,
        BlessedField = 1045,

        //==============================HEALERSPELLS
        //--BaseHeal
        FirstAid = 1046,

        //--HealUnit
        HealingRain = 1047,
        Regeneration = 1048,
        LifeWave = 1049,
        Sanctuary = 1050,
        Focus = 1051,
        Inspiration = 1052,

        //==============================MAGESPELLS
        //--ManaSupport
        DarkPact = 1053,
        MagicSearch = 1054,
        Prophecy = 1055,

        //--CostBonus
        SoulExploit = 1056,

        //--DirectKill
        DarkBlade = 1057,
        LifeDrain = 1058,
        CourageFire = 1059,
        FinalStrike = 1060,
        /// <summary>
        /// 1061 is the highest spell id; 1062 to 1999 stay free within the spell range.
        /// </summary>
        Massacre = 1061,

        //============================== TOKENS (Common 9000+)
        TheCoin = 9000,
    }
}
