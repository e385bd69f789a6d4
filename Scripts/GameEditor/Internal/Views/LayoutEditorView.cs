/*
 * Builds a read-only inspector for the room: width, height and depth rows in metres, a description
 * row only when one is set, and a placeholder label, all in one root added to the given body.
 */
namespace GameEditor.Internal.Views
{
    using UnityEngine.UIElements;

    /// <summary>
    /// Layout editor: shows the read-only room dimensions and description, plus a placeholder
    /// for layout editing.
    /// </summary>
    internal class LayoutEditorView : IEditorView
    {
        private VisualElement body;

        public void Show(VisualElement body, VisualElement modalHost, EditSession session)
        {
            // Kept so Hide can clear what Show added. Hide also copes with a null body if it runs
            // before Show.
            this.body = body;
            AIRoomDescription room = session.Game.RoomDescription;

            VisualElement root = new VisualElement();
            root.AddToClassList("inspector-root");

            // With a null room the argument is null, and string.Format prints null as empty, so
            // the row reads just " m". Otherwise 0.## keeps up to two decimals: 2.5 shows "2.5 m"
            // and 4 shows "4 m".
            root.Add(InspectorFields.ReadOnlyRow("Room Width",
                string.Format("{0:0.##} m", room?.ApproximateRoomWidth)));
            root.Add(InspectorFields.ReadOnlyRow("Room Height",
                string.Format("{0:0.##} m", room?.ApproximateRoomHeight)));
            root.Add(InspectorFields.ReadOnlyRow("Room Depth",
                string.Format("{0:0.##} m", room?.ApproximateRoomDepth)));
            if (room?.RoomDescription != null)
            {
                root.Add(InspectorFields.ReadOnlyRow("Description", room.RoomDescription));
            }

            Label placeholder = new Label("Room layout editing arrives in Phase 3.");
            placeholder.AddToClassList("phase-placeholder");
            root.Add(placeholder);

            body.Add(root);
        }

        public void Hide()
        {
            body?.Clear();
            this.body = null;
        }
    }
}
