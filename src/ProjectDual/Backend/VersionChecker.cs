/*
 * Checks at launch whether the running build may play by reading a config document from Firestore
 * and comparing the app's version string with its minimum and latest versions. CheckVersionAsync
 * resets the state, reads the document, and stores its messages, URL and versions in properties.
 * It then settles on one result in a fixed order: maintenance first, then forced update, then
 * suggested update, else up to date. Each return path sets Result and IsChecked and raises
 * OnVersionChecked, so callers can either await the task or subscribe. CanProceed and OpenStore
 * read the state the check leaves behind.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Firebase.Firestore;

namespace ProjectDual.Backend
{
    /// <summary>
    /// 앱 버전 체크 시스템.
    /// 런치 시 Firestore config/app_version에서 버전 조건 확인.
    /// 
    /// 조건별 동작:
    /// - ForceUpdate: minVersion보다 구버전 → 스토어로 이동 유도 (플레이 차단)
    /// - UpdateAvailable: latestVersion보다 구버전 → 업데이트 권장 팝업 (계속 플레이 가능)
    /// - Maintenance: maintenanceMode=true → 서버 점검 메시지 (플레이 차단)
    /// 
    /// 사용법:
    ///   var result = await VersionChecker.Instance.CheckVersionAsync();
    ///   switch (result) { ... }
    /// </summary>
    public class VersionChecker : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private bool logStatus = true;

        /// <summary>
        /// When Firestore is unavailable or the read throws, true maps the outcome to UpToDate and
        /// false to CheckFailed, which CanProceed rejects.
        /// </summary>
        [Tooltip("체크 실패 시 통과 허용 (오프라인 플레이 지원)")]
        [SerializeField] private bool allowOnFailure = true;

        // ===== Singleton =====
        private static VersionChecker _instance;
        public static VersionChecker Instance
        {
            get
            {
                // Falls back to a scene search when Awake has not yet registered an instance; the
                // result can still be null if none exists.
                if (_instance == null)
                    _instance = FindFirstObjectByType<VersionChecker>();
                return _instance;
            }
        }

        // ===== Events =====
        public event Action<VersionCheckResult> OnVersionChecked;

        // ===== State =====
        public bool IsChecked { get; private set; }
        public VersionCheckResult Result { get; private set; } = VersionCheckResult.CheckFailed;
        public string MinVersion { get; private set; }
        public string LatestVersion { get; private set; }
        public string StoreUrl { get; private set; }
        public string MaintenanceMessage { get; private set; }
        public string UpdateMessage { get; private set; }

        // ===== Firestore Paths =====
        private const string COLLECTION_CONFIG = "config";
        private const string DOC_APP_VERSION = "app_version";

        private void Awake()
        {
            // A second component keeps the first registered instance and destroys its own
            // GameObject, which also removes anything else attached to that object.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        // =====================================================
        // 메인: 버전 체크
        // =====================================================

        /// <summary>
        /// Firestore config/app_version에서 버전 정보를 가져와 체크.
        /// </summary>
        public async Task<VersionCheckResult> CheckVersionAsync()
        {
            // Clearing IsChecked and Result first means a rerun reports unchecked and CheckFailed
            // while the read is pending.
            IsChecked = false;
            Result = VersionCheckResult.CheckFailed;

            string currentVersion = Application.version;
            Log($"Current app version: {currentVersion}");

            var db = FirebaseFirestore.DefaultInstance;
            if (db == null)
            {
                Log("Firestore not available");
                // With no Firestore instance, the check ends here without a network read.
                Result = allowOnFailure ? VersionCheckResult.UpToDate : VersionCheckResult.CheckFailed;
                IsChecked = true;
                OnVersionChecked?.Invoke(Result);
                return Result;
            }

            try
            {
                var snapshot = await db.Collection(COLLECTION_CONFIG)
                    .Document(DOC_APP_VERSION)
                    .GetSnapshotAsync();

                // A missing config document lets everyone in, regardless of allowOnFailure.
                if (!snapshot.Exists)
                {
                    Log("No version config found, allowing access");
                    Result = VersionCheckResult.UpToDate;
                    IsChecked = true;
                    OnVersionChecked?.Invoke(Result);
                    return Result;
                }

                // ── 점검 모드 확인 ──
                bool maintenance = false;
                // Each field is optional; a missing key leaves the previous property value in
                // place, including values from an earlier run.
                if (snapshot.TryGetValue<bool>("maintenanceMode", out var maint)) maintenance = maint;
                if (snapshot.TryGetValue<string>("maintenanceMessage", out var maintMsg)) MaintenanceMessage = maintMsg;

                // ── 버전 정보 읽기 ──
                if (snapshot.TryGetValue<string>("minVersion", out var minV)) MinVersion = minV;
                if (snapshot.TryGetValue<string>("latestVersion", out var latestV)) LatestVersion = latestV;
                if (snapshot.TryGetValue<string>("storeUrl", out var storeUrl)) StoreUrl = storeUrl;
                if (snapshot.TryGetValue<string>("updateMessage", out var updateMsg)) UpdateMessage = updateMsg;

                // ── 판정 ──
                // 1) 점검 중?
                if (maintenance)
                {
                    // Maintenance is tested before any version comparison, so it blocks play even
                    // for current builds.
                    Log($"★ MAINTENANCE MODE: {MaintenanceMessage}");
                    Result = VersionCheckResult.Maintenance;
                    IsChecked = true;
                    OnVersionChecked?.Invoke(Result);
                    return Result;
                }

                // 2) 강제 업데이트? (본인 버전 < minVersion)
                if (!string.IsNullOrEmpty(MinVersion) && CompareVersions(currentVersion, MinVersion) < 0)
                {
                    // An empty or absent minVersion skips this check. For example, app 1.2 against
                    // minVersion 1.2.1 compares 1,2,0 with 1,2,1 and forces an update.
                    Log($"★ FORCE UPDATE: {currentVersion} < minVersion {MinVersion}");
                    Result = VersionCheckResult.ForceUpdate;
                    IsChecked = true;
                    OnVersionChecked?.Invoke(Result);
                    return Result;
                }

                // 3) 업데이트 권장? (본인 버전 < latestVersion)
                if (!string.IsNullOrEmpty(LatestVersion) && CompareVersions(currentVersion, LatestVersion) < 0)
                {
                    // This is reached only when the build meets minVersion, and the app stays
                    // playable with this result.
                    Log($"Update available: {currentVersion} < latestVersion {LatestVersion}");
                    Result = VersionCheckResult.UpdateAvailable;
                    IsChecked = true;
                    OnVersionChecked?.Invoke(Result);
                    return Result;
                }

                // 4) 최신 버전
                Log("App is up to date");
                Result = VersionCheckResult.UpToDate;
                IsChecked = true;
                OnVersionChecked?.Invoke(Result);
                return Result;
            }
            catch (Exception e)
            {
                // Any exception from the read, including a fetch failure, lands here and is logged
                // regardless of logStatus.
                Debug.LogError($"[VersionChecker] Check failed: {e.Message}");
                Result = allowOnFailure ? VersionCheckResult.UpToDate : VersionCheckResult.CheckFailed;
                IsChecked = true;
                OnVersionChecked?.Invoke(Result);
                return Result;
            }
        }

        /// <summary>스토어 열기 (강제 업데이트/권장 업데이트 시 호출)</summary>
        public void OpenStore()
        {
            // An unset or empty StoreUrl only logs a warning, so the caller gets no navigation.
            if (!string.IsNullOrEmpty(StoreUrl))
            {
                Application.OpenURL(StoreUrl);
            }
            else
            {
                Debug.LogWarning("[VersionChecker] No store URL configured");
            }
        }

        /// <summary>
        /// 플레이 가능 여부 확인.
        /// Maintenance / ForceUpdate / CheckFailed → false, 나머지 → true
        /// </summary>
        public bool CanProceed =>
            Result != VersionCheckResult.Maintenance &&
            Result != VersionCheckResult.ForceUpdate &&
            Result != VersionCheckResult.CheckFailed;

        // =====================================================
        // 버전 비교
        // =====================================================

        /// <summary>
        /// 시맨틱 버전 비교. 1.2.3 형식.
        /// a &lt; b → -1, a == b → 0, a &gt; b → 1
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            // Null or empty strings sort below any nonempty version, and two empty ones are equal.
            if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) return 0;
            if (string.IsNullOrEmpty(a)) return -1;
            if (string.IsNullOrEmpty(b)) return 1;

            var partsA = a.Split('.');
            var partsB = b.Split('.');
            // The shorter version is padded with zeros, so 1.2 equals 1.2.0.
            int maxLen = Mathf.Max(partsA.Length, partsB.Length);

            for (int i = 0; i < maxLen; i++)
            {
                // Segments that are not plain integers count as 0, so 1.2.3-beta compares as 1.2.0
                // against 1.2.3.
                int numA = i < partsA.Length && int.TryParse(partsA[i], out int va) ? va : 0;
                int numB = i < partsB.Length && int.TryParse(partsB[i], out int vb) ? vb : 0;
                // The first differing segment decides, compared as numbers, so 1.10 is newer than
                // 1.9.
                if (numA < numB) return -1;
                if (numA > numB) return 1;
            }
            return 0;
        }

        // =====================================================
        // Helpers
        // =====================================================

        private void Log(string msg)
        {
            // Routine messages are silenced when logStatus is false; errors and warnings are
            // logged directly.
            if (logStatus) Debug.Log($"[VersionChecker] {msg}");
        }
    }
}
