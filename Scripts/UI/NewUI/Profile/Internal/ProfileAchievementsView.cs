/*
 * Fills a grid with one badge icon per achievement the current player has unlocked, newest first.
 * It reads the unlocks from PlayerManager and looks up each definition in AchievementCatalog. Each
 * definition's icon index selects its badge from a sheet loaded from Resources. Clicking an icon
 * opens a detail popup anchored to the root element.
 */
using System.Collections.Generic;
using System.Linq;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Profile.Internal
{
    public class ProfileAchievementsView
    {
        private const string BadgeSheetResource = "UI/Profile/AchievementBadges";
        private const float IconHeight = 72f;

        private readonly VisualElement grid;
        private readonly VisualElement emptyState;
        private readonly VisualElement root;

        public ProfileAchievementsView(
            VisualElement grid,
            VisualElement emptyState,
            VisualElement root)
        {
            this.grid = grid;
            this.emptyState = emptyState;
            this.root = root;
        }

        public void Refresh()
        {
            Clear();

            // A missing manager or player is treated as having no unlocks, so the empty state is
            // shown.
            var unlocked = Singleton<PlayerManager>.Obj?.CurrentPlayer?.unlockedAchievements
                           ?? new List<AchievementUnlock>();

            emptyState?.EnableInClassList("df-hidden", unlocked.Count > 0);
            if (unlocked.Count == 0) return;

            var sheet = UnityEngine.Resources.Load<Texture2D>(BadgeSheetResource);

            foreach (var unlock in unlocked.OrderByDescending(a => a.unlockedUtc))
            {
                // Unlocks whose id has no catalog entry are skipped without a tile.
                var def = AchievementCatalog.Get(unlock.id);
                if (def == null) continue;
                grid.Add(BuildIcon(def, sheet, unlock.unlockedUtc));
            }
        }

        /// <summary>
        /// The unlock date is captured so the click handler can pass it on to the popup.
        /// </summary>
        private VisualElement BuildIcon(AchievementDefinition def, Texture2D sheet, System.DateTime date)
        {
            var slot = new VisualElement();
            slot.AddToClassList("achievement-icon");
            slot.AddToClassList("df-fx");
            slot.tooltip = def.title;
            slot.style.height = IconHeight;

            var sprite = AchievementBadgeSlicer.GetBadge(sheet, def.iconIndex);
            if (sprite != null)
            {
                slot.style.backgroundImage = new StyleBackground(sprite);
                // The width keeps the sprite's aspect at the fixed height: a 96×72 sprite gives a
                // ratio of 1.333 and a width of 96. A zero-height rect falls back to a square.
                float a = sprite.rect.height > 0f ? sprite.rect.width / sprite.rect.height : 1f;
                slot.style.width = IconHeight * a;
            }

            slot.RegisterCallback<ClickEvent>(_ => AchievementDetailPopup.Show(root, def, date));
            return slot;
        }

        public void Clear() => grid.Clear();
    }
}
