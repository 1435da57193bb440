namespace ProjectDual.ActionQueue
{
    /// <summary>
    /// The kind of a GameAction. Sent as one byte in SerializedAction.Type, so the values must
    /// stay below 256 and be the same on host and clients.
    /// </summary>
    public enum GameActionType : byte
    {
        // Combat
        Attack,
        AttackBase,
        TakeDamage,
        TakeHeal,
        UnitDamaged,
        Death,
        CellClear,

        // Cards and summons
        PlayCard,
        CardEffect,
        Effect,
        SummonUnit,
        SpawnVisual,

        // Cards in hand and deck
        DrawCard,
        OnCardDrawTrigger,
        DiscardCard,
        DiscardFromDeck,
        DiscardFromHand,

        // Unit changes
        ApplyBuff,
        RemoveBuff,
        Silence,
        Bounce,
        Transform,
        GrantKeyword,

        // Turn and resources
        TurnStart,
        TurnEnd,
        GainEnergy,
        SpendEnergy,

        // Visual only
        PatternFX,
        AreaFX,
    }
}
