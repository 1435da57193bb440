/*
 * Scripts a fixed tutorial match with three parts: fixed deck orders for the player and the
 * opponent, a short list of opponent moves indexed by the opponent's turn number, and an input
 * filter that consults the current tutorial step. The deck getters return new lists, so callers
 * can draw from or shuffle them without changing the static arrays. When there is no tutorial
 * manager, or it is inactive, the filter allows every action and blocks neither spells nor units.
 */
using UnityEngine;
using ProjectDual.Cards;

namespace ProjectDual.Tutorial
{
    public struct TutorialAIAction
    {
        public CardId cardId;
        public int cellIndex;

        /// <summary>
        /// Rest carries no card and cell -1, marking a turn on which the opponent summons nothing.
        /// </summary>
        public static TutorialAIAction Rest => new() { cardId = CardId.None, cellIndex = -1 };
        /// <summary>
        /// The int id is narrowed to ushort before the enum cast, so values above 65535 wrap
        /// instead of failing.
        /// </summary>
        public static TutorialAIAction Summon(int id, int cell) => new() { cardId = (CardId)(ushort)id, cellIndex = cell };
    }

    public static class TutorialDeck
    {
        public static readonly CardId[] PlayerDeck = {
            CardId.SandGolem, CardId.VineWeevil, CardId.SpinBlade, CardId.CrimsonBlade,
            CardId.MechShield, CardId.FireBolt, CardId.Encouragement, CardId.SandGolem,
            CardId.MechBlade, CardId.GoldenStatue, CardId.FrostShaman, CardId.FirstAid,
            CardId.DawnMessenger, CardId.VineWeevil, CardId.GuardianLight, CardId.SpinBlade,
            CardId.CrimsonBlade, CardId.SkyClaw, CardId.Encouragement, CardId.MechShield,
            CardId.FrostShaman, CardId.GoldenStatue, CardId.FirstAid, CardId.FireBolt,
            CardId.SkyClaw, CardId.MechBlade, CardId.GuardianLight, CardId.DawnLancer,
            CardId.Seraph, CardId.IronWill
        };

        public static readonly CardId[] EnemyDeck = {
            CardId.ThornLizard, CardId.ExplosionImp, CardId.PrimalWarrior, CardId.CrimsonBlade,
            CardId.SteelShield, CardId.MechBlade, CardId.ThornLizard, CardId.VineWeevil,
            CardId.ExplosionImp, CardId.CrimsonBlade, CardId.PrimalWarrior, CardId.SteelShield,
            CardId.MechBlade, CardId.VineWeevil, CardId.MechSprout, CardId.MechSprout,
            CardId.ThornLizard, CardId.ExplosionImp, CardId.VineWeevil, CardId.CrimsonBlade,
            CardId.PrimalWarrior, CardId.SteelShield, CardId.MechBlade, CardId.ThornLizard,
            CardId.ExplosionImp, CardId.VineWeevil, CardId.CrimsonBlade, CardId.PrimalWarrior,
            CardId.SteelShield, CardId.MechBlade
        };

        /// <summary>
        /// Entry k is played on opponent turn k+1, and the second entry is a rest.
        /// </summary>
        public static readonly TutorialAIAction[] AIScript = {
            TutorialAIAction.Summon(141, 7),
            TutorialAIAction.Rest,
            TutorialAIAction.Summon(142, 6),
            TutorialAIAction.Summon(102, 5)
        };

        public static System.Collections.Generic.List<CardId> GetPlayerDeckList()
        {
            // Copies into a new list sized to the array, so changes to the list never reach
            // PlayerDeck.
            var list = new System.Collections.Generic.List<CardId>(PlayerDeck.Length);
            for (int i = 0; i < PlayerDeck.Length; i++) list.Add(PlayerDeck[i]);
            return list;
        }

        public static System.Collections.Generic.List<CardId> GetEnemyDeckList()
        {
            var list = new System.Collections.Generic.List<CardId>(EnemyDeck.Length);
            for (int i = 0; i < EnemyDeck.Length; i++) list.Add(EnemyDeck[i]);
            return list;
        }

        public static bool TryGetAIAction(int aiTurn, out TutorialAIAction action)
        {
            // Turns are 1-based: turn 1 maps to entry 0 and turn 4 to entry 3. Turn 0, negative
            // turns, or turns past 4 return false with a default action, which is not Rest.
            int idx = aiTurn - 1;
            if (idx >= 0 && idx < AIScript.Length) { action = AIScript[idx]; return true; }
            action = default;
            return false;
        }
    }

    public static class TutorialInputFilter
    {
        public static bool IsAllowed(TutorialAction action)
        {
            var tm = TutorialManager.Instance;
            if (tm == null || !tm.IsActive) return true;
            return tm.IsActionAllowed(action);
        }

        public static bool IsSpellBlocked()
        {
            var tm = TutorialManager.Instance;
            if (tm == null || !tm.IsActive) return false;
            // A null current step counts as not blocking.
            return tm.CurrentStep?.blockSpells ?? false;
        }

        public static bool IsUnitBlocked()
        {
            var tm = TutorialManager.Instance;
            if (tm == null || !tm.IsActive) return false;
            return tm.CurrentStep?.blockUnits ?? false;
        }
    }
}
