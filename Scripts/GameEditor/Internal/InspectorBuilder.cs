/*
 * Builds the inspector panels for the story brief, a single game object and the game's meta data,
 * each as a fresh element with the inspector-root class. Editable text rows go through
 * InspectorFields.TextRow. Its change callback writes through the setter and records an undo in
 * the session that restores the previous value. Everything else is a read-only row. Optional model
 * sections are skipped when null, so a panel only shows rows whose backing object exists.
 */
using AILib;
using PelnoRo.Shared;
using UnityEngine.UIElements;

namespace GameEditor.Internal
{
    /// <summary>
    /// Builds inspector UI for non-structural fields. Structural fields (such as mounting)
    /// are shown read-only.
    /// </summary>
    internal static class InspectorBuilder
    {
        // Shared copy for structural-edit rows whose editor lands in Phase 2.
        private const string StructuralSubtitle = "Structural editing arrives in Phase 2.";

        public static VisualElement BuildStoryBriefInspector(EditSession session)
        {
            // A null StoryBrief yields an empty inspector, as the Meta inspector also checks it.
            var brief = session.Game.StoryBrief;
            var root = NewInspectorRoot();
            if (brief == null)
                return root;
            // The getter and setter lambdas capture brief, so edits and their undos act on the
            // same brief object this panel was built for.
            root.Add(InspectorFields.TextRow(session, "Title", () => brief.StoryTitle, v => brief.StoryTitle = v, multiline: false));
            root.Add(InspectorFields.TextRow(session, "Tone", () => brief.Tone, v => brief.Tone = v, multiline: false));
            // Overview and Music are each optional. When one is null, its header and rows are left
            // out rather than shown empty.
            if (brief.Overview != null)
            {
                root.Add(InspectorFields.SectionHeader("Overview"));
                root.Add(InspectorFields.TextRow(session, "Setup", () => brief.Overview.Setup, v => brief.Overview.Setup = v));
                root.Add(InspectorFields.TextRow(session, "Branches", () => brief.Overview.BranchingPossibilities, v => brief.Overview.BranchingPossibilities = v));
                root.Add(InspectorFields.TextRow(session, "Theme", () => brief.Overview.Theme, v => brief.Overview.Theme = v));
                root.Add(InspectorFields.TextRow(session, "Atmosphere", () => brief.Overview.Atmosphere, v => brief.Overview.Atmosphere = v));
                root.Add(InspectorFields.TextRow(session, "Endings", () => brief.Overview.EndingsDescription, v => brief.Overview.EndingsDescription = v));
            }
            if (brief.Music != null)
            {
                root.Add(InspectorFields.SectionHeader("Music"));
                root.Add(InspectorFields.TextRow(session, "Theme Song", () => brief.Music.ThemeSongDescription, v => brief.Music.ThemeSongDescription = v));
                root.Add(InspectorFields.TextRow(session, "Theme Lyrics", () => brief.Music.ThemeSongLyrics, v => brief.Music.ThemeSongLyrics = v));
                root.Add(InspectorFields.TextRow(session, "Background Music", () => brief.Music.BackgroundMusicDescription, v => brief.Music.BackgroundMusicDescription = v));
            }
            return root;
        }

        public static VisualElement BuildObjectInspector(EditSession session, AIElement element)
        {
            // This is a direct cast, so an element whose Visual is not an AIVisualObject throws
            // InvalidCastException here. The story part uses as, so a missing or different story
            // type only drops the Story section.
            var visual = (AIVisualObject)element.Visual;
            var story = element.Story as AIStoryObject;
            var root = NewInspectorRoot();
            root.Add(InspectorFields.ReadOnlyRow("Name", element.Name));
            root.Add(InspectorFields.ReadOnlyRow("Category", visual.Category ?? "(uncategorized)"));
            root.Add(InspectorFields.SectionHeader("Visual"));
            root.Add(InspectorFields.TextRow(session, "Description", () => visual.VisualDescription, v => visual.VisualDescription = v));
            // 0.## prints up to two decimals with no trailing zeros, so sizes 2, 1.5 and 0.333
            // show as 2 × 1.5 × 0.33 m.
            root.Add(InspectorFields.ReadOnlyRow("Size", $"{visual.SizeX:0.##} × {visual.SizeY:0.##} × {visual.SizeZ:0.##} m"));
            root.Add(InspectorFields.ReadOnlyRow("Mounting", visual.ObjectMounting.ToString(), StructuralSubtitle));
            // Alternate states are joined with semicolons into one read-only line. A null or empty
            // list adds no row.
            if (visual.AlternateStateDescriptions != null && visual.AlternateStateDescriptions.Count > 0)
                root.Add(InspectorFields.ReadOnlyRow("Alternate States", string.Join("; ", visual.AlternateStateDescriptions)));
            if (story != null)
            {
                root.Add(InspectorFields.SectionHeader("Story"));
                root.Add(InspectorFields.TextRow(session, "Story Role", () => story.StoryRole, v => story.StoryRole = v));
                root.Add(InspectorFields.ReadOnlyRow("Carryable", story.CanBeInInventories ? "Yes" : "No"));
            }
            return root;
        }

        public static VisualElement BuildMetaInspector(EditSession session)
        {
            var game = session.Game;
            var brief = game.StoryBrief;
            var root = NewInspectorRoot();
            // Title here edits the same StoryTitle field as the story brief inspector, so both
            // panels write and undo the same value.
            if (brief != null)
                root.Add(InspectorFields.TextRow(session, "Title", () => brief.StoryTitle, v => brief.StoryTitle = v, multiline: false));
            root.Add(InspectorFields.ReadOnlyRow("Game ID", game.GameId));
            if (game.Prompt != null && TextUtils.IsSet(game.Prompt.GameSummary))
                root.Add(InspectorFields.ReadOnlyRow("Prompt summary", game.Prompt.GameSummary));
            // Journal entries are joined one per line into a single read-only label.
            if (game.JournalEntries != null && game.JournalEntries.Count > 0)
                root.Add(InspectorFields.ReadOnlyRow("Journal", string.Join("\n", game.JournalEntries)));
            return root;
        }

        private static VisualElement NewInspectorRoot()
        {
            var root = new VisualElement();
            root.AddToClassList("inspector-root");
            return root;
        }
    }
}
