using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameEditor.Internal.Views
{
    /// <summary>
    /// Cutscene-only editorView. Every <see cref="AIGameEventType.Cutscene"/> event on a
    /// step renders as its own <see cref="GameEditor.Internal.Views.Rows.CutsceneRow"/> here.
    /// </summary>
    internal class CutsceneEditorView : IEditorView
    {
        private VisualElement body;

        public void Show(VisualElement body, VisualElement modalHost, EditSession session)
        {
            this.body = body;

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("cutscene-rows-scroll");

            // Walk every step in order; each LoadCutScene event it carries gets a row,
            // regardless of whatever else the step carries.
            foreach (var step in session.Game.Steps ?? Enumerable.Empty<AIStep>())
            {
                if (step.Events == null) continue;
                for (int i = 0; i < step.Events.Count; i++)
                {
                    var evt = step.Events[i];
                    if (evt.EventType != AIGameEventType.Cutscene) continue;
                    // The index passed is the event's position in the step's full event list, not
                    // its count among cutscenes.
                    var row = new GameEditor.Internal.Views.Rows.CutsceneRow(session, step, evt, i, modalHost);
                    scroll.Add(row.Root);
                }
            }

            body.Add(scroll);
        }

        public void Hide()
        {
            body?.Clear();
            body = null;
        }
    }
}
