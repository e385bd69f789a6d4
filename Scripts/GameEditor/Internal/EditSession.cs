using System.Collections.Generic;

namespace GameEditor.Internal
{
    /// <summary>
    /// Single live editing session: the loaded game, the gameId, where Exit should return,
    /// the dirty flag and a stack of undo operations.
    /// </summary>
    internal class EditSession
    {
        public AIGameDefinition Game { get; }
        public string GameId { get; }
        public ReturnContext ReturnContext { get; }
        public bool Dirty { get; private set; }

        /// <summary>
        /// Fires when the model has been mutated programmatically (e.g., Discard undid all edits)
        /// and any view holding stale draft references should re-render. Fires synchronously inside Discard.
        /// </summary>
        public event System.Action RestoredEvent;

        private readonly Stack<System.Action> undoOps = new Stack<System.Action>();

        /// <summary>Fires each time an edit is recorded.</summary>
        public event System.Action DirtyEvent;

        public EditSession(AIGameDefinition game, string gameId, ReturnContext returnContext)
        {
            Game = game;
            GameId = gameId;
            ReturnContext = returnContext;
        }

        /// <summary>
        /// Records one undoable edit. The caller has already mutated the model;
        /// <paramref name="undo"/> must restore it to its pre-edit state.
        /// </summary>
        public void RecordEdit(System.Action undo)
        {
            // Undo actions are stacked so Discard replays them newest first, restoring each
            // field's original value even after repeated edits.
            undoOps.Push(undo);
            Dirty = true;
            DirtyEvent?.Invoke();
        }

        /// <summary>Undoes all recorded edits in reverse order and clears the dirty flag.</summary>
        public void Discard()
        {
            // An undo action that records a new edit would push onto this stack while it drains.
            while (undoOps.Count > 0)
                undoOps.Pop()();
            Dirty = false;
            // Raised after Dirty is cleared, so handlers see a clean session.
            RestoredEvent?.Invoke();
        }
    }
}
