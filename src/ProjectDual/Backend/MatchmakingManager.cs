// ============================================================
// MatchmakingManager.cs
// 랭크 매치메이킹 시스템
// Firestore matchmaking_queue 컬렉션 활용 — 희소 유저 동시 대기 지원
// ============================================================

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Firebase.Firestore;
using UnityEngine;
using ProjectDual.Backend;
using ProjectDual.Net;
using ProjectDual.App;

namespace ProjectDual.Backend
{
    // 매칭 성공 시 Photon 세션 이름 + 상대 정보
    public struct MatchResult
    {
        /// <summary>
        /// True on both success paths; after ResetState the struct is default, so Success is false
        /// and the strings are null.
        /// </summary>
        public bool Success;
        public string SessionName;
        public string OpponentId;
        public string OpponentName;
        public int OpponentIconId;
        public int OpponentRating;
    }

    /// <summary>
    /// Normal flow is Idle → Registering → Waiting or Matching → Matched → Connecting; Cancelled
    /// and Failed end a search, and a failed claim in Matching goes back to the queue path.
    /// </summary>
    public enum MatchmakingState
    {
        Idle,           // 대기 중 아님
        Registering,    // 큐 등록 중
        Waiting,        // 상대 대기 중
        Matching,       // 매칭 수락 중 (트랜잭션 진행)
        Matched,        // 매칭 완료 — 세션 준비됨
        Connecting,     // Photon 접속 중
        Cancelled,      // 취소됨
        Failed          // 실패
    }

    /// <summary>
    /// Singleton MonoBehaviour that pairs two players through documents in the Firestore
    /// matchmaking_queue collection, each keyed by the user's ID. A player first searches for a
    /// waiting entry and claims it in a transaction; if none fits, it registers its own entry and
    /// listens for another player to claim it. While waiting, Update both enforces the timeout and
    /// re-runs the search at each expansion interval with a wider rating range.
    /// </summary>
    public class MatchmakingManager : MonoBehaviour
    {
        private static MatchmakingManager _instance;
        public static MatchmakingManager Instance
        {
            get
            {
                // Lazily finds an instance in the scene when none has registered itself through
                // Awake yet.
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<MatchmakingManager>();
                }
                return _instance;
            }
        }

        // ========================================
        // Inspector 설정
        // ========================================
        [Header("Settings")]
        [SerializeField] private bool logStatus = true;
        /// <summary>
        /// When this is 0 or less, Update skips the timeout check, so waiting never ends by itself.
        /// </summary>
        [Tooltip("매칭 대기 타임아웃 (초, 0=무제한)")]
        [SerializeField] private float matchTimeout = 120f;
        /// <summary>
        /// Picks which raw code, "TIMEOUT_AI" or "TIMEOUT", HandleTimeout passes to OnMatchError.
        /// </summary>
        [Tooltip("타임아웃 후 AI 대전 제안")]
        [SerializeField] private bool suggestAIOnTimeout = true;

        /// <summary>
        /// These four values go to EloRatingSystem.GetMatchRange together with the time waited.
        /// rangeExpansionInterval also sets how often Update re-searches, and 0 or less turns
        /// re-searching off.
        /// </summary>
        [Header("Rating Match Range")]
        [Tooltip("기본 매칭 범위 (±) — 베타: 소수 유저 대비 대폭 확대")]
        [SerializeField] private int baseMatchRange = 300;
        [Tooltip("범위 확장 간격 (초)")]
        [SerializeField] private float rangeExpansionInterval = 10f;
        [Tooltip("간격당 확장량")]
        [SerializeField] private int rangeExpansionAmount = 100;
        [Tooltip("최대 매칭 범위 — 베타: 사실상 전체 매칭")]
        [SerializeField] private int maxMatchRange = 2000;

        // ========================================
        // 상태
        // ========================================
        public MatchmakingState State { get; private set; } = MatchmakingState.Idle;
        public MatchResult Result { get; private set; }
        public float WaitStartTime { get; private set; }
        /// <summary>
        /// Uses real time, so timeScale does not slow it. It reads 0 outside Waiting, so the first
        /// search at start uses the base range.
        /// </summary>
        public float WaitElapsed => State == MatchmakingState.Waiting ? Time.realtimeSinceStartup - WaitStartTime : 0f;

