// Stand-in for Firebase Cloud Functions (namespace Firebase.Functions): callable functions run
// in-process. Only the two the scripts call exist, checkNickname and registerNickname, and they work
// against the Firestore and Auth stand-ins; any other name fails like an unknown function.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Firebase.Auth;
using Firebase.Firestore;

namespace Firebase.Functions
{
    public sealed class FirebaseFunctions
    {
        private FirebaseFunctions() { }

        // The region only chooses a deployment; locally there is just this one.
        public static FirebaseFunctions GetInstance(string region) => new FirebaseFunctions();

        public HttpsCallableReference GetHttpsCallable(string name) => new HttpsCallableReference(name);
    }

    public sealed class HttpsCallableReference
    {
        private readonly string _name;

        internal HttpsCallableReference(string name) { _name = name; }

        /// <summary>
        /// Runs the named function in this process on the caller's own dictionary, with no
        /// serialization round trip. An unknown name throws FirebaseException with
        /// FirebaseData.NotFound, where the SDK raises a FunctionsException with a NotFound code.
        /// </summary>
        public async Task<HttpsCallableResult> CallAsync(object data) => new HttpsCallableResult(_name switch
        {
            "checkNickname" => await Nicknames.CheckAsync(data as IDictionary),
            "registerNickname" => await Nicknames.RegisterAsync(data as IDictionary),
            _ => throw new FirebaseException(FirebaseData.NotFound, $"Function {_name} not found")
        });
    }

    public sealed class HttpsCallableResult
    {
        internal HttpsCallableResult(object data) { Data = data; }

        public object Data { get; }
    }

    // A nickname is owned through nicknames/{lowercased name} = {uid, nickname, createdAt}; the
    // owner's public profile document gets displayName (and nicknameChangedAt on a change).
    internal static class Nicknames
    {
        internal const string ProfileDocument = "profiles/{0}";
        private static readonly Regex Valid = new Regex(@"^[가-힣a-zA-Z0-9]{2,12}$");
        private const string InvalidText = "Nickname must be 2-12 Hangul letters, Latin letters or digits";
        private const string TakenText = "Nickname is already taken";

        // {available: bool, error?: string}; a name is available when nobody (else) owns it.
        internal static async Task<Dictionary<string, object>> CheckAsync(IDictionary args)
        {
            var nickname = NicknameArg(args);
            if (!Valid.IsMatch(nickname)) return new Dictionary<string, object> { ["available"] = false, ["error"] = InvalidText };
            var owner = await FirebaseFirestore.DefaultInstance.Collection("nicknames").Document(nickname.ToLowerInvariant()).GetSnapshotAsync();
            var uid = FirebaseAuth.DefaultInstance.CurrentUser?.UserId;
            return new Dictionary<string, object> { ["available"] = !owner.Exists || OwnedBy(owner, uid) };
        }

        // {success: bool, nickname?: string, error?: string}. Needs a signed-in user; releases the
        // user's previous name.
        internal static async Task<Dictionary<string, object>> RegisterAsync(IDictionary args)
        {
            var nickname = NicknameArg(args);
            bool isChange = args["isChange"] is bool change && change;
            var user = FirebaseAuth.DefaultInstance.CurrentUser
                ?? throw new FirebaseException(FirebaseData.Unauthenticated, "registerNickname needs a signed-in user");
            if (!Valid.IsMatch(nickname)) return new Dictionary<string, object> { ["success"] = false, ["error"] = InvalidText };

            var db = FirebaseFirestore.DefaultInstance;
            var nameRef = db.Collection("nicknames").Document(nickname.ToLowerInvariant());
            var profileRef = db.Document(string.Format(ProfileDocument, user.UserId));
            bool taken = false;
            await db.RunTransactionAsync(async t =>
            {
                var name = await t.GetSnapshotAsync(nameRef);
                if (name.Exists && !OwnedBy(name, user.UserId))
                {
                    taken = true;
                    return;
                }
                DocumentReference oldRef = null;
                var profile = await t.GetSnapshotAsync(profileRef);
                if (profile.TryGetValue("displayName", out string old) && Valid.IsMatch(old)
                    && !string.Equals(old, nickname, StringComparison.OrdinalIgnoreCase))
                {
                    oldRef = db.Collection("nicknames").Document(old.ToLowerInvariant());
                    if (!OwnedBy(await t.GetSnapshotAsync(oldRef), user.UserId)) oldRef = null;
                }
                if (oldRef != null) t.Delete(oldRef);
                t.Set(nameRef, new Dictionary<string, object>
                {
                    ["uid"] = user.UserId, ["nickname"] = nickname, ["createdAt"] = FieldValue.ServerTimestamp
                });
                var profileFields = new Dictionary<string, object> { ["displayName"] = nickname };
                if (isChange) profileFields["nicknameChangedAt"] = FieldValue.ServerTimestamp;
                t.Set(profileRef, profileFields, SetOptions.MergeAll);
            });
            if (taken) return new Dictionary<string, object> { ["success"] = false, ["error"] = TakenText };
            await user.UpdateUserProfileAsync(new UserProfile { DisplayName = nickname });
            return new Dictionary<string, object> { ["success"] = true, ["nickname"] = nickname };
        }

        private static string NicknameArg(IDictionary args) =>
            (args?["nickname"] as string)?.Trim() ?? throw new FirebaseException(FirebaseData.InvalidArgument, "nickname is required");

        private static bool OwnedBy(DocumentSnapshot name, string uid) =>
            uid != null && name.TryGetValue("uid", out string owner) && owner == uid;
    }
}
