// The Lobby scene's play-mode, campaign, achievement, mailbox and matching part, in place of the
// absent scene file: the panels sit hidden under the lobby root (the lobby's buttons open them),
// MailManager is a lobby root, and the slot lists and panel buttons the scene file holds are made here.
using System.Reflection;
using ProjectDual.Backend;
using ProjectDual.UI.Achievement;
using ProjectDual.UI.Campaign;
using ProjectDual.UI.Common;
using ProjectDual.UI.Lobby;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.Host
{
    public static class LobbyModes
    {
        public static void Build(GameObject lobbyRoot, LobbyUIController lobby)
        {
            new GameObject("MailManager").AddComponent<MailManager>();

            // Shown by the lobby while a match is searched for.
            var cancel = Button(lobbyRoot, "cancelMatchButton");
            cancel.gameObject.SetActive(false);
            Set(lobby, "cancelMatchButton", cancel);

            // One reward popup over the lobby, met by the mailbox, achievement and milestone panels.
            Item<RewardPopupController>(lobbyRoot, "rewardPopup");

            Panel<PlayModePanel>(lobbyRoot, "playModePanel");
            Panel<EnemySelectPanel>(lobbyRoot, "enemySelectPanel");
            var challenge = Panel<ChallengePanelController>(lobbyRoot, "challengePanel");
            Button(challenge.gameObject, "easyButton").onClick.AddListener(challenge.OnClickEasy);
            Button(challenge.gameObject, "normalButton").onClick.AddListener(challenge.OnClickNormal);
            Button(challenge.gameObject, "hardButton").onClick.AddListener(challenge.OnClickHard);
            Button(challenge.gameObject, "backButton").onClick.AddListener(challenge.OnClickBack);
            Panel<MatchingPanel>(lobbyRoot, "matchingPanel");
            Panel<MailboxPanel>(lobbyRoot, "mailboxPanel");
            Panel<AchievementPanel>(lobbyRoot, "achievementPanel");
            Item<AchievementBadge>(lobbyRoot, "AchievementBadge");

            var map = Panel<CampaignMapPanel>(lobbyRoot, "campaignMapPanel");
            var detail = Panel<ChapterDetailPanel>(map.gameObject, "chapterDetailPanel");
            Panel<StagePopup>(map.gameObject, "stagePopup");
            var bar = Item<StarMilestoneBarUI>(map.gameObject, "milestoneBar");
            Set(map, "chapterNodes", Items<ChapterNodeUI>(map.gameObject, "Chapter", 5));
            Set(detail, "stageSlots", Items<StageSlotUI>(detail.gameObject, "Stage", 4));
            var milestones = Items<StarMilestoneSlot>(bar.gameObject, "Milestone", 3);
            foreach (var slot in milestones) Set(slot, "rewardSlot", Item<RewardItemSlot>(slot.gameObject, "rewardSlot"));
            Set(bar, "slots", milestones);
        }

        /// <summary>The lobby's panel of that type (hidden until the lobby shows it), made if the Lobby builder has none.</summary>
        private static T Panel<T>(GameObject parent, string name) where T : Component
        {
            var existing = parent.GetComponentInChildren<T>(true);
            if (existing != null) return existing;
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        private static T Item<T>(GameObject parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        /// <summary>A scene button whose onClick the scene file wires to a panel method.</summary>
        private static Button Button(GameObject parent, string name) => Item<Button>(parent, name);

        private static T[] Items<T>(GameObject parent, string name, int count) where T : Component
        {
            var items = new T[count];
            for (int i = 0; i < count; i++) items[i] = Item<T>(parent, name + (i + 1));
            return items;
        }

        /// <summary>A serialized field the scene file sets (a slot list).</summary>
        private static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }
}
