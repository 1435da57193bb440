/*
 * Keeps one persistent app object that exposes the shared service components and runs the startup
 * sequence when play begins in the Boot scene. Awake claims the static instance, survives scene
 * loads and fills any empty service reference from its children. Start launches a coroutine that
 * steps through the work in order: Addressables setup, a bounded wait for Firebase, the version
 * check, the config patch and the PvP schedule load. It then routes to the Title scene. Any async
 * task is awaited by polling it once per frame, and some outcomes end the flow without leaving
 * Boot.
 */
using System;
using System.Collections;
using ProjectDual.Backend;
using ProjectDual.Net;
using ProjectDual.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ProjectDual.App
{
    /// <summary>
    /// Single entry point for app-level services.
    /// </summary>
    public class AppRoot : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance, which the other services use to reach each other,
        /// for example SceneRouter in TryLoadBattleViaRunner.
        /// </summary>
        public static AppRoot I { get; private set; }

        [Header("Auto Bind (optional)")]
        [SerializeField] private SceneRouter sceneRouter;
        [SerializeField] private AddressablesBootstrap addressablesBootstrap;
        [SerializeField] private NetRunnerController netRunnerController;
        [SerializeField] private AudioManager audioManager;
        [SerializeField] private MatchmakingManager matchmakingManager;
        [SerializeField] private FirebaseManager firebaseManager;
        [SerializeField] private AuthManager authManager;
        [SerializeField] private UserDataManager userDataManager;
        [SerializeField] private VersionChecker versionChecker;
        [SerializeField] private GameConfigManager gameConfigManager;

        [Header("Boot Flow")]
        [SerializeField] private bool autoLoadLobbyFromBoot = true;

        public MatchmakingManager Matchmaking => matchmakingManager;
        public FirebaseManager Firebase => firebaseManager;
        public AuthManager Auth => authManager;
        public UserDataManager UserData => userDataManager;
        public VersionChecker Version => versionChecker;
        public GameConfigManager GameConfig => gameConfigManager;
        public SceneRouter SceneRouter => sceneRouter;
        public AddressablesBootstrap Addressables => addressablesBootstrap;
        public NetRunnerController Net => netRunnerController;
        public AudioManager Audio => audioManager;

        private void Awake()
        {
            // A second AppRoot, for example one in a Boot scene that is loaded again, destroys its
            // own object so that the surviving instance and its children stay unique.
            if (I != null && I != this)
            {
                Destroy(gameObject);
                return;
            }

            I = this;
            DontDestroyOnLoad(gameObject);

            // These lookups only fill fields left empty in the Inspector. Passing true also finds
            // inactive children, and a service that is not found stays null, which the boot flow
            // skips.
            if (sceneRouter == null)
                sceneRouter = GetComponentInChildren<SceneRouter>(true);
            if (addressablesBootstrap == null)
                addressablesBootstrap = GetComponentInChildren<AddressablesBootstrap>(true);
            if (netRunnerController == null)
                netRunnerController = GetComponentInChildren<NetRunnerController>(true);
            if (audioManager == null)
                audioManager = GetComponentInChildren<AudioManager>(true);
            if (firebaseManager == null)
                firebaseManager = GetComponentInChildren<FirebaseManager>(true);
            if (authManager == null)
                authManager = GetComponentInChildren<AuthManager>(true);
            if (userDataManager == null)
                userDataManager = GetComponentInChildren<UserDataManager>(true);
            if (versionChecker == null)
                versionChecker = GetComponentInChildren<VersionChecker>(true);
            if (gameConfigManager == null)
                gameConfigManager = GetComponentInChildren<GameConfigManager>(true);
            if (matchmakingManager == null)
                matchmakingManager = GetComponentInChildren<MatchmakingManager>(true);
        }

        private void Start()
        {
            if (!autoLoadLobbyFromBoot)
                return;

            var active = SceneManager.GetActiveScene().name;
            // The flow runs only when the active scene is Boot, so starting play directly in
            // another scene skips it. Start runs once for this persistent object.
            if (active != SceneRouter.BootSceneName)
                return;

            StartCoroutine(BootFlowCo());
        }

        /// <summary>
        /// Boot 씬 초기화 플로우:
        /// 1) 에셋 초기화
        /// 2) 버전 체크 + 강제업데이트 (Firebase 필요)
        /// 3) 게임 컨피그 적용
        /// 4) 강제업데이트/점검으로 차단되면 하드스톱
        /// </summary>
        private IEnumerator BootFlowCo()
        {
            // Defers the work by one frame so it begins after the current frame's startup calls.
            yield return null;

            // 1) Initialize Addressables
            if (addressablesBootstrap != null)
                yield return addressablesBootstrap.InitializeCo();

            // 2) 버전 체크 및 에셋 패치 (Firebase 필요)
            //    Firebase 없으면 패치 스킵하고 오프라인 모드로 진행
            // Wait for Firebase to be ready (max 5 seconds)
            if (firebaseManager != null)
            {
                float firebaseTimeout = 5f;
                float elapsed = 0f;
                // Waits up to 5 seconds of accumulated frame time. Afterwards IsAvailable decides
                // the path, so a timed-out or failed Firebase setup goes straight to Title,
                // skipping the version, config and PvP steps.
                while (!firebaseManager.IsInitialized && elapsed < firebaseTimeout)
                {
                    elapsed += UnityEngine.Time.deltaTime;
                    yield return null;
                }

                if (!firebaseManager.IsAvailable)
                {
                    UnityEngine.Debug.LogWarning("[AppRoot] Firebase not available, skipping version/patch check");
                    // 오프라인 모드: 패치 없이 바로 타이틀로
                    if (sceneRouter != null)
                        sceneRouter.LoadTitle();
                    yield break;
                }
            }

            if (versionChecker != null)
            {
                var checkTask = versionChecker.CheckVersionAsync();
                while (!checkTask.IsCompleted) yield return null;

                // Any result not listed here falls out of the switch and boot continues to the
                // config step.
                switch (checkTask.Result)
                {
                    case VersionCheckResult.ForceUpdate:
                        UnityEngine.Debug.Log("[AppRoot] ★ Force update required - showing update UI");
                        // 강제업데이트는 하드스톱 (스토어 이동)
                        versionChecker.OpenStore();
                        yield break;

                    case VersionCheckResult.Maintenance:
                        UnityEngine.Debug.Log("[AppRoot] ★ Maintenance mode - showing maintenance UI");
                        // 점검도 하드스톱
                        yield break;

                    // Only reached with allowOnFailure off; a failed check then stops the boot too.
                    case VersionCheckResult.CheckFailed:
                        yield break;

                    case VersionCheckResult.UpdateAvailable:
                        // 소프트 업데이트 (진행 가능)
                        UnityEngine.Debug.Log("[AppRoot] Optional update available (continuing)");
                        // Only leaves the switch. The flow carries on exactly as for an up-to-date
                        // build.
                        break;
                }
            }

            // 3) 게임 컨피그 패치 (밸런스 데이터)
            if (gameConfigManager != null)
            {
                var patchTask = gameConfigManager.CheckAndApplyPatchAsync();
                while (!patchTask.IsCompleted) yield return null;

                // Patch notes are only logged, and a patch without notes is applied silently.
                if (gameConfigManager.HasNewPatch && !string.IsNullOrEmpty(gameConfigManager.PatchNotes))
                {
                    UnityEngine.Debug.Log($"[AppRoot] ★ Patch applied: {gameConfigManager.PatchNotes}");
                }
            }

            // 3.5) Preload PvP schedule after config patch.
            if (gameConfigManager != null)
            {
                // The schedule result is not inspected. The flow only waits until the task has
                // finished before leaving Boot.
                var pvpTask = gameConfigManager.LoadPvpScheduleAsync();
                while (!pvpTask.IsCompleted) yield return null;
            }

            // 4) 타이틀 씬으로 이동
            if (sceneRouter != null)
                sceneRouter.LoadTitle();
        }
    }
}
