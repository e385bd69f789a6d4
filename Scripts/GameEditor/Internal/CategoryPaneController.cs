/*
 * Keeps one view object per editor category for the controller's lifetime and swaps which one is
 * rendered into the body element. Show hides the outgoing view before showing the new one. A
 * RestoredEvent from the session makes the active view hide and show again, so it rebuilds from
 * the restored model. Dispose detaches from that event.
 */
using UnityEngine.UIElements;

namespace GameEditor.Internal
{
    /// <summary>
    /// Owns the active-view slot. Each <see cref="EditorCategory"/> maps to one cached view.
    /// When the session is restored, the active view is hidden and shown again so it re-renders.
    /// </summary>
    internal class CategoryPaneController
    {
        private readonly VisualElement bodyEl;
        private readonly VisualElement modalHost;
        private readonly EditSession session;
        private IEditorView activeView;

        /// <summary>
        /// Filled once in the constructor. Show looks categories up here, so a category with no
        /// entry throws KeyNotFoundException.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<EditorCategory, IEditorView> views =
            new System.Collections.Generic.Dictionary<EditorCategory, IEditorView>();

        public CategoryPaneController(VisualElement bodyEl, VisualElement modalHost, EditSession session)
        {
            this.bodyEl = bodyEl;
            this.modalHost = modalHost;
            this.session = session;
            views[EditorCategory.Story] = new Views.StoryEditorView();
            views[EditorCategory.Cutscenes] = new Views.CutsceneEditorView();
            views[EditorCategory.CastAndVisuals] = new Views.CastVisualsEditorView();
            views[EditorCategory.Layout] = new Views.LayoutEditorView();
            views[EditorCategory.Meta] = new Views.MetaEditorView();
            session.RestoredEvent += OnSessionRestored;
        }

        public void Show(EditorCategory cat)
        {
            // Hide runs before the swap, so calling Show with the already active category hides
            // and re-shows that same view.
            activeView?.Hide();
            activeView = views[cat];
            activeView.Show(bodyEl, modalHost, session);
        }

        public void Dispose()
        {
            session.RestoredEvent -= OnSessionRestored;
            activeView?.Hide();
            activeView = null;
        }

        private void OnSessionRestored()
        {
            if (activeView == null)
                return;
            var current = activeView;
            current.Hide();
            current.Show(bodyEl, modalHost, session);
        }
    }
}
