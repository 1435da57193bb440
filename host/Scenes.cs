// The scene builders: the root objects each scene has, in place of the absent scene files.
// Placeholders (stubs/UnityEngine/Placeholders.cs) fill the fields these roots leave empty.
using ProjectDual.App;
using ProjectDual.Audio;
using ProjectDual.Backend;
using ProjectDual.Localization;
using ProjectDual.Net;
using UnityEngine;

namespace ProjectDual.Host
{
    public static class Scenes
    {
        public static void Register()
        {
            EngineLoop.RegisterScene(SceneRouter.BootSceneName, BuildBoot);
            EngineLoop.RegisterScene(SceneRouter.TitleSceneName, BuildTitle);
            EngineLoop.RegisterScene(SceneRouter.LobbySceneName, BuildLobby);
            EngineLoop.RegisterScene(SceneRouter.BattleSceneName, BuildBattle);
        }

        /// <summary>AppRoot with its services as children.</summary>
        private static void BuildBoot()
        {
            var root = new GameObject("AppRoot");
            Child<SceneRouter>(root);
            Child<AddressablesBootstrap>(root);
            Child<NetRunnerController>(root);
            Child<AudioManager>(root);
            Child<FirebaseManager>(root);
            Child<AuthManager>(root);
            Child<UserDataManager>(root);
            Child<VersionChecker>(root);
            Child<GameConfigManager>(root);
            Child<MatchmakingManager>(root);
            Child<SceneTransitionManager>(root);
            Child<LocaleManager>(root);
            Child<ProjectDual.Campaign.CampaignManager>(root);
            Child<ProjectDual.Achievement.AchievementManager>(root);
            root.AddComponent<AppRoot>();
        }

        private static void BuildTitle()
        {
            new GameObject("TitleScreen").AddComponent<TitleScreenController>();
        }

        private static void BuildLobby()
        {
            var root = new GameObject("Lobby");
            var lobby = root.AddComponent<ProjectDual.UI.Lobby.LobbyUIController>();
            LobbyModes.Build(root, lobby);
        }

        private static void BuildBattle()
        {
        }

        private static T Child<T>(GameObject parent) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }
    }
}