        // ========================================
        // 이벤트
        // ========================================
        public event Action<MatchmakingState> OnStateChanged;
        /// <summary>
        /// On the claiming side the second argument is the opponent's display name; on the
        /// listening side it is the opponent's user ID.
        /// </summary>
        public event Action<string, string>   OnMatchFound;      // (sessionName, opponentName)
        /// <summary>
        /// Receives localized text from Loc.Get, except on timeout, where it gets a raw code.
        /// </summary>
        public event Action<string>           OnMatchError;       // 에러 메시지

        // ========================================
        // Firestore
        // ========================================
        private FirebaseFirestore _db;
        /// <summary>
        /// Holds at most one registration, because StartListening always stops the previous one
        /// first.
        /// </summary>
        private ListenerRegistration _listener;

        // matchmaking_queue 컬렉션 (일반 랭크)
        private const string COLLECTION_QUEUE = "matchmaking_queue";

        /// <summary>
        /// The search queries only "waiting" entries, and the transaction requires it of the
        /// opponent's entry, and of our own if it exists. "matched" is what the listener waits for.
        /// </summary>
        private const string STATUS_WAITING = "waiting";
        private const string STATUS_MATCHED = "matched";
        private const string STATUS_CANCELLED = "cancelled";

        // 자기 자신 엔트리 — Waiting 상태에서만 유효
        private string _myUserId;
        /// <summary>
        /// Copied from auth and profile at start before any await, so register, search and
        /// transaction all use the same identity.
        /// </summary>
        private string _myDisplayName;
        private int _myProfileIconId;
        private string _myDeckId;
        /// <summary>
        /// Makes the timeout fire once per session; it is reset in StartMatchmakingAsync.
        /// </summary>
        private bool _timeoutHandled = false;
        /// <summary>
        /// Set by CancelMatchmakingAsync and read by StartMatchmakingAsync after each await, so a
        /// cancel during Registering stops the rest of the start.
        /// </summary>
        private bool _cancelRequested = false;
        /// <summary>
        /// Count of re-searches done; the next one fires when WaitElapsed reaches (count + 1) ×
        /// interval, so with 10 s that is at 10, 20, 30 s and so on.
        /// </summary>
        private int _searchedIntervals = 0;

        /// <summary>
        /// Compared with the age of an entry's createdAt; an entry 200 s old is deleted during a
        /// search and skipped.
        /// </summary>
        private const double STALE_THRESHOLD_SECONDS = 180.0; // 3분 초과 → 만료

        // ========================================
        // Unity Lifecycle
        // ========================================
        void Awake()
        {
            // A second instance removes its own GameObject, so Instance keeps pointing at the
            // first.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        void OnDestroy()
        {
            // Stops the snapshot callback before the entry is deleted; the delete is started but
            // not awaited.
            StopListening();
            if (State == MatchmakingState.Waiting)
            {
                // 앱 종료/씬 전환 시 큐에서 자동 제거
                CleanupMyEntryAsync();
            }
        }

        void OnApplicationPause(bool paused)
        {
            // Only a waiting search is cancelled on pause; in Matching or Matched state the entry
            // is left alone.
            if (paused && State == MatchmakingState.Waiting)
            {
                Log("App paused → cancel matchmaking");
                CancelMatchmakingAsync();
            }
        }

        void Update()
        {
            // With matchTimeout 120, the frame where WaitElapsed first reaches 120 sets the flag
            // and starts HandleTimeout once.
            if (State == MatchmakingState.Waiting && matchTimeout > 0f && !_timeoutHandled)
            {
                float elapsed = WaitElapsed;
                if (elapsed >= matchTimeout)
                {
                    _timeoutHandled = true;
                    HandleTimeout();
                }
            }

            // While waiting, the search runs again at each expansion interval, with the range
            // widened by the time waited.
            if (State == MatchmakingState.Waiting && rangeExpansionInterval > 0f
                && WaitElapsed >= (_searchedIntervals + 1) * rangeExpansionInterval)
            {
                _searchedIntervals++;
                SearchWhileWaitingAsync();
            }
        }

        /// <summary>
        /// 대기 중 재검색 — 범위 안에 들어온 대기 상대와 매칭
        /// </summary>
        private async void SearchWhileWaitingAsync()
        {
            // Being async void, it catches its own exceptions, since nothing awaits it.
            try
            {
                var opponentId = await FindWaitingOpponentAsync();
                // A match by the other side or a cancel may have come in during the search.
                if (State != MatchmakingState.Waiting || string.IsNullOrEmpty(opponentId)) return;

                Log($"Found waiting opponent: {opponentId}");
                // Moving to Matching makes the listener ignore a matched status on our entry while
                // our own claim runs.
                SetState(MatchmakingState.Matching);
                if (await TryMatchWithAsync(opponentId))
                {
                    StopListening();
                    return;
                }
                // The listener ignored our entry while Matching; started again, its first snapshot
                // picks up a match that the other side made meanwhile.
                SetState(MatchmakingState.Waiting);
                StartListening();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Matchmaking] Search while waiting: {e.Message}");
            }
        }

