/*
 * Holds one fixed 30-card deck for each campaign stage, five chapters of four stages each, and
 * resolves a stage id string such as "ch2_s3" to that deck. Every array lists 15 distinct cards,
 * each twice in adjacent slots. Most entries are CardId values, and four arrays (Ch2_S4, Ch3_S4,
 * Ch5_S3, Ch5_S4) also hold a pair taken from CampaignBossCardIds. GetStageDeck is the only
 * lookup. GetStageDeckList and HasStageDeck both go through it, so a stage missing from its switch
 * is unknown to all three.
 */
using System.Collections.Generic;

namespace ProjectDual.Cards
{
    /// <summary>
    /// 캠페인 스테이지 고정 덱 데이터 (스테이지별 30장).
    /// </summary>
    public static class CampaignDecks
    {
        // Ch1_부트캠프
        private static readonly CardId[] Ch1_S1 = new CardId[] { CardId.LightHound, CardId.LightHound, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SandGolem, CardId.SandGolem, CardId.MechBlade, CardId.MechBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.SpinBlade, CardId.SpinBlade, CardId.MechSprout, CardId.MechSprout, CardId.MechShield, CardId.MechShield, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.FirstAid, CardId.FirstAid, CardId.Focus, CardId.Focus, CardId.BattleCry, CardId.BattleCry };  // 30장 실배열
        /// <summary>
        /// Ch1_S1 with two swaps: FrostClaw replaces SandGolem, and GoldenStatue replaces
        /// MechShield. When editing any stage, keep the 15-pairs-of-two shape that gives 30 cards.
        /// Nothing in this class checks an array's length or its copy counts.
        /// </summary>
        private static readonly CardId[] Ch1_S2 = new CardId[] { CardId.LightHound, CardId.LightHound, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.FrostClaw, CardId.FrostClaw, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechBlade, CardId.MechBlade, CardId.MechSprout, CardId.MechSprout, CardId.GoldenStatue, CardId.GoldenStatue, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.FirstAid, CardId.FirstAid, CardId.Focus, CardId.Focus, CardId.BattleCry, CardId.BattleCry };  // 30장 실배열
        /// <summary>
        /// Compared with Ch1_S1, this deck drops MechBlade, FirstAid and Focus and adds SkyClaw,
        /// GuardianLight and FormationBuff. FormationBuff appears in no other stage deck here.
        /// </summary>
        private static readonly CardId[] Ch1_S3 = new CardId[] { CardId.LightHound, CardId.LightHound, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SandGolem, CardId.SandGolem, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechSprout, CardId.MechSprout, CardId.MechShield, CardId.MechShield, CardId.SkyClaw, CardId.SkyClaw, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.BattleCry, CardId.BattleCry, CardId.GuardianLight, CardId.GuardianLight, CardId.FormationBuff, CardId.FormationBuff };  // 30장 실배열
        /// <summary>
        /// Compared with Ch1_S3, this deck swaps LightHound, SandGolem and FormationBuff for
        /// FrostClaw, GoldenStatue and Focus. It is the only chapter 1 deck without LightHound.
        /// </summary>
        private static readonly CardId[] Ch1_S4 = new CardId[] { CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.FrostClaw, CardId.FrostClaw, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechSprout, CardId.MechSprout, CardId.MechShield, CardId.MechShield, CardId.GoldenStatue, CardId.GoldenStatue, CardId.SkyClaw, CardId.SkyClaw, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.BattleCry, CardId.BattleCry, CardId.GuardianLight, CardId.GuardianLight, CardId.Focus, CardId.Focus };  // 30장 실배열

