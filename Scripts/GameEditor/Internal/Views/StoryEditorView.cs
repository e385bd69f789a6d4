using GameEditor.Internal.Views.Story;

namespace GameEditor.Internal.Views
{
    using UnityEngine.UIElements;

    /// <summary>
    /// Story editor: the step flowchart. Building and navigation live in
    /// <see cref="StoryGraphPane"/>; this class only hosts it.
    /// </summary>
    internal class StoryEditorView : IEditorView
    {
        private VisualElement body;

        public void Show(VisualElement body, VisualElement modalHost, EditSession session)
        {
            this.body = body;
            // A fresh pane is built on every Show, so graph state such as zoom does not carry over
            // between visits.
            body.Add(new StoryGraphPane(session, modalHost).Root);
        }

        public void Hide()
        {
            // Clearing the host discards the pane built in Show.
            body?.Clear();
            this.body = null;
        }
    }
}
