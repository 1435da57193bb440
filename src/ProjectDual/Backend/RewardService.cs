/*
 * Applies a list of reward entries to the player data held by UserDataManager and reports what was
 * granted. Currency entries add to the profile and card entries add one copy each to the
 * collection. Afterwards the profile and the collection are each saved at most once, and only if
 * something in them changed. Per-kind totals are summed in a GrantResult, whose Success flag says
 * whether the whole pass, saves included, finished without an exception.
 */
using System.Threading.Tasks;
using UnityEngine;
using ProjectDual.Cards;

namespace ProjectDual.Backend
{
    public static class RewardService
    {
        /// <summary>
        /// Totals for one call; entries of the same kind add up, e.g. Gold 100 and Gold 50 give
        /// Gold = 150.
        /// </summary>
        public class GrantResult
        {
            public bool Success;
            public int Gold;
            public int Dust;
            public int Gems;
            public int Packs;
            public System.Collections.Generic.List<int> CardIds = new System.Collections.Generic.List<int>();
            /// <summary>
            /// Checks for positive totals, so entries summing to zero or less count as no currency
            /// reward even though the profile was changed.
            /// </summary>
            public bool HasCurrencyRewards => Gold > 0 || Dust > 0 || Gems > 0 || Packs > 0;
            public bool HasCardRewards => CardIds.Count > 0;
        }

        public static async Task<GrantResult> GrantRewardsAsync(RewardEntry[] rewards, string source = "")
        {
            var result = new GrantResult();
            // Nothing to grant counts as success, with all totals zero and no save.
            if (rewards == null || rewards.Length == 0) { result.Success = true; return result; }

            var ud = UserDataManager.Instance;
            if (ud?.Profile == null)
            {
                Debug.LogError($"[RewardService] UserDataManager/Profile null (source: {source})");
                result.Success = false;
                return result;
            }

            try
            {
                bool profileChanged = false;
                bool needCollectionSave = false;
                // Entries are applied to the in-memory profile and collection one by one; an
                // exception part way through leaves earlier entries applied and skips both saves.
                foreach (var e in rewards)
                {
                    switch (e.type)
                    {
                        case RewardType.Gold:  ud.Profile.Gold  += e.amount; result.Gold  += e.amount; profileChanged = true; break;
                        case RewardType.Dust:  ud.Profile.Dust  += e.amount; result.Dust  += e.amount; profileChanged = true; break;
                        case RewardType.Gems:  ud.Profile.Gems  += e.amount; result.Gems  += e.amount; profileChanged = true; break;
                        case RewardType.Pack:  ud.Profile.FreePacks += e.amount; result.Packs += e.amount; profileChanged = true; break;
                        case RewardType.Card:
                            // Skips cardId 0 or below, or a missing collection, without a log, and
                            // leaves CardIds unchanged; each valid entry adds exactly one copy
                            // whatever its amount.
                            if (e.cardId > 0 && ud.Collection != null)
                            {
                                ud.Collection.AddCard(e.cardId, 1);
                                result.CardIds.Add(e.cardId);
                                needCollectionSave = true;
                            }
                            break;
                        // ProfileIcon entries are only logged; types not listed fall through the
                        // switch and are ignored.
                        case RewardType.ProfileIcon:
                            Debug.Log($"[RewardService] ProfileIcon: id={e.cardId} (source: {source})");
                            break;
                    }
                }

                // The profile is saved before the collection; if that save throws, the collection
                // save is not attempted and Success is false.
                if (profileChanged) await ud.SaveProfileAsync();
                if (needCollectionSave) await ud.SaveCollectionAsync();

                result.Success = true;
                Debug.Log($"[RewardService] Granted (source: {source}): " +
                          $"G+{result.Gold} D+{result.Dust} Gem+{result.Gems} " +
                          $"Pack+{result.Packs} Cards:{result.CardIds.Count}");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[RewardService] Grant failed (source: {source}): {ex.Message}");
                result.Success = false;
            }
            return result;
        }
    }
}
