/*
 * Starts the Firebase SDK through a persistent singleton and announces the outcome to other
 * components. When initializeOnAwake is set, Awake calls Initialize, which asks Firebase to verify
 * its dependencies. Back on the main thread, it records the result in IsAvailable, IsInitialized
 * and InitError, then raises OnInitialized with true or false. IsInitialized only means the
 * attempt has finished, so callers such as AuthManager read IsAvailable to learn whether Firebase
 * can be used, or subscribe to OnInitialized when they arrive early.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Firebase;
using Firebase.Auth;
using Firebase.Extensions;
using Firebase.Firestore;

namespace ProjectDual.Backend
{
    // ================================================================
    // FIREBASE MANAGER
    // ================================================================

    /// <summary>
    /// Central manager for Firebase initialization and configuration
    /// </summary>
    public class FirebaseManager : MonoBehaviour
    {
        // ----------------------------------------------------------------
        // SINGLETON
        // ----------------------------------------------------------------
        
        private static FirebaseManager _instance;
        
        /// <summary>
        /// Unlike AuthManager.Instance, this getter creates a new persistent GameObject when the
        /// scene has none. Its Awake runs during AddComponent, so with initializeOnAwake defaulting
        /// to true, initialization starts on first access.
        /// </summary>
        public static FirebaseManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<FirebaseManager>();
                    if (_instance == null)
                    {
                        var go = new GameObject("FirebaseManager");
                        _instance = go.AddComponent<FirebaseManager>();
                        DontDestroyOnLoad(go);
                    }
                }
                return _instance;
            }
        }

        // ----------------------------------------------------------------
        // STATE
        // ----------------------------------------------------------------

        /// <summary>True if Firebase has been initialized</summary>
        public bool IsInitialized { get; private set; } = false;

        /// <summary>True if Firebase is available and ready</summary>
        public bool IsAvailable { get; private set; } = false;

        /// <summary>Error message if initialization failed</summary>
        public string InitError { get; private set; } = null;

        /// <summary>Firebase app instance</summary>
        public FirebaseApp App { get; private set; }

        // ----------------------------------------------------------------
        // EVENTS
        // ----------------------------------------------------------------

        /// <summary>Fired when Firebase initialization completes (success or failure)</summary>
        public event Action<bool> OnInitialized;

        // ----------------------------------------------------------------
        // PRIVATE FIELDS
        // ----------------------------------------------------------------

        [Header("Settings")]
        [SerializeField] private bool initializeOnAwake = true;
        [SerializeField] private bool logStatus = true;

        // ----------------------------------------------------------------
        // UNITY LIFECYCLE
        // ----------------------------------------------------------------

        private void Awake()
        {
            // A duplicate destroys its own GameObject; the surviving instance is kept across scene
            // loads.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);

            if (initializeOnAwake)
            {
                Initialize();
            }
        }

        // ----------------------------------------------------------------
        // INITIALIZATION
        // ----------------------------------------------------------------

        /// <summary>
        /// Initialize Firebase SDK
        /// </summary>
        public void Initialize()
        {
            // Returns early only once an attempt has completed, since IsInitialized is set inside
            // the continuation.
            if (IsInitialized)
            {
                if (logStatus) Debug.Log("[Firebase] Already initialized");
                return;
            }

            if (logStatus) Debug.Log("[Firebase] Checking dependencies...");

            // ContinueWithOnMainThread runs the continuation on Unity's main thread, so the state
            // properties change and OnInitialized handlers run there.
            FirebaseApp.CheckAndFixDependenciesAsync().ContinueWithOnMainThread(task =>
            {
                // task.Result rethrows if the dependency check faulted, so that case is handled
                // first and reported as a failed initialization.
                if (task.IsFaulted || task.IsCanceled)
                {
                    IsAvailable = false;
                    IsInitialized = true;
                    InitError = $"Firebase dependency check failed: {task.Exception?.GetBaseException().Message}";
                    Debug.LogError($"[Firebase] ❌ {InitError}");
                    OnInitialized?.Invoke(false);
                    return;
                }
                var dependencyStatus = task.Result;

                // Any status other than Available counts as a failure, and its name is written
                // into InitError.
                if (dependencyStatus == DependencyStatus.Available)
                {
                    // App is assigned only on success and stays null when initialization fails.
                    App = FirebaseApp.DefaultInstance;
                    IsAvailable = true;
                    IsInitialized = true;
                    
                    if (logStatus) Debug.Log("[Firebase] ✅ Initialized successfully");
                    
                    OnInitialized?.Invoke(true);
                }
                else
                {
                    IsAvailable = false;
                    IsInitialized = true;
                    InitError = $"Firebase dependency error: {dependencyStatus}";
                    
                    Debug.LogError($"[Firebase] ❌ {InitError}");
                    
                    OnInitialized?.Invoke(false);
                }
            });
        }

        /// <summary>
        /// Wait for Firebase to initialize
        /// </summary>
        public async Task<bool> WaitForInitializationAsync()
        {
            // Polls every 100 ms. The wait never ends if initialization is never started.
            while (!IsInitialized)
            {
                await Task.Delay(100);
            }
            // Returns IsAvailable, so an initialization that finished but failed yields false
            // instead of throwing.
            return IsAvailable;
        }
    }
}
