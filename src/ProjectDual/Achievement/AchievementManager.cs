/*
 * Tracks achievement progress in memory and mirrors it into the user profile, which is saved a
 * short while after each change. Each game system calls one of the public On* handlers. The
 * handler sends the new value or increment through the per-condition index to every matching
 * definition, and each status entry then checks whether its target is met. Completing an
 * achievement raises events and reveals its successor. Claiming grants the rewards and then saves
 * at once. Initialize must run after the user profile has loaded; until then every handler does
 * nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ProjectDual.Cards;
using ProjectDual.Backend;
using ProjectDual.Campaign;

namespace ProjectDual.Achievement
{
    /// <summary>
    /// 成就系統管理器 (MonoSingleton)。
    ///
    /// 職責：
    ///   - 接收戰鬥結果等遊戲事件，更新成就進度
    ///   - 判定成就達成條件
    ///   - 管理領獎流程（呼叫 RewardService）
    ///   - 進度同步到 UserProfileData → Firebase
    ///   - 提供成就狀態查詢（UI 用）
    ///
    /// 生命週期：
    ///   Awake → 等待 UserDataManager.Initialize() 完成
    ///   呼叫 AchievementManager.Initialize() → 從 UserProfileData 還原進度
    ///
    /// 效能：
    ///   - 增量進度使用 Dictionary.TryGetValue O(1) 查詢
    ///   - 批次同步：多個進度變更合併為一次 Firebase 寫入
    /// </summary>
    public class AchievementManager : MonoBehaviour
    {
        // ════════════════════════════════════════════
        //  Singleton — MonoBehaviour 為了 Update 延遲同步
        // ════════════════════════════════════════════

        private static AchievementManager _instance;
        /// <summary>
        /// Null before any instance has run Awake and after the live instance is destroyed, so
        /// callers must check it.
        /// </summary>
        public static AchievementManager Instance => _instance;

        // ════════════════════════════════════════════
        //  Inspector
        // ════════════════════════════════════════════

        [Header("Config")]
        [SerializeField] private AchievementConfigSO config;

        // ════════════════════════════════════════════
        //  Events
        // ════════════════════════════════════════════

        /// <summary>成就解鎖事件（UI 層訂閱彈出動畫）</summary>
        public event Action<string, AchievementDef> OnAchievementCompleted;

        /// <summary>獎勵領取完成事件</summary>
        public event Action<string> OnRewardClaimed;

        /// <summary>進度更新事件（UI 層訂閱刷新進度條）</summary>
        public event Action<string, int> OnProgressChanged;

        // ════════════════════════════════════════════
        //  State
        // ════════════════════════════════════════════

        private readonly Dictionary<string, AchievementStatus> _statusCache = new Dictionary<string, AchievementStatus>();
        /// <summary>Achievement ids whose reward grant is still running.</summary>
        private readonly HashSet<string> _claimsInFlight = new HashSet<string>();
        /// <summary>
        /// Maps each condition to the definitions that use it, so a game event only visits the
        /// achievements it can affect.
        /// </summary>
        private readonly Dictionary<AchievementCondition, List<AchievementDef>> _conditionIndex = new Dictionary<AchievementCondition, List<AchievementDef>>();
        /// <summary>
        /// Stays false when Initialize bails out on a missing config, which keeps every On* handler
        /// inert.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Set by every progress change. Update clears it once the delayed save has started.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Counts down in unscaled seconds. It is reset to SyncDelay by each ScheduleSync, so a
        /// burst of events leads to a single save.
        /// </summary>
        private float _syncTimer;
        /// <summary>
        /// Two seconds of quiet after the last scheduled change before the profile is written.
        /// </summary>
        private const float SyncDelay = 2f;

        // ════════════════════════════════════════════
        //  Lifecycle
        // ════════════════════════════════════════════

        private void Awake()
        {
            // A second copy, for example one that arrives with a newly loaded scene, destroys its
            // whole GameObject and leaves the existing instance in place.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            // Unity only keeps root objects across scene loads, so the object is detached from any
            // parent before DontDestroyOnLoad.
            if (transform.parent != null)
                transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            // The identity check keeps a destroyed duplicate from clearing the reference held by
            // the live instance.
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// 初始化。在 UserDataManager.Initialize() 完成後呼叫。
        /// 從 UserProfileData 還原成就進度。
        /// </summary>
        public void Initialize()
        {
            // Without a config there are no definitions to index, so initialization stops and
            // _initialized stays false.
            if (config == null)
            {
                Debug.LogWarning("[Achievement] Config is null, cannot initialize");
                return;
            }

            // Both steps rebuild their collections from scratch, so calling Initialize again after
            // a profile reload replaces all state rather than adding to it.
            BuildConditionIndex();
            RestoreFromProfile();
            _initialized = true;

            Debug.Log($"[Achievement] Initialized: {config.Count} achievements, "
                    + $"{GetCompletedCount()} completed, {GetUnclaimedCount()} unclaimed");
        }

        // ════════════════════════════════════════════
        //  Index & Restore
        // ════════════════════════════════════════════

        private void BuildConditionIndex()
        {
            _conditionIndex.Clear();
            // Null definitions are skipped. Definitions with an empty id are still indexed, but
            // they have no status entry, so the progress methods pass over them.
            foreach (AchievementDef def in config.Achievements)
            {
                if (def == null) continue;
                if (!_conditionIndex.TryGetValue(def.condition, out List<AchievementDef> list))
                {
                    list = new List<AchievementDef>();
                    _conditionIndex[def.condition] = list;
                }
                list.Add(def);
            }
        }

        /// <summary>從 UserProfileData 還原進度和已領取狀態。</summary>
        private void RestoreFromProfile()
        {
            _statusCache.Clear();

            // With no user manager or profile, both lookups stay null and every achievement
            // restores as zero progress and unclaimed.
            UserProfileData profile = UserDataManager.Instance?.Profile;
            Dictionary<string, int> progress = profile?.AchievementProgress;
            List<string> claimed = profile?.ClaimedAchievements;

            foreach (AchievementDef def in config.Achievements)
            {
                if (def == null || string.IsNullOrEmpty(def.achievementId)) continue;

                int currentProgress = 0;
                // If the progress map is null the call never runs and currentProgress keeps its 0.
                // A missing key also yields 0 through the out parameter.
                progress?.TryGetValue(def.achievementId, out currentProgress);

                bool isClaimed = claimed != null && claimed.Contains(def.achievementId);
                // A claimed achievement always counts as completed, whatever its stored progress.
                // Saved progress that already reaches the target also restores as completed.
                bool isCompleted = isClaimed || IsConditionMet(def, currentProgress);

                // 可見性：有 prerequisite → 看前置是否已領取；無 → 永遠可見
                bool isVisible = !def.HasPrerequisite
                    || (claimed != null && claimed.Contains(def.prerequisiteId));

                // The status is keyed by achievement id, so a later definition with the same id
                // overwrites the earlier entry.
                _statusCache[def.achievementId] = new AchievementStatus
                {
                    Def = def,
                    CurrentProgress = currentProgress,
                    IsCompleted = isCompleted,
                    IsClaimed = isClaimed,
                    IsVisible = isVisible,
                };
            }
        }

        // ════════════════════════════════════════════
        //  Event Handlers — 供遊戲系統呼叫
        // ════════════════════════════════════════════

        /// <summary>
        /// 戰鬥勝利時呼叫。
        /// 以總值更新勝場計數器（WinCount, PvpWinCount, WinStreak），遞增 PerfectWin，並判定 FastWin。
        /// </summary>
        public void OnBattleWon(int turnCount, bool isPvp, int damageTaken)
        {
            if (!_initialized) return;

            // StatsData is read after the caller has recorded this win. For example, PvpWins 3 and
            // PveWins 7 set WinCount progress to 10.
            UserStatsData stats = UserDataManager.Instance?.StatsData;
            
            // 一致性成就：用總值設定（非增量），因為 StatsData 已經是權威來源
            if (stats != null)
            {
                int totalWins = stats.PvpWins + stats.PveWins;
                SetProgress(AchievementCondition.WinCount, totalWins);
            }

            // PvP 勝場
            if (isPvp && stats != null)
            {
                // PvP win totals are only refreshed on a PvP victory. A PvE win leaves them at the
                // last value pushed.
                SetProgress(AchievementCondition.PvpWinCount, stats.PvpWins);
            }

            // 最高連勝
            if (stats != null && stats.BestWinStreak > 0)
            {
                // The best streak ever reached is used rather than the current one, so a later
                // loss never lowers streak progress.
                SetProgress(AchievementCondition.WinStreak, stats.BestWinStreak);
            }

            // 無傷勝利
            if (damageTaken == 0)
            {
                // PerfectWin is a counter kept here, with one added per win that took exactly zero
                // damage.
                IncrementProgress(AchievementCondition.PerfectWin, 1);
            }

            // 速攻勝利（每個 threshold 獨立判定）
            CheckFastWin(turnCount);

            // Every handler ends here, so the save is postponed until two seconds pass with no
            // further events.
            ScheduleSync();
        }

        /// <summary>
        /// 關卡通關時呼叫。
        /// </summary>
        public void OnStageClear(string stageId, int stars)
        {
            if (!_initialized) return;

            // 單關卡成就
            CheckStageAchievements(AchievementCondition.ClearStage, stageId);

            // 提取 chapterId（stageId 格式: "1_01" → chapterId = "1"）
            string chapterId = ExtractChapterId(stageId);

            // 章節通關成就
            CampaignManager campaign = CampaignManager.Instance;
            // ClearChapter is only evaluated when the campaign reports the whole chapter as
            // cleared, not on every stage of it.
            if (campaign != null && campaign.IsChapterCleared(chapterId))
            {
                CheckStageAchievements(AchievementCondition.ClearChapter, chapterId);
            }

            // 主線通關（CampaignCompleted flag）
            UserProfileData profile = UserDataManager.Instance?.Profile;
            if (profile != null && profile.CampaignCompleted)
            {
                // The campaign flag is read from the profile, so ClearCampaign completes on
                // whichever stage clear comes first after the flag is set.
                CompleteFlagAchievements(AchievementCondition.ClearCampaign);
            }

            // 章節星星總數（per-chapter 追蹤）
            if (campaign != null)
            {
                int chStars = campaign.GetChapterStars(chapterId);
                // ChapterStars definitions store the chapter id in targetStageId. Only the
                // definitions for this stage's chapter are updated.
                SetProgressForTarget(AchievementCondition.ChapterStars, chapterId, chStars);
            }

            // 總星星
            if (campaign != null)
            {
                // The campaign-wide star total is a single absolute value shared by all TotalStars
                // definitions.
                int totalStars = campaign.GetTotalStars();
                SetProgress(AchievementCondition.TotalStars, totalStars);
            }

            ScheduleSync();
        }

        /// <summary>
        /// 卡牌收集變更時呼叫。
        /// </summary>
        public void OnCardCollectionChanged(int totalCards, int legendaryCount)
        {
            if (!_initialized) return;

            // Both totals are absolute counts, so the caller passes the current collection size,
            // not the number of cards just gained.
            SetProgress(AchievementCondition.CollectCards, totalCards);
            SetProgress(AchievementCondition.CollectLegendary, legendaryCount);

            ScheduleSync();
        }

        /// <summary>
        /// Rating 變更時呼叫。
        /// </summary>
        public void OnRatingChanged(int newRating)
        {
            if (!_initialized) return;

            SetProgress(AchievementCondition.ReachRating, newRating);

            ScheduleSync();
        }

        /// <summary>
        /// 卡組編輯儲存時呼叫。
        /// </summary>
        public void OnDeckEdited()
        {
            if (!_initialized) return;
            // Every deck save adds one, with no check on what changed in the deck.
            IncrementProgress(AchievementCondition.BuildDeck, 1);
            ScheduleSync();
        }

        /// <summary>
        /// 卡牌製作時呼叫。
        /// </summary>
        public void OnCardCrafted()
        {
            if (!_initialized) return;
            IncrementProgress(AchievementCondition.CraftCard, 1);
            ScheduleSync();
        }

        // ════════════════════════════════════════════
        //  Progress Logic
        // ════════════════════════════════════════════

        /// <summary>增量進度（計數器）。delta 可正可負。</summary>
        private void IncrementProgress(AchievementCondition condition, int delta)
        {
            if (!_conditionIndex.TryGetValue(condition, out List<AchievementDef> defs))
                return;

            foreach (AchievementDef def in defs)
            {
                if (!_statusCache.TryGetValue(def.achievementId, out AchievementStatus status))
                    continue;

                // Completed achievements keep their value, so their progress never runs past the
                // point where they finished.
                if (status.IsCompleted) continue; // 已完成的不再累加

                // A negative delta lowers progress. Completion is only checked upward, so it never
                // undoes a completion.
                status.CurrentProgress += delta;
                OnProgressChanged?.Invoke(def.achievementId, status.CurrentProgress);
                CheckCompletion(def.achievementId, status);
            }

            // Marked dirty whenever the condition has any definitions, even if every one of them
            // was skipped.
            _dirty = true;
        }

        /// <summary>絕對值設定進度（權威來源的當前值，如勝場/Rating/收集數）。</summary>
        private void SetProgress(AchievementCondition condition, int value)
        {
            if (!_conditionIndex.TryGetValue(condition, out List<AchievementDef> defs))
                return;

            foreach (AchievementDef def in defs)
            {
                if (!_statusCache.TryGetValue(def.achievementId, out AchievementStatus status))
                    continue;

                if (status.IsCompleted) continue;
                // Absolute values can only raise progress. For example, progress 5 stays 5 when
                // value 4 arrives, and moves to 6 when value 6 arrives.
                if (value <= status.CurrentProgress) continue; // 絕不倒退

                status.CurrentProgress = value;
                OnProgressChanged?.Invoke(def.achievementId, status.CurrentProgress);
                CheckCompletion(def.achievementId, status);
            }

            _dirty = true;
        }

        /// <summary>絕對值設定進度 + targetId 匹配（如 ChapterStars 需要匹配章節 ID）。</summary>
        private void SetProgressForTarget(AchievementCondition condition, string targetId, int value)
        {
            if (!_conditionIndex.TryGetValue(condition, out List<AchievementDef> defs))
                return;

            foreach (AchievementDef def in defs)
            {
                // Plain string equality, so the ids must match exactly, including case and any
                // leading zeros.
                if (def.targetStageId != targetId) continue; // targetId 不匹配

                if (!_statusCache.TryGetValue(def.achievementId, out AchievementStatus status))
                    continue;

                if (status.IsCompleted) continue;
                if (value <= status.CurrentProgress) continue;

                status.CurrentProgress = value;
                OnProgressChanged?.Invoke(def.achievementId, status.CurrentProgress);
                CheckCompletion(def.achievementId, status);
            }

            _dirty = true;
        }

        /// <summary>單關卡成就：無 targetValue，targetStageId 匹配 → 直接 IsCompleted。</summary>
        private void CheckStageAchievements(AchievementCondition condition, string targetId)
        {
            if (!_conditionIndex.TryGetValue(condition, out List<AchievementDef> defs))
                return;

            foreach (AchievementDef def in defs)
            {
                // The stage or chapter id must equal targetStageId exactly. A match completes the
                // achievement outright with no count.
                if (def.targetStageId != targetId) continue;

                if (!_statusCache.TryGetValue(def.achievementId, out AchievementStatus status))
                    continue;

                if (status.IsCompleted) continue;

                // Progress is forced to 1 so the flag check in IsConditionMet agrees with this
                // status after a restore.
                status.CurrentProgress = 1;
                status.IsCompleted = true;
                OnProgressChanged?.Invoke(def.achievementId, 1);
                OnAchievementCompleted?.Invoke(def.achievementId, def);
                Debug.Log($"[Achievement] Completed: {def.achievementId} ({condition}: {targetId})");

                UpdateSuccessorVisibility(def.achievementId);
            }

            _dirty = true;
        }

        /// <summary>Flag 型直接完成（ClearCampaign）。</summary>
        private void CompleteFlagAchievements(AchievementCondition condition)
        {
            if (!_conditionIndex.TryGetValue(condition, out List<AchievementDef> defs))
                return;

            foreach (AchievementDef def in defs)
            {
                if (!_statusCache.TryGetValue(def.achievementId, out AchievementStatus status))
                    continue;

                if (status.IsCompleted) continue;

                status.CurrentProgress = 1;
                status.IsCompleted = true;
                OnProgressChanged?.Invoke(def.achievementId, 1);
                OnAchievementCompleted?.Invoke(def.achievementId, def);
                Debug.Log($"[Achievement] Completed: {def.achievementId} ({condition})");

                UpdateSuccessorVisibility(def.achievementId);
            }

            _dirty = true;
        }

        /// <summary>速攻勝利：每個 threshold 獨立判定。</summary>
        private void CheckFastWin(int turnCount)
        {
            if (!_conditionIndex.TryGetValue(AchievementCondition.FastWin, out List<AchievementDef> defs))
                return;

            foreach (AchievementDef def in defs)
            {
                if (!_statusCache.TryGetValue(def.achievementId, out AchievementStatus status))
                    continue;

                if (status.IsCompleted) continue;
                // Each threshold is checked separately. A 5-turn win completes both a 5-turn and
                // an 8-turn definition but skips a 3-turn one, which stays open for a later win.
                if (turnCount > def.targetValue) continue; // 回合數超過閾值

                status.CurrentProgress = 1;
                status.IsCompleted = true;
                OnProgressChanged?.Invoke(def.achievementId, 1);
                OnAchievementCompleted?.Invoke(def.achievementId, def);
                Debug.Log($"[Achievement] FastWin: {def.achievementId} (turns={turnCount} ≤ {def.targetValue})");

                UpdateSuccessorVisibility(def.achievementId);
            }

            _dirty = true;
        }

        private void CheckCompletion(string achievementId, AchievementStatus status)
        {
            // This guard makes repeat calls harmless, so the completion event fires at most once
            // per achievement per session.
            if (status.IsCompleted) return;

            if (IsConditionMet(status.Def, status.CurrentProgress))
            {
                status.IsCompleted = true;
                OnAchievementCompleted?.Invoke(achievementId, status.Def);
                Debug.Log($"[Achievement] Completed: {achievementId} " +
                          $"({status.CurrentProgress}/{status.Def.targetValue})");

                UpdateSuccessorVisibility(achievementId);
            }
        }

        private bool IsConditionMet(AchievementDef def, int currentProgress)
        {
            if (def == null) return false;
            // Flag definitions count as met at any progress of 1 or more. Progress-based ones
            // compare against targetValue, e.g. 10 of 10 is met.
            if (!def.IsProgressBased)
                return currentProgress >= 1; // flag 型
            return currentProgress >= def.targetValue;
        }

        /// <summary>當前成就完成時，檢查是否有後續成就需要設為可見。</summary>
        private void UpdateSuccessorVisibility(string completedId)
        {
            // The successor is found through the config. Here it becomes visible as soon as this
            // achievement completes, whereas RestoreFromProfile requires the prerequisite to have
            // been claimed.
            AchievementDef successor = config.GetSuccessor(completedId);
            if (successor == null) return;

            if (_statusCache.TryGetValue(successor.achievementId, out AchievementStatus status))
            {
                // Only visibility changes here. The successor's own progress and completion are
                // left as they are.
                status.IsVisible = true;
            }
        }

        // ════════════════════════════════════════════
        //  Claim Reward
        // ════════════════════════════════════════════

        /// <summary>
        /// 領取成就獎勵。
        /// 流程：驗證可領取 → 呼叫 RewardService.GrantRewardsAsync → 標記已領取 → 同步
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ClaimReward(string achievementId)
        {
            if (!_statusCache.TryGetValue(achievementId, out AchievementStatus status))
            {
                Debug.LogWarning($"[Achievement] ClaimReward: unknown ID '{achievementId}'");
                return false;
            }

            // The in-flight set rejects a second claim for the same id while the first is still
            // awaiting its grant.
            if (!status.CanClaim || _claimsInFlight.Contains(achievementId))
            {
                Debug.LogWarning($"[Achievement] ClaimReward: cannot claim '{achievementId}' " +
                                 $"(completed={status.IsCompleted}, claimed={status.IsClaimed})");
                return false;
            }

            // 發放獎勵（統一走 RewardService）
            RewardEntry[] rewards = status.Def.rewards;
            // Added before the await, so a re-entrant call from a UI event during the grant sees
            // it.
            _claimsInFlight.Add(achievementId);
            try
            {
                // An achievement with no rewards skips the grant and goes straight to being marked
                // claimed.
                if (rewards != null && rewards.Length > 0)
                {
                    var result = await RewardService.GrantRewardsAsync(rewards,
                        $"Achievement:{achievementId}");
                    if (!result.Success)
                    {
                        Debug.LogError($"[Achievement] RewardService grant failed for '{achievementId}'");
                        // A failed grant returns before IsClaimed is set, so the achievement can
                        // be claimed again later.
                        return false;
                    }
                }
            }
            finally
            {
                // Runs on success, on failure and when the grant throws, so an id is never left
                // locked. An exception still propagates to the caller.
                _claimsInFlight.Remove(achievementId);
            }

            // 標記已領取
            status.IsClaimed = true;

            // The runtime status and the profile list are both updated, because RestoreFromProfile
            // rebuilds claimed state only from the list. The Contains check keeps the list free of
            // duplicates.
            UserProfileData profile = UserDataManager.Instance?.Profile;
            if (profile != null)
            {
                if (profile.ClaimedAchievements == null)
                    profile.ClaimedAchievements = new List<string>();
                if (!profile.ClaimedAchievements.Contains(achievementId))
                    profile.ClaimedAchievements.Add(achievementId);
            }

            OnRewardClaimed?.Invoke(achievementId);
            Debug.Log($"[Achievement] Claimed: {achievementId} ({rewards?.Length ?? 0} rewards)");

            // Claims are saved immediately rather than through the two-second delay, and the
            // method only returns true after the save attempt has finished.
            await SyncToFirebase();
            return true;
        }

        // ════════════════════════════════════════════
        //  Query API (UI 層用)
        // ════════════════════════════════════════════

        /// <summary>回傳可見成就中已完成但未領取的數量（UI 紅點用）。</summary>
        public int GetUnclaimedCount()
        {
            int count = 0;
            foreach (var kvp in _statusCache)
            {
                // Hidden achievements are left out, so a completed successor whose predecessor is
                // unclaimed does not count toward the badge.
                if (kvp.Value.CanClaim && kvp.Value.IsVisible)
                    count++;
            }
            return count;
        }

        /// <summary>回傳已完成的數量（含已領取）。</summary>
        public int GetCompletedCount()
        {
            int count = 0;
            foreach (var kvp in _statusCache)
            {
                if (kvp.Value.IsCompleted) count++;
            }
            return count;
        }

        /// <summary>回傳所有可見成就狀態，可選分類篩選。</summary>
        public List<AchievementStatus> GetAll(AchievementCategory? filter = null)
        {
            var result = new List<AchievementStatus>();
            // Walks the config rather than the dictionary, so the results keep the config's order.
            foreach (AchievementDef def in config.Achievements)
            {
                if (def == null) continue;
                if (filter.HasValue && def.category != filter.Value) continue;
                if (!_statusCache.TryGetValue(def.achievementId, out AchievementStatus status)) continue;
                if (!status.IsVisible) continue;
                result.Add(status);
            }
            return result;
        }

        /// <summary>回傳單個成就狀態。</summary>
        public AchievementStatus GetStatus(string achievementId)
        {
            // For an unknown id, TryGetValue leaves status at its default value, which is what the
            // caller receives.
            _statusCache.TryGetValue(achievementId, out AchievementStatus status);
            return status;
        }

        /// <summary>成就是否已達成（含已領取）。</summary>
        public bool IsCompleted(string achievementId)
        {
            return _statusCache.TryGetValue(achievementId, out AchievementStatus status) && status.IsCompleted;
        }

        /// <summary>成就是否可領取。</summary>
        public bool CanClaim(string achievementId)
        {
            if (!_statusCache.TryGetValue(achievementId, out AchievementStatus status)) return false;
            return status.CanClaim;
        }

        // ════════════════════════════════════════════
        //  Firebase Sync
        // ════════════════════════════════════════════

        /// <summary>排程同步：標記 dirty，2 秒後實際推送 Firestore（批次合併）。</summary>
        private void ScheduleSync()
        {
            _dirty = true;
            // Each call pushes the deadline back by the full delay instead of keeping the earlier
            // one.
            _syncTimer = SyncDelay;
        }

        private void Update()
        {
            if (!_dirty) return;
            // Unscaled time keeps the countdown running while Time.timeScale is zero, such as
            // during a pause.
            _syncTimer -= Time.unscaledDeltaTime;
            if (_syncTimer <= 0f)
            {
                // The flag is cleared before the save starts, so changes made while it runs set it
                // again and trigger one more save later. The task is discarded and its errors are
                // logged inside SyncToFirebase.
                _dirty = false;
                _ = SyncToFirebase();
            }
        }

        /// <summary>同步成就進度和已領取清單到 Firestore。</summary>
        private async System.Threading.Tasks.Task SyncToFirebase()
        {
            UserDataManager udm = UserDataManager.Instance;
            UserProfileData profile = udm?.Profile;
            if (profile == null) return;

            if (profile.AchievementProgress == null)
                profile.AchievementProgress = new Dictionary<string, int>();

            // 同步進度（只同步進度大於 0 的）
            foreach (var kvp in _statusCache)
            {
                AchievementStatus status = kvp.Value;
                // Zero progress is not written, and existing keys are only overwritten, never
                // removed, so the profile map only gains entries.
                if (status.CurrentProgress > 0)
                {
                    profile.AchievementProgress[kvp.Key] = status.CurrentProgress;
                }
            }

            try
            {
                // Errors from the save are logged and swallowed, so neither Update nor ClaimReward
                // sees the failure.
                await udm.SaveProfileAsync();
            }
            catch (Exception e)
            {
                Debug.LogError($"[Achievement] SyncToFirebase error: {e.Message}");
            }
        }

        // ════════════════════════════════════════════
        //  Utility
        // ════════════════════════════════════════════

        /// <summary>
        /// 從 stageId 提取 chapterId。
        /// 約定：stageId 格式 "chapterId_stageSeq"（如 "1_01", "10101_01"）。
        /// 找到第一個底線，前段即為 chapterId。
        /// 若無底線，整個字串視為 chapterId。
        /// </summary>
        private static string ExtractChapterId(string stageId)
        {
            if (string.IsNullOrEmpty(stageId)) return "";
            int underscoreIdx = stageId.IndexOf('_');
            // The id must have an underscore after at least one character. "1_01" gives "1" and
            // "10101_01" gives "10101", while "_05" has its underscore at index 0 and comes back
            // whole.
            return underscoreIdx > 0 ? stageId.Substring(0, underscoreIdx) : stageId;
        }
    }
}