        /// <summary>
        /// 매칭 대기 타임아웃 처리 — 큐 정리 후 실패 처리
        /// </summary>
        private async void HandleTimeout()
        {
            // The listener is stopped before the entry is deleted, so no late match is accepted
            // after the timeout.
            Log($"Matchmaking timeout ({matchTimeout}s)");
            StopListening();
            try
            {
                await CleanupMyEntryAsync();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Matchmaking] Timeout cleanup: {e.Message}");
            }
            // Failed is set even when cleanup threw, because CleanupMyEntryAsync logs its own
            // errors.
            SetState(MatchmakingState.Failed);
            OnMatchError?.Invoke(suggestAIOnTimeout ? "TIMEOUT_AI" : "TIMEOUT");
        }

        // ========================================
        // 핵심 API
        // ========================================

        /// <summary>
        /// 랭크 매치메이킹 시작
        /// 1. 큐에서 대기 중인 상대 검색
        /// 2. 있으면 → 트랜잭션으로 매칭
        /// 3. 없으면 → 큐 등록 + 대기
        /// </summary>
        public async Task<bool> StartMatchmakingAsync(string deckId = null)
        {
            // A second start during a search returns false without changing state or raising an
            // error.
            if (State == MatchmakingState.Waiting || State == MatchmakingState.Matching)
            {
                Log("Already in matchmaking");
                return false;
            }

            // The database handle is fetched again on each start and reused by every queue call.
            _db = FirebaseFirestore.DefaultInstance;
            if (_db == null)
            {
                Log("Firestore not available");
                SetState(MatchmakingState.Failed);
                OnMatchError?.Invoke(Loc.Get("match.error.server_fail"));
                return false;
            }

            var auth = AuthManager.Instance;
            if (auth == null || !auth.IsSignedIn)
            {
                Log("Not signed in");
                SetState(MatchmakingState.Failed);
                OnMatchError?.Invoke(Loc.Get("match.error.login_required"));
                return false;
            }

            _myUserId = auth.UserId;
            _myDisplayName = auth.DisplayName;
            _myProfileIconId = UserDataManager.Instance?.GetProfileIconId() ?? 0;
            // Falls back from the argument to the profile's selected deck, then to an empty
            // string.
            _myDeckId = deckId ?? UserDataManager.Instance?.Profile?.SelectedDeckId ?? "";
            _timeoutHandled = false;
            _cancelRequested = false;
            _searchedIntervals = 0;

            // Registering is one of the two states in which CancelMatchmakingAsync acts.
            SetState(MatchmakingState.Registering);

            // Our entry is deleted first. At this point the transaction's own-status check passes
            // because our document does not exist, and transaction.Set creates it already matched.
            try
            {
                // 1. 자기 이전 엔트리 정리
                await CleanupMyEntryAsync();

                // 2. 대기 중인 상대 검색
                var opponentId = await FindWaitingOpponentAsync();
                // A cancelled start is not a failure: the cancel handler reports it.
                if (_cancelRequested) return true;

                // A null or empty ID means no opponent in range, so the code goes straight to
                // registering.
                if (!string.IsNullOrEmpty(opponentId))
                {
                    // 3a. 상대 있음 → 매칭 시도
                    Log($"Found waiting opponent: {opponentId}");
                    SetState(MatchmakingState.Matching);

                    var matched = await TryMatchWithAsync(opponentId);
                    // On success, Result, state and OnMatchFound have all been set inside
                    // TryMatchWithAsync.
                    if (matched)
                    {
                        // TryMatchWithAsync 내에서 Matched 상태 + 이벤트 발행 완료
                        return true;
                    }
                    else
                    {
                        // A lost claim, for example because the opponent was taken first, is not
                        // an error; the player queues instead.
                        Log("Match transaction failed, falling back to queue");
                        // 매칭 실패 시 큐 등록으로 떨어짐
                    }
                }

                // 3b. 상대 없음 → 큐 등록 + 대기
                await RegisterToQueueAsync();
                // A cancel during the write may have deleted the entry before the write landed, so
                // it is deleted again here.
                if (_cancelRequested)
                {
                    await CleanupMyEntryAsync();
                    // If the cancel handler already set Cancelled, SetState makes this a no-op and
                    // raises no second event.
                    SetState(MatchmakingState.Cancelled);
                    return true;
                }
                // The first snapshot shows our own waiting entry, which the listener ignores.
                StartListening();

                // The wait clock starts only after registration, so the timeout and range growth
                // do not count the start-up calls.
                WaitStartTime = Time.realtimeSinceStartup;
                SetState(MatchmakingState.Waiting);
                Log("Registered to queue, waiting for opponent...");
                return true;
            }
            catch (Exception e)
            {
                // Only exceptions from cleanup, search or register reach here, since
                // TryMatchWithAsync catches its own.
                Debug.LogError($"[Matchmaking] StartMatchmaking error: {e.Message}");
                SetState(MatchmakingState.Failed);
                OnMatchError?.Invoke(Loc.Get("match.error.register_failed"));
                return false;
            }
        }

        /// <summary>
        /// 매칭 취소
        /// </summary>
        public async Task CancelMatchmakingAsync()
        {
            // Cancelling in any other state, including Matching and Matched, does nothing.
            if (State != MatchmakingState.Waiting && State != MatchmakingState.Registering)
                return;

            Log("Cancelling matchmaking");
            _cancelRequested = true;
            StopListening();
            try
            {
                await CleanupMyEntryAsync();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Matchmaking] Cancel cleanup: {e.Message}");
            }
            // StartMatchmakingAsync, if still running, sees _cancelRequested and stops at its next
            // check.
            SetState(MatchmakingState.Cancelled);
        }

        /// <summary>
        /// 매칭 완료 후 Photon 세션에 접속
        /// 고유 세션 이름으로 방 생성/참여
        /// </summary>
        public async Task<bool> ConnectToMatchedSessionAsync()
        {
            // Can only be used after a match has set Result and the Matched state.
            if (State != MatchmakingState.Matched)
            {
                Log("Not in matched state");
                return false;
            }

            var session = Result.SessionName;
            if (string.IsNullOrEmpty(session))
            {
                Log("No session name");
                SetState(MatchmakingState.Failed);
                return false;
            }

            // 멀티 매칭 컨텍스트 설정
            var udm = UserDataManager.Instance;
            // The opponent's name and icon come from Result, so on the listening side the name is
            // the opponent's user ID.
            MatchContext.SetMultiplayerContext(
                udm?.Profile?.DisplayName ?? "Player",
                udm?.GetProfileIconId() ?? 0,
                Result.OpponentName,
                Result.OpponentIconId,
                SpeedModeConfig.IsEnabled);

            // The state is set before the network lookup, so a missing network still ends in
            // Failed.
            SetState(MatchmakingState.Connecting);
            Log($"Connecting to Photon session: {session}");

            var net = AppRoot.I?.Net;
            if (net == null)
            {
                SetState(MatchmakingState.Failed);
                OnMatchError?.Invoke(Loc.Get("match.error.network_init"));
                return false;
            }

            // On success the state stays Connecting; this method does not set it to anything else.
            var ok = await net.StartSharedSessionAsync(session);

            if (ok)
            {
                // Each side deletes only its own queue entry, and only after the session is
                // connected.
                Log("Connected to Photon session!");
                // 큐 엔트리 정리 (fire-and-forget)
                CleanupMyEntryAsync();
                return true;
            }
            else
            {
                SetState(MatchmakingState.Failed);
                OnMatchError?.Invoke(Loc.Get("match.error.game_server"));
                return false;
            }
        }

        /// <summary>
        /// 상태 초기화 (씬 전환 등)
        /// </summary>
        public void ResetState()
        {
            // The listener is stopped first, so no old snapshot can set Matched after the reset.
            StopListening();
            SetState(MatchmakingState.Idle);
            // Clears the previous opponent and session, so a stale Result cannot be used for a
            // later connect.
            Result = default;
        }

        // ========================================
        // Firestore 큐 조작
        // ========================================

        /// <summary>
        /// 큐에 자기 자신 등록
        /// </summary>
        private async Task RegisterToQueueAsync()
        {
            // Empty match fields are filled in by a claimer's transaction. The server timestamp in
            // createdAt is what other clients use for the stale check.
            var data = new Dictionary<string, object>
            {
                { "userId", _myUserId },
                { "displayName", _myDisplayName },
                { "profileIconId", _myProfileIconId },
                { "selectedDeckId", _myDeckId },
                { "rating", GetMyRating() },
                { "status", STATUS_WAITING },
                { "matchedWith", "" },
                { "opponentRating", 0 },
                { "opponentProfileIconId", 0 },
                { "sessionName", "" },
                { "createdAt", FieldValue.ServerTimestamp },
                { "updatedAt", FieldValue.ServerTimestamp }
            };

            var docRef = _db.Collection(COLLECTION_QUEUE).Document(_myUserId);
            // SetAsync replaces the whole document, so an old entry with the same user ID is
            // overwritten.
            await docRef.SetAsync(data);
        }

        /// <summary>
        /// 대기 중인 상대 검색 (자신 rating과 가장 가까운 상대)
        /// 만료된 엔트리도 정리
        /// </summary>
        private async Task<string> FindWaitingOpponentAsync()
        {
            // waiting 상태인 엔트리 조회 (최대 20명)
            var query = _db.Collection(COLLECTION_QUEUE)
                .WhereEqualTo("status", STATUS_WAITING)
                .Limit(20);

            // At most 20 waiting entries come back, and no order is given, so the closest-rated
            // player may not be among them.
            var snapshot = await query.GetSnapshotAsync();

            int myRating = GetMyRating();
            float waitElapsed = WaitElapsed;
            // During Registering WaitElapsed is 0, so the start-up search uses the narrowest
            // range; re-searches pass a growing wait.
            var (dynamicMin, dynamicMax) = EloRatingSystem.GetMatchRange(
                myRating, waitElapsed, baseMatchRange, rangeExpansionAmount,
                rangeExpansionInterval, maxMatchRange);

            Log($"Searching opponents: myRating={myRating}, range=[{dynamicMin}~{dynamicMax}], wait={waitElapsed:F0}s");

            string bestMatch = null;
            int bestRatingDiff = int.MaxValue;

            foreach (var doc in snapshot.Documents)
            {
                var oppId = doc.Id;
                // Our own entry is queued while we wait, and at start a write that is still
                // pending could show up here; either would otherwise pair us with ourselves.
                if (oppId == _myUserId) continue; // 자기 자신 제외

                // 만료 체크
                if (doc.TryGetValue("createdAt", out Timestamp createdAt))
                {
                    // Age is measured against this device's UTC clock; an entry with no readable
                    // createdAt skips this check.
                    double elapsed = (DateTime.UtcNow - createdAt.ToDateTime()).TotalSeconds;
                    if (elapsed > STALE_THRESHOLD_SECONDS)
                    {
                        Log($"Removing stale entry: {oppId} ({elapsed:F0}s)");
                        // The delete is not awaited, and its failure is not observed.
                        doc.Reference.DeleteAsync(); // fire-and-forget
                        continue;
                    }
                }

                // An entry with no rating counts as 0 and is kept only if 0 falls in range.
                int oppRating = 0;
                if (doc.TryGetValue("rating", out long r))
                {
                    oppRating = (int)r;
                }

                // 레이팅 범위 밖이면 스킵
                if (oppRating < dynamicMin || oppRating > dynamicMax)
                {
                    Log($"Skip {oppId}: rating {oppRating} outside [{dynamicMin}~{dynamicMax}]");
                    continue;
                }

                // 가장 레이팅 차이가 작은 상대 찾기
                int diff = Mathf.Abs(oppRating - myRating);
                // Strict less-than keeps the first entry on a tie. With my rating 1200, entries
                // rated 1150 and 1250 both differ by 50, so the one listed first wins.
                if (diff < bestRatingDiff)
                {
                    bestRatingDiff = diff;
                    bestMatch = oppId;
                }
            }

            if (bestMatch != null)
                Log($"Best match: {bestMatch} (ratingDiff={bestRatingDiff})");
            else
                Log($"No opponent in rating range");

            return bestMatch;
        }

        /// <summary>
        /// Firestore 트랜잭션으로 상대와 매칭
        /// 원자적으로 두 유저 엔트리를 matched로 변경
        /// </summary>
        private async Task<bool> TryMatchWithAsync(string opponentId)
        {
            // One name is generated before the transaction and written to both entries, so both
            // clients join the same session.
            string sessionName = GenerateSessionName();
            var myRef = _db.Collection(COLLECTION_QUEUE).Document(_myUserId);
            var oppRef = _db.Collection(COLLECTION_QUEUE).Document(opponentId);

            string oppName = "";
            int oppRatingValue = 0;
            // Read once, so the rating written to both documents and the range used in the search
            // come from the profile at claim time.
            int myRating = GetMyRating();
            int oppIconId = 0;

            try
            {
                // Firestore may run this lambda more than once on contention, so the captured
                // opponent fields are reassigned on each run. Any throw aborts the transaction and
                // reaches the catch below.
                await _db.RunTransactionAsync(async transaction =>
                {
                    // 1. 상대가 여전히 waiting 상태인지 확인
                    var oppSnap = await transaction.GetSnapshotAsync(oppRef);
                    if (!oppSnap.Exists)
                        throw new InvalidOperationException("Opponent left queue");

                    // A missing status leaves oppStatus null, which also aborts.
                    if (!oppSnap.TryGetValue("status", out string oppStatus) || oppStatus != STATUS_WAITING)
                        throw new InvalidOperationException($"Opponent status: {oppStatus}");

                    // Our own entry, when still queued, must be waiting too, so a match that the
                    // other side made with us meanwhile is not overwritten.
                    var mySnap = await transaction.GetSnapshotAsync(myRef);
                    if (mySnap.Exists && (!mySnap.TryGetValue("status", out string myStatus) || myStatus != STATUS_WAITING))
                        throw new InvalidOperationException($"Own status: {myStatus}");

                    // 상대 정보 읽기
                    oppSnap.TryGetValue("displayName", out oppName);
                    // Firestore returns integers as long, so each is cast to int.
                    if (oppSnap.TryGetValue("profileIconId", out long oppIcon)) oppIconId = (int)oppIcon;
                    if (oppSnap.TryGetValue("rating", out long oppR))
                    {
                        oppRatingValue = (int)oppR;
                    }

                    // 2. 자기 엔트리를 matched로 (상대 정보 포함)
                    var myData = new Dictionary<string, object>
                    {
                        { "userId", _myUserId },
                        { "displayName", _myDisplayName },
                        { "selectedDeckId", _myDeckId },
                        { "rating", myRating },
                        { "status", STATUS_MATCHED },
                        { "matchedWith", opponentId },
                        { "opponentRating", oppRatingValue },
                        { "sessionName", sessionName },
                        { "createdAt", FieldValue.ServerTimestamp },
                        { "profileIconId", _myProfileIconId },
                        { "updatedAt", FieldValue.ServerTimestamp }
                    };
                    // Set writes our document in full, whether deleted at start or still waiting;
                    // opponentProfileIconId is not written here because only the listener side
                    // reads it.
                    transaction.Set(myRef, myData);

                    // 3. 상대를 matched로 (자기 정보 포함)
                    var oppUpdate = new Dictionary<string, object>
                    {
                        { "status", STATUS_MATCHED },
                        { "matchedWith", _myUserId },
                        { "opponentRating", myRating },
                        { "opponentProfileIconId", _myProfileIconId },
                        { "sessionName", sessionName },
                        { "updatedAt", FieldValue.ServerTimestamp }
                    };
                    // Update changes only these fields, so the opponent's name, rating and
                    // createdAt stay as the opponent wrote them.
                    transaction.Update(oppRef, oppUpdate);
                });

                // 매칭 성공
                Result = new MatchResult
                {
                    Success = true,
                    SessionName = sessionName,
                    OpponentId = opponentId,
                    OpponentName = string.IsNullOrEmpty(oppName) ? opponentId : oppName,
                    OpponentIconId = oppIconId,
                    OpponentRating = oppRatingValue
                };

                // State goes to Matched before OnMatchFound, so handlers can call
                // ConnectToMatchedSessionAsync at once.
                SetState(MatchmakingState.Matched);
                Log($"★ Matched! opponent={oppName}(R:{oppRatingValue}), session={sessionName}");
                OnMatchFound?.Invoke(sessionName, Result.OpponentName);
                return true;
            }
            catch (Exception e)
            {
                // Every failure, including contention and an opponent who left, becomes false; the
                // caller then queues or resumes waiting.
                Log($"Match transaction failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// 자기 큐 엔트리 삭제
        /// </summary>
        private async Task CleanupMyEntryAsync()
        {
            // Does nothing before the first start, when no database handle or user ID is known.
            if (_db == null || string.IsNullOrEmpty(_myUserId)) return;
            try
            {
                await _db.Collection(COLLECTION_QUEUE).Document(_myUserId).DeleteAsync();
            }
            catch (Exception e)
            {
                // Errors are only logged, so callers that await this never see an exception from
                // it.
                Debug.LogWarning($"[Matchmaking] Cleanup error: {e.Message}");
            }
        }

        // ========================================
        // Firestore 리스너 (큐 엔트리 변경 감시)
        // ========================================

        /// <summary>
        /// 자신의 큐 엔트리를 실시간 감시
        /// 상대가 매칭시키면 → 내 엔트리가 matched로 변경됨 → 감지
        /// </summary>
        private void StartListening()
        {
            // Replaces any earlier registration, so only one callback watches our entry.
            StopListening();
            if (_db == null || string.IsNullOrEmpty(_myUserId)) return;

            var docRef = _db.Collection(COLLECTION_QUEUE).Document(_myUserId);
            _listener = docRef.Listen(snapshot =>
            {
                // A deleted entry, for example after cancel, is ignored.
                if (!snapshot.Exists) return;
                if (!snapshot.TryGetValue("status", out string status)) return;

                // Acts only while Waiting, so the snapshot from our own transaction, made during
                // Matching, is not handled twice.
                if (status == STATUS_MATCHED && State == MatchmakingState.Waiting)
                {
                    // 상대가 매칭시킨 경우
                    snapshot.TryGetValue("sessionName", out string sessionName);
                    snapshot.TryGetValue("matchedWith", out string matchedWith);
                    int oppRating = 0;
                    if (snapshot.TryGetValue("opponentRating", out long oppR)) oppRating = (int)oppR;
                    int oppIcon = 0;
                    if (snapshot.TryGetValue("opponentProfileIconId", out long oppI)) oppIcon = (int)oppI;
                    // The update written into our entry carries no display name, so the opponent's
                    // user ID stands in for it.
                    string oppName = matchedWith ?? "";

                    Result = new MatchResult
                    {
                        Success = true,
                        SessionName = sessionName ?? "",
                        OpponentId = matchedWith ?? "",
                        OpponentName = oppName,
                        OpponentRating = oppRating,
                        OpponentIconId = oppIcon
                    };

                    // Stopping first makes this a one-time handler, even if more snapshots arrive.
                    StopListening();
                    SetState(MatchmakingState.Matched);
                    Log($"★ Matched by opponent! session={sessionName}, oppRating={oppRating}, oppIcon={oppIcon}");
                    OnMatchFound?.Invoke(sessionName ?? "", matchedWith ?? "");
                }
            });

            Log("Listening for match...");
        }

        private void StopListening()
        {
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }
        }

        // ========================================
        // 내부 유틸
        // ========================================

        private void SetState(MatchmakingState newState)
        {
            // Repeating the current state raises no event and writes no log.
            if (State == newState) return;
            var oldState = State;
            State = newState;
            Log($"State: {oldState} → {newState}");
            OnStateChanged?.Invoke(newState);
        }

        private int GetMyRating()
        {
            // Without a loaded profile the rating is 0, both for the range and for the written
            // documents.
            return UserDataManager.Instance?.Profile?.Rating ?? 0;
        }

        private string GenerateSessionName()
        {
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The int overload excludes the upper bound, so the suffix is 1000 to 9998. For
            // example, ts 12345 and rnd 4821 give "game_12345_4821".
            int rnd = UnityEngine.Random.Range(1000, 9999);
            return $"game_{ts}_{rnd}";
        }

        private void Log(string msg)
        {
            // logStatus controls only these info logs; warnings and errors are always printed.
            if (logStatus) Debug.Log($"[Matchmaking] {msg}");
        }
    }
}