        // Ch2_검과봉인
        private static readonly CardId[] Ch2_S1 = new CardId[] { CardId.FlameHound, CardId.FlameHound, CardId.LightHound, CardId.LightHound, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechBlade, CardId.MechBlade, CardId.MechSprout, CardId.MechSprout, CardId.MechShield, CardId.MechShield, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.FirstAid, CardId.FirstAid, CardId.Focus, CardId.Focus, CardId.BattleCry, CardId.BattleCry };  // 30장 실배열
        /// <summary>
        /// Compared with Ch2_S1, this deck drops MechBlade, FirstAid and Focus and adds SkyClaw,
        /// CourageFire and GuardianLight. That is the same three-card shift Ch1_S3 made over
        /// Ch1_S1, except that CourageFire takes the place of FormationBuff.
        /// </summary>
        private static readonly CardId[] Ch2_S2 = new CardId[] { CardId.FlameHound, CardId.FlameHound, CardId.LightHound, CardId.LightHound, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechSprout, CardId.MechSprout, CardId.MechShield, CardId.MechShield, CardId.SkyClaw, CardId.SkyClaw, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.BattleCry, CardId.BattleCry, CardId.CourageFire, CardId.CourageFire, CardId.GuardianLight, CardId.GuardianLight };  // 30장 실배열
        /// <summary>
        /// Compared with Ch2_S2, this deck trades LightHound and SkyClaw for PhantomGuardian and
        /// GoldenStatue. The other 13 pairs are unchanged.
        /// </summary>
        private static readonly CardId[] Ch2_S3 = new CardId[] { CardId.FlameHound, CardId.FlameHound, CardId.PhantomGuardian, CardId.PhantomGuardian, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechSprout, CardId.MechSprout, CardId.MechShield, CardId.MechShield, CardId.GoldenStatue, CardId.GoldenStatue, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.CourageFire, CardId.CourageFire, CardId.BattleCry, CardId.BattleCry, CardId.GuardianLight, CardId.GuardianLight };  // 30장 실배열
        /// <summary>
        /// Compared with Ch2_S3, this deck drops MechShield and BattleCry and adds SkyClaw and a
        /// VoidRift pair. VoidRift comes from CampaignBossCardIds, and it appears only in this
        /// stage.
        /// </summary>
        private static readonly CardId[] Ch2_S4 = new CardId[] { CardId.FlameHound, CardId.FlameHound, CardId.PhantomGuardian, CardId.PhantomGuardian, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechSprout, CardId.MechSprout, CardId.GoldenStatue, CardId.GoldenStatue, CardId.SkyClaw, CardId.SkyClaw, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.CourageFire, CardId.CourageFire, CardId.GuardianLight, CardId.GuardianLight, ProjectDual.CampaignBossCardIds.VoidRift, ProjectDual.CampaignBossCardIds.VoidRift };  // 30장 실배열

        // Ch3_석화의감옥
        private static readonly CardId[] Ch3_S1 = new CardId[] { CardId.RockGuard, CardId.RockGuard, CardId.LightHound, CardId.LightHound, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechBlade, CardId.MechBlade, CardId.MechSprout, CardId.MechSprout, CardId.MechShield, CardId.MechShield, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.FirstAid, CardId.FirstAid, CardId.Focus, CardId.Focus, CardId.BattleCry, CardId.BattleCry };  // 30장 실배열
        /// <summary>
        /// Ch3_S1 matches Ch2_S1 except that RockGuard takes FlameHound's pair. This deck then
        /// drops LightHound, MechBlade and Focus and adds Ironhide, FlameHound and GuardianLight.
        /// Ironhide appears in no other stage.
        /// </summary>
        private static readonly CardId[] Ch3_S2 = new CardId[] { CardId.RockGuard, CardId.RockGuard, CardId.Ironhide, CardId.Ironhide, CardId.FlameHound, CardId.FlameHound, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechSprout, CardId.MechSprout, CardId.MechShield, CardId.MechShield, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.FirstAid, CardId.FirstAid, CardId.BattleCry, CardId.BattleCry, CardId.GuardianLight, CardId.GuardianLight };  // 30장 실배열
        /// <summary>
        /// Compared with Ch3_S2, this deck trades Ironhide and MechShield for FrostGolem and
        /// GreenGuard. The other 13 pairs are unchanged.
        /// </summary>
        private static readonly CardId[] Ch3_S3 = new CardId[] { CardId.RockGuard, CardId.RockGuard, CardId.FrostGolem, CardId.FrostGolem, CardId.GreenGuard, CardId.GreenGuard, CardId.FlameHound, CardId.FlameHound, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechSprout, CardId.MechSprout, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.FirstAid, CardId.FirstAid, CardId.BattleCry, CardId.BattleCry, CardId.GuardianLight, CardId.GuardianLight };  // 30장 실배열
        /// <summary>
        /// Compared with Ch3_S3, this deck drops ExplosionImp, MechSprout and FirstAid and adds
        /// MechShield, SkyClaw and an AbyssCore pair from CampaignBossCardIds. It is the first of
        /// the three stages that hold AbyssCore.
        /// </summary>
        private static readonly CardId[] Ch3_S4 = new CardId[] { CardId.RockGuard, CardId.RockGuard, CardId.FrostGolem, CardId.FrostGolem, CardId.GreenGuard, CardId.GreenGuard, CardId.FlameHound, CardId.FlameHound, CardId.VineWeevil, CardId.VineWeevil, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechShield, CardId.MechShield, CardId.SkyClaw, CardId.SkyClaw, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, ProjectDual.CampaignBossCardIds.AbyssCore, ProjectDual.CampaignBossCardIds.AbyssCore, CardId.GuardianLight, CardId.GuardianLight, CardId.BattleCry, CardId.BattleCry };  // 30장 실배열

