/*
 * Loads a user's in-game mail from Firestore, merges personal and global mail into one
 * newest-first list capped at 50, and turns each claim into a saved record plus granted rewards.
 * InitializeAsync must run first, because it stores the user id and database and sets the flag
 * that RefreshAsync checks. A refresh reads the user's claimed-global ids before the global mail,
 * so global entries already claimed come back marked Claimed. A claim writes the claim record,
 * asks RewardService to grant rewards, and tries to undo the record if granting throws;
 * ClaimAllAsync repeats that for each claimable mail and totals the successes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Firebase;
using Firebase.Extensions;
using Firebase.Firestore;
using ProjectDual.Cards;

namespace ProjectDual.Backend
{
    /// <summary>
    /// 인게임 우편 시스템 매니저
    ///
    /// [보상 수령]
    ///   - 개인 우편:   mail 문서의 claimed/read 필드 갱신 후 보상 지급
    ///   - 전체 우편:   claimedGlobalMail 문서 생성 후 보상 지급
    ///   - 일괄 수령:   수령 가능한 우편마다 단일 수령을 순서대로 수행
    ///   보상 지급은 RewardService에 위임한다.
    ///
    /// [저장 위치]
    ///   개인 우편:   /users/{uid}/mail/{mailId}
    ///   전체 우편:   /globalMail/{mailId}
    ///   수령 완료:   /users/{uid}/claimedGlobalMail/{mailId}
    /// </summary>
    public class MailManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton backing field, set by Awake, cleared by OnDestroy, and filled lazily by
        /// Instance from the scene.
        /// </summary>
        private static MailManager _instance;
        public static MailManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Used when Awake has not run yet or the registered instance was destroyed;
                    // the getter can still return null when the scene has no MailManager.
                    _instance = FindFirstObjectByType<MailManager>();
                }
                return _instance;
            }
        }

        [Header("Settings")]
        [SerializeField] private bool logStatus = true;

        /// <summary>
        /// Caps each Firestore query and the merged list alike.
        /// </summary>
        private const int MAX_MAIL_DISPLAY = 50;
        public const int DEFAULT_EXPIRY_DAYS = 30;
        public const int EXPIRY_WARNING_DAYS = 3;

        private FirebaseFirestore _db;
        private string _userId;
        /// <summary>
        /// The list UI reads through MailList; it is replaced on every successful merge, and the
        /// read and claim flags of its entries are changed in place.
        /// </summary>
        private List<MailData> _mailList = new List<MailData>();
        /// <summary>
        /// Holds document ids from the user's claimedGlobalMail collection; it is rebuilt at each
        /// refresh and updated after each global claim.
        /// </summary>
        private HashSet<string> _claimedGlobalIds = new HashSet<string>();
        private bool _initialized;
        /// <summary>
        /// Guards against overlapping refreshes.
        /// </summary>
        private bool _isLoading;

        // 이벤트
        public event Action<int> OnUnreadCountChanged;
        public event Action OnMailListUpdated;
        public event Action<MailData> OnRewardClaimed;
        /// <summary>
        /// Arguments are total gold, dust, gems and packs, in the same order as ClaimAllAsync's
        /// tuple.
        /// </summary>
        public event Action<int, int, int, int> OnBulkClaimCompleted;

        // Properties
        public IReadOnlyList<MailData> MailList => _mailList;
        /// <summary>
        /// Counts entries whose CanClaim is true; ClaimAllAsync selects mails by the same test.
        /// </summary>
        public int UnclaimedCount => _mailList.Count(m => m.CanClaim);
        public int UnreadCount => _mailList.Count(m => !m.Read && !m.IsExpired);
        public bool IsLoading => _isLoading;

        private void Awake()
        {
            // A second manager destroys its whole GameObject, so the first one stays the
            // singleton.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        private void OnDestroy()
        {
            // Clears the field only for the registered object, so a destroyed duplicate does not
            // unset the live instance.
            if (_instance == this) _instance = null;
        }

        // ==========================================
        // 초기화
        // ==========================================

        public async Task InitializeAsync(string userId, FirebaseFirestore db, UserDataManager udm)
        {
            _userId = userId;
            _db = db;
            // The flag is set before the first refresh, because RefreshAsync returns at once while
            // it is false.
            _initialized = true;

            if (logStatus) Debug.Log($"[Mail] Initialized for user: {userId}");

            await RefreshAsync();
        }

        /// <summary>
        /// Returns to the uninitialized state, so RefreshAsync does nothing until InitializeAsync
        /// runs again; listeners are told the list is empty with a count of zero.
        /// </summary>
        public void Clear()
        {
            _mailList.Clear();
            _claimedGlobalIds.Clear();
            _initialized = false;
            _userId = null;
            OnMailListUpdated?.Invoke();
            OnUnreadCountChanged?.Invoke(0);
        }

        // ==========================================
        // 우편 로드 (서버에서 가져오기)
        // ==========================================

        /// <summary>
        /// 개인 우편 + 전체 우편 로드 후 병합
        /// </summary>
        public async Task RefreshAsync()
        {
            // A call made during a running refresh returns at once without waiting for it, so that
            // caller may still see the old list.
            if (!_initialized || _isLoading) return;
            _isLoading = true;

            // The claimed-id set must be complete before LoadGlobalMailAsync reads it to mark
            // claimed mail, so it is awaited alone before the two parallel loads.
            try
            {
                // 1) 수령 완료된 전체 우편 ID 먼저 로드 (자가규칙 #1)
                await LoadClaimedGlobalIdsAsync();

                // 2) 병렬로 개인/전체 우편 로드
                var personalTask = LoadPersonalMailAsync();
                var globalTask = LoadGlobalMailAsync();
                // Both loaders catch their own errors and return lists that may be empty, so a
                // failed query shows up only as fewer mails, not as an exception here.
                await Task.WhenAll(personalTask, globalTask);

                // Reading Result after WhenAll does not block, because both tasks have finished.
                var personal = personalTask.Result;
                var global = globalTask.Result;

                // 3) 병합 후 날짜순 정렬
                MergeAndSort(personal, global);

                if (logStatus)
                    Debug.Log($"[Mail] Loaded: {personal.Count} personal + {global.Count} global = {_mailList.Count} total (claimed: {_claimedGlobalIds.Count})");
            }
            catch (Exception e)
            {
                Debug.LogError($"[Mail] Refresh failed: {e.Message}");
            }
            finally
            {
                // Runs on success and on failure alike: it clears the loading flag and notifies
                // listeners even when the list was not replaced.
                _isLoading = false;
                OnMailListUpdated?.Invoke();
                OnUnreadCountChanged?.Invoke(UnclaimedCount);
            }
        }

        /// <summary>개인 우편 로드</summary>
        private async Task<List<MailData>> LoadPersonalMailAsync()
        {
            var mails = new List<MailData>();
            try
            {
                // Reads only mail whose expiresAt is later than now, newest createdAt first, at
                // most 50 documents.
                var snapshot = await _db.Collection("users").Document(_userId)
                    .Collection("mail")
                    .WhereGreaterThan("expiresAt", Timestamp.GetCurrentTimestamp())
                    .OrderByDescending("createdAt")
                    .Limit(MAX_MAIL_DISPLAY)
                    .GetSnapshotAsync();

                foreach (var doc in snapshot.Documents)
                {
                    var mail = MailConverter.FromFirestore(doc, isGlobal: false);
                    // Documents the converter returns as null are skipped.
                    if (mail != null) mails.Add(mail);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Mail] LoadPersonal failed: {e.Message}");
            }
            return mails;
        }

        /// <summary>전체 우편 로드</summary>
        private async Task<List<MailData>> LoadGlobalMailAsync()
        {
            var mails = new List<MailData>();
            try
            {
                // Global mail must be active and unexpired, with the same ordering and cap.
                var snapshot = await _db.Collection("globalMail")
                    .WhereEqualTo("active", true)
                    .WhereGreaterThan("expiresAt", Timestamp.GetCurrentTimestamp())
                    .OrderByDescending("createdAt")
                    .Limit(MAX_MAIL_DISPLAY)
                    .GetSnapshotAsync();

                foreach (var doc in snapshot.Documents)
                {
                    var mail = MailConverter.FromFirestore(doc, isGlobal: true);
                    // The claimed state of global mail comes from the user's claimedGlobalMail
                    // collection, not from the shared document, so it is applied here from the id
                    // set.
                    if (mail != null)
                    {
                        // 수령 완료된 전체 우편 표시 (자가규칙 #1)
                        if (_claimedGlobalIds.Contains(mail.Id))
                            mail.Claimed = true;
                        mails.Add(mail);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Mail] LoadGlobal failed: {e.Message}");
            }
            return mails;
        }

        /// <summary>수령 완료된 전체 우편 ID 로드 (자가규칙 #1)</summary>
        private async Task LoadClaimedGlobalIdsAsync()
        {
            // The set is cleared before the read, so if the read fails no global mail is marked
            // claimed on this refresh; ClaimRewardAsync still checks the server record before
            // writing.
            _claimedGlobalIds.Clear();
            try
            {
                var snapshot = await _db.Collection("users").Document(_userId)
                    .Collection("claimedGlobalMail")
                    .GetSnapshotAsync();

                // Only the document ids are used; the claimedAt field is not read.
                foreach (var doc in snapshot.Documents)
                    _claimedGlobalIds.Add(doc.Id);
            }
            catch (Exception e)
            {
                Debug.LogError($"[Mail] LoadClaimedGlobal failed: {e.Message}");
            }
        }

        /// <summary>개인+전체 우편 병합 후 날짜순 정렬</summary>
        private void MergeAndSort(List<MailData> personal, List<MailData> global)
        {
            _mailList.Clear();
            _mailList.AddRange(personal);
            _mailList.AddRange(global);

            // 날짜 내림차순 정렬
            _mailList.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));

            // Comparing b to a sorts newest first, so the trim drops the oldest. Example: 50
            // personal and 30 global mails make 80 entries, and after sorting the 30 oldest are
            // removed, leaving 50.
            if (_mailList.Count > MAX_MAIL_DISPLAY)
                _mailList.RemoveRange(MAX_MAIL_DISPLAY, _mailList.Count - MAX_MAIL_DISPLAY);
        }

        // ==========================================
        // 읽음 처리
        // ==========================================

        /// <summary>우편 읽음 처리</summary>
        public async Task MarkAsReadAsync(string mailId)
        {
            // Works only on the loaded list; an id that is not there is ignored.
            var mail = _mailList.Find(m => m.Id == mailId);
            if (mail == null || mail.Read) return;

            // 로컬 먼저 업데이트
            mail.Read = true;

            // The local flag is set before the server write and stays set if that write fails.
            // Only personal mail is written, so a global mail's read state lasts only until the
            // next refresh.
            if (!mail.IsGlobal)
            {
                try
                {
                    await _db.Collection("users").Document(_userId)
                        .Collection("mail").Document(mailId)
                        .UpdateAsync("read", true);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Mail] MarkAsRead failed: {e.Message}");
                }
            }
            // 전체 우편 읽음은 로컬만 (선택 사항)

            OnUnreadCountChanged?.Invoke(UnclaimedCount);
        }

        // ==========================================
        // 보상 수령
        // ==========================================

        /// <summary>단일 우편 보상 수령 — 수령 상태 저장 후 보상 지급</summary>
        public async Task<bool> ClaimRewardAsync(string mailId)
        {
            // The not-found, already-claimed and expired checks return false locally, before any
            // server call.
            var mail = _mailList.Find(m => m.Id == mailId);
            if (mail == null)
            {
                Debug.LogWarning($"[Mail] Claim failed: mail not found ({mailId})");
                return false;
            }
            if (mail.Claimed)
            {
                Debug.LogWarning($"[Mail] Claim failed: already claimed ({mailId})");
                return false;
            }
            if (mail.IsExpired)
            {
                Debug.LogWarning($"[Mail] Claim failed: expired ({mailId})");
                return false;
            }

            try
            {
                // 전체 우편: 서버에 이미 수령 기록이 있는지 확인
                if (mail.IsGlobal)
                {
                    // The server record is read again, because the local set reflects only the
                    // last refresh. If the record exists, local state is synced, listeners are
                    // notified and false is returned with no reward.
                    var claimedSnapshot = await _db.Collection("users").Document(_userId)
                        .Collection("claimedGlobalMail").Document(mailId)
                        .GetSnapshotAsync();

                    if (claimedSnapshot.Exists)
                    {
                        mail.Claimed = true;
                        _claimedGlobalIds.Add(mailId);
                        if (logStatus) Debug.Log($"[Mail] Already claimed on server: {mailId}");
                        OnMailListUpdated?.Invoke();
                        OnUnreadCountChanged?.Invoke(UnclaimedCount);
                        return false;
                    }
                }

                // 수령 상태 저장
                if (mail.IsGlobal)
                {
                    // The claim document, with a server timestamp, is what marks the global mail
                    // as claimed for this user.
                    await _db.Collection("users").Document(_userId)
                        .Collection("claimedGlobalMail").Document(mailId)
                        .SetAsync(new Dictionary<string, object>
                        {
                            { "claimedAt", FieldValue.ServerTimestamp }
                        }, SetOptions.MergeAll);
                    _claimedGlobalIds.Add(mailId);
                }
                else
                {
                    // Sets claimed and read together in one update of the personal mail document.
                    await _db.Collection("users").Document(_userId)
                        .Collection("mail").Document(mailId)
                        .UpdateAsync(new Dictionary<string, object>
                        {
                            { "claimed", true },
                            { "read", true }
                        });
                }

                try
                {
                    // The claim is recorded before rewards are granted. If granting throws, the
                    // record is deleted for global mail, or claimed is reset to false for personal
                    // mail, and the exception is rethrown to the outer catch, which returns false.
                    // If a rollback write itself throws, that exception reaches the outer catch
                    // instead.
                    await GrantRewards(mail);
                }
                catch
                {
                    // 보상 지급 실패 시 수령 상태 되돌림
                    if (mail.IsGlobal)
                    {
                        await _db.Collection("users").Document(_userId)
                            .Collection("claimedGlobalMail").Document(mailId)
                            .DeleteAsync();
                        _claimedGlobalIds.Remove(mailId);
                    }
                    else
                    {
                        await _db.Collection("users").Document(_userId)
                            .Collection("mail").Document(mailId)
                            .UpdateAsync("claimed", false);
                    }
                    throw;
                }

                // Local flags change only after the grant succeeds, so a failed claim leaves the
                // mail claimable in the list.
                mail.Claimed = true;
                mail.Read = true;

                if (logStatus)
                    Debug.Log($"[Mail] ✅ Claimed: {mail.Title} (G:{mail.Gold} D:{mail.Dust} Gem:{mail.Gems} Pack:{mail.Packs})");

                OnRewardClaimed?.Invoke(mail);
                OnMailListUpdated?.Invoke();
                OnUnreadCountChanged?.Invoke(UnclaimedCount);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[Mail] Claim failed: {e.Message}");
                return false;
            }
        }

        /// <summary>일괄 수령 — 수령 가능한 우편을 하나씩 수령</summary>
        public async Task<(int gold, int dust, int gems, int packs)> ClaimAllAsync()
        {
            int totalGold = 0;
            int totalDust = 0;
            int totalGems = 0;
            int totalPacks = 0;

            // Copied to a list so the loop runs over a fixed set even if a refresh replaces
            // _mailList during the awaits.
            var claimable = _mailList.Where(m => m.CanClaim).ToList();
            if (claimable.Count == 0) return (0, 0, 0, 0);

            if (logStatus) Debug.Log($"[Mail] ClaimAll: {claimable.Count}건 일괄 수령 시작");

            foreach (var mail in claimable)
            {
                // Claims run one at a time. Totals add the mail's own fields only when the claim
                // returned true: with gold of 100, 0 and 50 where the second claim fails, gold
                // totals 150.
                if (await ClaimRewardAsync(mail.Id))
                {
                    totalGold += mail.Gold;
                    totalDust += mail.Dust;
                    totalGems += mail.Gems;
                    totalPacks += mail.Packs;
                }
            }

            if (logStatus)
                Debug.Log($"[Mail] ✅ ClaimAll 완료: G:{totalGold} D:{totalDust} Gem:{totalGems} Pack:{totalPacks}");

            // Raised even when every claim failed, in which case all totals are zero.
            OnBulkClaimCompleted?.Invoke(totalGold, totalDust, totalGems, totalPacks);
            return (totalGold, totalDust, totalGems, totalPacks);
        }

        /// <summary>RewardEntry 기반 보상 지급 — RewardService에 위임</summary>
        private async Task GrantRewards(MailData mail)
        {
            var entries = mail.GetRewardEntries();
            // A mail with no reward entries counts as granted without calling RewardService.
            if (entries.Length == 0) return;

            // The source tag carries the mail id. A failed result is turned into an exception, so
            // ClaimRewardAsync's inner catch rolls back the claim record.
            var result = await RewardService.GrantRewardsAsync(entries, $"Mail:{mail.Id}");
            if (!result.Success)
            {
                Debug.LogError($"[Mail] RewardService grant failed for mail: {mail.Id}");
                throw new Exception($"RewardService grant failed for mail: {mail.Id}");
            }
            else if (logStatus)
                Debug.Log($"[Mail] Rewards granted via RewardService: G+{result.Gold} D+{result.Dust} Gem+{result.Gems} Pack+{result.Packs}");
        }
    }
}
