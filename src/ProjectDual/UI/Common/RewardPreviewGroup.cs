/*
 * Shows rewards that have not been claimed yet as a row of buttons, and opens a detail-only popup
 * when one is clicked. SetRewards clears the previous buttons. It then converts each entry through
 * the popup controller's RewardEntryToInfo when a controller is set, or through a local text-only
 * fallback, and spawns one button per converted entry. A click passes that button's info to
 * ShowDetailOnly. The controller comes from the Inspector or from SetRewardPopup, and it must be
 * set before SetRewards for icons and localized names to be used.
 */
using System.Collections.Generic;
using ProjectDual.Cards;
using ProjectDual.UI.Lobby;
using UnityEngine;

namespace ProjectDual.UI.Common
{
    /// <summary>
    /// 보상 버튼 그룹 — 수령 전 보상을 미리 펼쳐 표시.
    /// 버튼 클릭 → RewardPopupController.ShowDetailOnly 로 상세만 팝업.
    /// </summary>
    public class RewardPreviewGroup : MonoBehaviour
    {
        [Header("Prefab")]
        [SerializeField] private RewardButtonView buttonPrefab;

        [Header("Container")]
        [Tooltip("버튼 스폰 부모. 미지정 시 자기 자신")]
        [SerializeField] private Transform container;

        [Header("Settings")]
        [SerializeField] private int maxButtons = 4;
        [SerializeField] private bool hideWhenEmpty = true;

        [Header("Popup")]
        [Tooltip("씬 오브젝트면 Inspector 연결, 프리팹이면 SetRewardPopup()으로 주입")]
        [SerializeField] private RewardPopupController rewardPopup;

        private readonly List<RewardButtonView> _buttons = new List<RewardButtonView>();
        /// <summary>
        /// Holds the caller's array reference itself; Clear resets it to null.
        /// </summary>
        private RewardEntry[] _currentRewards;

        /// <summary>마지막으로 적용된 보상.</summary>
        public RewardEntry[] CurrentRewards => _currentRewards;
        public bool HasRewards => _currentRewards != null && _currentRewards.Length > 0;

        private Transform Container => container != null ? container : transform;

        /// <summary>프리팹 스폰 경로에서 팝업 컨트롤러 주입.</summary>
        public void SetRewardPopup(RewardPopupController popup)
        {
            // Affects only later SetRewards calls and clicks; buttons already built keep the info
            // they were given.
            rewardPopup = popup;
        }

        /// <summary>
        /// 보상 배열을 버튼으로 표시.
        /// </summary>
        public void SetRewards(RewardEntry[] rewards, string title = null)
        {
            // Clear also nulls _currentRewards, so the assignment has to come after it.
            Clear();
            _currentRewards = rewards;

            if (rewards == null || rewards.Length == 0)
            {
                // With hideWhenEmpty false, the group keeps its current active state and shows no
                // buttons.
                if (hideWhenEmpty)
                    gameObject.SetActive(false);
                return;
            }

            // Reactivated here because an earlier empty call may have hidden it.
            gameObject.SetActive(true);

            if (buttonPrefab == null)
            {
                Debug.LogWarning("[RewardPreviewGroup] buttonPrefab is null");
                return;
            }

            // For example, 6 rewards with maxButtons 4 consider only the first 4; entries that
            // convert to null are skipped and not replaced by later ones, so fewer buttons may
            // appear.
            int count = maxButtons > 0
                ? Mathf.Min(rewards.Length, maxButtons)
                : rewards.Length;

            for (int i = 0; i < count; i++)
            {
                var info = rewardPopup != null
                    ? rewardPopup.RewardEntryToInfo(rewards[i])
                    : FallbackInfo(rewards[i]);
                if (info == null) continue;

                var btn = Instantiate(buttonPrefab, Container);
                btn.gameObject.SetActive(true);
                btn.Setup(info);
                btn.OnClicked += HandleButtonClicked;
                _buttons.Add(btn);
            }
        }

        public void Clear()
        {
            foreach (var btn in _buttons)
            {
                if (btn != null)
                {
                    btn.OnClicked -= HandleButtonClicked;
                    // Handlers are removed before destruction, which completes at the end of the
                    // frame.
                    Destroy(btn.gameObject);
                }
            }
            _buttons.Clear();
            _currentRewards = null;
        }

        /// <summary>버튼 → 상세팝업(보상창 없이) 오픈.</summary>
        private void HandleButtonClicked(RewardButtonView btn)
        {
            if (btn?.Info == null) return;
            if (rewardPopup == null)
            {
                Debug.LogWarning("[RewardPreviewGroup] rewardPopup null — ShowDetailOnly 불가");
                return;
            }
            rewardPopup.ShowDetailOnly(btn.Info);
        }

        /// <summary>
        /// Used only when no popup controller is set. Names are fixed strings, the description is
        /// empty and there is no icon. The amount is taken as-is, even for cards and icons.
        /// </summary>
        private static RewardItemInfo FallbackInfo(RewardEntry entry)
        {
            if (entry == null) return null;
            string name = entry.type switch
            {
                RewardType.Gold => "골드",
                RewardType.Dust => "더스트",
                RewardType.Gems => "젬",
                RewardType.Pack => "팩",
                RewardType.Card => $"Card #{entry.cardId}",
                RewardType.ProfileIcon => "아이콘",
                _ => "???"
            };
            return new RewardItemInfo(name, "", null, entry.amount);
        }

        /// <summary>
        /// Clearing on destroy unsubscribes the handlers and destroys the spawned buttons, which
        /// may sit under a container outside this object.
        /// </summary>
        private void OnDestroy() => Clear();
    }
}
