/*
 * Tests start the app from the Boot scene in a World and check what boot does before Title:
 * AppRoot and its services, the version gate, the card balance patch, PvP hours and sign-in.
 * Config is supplied by seeding a data folder with a firestore.json of documents via Seeded, and
 * World.Start reads that folder. The version document can stop boot on the Boot scene and open a
 * store link; the balance document overrides card and unit data and is cached in PlayerPrefs; the
 * schedule document decides PvpSchedule.IsOpen. Cases that restart on the same folder check that
 * the patch and the anonymous user carry over.
 */
using System.IO;
using System.Threading.Tasks;
using ProjectDual.App;
using ProjectDual.Backend;
using ProjectDual.Cards;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace ProjectDual.Tests
{
    /// <summary>The start: Boot (AppRoot and its services, version gate, balance patch, PvP hours, sign-in) and Title.</summary>
    public class BootTests
    {
        /// <summary>
        /// Writes the given JSON as firestore.json into a new folder from World.Folder and returns
        /// its path for World.Start.
        /// </summary>
        private static string Seeded(string firestoreJson) => World.Folder(("firestore.json", firestoreJson));

        private static string Scene => SceneManager.GetActiveScene().name;

        [Fact]
        public void BootWakesAppRootWithItsServicesAndTitleTapLoadsLobbyWithTheFade()
        {
            using var w = World.Start();
            // A short run lets AppRoot wake and create its services before they are checked.
            w.Run(0.1f);
            var root = AppRoot.I;
            Assert.True(root != null);
            Assert.True(root.SceneRouter != null && root.Addressables != null && root.Net != null && root.Audio != null);
            Assert.True(root.Firebase != null && root.Auth != null && root.UserData != null);
            Assert.True(root.Version != null && root.GameConfig != null && root.Matchmaking != null);

            w.RunUntil(() => Scene == SceneRouter.TitleSceneName, 10f, "Title");
            var fade = SceneTransitionManager.Instance;
            // Title is only checked once the fade-in is finished and the screen is no longer
            // black.
            w.RunUntil(() => !fade.IsBlack && !fade.IsFading, 5f, "Title faded in");
            Assert.Contains("TitleScreen/versionText \"v1.0.0\"", w.Do("screen"));

            // A tap starts the fade out, but the scene stays Title until the fade leads into
            // Lobby.
            w.Do("tap");
            Assert.True(fade.IsFading);
            Assert.Equal(SceneRouter.TitleSceneName, Scene);
            w.RunUntil(() => Scene == SceneRouter.LobbySceneName, 5f, "Lobby");
            // The same AppRoot survives the move to Lobby.
            Assert.True(AppRoot.I == root);
        }

        /// <summary>
        /// The app reports v1.0.0, so a minVersion of 2.0.0 forces an update and opens the store
        /// link, maintenanceMode stops boot without opening anything even with that minVersion, and
        /// a lower minVersion with a higher latestVersion lets boot go on.
        /// </summary>
        [Theory]
        [InlineData("{\"config/app_version\":{\"minVersion\":\"2.0.0\",\"storeUrl\":\"https://store.example/pd\"}}", false, "https://store.example/pd")]
        [InlineData("{\"config/app_version\":{\"maintenanceMode\":true,\"minVersion\":\"2.0.0\",\"storeUrl\":\"https://store.example/pd\"}}", false, null)]
        [InlineData("{\"config/app_version\":{\"minVersion\":\"0.9.0\",\"latestVersion\":\"1.2.0\"}}", true, null)]
        public void VersionGateStopsTheBootOnForceUpdateAndMaintenanceOnly(string firestore, bool reachesTitle, string openedUrl)
        {
            using var w = World.Start(Seeded(firestore));
            // A fixed 6s run instead of RunUntil, because the blocked cases never reach Title.
            w.Run(6f);
            Assert.Equal(reachesTitle ? SceneRouter.TitleSceneName : SceneRouter.BootSceneName, Scene);
            // LastOpenedUrl stays null when boot opens nothing.
            Assert.Equal(openedUrl, Application.LastOpenedUrl);
        }

        [Fact]
        public void BalancePatchOverridesACardAndIsAppliedAgainOnTheNextStart()
        {
            // The cost from the shipped data, read before any World starts, so the patch can be
            // told apart.
            int fileCost = CardContent.Get(101).cost;
            // Balance version 3 raises card 101's cost by 2, sets unit 101's attack to 7 and gives
            // it Taunt as its only keyword.
            var data = Seeded("{\"config/card_balance\":{\"version\":3,\"patchNotes\":\"hound\",\"cardOverrides\":{\"101\":{\"cost\":" + (fileCost + 2) + "}},"
                              + "\"unitOverrides\":{\"101\":{\"atk\":7,\"keywords\":[\"Taunt\"]}}}}");
            using (var w = World.Start(data))
            {
                w.RunUntil(() => Scene == SceneRouter.TitleSceneName, 10f, "Title");
                Assert.Equal(fileCost + 2, CardContent.Get(101).cost);
                Assert.True(Units.UnitContent.TryGetDef(101, out var unit));
                Assert.Equal(7, unit.atk);
                // The override's keyword list leaves Charge off.
                Assert.True(unit.hasTaunt && !unit.hasCharge);
                // The patch version and the patch itself are kept in PlayerPrefs for later starts.
                Assert.Equal(3, PlayerPrefs.GetInt("PatchVersion"));
                Assert.NotEqual("", PlayerPrefs.GetString("PatchCache"));
            }
            using (var w = World.Start(data))
            {
                w.RunUntil(() => Scene == SceneRouter.TitleSceneName, 10f, "Title");
                // On the second start the stored version matches the document's, so the patch
                // isn't new, yet the cached override still applies.
                Assert.False(GameConfigManager.Instance.HasNewPatch);
                Assert.Equal(fileCost + 2, CardContent.Get(101).cost);
            }
        }

        [Fact]
        public void PvpHoursComeFromTheScheduleDocument()
        {
            // Open from 0 to 24 on weekdays and weekends means open at any hour.
            using (var w = World.Start(Seeded("{\"config/pvp_schedule\":{\"enabled\":true,\"weekday\":{\"open\":0,\"close\":24},\"weekend\":{\"open\":0,\"close\":24}}}")))
            {
                w.RunUntil(() => Scene == SceneRouter.TitleSceneName, 10f, "Title");
                Assert.True(GameConfigManager.Instance.PvpSchedule.IsOpen());
            }
            // Open and close both 0 means never open.
            using (var w = World.Start(Seeded("{\"config/pvp_schedule\":{\"enabled\":true,\"weekday\":{\"open\":0,\"close\":0},\"weekend\":{\"open\":0,\"close\":0}}}")))
            {
                w.RunUntil(() => Scene == SceneRouter.TitleSceneName, 10f, "Title");
                Assert.False(GameConfigManager.Instance.PvpSchedule.IsOpen());
            }
        }

        [Fact]
        public void AnonymousSignInFindsTheSameUserOnTheNextStart()
        {
            string uid, data;
            using (var w = World.Start())
            {
                w.RunUntil(() => AuthManager.Instance.IsSignedIn, 5f, "signed in");
                Assert.True(AuthManager.Instance.IsAnonymous);
                // The anonymous user's id and data folder are kept for the restart.
                uid = AuthManager.Instance.UserId;
                data = w.DataFolder;
            }
            using (var w = World.Start(data))
            {
                w.RunUntil(() => AuthManager.Instance.IsSignedIn, 5f, "signed in");
                // The second start on the same folder signs in as the same user.
                Assert.Equal(uid, AuthManager.Instance.UserId);
            }
        }

        [Fact]
        public void EmailCallsWorkAndFailWithTheAuthErrorsAuthManagerHandles()
        {
            using var w = World.Start();
            w.RunUntil(() => AuthManager.Instance.IsSignedIn, 5f, "signed in");
            var auth = AuthManager.Instance;
            var uid = auth.UserId;

            // Linking an email to the anonymous account keeps its user id and moves it to the
            // email sign-in state.
            var linked = w.Wait(auth.LinkAnonymousToEmailAsync("a@pd.test", "secret1"), 5f);
            Assert.True(linked.Success);
            Assert.Equal(uid, auth.UserId);
            Assert.Equal(AuthState.SignedInEmail, auth.State);
            Assert.True(w.Wait(auth.UpdateDisplayNameAsync("Hero"), 5f).Success);
            Assert.Equal("Hero", auth.DisplayName);

            auth.SignOut();
            Assert.False(auth.IsSignedIn);
            // Each failure is reported with the matching localised message from Loc.
            Assert.Equal(Loc.Get("auth.wrong_password"), w.Wait(auth.SignInWithEmailAsync("a@pd.test", "wrong11"), 5f).ErrorMessage);
            Assert.Equal(Loc.Get("auth.user_not_found"), w.Wait(auth.SignInWithEmailAsync("b@pd.test", "secret1"), 5f).ErrorMessage);
            Assert.Equal(Loc.Get("auth.invalid_email"), w.Wait(auth.SignInWithEmailAsync("not-an-email", "secret1"), 5f).ErrorMessage);
            // The address differs only in letter case from the linked one and still counts as in
            // use.
            Assert.Equal(Loc.Get("auth.email_in_use"), w.Wait(auth.CreateAccountWithEmailAsync("A@pd.test", "secret2"), 5f).ErrorMessage);
            // A reset mail fails for an unknown address and succeeds for the linked one.
            Assert.False(w.Wait(auth.SendPasswordResetEmailAsync("b@pd.test"), 5f).Success);
            Assert.True(w.Wait(auth.SendPasswordResetEmailAsync("a@pd.test"), 5f).Success);

            var signedIn = w.Wait(auth.SignInWithEmailAsync("a@pd.test", "secret1"), 5f);
            Assert.True(signedIn.Success);
            Assert.Equal(uid, signedIn.UserId);
            // Deleting the account signs it out, and its address then reads as unknown.
            Assert.True(w.Wait(auth.DeleteAccountAsync(), 5f).Success);
            Assert.False(auth.IsSignedIn);
            Assert.Equal(Loc.Get("auth.user_not_found"), w.Wait(auth.SignInWithEmailAsync("a@pd.test", "secret1"), 5f).ErrorMessage);
        }
    }
}
