/*
 * Defines the campaign as nested serializable data. The config asset holds chapters, each chapter
 * holds ordered stages, and each stage carries AI settings, starting HP, turn-based star
 * thresholds and first-clear rewards. Stage and chapter lookups are linear scans by string id that
 * tolerate null arrays and null entries, and the config delegates to each chapter's own scan when
 * searching by stage. Progression is the order of stages within each chapter and the order of
 * chapters in the array, which GetNextStageId, FirstStageId and LastStageId read directly. The
 * asset also holds star milestones, starter gold and the retry reward percentage.
 */
using System;
using UnityEngine;
using ProjectDual.AI;

namespace ProjectDual.Cards
{
    /// <summary>
    /// 스테이지 정의 — 한 판의 대전
    /// </summary>
    [Serializable]
    public class CampaignStage
    {
        [Header("Basic")]
        [Tooltip("고유 ID (예: ch1_s1)")]
        public string stageId;

        [Tooltip("스테이지 제목 로케일 키")]
        public string titleKey;

        [Tooltip("스테이지 설명 로케일 키 (빈 값 = 표시 안 함)")]
        public string descriptionKey;

        [Header("Enemy")]
        [Tooltip("적 표시 이름 로케일 키")]
        public string aiDisplayNameKey;

        [Tooltip("AI 전략")]
        public AIStrategyType aiStrategy;

        /// <summary>
        /// The Range attribute limits the value only in the Inspector; values assigned from code
        /// are not clamped.
        /// </summary>
        [Tooltip("AI 숙련도 (0.0~1.0)")]
        [Range(0f, 1f)]
        public float aiSkillLevel = 0.3f;

        [Tooltip("true = 미스플레이 0%")]
        public bool aiNoMisplay;

        [Tooltip("true = 조기 턴종료 금지")]
        public bool aiNoEarlyEnd;

        /// <summary>
        /// A value of 0 tells whatever reads this field to use its default HP instead.
        /// </summary>
        [Header("Base HP")]
        [Tooltip("플레이어 시작 HP (0 = 기본값 사용)")]
        public int playerBaseHp;

        [Tooltip("AI 시작 HP (0 = 기본값 사용)")]
        public int aiBaseHp;

        [Header("Star Thresholds (턴 수 기준)")]
        [Tooltip("★ 기준: 이 턴 이하면 1성")]
        public int oneStarTurns = 20;

        [Tooltip("★★ 기준: 이 턴 이하면 2성")]
        public int twoStarTurns = 12;

        [Tooltip("★★★ 기준: 이 턴 이하면 3성")]
        public int threeStarTurns = 8;

        [Header("Keyword Hint")]
        [Tooltip("첫 등장 키워드 힌트 로케일 키 (빈 값 = 힌트 없음)")]
        public string keywordHintKey;

        /// <summary>
        /// 클리어 턴에 따라 별 수를 계산합니다.
        /// </summary>
        public int CalculateStars(int turnCount)
        {
            // Checks run from the strictest threshold down, so threeStarTurns should not exceed
            // twoStarTurns if the tiers are to stay distinct. With the defaults of 8 and 12, 7
            // turns gives 3 stars, 10 gives 2 and 15 gives 1.
            if (turnCount <= threeStarTurns) return 3;
            if (turnCount <= twoStarTurns) return 2;
            // Every turn count above twoStarTurns lands here, however large it is.
            return 1; // 클리어하면 최소 1성
        }

        /// <summary>키워드 힌트가 있는 스테이지인지</summary>
        public bool HasKeywordHint => !string.IsNullOrEmpty(keywordHintKey);

        [Header("Rewards (첫 클리어 시)")]
        public RewardEntry[] rewards = Array.Empty<RewardEntry>();
    }

    /// <summary>
    /// 챕터 정의 — 속성별 스테이지 묶음
    /// </summary>
    [Serializable]
    public class CampaignChapter
    {
        [Header("Basic")]
        [Tooltip("고유 ID (예: ch1)")]
        public string chapterId;

        [Tooltip("챕터 제목 로케일 키")]
        public string titleKey;