        // Ch4_카르마의잔류지
        private static readonly CardId[] Ch4_S1 = new CardId[] { CardId.RedFang, CardId.RedFang, CardId.LightHound, CardId.LightHound, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechBlade, CardId.MechBlade, CardId.MechSprout, CardId.MechSprout, CardId.MechShield, CardId.MechShield, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.FirstAid, CardId.FirstAid, CardId.Focus, CardId.Focus, CardId.BattleCry, CardId.BattleCry };  // 30장 실배열
        /// <summary>
        /// Ch4_S1 matches Ch2_S1 except that RedFang takes FlameHound's pair. This deck then drops
        /// LightHound, MechBlade and Focus and adds GhostHound, RockGuard and GuardianLight.
        /// </summary>
        private static readonly CardId[] Ch4_S2 = new CardId[] { CardId.RedFang, CardId.RedFang, CardId.GhostHound, CardId.GhostHound, CardId.RockGuard, CardId.RockGuard, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechSprout, CardId.MechSprout, CardId.MechShield, CardId.MechShield, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.FirstAid, CardId.FirstAid, CardId.BattleCry, CardId.BattleCry, CardId.GuardianLight, CardId.GuardianLight };  // 30장 실배열
        /// <summary>
        /// Only one swap from Ch4_S2: FlameHound replaces MechShield.
        /// </summary>
        private static readonly CardId[] Ch4_S3 = new CardId[] { CardId.RedFang, CardId.RedFang, CardId.GhostHound, CardId.GhostHound, CardId.FlameHound, CardId.FlameHound, CardId.RockGuard, CardId.RockGuard, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechSprout, CardId.MechSprout, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.FirstAid, CardId.FirstAid, CardId.BattleCry, CardId.BattleCry, CardId.GuardianLight, CardId.GuardianLight };  // 30장 실배열
        /// <summary>
        /// Compared with Ch4_S3, this deck drops MechSprout and FirstAid and adds MechShield and
        /// SoulExploit. SoulExploit is an ordinary CardId member, so this chapter's last deck holds
        /// no CampaignBossCardIds entry.
        /// </summary>
        private static readonly CardId[] Ch4_S4 = new CardId[] { CardId.RedFang, CardId.RedFang, CardId.GhostHound, CardId.GhostHound, CardId.FlameHound, CardId.FlameHound, CardId.RockGuard, CardId.RockGuard, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechShield, CardId.MechShield, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.SoulExploit, CardId.SoulExploit, CardId.BattleCry, CardId.BattleCry, CardId.GuardianLight, CardId.GuardianLight };  // 30장 실배열

