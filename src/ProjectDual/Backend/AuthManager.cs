/*
 * Wraps Firebase Authentication in a scene singleton that waits for FirebaseManager to finish
 * starting, then restores a cached session or, if enabled, signs in anonymously. Each public
 * operation checks its inputs and calls the SDK asynchronously. It caches the resulting user in
 * _currentUser, updates State, raises OnAuthStateChanged plus OnSignedIn or OnSignedOut, and
 * reports SDK exceptions as an AuthResult. GetAuthErrorMessage turns SDK error codes into
 * localized text. A static dispatcher, created before the first scene loads, drains a locked queue
 * of actions in Update so the callback-style SignInAnonymous can hand its result back to Unity's
 * main thread.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Firebase;
using Firebase.Auth;

namespace ProjectDual.Backend
{
    // ================================================================
    // AUTH RESULT
    // ================================================================

    /// <summary>
    /// Authentication result with optional error
    /// </summary>
    public struct AuthResult
    {
        /// <summary>
        /// Set only by the two factory methods below; a Failed result leaves UserId and Email null,
        /// and a Succeeded result leaves ErrorMessage null.
        /// </summary>
        public bool Success;
        public string UserId;
        public string Email;
        public string ErrorMessage;
        /// <summary>
        /// Holds the manager's State at the moment the result was built, so callers can tell an
        /// anonymous session from an email one without reading AuthManager again.
        /// </summary>
        public AuthState State;

        public static AuthResult Succeeded(string userId, string email, AuthState state)
        {
            return new AuthResult
            {
                Success = true,
                UserId = userId,
                Email = email,
                State = state
            };
        }

        /// <summary>
        /// Every failure path in AuthManager passes AuthState.Error explicitly, so the default
        /// matches what callers already send.
        /// </summary>
        public static AuthResult Failed(string error, AuthState state = AuthState.Error)
        {
            return new AuthResult
            {
                Success = false,
                ErrorMessage = error,
                State = state
            };
        }
    }

    // ================================================================
    // AUTH MANAGER
    // ================================================================

    /// <summary>
    /// Manages Firebase Authentication
    /// Supports anonymous, email/password, and linking accounts
    /// </summary>
    public class AuthManager : MonoBehaviour
    {
        // ----------------------------------------------------------------
        // SINGLETON
        // ----------------------------------------------------------------
        
        private static AuthManager _instance;
        
        /// <summary>
        /// Finds an existing component in the scene but never creates one, so this returns null
        /// when no AuthManager is present; a found instance is cached in _instance for later calls.
        /// </summary>
        public static AuthManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<AuthManager>();
                }
                return _instance;
            }
        }

        // ----------------------------------------------------------------
        // STATE
        // ----------------------------------------------------------------

        public AuthState State { get; private set; } = AuthState.NotInitialized;
        public FirebaseUser CurrentUser => _currentUser;
        public bool IsSignedIn => _currentUser != null;
        /// <summary>
        /// These read the cached user rather than the SDK, so they reflect the last value stored by
        /// the methods below or by OnAuthStateChangedInternal; with no user, IsAnonymous is false
        /// and UserId and Email are empty strings.
        /// </summary>
        public bool IsAnonymous => _currentUser?.IsAnonymous ?? false;
        public string UserId => _currentUser?.UserId ?? string.Empty;
        public string Email => _currentUser?.Email ?? string.Empty;
        /// <summary>
        /// Falls back to "Guest" both when nobody is signed in and when the signed-in user's
        /// display name is null; an empty name is returned as is.
        /// </summary>
        public string DisplayName => _currentUser?.DisplayName ?? "Guest";

        // ----------------------------------------------------------------
        // EVENTS
        // ----------------------------------------------------------------

        public event Action<AuthState> OnAuthStateChanged;
        public event Action<AuthResult> OnSignedIn;
        public event Action OnSignedOut;

        // ----------------------------------------------------------------
        // PRIVATE FIELDS
        // ----------------------------------------------------------------

        [Header("Settings")]
        [SerializeField] private bool autoSignInAnonymous = true;
        /// <summary>
        /// Gates the informational logs; failures of sign-in, account creation, linking and
        /// password reset are logged with Debug.LogError regardless of this flag.
        /// </summary>
        [SerializeField] private bool logStatus = true;

        private FirebaseAuth _auth;
        private FirebaseUser _currentUser;

        // ----------------------------------------------------------------
        // UNITY LIFECYCLE
        // ----------------------------------------------------------------

        private void Awake()
        {
            // A second AuthManager destroys its whole GameObject, leaving the first as the
            // singleton; unlike FirebaseManager, this object is not marked DontDestroyOnLoad.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        /// <summary>
        /// FirebaseManager.Instance creates a FirebaseManager if none exists, so reading it here
        /// can also start initialization. If initialization already finished, the handler is called
        /// directly, because OnInitialized is raised only from the completion callback and would
        /// not fire again.
        /// </summary>
        private void Start()
        {
            // Wait for Firebase initialization
            if (FirebaseManager.Instance.IsInitialized)
            {
                OnFirebaseInitialized(FirebaseManager.Instance.IsAvailable);
            }
            else
            {
                FirebaseManager.Instance.OnInitialized += OnFirebaseInitialized;
            }
        }

        /// <summary>
        /// Detaches from both event sources so neither FirebaseManager nor the Auth SDK keeps
        /// calling into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (FirebaseManager.Instance != null)
            {
                FirebaseManager.Instance.OnInitialized -= OnFirebaseInitialized;
            }
            
            if (_auth != null)
            {
                _auth.StateChanged -= OnAuthStateChangedInternal;
            }
        }

        // ----------------------------------------------------------------
        // INITIALIZATION
        // ----------------------------------------------------------------

        private void OnFirebaseInitialized(bool success)
        {
            // When Firebase fails to start, State becomes Error without an OnAuthStateChanged
            // event and _auth stays null. Later operations then fail on their null checks, and
            // SignOut does nothing.
            if (!success)
            {
                State = AuthState.Error;
                if (logStatus) Debug.LogError("[Auth] Firebase not available");
                return;
            }

            _auth = FirebaseAuth.DefaultInstance;
            _auth.StateChanged += OnAuthStateChangedInternal;

            // Check for existing session
            _currentUser = _auth.CurrentUser;
            
            // A persisted session yields SignedInAnonymous or SignedInEmail from the user's
            // IsAnonymous flag. Listeners get OnAuthStateChanged followed by OnSignedIn, the same
            // order the sign-in methods use.
            if (_currentUser != null)
            {
                State = _currentUser.IsAnonymous ? AuthState.SignedInAnonymous : AuthState.SignedInEmail;
                if (logStatus) Debug.Log($"[Auth] ✅ Restored session: {UserId} (Anonymous={IsAnonymous})");
                OnAuthStateChanged?.Invoke(State);
                OnSignedIn?.Invoke(AuthResult.Succeeded(UserId, Email, State));
            }
            else
            {
                // State changes to SignedOut here without raising OnAuthStateChanged; the
                // anonymous sign-in that may follow raises its own events.
                State = AuthState.SignedOut;
                if (logStatus) Debug.Log("[Auth] No existing session");
                
                if (autoSignInAnonymous)
                {
                    // The task is discarded; SignInAnonymousAsync catches SDK exceptions itself
                    // and reports them through State and OnAuthStateChanged.
                    _ = SignInAnonymousAsync();
                }
            }
        }

        /// <summary>
        /// Reacts only to the move from a cached user to no user, by raising OnSignedOut; any other
        /// change just replaces _currentUser without touching State or raising sign-in events.
        /// SignOut and DeleteAccountAsync clear _currentUser themselves, so this handler raises
        /// OnSignedOut only while the cached user is still set when the SDK reports the change.
        /// </summary>
        private void OnAuthStateChangedInternal(object sender, EventArgs e)
        {
            var newUser = _auth?.CurrentUser;
            
            if (newUser != _currentUser)
            {
                if (newUser == null && _currentUser != null)
                {
                    if (logStatus) Debug.Log("[Auth] User signed out");
                    OnSignedOut?.Invoke();
                }
                
                _currentUser = newUser;
            }
        }

        // ----------------------------------------------------------------
        // SIGN IN METHODS
        // ----------------------------------------------------------------

        /// <summary>
        /// Sign in anonymously (no account needed)
        /// </summary>
        public async Task<AuthResult> SignInAnonymousAsync()
        {
            // The guards run in order: no SDK fails first. An existing session of either kind then
            // returns success with the current State and raises no events. Only after both checks
            // is State moved to SigningIn.
            if (_auth == null)
            {
                return AuthResult.Failed("Firebase Auth not initialized", AuthState.Error);
            }

            if (IsSignedIn)
            {
                return AuthResult.Succeeded(UserId, Email, State);
            }

            State = AuthState.SigningIn;
            if (logStatus) Debug.Log("[Auth] Signing in anonymously...");

            try
            {
                // State stays SigningIn while the SDK call is pending; the cached user is replaced
                // only after it completes.
                var result = await _auth.SignInAnonymouslyAsync();
                _currentUser = result.User;
                State = AuthState.SignedInAnonymous;

                var authResult = AuthResult.Succeeded(UserId, Email, State);
                
                if (logStatus) Debug.Log($"[Auth] ✅ Anonymous sign in: {UserId}");
                
                // State is set first, then OnAuthStateChanged fires, then OnSignedIn, so handlers
                // of either event already see the new user through UserId and IsAnonymous.
                OnAuthStateChanged?.Invoke(State);
                OnSignedIn?.Invoke(authResult);
                
                return authResult;
            }
            catch (Exception ex)
            {
                State = AuthState.Error;
                var authResult = AuthResult.Failed(GetAuthErrorMessage(ex), AuthState.Error);
                
                Debug.LogError($"[Auth] ❌ Anonymous sign in failed: {authResult.ErrorMessage}");
                OnAuthStateChanged?.Invoke(State);
                
                return authResult;
            }
        }

        /// <summary>
        /// Sign in anonymously (callback version)
        /// </summary>
        public void SignInAnonymous(Action<AuthResult> callback = null)
        {
            // ContinueWith may run its continuation off the main thread, so the callback is queued
            // for UnityMainThreadDispatcher to run in a later Update. SignInAnonymousAsync turns
            // SDK exceptions into a Failed result, so task.Result yields that result rather than
            // the exception.
            SignInAnonymousAsync().ContinueWith(task =>
            {
                UnityMainThreadDispatcher.Enqueue(() => callback?.Invoke(task.Result));
            });
        }

        /// <summary>
        /// Sign in with email and password
        /// </summary>
        public async Task<AuthResult> SignInWithEmailAsync(string email, string password)
        {
            if (_auth == null)
            {
                return AuthResult.Failed("Firebase Auth not initialized", AuthState.Error);
            }

            // No length check is made here, unlike account creation, so a short password goes to
            // the SDK and any rejection comes back through GetAuthErrorMessage.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                return AuthResult.Failed("Email and password are required", AuthState.Error);
            }

            // There is no IsSignedIn guard, so signing in by email while a session exists replaces
            // the cached user on success.
            State = AuthState.SigningIn;
            if (logStatus) Debug.Log($"[Auth] Signing in with email: {email}");

            try
            {
                var result = await _auth.SignInWithEmailAndPasswordAsync(email, password);
                _currentUser = result.User;
                State = AuthState.SignedInEmail;

                var authResult = AuthResult.Succeeded(UserId, Email, State);
                
                if (logStatus) Debug.Log($"[Auth] ✅ Email sign in: {UserId}");
                
                OnAuthStateChanged?.Invoke(State);
                OnSignedIn?.Invoke(authResult);
                
                return authResult;
            }
            catch (Exception ex)
            {
                // A failed attempt sets State to Error even if an earlier session is still cached,
                // so IsSignedIn can be true while State is Error.
                State = AuthState.Error;
                var authResult = AuthResult.Failed(GetAuthErrorMessage(ex), AuthState.Error);
                
                Debug.LogError($"[Auth] ❌ Email sign in failed: {authResult.ErrorMessage}");
                OnAuthStateChanged?.Invoke(State);
                
                return authResult;
            }
        }

        /// <summary>
        /// Create new account with email and password
        /// </summary>
        public async Task<AuthResult> CreateAccountWithEmailAsync(string email, string password)
        {
            if (_auth == null)
            {
                return AuthResult.Failed("Firebase Auth not initialized", AuthState.Error);
            }

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                return AuthResult.Failed("Email and password are required", AuthState.Error);
            }

            // The minimum length is checked locally: "abc12" (5 characters) fails here without a
            // network call, while "abc123" is passed on to the SDK.
            if (password.Length < 6)
            {
                return AuthResult.Failed("Password must be at least 6 characters", AuthState.Error);
            }

            State = AuthState.SigningIn;
            if (logStatus) Debug.Log($"[Auth] Creating account: {email}");

            try
            {
                // On success the SDK returns the newly created user, who is treated as signed in
                // by email straight away, with OnAuthStateChanged then OnSignedIn.
                var result = await _auth.CreateUserWithEmailAndPasswordAsync(email, password);
                _currentUser = result.User;
                State = AuthState.SignedInEmail;

                var authResult = AuthResult.Succeeded(UserId, Email, State);
                
                if (logStatus) Debug.Log($"[Auth] ✅ Account created: {UserId}");
                
                OnAuthStateChanged?.Invoke(State);
                OnSignedIn?.Invoke(authResult);
                
                return authResult;
            }
            catch (Exception ex)
            {
                State = AuthState.Error;
                var authResult = AuthResult.Failed(GetAuthErrorMessage(ex), AuthState.Error);
                
                Debug.LogError($"[Auth] ❌ Create account failed: {authResult.ErrorMessage}");
                OnAuthStateChanged?.Invoke(State);
                
                return authResult;
            }
        }

        /// <summary>
        /// Link anonymous account to email/password
        /// </summary>
        public async Task<AuthResult> LinkAnonymousToEmailAsync(string email, string password)
        {
            // Only a cached anonymous user can be linked. No SDK or no user fails with "Not signed
            // in", and an email user fails before the email and password are checked.
            if (_auth == null || _currentUser == null)
            {
                return AuthResult.Failed("Not signed in", AuthState.Error);
            }

            if (!IsAnonymous)
            {
                return AuthResult.Failed("Already linked to an account", AuthState.Error);
            }

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                return AuthResult.Failed("Email and password are required", AuthState.Error);
            }

            if (password.Length < 6)
            {
                return AuthResult.Failed("Password must be at least 6 characters", AuthState.Error);
            }

            if (logStatus) Debug.Log($"[Auth] Linking anonymous account to: {email}");

            try
            {
                // The email credential is attached to the current anonymous user instead of
                // signing in a new one. result.User replaces the cached user, and State moves from
                // SignedInAnonymous to SignedInEmail.
                var credential = EmailAuthProvider.GetCredential(email, password);
                var result = await _currentUser.LinkWithCredentialAsync(credential);
                _currentUser = result.User;
                State = AuthState.SignedInEmail;

                var authResult = AuthResult.Succeeded(UserId, Email, State);
                
                if (logStatus) Debug.Log($"[Auth] ✅ Account linked: {UserId} -> {email}");
                
                // A link raises only OnAuthStateChanged; OnSignedIn listeners are not notified.
                OnAuthStateChanged?.Invoke(State);
                
                return authResult;
            }
            catch (Exception ex)
            {
                // Unlike the sign-in methods, a failed link leaves State unchanged and raises no
                // event, so the anonymous session stays as it was.
                var authResult = AuthResult.Failed(GetAuthErrorMessage(ex), AuthState.Error);
                Debug.LogError($"[Auth] ❌ Link account failed: {authResult.ErrorMessage}");
                return authResult;
            }
        }

        // ----------------------------------------------------------------
        // SIGN OUT
        // ----------------------------------------------------------------

        /// <summary>
        /// Sign out current user
        /// </summary>
        public void SignOut()
        {
            if (_auth == null) return;

            if (logStatus) Debug.Log("[Auth] Signing out...");

            // The cache and State are cleared right after the SDK call, and OnAuthStateChanged
            // fires before OnSignedOut. With no SDK, the method returns without raising anything.
            _auth.SignOut();
            _currentUser = null;
            State = AuthState.SignedOut;

            OnAuthStateChanged?.Invoke(State);
            OnSignedOut?.Invoke();

            if (logStatus) Debug.Log("[Auth] ✅ Signed out");
        }

        // ----------------------------------------------------------------
        // PASSWORD RESET
        // ----------------------------------------------------------------

        /// <summary>
        /// Send password reset email
        /// </summary>
        public async Task<AuthResult> SendPasswordResetEmailAsync(string email)
        {
            if (_auth == null)
            {
                return AuthResult.Failed("Firebase Auth not initialized", AuthState.Error);
            }

            if (string.IsNullOrEmpty(email))
            {
                return AuthResult.Failed("Email is required", AuthState.Error);
            }

            if (logStatus) Debug.Log($"[Auth] Sending password reset to: {email}");

            try
            {
                // Needs no signed-in user. Success returns the given email with an empty UserId
                // and the State the manager already had, leaving State and events untouched.
                await _auth.SendPasswordResetEmailAsync(email);
                
                if (logStatus) Debug.Log($"[Auth] ✅ Password reset email sent");
                
                return AuthResult.Succeeded(string.Empty, email, State);
            }
            catch (Exception ex)
            {
                var authResult = AuthResult.Failed(GetAuthErrorMessage(ex), AuthState.Error);
                Debug.LogError($"[Auth] ❌ Password reset failed: {authResult.ErrorMessage}");
                return authResult;
            }
        }

        /// <summary>
        /// Update display name
        /// </summary>
        public async Task<AuthResult> UpdateDisplayNameAsync(string displayName)
        {
            if (_currentUser == null)
            {
                return AuthResult.Failed("Not signed in", AuthState.Error);
            }

            try
            {
                // Only the display name is set on the new profile; State and events are untouched.
                var profile = new UserProfile { DisplayName = displayName };
                await _currentUser.UpdateUserProfileAsync(profile);
                
                if (logStatus) Debug.Log($"[Auth] ✅ Display name updated: {displayName}");
                
                return AuthResult.Succeeded(UserId, Email, State);
            }
            catch (Exception ex)
            {
                return AuthResult.Failed(GetAuthErrorMessage(ex), AuthState.Error);
            }
        }

        /// <summary>
        /// Delete user account
        /// </summary>
        public async Task<AuthResult> DeleteAccountAsync()
        {
            if (_currentUser == null)
            {
                return AuthResult.Failed("Not signed in", AuthState.Error);
            }

            if (logStatus) Debug.Log("[Auth] ⚠️ Deleting account...");

            try
            {
                // The cache is cleared only after the SDK confirms deletion. On failure the user
                // stays cached, State keeps its value, and nothing is logged or raised.
                await _currentUser.DeleteAsync();
                _currentUser = null;
                State = AuthState.SignedOut;
                
                if (logStatus) Debug.Log("[Auth] ✅ Account deleted");
                
                OnAuthStateChanged?.Invoke(State);
                OnSignedOut?.Invoke();
                
                // Both ids in the result are empty and its State is SignedOut.
                return AuthResult.Succeeded(string.Empty, string.Empty, State);
            }
            catch (Exception ex)
            {
                return AuthResult.Failed(GetAuthErrorMessage(ex), AuthState.Error);
            }
        }

        // ----------------------------------------------------------------
        // HELPERS
        // ----------------------------------------------------------------

        private string GetAuthErrorMessage(Exception ex)
        {
            // Known Firebase Auth error codes become localized text looked up by key through
            // Loc.Get; for example, an EmailAlreadyInUse code returns the text for
            // "auth.email_in_use". Unlisted codes fall back to the SDK's message, and other
            // exceptions return their own Message.
            if (ex is FirebaseException firebaseEx)
            {
                return firebaseEx.ErrorCode switch
                {
                    (int)AuthError.InvalidEmail => Loc.Get("auth.invalid_email"),
                    (int)AuthError.WrongPassword => Loc.Get("auth.wrong_password"),
                    (int)AuthError.UserNotFound => Loc.Get("auth.user_not_found"),
                    (int)AuthError.EmailAlreadyInUse => Loc.Get("auth.email_in_use"),
                    (int)AuthError.WeakPassword => Loc.Get("auth.weak_password"),
                    (int)AuthError.NetworkRequestFailed => Loc.Get("auth.network_error"),
                    (int)AuthError.TooManyRequests => Loc.Get("auth.too_many_requests"),
                    (int)AuthError.CredentialAlreadyInUse => Loc.Get("auth.credential_in_use"),
                    _ => firebaseEx.Message
                };
            }
            return ex.Message;
        }
    }

    // ----------------------------------------------------------------
    // MAIN THREAD DISPATCHER
    // ----------------------------------------------------------------

    /// <summary>
    /// Simple dispatcher for running code on Unity main thread
    /// </summary>
    public static class UnityMainThreadDispatcher
    {
        /// <summary>
        /// Shared between any thread calling Enqueue and the main thread draining it in Update, so
        /// every access goes through lock (_queue).
        /// </summary>
        private static readonly System.Collections.Generic.Queue<Action> _queue = 
            new System.Collections.Generic.Queue<Action>();
        
        private static bool _initialized = false;

        /// <summary>
        /// Runs before the first scene loads and creates a persistent GameObject whose Update does
        /// the draining; the _initialized flag keeps a second one from being made.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            
            var go = new GameObject("MainThreadDispatcher");
            go.AddComponent<DispatcherBehaviour>();
            GameObject.DontDestroyOnLoad(go);
        }

        /// <summary>
        /// Callable from any thread; the action runs on the main thread during a later Update of
        /// the dispatcher object.
        /// </summary>
        public static void Enqueue(Action action)
        {
            lock (_queue)
            {
                _queue.Enqueue(action);
            }
        }

        private class DispatcherBehaviour : MonoBehaviour
        {
            private void Update()
            {
                lock (_queue)
                {
                    // The whole queue is drained each frame while the lock is held. Because C#
                    // locks are reentrant, an action that calls Enqueue on the main thread adds to
                    // the same queue and is run in this same loop. Null actions are skipped.
                    while (_queue.Count > 0)
                    {
                        _queue.Dequeue()?.Invoke();
                    }
                }
            }
        }
    }
}
