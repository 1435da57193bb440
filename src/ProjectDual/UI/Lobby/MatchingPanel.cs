/*
 * Runs the PvP matching screen: each time the panel is enabled, it shows the configured schedule
 * and either starts matching or reports that PvP is closed. The _isMatching flag links the steps.
 * It is set before matching is requested, drives the spinner in SetMatchingState, and decides
 * whether a cancel is forwarded. Completing or cancelling a match deactivates the panel, and
 * OnDisable then unhooks the cancel button and clears the flag.
 */
using System;
using ProjectDual.Backend;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Lobby
{
    public class MatchingPanel : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private TMP_Text scheduleText;
        [SerializeField] private Button cancelButton;

        [Header("Optional")]
        [SerializeField] private GameObject spinnerObject;

        private bool _isMatching;

        // ── Events ──────────────────────────────────────────────
        /// <summary>매칭 시작 요청 시 발행</summary>
        public event Action OnMatchRequested;
        /// <summary>취소 요청 시 발행</summary>
        public event Action OnCancelRequested;

        // ── Lifecycle ───────────────────────────────────────────
        void OnEnable()
        {
            cancelButton?.onClick.AddListener(HandleCancel);
            // OnMatchRequested fires inside this call, so handlers must subscribe before the panel
            // is enabled or they miss the request.
            CheckScheduleAndStart();
        }

        void OnDisable()
        {
            cancelButton?.onClick.RemoveListener(HandleCancel);
            _isMatching = false;
        }

        // ── Schedule check ──────────────────────────────────────
        void CheckScheduleAndStart()
        {
            PvpSchedule schedule = GameConfigManager.Instance?.PvpSchedule;

            // A non-empty closedMessage takes precedence over today's schedule text. A missing
            // config leaves the text empty.
            if (scheduleText != null)
                scheduleText.text = !string.IsNullOrEmpty(schedule?.closedMessage)
                    ? schedule.closedMessage
                    : schedule?.GetTodayScheduleText() ?? "";

            // A missing config or schedule counts as closed.
            if (schedule?.IsOpen() == true)
            {
                // The flag is set before SetMatchingState so that the spinner turns on.
                _isMatching = true;
                SetMatchingState(Loc.Get("lobby.match.matching"));
                OnMatchRequested?.Invoke();
            }
            else
            {
                SetMatchingState(Loc.Get("lobby.match.pvp_closed"));
            }
        }

        // ── Public API ──────────────────────────────────────────
        public void SetMatchingState(string status)
        {
            if (statusText != null) statusText.text = status;
            if (spinnerObject != null) spinnerObject.SetActive(_isMatching);
        }

        /// <summary>매칭 완료 시 호출 → 패널 닫기</summary>
        public void OnMatchComplete()
        {
            _isMatching = false;
            gameObject.SetActive(false);
        }

        /// <summary>매칭 실패 처리</summary>
        public void OnMatchFailed(string reason)
        {
            // The flag is cleared first so that SetMatchingState hides the spinner while showing
            // the reason.
            _isMatching = false;
            SetMatchingState(reason);
        }

        void HandleCancel()
        {
            Debug.Log("[MatchingPanel] Cancel requested");
            // OnCancelRequested is raised only while a match is in progress, but the panel closes
            // either way.
            if (_isMatching)
            {
                _isMatching = false;
                OnCancelRequested?.Invoke();
            }
            gameObject.SetActive(false);
        }
    }
}
