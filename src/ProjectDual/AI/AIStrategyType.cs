namespace ProjectDual.AI
{
    /// <summary>
    /// The play style an AI deck or campaign stage asks for (AIDeckPoolSO, CampaignConfigSO,
    /// MatchContext). Basic is the default style.
    /// </summary>
    public enum AIStrategyType
    {
        Basic = 0,
    }
}
