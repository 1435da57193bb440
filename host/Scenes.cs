// The scene builders: the root objects each scene has, in place of the absent scene files.
// Placeholders (stubs/UnityEngine/Placeholders.cs) fill the fields these roots leave empty.
using System.Collections.Generic;
using System.Reflection;
using ProjectDual.App;
using ProjectDual.Audio;
using ProjectDual.Backend;
using ProjectDual.Localization;
using ProjectDual.Net;
using ProjectDual.UI.Achievement;
using ProjectDual.UI.Campaign;
using ProjectDual.UI.DeckBrowser;
using ProjectDual.UI.DeckBuilder;
using ProjectDual.UI.DeckManager;
using ProjectDual.UI.Lobby;
using ProjectDual.UI.Shop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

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
            root.AddComponent<AppRoot>();
        }

        private static void BuildTitle()
        {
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
            Button(language.gameObject, "KoreanButton", "한국어").onClick.AddListener(language.SelectKorean);
            Button(language.gameObject, "EnglishButton", "English").onClick.AddListener(language.SelectEnglish);
            Hidden<TosPanel>(root, "tosPanel");
            Hidden<StarterDeckSelectionPanel>(root, "starterDeckPanel");
            Hidden<PlayModePanel>(root, "playModePanel");
            Hidden<EnemySelectPanel>(root, "enemySelectPanel");
            Hidden<MatchingPanel>(root, "matchingPanel");
            Hidden<ChallengePanelController>(root, "challengePanel");
            Hidden<MailboxPanel>(root, "mailboxPanel");
            Hidden<CampaignMapPanel>(root, "campaignMapPanel");
            Hidden<AchievementPanel>(root, "achievementPanel");

            var deckManager = Hidden<DeckManagerController>(root, "deckManager");
            var browser = Child<DeckBrowserController>(deckManager.gameObject);
            Set(browser, "deckSlots", Slots<DeckBrowserItemView>(browser.gameObject, "DeckSlot", 7));
            var builder = Child<DeckBuilderController>(deckManager.gameObject);
            builder.gameObject.SetActive(false);
            Button(builder.gameObject, "renameButton", "Rename").onClick.AddListener(builder.OpenRenamePanel);
            Group(builder, "renamePanelRoot", "renameInputField", "renameConfirmButton", "renameCancelButton", "renameErrorText");
            Group(builder, "importPanel", "importInputField", "importConfirmButton", "importCancelButton");
            var collection = Child<CollectionPaginationView>(builder.gameObject);
            Set(collection, "cardSlots", Slots<CollectionCardSlot>(collection.gameObject, "CardSlot", 8));
            var filter = Child<FilterPanelController>(builder.gameObject);
            Set(filter, "elementButtons", Buttons(filter.gameObject, "Fire", "Water", "Nature", "Light", "Dark"));
            Set(filter, "tribeButtons", Buttons(filter.gameObject, "Human", "Machine", "Beast", "Dragon", "Demon"));
            Set(filter, "costButtons", Buttons(filter.gameObject, "Cost1", "Cost2", "Cost3", "Cost4", "Cost5", "Cost6", "Cost7", "Cost8", "Cost9", "Cost10+"));
            var dialog = new GameObject("unsavedChangesDialog");
            dialog.transform.SetParent(deckManager.transform, false);
            dialog.SetActive(false);
            Set(deckManager, "deckBrowserScreen", browser.gameObject);
            Set(deckManager, "deckBuilderScreen", builder.gameObject);
            Set(deckManager, "unsavedChangesDialog", dialog);
            Set(deckManager, "dialogSaveButton", Button(dialog, "dialogSaveButton", "Save"));
            Set(deckManager, "dialogDiscardButton", Button(dialog, "dialogDiscardButton", "Discard"));
            Set(deckManager, "dialogCancelButton", Button(dialog, "dialogCancelButton", "Cancel"));
            Button(deckManager.gameObject, "closeButton", "Close").onClick.AddListener(deckManager.Close);

            var shop = new GameObject("Shop").AddComponent<ShopPackAnimation>();
            var cards = new GameObject("Cards");
            cards.transform.SetParent(shop.transform, false);
            var slots = Slots<GachaCardSlot>(cards, "Card", 5);
            foreach (var slot in slots) slot.gameObject.AddComponent<Button>();
            Set(shop, "cardSlots", new List<GachaCardSlot>(slots));
            Set(shop, "externalOpenButton", Button(root, "ShopButton", "Shop"));
        }

        /// <summary>A panel the scene holds inactive until its controller shows it, named after the field.</summary>
        private static T Hidden<T>(GameObject parent, string name) where T : Component
        {
            var go = new GameObject(name);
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
            label_.AddComponent<TextMeshProUGUI>().text = label;
            return go.AddComponent<Button>();
        }

        private static Button[] Buttons(GameObject parent, params string[] labels)
        {
            var buttons = new Button[labels.Length];
            for (int i = 0; i < labels.Length; i++) buttons[i] = Button(parent, labels[i] + "Button", labels[i]);
            return buttons;
        }

        /// <summary>A list of slot objects the scene holds: Name1..NameN under the parent.</summary>
        private static T[] Slots<T>(GameObject parent, string name, int count) where T : Component
        {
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
            Set(script, panelField, panel);
            foreach (var field in fields)
            {
                var go = new GameObject(field);
                go.transform.SetParent(panel.transform, false);
                Set(script, field, go.AddComponent(Field(script, field).FieldType));
            }
        }

        private static FieldInfo Field(object target, string field)
            => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>Sets a serialized field, as the scene file does.</summary>
        private static void Set(object target, string field, object value)
            => Field(target, field).SetValue(target, value);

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
