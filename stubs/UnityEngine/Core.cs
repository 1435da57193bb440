// Stand-in for the Unity engine's services: Time (follows the host's ticks), Debug (to standard
// output), Application, PlayerPrefs (a JSON file in the data folder), GUIUtility's clipboard and Screen.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        /// <summary>
        /// Same as time, so it is not reset on scene loads as it is in Unity.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Not smoothed: it is just the last frame's deltaTime.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            timeScale = 1f; frameCount = 0;
        }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            // Grows only by the host's tick lengths, unlike Unity, which reads the real clock.
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        private static readonly object _lock = new object();
        /// <summary>Raised for every line logged (tests and the host read it).</summary>
        public static event Action<LogType, string> Logged;

        private static void Write(LogType type, object message)
        {
            var text = message?.ToString() ?? "Null";
            var line = type switch
            {
                LogType.Warning => "[Warning] " + text,
                LogType.Error or LogType.Assert => "[Error] " + text,
                LogType.Exception => "[Exception] " + text,
                _ => text,
            };
            lock (_lock) Console.Out.WriteLine(line);
            Logged?.Invoke(type, text);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception e) => Write(LogType.Exception, e);
        public static void LogException(Exception e, Object context) => Write(LogType.Exception, e);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d) { }
        public static void DrawRay(Vector3 a, Vector3 dir, Color c, float d) { }
        public static bool isDebugBuild => true;
    }

    public enum RuntimePlatform { WindowsEditor = 7, Android = 11, IPhonePlayer = 8, LinuxPlayer = 13, WindowsPlayer = 2 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum SystemLanguage { Korean = 23, English = 10, Japanese = 22, Unknown = 43 }

    public static class Application
    {
        /// <summary>The data folder: the host's --data folder.</summary>
        public static string persistentDataPath => EngineLoop.DataPath ?? Path.Combine(Path.GetTempPath(), "ProjectDual");
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string temporaryCachePath => Path.GetTempPath();
        public static string version => "1.0.0";
        public static string productName => "ProjectDual";
        public static string identifier => "com.projectdual.game";
        public static string companyName => "ProjectDual";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isFocused => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.Korean;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>The last URL OpenURL was asked to open (there is no browser here).</summary>
        public static string LastOpenedUrl { get; private set; }
        public static event Action quitting;

        internal static void Reset() { LastOpenedUrl = null; }

        public static void OpenURL(string url)
        {
            LastOpenedUrl = url;
            Debug.Log($"[Application] OpenURL: {url}");
        }

        public static void Quit() => Quit(0);
        /// <summary>
        /// The exit code is ignored and the process keeps running: only QuitRequested is set,
        /// OnApplicationQuit is broadcast, quitting is raised and prefs are saved, and a second
        /// call does nothing.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (EngineLoop.QuitRequested) return;
            EngineLoop.QuitRequested = true;
            EngineLoop.Broadcast("OnApplicationQuit");
            quitting?.Invoke();
            PlayerPrefs.Save();
        }
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _values = new Dictionary<string, object>();
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        internal static void Load()
        {
            _values = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>()
                : new Dictionary<string, object>();
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(_values, Formatting.Indented));
        }

        /// <summary>
        /// Every set rewrites the whole file at once, where Unity writes to disk only on Save or
        /// when the application quits.
        /// </summary>
        private static void Set(string key, object value) { _values[key] = value; Save(); }
        public static void SetInt(string key, int value) => Set(key, (long)value);
        public static void SetFloat(string key, float value) => Set(key, (double)value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => _values.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f)
            => _values.TryGetValue(key, out var v) && (v is double || v is long) ? Convert.ToSingle(v) : defaultValue;
        public static string GetString(string key, string defaultValue = "") => _values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => _values.ContainsKey(key);
        public static void DeleteKey(string key) { if (_values.Remove(key)) Save(); }
        public static void DeleteAll() { _values.Clear(); Save(); }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard, held in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum ScreenOrientation { Portrait = 1, LandscapeLeft = 3, AutoRotation = 5 }

    public static class Screen
    {
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
        public static float dpi => 326f;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
        /// <summary>
        /// Always the whole screen, with no insets.
        /// </summary>
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static int sleepTimeout { get; set; }
    }

    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }
}
