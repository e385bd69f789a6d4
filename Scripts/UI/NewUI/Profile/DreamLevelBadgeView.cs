using UnityEngine;
using UnityEngine.UIElements;
using BadgeSlicer = UI.NewUI.Profile.Internal.DreamLevelBadgeSlicer;

namespace UI.NewUI.Profile {
    /// <summary>
    /// Shows the dream-level badge on a card element. Hides the element when the level has no badge.
    /// </summary>
    public static class DreamLevelBadgeView {
        private const string BadgeSheetResource = "UI/Profile/DreamLevelBadges";
        private static Texture2D sheet;

        public static void Apply(VisualElement target, int level) {
            // The sheet loads once and is shared across all calls, since it is static.
            sheet ??= Resources.Load<Texture2D>(BadgeSheetResource);
            var badge = BadgeSlicer.GetBadge(sheet, level);
            target.style.backgroundImage = badge != null ? new StyleBackground(badge) : (StyleBackground)(Texture2D)null;
            // A level with no badge hides the element instead of leaving an empty box.
            target.style.display = badge != null ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
