using UnityEngine.UIElements;

namespace GameEditor.Internal
{
    /// <summary>
    /// Contract implemented by every per-tab editor view. Lifecycle:
    ///   Show  — called when the tab becomes active. The view rebuilds itself
    ///           into <paramref name="body"/> (and may stage a modal into
    ///           <paramref name="modalHost"/>), seeding any local UI state from
    ///           the read-only <paramref name="session"/>.
    ///   Hide  — called when switching away from the tab; the editor has already
    ///           cleared both hosts, so a view only needs to tear down transient state.
    /// </summary>
    internal interface IEditorView {
        /// <summary>
        /// The session is read-only here, so any state the view changes stays in the view until it
        /// is saved elsewhere.
        /// </summary>
        void Show(VisualElement body, VisualElement modalHost, EditSession session);
        /// <summary>
        /// The body and modal hosts are already empty when this runs, so Hide should not try to
        /// clear them again.
        /// </summary>
        void Hide();
    }
}
