// Stand-in for Firebase Authentication (namespace Firebase.Auth): a local sign-in service. Accounts
// (anonymous or e-mail/password) and the signed-in user are kept in auth.json in the data folder, so
// the next start finds the same user signed in. Failures are FirebaseExceptions whose ErrorCode is
// an AuthError, as AuthManager reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Firebase.Auth
{
    /// <summary>
    /// Keeps a list of accounts and the signed-in user in memory, rebuilt from auth.json when a
    /// FirebaseAuth is created and rewritten in full by Save whenever an account or the signed-in
    /// user changes. A FirebaseUser's link, profile and delete calls go back to the FirebaseAuth
    /// that loaded or created it, which rejects users no longer in its list. Every call finishes at
    /// once: results come back as already completed or faulted tasks, not after a round trip to a
    /// server as with the real service. Of the AuthError codes only InvalidEmail, WrongPassword,
    /// UserNotFound, EmailAlreadyInUse and WeakPassword are ever raised here, so network and
    /// rate-limit errors never occur.
    /// </summary>
    public enum AuthError
    {
        InvalidEmail = 1,
        WrongPassword,
        UserNotFound,
        EmailAlreadyInUse,
        WeakPassword,
        NetworkRequestFailed,
        TooManyRequests,
        CredentialAlreadyInUse
    }

    public sealed class FirebaseAuth
    {
        private static FirebaseAuth _default;
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        private readonly string _folder;
        private readonly List<FirebaseUser> _accounts = new List<FirebaseUser>();
        private readonly List<(EventHandler handler, SynchronizationContext context)> _handlers =
            new List<(EventHandler, SynchronizationContext)>();

        // One instance per data folder and start of the engine (EngineLoop.Reset): a new one reads that folder's auth.json.
        public static FirebaseAuth DefaultInstance
        {
            get
            {
                var folder = FirebaseData.Folder;
                if (_default == null || _default._folder != folder || _default._generation != UnityEngine.EngineLoop.Generation) _default = new FirebaseAuth(folder);
                return _default;
            }
        }

        private readonly int _generation = UnityEngine.EngineLoop.Generation;

        private FirebaseAuth(string folder)
        {
            _folder = folder;
            var file = Path.Combine(folder, "auth.json");
            if (!File.Exists(file)) return;
            var saved = JsonConvert.DeserializeObject<AuthFile>(File.ReadAllText(file),
                new JsonSerializerSettings { ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor });
            foreach (var user in saved?.Accounts ?? new List<FirebaseUser>())
            {
                user.auth = this;
                _accounts.Add(user);
            }
            CurrentUser = _accounts.Find(u => u.uid == saved?.CurrentUserId);
        }

        public FirebaseUser CurrentUser { get; private set; }

        // Raised when the signed-in user changes; each handler is called on the SynchronizationContext
        // it subscribed from (posted, like the SDK's main-thread callbacks), or directly without one.
        public event EventHandler StateChanged
        {
            add { lock (_handlers) _handlers.Add((value, SynchronizationContext.Current)); }
            remove
            {
                lock (_handlers)
                {
                    int i = _handlers.FindLastIndex(h => h.handler == value);
                    if (i >= 0) _handlers.RemoveAt(i);
                }
            }
        }

        public Task<AuthResult> SignInAnonymouslyAsync()
        {
            // A signed-in anonymous user is kept; anyone else is replaced by a new anonymous account.
            if (CurrentUser != null && CurrentUser.anonymous) return Task.FromResult(new AuthResult(CurrentUser));
            return SignIn(AddAccount(null, null, true));
        }

        public Task<AuthResult> SignInWithEmailAndPasswordAsync(string email, string password)
        {
            if (!IsEmail(email)) return Task.FromException<AuthResult>(Error(AuthError.InvalidEmail, $"Invalid e-mail address: {email}"));
            var user = FindByEmail(email);
            if (user == null) return Task.FromException<AuthResult>(Error(AuthError.UserNotFound, $"No account for {email}"));
            if (user.password != password) return Task.FromException<AuthResult>(Error(AuthError.WrongPassword, "Wrong password"));
            return SignIn(user);
        }

        public Task<AuthResult> CreateUserWithEmailAndPasswordAsync(string email, string password)
        {
            var error = CheckNewCredential(email, password);
            if (error != null) return Task.FromException<AuthResult>(error);
            return SignIn(AddAccount(email, password, false));
        }

        // No mail leaves this machine: the address is checked as the service would, and that is all.
        public Task SendPasswordResetEmailAsync(string email)
        {
            if (!IsEmail(email)) return Task.FromException(Error(AuthError.InvalidEmail, $"Invalid e-mail address: {email}"));
            if (FindByEmail(email) == null) return Task.FromException(Error(AuthError.UserNotFound, $"No account for {email}"));
            return Task.CompletedTask;
        }

        public void SignOut()
        {
            if (CurrentUser == null) return;
            CurrentUser = null;
            Save();
            RaiseStateChanged();
        }

        internal Task<AuthResult> Link(FirebaseUser user, Credential credential)
        {
            if (!_accounts.Contains(user)) return Task.FromException<AuthResult>(Error(AuthError.UserNotFound, "The account no longer exists"));
            if (!user.anonymous) return Task.FromException<AuthResult>(new FirebaseException(0, "The account already has an e-mail sign-in"));
            var error = CheckNewCredential(credential.Email, credential.Password);
            if (error != null) return Task.FromException<AuthResult>(error);
            user.email = credential.Email;
            user.password = credential.Password;
            user.anonymous = false;
            Save();
            return Task.FromResult(new AuthResult(user));
        }

        internal Task UpdateProfile(FirebaseUser user, UserProfile profile)
        {
            if (!_accounts.Contains(user)) return Task.FromException(Error(AuthError.UserNotFound, "The account no longer exists"));
            // Only the display name is stored, unlike the SDK's UserProfile, which also carries a
            // photo URL that this stub has no field for.
            user.displayName = profile.DisplayName;
            Save();
            return Task.CompletedTask;
        }

        internal Task Delete(FirebaseUser user)
        {
            if (!_accounts.Remove(user)) return Task.FromException(Error(AuthError.UserNotFound, "The account no longer exists"));
            bool wasCurrent = CurrentUser == user;
            if (wasCurrent) CurrentUser = null;
            Save();
            if (wasCurrent) RaiseStateChanged();
            return Task.CompletedTask;
        }

        private FirebaseException CheckNewCredential(string email, string password)
        {
            if (!IsEmail(email)) return Error(AuthError.InvalidEmail, $"Invalid e-mail address: {email}");
            if (password == null || password.Length < 6) return Error(AuthError.WeakPassword, "The password needs at least 6 characters");
            if (FindByEmail(email) != null) return Error(AuthError.EmailAlreadyInUse, $"{email} is already used by another account");
            return null;
        }

        private FirebaseUser AddAccount(string email, string password, bool anonymous)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var uid = new char[28];
            for (int i = 0; i < uid.Length; i++) uid[i] = chars[Random.Shared.Next(chars.Length)];
            var user = new FirebaseUser { uid = new string(uid), email = email, password = password, anonymous = anonymous, auth = this };
            _accounts.Add(user);
            return user;
        }

        private Task<AuthResult> SignIn(FirebaseUser user)
        {
            bool changed = CurrentUser != user;
            CurrentUser = user;
            Save();
            if (changed) RaiseStateChanged();
            return Task.FromResult(new AuthResult(user));
        }

        private void RaiseStateChanged()
        {
            (EventHandler handler, SynchronizationContext context)[] handlers;
            lock (_handlers) handlers = _handlers.ToArray();
            foreach (var entry in handlers)
            {
                if (entry.context == null) entry.handler(this, EventArgs.Empty);
                else entry.context.Post(_ =>
                {
                    bool subscribed;
                    lock (_handlers) subscribed = _handlers.Contains(entry);
                    if (subscribed) entry.handler(this, EventArgs.Empty);
                }, null);
            }
        }

        private FirebaseUser FindByEmail(string email) =>
            _accounts.Find(u => u.email != null && string.Equals(u.email, email, StringComparison.OrdinalIgnoreCase));

        private static bool IsEmail(string email) => email != null && EmailPattern.IsMatch(email);

        private static FirebaseException Error(AuthError code, string message) => new FirebaseException((int)code, message);

        private void Save()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "auth.json"),
                JsonConvert.SerializeObject(new AuthFile { CurrentUserId = CurrentUser?.uid, Accounts = _accounts }, Formatting.Indented));
        }

        private sealed class AuthFile
        {
            [JsonProperty("currentUserId")] public string CurrentUserId;
            [JsonProperty("accounts")] public List<FirebaseUser> Accounts;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class FirebaseUser
    {
        [JsonProperty("userId")] internal string uid;
        [JsonProperty("anonymous")] internal bool anonymous;
        [JsonProperty("email")] internal string email;
        [JsonProperty("password")] internal string password;
        [JsonProperty("displayName")] internal string displayName;
        internal FirebaseAuth auth;

        internal FirebaseUser() { }

        public string UserId => uid;
        public string Email => email;
        public string DisplayName => displayName;
        public bool IsAnonymous => anonymous;

        // Gives this (anonymous) user an e-mail sign-in; the user id stays the same.
        public Task<AuthResult> LinkWithCredentialAsync(Credential credential) => auth.Link(this, credential);

        public Task UpdateUserProfileAsync(UserProfile profile) => auth.UpdateProfile(this, profile);

        public Task DeleteAsync() => auth.Delete(this);
    }

    public sealed class AuthResult
    {
        internal AuthResult(FirebaseUser user) { User = user; }

        public FirebaseUser User { get; }
    }

    public sealed class Credential
    {
        internal readonly string Email, Password;

        internal Credential(string email, string password) { Email = email; Password = password; }
    }

    public static class EmailAuthProvider
    {
        public static Credential GetCredential(string email, string password) => new Credential(email, password);
    }

    public sealed class UserProfile
    {
        public string DisplayName { get; set; }
    }
}
