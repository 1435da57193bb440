/*
 * Battle UI enums for board side, card play phase and stat popup kind; only CardPlayPhase is
 * byte-backed.
 */
namespace ProjectDual.UI.Battle
{
    public enum BoardSide
    {
        Local = 0,
        Enemy = 1,
    }

    public enum CardPlayPhase : byte
    {
        Idle = 0,
        WaitingResolve = 1,
        PlayingDiscard = 2,
        ShowingPopup = 3,
    }

    public enum StatPopupType
    {
        AtkBuff = 0,
        AtkDebuff = 1,
        HpBuff = 2,
        HpDamage = 3,
        HpHeal = 4,
    }
}
