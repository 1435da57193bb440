/*
 * Runs the lobby screen: it connects buttons, child panels and manager events when enabled,
 * disconnects them when disabled, and sends the player into onboarding, an AI match or PvP
 * matchmaking. Start resets match state and calls CheckOnboarding. CheckOnboarding steps through
 * language, nickname, tutorial and starter grant, and each step's completion handler calls it
 * again to find the next step. Deck play requests open the play-mode panel. PVE then goes through
 * enemy and challenge selection into StartAIMatch. PVP goes through OnClickQuickMatch,
 * MatchmakingManager callbacks and network player events until HandlePlayersReady loads the battle
 * scene. Timeouts, full servers and failed connections can turn into StartFallbackAIMatch,
 * depending on inspector flags.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.App;
using ProjectDual.Net;
using ProjectDual.Backend;
using ProjectDual.UI.DeckBrowser;
using ProjectDual.UI.DeckManager;
using ProjectDual.Cards;
using ProjectDual.Achievement;
using ProjectDual.AI;

namespace ProjectDual.UI.Lobby
{
    /// <summary>
    /// Lobby: DeckBrowser + Quick Match(ë§¤ì¹­ë§Œ) + AI Match(ì¦‰ì‹œ ê²Œì„) + Deck Manager
    /// AI Match: Shared Firebase Auth + Firestore ë±ìœ¼ë¡œ ì‹¤ì „íˆ¬ ê²½í—˜!
    ///
    /// â˜… Flow:
    ///   - Quick Match(PVP): ë§¤ì¹­ â†’ PlayersReady(2ëª…) â†’ Battle ì”¬
    ///   - AI Match(PVE): Shared Auth + Firestore ë± â†’ AI ëŒ€ì „ â†’ Battle ì”¬
    /// </summary>
    public class LobbyUIController : MonoBehaviour
    {
        /// <summary>
        /// Interactivity of quickMatchButton is driven only by SetBusy, so the button is disabled
        /// for as long as any match start is in flight.
        /// </summary>
        [Header("UI Refs")]
        [SerializeField] private Button quickMatchButton;
        /// <summary>
        /// Every SetStatus call writes here and also logs the message. Awake picks a fallback child
        /// text when this is left unassigned.
        /// </summary>
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private TMP_Text titleText;

        [Header("Deck Browser")]
        [SerializeField] private DeckBrowserController deckBrowser;
        [SerializeField] private Button deckManagerButton;
        /// <summary>
        /// Toggled back on when the deck browser, deck manager or campaign map returns to the
        /// lobby, and turned off when the campaign map opens.
        /// </summary>
        [SerializeField] private GameObject lobbyPanel; // deckBrowser/deckManager ìˆ¨ê¸¸ ë•Œ ì‚¬ìš©

        [Header("Deck Manager")]
        [SerializeField] private DeckManagerController deckManager;

        [Header("Play Mode Panels")]
        [SerializeField] private PlayModePanel playModePanel;
        [SerializeField] private EnemySelectPanel enemySelectPanel;
        [SerializeField] private MatchingPanel matchingPanel;
        /// <summary>
        /// Optional. When it is absent, picking an enemy skips difficulty choice and starts a
        /// Normal (difficulty 2) AI match straight away.
        /// </summary>
        [SerializeField] private ChallengePanelController challengePanel;

        [Header("Onboarding")]
        [SerializeField] private StarterDeckSelectionPanel starterDeckPanel;
        /// <summary>
        /// Shown in Start and by the challenge and starter-deck handlers. Hidden by CheckOnboarding
        /// once user data is loaded, by HideLoadingPanel on failure paths, and by successful
        /// starter grants.
        /// </summary>
        [SerializeField] private GameObject loadingPanel;
        [SerializeField] private TosPanel tosPanel;
        [SerializeField] private NicknameSetupPanel nicknameSetupPanel;

        [Header("Matchmaking")]
        [SerializeField] private Button cancelMatchButton;
        /// <summary>
        /// Taken from MatchmakingManager.Instance in OnEnable and again on every quick-match click.
        /// OnDisable unsubscribes through whatever reference is stored here at that moment.
        /// </summary>
        private MatchmakingManager _matchmaking;

        [Header("Mailbox")]
        [SerializeField] private Button mailboxButton;
        [SerializeField] private GameObject mailboxBadge;
        /// <summary>
        /// Shows the unclaimed mail count, capped at the text "99+".
        /// </summary>
        [SerializeField] private TMP_Text mailboxBadgeText;
        [SerializeField] private MailboxPanel mailboxPanel;

        [Header("★ Language")]
        [SerializeField] private LanguageSelectionPanel languageSelectionPanel;

        [Header("★ Campaign")]
        [SerializeField] private Button campaignButton;
        [SerializeField] private UI.Campaign.CampaignMapPanel campaignMapPanel;

        [Header("★ Achievement")]
        [SerializeField] private Button achievementButton;
        [SerializeField] private UI.Achievement.AchievementPanel achievementPanel;
        [SerializeField] private GameObject achievementBadge;
        [SerializeField] private TMP_Text achievementBadgeText;

        /// <summary>
        /// Checked by OnClickQuickMatch and StartAIMatch so a second click cannot start a second
        /// match. Always change it through SetBusy so the quick-match button stays in step.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Player counts reported by the network layer. They are reset to zero in Start and on each
        /// match start, and read back for the "players ready" status text.
        /// </summary>
        private int _curPlayers = 0;
        private int _expPlayers = 0;
        /// <summary>
        /// Default 2 is the same value used when no challenge panel exists. It feeds both
        /// ChallengePanelController.GetSkillLevel and the aiDifficulty field of the match context.
        /// </summary>
        private int _selectedDifficulty = 2;

        [Tooltip("Silver 이상 폴백 시 사용할 AI 덱 풀")]
        [SerializeField] private AIDeckPoolSO aiDeckPool;

        /// <summary>
        /// Fills missing text references from children, including inactive ones. The last text
        /// found becomes the status line and the first becomes the title. With a single child text,
        /// both fields point at the same component.
        /// </summary>
        private void Awake()
        {
            if (statusText == null)
            {
                var allTexts = GetComponentsInChildren<TMP_Text>(true);
                if (allTexts != null && allTexts.Length > 0)
                    statusText = allTexts[allTexts.Length - 1];
            }
            if (titleText == null)
            {
                var allTexts = GetComponentsInChildren<TMP_Text>(true);
                if (allTexts != null && allTexts.Length > 0)
                    titleText = allTexts[0];
            }
        }

        /// <summary>
        /// Subscriptions here are mirrored one-for-one in OnDisable, so disabling and re-enabling
        /// the lobby never leaves duplicate handlers. Panels shown on demand (language, campaign,
        /// achievements) subscribe when opened instead.
        /// </summary>
        private void OnEnable()
        {
            if (quickMatchButton != null)
                quickMatchButton.onClick.AddListener(OnClickQuickMatch);

            if (deckManagerButton != null)
                deckManagerButton.onClick.AddListener(OnClickDeckManager);

            // These network events drive the final part of PvP: the player count updates the
            // status, and PlayersReady loads the battle scene.
            if (AppRoot.I != null && AppRoot.I.Net != null)
            {
                AppRoot.I.Net.OnMatchStarted += HandleMatchStarted;
                AppRoot.I.Net.OnMatchFailed += HandleMatchFailed;
                AppRoot.I.Net.OnPlayerCountChanged += HandlePlayerCountChanged;
                AppRoot.I.Net.OnPlayersReady += HandlePlayersReady;
            }

            // ì˜¨ë³´ë”©: ì²« ë¡œê·¸ì¸ ì‹œ ìŠ¤íƒ€í„° ë± ì„ íƒ
            var udm = UserDataManager.Instance;
            if (udm != null)
            {
                // Lets onboarding run when user data arrives after Start. CheckOnboarding returns
                // early until IsLoaded is true, so an early call from Start is harmless.
                udm.OnDataLoaded += CheckOnboarding;
            }

            if (deckManager != null)
            {
                deckManager.OnExitToLobby += OnDeckManagerExitToLobby;
                deckManager.OnPlayRequested += OnDeckManagerPlayRequested;
            }

            if (deckBrowser != null)
            {
                deckBrowser.OnPlayRequested += OnDeckBrowserPlayRequested;
                deckBrowser.OnBackRequested += OnDeckBrowserBackRequested;
            }

            // ★ PlayModePanel & EnemySelectPanel 이벤트
            if (playModePanel != null)
            {
                playModePanel.OnPveSelected += HandlePlayModePve;
                playModePanel.OnPvpSelected += HandlePlayModePvp;
                playModePanel.OnBack += HandlePlayModeBack;
            }
            if (enemySelectPanel != null)
            {
                enemySelectPanel.OnEnemySelected += HandleEnemySelected;
                enemySelectPanel.OnBack += HandleEnemySelectBack;
            }
            if (challengePanel != null)
            {
                challengePanel.OnChallengeSelected += HandleChallengeSelected;
                challengePanel.OnBack += HandleChallengeBack;
            }

            // ★ MatchingPanel 이벤트
            if (matchingPanel != null)
            {
                matchingPanel.OnMatchRequested += HandleMatchingPanelMatchRequest;
                matchingPanel.OnCancelRequested += HandleMatchingPanelCancel;
            }

            // ★ StarterDeckPanel 이벤트 연결
            if (starterDeckPanel != null)
            {
                starterDeckPanel.OnDeckConfirmed += HandleStarterDeckConfirmed;
            }

            // ★ TosPanel 이벤트 연결
            if (tosPanel != null)
            {
                tosPanel.OnTosAccepted += HandleTosAccepted;
            }

            // ★ NicknamePanel 이벤트 연결
            if (nicknameSetupPanel != null)
            {
                nicknameSetupPanel.OnNicknameConfirmed += HandleNicknameConfirmed;
            }

            // â˜… MatchmakingManager ì´ë²¤íŠ¸ ì—°ê²°
            _matchmaking = MatchmakingManager.Instance;
            if (_matchmaking != null)
            {
                _matchmaking.OnStateChanged += HandleMatchmakingStateChanged;
                _matchmaking.OnMatchFound += HandleMatchFound;
                _matchmaking.OnMatchError += HandleMatchmakingError;
            }

            if (cancelMatchButton != null)
                cancelMatchButton.onClick.AddListener(OnClickCancelMatch);

            // Mailbox 이벤트 연결
            if (mailboxButton != null)
                mailboxButton.onClick.AddListener(OnClickMailbox);

            var mailMgr = MailManager.Instance;
            if (mailMgr != null)
                mailMgr.OnUnreadCountChanged += UpdateMailboxBadge;

            // Campaign 이벤트 연결
            if (campaignButton != null)
                campaignButton.onClick.AddListener(OnClickCampaign);

            // Achievement 이벤트 연결
            if (achievementButton != null)
                achievementButton.onClick.AddListener(OnClickAchievement);

            var achMgr = AchievementManager.Instance;
            if (achMgr != null)
            {
                achMgr.OnAchievementCompleted += OnAchievementChanged;
                achMgr.OnRewardClaimed += OnAchievementRewardClaimed;
            }
            // Refreshes the badge now, because achievements completed while this object was
            // disabled raised no event here.
            UpdateAchievementBadge();
        }

        /// <summary>
        /// Undoes everything OnEnable added. The manager singletons are looked up again here rather
        /// than cached, except the matchmaking manager, which uses the stored field.
        /// </summary>
        private void OnDisable()
        {
            if (quickMatchButton != null)
                quickMatchButton.onClick.RemoveListener(OnClickQuickMatch);

            if (deckManagerButton != null)
                deckManagerButton.onClick.RemoveListener(OnClickDeckManager);

            if (AppRoot.I != null && AppRoot.I.Net != null)
            {
                AppRoot.I.Net.OnMatchStarted -= HandleMatchStarted;
                AppRoot.I.Net.OnMatchFailed -= HandleMatchFailed;
                AppRoot.I.Net.OnPlayerCountChanged -= HandlePlayerCountChanged;
                AppRoot.I.Net.OnPlayersReady -= HandlePlayersReady;
            }

            var udm = UserDataManager.Instance;
            if (udm != null)
            {
                udm.OnDataLoaded -= CheckOnboarding;
            }

            if (deckManager != null)
            {
                deckManager.OnExitToLobby -= OnDeckManagerExitToLobby;
                deckManager.OnPlayRequested -= OnDeckManagerPlayRequested;
            }

            if (deckBrowser != null)
            {
                deckBrowser.OnPlayRequested -= OnDeckBrowserPlayRequested;
                deckBrowser.OnBackRequested -= OnDeckBrowserBackRequested;
            }

            // ★ EnemySelectPanel 이벤트 해제
            if (enemySelectPanel != null)
            {
                enemySelectPanel.OnEnemySelected -= HandleEnemySelected;
                enemySelectPanel.OnBack -= HandleEnemySelectBack;
            }

            if (challengePanel != null)
            {
                challengePanel.OnChallengeSelected -= HandleChallengeSelected;
                challengePanel.OnBack -= HandleChallengeBack;
            }

            // ★ PlayModePanel 이벤트 해제
            if (playModePanel != null)
            {
                playModePanel.OnPveSelected -= HandlePlayModePve;
                playModePanel.OnPvpSelected -= HandlePlayModePvp;
                playModePanel.OnBack -= HandlePlayModeBack;
            }

            // ★ MatchingPanel 이벤트 해제
            if (matchingPanel != null)
            {
                matchingPanel.OnMatchRequested -= HandleMatchingPanelMatchRequest;
                matchingPanel.OnCancelRequested -= HandleMatchingPanelCancel;
            }

            // ★ StarterDeckPanel 이벤트 해제
            if (starterDeckPanel != null)
            {
                starterDeckPanel.OnDeckConfirmed -= HandleStarterDeckConfirmed;
            }

            // ★ TosPanel 이벤트 해제
            if (tosPanel != null)
            {
                tosPanel.OnTosAccepted -= HandleTosAccepted;
            }

            // ★ NicknamePanel 이벤트 해제
            if (nicknameSetupPanel != null)
            {
                nicknameSetupPanel.OnNicknameConfirmed -= HandleNicknameConfirmed;
            }

            // â˜… MatchmakingManager ì´ë²¤íŠ¸ í•´ì œ
            if (_matchmaking != null)
            {
                _matchmaking.OnStateChanged -= HandleMatchmakingStateChanged;
                _matchmaking.OnMatchFound -= HandleMatchFound;
                _matchmaking.OnMatchError -= HandleMatchmakingError;
            }

            if (cancelMatchButton != null)
                cancelMatchButton.onClick.RemoveListener(OnClickCancelMatch);

            if (mailboxButton != null)
                mailboxButton.onClick.RemoveListener(OnClickMailbox);

            var mailMgr = MailManager.Instance;
            if (mailMgr != null)
                mailMgr.OnUnreadCountChanged -= UpdateMailboxBadge;

            // Campaign 이벤트 해제
            if (campaignButton != null)
                campaignButton.onClick.RemoveListener(OnClickCampaign);

            // Achievement 이벤트 해제
            if (achievementButton != null)
                achievementButton.onClick.RemoveListener(OnClickAchievement);

            var achMgr = AchievementManager.Instance;
            if (achMgr != null)
            {
                achMgr.OnAchievementCompleted -= OnAchievementChanged;
                achMgr.OnRewardClaimed -= OnAchievementRewardClaimed;
            }
        }

        /// <summary>
        /// Runs once, after the first OnEnable. It resets the player counters and busy state, shows
        /// the loading panel, runs the onboarding check and loads the mailbox.
        /// </summary>
        private void Start()
        {
            if (titleText != null && string.IsNullOrWhiteSpace(titleText.text))
                titleText.text = "ProjectDual";

            _curPlayers = 0;
            _expPlayers = 0;

            SetStatus("Ready.");
            SetBusy(false);
            // Back from a match: the last ranked match's result (the opponent's rating the battle
            // rated against) is dropped, so a later match is not rated against it.
            _matchmaking?.ResetState();

            // The loading panel stays up until CheckOnboarding sees loaded user data, either right
            // away or later through the OnDataLoaded subscription.
            if (loadingPanel != null)
                loadingPanel.SetActive(true);

            // ì²« ë¡œê·¸ì¸ ì˜¨ë³´ë”© ì²´í¬
            CheckOnboarding();

            // Mailbox 초기화
            InitializeMailbox();
        }

        /// <summary>
        /// â˜… ì²« ë¡œê·¸ì¸ ì˜¨ë³´ë”© ì²´í¬ (ìˆœì°¨ì  ì €ìž¥ ë°©ì‹ìœ¼ë¡œ ì¤‘ë³µ ì§€ê¸‰ ë¬¸ì œ í•´ê²°)
        /// </summary>
        private void CheckOnboarding()
        {
            // Re-entry point of the onboarding chain. Each branch launches at most one step and
            // returns, and that step's completion handler calls this method again, so the order is
            // always language, nickname, tutorial, then starter content. When NeedsOnboarding is
            // false, nothing happens beyond hiding the loading panel.
            var udm = UserDataManager.Instance;
            if (udm == null || !udm.IsLoaded)
                return;

            if (loadingPanel != null)
                loadingPanel.SetActive(false);

            // ★ [0/4] 언어 선택 신규 단계: Profile에 저장된 언어가 없으면 가장 먼저 띄움.
            if (LanguageSelectionPanel.NeedsLanguageSelection())
            {
                Debug.Log("[LobbyUI] Onboarding [0] → LanguageSelectionPanel");
                // Language selection is checked before NeedsOnboarding, so it can appear even for
                // accounts that have finished the other steps.
                ShowLanguageSelectionPanel();
                return;
            }

            // The nickname, tutorial and starter steps below are only reached while the user data
            // manager still reports that onboarding is needed.
            if (udm.NeedsOnboarding)
            {
                // [1단계] Auto-accept TOS for Beta
                if (udm.Profile != null && !udm.Profile.TosAccepted)
                {
                    // These terms fields are only changed in memory here. This method makes no
                    // save call, and the TOS panel is never shown on this path.
                    udm.Profile.TosAccepted = true;
                    udm.Profile.TosVersion = "beta";
                }

                // [2단계] 닉네임 먼저 확인! ("Guest" → 닉네임 설정 먼저)
                if (udm.Profile != null)
                {
                    // For example, a profile named "Guest" or with an empty name opens the
                    // nickname panel, and any other name moves on to the tutorial check.
                    bool needsNickname = udm.Profile.DisplayName == "Guest"
                                         || string.IsNullOrEmpty(udm.Profile.DisplayName);

                    if (needsNickname)
                    {
                        Debug.Log("[LobbyUI] Onboarding [2/4] → NicknameSetupPanel");
                        ShowNicknamePanel();
                        return; // 닉네임 설정 완료 후 CheckOnboarding() 재호출됨
                    }
                }

                // [3단계] Tutorial (닉네임 설정 완료 후)
                if (udm.Profile != null && !udm.Profile.TutorialCompleted)
                {
                    Debug.Log("[LobbyUI] Onboarding [3/4] → Tutorial");
                    // The tutorial loads the battle scene. Onboarding resumes from the next unmet
                    // step the next time this method runs, for instance from Start.
                    StartTutorialMatch();
                    return;
                }

                // [4단계] 스타터 + 승급 + 보상 — 클라에서 결정한 선호 속성으로 한 번에
                Debug.Log("[LobbyUI] Onboarding [4/4] → Auto-granting starter deck");
                // An empty element is passed, so the server side chooses the preferred element. On
                // success GrantStarterContent calls back into this method. On failure it stops
                // with a retry status.
                GrantStarterContent("");
                return;
            }
        }

        /// <summary>
        /// The implicit Unity object bool check also treats a destroyed text component as missing.
        /// </summary>
        private void SetStatus(string msg)
        {
            if (statusText) statusText.text = msg;
            Debug.Log("[LobbyUI] " + msg);
        }

        /// <summary>
        /// Keeps the isBusy gate and the quick-match button state in one place.
        /// </summary>
        private void SetBusy(bool busy)
        {
            isBusy = busy;
            if (quickMatchButton) quickMatchButton.interactable = !busy;
        }

        // ================================================================
        // ★ PlayModePanel / EnemySelectPanel 이벤트 핸들러
        // ================================================================

        /// <summary>PVE 선택 → EnemySelectPanel 표시</summary>
        private void HandlePlayModePve()
        {
            // 캠페인 미완료 시 PVE 잠금
            var camMgr = ProjectDual.Campaign.CampaignManager.Instance;
            // A missing CampaignManager leaves PVE open. Only an existing manager that reports
            // free PVE as locked blocks it, and the block is silent apart from a log line.
            if (camMgr != null && !camMgr.IsFreePveUnlocked)
            {
                Debug.Log("[LobbyUI] PVE locked — campaign not completed");
                return;
            }

            Debug.Log("[LobbyUI] PlayMode → PVE → Opening EnemySelect");
            // Swaps the play-mode panel for enemy selection. No other lobby panel is touched.
            if (playModePanel != null) playModePanel.gameObject.SetActive(false);
            if (enemySelectPanel != null) enemySelectPanel.gameObject.SetActive(true);
        }

        /// <summary>PVP 선택 → MatchingPanel 표시</summary>
        private void HandlePlayModePvp()
        {
            // PVP 잠금 체크
            var camMgr = ProjectDual.Campaign.CampaignManager.Instance;
            // Same pattern as PVE: if no CampaignManager exists, PVP is allowed.
            if (camMgr != null && !camMgr.IsPvpUnlocked)
            {
                Debug.Log("[LobbyUI] PVP locked — Ch.5 not cleared");
                return;
            }

            Debug.Log("[LobbyUI] PlayMode → PVP → Opening MatchingPanel");
            if (playModePanel != null) playModePanel.gameObject.SetActive(false);
            if (matchingPanel != null) matchingPanel.gameObject.SetActive(true);
        }

        /// <summary>PlayModePanel Back → 로비 복귀</summary>
        private void HandlePlayModeBack()
        {
            // PlayModePanel은 ModeController에서 관리하므로 건드리지 않음
        }

        /// <summary>적 선택 → ChallengePanel 표시 (진행도 체크)</summary>
        private void HandleEnemySelected(string element)
        {
            // Stores the chosen element for StartAIMatch, then either shows the challenge panel
            // with that element's cleared difficulties or starts a Normal match directly.
            Debug.Log($"[LobbyUI] Enemy selected: {element} → Opening ChallengePanel");
            if (enemySelectPanel != null) enemySelectPanel.gameObject.SetActive(false);

            // A null element becomes an empty string, so later context building never receives
            // null from this path.
            _selectedAiDeckElement = element ?? "";

            if (challengePanel != null)
            {
                // 클리어 여부를 마스크로 변환
                int cleared = GetPveClearedMask(element);
                // The cleared value is the bitmask from GetPveClearedMask, one bit per difficulty
                // from 1 to 3.
                challengePanel.Setup(element, cleared);
                challengePanel.gameObject.SetActive(true);
            }
            else
            {
                // ChallengePanel이 없으면 바로 Normal로 시작
                _selectedDifficulty = 2;
                // The fallback path goes through StartAIMatch's own busy check and error handling.
                StartAIMatch();
            }
        }

        /// <summary>난이도 선택 → AI 대전 시작</summary>
        private void HandleChallengeSelected(string element, int difficulty)
        {
            // Last step of PVE selection. It hides the challenge panel, records element and
            // difficulty, and starts the AI match.
            Debug.Log($"[LobbyUI] Challenge selected: {element} diff={difficulty}");
            if (challengePanel != null) challengePanel.gameObject.SetActive(false);
            // The loading panel is shown before the AI match starts. StartAIMatch hides it if the
            // session fails to start or throws.
            if (loadingPanel != null) loadingPanel.SetActive(true);

            _selectedAiDeckElement = element;
            _selectedDifficulty = difficulty;
            // StartAIMatch reads both fields just set, so they must be assigned before this call.
            StartAIMatch();
        }

        /// <summary>도전 패널 Back → 적 선택으로</summary>
        private void HandleChallengeBack()
        {
            // Only re-opens enemy selection. The challenge panel is not hidden by this handler.
            if (enemySelectPanel != null) enemySelectPanel.gameObject.SetActive(true);
        }

        /// <summary>UDM의 PVE 클리어 데이터에서 마스크 추출</summary>
        private int GetPveClearedMask(string element)
        {
            // Builds a three-bit mask of cleared difficulties for one element. A missing manager,
            // profile or cleared-stage dictionary yields 0.
            var udm = UserDataManager.Instance;
            if (udm?.Profile?.PveClearedStages == null) return 0;

            int mask = 0;
            // Bit d-1 stands for difficulty d. Subtraction binds tighter than the shift, so this
            // is 1 << (d - 1). For example, clear keys present for difficulties 1 and 3 give 0b101
            // = 5.
            for (int d = 1; d <= 3; d++)
            {
                string key = ChallengePanelController.GetClearKey(element, d);
                if (udm.Profile.PveClearedStages.ContainsKey(key))
                    mask |= (1 << d - 1);
            }
            return mask;
        }

        /// <summary>EnemySelectPanel Back → PlayModePanel으로 복귀</summary>
        private void HandleEnemySelectBack()
        {
            // Returning from enemy selection only re-shows the play-mode panel. Enemy selection is
            // not hidden here.
            if (playModePanel != null) playModePanel.gameObject.SetActive(true);
        }

        // ================================================================
        // ★ MatchingPanel 이벤트 핸들러
        // ================================================================

        private void HandleMatchingPanelMatchRequest()
        {
            // The matching panel's start button reuses the quick-match path, including its busy
            // and schedule checks.
            Debug.Log("[LobbyUI] MatchingPanel → Start PvP matching");
            OnClickQuickMatch();
        }

        private void HandleMatchingPanelCancel()
        {
            // Cancelling from the panel goes through the same cancel routine as the dedicated
            // cancel button.
            Debug.Log("[LobbyUI] MatchingPanel → Cancel");
            OnClickCancelMatch();
        }

        // ================================================================
        // â˜…â˜…â˜… PvP: Quick Match (ë§¤ì¹­ë§Œ â†’ Battle ì”¬ ì´ë™) â˜…â˜…â˜…
        // ================================================================
        private async void OnClickQuickMatch()
        {
            // This is async void, so nothing awaits it and every failure has to be handled inside.
            // The isBusy guard drops repeated clicks while a search is already running.
            if (isBusy) return;

            // ★ PvP 오픈 시간 체크
            var schedule = GameConfigManager.Instance?.PvpSchedule;
            // A missing config or schedule counts as always open. Only an existing schedule that
            // reports closed blocks matchmaking, and it shows today's hours.
            if (schedule != null && !schedule.IsOpen())
            {
                string msg = $"PvP 오픈 시간이 아닙니다\n{schedule.GetTodayScheduleText()}";
                SetStatus(msg);
                matchingPanel?.OnMatchFailed(msg);
                Debug.Log($"[LobbyUI] PvP blocked: not open ({schedule.GetTodayScheduleText()})");
                return;
            }

            // â˜… MatchmakingManager ê°€ì ¸ì˜¤ê¸°
            _matchmaking = MatchmakingManager.Instance;
            // The singleton is fetched again here in case it was created after OnEnable ran.
            if (_matchmaking == null)
            {
                SetStatus("Matchmaking system not available.");
                matchingPanel?.OnMatchFailed("매칭 시스템 준비 중입니다");
                return;
            }

            // The busy flag, status, panel text, search sound and cancel button are all set before
            // the await, so the UI already shows searching while registration runs.
            SetBusy(true);
            SetStatus("Finding match...");
            matchingPanel?.SetMatchingState("상대를 찾고 있습니다...");
            Audio.AudioManager.Play(Audio.SFXType.MatchSearching);

            // â˜… Cancel ë²„íŠ¼ í‘œì‹œ
            if (cancelMatchButton != null)
                cancelMatchButton.gameObject.SetActive(true);

            try
            {
                // â˜… ì„ íƒëœ ë± ID ì „ë‹¬
                string selectedDeckId = UserDataManager.Instance?.SelectedDeck?.Id;
                // The id is null when no deck is selected. It is passed through to matchmaking
                // unchanged.
                bool ok = await _matchmaking.StartMatchmakingAsync(selectedDeckId);

                // Registration failed: the UI is restored to idle and the cancel button is hidden
                // again.
                if (!ok)
                {
                    SetStatus("Failed to register match request.");
                    SetBusy(false);
                    matchingPanel?.OnMatchFailed("매칭 등록에 실패했습니다");

                    if (cancelMatchButton != null)
                        cancelMatchButton.gameObject.SetActive(false);
                    return;
                }

                // â˜… ì´í›„ì˜ ìƒíƒœ ë³€í™”ëŠ” MatchmakingManager ì´ë²¤íŠ¸ë¡œ ì²˜ë¦¬ë¨
            }
            catch (System.Exception e)
            {
                // Exceptions from the registration call end here. The busy state is cleared so the
                // player can retry.
                SetStatus("Error: " + e.Message);
                SetBusy(false);
                matchingPanel?.OnMatchFailed($"오류: {e.Message}");
            }
        }

        /// <summary>
        /// Waits for the matchmaking cancel to finish before resetting the UI. If there is no
        /// matchmaking manager, the UI is still reset to idle.
        /// </summary>
        private async void OnClickCancelMatch()
        {
            if (_matchmaking != null)
            {
                await _matchmaking.CancelMatchmakingAsync();
            }

            SetStatus(Loc.Get("lobby.match.cancelled"));
            SetBusy(false);

            if (cancelMatchButton != null)
                cancelMatchButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Prefers the deck manager. The deck browser only opens when no manager is assigned.
        /// </summary>
        private void OnClickDeckManager()
        {
            if (deckManager != null)
                deckManager.gameObject.SetActive(true);
            else if (deckBrowser != null)
                deckBrowser.gameObject.SetActive(true);
        }

        /// <summary>
        /// Rejects a null deck or one not valid for the current speed mode. The message gives the
        /// required size from SpeedModeConfig and the current card count, or 0 for a null deck.
        /// </summary>
        private void OnDeckBrowserPlayRequested(DeckData deck)
        {
            if (deck == null || !deck.IsValidForCurrentMode)
            {
                int required = SpeedModeConfig.GetDeckSize(SpeedModeConfig.IsEnabled);
                SetStatus($"덱이 {required}장이어야 합니다 (현재: {deck?.CardCount ?? 0}장)");
                return;
            }

            Debug.Log($"[LobbyUI] Play requested: {deck.Name} → Opening PlayModePanel");

            // ★ 로비 패널 덮기 - 버튼이 먹혀야 하니 로비 패널은 숨기지 않고 그대로 띄운다.

            // ★ 덱을 선택했으면 바로 게임을 시작하지 말고, 
            // 로비 기본 UI(MatchingPanel, EnemySelectPanel, PlayModePanel 등)를 팝업시킵니다!
            if (playModePanel != null)
            {
                // A valid deck only opens mode selection. Nothing starts until a mode and opponent
                // are chosen.
                playModePanel.gameObject.SetActive(true);
            }
            else
            {
                // With no play-mode panel, a valid deck goes straight to an AI match using
                // whatever element and difficulty are currently stored.
                StartAIMatch();
            }
        }

        /// <summary>
        /// Closes the browser and restores the lobby panel that other screens hide.
        /// </summary>
        private void OnDeckBrowserBackRequested()
        {
            if (deckBrowser != null) deckBrowser.gameObject.SetActive(false);
            if (lobbyPanel != null) lobbyPanel.SetActive(true);
        }

        /// <summary>
        /// Mirror of the browser exit, for the deck manager screen.
        /// </summary>
        private void OnDeckManagerExitToLobby()
        {
            if (deckManager != null) deckManager.gameObject.SetActive(false);
            if (lobbyPanel != null) lobbyPanel.SetActive(true);
        }

        /// <summary>
        /// Play from the deck manager goes through the same validation and routing as play from the
        /// browser.
        /// </summary>
        private void OnDeckManagerPlayRequested(DeckData deck)
        {
            // DeckManagerì—ì„œ Play ë²„íŠ¼ì€ DeckBrowserì™€ ê°™ì€ ë¡œì§
            OnDeckBrowserPlayRequested(deck);
        }

        /// <summary>★ 약관 팝업 표시</summary>
        private void ShowTosPanel()
        {
            // TosPanel이 Inspector에서 연결되지 않은 경우 fallback
            if (tosPanel != null)
            {
                // The panel raises OnTosAccepted when accepted, and OnEnable routes that event to
                // HandleTosAccepted.
                tosPanel.Show();
            }
            else
            {
                Debug.LogWarning("[LobbyUI] TosPanel not assigned → skipping TOS");
                // Without a panel, acceptance is simulated so onboarding still moves forward.
                HandleTosAccepted();
            }
        }

        /// <summary>★ 약관 동의 완료 → 서버 저장 → 다음 온보딩 진행</summary>
        private async void HandleTosAccepted()
        {
            // Stamps acceptance with the current Firestore timestamp and version "1.0", which
            // replaces the "beta" value CheckOnboarding may have set. A failed save is only
            // logged, and onboarding continues either way.
            Debug.Log("[LobbyUI] TOS accepted → saving to Firestore");

            var udm = UserDataManager.Instance;
            if (udm?.Profile != null)
            {
                udm.Profile.TosAccepted = true;
                udm.Profile.TosAcceptedAt = Firebase.Firestore.Timestamp.GetCurrentTimestamp();
                udm.Profile.TosVersion = "1.0";

                try
                {
                    await udm.SaveProfileAsync();
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[LobbyUI] TOS save error: {e.Message}");
                }
            }

            // 온보딩 재진행 → 닉네임 패널
            CheckOnboarding();
        }

        /// <summary>★ 닉네임 설정 팝업 표시</summary>
        private void ShowNicknamePanel()
        {
            if (nicknameSetupPanel != null)
            {
                // Completion comes back through OnNicknameConfirmed, which OnEnable subscribes to
                // HandleNicknameConfirmed.
                nicknameSetupPanel.Show();
            }
            else
            {
                Debug.LogWarning("[LobbyUI] NicknameSetupPanel not assigned → skipping nickname");
                // Without a panel, confirmation is simulated with the name "Guest".
                HandleNicknameConfirmed("Guest");
            }
        }

        /// <summary>★ 닉네임 확인 완료 → 다음 온보딩 단계</summary>
        private void HandleNicknameConfirmed(string nickname)
        {
            // The nickname value is only logged. CheckOnboarding reads the profile again to decide
            // the next step.
            Debug.Log($"[LobbyUI] Nickname confirmed: {nickname} → next onboarding stage");
            // 다음 단계는 CheckOnboarding() — 튜토리얼 → 자동 스타터 순으로 진행됨.
            CheckOnboarding();
        }

        /// <summary>스타터 덱 풀 (하나만 선택 옵션)</summary>
        private static readonly string[] DeckElements = { "Fire", "Dark", "Water", "Nature", "Light" };

        /// <summary>★ 스타터 덱 선택 팝업 표시</summary>
        private void ShowStarterDeckPanel()
        {
            // The deck browser is hidden so the starter selection sits alone on screen.
            if (deckBrowser != null) deckBrowser.gameObject.SetActive(false);

            if (starterDeckPanel != null)
            {
                // The handler is passed as a callback here and is also subscribed to
                // OnDeckConfirmed in OnEnable.
                starterDeckPanel.Show(HandleStarterDeckConfirmed);
            }
            else
            {
                // Without the panel, starter content is granted with an empty element, the same as
                // the automatic step.
                Debug.LogWarning("[LobbyUI] StarterDeckSelectionPanel not assigned!");
                GrantStarterContent(""); // fallback: 빈 문자열 전달
            }
        }

        /// <summary>★ 스타터 결정(선호 속성) 완료 → 서버에서 스타터/속성카드/기본덱/보상 일괄 지급</summary>
        private void HandleStarterDeckConfirmed(string selectedElement)
        {
            // Hides the selection panel if it is still open and shows the loading panel until the
            // grant finishes.
            Debug.Log($"[LobbyUI] Starter deck confirmed: {selectedElement}");

            if (starterDeckPanel != null && starterDeckPanel.gameObject.activeSelf)
                starterDeckPanel.gameObject.SetActive(false);

            if (loadingPanel != null)
                loadingPanel.SetActive(true);

            GrantStarterContent(selectedElement);
        }

        /// <summary>
        /// ★ 스타터 컨텐츠 지급 (Server-Driven)
        /// </summary>
        private async void GrantStarterContent(string selectedElement)
        {
            // This is async void. It marks the lobby busy during the server grant, then clears
            // busy and the loading panel on both success and failure.
            SetBusy(true);
            SetStatus(Loc.Get("lobby.starter.granting"));

            try
            {
                var udm = UserDataManager.Instance;
                if (udm != null)
                {
                    // selectedElement 필수 인자로 클라에서 결정한 속성 전달
                    await udm.GrantStarterContentAsync(selectedElement);
                    // If the user data manager is absent, the grant call is skipped, yet the done
                    // status is still shown below.
                    Debug.Log($"[LobbyUI] Starter content granted. Decks={udm.Decks.Count}");
                }

                SetStatus(Loc.Get("lobby.starter.done"));
                SetBusy(false);
                HideLoadingPanel();

                // 다음 온보딩
                CheckOnboarding();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[LobbyUI] GrantStarterContent failed: {e.Message}");
                SetStatus(Loc.Get("lobby.starter.retry"));
                SetBusy(false);
                HideLoadingPanel();
            }
        }

        /// <summary>★ 튜토리얼 매치 시작</summary>
        private async void StartTutorialMatch()
        {
            // Unlike StartAIMatch, this ignores isBusy. If a required service is missing, it also
            // clears busy and the loading panel so the lobby is not stuck.
            if (AppRoot.I == null || AppRoot.I.Net == null || AppRoot.I.SceneRouter == null)
            {
                SetStatus("AppRoot/Net/SceneRouter missing.");
                SetBusy(false);
                HideLoadingPanel();
                return;
            }

            SetBusy(true);
            SetStatus(Loc.Get("lobby.tutorial.preparing"));

            try
            {
                // Uses the same single-player session start as AI matches. A false result is
                // reported as a tutorial failure and the UI is restored.
                bool ok = await AppRoot.I.Net.StartSinglePlayerAsync();
                if (!ok)
                {
                    SetStatus(Loc.Get("lobby.tutorial.failed"));
                    SetBusy(false);
                    HideLoadingPanel();
                    return;
                }

                // ★ 튜토리얼: 클리어 기록 없이 진행
                var udm = UserDataManager.Instance;
                // The skill level comes from whatever difficulty is currently stored, which is 2
                // unless a challenge was chosen earlier in this lobby.
                float tutorialSkill = ChallengePanelController.GetSkillLevel(_selectedDifficulty);

                // The element is the currently stored one, which is empty unless an enemy was
                // chosen. Speed mode is forced off for the tutorial.
                MatchContext.SetSinglePlayerContext(
                    playerName: udm?.Profile?.DisplayName ?? "Player",
                    localProfileIconId: udm?.GetProfileIconId() ?? 0,
                    avatarIndex: 0,
                    aiDeckElement: _selectedAiDeckElement,
                    aiSkillLevel: tutorialSkill,
                    isOpponentFirst: false,
                    aiDifficulty: _selectedDifficulty,
                    aiDeckIdOverride: "",
                    aiStrategyOverride: AIStrategyType.Basic,
                    aiRatingOverride: 0,
                    isSpeedMode: false
                );

                // 튜토리얼 플래그 설정
                MatchContext.IsTutorial = true;

                // The tutorial flag is set after the context call and before the scene load.
                Debug.Log("[LobbyUI] Tutorial match starting...");
                Audio.AudioManager.Play(Audio.SFXType.MatchFound);
                // Busy is not cleared on success, because the scene change replaces this lobby.
                AppRoot.I.SceneRouter.LoadBattle();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[LobbyUI] Tutorial match exception: {e.Message}");
                SetStatus(Loc.Get("lobby.tutorial.failed"));
                SetBusy(false);
                HideLoadingPanel();
            }
        }

        /// <summary>로딩 패널 숨기기</summary>
        private void HideLoadingPanel()
        {
            // Shared cleanup used by every failure path that may have shown the loading panel.
            if (loadingPanel != null)
                loadingPanel.SetActive(false);
        }

        // ================================================================
        // â˜…â˜…â˜… AI Match: Shared Auth + Firestore ë± ì‹¤ì „íˆ¬! â˜…â˜…â˜…
        // ================================================================
        [Header("Flow")]
        [SerializeField] private bool autoLoadBattleOnMatch = true;

        /// <summary>
        /// Set by enemy selection, challenge selection and SetAiDeckElement. StartAIMatch and the
        /// tutorial read it. An empty value passes through to the match context unchanged.
        /// </summary>
        private string _selectedAiDeckElement = "";

        /// <summary>
        /// Entry point for player-chosen AI matches. It starts a single-player network session,
        /// fills MatchContext from the stored element and difficulty, then loads the battle scene.
        /// </summary>
        private async void StartAIMatch()
        {
            // Returns without any status message when another match start is already in flight.
            if (isBusy) return;

            if (AppRoot.I == null || AppRoot.I.Net == null || AppRoot.I.SceneRouter == null)
            {
                SetStatus("AppRoot/Net/SceneRouter missing.");
                return;
            }

            SetBusy(true);
            SetStatus("Starting AI Match...");
            Audio.AudioManager.Play(Audio.SFXType.MatchSearching);

            try
            {
                // â˜… Room IDë¥¼ "AI_Room_UserId"ë¡œ ë§Œë“¤ + Shared Auth í™œì„±í™”
                bool ok = await AppRoot.I.Net.StartSinglePlayerAsync();

                // Session start failure clears busy and hides the loading panel that
                // HandleChallengeSelected may have shown.
                if (!ok)
                {
                    SetStatus("AI Match failed.");
                    SetBusy(false);
                    HideLoadingPanel();
                    return;
                }

                var udm = UserDataManager.Instance;

                // ★ 선택된 덱 속성 + 난이도에 따른 숙련도 적용
                float aiSkill = ChallengePanelController.GetSkillLevel(_selectedDifficulty);

                // The player-chosen match passes an empty deck-id override, the Basic strategy and
                // rating 0, and follows the current speed-mode setting.
                MatchContext.SetSinglePlayerContext(
                    playerName: udm?.Profile?.DisplayName ?? "Player",
                    localProfileIconId: udm?.GetProfileIconId() ?? 0,
                    avatarIndex: 0,
                    aiDeckElement: _selectedAiDeckElement,
                    aiSkillLevel: aiSkill,
                    isOpponentFirst: false,
                    aiDifficulty: _selectedDifficulty,
                    aiDeckIdOverride: "",
                    aiStrategyOverride: AIStrategyType.Basic,
                    aiRatingOverride: 0,
                    isSpeedMode: SpeedModeConfig.IsEnabled
                );

                Audio.AudioManager.Play(Audio.SFXType.MatchFound);
                SetStatus("AI Match started. Loading Battle...");
                // The busy flag stays set on success, so no further clicks register before the
                // scene changes.
                AppRoot.I.SceneRouter.LoadBattle();
            }
            catch (System.Exception e)
            {
                SetStatus("Exception: " + e.Message);
                SetBusy(false);
                HideLoadingPanel();
            }
        }

        // ★★★ AI 덱 선택 ★★★
        public void SetAiDeckElement(string element)
        {
            // Public setter for the AI opponent's element. Null is stored as an empty string, like
            // in HandleEnemySelected.
            _selectedAiDeckElement = element ?? "";
            Debug.Log($"[Lobby] AI deck element set: '{_selectedAiDeckElement}'");
        }

        /// <summary>
        /// PvP 매칭 실패/타임아웃 시 자동 AI 대전 폴백
        /// 레이팅 400+ → AIDeckPoolSO에서 Silver 이상 전용 AI 덱 선택
        /// 레이팅 400+인데 풀 없음 → 프리덱 랜덤 → Shared Auth AI 대전
        /// 레이팅 400 미만 → 프리덱 랜덤 폴백
        /// </summary>
        private async void StartFallbackAIMatch()
        {
            // Reached from the PvP failure handlers while the lobby is already busy, so it does
            // not check isBusy. The opponent is chosen from the player's rating instead of from
            // panel selections.
            if (AppRoot.I == null || AppRoot.I.Net == null || AppRoot.I.SceneRouter == null)
            {
                SetStatus("폴백 AI 대전 실패");
                SetBusy(false);
                return;
            }

            // ★ 레이팅 확인
            var udm = UserDataManager.Instance;
            // A missing profile counts as rating 0, which takes the low-rating branch.
            int rating = udm?.Profile?.Rating ?? 0;

            string aiDeckElement;
            string aiDeckId = "";
            AIStrategyType aiStrategy = AIStrategyType.Basic;
            float aiSkillLevel;

            // For example, rating 550 with a pool assigned takes the pool's deck, element and
            // strategy, with a skill level derived from rating. If the pool returns no entry, a
            // random element is used with fallbackAiSkillLevel. Rating 350, or no pool, picks a
            // random element with a skill level between 0.3 and 0.5. The integer Random.Range
            // excludes its maximum, so the index covers all five elements.
            if (rating >= 400 && aiDeckPool != null)
            {
                // ★ Silver 이상: AI 덱 풀에서 전용 덱 선택 (rating 기반)
                var entry = aiDeckPool.GetDeckForRating(rating);
                if (entry != null)
                {
                    aiDeckElement = entry.element;
                    aiDeckId = entry.deckId;
                    aiStrategy = entry.strategyType;
                    aiSkillLevel = AIDeckPoolSO.GetSkillLevelForRating(rating);

                    Debug.Log($"[Lobby] Fallback AI: rating={rating} → " +
                              $"deck={aiDeckId} [{aiDeckElement}] strategy={aiStrategy} skill={aiSkillLevel:F2}");
                }
                else
                {
                    // 풀에 덱이 없으면 기존 프리덱 랜덤
                    aiDeckElement = DeckElements[Random.Range(0, DeckElements.Length)];
                    aiSkillLevel = fallbackAiSkillLevel;
                    Debug.LogWarning($"[Lobby] AIDeckPool selection failed, using random element");
                }
            }
            else
            {
                // ★ Bronze 이하: 프리덱 랜덤 + 낮은 숙련도
                aiDeckElement = DeckElements[Random.Range(0, DeckElements.Length)];
                aiSkillLevel = Random.Range(0.3f, 0.5f); // 낮은 숙련도로 일반 AI처럼
                Debug.Log($"[Lobby] Fallback AI (Bronze): element={aiDeckElement} skill={aiSkillLevel:F2}");
            }

            // ★ AI Deck ID가 있으면 UI에 표시
            string displayElement = string.IsNullOrEmpty(aiDeckId) ? aiDeckElement : aiDeckId;
            // The status shows the pool deck id when one was chosen and the element otherwise.
            SetStatus($"AI 대전으로 전환 중... ({displayElement})");
            matchingPanel?.SetMatchingState("AI 대전 준비 중...");

            try
            {
                // A failed session start reports through both the status line and the matching
                // panel, and clears busy.
                bool ok = await AppRoot.I.Net.StartSinglePlayerAsync();

                if (!ok)
                {
                    SetStatus("AI 대전 시작 실패");
                    SetBusy(false);
                    matchingPanel?.OnMatchFailed("AI 대전 시작 실패");
                    return;
                }

                // ★ 레이팅 + 전략 타입 전달
                MatchContext.SetSinglePlayerContext(
                    playerName: udm?.Profile?.DisplayName ?? "Player",
                    localProfileIconId: udm?.GetProfileIconId() ?? 0,
                    avatarIndex: 0,
                    aiDeckElement: aiDeckElement,
                    aiSkillLevel: aiSkillLevel,
                    isOpponentFirst: false,
                    aiDifficulty: 0,
                    aiDeckIdOverride: aiDeckId,
                    aiStrategyOverride: aiStrategy,
                    aiRatingOverride: rating,
                    isSpeedMode: SpeedModeConfig.IsEnabled
                );

                // Unlike the lobby AI match, this context carries difficulty 0, the pool deck id
                // and strategy, and the player's actual rating.
                Audio.AudioManager.Play(Audio.SFXType.MatchFound);
                SetStatus($"AI 대전 시작! vs AI ({displayElement})");
                // The matching panel is told the match completed before the battle scene loads,
                // the same as a real PvP match.
                matchingPanel?.OnMatchComplete();
                AppRoot.I.SceneRouter.LoadBattle();
            }
            catch (System.Exception e)
            {
                SetStatus($"AI 대전 폴백 오류: {e.Message}");
                SetBusy(false);
                matchingPanel?.OnMatchFailed($"오류: {e.Message}");
            }
        }

        // ================================================================
        // â˜… Quick Match ì´ë²¤íŠ¸ ì½œë°± (MatchmakingManager ì—°ë™)
        // ================================================================

        private void HandleMatchStarted()
        {
            // Fires when a room join begins. The counters reset here so the progress text starts
            // from zero.
            _curPlayers = 0;
            _expPlayers = 0;

            // â˜… MatchmakingManagerê°€ ì„¸ì…˜ ì¡°íšŒ í›„ JoinOrCreateRoomì„ í˜¸ì¶œí•œ ìƒíƒœ
            // â˜… ì•„ì§ ê²Œì„ì— ì§„ìž… ì•ˆ í•¨ (Photon Room ì ‘ì† ì¤‘)

            if (!autoLoadBattleOnMatch)
                SetStatus("Match started.");
            else
                SetStatus("Match started. Waiting players... (0/2)");
        }

        /// <summary>
        /// Stores the counts and shows them in the status line. In auto-load mode the text is
        /// localised and also sent to the matching panel.
        /// </summary>
        private void HandlePlayerCountChanged(int current, int expected)
        {
            _curPlayers = current;
            _expPlayers = expected;

            if (!autoLoadBattleOnMatch)
                SetStatus($"Players: {_curPlayers}/{_expPlayers}");
            else
            {
                string msg = Loc.Format("lobby.match.progress", _curPlayers, _expPlayers);
                SetStatus(msg);
                matchingPanel?.SetMatchingState(msg);
            }
        }

        /// <summary>
        /// In manual mode this only reports readiness and frees the UI. Otherwise it plays the
        /// found sound, closes the matching panel and loads the battle scene.
        /// </summary>
        private void HandlePlayersReady()
        {
            if (!autoLoadBattleOnMatch)
            {
                SetStatus("Players ready.");
                SetBusy(false);
                return;
            }

            // â˜… 2ëª…ì´ ë‹¤ Photon Roomì— ìž…ìž¥ ì™„ë£Œ â†’ Battle ì”¬ìœ¼ë¡œ ì´ë™!
            Audio.AudioManager.Play(Audio.SFXType.MatchFound);
            // Mathf.Max keeps the expected count at least 1 in the text. For example, counts of 2
            // and 0 display as "(2/1)".
            SetStatus($"Players ready. Loading Battle... ({_curPlayers}/{Mathf.Max(1, _expPlayers)})");
            matchingPanel?.OnMatchComplete();

            if (AppRoot.I != null && AppRoot.I.SceneRouter != null)
                AppRoot.I.SceneRouter.LoadBattle();
        }

        /// <summary>
        /// Sorts the network failure reason by substring. The match is case-sensitive, which is why
        /// both "MaxCcu" and "CCU" are tested.
        /// </summary>
        private void HandleMatchFailed(string reason)
        {
            // ★ CCU 가득 참 → AI 폴백
            bool isCcuFull = reason.Contains("MaxCcu") || reason.Contains("CCU");

            // A full server with fallback enabled skips the error display and turns into an AI
            // match. Busy stays set through the switch.
            if (isCcuFull && fallbackToAiOnCcuFull)
            {
                Debug.Log($"[Lobby] CCU full → AI fallback: {reason}");
                SetStatus(Loc.Get("lobby.match.ai_fallback"));
                matchingPanel?.SetMatchingState(Loc.Get("lobby.match.ai_preparing"));
                StartFallbackAIMatch();
                return;
            }

            string displayReason;
            // The order matters: the full-server check comes before the timeout check, and any
            // other reason is shown through a formatted failure message.
            if (isCcuFull)
                displayReason = Loc.Get("lobby.match.server_busy");
            else if (reason.Contains("Timeout"))
                displayReason = Loc.Get("lobby.match.timeout");
            else
                displayReason = Loc.Format("lobby.match.failed", reason);

            SetStatus(displayReason);
            SetBusy(false);
            matchingPanel?.OnMatchFailed(displayReason);
        }

        // ================================================================
        // â˜… MatchmakingManager ì—°ë™ ì´ë²¤íŠ¸ í•¸ë“¤ëŸ¬
        // ================================================================

        private void HandleMatchmakingStateChanged(MatchmakingState state)
        {
            // Mirrors each matchmaking stage into the status line and matching panel. Failed is
            // handled by HandleMatchmakingError, so it does nothing here.
            switch (state)
            {
                case MatchmakingState.Waiting:
                    string waitMsg = Loc.Get("lobby.match.finding");
                    SetStatus(waitMsg);
                    matchingPanel?.SetMatchingState(waitMsg);
                    break;
                case MatchmakingState.Matching:
                    string matchMsg = Loc.Get("lobby.match.found");
                    SetStatus(matchMsg);
                    matchingPanel?.SetMatchingState(matchMsg);
                    break;
                case MatchmakingState.Matched:
                    string connectMsg = Loc.Get("lobby.match.connecting");
                    SetStatus(connectMsg);
                    matchingPanel?.SetMatchingState(connectMsg);
                    break;
                case MatchmakingState.Connecting:
                    string svConnMsg = Loc.Get("lobby.match.server_connecting");
                    SetStatus(svConnMsg);
                    matchingPanel?.SetMatchingState(svConnMsg);
                    break;
                // Cancellation only hides the cancel button. The status text and busy state are
                // reset by OnClickCancelMatch.
                case MatchmakingState.Cancelled:
                    if (cancelMatchButton != null)
                        cancelMatchButton.gameObject.SetActive(false);
                    break;
                case MatchmakingState.Failed:
                    // ★ TIMEOUT_AI → AI 폴백은 HandleMatchmakingError에서 처리됨
                    break;
            }
        }

        /// <summary>
        /// This is async void. It announces the opponent, hides the cancel button, then awaits the
        /// connection to the matched session. The connection-failure fallback reuses the
        /// full-server flag rather than a separate one.
        /// </summary>
        private async void HandleMatchFound(string sessionName, string opponentName)
        {
            string msg = Loc.Format("lobby.match.vs", opponentName);
            SetStatus(msg);
            matchingPanel?.SetMatchingState(msg);
            Audio.AudioManager.Play(Audio.SFXType.MatchFound);

            // Cancel ë²„íŠ¼ ìˆ¨ê¸°ê¸°
            if (cancelMatchButton != null)
                cancelMatchButton.gameObject.SetActive(false);

            // â˜… ìƒëŒ€ë¥¼ ì°¾ì•˜ìœ¼ë©´ ì¦‰ì‹œ Photon ì—°ê²° ì‹œìž‘
            if (!await _matchmaking.ConnectToMatchedSessionAsync())
            {
                // ★ Photon 연결 실패 → AI 폴백
                if (fallbackToAiOnCcuFull)
                {
                    Debug.Log("[Lobby] Photon connection failed after match → AI fallback");
                    SetStatus(Loc.Get("lobby.match.server_fail_ai"));
                    matchingPanel?.SetMatchingState(Loc.Get("lobby.match.server_fail_ai"));
                    StartFallbackAIMatch();
                    return;
                }

                SetStatus(Loc.Get("lobby.match.server_fail"));
                SetBusy(false);
                matchingPanel?.OnMatchFailed(Loc.Get("lobby.match.server_fail"));
                return;
            }

            // â˜… ì—°ê²° ì‹œìž‘ë¨ â†’ ì´í›„ëŠ” HandleMatchStarted / HandlePlayersReadyì—ì„œ ì²˜ë¦¬
            SetStatus(Loc.Get("lobby.match.waiting_opponent"));
            // After a successful connection the flow continues in HandleMatchStarted,
            // HandlePlayerCountChanged and HandlePlayersReady.
            matchingPanel?.SetMatchingState(Loc.Get("lobby.match.waiting_opponent"));
        }

        /// <summary>
        /// Compares the error with exact strings. "TIMEOUT_AI" with fallback enabled starts an AI
        /// match. With fallback disabled it shows a not-found message. "TIMEOUT" asks for a retry,
        /// and any other error text is shown as is.
        /// </summary>
        private void HandleMatchmakingError(string error)
        {
            if (cancelMatchButton != null)
                cancelMatchButton.gameObject.SetActive(false);

            // ★ 타임아웃 시 AI 폴백
            if (error == "TIMEOUT_AI" && fallbackToAiOnTimeout)
            {
                Debug.Log("[Lobby] Matchmaking timeout → AI fallback");
                SetStatus(Loc.Get("lobby.match.timeout_ai"));
                matchingPanel?.SetMatchingState(Loc.Get("lobby.match.timeout_ai"));
                StartFallbackAIMatch();
                return;
            }

            string displayError;
            if (error == "TIMEOUT_AI")
                displayError = Loc.Get("lobby.match.not_found");
            else if (error == "TIMEOUT")
                displayError = Loc.Get("lobby.match.timeout_retry");
            else
                displayError = error;

            SetStatus(displayError);
            SetBusy(false);
            matchingPanel?.OnMatchFailed(displayError);
        }

        /// <summary>
        /// Read by HandleMatchmakingError when matchmaking times out.
        /// </summary>
        [Header("PvP → AI Fallback")]
        [Tooltip("매칭 타임아웃 시 자동으로 AI 대전 전환")]
        [SerializeField] private bool fallbackToAiOnTimeout = true;
        /// <summary>
        /// Also decides whether a failed connection after a match is found falls back to AI.
        /// </summary>
        [Tooltip("CCU 초과로 방 생성 불가 시 자동으로 AI 대전 전환")]
        [SerializeField] private bool fallbackToAiOnCcuFull = true;
        /// <summary>
        /// Only used when the AI deck pool is assigned and the rating is 400 or more, but the pool
        /// returns no deck.
        /// </summary>
        [Tooltip("폴백 AI 숙련도 (0.0~1.0, 높을수록 강함)")]
        [SerializeField] private float fallbackAiSkillLevel = 0.8f;
        // ================================================================
        // ★ Mailbox (우편함) 관련
        // ================================================================

        /// <summary>우편함 버튼 클릭 → 메일 목록 표시</summary>
        private void OnClickMailbox()
        {
            // Activates the panel object before calling Show.
            if (mailboxPanel != null)
            {
                mailboxPanel.gameObject.SetActive(true);
                mailboxPanel.Show();
            }
        }

        /// <summary>미수령 메일 개수 배지 업데이트</summary>
        private void UpdateMailboxBadge(int unclaimedCount)
        {
            // The badge hides at zero. Counts above 99 read "99+", so 150 shows as "99+".
            if (mailboxBadge != null)
                mailboxBadge.SetActive(unclaimedCount > 0);

            if (mailboxBadgeText != null)
                mailboxBadgeText.text = unclaimedCount > 99 ? "99+" : unclaimedCount.ToString();
        }

        /// <summary>로그인 후 초기 우편함 로드</summary>
        private async void InitializeMailbox()
        {
            // Needs both the mail manager and a signed-in user id. An empty mail list is treated
            // as not yet initialised, so an account with no mail runs the full initialisation with
            // the default Firestore instance each time.
            var mailMgr = MailManager.Instance;
            if (mailMgr == null) return;

            var udm = UserDataManager.Instance;
            if (udm == null || string.IsNullOrEmpty(udm.UserId)) return;

            // 이미 초기화되어 있으면 새로고침만
            if (mailMgr.MailList.Count == 0)
            {
                var db = Firebase.Firestore.FirebaseFirestore.DefaultInstance;
                await mailMgr.InitializeAsync(udm.UserId, db, udm);
            }
            else
            {
                await mailMgr.RefreshAsync();
            }

            // Sets the badge from the manager's unclaimed count after loading, because events
            // raised during loading may arrive before this point.
            UpdateMailboxBadge(mailMgr.UnclaimedCount);
        }

        /// <summary>도전과제 미수령 보상 개수 배지 업데이트</summary>
        private void UpdateAchievementBadge()
        {
            // With no achievement manager, the count is zero and the badge hides.
            var achMgr = AchievementManager.Instance;
            int count = achMgr != null ? achMgr.GetUnclaimedCount() : 0;

            if (achievementBadge != null)
                achievementBadge.SetActive(count > 0);

            if (achievementBadgeText != null)
                achievementBadgeText.text = count > 99 ? "99+" : count.ToString();
        }

        /// <summary>
        /// Completion and claim events both recompute the full unclaimed count rather than
        /// adjusting it.
        /// </summary>
        private void OnAchievementChanged(string achievementId, AchievementDef def)
        {
            UpdateAchievementBadge();
        }

        private void OnAchievementRewardClaimed(string achievementId)
        {
            UpdateAchievementBadge();
        }

        // ================================================================
        // ★ Leaderboard (리더보드)
        // ================================================================

        private void OnLeaderboardClicked()
        {
            // Opens an external leaderboard page in the system browser.
            Application.OpenURL("https://rankings.example/leaderboard");
        }

        private void OnViewMyStats()
        {
            // Adds the signed-in user id to the stats page address before opening it.
            string myId = AuthManager.Instance.UserId;
            Application.OpenURL("https://game-site.example/player/" + myId);
        }

        // ================================================================
        // ★ 언어 선택 신규 단계
        // ================================================================

        private void ShowLanguageSelectionPanel()
        {
            // Removing the handler before adding it keeps a single subscription however many times
            // the panel is shown.
            if (languageSelectionPanel != null)
            {
                languageSelectionPanel.Show();
                languageSelectionPanel.OnLanguageSelected -= HandleLanguageSelected;
                languageSelectionPanel.OnLanguageSelected += HandleLanguageSelected;
            }
            else
            {
                // 패널 미연결 시 다음 단계로 넘어감
                Debug.LogWarning("[LobbyUI] LanguageSelectionPanel not assigned → skipping");
                // Without a panel, onboarding is re-run immediately.
                CheckOnboarding();
            }
        }

        private void HandleLanguageSelected()
        {
            if (languageSelectionPanel != null)
            {
                // The handler removes itself, so a later language change from that panel does not
                // restart onboarding.
                languageSelectionPanel.OnLanguageSelected -= HandleLanguageSelected;
            }
            // 선택 완료 후 다음 온보딩 단계로
            CheckOnboarding();
        }

        // ================================================================
        // ★ Campaign / Achievement (도전과제)
        // ================================================================

        private void OnClickCampaign()
        {
            // Hides the lobby while the campaign map is open. The remove-then-add keeps one back
            // handler attached.
            if (campaignMapPanel != null)
            {
                if (lobbyPanel != null) lobbyPanel.SetActive(false);
                campaignMapPanel.Show();
                // 패널 닫힘 시 로비 복귀
                campaignMapPanel.OnBackToLobby -= HandleCampaignBackToLobby;
                campaignMapPanel.OnBackToLobby += HandleCampaignBackToLobby;
            }
        }

        /// <summary>
        /// Restores the lobby and hides the campaign map. The subscription stays in place for the
        /// next time the map opens.
        /// </summary>
        private void HandleCampaignBackToLobby()
        {
            if (lobbyPanel != null) lobbyPanel.SetActive(true);
            if (campaignMapPanel != null) campaignMapPanel.Hide();
        }

        private void OnClickAchievement()
        {
            // The close handler is attached with the same remove-then-add pattern so the badge is
            // refreshed once per close.
            if (achievementPanel != null)
            {
                achievementPanel.Show();
                achievementPanel.OnClosed -= HandleAchievementClosed;
                achievementPanel.OnClosed += HandleAchievementClosed;
            }
        }

        /// <summary>
        /// Claims made inside the panel may change the unclaimed count, so the badge is recomputed
        /// on close.
        /// </summary>
        private void HandleAchievementClosed()
        {
            UpdateAchievementBadge();
        }
    }
}
