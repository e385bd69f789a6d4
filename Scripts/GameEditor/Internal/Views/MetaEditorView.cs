namespace GameEditor.Internal.Views
{
    using UnityEngine.UIElements;

    /// <summary>
    /// Meta editor: the game's own fields. Builds through the shared
    /// <see cref="InspectorBuilder"/>.
    /// </summary>
    internal class MetaEditorView : IEditorView
    {
        private VisualElement body;

        public void Show(VisualElement body, VisualElement modalHost, EditSession session)
        {
            // Remembered so Hide can clear the host; Hide also drops the reference so a second
            // Hide is a no-op.
            this.body = body;
            body.Add(InspectorBuilder.BuildMetaInspector(session));
        }

        public void Hide()
        {
            body?.Clear();
            this.body = null;
        }
    }
}
