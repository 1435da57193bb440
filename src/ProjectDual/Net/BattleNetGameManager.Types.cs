/*
 * Declares the byte-sized rule enums, game phases, cell flag bits and compact structs shared by
 * the partial networked battle manager.
 */
using Fusion;
using ProjectDual.ActionQueue;
using ProjectDual.Cards;

namespace ProjectDual.Net
{
  public partial class BattleNetGameManager : NetworkBehaviour, IActionQueueContext, INetworkRunnerCallbacks, CardEffectExecutor.IGameContext
  {
    public enum HandOverflowRule : byte { Destroy = 0, Discard = 1 }
    public enum AttackMode : byte { Auto = 0, Manual = 1 }

    public enum GamePhase : byte { Loading = 0, Setup = 1, CoinFlip = 2, Mulligan = 3, Playing = 4, Ended = 5 }

    // Cell 状态 flags
    public static class CellFlags
    {
      public const byte None            = 0;
      /// <summary>
      /// Each flag is a distinct power of two, so several can share one byte; for example,
      /// Stealthed with GrantedTaunt gives 1 | 4 = 5.
      /// </summary>
      public const byte Stealthed       = 1;
      public const byte JustSummoned    = 2;
      public const byte GrantedTaunt    = 4;
      public const byte GrantedCharge   = 8;
    }

    // ==================== NetworkStruct: Board Cell ====================

    /// <summary>单格紧凑结构。</summary>
    public struct BoardCell : INetworkStruct
    {
      public ushort unitType;   // 0 = 空
      public byte owner;    // 0 = P1, 1 = P2
      /// <summary>
      /// Stored as bytes, so hp, atk and maxHp each range only 0 to 255.
      /// </summary>
      public byte hp;
      public byte atk;
      public byte flags;    // CellFlags.*
      public byte maxHp;     // 最大 HP
    }

    /// <summary>
    /// Unlike BoardCell, this struct does not implement INetworkStruct.
    /// </summary>
    private struct PendingPlayRequest
    {
      public ushort cardId;
      public int targetIndex;
      public byte handIndex;
    }
  }
}
