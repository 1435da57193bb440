/*
 * UI languages; En is 0, so a default GameLanguage is English.
 */
namespace ProjectDual.Localization
{
    public enum GameLanguage
    {
        En = 0,
        Ko = 1,
    }
}
