// The Lobby scene's play-mode, campaign, achievement, mailbox and matching part, in place of the
// absent scene file: the panels sit hidden under the lobby root (the lobby's buttons open them),
// MailManager is a lobby root, and the slot lists the inspector would hold are made here.
using System.Reflection;
using ProjectDual.Backend;
using ProjectDual.UI.Achievement;
using ProjectDual.UI.Campaign;
using ProjectDual.UI.Lobby;
using UnityEngine;

namespace ProjectDual.Host
{
    public static class LobbyModes
    {
        public static void Build(GameObject lobbyRoot, LobbyUIController lobby)
        {
            new GameObject("MailManager").AddComponent<MailManager>();

            Panel<PlayModePanel>(lobbyRoot, "PlayModePanel");
            Panel<EnemySelectPanel>(lobbyRoot, "EnemySelectPanel");
            Panel<ChallengePanelController>(lobbyRoot, "ChallengePanel");
            Panel<MatchingPanel>(lobbyRoot, "MatchingPanel");
            Panel<MailboxPanel>(lobbyRoot, "MailboxPanel");
            Panel<AchievementPanel>(lobbyRoot, "AchievementPanel");

            var map = Panel<CampaignMapPanel>(lobbyRoot, "CampaignMapPanel");
            var detail = Panel<ChapterDetailPanel>(map.gameObject, "ChapterDetailPanel");
            Panel<StagePopup>(map.gameObject, "StagePopup");
            var bar = Item<StarMilestoneBarUI>(map.gameObject, "MilestoneBar");
            Set(map, "chapterNodes", Items<ChapterNodeUI>(map.gameObject, "Chapter", 5));
            Set(detail, "stageSlots", Items<StageSlotUI>(detail.gameObject, "Stage", 4));
            Set(bar, "slots", Items<StarMilestoneSlot>(bar.gameObject, "Milestone", 3));
        }

        private static T Panel<T>(GameObject parent, string name) where T : Component
        {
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
