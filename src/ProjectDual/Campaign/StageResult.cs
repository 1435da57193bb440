using UnityEngine;
using ProjectDual.Cards;
using ProjectDual.Backend;

namespace ProjectDual.Campaign
{
    /// <summary>
    /// 스테이지 결과 — 별점 + 보상 + 해금 + 다음 스테이지 통합
    /// </summary>
    public class StageResult
    {
        public int Stars;                // 0~3
        /// <summary>
        /// A value of 0 means the stage was never cleared before; IsNewClear depends on this.
        /// </summary>
        public int PreviousStars;        // 이전 최고 별점 (베스트 체크)
        public RewardEntry[] Rewards;    // 지급 보상 목록
        public UnlockType Unlocked;      // 해금 결과
        public string NextStageId;       // 다음 스테이지 (null = 마지막)
        public int TurnCount;            // 소요 턴 수

        // === 헬퍼 프로퍼티 ===
        public bool IsNewClear => PreviousStars == 0;
        public bool IsNewBest => Stars > PreviousStars;

        public override string ToString()
        {
            // NEW takes precedence over BEST, so a first clear always shows NEW even though it
            // also raises the best result.
            var bestLabel = IsNewClear ? "NEW" : IsNewBest ? "BEST" : "RETRY";
            return $"[StageResult] ★{Stars} ({bestLabel}) turns={TurnCount} " +
                   $"unlock={Unlocked} next={NextStageId ?? "END"}";
        }
    }
}
