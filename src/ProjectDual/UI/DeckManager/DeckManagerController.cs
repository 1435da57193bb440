/*
 * Coordinates two child screens, a deck list and a deck editor, by toggling their GameObjects and
 * recording which one is current. It relays the list's play and back requests outward as its own
 * events. Leaving the editor and calling Close both check for unsaved edits. If there are any, the
 * follow-up step goes into _pendingAction and a dialog is shown; its save and discard buttons run
 * that step and cancel drops it. Awake wires the child events and dialog buttons once, and
 * OnEnable returns to the list on every activation.
 */
using UnityEngine;
using ProjectDual.Backend;
using ProjectDual.UI.DeckBrowser;
using ProjectDual.UI.DeckBuilder;

namespace ProjectDual.UI.DeckManager
{
    /// <summary>
    /// Manages view switching between DeckBrowser and DeckBuilder.
    /// Acts as a coordinator for deck management flow.
    /// </summary>
    public class DeckManagerController : MonoBehaviour
    {
        [Header("Screens")]
        [SerializeField] private GameObject deckBrowserScreen;
        [SerializeField] private GameObject deckBuilderScreen;

        [Header("Controllers")]
        [SerializeField] private DeckBrowserController browserController;
        [SerializeField] private DeckBuilderController builderController;

        [Header("Dialogs")]
        [SerializeField] private GameObject unsavedChangesDialog;
        [SerializeField] private UnityEngine.UI.Button dialogSaveButton;
        [SerializeField] private UnityEngine.UI.Button dialogDiscardButton;
        [SerializeField] private UnityEngine.UI.Button dialogCancelButton;

        // State
        private enum ScreenState { Browser, Builder }
        /// <summary>
        /// Updated by the Show methods and read by Close and the IsBrowserActive and
        /// IsBuilderActive properties.
        /// </summary>
        private ScreenState _currentScreen = ScreenState.Browser;
        /// <summary>
        /// Holds the step deferred behind the dialog: ShowBrowser when exiting the builder, or
        /// deactivating the panel when closing. A later request overwrites an earlier one.
        /// </summary>
        private System.Action _pendingAction;

        // Events
        public event System.Action OnExitToLobby;
        /// <summary>
        /// Carries the deck chosen in the browser outward unchanged.
        /// </summary>
        public event System.Action<DeckData> OnPlayRequested;

        private void Awake()
        {
            SetupCallbacks();
            SetupDialogs();
        }

        /// <summary>
        /// Runs on every activation, so reopening always lands on the deck list, even if the panel
        /// was closed from the editor.
        /// </summary>
        private void OnEnable()
        {
            ShowBrowser();
        }

        private void Start()
        {
            // Browser will refresh on OnEnable
        }

        #region Setup

        private void SetupCallbacks()
        {
            // Browser events
            if (browserController != null)
            {
                browserController.OnNewDeckRequested += OnBrowserNewDeck;
                browserController.OnEditDeckRequested += OnBrowserEditDeck;
                browserController.OnPlayRequested += OnBrowserPlay;
                browserController.OnBackRequested += OnBrowserBack;
            }

            // Builder events
            if (builderController != null)
            {
                builderController.OnExitRequested += OnBuilderExit;
                builderController.OnDeckSaved += OnBuilderSaved;
            }
        }


        private void SetupDialogs()
        {
            if (dialogSaveButton != null)
            {
                dialogSaveButton.onClick.AddListener(OnDialogSave);
            }

            if (dialogDiscardButton != null)
            {
                dialogDiscardButton.onClick.AddListener(OnDialogDiscard);
            }

            if (dialogCancelButton != null)
            {
                dialogCancelButton.onClick.AddListener(OnDialogCancel);
            }
        }

        #endregion

        #region Screen Navigation

        /// <summary>
        /// Show the deck browser screen.
        /// </summary>
        public void ShowBrowser()
        {
            _currentScreen = ScreenState.Browser;

            if (deckBrowserScreen != null)
            {
                deckBrowserScreen.SetActive(true);
            }

            if (deckBuilderScreen != null)
            {
                deckBuilderScreen.SetActive(false);
            }

            // Refresh deck list
            browserController?.RefreshDeckList();

            Debug.Log("[DeckManager] Showing Browser");
        }

