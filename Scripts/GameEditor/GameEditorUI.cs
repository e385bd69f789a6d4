/*
 * Runs an edit overlay for one game session. The Open methods run EditorOpener and then activate
 * the GameObject, which triggers OnEnable. OnEnable caches UI references once, starts any session
 * queued through SetPendingSession, and registers an Escape handler. BeginSession fills the rail,
 * body and coin slots with fresh controllers, and the session's DirtyEvent drives whether Save and
 * Discard are enabled. Deactivation runs OnDisable, which unregisters Escape and tears the session
 * down, so every close path ends in TeardownSession.
 */
using System;
using Backend;
using Cysharp.Threading.Tasks;
using GameEditor.Internal;
using UI;
using UI.ButtonFX;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameEditor
{
    /// <summary>
    /// The Edit Mode overlay. A player reopening a game in the Library
    /// sees this, tweaks what they want, and saves.
    /// </summary>
    public class GameEditorUI : BaseUI<GameEditorUI>
    {
        private UIDocument doc;
        private VisualElement root;
        private Label titleLabel;

        private Button saveBtn;
        private Button discardBtn;
        private Button exitBtn;

        private VisualElement railSlot;
        private VisualElement bodySlot;
        private VisualElement coinSlot;

        private CategoryRailController rail;
        private CategoryPaneController pane;
        private CoinBalanceWidget coinWidget;

        private EditSession activeSession;
        /// <summary>
        /// Holds a session queued while the object may still be inactive; OnEnable starts it and
        /// clears the field so it is started only once.
        /// </summary>
        private EditSession pendingSession;
        /// <summary>
        /// OnEnable runs on every activation, and this flag keeps the click handlers from being
        /// added again each time.
        /// </summary>
        private bool refsCached;

        protected override bool IsExclusive => true;

        public async UniTask Open(string gameId)
        {
            // The load is awaited before activation, so a session queued during loading is already
            // pending when OnEnable runs.
            await EditorOpener.LoadFromLibrary(this, gameId);
            gameObject.SetActive(true);
        }

        public UniTask OpenForCurrentGame()
        {
            EditorOpener.OpenForCurrentGame(this);
            gameObject.SetActive(true);
            return UniTask.CompletedTask;
        }

        internal void SetPendingSession(EditSession session)
        {
            pendingSession = session;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            CacheReferences();

            // With nothing queued, the overlay shows empty slots and the Escape predicate stays
            // false until a session exists.
            if (pendingSession != null)
            {
                BeginSession(pendingSession);
                pendingSession = null;
            }

            // The handler is owned by this instance, which lets OnDisable remove it with
            // Unregister(this); it fires only while the overlay is active and a session is
            // running.
            EscapeHandler.Register(EscapeHandler.Priority.Popup,
                () => gameObject.activeSelf && activeSession != null,
                AskExitIfDirty, this, true);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            EscapeHandler.Unregister(this);
            // Teardown runs after unregistering, so Escape cannot reach a half-cleared session.
            TeardownSession();
        }

        private void CacheReferences()
        {
            if (refsCached) return;
            doc = GetComponent<UIDocument>();
            root = doc.rootVisualElement;

            titleLabel = root.Q<Label>("editor-title");
            saveBtn = root.Q<Button>("save-btn");
            discardBtn = root.Q<Button>("discard-btn");
            exitBtn = root.Q<Button>("exit-btn");
            railSlot = root.Q<VisualElement>("category-rail-slot");
            bodySlot = root.Q<VisualElement>("category-body");
            coinSlot = root.Q<VisualElement>("coin-slot");

            saveBtn.clicked += () => SaveAndClose().Forget();
            discardBtn.clicked += DiscardEdits;
            exitBtn.clicked += AskExitIfDirty;

            ButtonFXUtil.RegisterAll(root, null);
            refsCached = true;
        }

        private void BeginSession(EditSession session)
        {
            activeSession = session;
            // Removed again in TeardownSession so a finished session no longer updates these
            // buttons.
            session.DirtyEvent += UpdateButtonStates;

            // Falls back to "Edit Mode" when the game, its brief or its title is null.
            titleLabel.text = session.Game?.StoryBrief?.StoryTitle ?? "Edit Mode";

            // Clearing first keeps controllers from an earlier session from stacking in the slots.
            railSlot.Clear();
            bodySlot.Clear();
            coinSlot.Clear();

            pane = new CategoryPaneController(bodySlot, root, session);
            // The rail forwards each selected category to the pane's Show.
            rail = new CategoryRailController(cat => pane.Show(cat));
            railSlot.Add(rail.Root);

            coinWidget = new CoinBalanceWidget();
            coinSlot.Add(coinWidget.Root);

            // Opens on the Story category, then sets the initial button state from the session's
            // dirty flag.
            rail.Select(EditorCategory.Story);
            UpdateButtonStates();
        }

        private void TeardownSession()
        {
            if (activeSession != null)
                activeSession.DirtyEvent -= UpdateButtonStates;

            pane?.Dispose();
            coinWidget?.Dispose();

            // Release pooled preview resources so they don't outlive the editor mount.
            MeshPreviewPool.Obj?.Reset();

            pane = null;
            rail = null;
            coinWidget = null;
            // With the session cleared, the Escape predicate turns false and Close falls back to
            // the Library context.
            activeSession = null;

            railSlot?.Clear();
            bodySlot?.Clear();
            coinSlot?.Clear();
        }

        private void UpdateButtonStates()
        {
            // A missing session counts as not dirty, so both buttons are disabled.
            var dirty = activeSession?.Dirty == true;
            saveBtn.SetEnabled(dirty);
            discardBtn.SetEnabled(dirty);
        }

        private void DiscardEdits()
        {
            activeSession?.Discard();
            UpdateButtonStates();
        }

        private async UniTaskVoid SaveAndClose()
        {
            // Disabled at once so a second click cannot start another save while this one is
            // running.
            saveBtn.SetEnabled(false);
            AIGameDefinition.FinalizeGenerationAndClone();
            GamePersistenceClient.PersistPristineGame();
            // Waits one frame before Close; deactivation then runs OnDisable and tears the session
            // down.
            await UniTask.Yield();
            Close();
        }

        private async void AskExitIfDirty()
        {
            if (activeSession == null)
            {
                Close();
                return;
            }
            // A clean session closes without any prompt.
            if (!activeSession.Dirty)
            {
                Close();
                return;
            }

            var save = await PopupUI.YesNo(
                "You have unsaved changes. Save them before exiting?",
                "Unsaved changes",
                null,
                null,
                "Save and Exit",
                "Continue");

            // A yes answer takes the same save path as the Save button.
            if (save)
            {
                SaveAndClose().Forget();
                return;
            }

            // A no answer leads to a second prompt; declining that one leaves the editor open with
            // its edits intact.
            var discard = await PopupUI.YesNo(
                "Discard all changes and exit?",
                "Discard changes",
                null,
                null,
                "Discard and Exit",
                "Keep Editing");

            if (discard)
            {
                activeSession.Discard();
                Close();
            }
        }

        private void Close()
        {
            // The return context is read before deactivation, because OnDisable nulls
            // activeSession; reading it afterwards would always give Library.
            var ret = activeSession?.ReturnContext ?? ReturnContext.Library;
            gameObject.SetActive(false);
            if (ret == ReturnContext.Library)
                GameViewUI.Obj?.Open();
        }

        /// <summary>
        /// Programmatic close path back to the library. Bypasses the
        /// dirty-prompt because the user already chose to navigate away
        /// from the session.
        /// </summary>
        public void CloseToLibrary()
        {
            // Runs the same two persistence calls as SaveAndClose but without the frame yield, and
            // it reopens GameViewUI whatever the session's return context.
            AIGameDefinition.FinalizeGenerationAndClone();
            GamePersistenceClient.PersistPristineGame();
            gameObject.SetActive(false);
            GameViewUI.Obj?.Open();
        }
    }
}
