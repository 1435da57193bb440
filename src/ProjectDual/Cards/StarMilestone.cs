using System;
using UnityEngine;

namespace ProjectDual.Cards
{
    /// <summary>
    /// 별 수집 마일스톤 보상.
    /// 총 별 수가 requiredStars에 도달하면 보상을 지급합니다.
    /// </summary>
    [Serializable]
    public class StarMilestone
    {
        [Tooltip("필요 별 수")]
        public int requiredStars;

        [Tooltip("보상")]
        public RewardEntry reward;

        /// <summary>UI 표시용 문자열</summary>
        public string DisplayText => $"★{requiredStars}: {reward}";
    }
}
