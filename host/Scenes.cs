// The scene builders: the root objects each scene has, in place of the absent scene files.
// Placeholders (stubs/UnityEngine/Placeholders.cs) fill the fields these roots leave empty.
using System.Reflection;
using Fusion;
using ProjectDual.App;
using ProjectDual.Audio;
using ProjectDual.Backend;
using ProjectDual.CameraControl;
using ProjectDual.Localization;
using ProjectDual.Net;
using ProjectDual.Tutorial;
using ProjectDual.UI.Battle;
using ProjectDual.Units;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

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

        /// <summary>
        /// BattleNetGameManager on its NetworkObject (spawned when the runner loads the scene), the
        /// camera, the two boards with their twelve cells each, and the battle screen's roots.
        /// </summary>
        private static void BuildBattle()
        {
            var cameraGo = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraGo.AddComponent<Camera>();
            cameraGo.AddComponent<CameraZoomController>();

            var gmGo = new GameObject("BattleNetGameManager");
            gmGo.AddComponent<NetworkObject>();
            var gm = gmGo.AddComponent<BattleNetGameManager>();
            Serialized(gm, "lobbySceneBuildIndex", SceneUtility.GetBuildIndexByScenePath("Assets/_Project/Scenes/Lobby.unity"));

            // The local state is handed its manager when the manager spawns.
            EngineLoop.LeaveUnassigned(Root<LocalPlayerState>(), "_gm");
            Root<BattleStateManager>();

            var localBoard = Board("LocalBoard", BoardSide.Local, gm);
            var enemyBoard = Board("EnemyBoard", BoardSide.Enemy, gm);
            var binder = Root<BoardWorldViewBinder>();
            binder.manager = gm;
            binder.localView = localBoard;
            binder.enemyView = enemyBoard;

            // Board clicks reach the HUD; the combat controller follows the selection it makes.
            var combat = Root<CombatInputController>();
            EngineLoop.LeaveUnassigned(combat, "boardSelectionManager");
            Root<BoardSelectionManager>();
            Root<UnitSelectionManager>();
            Root<TutorialManager>();

            Root<EventSystem>();
            var canvas = new GameObject("BattleCanvas");
            canvas.AddComponent<Canvas>();
            var hand = Hand(canvas, "HandView");
            var enemyHand = Hand(canvas, "EnemyHandView");
            var hud = Child<BattleHUDController>(canvas);
            Serialized(hud, "handView", hand);
            Serialized(hud, "enemyHandView", enemyHand);
            Serialized(hud, "localBoardWorldView", localBoard);
            Serialized(hud, "enemyBoardWorldView", enemyBoard);
            Serialized(hud, "myPortraitView", Child<PlayerPortraitView>(canvas, "MyPortrait"));
            Serialized(hud, "enemyPortraitView", Child<PlayerPortraitView>(canvas, "EnemyPortrait"));
            Child<DiscardPileView>(canvas);
            Child<TurnTimerView>(canvas);
            Child<CoinFlipEffect>(canvas);
            Child<GameResultPanel>(canvas);
            Child<BattleSettingsPanel>(canvas);
        }

        /// <summary>A board of twelve cells (Cell_00 ~ Cell_11 under PlaneRoot), each with its collider and its UnitView.</summary>
        private static BoardWorldView Board(string name, BoardSide side, BattleNetGameManager gm)
        {
            var go = new GameObject(name);
            var planeRoot = new GameObject("PlaneRoot");
            planeRoot.transform.SetParent(go.transform, false);
            var cells = new BoardWorldCellView[BattleNetGameManager.CellCount];
            for (int i = 0; i < cells.Length; i++)
            {
                var cellGo = new GameObject($"Cell_{i:00}");
                cellGo.transform.SetParent(planeRoot.transform, false);
                cellGo.transform.localPosition = new Vector3(i % BattleNetGameManager.BoardCols, i / BattleNetGameManager.BoardCols, 0f);
                cellGo.AddComponent<BoxCollider>();
                cells[i] = cellGo.AddComponent<BoardWorldCellView>();
                Child<UnitView>(cellGo, "Unit").gameObject.SetActive(false);
            }
            var view = go.AddComponent<BoardWorldView>();
            view.manager = gm;
            view.cells = cells;
            Serialized(view, "boardSide", side);
            return view;
        }

        /// <summary>A hand view with its first card slot; the view makes the other slots from it.</summary>
        private static BattleHandView Hand(GameObject parent, string name)
        {
            var view = Child<BattleHandView>(parent, name);
            Child<BattleCardView>(view.gameObject, "HandCard_0");
            return view;
        }

        /// <summary>Sets a serialized field the way the scene file would.</summary>
        private static void Serialized(Object target, string field, object value)
        {
            var f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            f.SetValue(target, value);
        }

        private static T Root<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

        private static T Child<T>(GameObject parent, string name = null) where T : Component
        {
            var go = new GameObject(name ?? typeof(T).Name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }
    }
}
