/*
 * Shows PVE, PVP and back buttons, and reports the player's choice through events for a parent to
 * act on. Listeners are attached in OnEnable and removed in OnDisable, and each enable first
 * refreshes campaign locks and then the PVP schedule. Lock state comes from CampaignManager and is
 * treated as unlocked when no instance exists; the schedule comes from GameConfigManager.
 * RefreshPvpStatus runs second and rewrites the PVP button and overlay, so its values are what the
 * player sees.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Lobby
{
    /// <summary>
    /// 모드 선택 패널 ("어떻게 플레이할까?")
    /// PVE / PVP 버튼
    /// </summary>
    public class PlayModePanel : MonoBehaviour
    {
        [Header("Buttons")]
        [SerializeField] private Button pveButton;
        [SerializeField] private Button pvpButton;
        [SerializeField] private Button backButton;

        [Header("PVP Status")]
        [SerializeField] private GameObject pvpLockedOverlay;
        [SerializeField] private TMPro.TMP_Text pvpScheduleText;

        [Header("★ Campaign Unlock")]
        [SerializeField] private GameObject pveLockedOverlay;
        [SerializeField] private TMPro.TMP_Text pveLockText;

        [SerializeField] private TMPro.TMP_Text pvpLockText;

        // 이벤트: 상위에서 결과를 받아 진행
        public event Action OnPveSelected;
        public event Action OnPvpSelected;
        public event Action OnBack;

        /// <summary>
        /// Listeners are added on each enable and removed on each disable, so reopening the panel
        /// does not stack duplicate handlers.
        /// </summary>
        private void OnEnable()
        {
            pveButton?.onClick.AddListener(HandlePve);
            pvpButton?.onClick.AddListener(HandlePvp);
            backButton?.onClick.AddListener(HandleBack);

            RefreshUnlockStatus();
            // Must run after RefreshUnlockStatus, because it sets the PVP button and overlay again
            // and combines the schedule with the campaign lock.
            RefreshPvpStatus();
        }

        private void OnDisable()
        {
            pveButton?.onClick.RemoveListener(HandlePve);
            pvpButton?.onClick.RemoveListener(HandlePvp);
            backButton?.onClick.RemoveListener(HandleBack);
        }

        // =====================================================
        // ★ Campaign Unlock — PVE / PVP 잠금 표시
        // =====================================================

        public void RefreshUnlockStatus()
        {
            // PVE 버튼 잠금
            var campaignMgr = ProjectDual.Campaign.CampaignManager.Instance;
            // With no campaign manager present, both modes count as unlocked.
            bool pveUnlocked = campaignMgr == null || campaignMgr.IsFreePveUnlocked;

            if (pveButton != null)
                pveButton.interactable = pveUnlocked;
            if (pveLockedOverlay != null)
                pveLockedOverlay.SetActive(!pveUnlocked);
            if (pveLockText != null)
            {
                pveLockText.gameObject.SetActive(!pveUnlocked);
                if (!pveUnlocked)
                    pveLockText.text = Loc.Get("ui.campaign.locked.pve");
            }

            // PVP 버튼 잠금
            bool pvpUnlocked = campaignMgr == null || campaignMgr.IsPvpUnlocked;

            if (pvpButton != null)
                pvpButton.interactable = pvpUnlocked;
            if (pvpLockedOverlay != null)
                pvpLockedOverlay.SetActive(!pvpUnlocked);
            if (pvpLockText != null)
            {
                pvpLockText.gameObject.SetActive(!pvpUnlocked);
                if (!pvpUnlocked)
                    pvpLockText.text = Loc.Get("ui.campaign.locked.pvp");
            }
        }

        public void RefreshPvpStatus()
        {
            var config = Backend.GameConfigManager.Instance;
            // With no config or no schedule, PVP is reported open and the schedule text is
            // cleared.
            if (config?.PvpSchedule == null)
            {
                // 스케줄 없으면 항상 오픈
                SetPvpAvailable(true, "");
                return;
            }

            var schedule = config.PvpSchedule;
            bool available = schedule.IsOpen();
            // A non-empty closedMessage is shown instead of the day's schedule text, whether or
            // not PVP is currently open.
            string info = !string.IsNullOrEmpty(schedule.closedMessage)
                ? schedule.closedMessage
                : schedule.GetTodayScheduleText();

            SetPvpAvailable(available, available ? info : info);
        }

        private void SetPvpAvailable(bool available, string scheduleInfo)
        {
            // Campaign Unlock: IsPvpUnlocked도 AND 조건에 포함
            var campaignMgr = ProjectDual.Campaign.CampaignManager.Instance;
            bool campaignUnlocked = campaignMgr == null || campaignMgr.IsPvpUnlocked;

            // Interactability follows only the campaign unlock; the schedule affects the overlay,
            // not the button.
            if (pvpButton != null)
                pvpButton.interactable = campaignUnlocked;
            // The overlay shows if either the campaign lock or a closed schedule applies.
            if (pvpLockedOverlay != null)
                pvpLockedOverlay.SetActive(!campaignUnlocked || !available);
            if (pvpScheduleText != null)
                pvpScheduleText.text = scheduleInfo;
        }

        // =====================================================
        // Handlers
        // =====================================================

        private void HandlePve()
        {
            Debug.Log("[PlayMode] PVE selected");
            OnPveSelected?.Invoke();
        }

        private void HandlePvp()
        {
            Debug.Log("[PlayMode] PVP selected");
            OnPvpSelected?.Invoke();
        }

        private void HandleBack()
        {
            // Deactivating triggers OnDisable, which removes the listeners before OnBack is
            // raised.
            gameObject.SetActive(false);
            OnBack?.Invoke();
        }
    }
}
