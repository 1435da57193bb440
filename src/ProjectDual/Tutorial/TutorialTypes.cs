/*
 * Flags for tutorial player actions and an enum of tutorial triggers.
 */
using System;

namespace ProjectDual.Tutorial
{
    [Flags]
    public enum TutorialAction
    {
        None = 0,
        PlayCard = 1 << 0,
        Attack = 1 << 1,
        AttackBase = 1 << 2,
        EndTurn = 1 << 3,
        SelectUnit = 1 << 4,
        SelectCard = 1 << 5,
        /// <summary>
        /// ~0 sets every bit, so All covers every action flag, present or added later.
        /// </summary>
        All = ~0
    }

    public enum TutorialTrigger
    {
        CardPlayed,
        TurnEnded,
        AttackExecuted,
        BaseAttacked,
        EnemyTurnEnd,
        Manual
    }
}
