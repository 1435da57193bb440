// Test helper: a player past onboarding, seeded in a new data folder, started and tapped into the Lobby.
using System.Linq;
using ProjectDual.App;
using ProjectDual.Backend;
using UnityEngine.SceneManagement;

namespace ProjectDual.Tests
{
    public static class Seed
    {
        public const string Uid = "UID1";
        public const string Open = "{\"enabled\":true,\"weekday\":{\"open\":0,\"close\":24},\"weekend\":{\"open\":0,\"close\":24}}";

        /// <summary>Starts on a player past onboarding (profile fields added by <paramref name="profile"/>) with the given documents, and taps to the Lobby.</summary>
        public static World Lobby(string profile = "", string docs = "", string schedule = Open)
        {
            var dir = World.Folder(
                ("auth.json", "{\"currentUserId\":\"" + Uid + "\",\"accounts\":[{\"userId\":\"" + Uid + "\",\"anonymous\":true}]}"),
                ("PlayerPrefs.json", "{\"ProjectDual_Locale\":\"en\"}"),
                ("firestore.json", "{\"config/pvp_schedule\":" + schedule + ","
                + "\"users/" + Uid + "/data/profile\":{\"displayName\":\"Tester\",\"tutorialCompleted\":true,\"basicDeckGranted\":true,"
                + "\"starterDeckGranted\":true,\"tosAccepted\":true,\"rating\":1000,\"gold\":500,\"selectedDeckId\":\"deck1\"" + profile + "},"
                + "\"users/" + Uid + "/decks/deck1\":{\"id\":\"deck1\",\"name\":\"Fire Deck\",\"createdAt\":{\"__timestamp\":\"2026-01-01T00:00:00Z\"},"
                + "\"cards\":[" + string.Join(",", new[] { 100, 101, 102, 103, 104, 105, 113, 114, 127, 128, 129, 140, 141, 142, 144 }.SelectMany(id => new[] { id, id })) + "]}" + docs + "}"));
            var w = World.Start(dir);
            w.RunUntil(() => SceneManager.GetActiveScene().name == SceneRouter.TitleSceneName, 10f, "Title");
            w.Do("tap");
            w.RunUntil(() => SceneManager.GetActiveScene().name == SceneRouter.LobbySceneName && UserDataManager.Instance.IsLoaded, 10f, "Lobby");
            w.Run(1f);
            return w;
        }
    }
}