        [Tooltip("챕터 속성")]
        public Element element;

        [Header("Unlock")]
        [Tooltip("이 챕터 클리어 시 해금할 콘텐츠")]
        public UnlockType unlockOnClear;

        /// <summary>
        /// Array index order is play order, and GetStageIndex and GetNextStageId depend on it.
        /// </summary>
        [Header("Stages")]
        [Tooltip("4개 스테이지 (순서대로)")]
        public CampaignStage[] stages = new CampaignStage[4];

        /// <summary>
        /// Returns 0 when stages is null; null slots still count toward the total.
        /// </summary>
        public int StageCount => stages?.Length ?? 0;

        /// <summary>마지막 스테이지 ID</summary>
        public string LastStageId
            => stages != null && stages.Length > 0 ? stages[stages.Length - 1].stageId : "";

        /// <summary>
        /// Returns the first stage with an exactly matching id, or null.
        /// </summary>
        public CampaignStage GetStage(string stageId)
        {
            if (stages == null) return null;
            for (int i = 0; i < stages.Length; i++)
                if (stages[i]?.stageId == stageId) return stages[i];
            return null;
        }

        /// <summary>
        /// Returns the array position of the matching stage, or -1 when it is absent or stages is
        /// null. GetNextStageId uses this position to step forward.
        /// </summary>
        public int GetStageIndex(string stageId)
        {
            if (stages == null) return -1;
            for (int i = 0; i < stages.Length; i++)
                if (stages[i]?.stageId == stageId) return i;
            return -1;
        }
    }

    /// <summary>
    /// 캠페인 전체 설정 SO.
    /// 우주의 기원 — 5챕터×4스테이지 = 20 스테이지.
    /// </summary>
    [CreateAssetMenu(fileName = "CampaignConfig", menuName = "ProjectDual/Campaign Config")]
    public class CampaignConfigSO : ScriptableObject
    {
        /// <summary>
        /// Array order is the campaign's chapter order. GetNextStageId moves from the last stage of
        /// chapter c to the first stage of chapter c+1.
        /// </summary>
        [Header("Chapters")]
        [Tooltip("5개 챕터 (속성별)")]
        [SerializeField]
        private CampaignChapter[] chapters = new CampaignChapter[5];

        /// <summary>
        /// The tooltip expects ascending requiredStars order; nothing in this class sorts or checks
        /// it.
        /// </summary>
        [Header("Star Milestones")]
        [Tooltip("별 수집 마일스톤 보상 (별 수 기준 오름차순)")]
        [SerializeField]
        private StarMilestone[] starMilestones = new StarMilestone[0];

        [Header("Starter Override (캠페인 전용)")]
        [Tooltip("캠페인 시작 골드 (기존 StarterDeckConfig 대신)")]
        [SerializeField]
        private int starterGold = 300;

        /// <summary>
        /// Stored as a percentage, so 20 means a fifth of the base reward; this asset only stores
        /// the value.
        /// </summary>
        [Header("Retry Policy")]
        [Tooltip("재도전 시 별 갱신 보상 = 기본 보상의 이 비율 (%)")]
        [SerializeField]
        private int retryRewardPercent = 20;

        [Header("Import Info")]
        [SerializeField]
        private string importedVersion = "";
        [SerializeField]
        private string importedAt = "";

        // ---------------------------------------------------------------
        // Public Properties
        // ---------------------------------------------------------------

        /// <summary>전체 챕터 배열</summary>
        public CampaignChapter[] Chapters => chapters;

        /// <summary>챕터 수</summary>
        public int ChapterCount => chapters?.Length ?? 0;

        /// <summary>별 마일스톤 배열</summary>
        public StarMilestone[] StarMilestones => starMilestones;

        /// <summary>마일스톤 수</summary>
        public int MilestoneCount => starMilestones?.Length ?? 0;

        /// <summary>전체 스테이지 수 (챕터 합)</summary>
        public int TotalStageCount
        {
            get
            {
                // Sums StageCount over all chapters, counting null stage slots and treating a null
                // chapter as 0. Five chapters of four stages give 20.
                int count = 0;
                if (chapters != null)
                    for (int i = 0; i < chapters.Length; i++)
                        count += chapters[i]?.StageCount ?? 0;
                return count;
            }
        }