        /// <summary>
        /// Show the deck builder screen for a new deck.
        /// </summary>
        public void ShowBuilderForNewDeck()
        {
            _currentScreen = ScreenState.Builder;

            if (deckBrowserScreen != null)
            {
                deckBrowserScreen.SetActive(false);
            }

            if (deckBuilderScreen != null)
            {
                deckBuilderScreen.SetActive(true);
            }

            builderController?.OpenForNewDeck();

            Debug.Log("[DeckManager] Showing Builder (New Deck)");
        }

        /// <summary>
        /// Show the deck builder screen for editing an existing deck.
        /// </summary>
        public void ShowBuilderForEdit(DeckData deck)
        {
            // A null deck is ignored and no screen changes.
            if (deck == null) return;

            _currentScreen = ScreenState.Builder;

            if (deckBrowserScreen != null)
            {
                deckBrowserScreen.SetActive(false);
            }

            if (deckBuilderScreen != null)
            {
                deckBuilderScreen.SetActive(true);
            }

            builderController?.OpenForEdit(deck);

            Debug.Log($"[DeckManager] Showing Builder (Edit: {deck.Name})");
        }

        #endregion

        #region Event Handlers

        private void OnBrowserNewDeck()
        {
        }

        private void OnBrowserEditDeck(DeckData deck)
        {
            ShowBuilderForEdit(deck);
        }

        private void OnBrowserPlay(DeckData deck)
        {
            OnPlayRequested?.Invoke(deck);
        }

        private void OnBrowserBack()
        {
            OnExitToLobby?.Invoke();
        }

        private void OnBuilderExit(bool hasUnsavedChanges)
        {
            // The flag comes from the builder; when it is true, the return to the browser waits on
            // the dialog.
            if (hasUnsavedChanges)
            {
                _pendingAction = ShowBrowser;
                ShowUnsavedChangesDialog();
            }
            else
            {
                ShowBrowser();
            }
        }

        private void OnBuilderSaved(DeckData deck)
        {
            Debug.Log($"[DeckManager] Deck saved: {deck.Name}");
        }

        #endregion

        #region Dialogs

        private void ShowUnsavedChangesDialog()
        {
            if (unsavedChangesDialog != null)
            {
                unsavedChangesDialog.SetActive(true);
            }
        }

        private void HideUnsavedChangesDialog()
        {
            if (unsavedChangesDialog != null)
            {
                unsavedChangesDialog.SetActive(false);
            }
        }

        /// <summary>
        /// Awaits the save before running the pending step, so the browser refresh or deactivation
        /// happens only after saving finishes. With no builder controller, the step runs at once.
        /// </summary>
        private async void OnDialogSave()
        {
            HideUnsavedChangesDialog();

            if (builderController != null)
            {
                await builderController.SaveCurrentDeck();
            }

            _pendingAction?.Invoke();
            // Cleared after running, so a later dialog button press cannot repeat the step.
            _pendingAction = null;
        }

        private void OnDialogDiscard()
        {
            HideUnsavedChangesDialog();
            _pendingAction?.Invoke();
            _pendingAction = null;
        }

        private void OnDialogCancel()
        {
            HideUnsavedChangesDialog();
            // Dropping the step leaves the builder open with its edits intact.
            _pendingAction = null;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Check if the browser screen is currently active.
        /// </summary>
        public bool IsBrowserActive => _currentScreen == ScreenState.Browser;

        /// <summary>
        /// Check if the builder screen is currently active.
        /// </summary>
        public bool IsBuilderActive => _currentScreen == ScreenState.Builder;

        /// <summary>
        /// Get the currently selected deck from browser.
        /// </summary>
        public DeckData GetSelectedDeck()
        {
            return browserController?.GetSelectedDeck();
        }

        /// <summary>
        /// Open the deck management panel.
        /// </summary>
        public void Open()
        {
            gameObject.SetActive(true);
            ShowBrowser();
        }

        /// <summary>
        /// Close the deck management panel.
        /// </summary>
        public void Close()
        {
            // The `== true` comparison treats a missing builder controller as having no unsaved
            // changes.
            if (_currentScreen == ScreenState.Builder && builderController?.HasUnsavedChanges() == true)
            {
                // Deactivation is deferred until the dialog's save or discard button runs it.
                _pendingAction = () => gameObject.SetActive(false);
                ShowUnsavedChangesDialog();
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        #endregion
    }
}