        // Ch5_그림자의서막
        private static readonly CardId[] Ch5_S1 = new CardId[] { CardId.FlameHound, CardId.FlameHound, CardId.RockGuard, CardId.RockGuard, CardId.RedFang, CardId.RedFang, CardId.LightHound, CardId.LightHound, CardId.VineWeevil, CardId.VineWeevil, CardId.ExplosionImp, CardId.ExplosionImp, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechSprout, CardId.MechSprout, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.FirstAid, CardId.FirstAid, CardId.BattleCry, CardId.BattleCry, CardId.GuardianLight, CardId.GuardianLight };  // 30장 실배열
        /// <summary>
        /// Compared with Ch5_S1, this deck drops LightHound, ExplosionImp, MechSprout and FirstAid
        /// and adds PhantomGuardian, FrostGolem, GhostHound and CourageFire. Those four swaps are
        /// the largest change between neighbouring stages in this file.
        /// </summary>
        private static readonly CardId[] Ch5_S2 = new CardId[] { CardId.FlameHound, CardId.FlameHound, CardId.PhantomGuardian, CardId.PhantomGuardian, CardId.RockGuard, CardId.RockGuard, CardId.FrostGolem, CardId.FrostGolem, CardId.RedFang, CardId.RedFang, CardId.GhostHound, CardId.GhostHound, CardId.VineWeevil, CardId.VineWeevil, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, CardId.BattleCry, CardId.BattleCry, CardId.GuardianLight, CardId.GuardianLight, CardId.CourageFire, CardId.CourageFire };  // 30장 실배열
        /// <summary>
        /// Compared with Ch5_S2, this deck drops FrostGolem, VineWeevil and BattleCry and adds
        /// GreenGuard, MechShield and an AbyssCore pair.
        /// </summary>
        private static readonly CardId[] Ch5_S3 = new CardId[] { CardId.FlameHound, CardId.FlameHound, CardId.PhantomGuardian, CardId.PhantomGuardian, CardId.RockGuard, CardId.RockGuard, CardId.GreenGuard, CardId.GreenGuard, CardId.RedFang, CardId.RedFang, CardId.GhostHound, CardId.GhostHound, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.FrostShaman, CardId.FrostShaman, CardId.MechShield, CardId.MechShield, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, ProjectDual.CampaignBossCardIds.AbyssCore, ProjectDual.CampaignBossCardIds.AbyssCore, CardId.GuardianLight, CardId.GuardianLight, CardId.CourageFire, CardId.CourageFire };  // 30장 실배열
        /// <summary>
        /// Compared with Ch5_S3, this deck trades FrostShaman and MechShield for SkyClaw and
        /// GoldenStatue. SpinBlade, CrimsonBlade, FireBolt and Encouragement are the only cards
        /// present in all twenty decks.
        /// </summary>
        private static readonly CardId[] Ch5_S4 = new CardId[] { CardId.FlameHound, CardId.FlameHound, CardId.PhantomGuardian, CardId.PhantomGuardian, CardId.RockGuard, CardId.RockGuard, CardId.GreenGuard, CardId.GreenGuard, CardId.RedFang, CardId.RedFang, CardId.GhostHound, CardId.GhostHound, CardId.SpinBlade, CardId.SpinBlade, CardId.CrimsonBlade, CardId.CrimsonBlade, CardId.SkyClaw, CardId.SkyClaw, CardId.GoldenStatue, CardId.GoldenStatue, CardId.FireBolt, CardId.FireBolt, CardId.Encouragement, CardId.Encouragement, ProjectDual.CampaignBossCardIds.AbyssCore, ProjectDual.CampaignBossCardIds.AbyssCore, CardId.GuardianLight, CardId.GuardianLight, CardId.CourageFire, CardId.CourageFire };  // 30장 실배열

        /// <summary>
        /// Matching is an exact, case-sensitive string compare, so "CH1_S1" or " ch1_s1" falls to
        /// the default, as does a null stageId. A hit returns the stored static array itself, so
        /// every call for the same stage yields the same instance.
        /// </summary>
        public static CardId[] GetStageDeck(string stageId)
        {
            switch (stageId)
            {
                case "ch1_s1": return Ch1_S1;
                case "ch1_s2": return Ch1_S2;
                case "ch1_s3": return Ch1_S3;
                case "ch1_s4": return Ch1_S4;
                case "ch2_s1": return Ch2_S1;
                case "ch2_s2": return Ch2_S2;
                case "ch2_s3": return Ch2_S3;
                case "ch2_s4": return Ch2_S4;
                case "ch3_s1": return Ch3_S1;
                case "ch3_s2": return Ch3_S2;
                case "ch3_s3": return Ch3_S3;
                case "ch3_s4": return Ch3_S4;
                case "ch4_s1": return Ch4_S1;
                case "ch4_s2": return Ch4_S2;
                case "ch4_s3": return Ch4_S3;
                case "ch4_s4": return Ch4_S4;
                case "ch5_s1": return Ch5_S1;
                case "ch5_s2": return Ch5_S2;
                case "ch5_s3": return Ch5_S3;
                case "ch5_s4": return Ch5_S4;
                // Null, not an empty array, is the not-found signal that GetStageDeckList and
                // HasStageDeck test for.
                default: return null;
            }
        }

        /// <summary>
        /// Copies the stage array into a fresh list, presized to the array length (30 for every
        /// stage here). Adding to, removing from or shuffling the list leaves the stored deck
        /// unchanged. An unknown id gives null, not an empty list.
        /// </summary>
        public static List<CardId> GetStageDeckList(string stageId)
        {
            CardId[] deck = GetStageDeck(stageId);
            if (deck == null) return null;
            List<CardId> list = new List<CardId>(deck.Length);
            for (int i = 0; i < deck.Length; i++) list.Add(deck[i]);
            return list;
        }

        public static bool HasStageDeck(string stageId)
        {
            // True for exactly the twenty ids in GetStageDeck's switch.
            return GetStageDeck(stageId) != null;
        }
    }
}