        /// <summary>캠페인 시작 골드</summary>
        public int StarterGold => starterGold;

        /// <summary>재도전 보상 비율 (%)</summary>
        public int RetryRewardPercent => retryRewardPercent;

        /// <summary>마지막 챕터의 마지막 스테이지 ID</summary>
        public string LastStageId
        {
            get
            {
                // Returns null, not an empty string, when there are no chapters. A last chapter
                // with no stages instead yields the empty string from its own LastStageId.
                if (chapters == null || chapters.Length == 0) return null;
                var last = chapters[chapters.Length - 1];
                return last?.LastStageId;
            }
        }

        /// <summary>첫 스테이지 ID (신규 유저)</summary>
        public string FirstStageId
        {
            get
            {
                // Only the first chapter is consulted. The result is null if that chapter is
                // missing or has no stages, and later chapters are not searched.
                if (chapters == null || chapters.Length == 0) return null;
                var first = chapters[0];
                if (first?.stages == null || first.stages.Length == 0) return null;
                return first.stages[0].stageId;
            }
        }

        // ---------------------------------------------------------------
        // Lookup
        // ---------------------------------------------------------------

        /// <summary>챕터 ID로 조회</summary>
        public CampaignChapter GetChapter(string chapterId)
        {
            // Exact id match; the first chapter in array order wins.
            if (chapters == null) return null;
            for (int i = 0; i < chapters.Length; i++)
                if (chapters[i]?.chapterId == chapterId) return chapters[i];
            return null;
        }

        /// <summary>스테이지 ID로 조회 (전체 챕터 검색)</summary>
        public CampaignStage GetStage(string stageId)
        {
            // Chapters are searched in order and the first hit wins, so a stage id repeated across
            // chapters resolves to the earliest chapter.
            if (chapters == null) return null;
            for (int i = 0; i < chapters.Length; i++)
            {
                var stage = chapters[i]?.GetStage(stageId);
                if (stage != null) return stage;
            }
            return null;
        }

        /// <summary>스테이지가 속한 챕터 조회</summary>
        public CampaignChapter GetChapterByStage(string stageId)
        {
            // Uses the same search order as GetStage but returns the owning chapter instead of the
            // stage.
            if (chapters == null) return null;
            for (int i = 0; i < chapters.Length; i++)
                if (chapters[i]?.GetStage(stageId) != null) return chapters[i];
            return null;
        }

        /// <summary>챕터 인덱스</summary>
        public int GetChapterIndex(string chapterId)
        {
            if (chapters == null) return -1;
            for (int i = 0; i < chapters.Length; i++)
                if (chapters[i]?.chapterId == chapterId) return i;
            return -1;
        }

        /// <summary>현재 스테이지의 다음 스테이지 ID (마지막이면 null, 다음 챕터 첫 스테이지 포함)</summary>
        public string GetNextStageId(string currentStageId)
        {
            // Finds the current stage through each chapter's index scan, then steps to the next
            // stage within that chapter or crosses into the next chapter.
            if (chapters == null) return null;
            for (int c = 0; c < chapters.Length; c++)
            {
                var ch = chapters[c];
                if (ch?.stages == null) continue;
                int idx = ch.GetStageIndex(currentStageId);
                if (idx >= 0)
                {
                    // For example, index 1 in a 4-stage chapter returns stages[2], while index 3
                    // falls through to the next chapter's first stage.
                    if (idx + 1 < ch.stages.Length)
                        return ch.stages[idx + 1].stageId;
                    // 다음 챕터 첫 스테이지로 이동
                    if (c + 1 < chapters.Length && chapters[c + 1]?.stages?.Length > 0)
                        return chapters[c + 1].stages[0].stageId;
                    return null; // 캠페인 전체 클리어
                }
            }
            // Reached only when no chapter contains the id, and it returns the same null as the
            // final stage does.
            return null;
        }
    }
}
