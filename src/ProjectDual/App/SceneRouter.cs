/*
 * Maps the named screens to scene loads, fading through the shared black overlay when one exists.
 * Battle is special: while a networked runner is active, only the master client asks the runner to
 * load it by build index, and other clients just wait for that shared load. A plain scene-name
 * load is used only when no running runner is found or no build index can be resolved.
 */
using Fusion;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ProjectDual.App
{
    /// <summary>
    /// Scene routing wrapper.
    /// </summary>
    public class SceneRouter : MonoBehaviour
    {
        /// <summary>
        /// These names must match the scenes in Build Settings. AppRoot compares the active scene
        /// against BootSceneName to decide whether to run its boot flow.
        /// </summary>
        public const string BootSceneName = "Boot";
        public const string TitleSceneName = "Title";
        public const string LobbySceneName = "Lobby";
        public const string BattleSceneName = "Battle";

        [Header("Build Index Fallback (optional)")]
        [Tooltip("Build Settings에서 Battle 씬 인덱스 (-1 = 자동 탐색)")]
        [SerializeField] private int battleBuildIndex = -1;

        // Keep direct scene fallback aligned with actual build artifacts.
        private const string BattleScenePath = "Assets/_Project/Scenes/Battle.unity";

        public void LoadBoot()
        {
            LoadUnityScene(BootSceneName);
        }

        public void LoadTitle()
        {
            LoadUnityScene(TitleSceneName);
        }

        public void LoadLobby()
        {
            LoadUnityScene(LobbySceneName);
        }

        public void LoadBattle()
        {
            if (TryLoadBattleViaRunner())
                return;

            LoadUnityScene(BattleSceneName);
        }

        private void LoadUnityScene(string sceneName)
        {
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                Debug.LogError("[SceneRouter] sceneName is null/empty");
                return;
            }

            var active = SceneManager.GetActiveScene().name;
            // Asking for the scene that is already active does nothing, so the scene is not
            // reloaded.
            if (active == sceneName)
                return;

            var transitionManager = SceneTransitionManager.Instance;
            // Fades to black first and loads once the fade completes. If the screen is already
            // black, it loads immediately. SceneTransitionManager fades back in from its
            // sceneLoaded handler.
            if (transitionManager != null && !transitionManager.IsBlack)
            {
                transitionManager.FadeOut(() =>
                {
                    SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
                });
                return;
            }

            SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
        }

        private bool TryLoadBattleViaRunner()
        {
            var app = AppRoot.I;
            if (app == null || app.Net == null)
                return false;

            var runner = app.Net.Runner;
            if (runner == null || !runner.IsRunning)
                return false;

            // Returning true here means a client that is not the master loads nothing itself and
            // relies on the master's runner load.
            if (!IsRunnerMasterClient(runner))
            {
                Debug.Log("[SceneRouter] Runner is not master. Waiting for master scene load...");
                return true;
            }

            // Resolves the index in order: the Inspector value, then the exact BattleScenePath,
            // then the first build scene whose path contains "Battle". If none is found, it
            // returns false and the caller loads by name.
            var buildIndex = battleBuildIndex;
            if (buildIndex < 0)
                buildIndex = SceneUtility.GetBuildIndexByScenePath(BattleScenePath);

            if (buildIndex < 0)
            {
                for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
                {
                    var path = SceneUtility.GetScenePathByBuildIndex(i);
                    if (path.Contains(BattleSceneName))
                    {
                        buildIndex = i;
                        break;
                    }
                }
            }

            if (buildIndex < 0)
            {
                Debug.LogWarning("[SceneRouter] Battle buildIndex not found. Falling back to Unity name load.");
                return false;
            }

            Debug.Log($"[SceneRouter] Runner.LoadScene Battle (buildIndex={buildIndex})");

            // Set transition to black before scene load to avoid flash
            var st = SceneTransitionManager.Instance;
            // Goes black at once rather than fading, because the runner load starts right away.
            // The overlay's sceneLoaded handler fades it in once Battle arrives.
            if (st != null)
                st.SetBlackImmediate();

            runner.LoadScene(SceneRef.FromIndex(buildIndex), LoadSceneMode.Single, LocalPhysicsMode.None, false);
            return true;
        }

        private static bool IsRunnerMasterClient(NetworkRunner runner)
        {
            // Single mode always counts as master. Otherwise the flag is read by reflection, and
            // when the property is absent or not a bool the runner is treated as master.
            if (runner.GameMode == GameMode.Single)
                return true;

            var prop = ((object)runner).GetType().GetProperty("IsSharedModeMasterClient");
            if (prop == null || prop.PropertyType != typeof(bool))
                return true;

            return (bool)prop.GetValue(runner);
        }
    }
}
