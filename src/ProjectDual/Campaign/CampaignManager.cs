/*
 * Tracks single-player campaign progress for the user profile against a campaign config asset,
 * deriving unlocks, chapter clears, the current stage and progress figures from the profile's
 * per-stage best-star dictionary. StartStage checks that a stage is unlocked and pushes that
 * stage's AI and HP settings into MatchContext. After a win, RecordStageClear turns the turn count
 * into stars, keeps the best score, grants full or retry rewards, applies chapter unlocks and
 * campaign completion, saves once and then raises events. Star milestones are claimed against the
 * total star count and recorded in the profile's claimed list. Every change is made in memory on
 * the shared profile and persisted through UserDataManager.SaveProfileAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using ProjectDual.Cards;
using ProjectDual.Backend;
using ProjectDual.Net;

namespace ProjectDual.Campaign
{
  public class CampaignManager : MonoBehaviour
  {
    /// <summary>
    /// Cached singleton: set in Awake, cleared in OnDestroy, and found lazily by Instance if it is
    /// read first.
    /// </summary>
    private static CampaignManager _instance;

    [Header("Config")]
    [SerializeField] private CampaignConfigSO config;

    public static CampaignManager Instance
    {
      get
      {
        // Falls back to a scene search when read before Awake or after destruction, so the result
        // can still be null if no manager exists.
        if (_instance == null) _instance = FindObjectOfType<CampaignManager>();
        return _instance;
      }
    }

    public event Action<StageResult> OnStageClearRecorded;
    public event Action<UnlockType> OnContentUnlocked;
    public event Action<StarMilestone> OnMilestoneClaimed;

    public CampaignConfigSO Config => config;
    /// <summary>
    /// Looked up on each access; a missing manager or profile makes every query below report no
    /// progress and every write path bail out.
    /// </summary>
    private UserProfileData Profile => UserDataManager.Instance?.Profile;

    #region Unity Lifecycle

    private void Awake()
    {
      // A second copy, for example one from a reloaded scene, destroys itself so only the first
      // survives scene loads.
      if (_instance != null && _instance != this)
      {
        Destroy(gameObject);
        return;
      }
      _instance = this;

      // DontDestroyOnLoad only applies to root objects, so the object is detached from any parent
      // first.
      if (transform.parent != null) transform.SetParent(null);
      DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
      // Only the live instance clears the static, so destroying a duplicate leaves the surviving
      // one registered.
      if (_instance == this) _instance = null;
    }

    #endregion

    #region Stage Queries

    /// <summary>
    /// A stage is unlocked if it is FirstStageId, or if the stage before it in the same chapter has
    /// stars, or, for a chapter's first stage, if the last stage of the previous chapter has stars;
    /// e.g. stage index 2 of chapter 1 needs stars on index 1, and index 0 of chapter 1 needs stars
    /// on chapter 0's last stage. Ids not in the config return false.
    /// </summary>
    public bool IsStageUnlocked(string stageId)
    {
      if (config == null || Profile == null) return false;
      if (stageId == config.FirstStageId) return true;

      CampaignChapter[] chapters = config.Chapters;
      if (chapters == null) return false;

      for (int i = 0; i < chapters.Length; i++)
      {
        CampaignChapter ch = chapters[i];
        if (ch?.stages == null) continue;
        for (int j = 0; j < ch.stages.Length; j++)
        {
          if (ch.stages[j]?.stageId != stageId) continue;
          if (j > 0)
            return GetStageStars(ch.stages[j - 1].stageId) > 0;
          if (i > 0)
          {
            CampaignChapter prev = chapters[i - 1];
            if (prev?.stages != null && prev.stages.Length > 0)
            {
              CampaignStage[] ps = prev.stages;
              return GetStageStars(ps[ps.Length - 1].stageId) > 0;
            }
          }
          // Reached for the first stage of the first chapter, or when the previous chapter has no
          // stages, so either case counts as open.
          return true;
        }
      }
      return false;
    }

    public int GetStageStars(string stageId)
    {
      // A missing entry means zero stars, which every caller treats as not cleared.
      if (Profile?.CampaignStars == null) return 0;
      return Profile.CampaignStars.TryGetValue(stageId, out int s) ? s : 0;
    }

    public int GetChapterStars(string chapterId)
    {
      CampaignChapter ch = config?.GetChapter(chapterId);
      if (ch?.stages == null) return 0;
      int total = 0;
      for (int i = 0; i < ch.stages.Length; i++)
      {
        CampaignStage s = ch.stages[i];
        if (s != null) total += GetStageStars(s.stageId);
      }
      return total;
    }

    public int GetTotalStars()
    {
      if (config?.Chapters == null) return 0;
      int total = 0;
      for (int i = 0; i < config.Chapters.Length; i++)
      {
        CampaignChapter ch = config.Chapters[i];
        if (ch != null) total += GetChapterStars(ch.chapterId);
      }
      return total;
    }

    /// <summary>
    /// Returns the first stage in config order with zero stars; null means every stage has at least
    /// one star, which RecordStageClear uses as the campaign-complete test. With no chapter list it
    /// falls back to FirstStageId.
    /// </summary>
    public string GetCurrentStageId()
    {
      if (config?.Chapters == null) return config?.FirstStageId;
      for (int ci = 0; ci < config.Chapters.Length; ci++)
      {
        CampaignChapter ch = config.Chapters[ci];
        if (ch?.stages == null) continue;
        for (int si = 0; si < ch.stages.Length; si++)
        {
          CampaignStage s = ch.stages[si];
          if (s != null && GetStageStars(s.stageId) == 0)
            return s.stageId;
        }
      }
      return null;
    }

    /// <summary>
    /// An unknown or empty chapter is never cleared; null stage slots are skipped rather than
    /// blocking the clear.
    /// </summary>
    public bool IsChapterCleared(string chapterId)
    {
      CampaignChapter ch = config?.GetChapter(chapterId);
      if (ch?.stages == null || ch.stages.Length == 0) return false;
      for (int i = 0; i < ch.stages.Length; i++)
      {
        if (ch.stages[i] == null) continue;
        if (GetStageStars(ch.stages[i].stageId) == 0) return false;
      }
      return true;
    }

    public CampaignStage GetStageConfig(string stageId) => config?.GetStage(stageId);

    #endregion

    #region Unlock Queries

    /// <summary>
    /// These flags are only set by ApplyUnlock and the completion check in RecordStageClear;
    /// without a profile they all read false.
    /// </summary>
    public bool IsShopUnlocked => Profile?.ShopUnlocked ?? false;
    public bool IsPvpUnlocked => Profile?.PvpUnlocked ?? false;
    public bool IsFreePveUnlocked => Profile?.FreePveUnlocked ?? false;
    public bool IsCampaignCompleted => Profile?.CampaignCompleted ?? false;

    #endregion

    #region Story Execution

    /// <summary>
    /// Only prepares MatchContext for the coming match and reports success; it returns false for a
    /// locked stage or one missing from the config.
    /// </summary>
    public bool StartStage(string stageId)
    {
      if (!IsStageUnlocked(stageId))
      {
        Debug.LogWarning($"[CampaignManager] Stage {stageId} is locked");
        return false;
      }

      CampaignStage stage = config?.GetStage(stageId);
      if (stage == null)
      {
        Debug.LogError($"[CampaignManager] Stage {stageId} not found in config");
        return false;
      }

      string playerName = Profile?.DisplayName ?? "Player";
      int iconId = Profile?.ProfileIconId ?? 0;
      // The AI name field is treated as a localization key, and the raw key is shown when no
      // translation exists.
      string aiName = Loc.Has(stage.aiDisplayNameKey)
        ? Loc.Get(stage.aiDisplayNameKey)
        : stage.aiDisplayNameKey;

      // Speed mode is read from SpeedModeConfig at the moment the stage starts.
      MatchContext.SetCampaignContext(
        playerName, iconId, stageId, aiName,
        stage.aiSkillLevel, stage.aiStrategy,
        stage.aiNoMisplay, stage.aiNoEarlyEnd, seed: 0,
        playerBaseHp: stage.playerBaseHp, aiBaseHp: stage.aiBaseHp,
        speedMode: SpeedModeConfig.IsEnabled);

      Debug.Log($"[CampaignManager] StartStage: {stageId} " +
                $"skill={stage.aiSkillLevel:F1} strategy={stage.aiStrategy}");
      return true;
    }

    public async Task<StageResult> RecordStageClear(string stageId, int turnCount)
    {
      CampaignStage stage = config?.GetStage(stageId);
      if (stage == null)
      {
        Debug.LogError($"[CampaignManager] RecordStageClear: stage {stageId} not found");
        return null;
      }

      if (Profile == null)
      {
        Debug.LogError("[CampaignManager] RecordStageClear: Profile is null");
        return null;
      }

      // Stars come from the stage's own turn-count rule; e.g. with previous 1 and new 3 this is a
      // retry with a new best, while previous 2 and new 2 changes no stars and grants nothing.
      int stars = stage.CalculateStars(turnCount);
      int prevStars = GetStageStars(stageId);
      bool isFirstClear = prevStars == 0;
      bool isNewBest = stars > prevStars;

      Debug.Log($"[CampaignManager] Stage {stageId}: " +
                $"turns={turnCount} → ★{stars} (prev={prevStars}, " +
                $"new={isFirstClear}, best={isNewBest})");

      // 별 기록 갱신
      if (isNewBest)
      {
        if (Profile.CampaignStars == null)
          Profile.CampaignStars = new Dictionary<string, int>();
        Profile.CampaignStars[stageId] = stars;
      }

      // 보상 지급 (최초 클리어 = 전액, 재도전 = 할인)
      RewardEntry[] grantedRewards = null;
      // A first clear (no previous stars) pays the full configured rewards; a later improvement
      // pays only the reduced gold from CalculateRetryRewards.
      if (isFirstClear)
      {
        grantedRewards = stage.rewards;
      }
      else if (isNewBest)
      {
        grantedRewards = CalculateRetryRewards(stage.rewards);
      }

      // Rewards are granted before the unlock and save steps, each grant awaited in turn.
      if (grantedRewards is { Length: > 0 })
      {
        await GrantRewards(grantedRewards);
      }

      // 콘텐츠 해금 (챕터 마지막 스테이지 + 챕터 전 별 > 0)
      UnlockType unlocked = UnlockType.None;
      // Checked after the star update, so clearing the chapter's last stage can complete the
      // chapter; since nothing records an earlier unlock, any later clear of that last stage in a
      // cleared chapter sets the flags again and reports the unlock again.
      CampaignChapter chapter = config.GetChapterByStage(stageId);
      if (chapter != null &&
          chapter.unlockOnClear != UnlockType.None &&
          stageId == chapter.LastStageId &&
          IsChapterCleared(chapter.chapterId))
      {
        unlocked = chapter.unlockOnClear;
        ApplyUnlock(unlocked);
      }

      // 캠페인 완료 체크
      if (!Profile.CampaignCompleted && GetCurrentStageId() == null)
      {
        Profile.CampaignCompleted = true;
        Debug.Log("[CampaignManager] ★ Campaign completed!");
      }

      // One save covers the star update, unlock flags and completion flag made above.
      await SaveCampaignProgressAsync();

      var result = new StageResult
      {
        Stars = stars,
        PreviousStars = prevStars,
        Rewards = grantedRewards,
        Unlocked = unlocked,
        NextStageId = config.GetNextStageId(stageId),
        TurnCount = turnCount
      };

      Debug.Log($"[CampaignManager] {result}");
      // Events fire only after the save has been awaited, whatever its outcome.
      OnStageClearRecorded?.Invoke(result);

      if (unlocked != UnlockType.None)
        OnContentUnlocked?.Invoke(unlocked);

      return result;
    }

    /// <summary>
    /// Grants each entry in order; without a UserDataManager nothing is granted and only an error
    /// is logged. Card and ProfileIcon entries use cardId as their identifier, and a card amount of
    /// zero or less is granted as one copy.
    /// </summary>
    private async Task GrantRewards(RewardEntry[] rewards)
    {
      UserDataManager udm = UserDataManager.Instance;
      if (udm == null)
      {
        Debug.LogError("[CampaignManager] UserDataManager not available");
        return;
      }

      for (int i = 0; i < rewards.Length; i++)
      {
        RewardEntry r = rewards[i];
        switch (r.type)
        {
          case RewardType.Gold:
            await udm.AddGoldAsync(r.amount);
            Debug.Log($"[CampaignManager] Reward: +{r.amount} Gold");
            break;
          case RewardType.Dust:
            await udm.AddDustAsync(r.amount);
            Debug.Log($"[CampaignManager] Reward: +{r.amount} Dust");
            break;
          case RewardType.Gems:
            await udm.AddGemsAsync(r.amount);
            Debug.Log($"[CampaignManager] Reward: +{r.amount} Gems");
            break;
          case RewardType.Pack:
            await udm.AddFreePacksAsync(r.amount);
            Debug.Log($"[CampaignManager] Reward: +{r.amount} Pack(s)");
            break;
          case RewardType.Card:
            await udm.AddCardsAsync(r.cardId, r.amount > 0 ? r.amount : 1);
            Debug.Log($"[CampaignManager] Reward: Card #{r.cardId} ×{(r.amount > 0 ? r.amount : 1)}");
            break;
          case RewardType.ProfileIcon:
            await udm.SetProfileIconAsync(r.cardId);
            Debug.Log($"[CampaignManager] Reward: ProfileIcon #{r.cardId}");
            break;
          default:
            Debug.LogWarning($"[CampaignManager] Unknown reward type: {r.type}");
            break;
        }
      }
    }

    /// <summary>
    /// Only gold survives a retry: all gold entries are summed and scaled by RetryRewardPercent
    /// with integer division, floored at 1. E.g. 100 + 50 gold at 30% gives 150 * 30 / 100 = 45; 3
    /// gold at 10% gives 0, raised to 1. No gold yields null, so nothing is granted.
    /// </summary>
    private RewardEntry[] CalculateRetryRewards(RewardEntry[] baseRewards)
    {
      if (baseRewards == null) return null;
      int goldTotal = 0;
      for (int i = 0; i < baseRewards.Length; i++)
      {
        if (baseRewards[i].type == RewardType.Gold)
          goldTotal += baseRewards[i].amount;
      }
      if (goldTotal <= 0) return null;
      int retryGold = Mathf.Max(1, goldTotal * config.RetryRewardPercent / 100);
      return new[] { new RewardEntry { type = RewardType.Gold, amount = retryGold } };
    }

    /// <summary>
    /// Changes profile flags in memory only; the caller saves. The PVP unlock opens free PVE too,
    /// and other unlock types change nothing here.
    /// </summary>
    private void ApplyUnlock(UnlockType unlockType)
    {
      if (Profile == null) return;
      switch (unlockType)
      {
        case UnlockType.Shop:
          Profile.ShopUnlocked = true;
          Debug.Log("[CampaignManager] ★ Shop unlocked!");
          break;
        case UnlockType.Pvp:
          Profile.PvpUnlocked = true;
          Profile.FreePveUnlocked = true;
          Debug.Log("[CampaignManager] ★ PVP + Free PVE unlocked!");
          break;
      }
    }

    /// <summary>
    /// A failed save is only logged; callers continue as if it succeeded, and the in-memory profile
    /// keeps the changes.
    /// </summary>
    private async Task SaveCampaignProgressAsync()
    {
      UserDataManager udm = UserDataManager.Instance;
      if (udm == null) return;

      bool success = await udm.SaveProfileAsync();
      if (success)
        Debug.Log("[CampaignManager] Campaign progress saved to Firebase");
      else
        Debug.LogWarning("[CampaignManager] Failed to save campaign progress");
    }

    #endregion

    #region Milestones

    /// <summary>
    /// A milestone is identified by its requiredStars value, so two milestones with the same
    /// threshold share one claimed entry.
    /// </summary>
    public List<StarMilestone> GetClaimableMilestones()
    {
      var list = new List<StarMilestone>();
      if (config?.StarMilestones == null || Profile == null) return list;

      int totalStars = GetTotalStars();
      var claimed = Profile.ClaimedStarMilestones ?? new List<int>();

      foreach (StarMilestone ms in config.StarMilestones)
      {
        if (totalStars >= ms.requiredStars && !claimed.Contains(ms.requiredStars))
          list.Add(ms);
      }
      return list;
    }

    public bool CanClaimMilestone(int requiredStars)
    {
      if (Profile == null) return false;
      int totalStars = GetTotalStars();
      var claimed = Profile.ClaimedStarMilestones ?? new List<int>();
      return totalStars >= requiredStars && !claimed.Contains(requiredStars);
    }

    public bool IsMilestoneClaimed(int requiredStars)
    {
      // Comparing with true turns a missing profile or list into false.
      return Profile?.ClaimedStarMilestones?.Contains(requiredStars) == true;
    }

    public async Task<bool> ClaimMilestoneAsync(StarMilestone milestone)
    {
      if (Profile == null || milestone == null) return false;
      if (!CanClaimMilestone(milestone.requiredStars)) return false;

      // The claim is recorded before the rewards are granted, so a second call during the grant
      // finds it claimed; both happen before the save.
      if (Profile.ClaimedStarMilestones == null)
        Profile.ClaimedStarMilestones = new List<int>();
      Profile.ClaimedStarMilestones.Add(milestone.requiredStars);

      // Each milestone carries a single reward entry, granted through the same path as stage
      // rewards.
      await GrantRewards(new[] { milestone.reward });

      await SaveCampaignProgressAsync();

      Debug.Log($"[CampaignManager] ★ Milestone claimed: {milestone.requiredStars}★ → {milestone.reward}");
      OnMilestoneClaimed?.Invoke(milestone);
      return true;
    }

    /// <summary>
    /// The claimable list is taken once, then each milestone is claimed in turn and rechecked by
    /// ClaimMilestoneAsync; every claim does its own save.
    /// </summary>
    public async Task<List<StarMilestone>> ClaimAllAvailableMilestonesAsync()
    {
      var claimable = GetClaimableMilestones();
      var claimed = new List<StarMilestone>();

      foreach (StarMilestone ms in claimable)
      {
        if (await ClaimMilestoneAsync(ms))
          claimed.Add(ms);
      }
      return claimed;
    }

    #endregion

    #region Progress

    /// <summary>
    /// Fraction of the chapter's stages with stars, from 0 to 1; e.g. 2 of 5 stages gives 0.4. Null
    /// slots count in the denominator but never as cleared.
    /// </summary>
    public float GetChapterProgress(string chapterId)
    {
      CampaignChapter ch = config?.GetChapter(chapterId);
      if (ch?.stages == null || ch.stages.Length == 0) return 0f;
      int cleared = 0;
      for (int i = 0; i < ch.stages.Length; i++)
      {
        if (ch.stages[i] != null && GetStageStars(ch.stages[i].stageId) > 0) cleared++;
      }
      return (float)cleared / ch.stages.Length;
    }

    /// <summary>
    /// Divides by the config's TotalStageCount rather than by the stages walked here, and returns 0
    /// when that count is 0.
    /// </summary>
    public float GetOverallProgress()
    {
      int total = config?.TotalStageCount ?? 0;
      if (total == 0) return 0f;
      int cleared = 0;
      if (config?.Chapters != null)
      {
        for (int i = 0; i < config.Chapters.Length; i++)
        {
          CampaignChapter ch = config.Chapters[i];
          if (ch?.stages == null) continue;
          for (int j = 0; j < ch.stages.Length; j++)
          {
            if (ch.stages[j] != null && GetStageStars(ch.stages[j].stageId) > 0) cleared++;
          }
        }
      }
      return (float)cleared / total;
    }

    /// <summary>
    /// Assumes three stars per stage as the maximum.
    /// </summary>
    public int GetMaxStars() => (config?.TotalStageCount ?? 0) * 3;

    #endregion

    #region Debug

    /// <summary>
    /// ContextMenu lets this dump be run from the component's Inspector menu.
    /// </summary>
    [ContextMenu("Log Campaign State")]
    public void LogCampaignState()
    {
      Debug.Log("=== Campaign State ===");
      Debug.Log($"  Progress: {GetOverallProgress():P0}");
      Debug.Log($"  Stars: {GetTotalStars()}/{GetMaxStars()}");
      Debug.Log($"  Current: {GetCurrentStageId() ?? "COMPLETED"}");
      Debug.Log($"  Shop: {IsShopUnlocked}  PVP: {IsPvpUnlocked}  FreePVE: {IsFreePveUnlocked}");
      Debug.Log($"  Completed: {IsCampaignCompleted}");

      if (config?.Chapters != null)
      {
        for (int ci = 0; ci < config.Chapters.Length; ci++)
        {
          var ch = config.Chapters[ci];
          if (ch == null) continue;
          bool cleared = IsChapterCleared(ch.chapterId);
          Debug.Log($"  [{ch.chapterId}] ★{GetChapterStars(ch.chapterId)} " +
                    $"({GetChapterProgress(ch.chapterId):P0}) {(cleared ? "CLEAR" : "")}");
          if (ch.stages != null)
          {
            for (int si = 0; si < ch.stages.Length; si++)
            {
              var s = ch.stages[si];
              if (s == null) continue;
              int st = GetStageStars(s.stageId);
              bool lock_ = !IsStageUnlocked(s.stageId);
              // E.g. 2 stars prints two filled and one empty star; 0 stars prints dashes.
              string bar = st > 0 ? new string('★', st) + new string('☆', 3 - st) : "---";
              Debug.Log($"    {s.stageId}: {bar}{(lock_ ? " 🔒" : "")}");
            }
          }
        }
      }
    }

    #endregion
  }
}
