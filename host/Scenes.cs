// The scene builders: the root objects each scene has, in place of the absent scene files.
// Placeholders (stubs/UnityEngine/Placeholders.cs) fill the fields these roots leave empty.
using System.Collections.Generic;
using System.Reflection;
using Fusion;
using ProjectDual.App;
using ProjectDual.Audio;
using ProjectDual.Backend;
using ProjectDual.CameraControl;
using ProjectDual.Localization;
using ProjectDual.Net;
using ProjectDual.Tutorial;
using ProjectDual.UI.Achievement;
using ProjectDual.UI.Battle;
using ProjectDual.UI.Campaign;
using ProjectDual.UI.DeckBrowser;
using ProjectDual.UI.DeckBuilder;
using ProjectDual.UI.DeckManager;
using ProjectDual.UI.Lobby;
using ProjectDual.UI.Shop;
using ProjectDual.Units;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ProjectDual.Host
{
    /// <summary>
    /// Builds each scene's objects in code. Register maps SceneRouter's four scene names to builder
    /// methods. Each builder creates GameObjects, adds the game's components, and fills serialized
    /// fields through reflection with Serialized. Hidden, Child and Root create objects; Button
    /// adds a labelled button that Commands can find by name and print by label; Slots and Buttons
    /// make numbered lists. The Lobby builder passes its root to LobbyModes.Build for the remaining
    /// panels, and the Battle builder wires boards, hands and HUD to one BattleNetGameManager.
    /// </summary>
    public static class Scenes
    {
        public static void Register()
        {
            // The names come from SceneRouter, so a load of any of these names reaches the builder
            // given here.
            EngineLoop.RegisterScene(SceneRouter.BootSceneName, BuildBoot);
            EngineLoop.RegisterScene(SceneRouter.TitleSceneName, BuildTitle);
            EngineLoop.RegisterScene(SceneRouter.LobbySceneName, BuildLobby);
            EngineLoop.RegisterScene(SceneRouter.BattleSceneName, BuildBattle);
        }

        /// <summary>AppRoot with its services as children.</summary>
        private static void BuildBoot()
        {
            // Each service sits on its own child object of AppRoot.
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
            // AppRoot is added last, after every child service already exists.
            root.AddComponent<AppRoot>();
        }

        private static void BuildTitle()
        {
            // The Title scene holds only its controller.
            new GameObject("TitleScreen").AddComponent<TitleScreenController>();
        }

        /// <summary>
        /// LobbyUIController with the panels the scene holds hidden until shown, the deck manager's
        /// two screens with their slot lists, and the card shop with its five cards and lobby button.
        /// </summary>
        private static void BuildLobby()
        {
            var root = new GameObject("Lobby");
            var lobby = root.AddComponent<LobbyUIController>();

            var language = Hidden<LanguageSelectionPanel>(root, "languageSelectionPanel");
            // The clicks call SelectKorean and SelectEnglish; the label texts are what Screen
            // prints for these buttons.
            Button(language.gameObject, "KoreanButton", "한국어").onClick.AddListener(language.SelectKorean);
            Button(language.gameObject, "EnglishButton", "English").onClick.AddListener(language.SelectEnglish);
            Hidden<TosPanel>(root, "tosPanel");
            Hidden<StarterDeckSelectionPanel>(root, "starterDeckPanel");
            // These hidden panels are found again by LobbyModes.Panel, which searches inactive
            // children too, so LobbyModes reuses them and adds its buttons and children to them
            // instead of making copies.
            Hidden<PlayModePanel>(root, "playModePanel");
            Hidden<EnemySelectPanel>(root, "enemySelectPanel");
            Hidden<MatchingPanel>(root, "matchingPanel");
            Hidden<ChallengePanelController>(root, "challengePanel");
            Hidden<MailboxPanel>(root, "mailboxPanel");
            Hidden<CampaignMapPanel>(root, "campaignMapPanel");
            Hidden<AchievementPanel>(root, "achievementPanel");

            // The browser and builder screens sit on child objects of the hidden deck manager,
            // together with the dialog made below.
            var deckManager = Hidden<DeckManagerController>(root, "deckManager");
            var browser = Child<DeckBrowserController>(deckManager.gameObject);
            // Seven slots, DeckSlot1 to DeckSlot7, under the browser.
            Serialized(browser, "deckSlots", Slots<DeckBrowserItemView>(browser.gameObject, "DeckSlot", 7));
            var builder = Child<DeckBuilderController>(deckManager.gameObject);
            // Only the builder screen is switched off; the browser stays active inside the hidden
            // manager.
            builder.gameObject.SetActive(false);
            Button(builder.gameObject, "renameButton", "Rename").onClick.AddListener(builder.OpenRenamePanel);
            // Makes renamePanelRoot and, under it, one object per named field, each carrying a
            // component of that field's type.
            Group(builder, "renamePanelRoot", "renameInputField", "renameConfirmButton", "renameCancelButton", "renameErrorText");
            Group(builder, "importPanel", "importInputField", "importConfirmButton", "importCancelButton");
            var collection = Child<CollectionPaginationView>(builder.gameObject);
            // Eight collection slots, CardSlot1 to CardSlot8.
            Serialized(collection, "cardSlots", Slots<CollectionCardSlot>(collection.gameObject, "CardSlot", 8));
            var filter = Child<FilterPanelController>(builder.gameObject);
            // Each filter button is named after its label plus "Button", for example FireButton or
            // Cost10+Button.
            Serialized(filter, "elementButtons", Buttons(filter.gameObject, "Fire", "Water", "Nature", "Light", "Dark"));
            Serialized(filter, "tribeButtons", Buttons(filter.gameObject, "Human", "Machine", "Beast", "Dragon", "Demon"));
            Serialized(filter, "costButtons", Buttons(filter.gameObject, "Cost1", "Cost2", "Cost3", "Cost4", "Cost5", "Cost6", "Cost7", "Cost8", "Cost9", "Cost10+"));
            // The unsaved-changes dialog is a plain inactive object holding the three buttons
            // handed to the manager.
            var dialog = new GameObject("unsavedChangesDialog");
            dialog.transform.SetParent(deckManager.transform, false);
            dialog.SetActive(false);
            Serialized(deckManager, "deckBrowserScreen", browser.gameObject);
            Serialized(deckManager, "deckBuilderScreen", builder.gameObject);
            Serialized(deckManager, "unsavedChangesDialog", dialog);
            Serialized(deckManager, "dialogSaveButton", Button(dialog, "dialogSaveButton", "Save"));
            Serialized(deckManager, "dialogDiscardButton", Button(dialog, "dialogDiscardButton", "Discard"));
            Serialized(deckManager, "dialogCancelButton", Button(dialog, "dialogCancelButton", "Cancel"));
            // Clicking closeButton calls the manager's Close.
            Button(deckManager.gameObject, "closeButton", "Close").onClick.AddListener(deckManager.Close);

            // The shop is a root object of its own, not a child of the lobby root.
            var shop = new GameObject("Shop").AddComponent<ShopPackAnimation>();
            var cards = new GameObject("Cards");
            cards.transform.SetParent(shop.transform, false);
            var slots = Slots<GachaCardSlot>(cards, "Card", 5);
            // Each card slot gets a Button, so Commands.Click finds a click handler on it.
            foreach (var slot in slots) slot.gameObject.AddComponent<Button>();
            // The field takes a List, so the slot array is wrapped into a new one.
            Serialized(shop, "cardSlots", new List<GachaCardSlot>(slots));
            // ShopButton sits under the lobby root and becomes the shop's externalOpenButton.
            Serialized(shop, "externalOpenButton", Button(root, "ShopButton", "Shop"));
            // Runs last, after the hidden panels above exist, so its Panel lookups find them.
            LobbyModes.Build(root, lobby);
        }

        /// <summary>A panel the scene holds inactive until its controller shows it, named after the field.</summary>
        private static T Hidden<T>(GameObject parent, string name) where T : Component
        {
            var go = new GameObject(name);
            // Deactivated before the component is added, so the component starts on an inactive
            // object, as a panel saved inactive would.
            go.SetActive(false);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        /// <summary>A button with a label, as the scene's buttons have.</summary>
        private static Button Button(GameObject parent, string name, string label)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var label_ = new GameObject("Label");
            label_.transform.SetParent(go.transform, false);
            // The label is a TextMeshProUGUI child, which Commands.Label reads when Screen lists
            // the button.
            label_.AddComponent<TextMeshProUGUI>().text = label;
            return go.AddComponent<Button>();
        }

        private static Button[] Buttons(GameObject parent, params string[] labels)
        {
            var buttons = new Button[labels.Length];
            // Names follow label plus "Button": labels "Save" and "Cancel" give SaveButton and
            // CancelButton.
            for (int i = 0; i < labels.Length; i++) buttons[i] = Button(parent, labels[i] + "Button", labels[i]);
            return buttons;
        }

        /// <summary>A list of slot objects the scene holds: Name1..NameN under the parent.</summary>
        private static T[] Slots<T>(GameObject parent, string name, int count) where T : Component
        {
            // Names are numbered from 1: count 3 with name "Card" gives Card1, Card2 and Card3.
            var slots = new T[count];
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject(name + (i + 1));
                go.transform.SetParent(parent.transform, false);
                slots[i] = go.AddComponent<T>();
            }
            return slots;
        }

        /// <summary>A panel object of the script's (its field panelField) holding the objects of the script's other fields.</summary>
        private static void Group(Component script, string panelField, params string[] fields)
        {
            var panel = new GameObject(panelField);
            panel.transform.SetParent(script.transform, false);
            Serialized(script, panelField, panel);
            foreach (var field in fields)
            {
                var go = new GameObject(field);
                go.transform.SetParent(panel.transform, false);
                // Each listed field must be a non-public instance field whose type is a Component,
                // since AddComponent takes that type; a public field is not found with these
                // flags.
                var type = script.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).FieldType;
                Serialized(script, field, go.AddComponent(type));
            }
        }

        /// <summary>
        /// BattleNetGameManager on its NetworkObject (spawned when the runner loads the scene), the
        /// camera, the two boards with their twelve cells each, and the battle screen's roots.
        /// </summary>
        private static void BuildBattle()
        {
            // The MainCamera tag is what Camera.main looks up.
            var cameraGo = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraGo.AddComponent<Camera>();
            cameraGo.AddComponent<CameraZoomController>();

            var gmGo = new GameObject("BattleNetGameManager");
            gmGo.AddComponent<NetworkObject>();
            var gm = gmGo.AddComponent<BattleNetGameManager>();
            // The lobby's build index is looked up from the scene path.
            Serialized(gm, "lobbySceneBuildIndex", SceneUtility.GetBuildIndexByScenePath("Assets/_Project/Scenes/Lobby.unity"));

            // The local state is handed its manager when the manager spawns.
            EngineLoop.LeaveUnassigned(Root<LocalPlayerState>(), "_gm");
            Root<BattleStateManager>();

            // Both boards get the same manager, and the binder is given the manager and both
            // views.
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

            // The EventSystem and the canvas serve the battle screen's UI.
            Root<EventSystem>();
            var canvas = new GameObject("BattleCanvas");
            canvas.AddComponent<Canvas>();
            // Each hand view starts with one card slot named HandCard_0.
            var hand = Hand(canvas, "HandView");
            var enemyHand = Hand(canvas, "EnemyHandView");
            // The HUD gets both hands, both board views and both portraits through its serialized
            // fields.
            var hud = Child<BattleHUDController>(canvas);
            Serialized(hud, "handView", hand);
            Serialized(hud, "enemyHandView", enemyHand);
            Serialized(hud, "localBoardWorldView", localBoard);
            Serialized(hud, "enemyBoardWorldView", enemyBoard);
            Serialized(hud, "myPortraitView", Child<PlayerPortraitView>(canvas, "MyPortrait"));
            Serialized(hud, "enemyPortraitView", Child<PlayerPortraitView>(canvas, "EnemyPortrait"));
            // These views get no wiring here and take their type names as object names.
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
            // The cell count and the column count both come from BattleNetGameManager.
            var cells = new BoardWorldCellView[BattleNetGameManager.CellCount];
            for (int i = 0; i < cells.Length; i++)
            {
                // Two-digit names, Cell_00 to Cell_11; since both boards use the same names, a
                // click picks one by path, as in EnemyBoard/PlaneRoot/Cell_03.
                var cellGo = new GameObject($"Cell_{i:00}");
                cellGo.transform.SetParent(planeRoot.transform, false);
                // Cell i sits at column i % BoardCols and row i / BoardCols, one unit apart.
                cellGo.transform.localPosition = new Vector3(i % BattleNetGameManager.BoardCols, i / BattleNetGameManager.BoardCols, 0f);
                // The BoxCollider is what Commands.Click presses on a cell and what
                // BoardWorldCellView.CellCollider returns.
                cellGo.AddComponent<BoxCollider>();
                cells[i] = cellGo.AddComponent<BoardWorldCellView>();
                // The unit view starts inactive; BoardWorldCellView.UnitView also searches
                // inactive children, so it still finds it.
                Child<UnitView>(cellGo, "Unit").gameObject.SetActive(false);
            }
            // The view is added after its cells exist; cells and manager are public fields, while
            // boardSide is set through reflection.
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
            // The field must exist on the target's type as an instance field; private fields
            // declared only on a base class are not found with these flags.
            var f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            f.SetValue(target, value);
        }

        /// <summary>
        /// The new root object is named after the component type.
        /// </summary>
        private static T Root<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

        private static T Child<T>(GameObject parent, string name = null) where T : Component
        {
            // Without a name, the child is named after the component type.
            var go = new GameObject(name ?? typeof(T).Name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }
    }
}
