/*
 * Holds the serializable achievement definitions in one ScriptableObject and wraps each at runtime
 * in a status object that tracks progress, completion and claim state. AchievementDef carries the
 * condition, target value, optional prerequisite link and rewards. AchievementStatus derives its
 * progress ratio and claimability from its Def plus its own counters. AchievementConfigSO exposes
 * the definition array and linear-scan lookups by id, category, condition or prerequisite, each of
 * which tolerates a null array and null entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.Cards
{
    // =========================================================================
    // 업적 정의 — 개별 항목
    // =========================================================================

    /// <summary>
    /// 업적 하나의 정의. Inspector나 Importer로 설정합니다.
    /// </summary>
    [Serializable]
    public class AchievementDef
    {
        [Header("Identity")]
        [Tooltip("고유 ID (예: ach_ch1_clear)")]
        public string achievementId;

        [Tooltip("제목 로케일 키")]
        public string titleKey;

        [Tooltip("설명 로케일 키")]
        public string descriptionKey;

        [Header("Condition")]
        [Tooltip("분류 탭")]
        public AchievementCategory category;

        [Tooltip("달성 조건 타입")]
        public AchievementCondition condition;

        [Tooltip("ClearStage/ClearChapter/ChapterStars에서 사용할 대상 ID")]
        public string targetStageId;

        [Header("Chain")]
        [Tooltip("선행 업적 ID (빈 값 = 무조건 표시)")]
        public string prerequisiteId;

        /// <summary>
        /// True for any non-empty prerequisiteId; an empty string counts the same as null, so such
        /// a def has no chain link.
        /// </summary>
        public bool HasPrerequisite => !string.IsNullOrEmpty(prerequisiteId);

        /// <summary>
        /// 이 업적이 진행도 추적 업적인지 (ClearStage, ClearChapter, ClearCampaign은 1회성 = false)
        /// </summary>
        public bool IsProgressBased => condition is not (AchievementCondition.ClearStage
            or AchievementCondition.ClearChapter
            or AchievementCondition.ClearCampaign);

        /// <summary>
        /// The default of 1 makes a one-shot goal. ProgressRatio divides by this value, so 0 or
        /// below switches the ratio to the completion flag.
        /// </summary>
        [Tooltip("목표값 (승리 수, 별 수, 레이팅 등)")]
        public int targetValue = 1;

        [Header("Rewards")]
        public RewardEntry[] rewards = Array.Empty<RewardEntry>();
    }

    // =========================================================================
    // 업적 상태 (런타임 전용 — SO에서 로드)
    // =========================================================================

    public class AchievementStatus
    {
        /// <summary>
        /// Must be set before ProgressRatio is read, since that property dereferences Def directly.
        /// </summary>
        public AchievementDef Def;
        /// <summary>
        /// Raw counter compared against Def.targetValue; it may exceed the target because
        /// ProgressRatio clamps the result.
        /// </summary>
        public int CurrentProgress;
        public bool IsCompleted;
        public bool IsClaimed;
        /// <summary>
        /// Starts true, and nothing in this class changes it.
        /// </summary>
        public bool IsVisible = true; // 선행 업적 클리어 시 표시
        /// <summary>
        /// Clamped to 0..1, so progress 3 of target 5 gives 0.6 and 7 of 5 gives 1. With
        /// targetValue 0 or below, the ratio is 1 only when IsCompleted is set.
        /// </summary>
        public float ProgressRatio =>
            Def.targetValue > 0
                ? Mathf.Clamp01((float)CurrentProgress / Def.targetValue)
                : (IsCompleted ? 1f : 0f);

        /// <summary>
        /// Claimable only once: the achievement must be completed and not yet claimed.
        /// </summary>
        public bool CanClaim => IsCompleted && !IsClaimed;
    }

    // =========================================================================
    // AchievementConfigSO — 업적 전체 설정
    // =========================================================================

    [CreateAssetMenu(fileName = "AchievementConfig",
                     menuName = "ProjectDual/Achievement Config")]
    public class AchievementConfigSO : ScriptableObject
    {
        [Header("Achievements")]
        [Tooltip("전체 업적 목록")]
        [SerializeField]
        private AchievementDef[] achievements = Array.Empty<AchievementDef>();

        public AchievementDef[] Achievements => achievements;
        /// <summary>
        /// Returns zero when the serialized array is null, so callers need no null check.
        /// </summary>
        public int Count => achievements?.Length ?? 0;

        /// <summary>
        /// Returns the first def whose id matches by exact, case-sensitive string equality, or null
        /// when nothing matches or the array is null.
        /// </summary>
        public AchievementDef GetById(string achievementId)
        {
            if (achievements == null) return null;
            for (int i = 0; i < achievements.Length; i++)
                if (achievements[i]?.achievementId == achievementId)
                    return achievements[i];
            return null;
        }

        /// <summary>
        /// Always returns a new list in array order, empty rather than null when nothing matches;
        /// null entries fail the null-conditional comparison and are skipped.
        /// </summary>
        public List<AchievementDef> GetByCategory(AchievementCategory category)
        {
            var result = new List<AchievementDef>();
            if (achievements == null) return result;
            for (int i = 0; i < achievements.Length; i++)
                if (achievements[i]?.category == category)
                    result.Add(achievements[i]);
            return result;
        }

        /// <summary>
        /// Same scan as GetByCategory but keyed on the condition type, returning a fresh list in
        /// array order.
        /// </summary>
        public List<AchievementDef> GetByCondition(AchievementCondition condition)
        {
            var result = new List<AchievementDef>();
            if (achievements == null) return result;
            for (int i = 0; i < achievements.Length; i++)
                if (achievements[i]?.condition == condition)
                    result.Add(achievements[i]);
            return result;
        }

        /// <summary>
        /// Finds the first def that names the given id as its prerequisite, so only one successor
        /// is returned even if several share it; returns null if none does.
        /// </summary>
        public AchievementDef GetSuccessor(string achievementId)
        {
            if (achievements == null) return null;
            for (int i = 0; i < achievements.Length; i++)
                if (achievements[i]?.prerequisiteId == achievementId)
                    return achievements[i];
            return null;
        }
    }
}
