namespace ProjectDual.AI
{
    /// <summary>
    /// The difficulty band of an AI deck in AIDeckPoolSO, picked by the player's rating.
    /// </summary>
    public enum AIDifficulty
    {
        Easy = 0,
        Medium = 1,
        Hard = 2,
    }
}
