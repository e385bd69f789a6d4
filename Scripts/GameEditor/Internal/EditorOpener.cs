using Backend;
using Cysharp.Threading.Tasks;

namespace GameEditor.Internal
{
    /// <summary>
    /// Sets <c>pendingSession</c> on <see cref="GameEditorUI"/> with a properly populated
    /// <see cref="EditSession"/>. LoadFromLibrary loads a fresh copy of a saved game for editing;
    /// OpenForCurrentGame wraps the live <see cref="AIGameDefinition.CurrentGame"/>.
    /// Caller is responsible for triggering Open() on the GameEditorUI afterward.
    /// </summary>
    internal static class EditorOpener
    {
        /// <summary>Load the saved game and mark the session as Library-origin for return-routing.</summary>
        public static async UniTask LoadFromLibrary(GameEditorUI ui, string gameId)
        {
            // Loads a separate copy, so edits affect only this session until saved elsewhere.
            var loaded = await GamePersistenceClient.LoadGameDefinition(gameId);
            ui.SetPendingSession(new EditSession(loaded, gameId, ReturnContext.Library));
        }

        /// <summary>Wrap the running game for in-play editing. No load step.</summary>
        public static void OpenForCurrentGame(GameEditorUI ui)
        {
            var current = AIGameDefinition.CurrentGame;
            // Edits apply directly to the running game object; gameId comes from that game itself.
            ui.SetPendingSession(new EditSession(current, current.GameId, ReturnContext.InPlay));
        }
    }
}
