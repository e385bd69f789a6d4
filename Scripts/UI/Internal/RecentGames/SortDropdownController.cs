/*
 * Drives a sort-options dropdown inside root. Clicking the button toggles the dropdown and, when
 * it opens, places it just below the button with its right edge aligned to the button's. Choosing
 * an option stores the mode, moves the active class, closes the list and then calls onSortChanged.
 * Any click that reaches root closes the dropdown, so clicks on the button, the dropdown and the
 * options stop propagation.
 */
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    internal class SortDropdownController
    {
        private readonly VisualElement root;
        private readonly VisualElement button;
        private readonly VisualElement dropdown;

        /// <summary>
        /// Set only by an option click or by Reset; callers read it through ActiveMode.
        /// </summary>
        private SortMode activeMode;

        public SortMode ActiveMode => activeMode;

        public SortDropdownController(VisualElement root, System.Action onSortChanged)
        {
            this.root = root;
            button   = root.Q<VisualElement>("sort-button");
            dropdown = root.Q<VisualElement>("sort-dropdown");

            button?.RegisterCallback<ClickEvent>(evt =>
            {
                // Without this, the click would bubble to root's handler and close the dropdown
                // right after Toggle opened it.
                evt.StopPropagation();
                Toggle();
            });

            RegisterOption("sort-newest",      SortMode.Newest,     onSortChanged);
            RegisterOption("sort-most-liked",  SortMode.MostLiked,  onSortChanged);
            RegisterOption("sort-most-played", SortMode.MostPlayed, onSortChanged);

            root.RegisterCallback<ClickEvent>(_ => Close());
            // Clicks inside the dropdown that miss an option would otherwise bubble to root and
            // close it.
            dropdown?.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
        }

        public void Reset()
        {
            activeMode = SortMode.Newest;
            UpdateHighlighting();
            Close();
        }

        public void Close()
        {
            if (dropdown != null)
                dropdown.style.display = DisplayStyle.None;
        }

        private void Toggle()
        {
            if (dropdown == null) return;
            // Uses resolvedStyle, so a dropdown hidden by a stylesheet alone still counts as
            // closed and opens on the first click.
            bool opening = dropdown.resolvedStyle.display == DisplayStyle.None;
            dropdown.style.display = opening ? DisplayStyle.Flex : DisplayStyle.None;
            if (opening) Position();
        }

        private void Position()
        {
            if (dropdown == null || button == null)
                return;

            var buttonWorldBound = button.worldBound;

            dropdown.style.position = UnityEngine.UIElements.Position.Absolute;
            // For example, a root 800 wide and a button whose xMax is 760 give right = 40, which
            // lines up the dropdown's right edge with the button's.
            dropdown.style.right    = root.worldBound.width - buttonWorldBound.xMax;
            // Sets the top 4 below the button's bottom edge, so a yMax of 100 gives top = 104.
            dropdown.style.top      = buttonWorldBound.yMax + 4;
        }

        private void RegisterOption(string elementName, SortMode mode, System.Action onSortChanged)
        {
            var option = root.Q<Label>(elementName);
            // A missing option element is skipped without error.
            if (option == null) return;

            option.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                activeMode = mode;
                UpdateHighlighting();
                Close();
                // Called last, so the callback already sees the new ActiveMode and the closed
                // dropdown.
                onSortChanged();
            });
        }

        private void UpdateHighlighting()
        {
            // The labels are looked up again on each call rather than cached.
            var newest     = root.Q<Label>("sort-newest");
            var mostLiked  = root.Q<Label>("sort-most-liked");
            var mostPlayed = root.Q<Label>("sort-most-played");

            newest    ?.EnableInClassList("sort-option--active", activeMode == SortMode.Newest);
            mostLiked ?.EnableInClassList("sort-option--active", activeMode == SortMode.MostLiked);
            mostPlayed?.EnableInClassList("sort-option--active", activeMode == SortMode.MostPlayed);
        }
    }
}
