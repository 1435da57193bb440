// Stand-in for UnityEngine.SceneManagement: the build list (Boot, Title, Lobby, Battle), the
// active scene and the load events. The host registers a builder per scene name (EngineLoop.RegisterScene)
// that creates the scene's root objects in place of the absent scene files.
using System;
using System.Linq;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }

    internal sealed class SceneData
    {
        private static int _nextHandle;
        public readonly int handle = ++_nextHandle;
        public readonly string name;
        public readonly int buildIndex;
        public bool isLoaded;
        public SceneData(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly SceneData _data;
        internal Scene(SceneData data) { _data = data; }
        public string name => _data?.name ?? "";
        public int buildIndex => _data?.buildIndex ?? -1;
        public string path => _data == null || _data.buildIndex < 0 ? "" : SceneManager.BuildList[_data.buildIndex];
        public bool isLoaded => _data != null && _data.isLoaded;
        public int handle => _data?.handle ?? 0;
        public bool IsValid() => _data != null;
        public GameObject[] GetRootGameObjects()
        {
            var d = _data;
            return EngineLoop.SceneObjects().Where(g => g.transform.parent == null && g._scene == d).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a._data == b._data;
        public static bool operator !=(Scene a, Scene b) => a._data != b._data;
        public bool Equals(Scene o) => _data == o._data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static readonly string[] BuildList =
        {
            "Assets/_Project/Scenes/Boot.unity", "Assets/_Project/Scenes/Title.unity",
            "Assets/_Project/Scenes/Lobby.unity", "Assets/_Project/Scenes/Battle.unity",
        };
        internal static SceneData ActiveData { get; private set; }

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCountInBuildSettings => BuildList.Length;
        /// <summary>
        /// At most one scene is ever loaded here, so this is 0 or 1.
        /// </summary>
        public static int sceneCount => ActiveData == null ? 0 : 1;

        internal static int BuildIndexOf(string name)
            => Array.FindIndex(BuildList, p => System.IO.Path.GetFileNameWithoutExtension(p) == name || p == name);
        internal static string NameOf(int buildIndex)
        {
            if (buildIndex < 0 || buildIndex >= BuildList.Length) throw new ArgumentException($"Scene index {buildIndex} is not in the build list");
            return System.IO.Path.GetFileNameWithoutExtension(BuildList[buildIndex]);
        }
        internal static string Resolve(string nameOrPath)
        {
            var i = BuildIndexOf(nameOrPath);
            if (i < 0) throw new ArgumentException($"Scene '{nameOrPath}' couldn't be loaded because it has not been added to the build settings");
            return NameOf(i);
        }

        internal static void ResetScenes() { ActiveData = null; }
        internal static void SetActive(SceneData d)
        {
            var old = ActiveData;
            ActiveData = d;
            activeSceneChanged?.Invoke(new Scene(old), new Scene(d));
        }
        /// <summary>
        /// Every load is reported as Single.
        /// </summary>
        internal static void RaiseLoaded(SceneData d) => sceneLoaded?.Invoke(new Scene(d), LoadSceneMode.Single);
        internal static void RaiseUnloaded(SceneData d) => sceneUnloaded?.Invoke(new Scene(d));

        public static Scene GetActiveScene() => new Scene(ActiveData);
        public static Scene GetSceneByBuildIndex(int i) => ActiveData != null && ActiveData.buildIndex == i ? new Scene(ActiveData) : default;
        public static Scene GetSceneByName(string n) => ActiveData != null && ActiveData.name == n ? new Scene(ActiveData) : default;

        /// <summary>Loads at the end of the current frame (the engine loads on the next frame), Single mode only.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The mode is ignored: an Additive request replaces the active scene as Single does,
        /// unlike Unity, which adds the scene beside those already loaded.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => EngineLoop.RequestSceneLoad(Resolve(sceneName));
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => EngineLoop.RequestSceneLoad(NameOf(sceneBuildIndex));
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            EngineLoop.RequestSceneLoad(Resolve(sceneName), op);
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
            => LoadSceneAsync(NameOf(sceneBuildIndex), mode);
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int i) => i >= 0 && i < SceneManager.BuildList.Length ? SceneManager.BuildList[i] : "";
        public static int GetBuildIndexByScenePath(string path) => SceneManager.BuildIndexOf(path);
    }
}
