using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.Internal.RecentGames;
using UI.NewUI.Profile.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Progression {
    /// <summary>
    /// Grouped progression source lines used by the profile Progression tab's right sidebar (PROGRESSION-5):
    /// entries are grouped by the game they're about (rows with no gameId fall back to their groupKey grouping).
    /// Each group shows an icon -- the dominant category's glyph, then the game's art; when the entry carries an
    /// endings badge sheet (iconCount > 0) the sliced badge is used, same as EndingsSectionBox.BuildIconFromBackend --
    /// and one sub-line per category ("Finished ×3", "Created", "Liked ×5", ...) with the points awarded.
    /// Game blocks sort newest first; category lines follow the fixed category order.
    /// </summary>
    public class PointSourceListView {
        private readonly VisualElement container;
        private Texture2D categorySheet;
        /// <summary>Tap on a game block's identity (icon) -- main then routes to that game's details panel (PROGRESSION-13).</summary>
        public Action<string> OnGameClicked;

        /// <summary>
        /// Optional verbose sub-lines (PROGRESSION-11): "3 new likes" instead of "Liked ×3", etc. Off by default;
        /// set this before re-rendering.
        /// </summary>
        public bool Verbose { get; set; }
        private const int IconSize = 34;
        private const int IconMargin = 10;
        /// <summary>Category lines indent one step past the block's icon + gap, so ×N counts sit under the avatar column (PROGRESSION-11).</summary>
        private const int RowIndent = IconSize + IconMargin;
        /// <summary>
        /// Drives both width and height of the category glyph. It is kept square, and Contain
        /// scales the cell inside it without cropping.
        /// </summary>
        private const int CategoryIconSize = 20; // spritesheet cell scaled down to fit a 12px-tall row
        private readonly List<Texture2D> ownedTextures = new List<Texture2D>();
        private readonly List<Sprite> ownedSprites = new List<Sprite>();

        public PointSourceListView(VisualElement container) {
            this.container = container;
        }

        /// <summary>Rebuild from entries. Returns true when anything was rendered (false = caller shows the empty state).</summary>
        public bool Show(IEnumerable<DreamScoreEntry> entries) {
            // Clear runs first so textures and sprites from the previous render are destroyed
            // before new ones load.
            Clear();
            // The category sheet loads once per view and is reused across re-renders.
            categorySheet ??= Resources.Load<Texture2D>("UI/Profile/PointCategoryIcons");
            // Null entries are treated as empty, so Show returns false. Blocks key on gameId, and
            // rows without one fall back to groupKey. Title is the first non-empty gameName, else
            // the first row's description. Blocks are ordered by their newest updatedUtc, so a
            // game with one fresh row sorts above one with many older rows.
            var blocks = (entries ?? Enumerable.Empty<DreamScoreEntry>())
                .GroupBy(e => string.IsNullOrEmpty(e.gameId) ? e.groupKey : e.gameId)
                .Select(g => (
                    Title: g.Select(e => e.gameName).FirstOrDefault(n => !string.IsNullOrEmpty(n))
                        ?? g.First().description,
                    Total: g.Sum(e => e.points),
                    Newest: g.Max(e => e.updatedUtc),
                    Entries: g.ToList()))
                .OrderByDescending(g => g.Newest).ToList();
            foreach (var block in blocks)
                container.Add(BuildGameBlock(block.Title, block.Entries));
            // Every group has at least one entry, so any non-empty input renders something.
            return blocks.Count > 0;
        }

        /// <summary>
        /// Display label + sort order for a category line (Finished, Created, Liked, Commented, Played, Other).
        /// The sort order doesn't have to match the server's category values.
        /// </summary>
        private static (string label, int sortOrder) CategoryDisplay(PointCategory category) {
            switch (category) {
                case PointCategory.Completed: return ("Finished", 0);
                case PointCategory.Created:  return ("Created", 1);
                case PointCategory.Liked:    return ("Liked", 2);
                case PointCategory.Commented:return ("Commented", 3);
                case PointCategory.Played:   return ("Played", 4);
                // Any category value outside the five known ones shares the "Other" label and
                // sorts last. Several unknown values each form their own line, all labelled
                // "Other".
                default:                     return ("Other", 5);
            }
        }

        /// <summary>Verbose sub-line copy per category with natural pluralization (PROGRESSION-11).</summary>
        private static string CategoryVerboseLabel(PointCategory category, int count) {
            switch (category) {
                case PointCategory.Liked:     return count == 1 ? "1 new like" : $"{count} new likes";
                case PointCategory.Commented: return count == 1 ? "1 new comment" : $"{count} new comments";
                case PointCategory.Played:    return count == 1 ? "1 new play" : $"{count} new plays";
                case PointCategory.Completed:  return count == 1 ? "Reached an ending" : $"Reached {count} endings";
                case PointCategory.Created:   return "Created";
                default:                      return "Other";
            }
        }

        /// <summary>
        /// One game: header (icon + title) above its category sub-lines. The block pads vertically so the column's
        /// space-between spacing breathes between games instead of pressing them together (PROGRESSION-11/12).
        /// </summary>
        private VisualElement BuildGameBlock(string title, List<DreamScoreEntry> entries) {
            var block = new VisualElement();
            block.style.flexDirection = FlexDirection.Column;
            block.style.paddingTop = 6;
            block.style.paddingBottom = 6;

            block.Add(BuildHeader(title, entries));
            // Rows are regrouped by category inside the game, so duplicate category rows merge
            // into one line. Points and counts are summed, and lines follow the CategoryDisplay
            // sort order, not the server values.
            foreach (var line in entries
                         .GroupBy(e => (PointCategory)e.category)
                         .Select(c => {
                             var display = CategoryDisplay(c.Key);
                             return (Category: c.Key, Display: display, Points: c.Sum(e => e.points), Count: c.Sum(e => e.count));
                         })
                         .OrderBy(c => c.Display.sortOrder))
                block.Add(BuildCategoryLine(line.Category, line.Display.label, line.Points, line.Count));
            return block;
        }

        private VisualElement BuildHeader(string title, List<DreamScoreEntry> entries) {
            var row = new VisualElement {
                style = {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center // icon vertically centered against the title (PROGRESSION-12)
                }
            };
            row.Add(BuildIcon(entries));
            var label = new Label(title);
            label.style.flexGrow = 1; // names SQUISH before the icon (shrink proof), never overlap it
            label.style.flexShrink = 1;
            label.style.minWidth = 0;
            label.style.fontSize = 15;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.color = new Color(0.92f, 0.9f, 1f);
            label.style.whiteSpace = WhiteSpace.Normal; // long names wrap
            row.Add(label);
            return row;
        }

        private VisualElement BuildCategoryLine(PointCategory category, string label, int points, int count) {
            var row = new VisualElement {
                style = {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    paddingLeft = RowIndent,
                    paddingTop = 2
                }
            };
            var glyph = new VisualElement();
            glyph.style.width = CategoryIconSize;
            glyph.style.height = CategoryIconSize;
            glyph.style.marginRight = 8;
            glyph.style.flexShrink = 0;
            glyph.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            var sprite = PointCategoryIconSlicer.GetIcon(categorySheet, category);
            if (sprite != null)
                glyph.style.backgroundImage = new StyleBackground(sprite);
            row.Add(glyph);

            var text = new Label(Verbose
                ? CategoryVerboseLabel(category, count)
                : count > 1 ? $"{label} ×{count}" : label);
            text.style.flexGrow = 1; // takes the free space so the +NNN count keeps its clean right column
            text.style.fontSize = 12;
            text.style.color = new Color(0.74f, 0.74f, 0.86f);
            row.Add(text);
            // "+NNN" with comma grouping, same right column and size in verbose mode (PROGRESSION-11).
            var pts = new Label($"+{points:N0}");
            pts.style.marginLeft = 8;
            pts.style.flexShrink = 0;
            pts.style.fontSize = 12;
            pts.style.color = new Color(0.95f, 0.82f, 0.6f);
            pts.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(pts);
            return row;
        }

        private VisualElement BuildIcon(List<DreamScoreEntry> entries) {
            var icon = new VisualElement();
            icon.style.width = IconSize;
            icon.style.height = IconSize;
            icon.style.marginRight = IconMargin;
            icon.style.flexShrink = 0;
            icon.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));

            // The block's activity glyph follows its dominant category, so "endings reached" reads at a glance
            // like the old whole-block icon did (PROGRESSION-11).
            var dominant = entries.OrderByDescending(e => e.points).First();
            var glyph = PointCategoryIconSlicer.GetIcon(categorySheet, (PointCategory)dominant.category);
            if (glyph != null)
                icon.style.backgroundImage = new StyleBackground(glyph);
            else {
                icon.style.backgroundColor = new Color(0.47f, 0.39f, 0.78f, 0.3f);
                icon.style.borderTopLeftRadius = 6;
                icon.style.borderTopRightRadius = 6;
                icon.style.borderBottomLeftRadius = 6;
                icon.style.borderBottomRightRadius = 6;
            }

            // Game art: prefer an entry carrying a plain image over a badge sheet --
            // fall back to any art-bearing entry.
            var artEntry = entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.iconPath) && e.iconCount == 0)
                           ?? entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.iconPath));
            if (artEntry != null)
                LoadGameArtAsync(icon, artEntry).Forget();
            else {
                // No art at all — but the entry's gameId still keys the cover cache: the game the
                // points were earned in is almost always one the player has also played, so its grid cover
                // slots straight in.
                var coverGameId = entries.Select(e => e.gameId).FirstOrDefault(id => !string.IsNullOrEmpty(id));
                if (!string.IsNullOrEmpty(coverGameId))
                    GameCoverLoader.LoadCoverAsBackgroundAsync(icon, coverGameId).Forget();
            }
            // The icon taps through to that game's details (PROGRESSION-13) — the category lines
            // stay inert, this is the header's click target.
            if (OnGameClicked != null) {
                // The click target uses the first non-empty gameId. Blocks grouped by groupKey
                // alone get no click handler and stay inert.
                var clickGameId = entries.Select(e => e.gameId).FirstOrDefault(id => !string.IsNullOrEmpty(id));
                if (!string.IsNullOrEmpty(clickGameId)) {
                    // Picking must be enabled explicitly so the icon receives clicks.
                    icon.pickingMode = PickingMode.Position;
                    icon.RegisterCallback<ClickEvent>(e => {
                        e.StopPropagation(); // swallow the sidebar's catch-all background-tap so the list doesn't fire too
                        OnGameClicked(clickGameId);
                    });
                }
            }
            return icon;
        }

        /// <summary>
        /// Same badge resolution as EndingsSectionBox.LoadEndingBadgeArtAsync: iconPath is the DreamFile id of the game's
        /// endings badge sheet, iconCount/iconIndex slice out the entry's badge; with iconCount 0 it is a plain image.
        /// </summary>
        private async UniTaskVoid LoadGameArtAsync(VisualElement icon, DreamScoreEntry entry) {
            try {
                var (contents, _) = await DreamFile.Load(entry.iconPath);
                if (contents == null || contents.Length == 0)
                    return;

                // The 2x2 size is a placeholder that LoadImage replaces with the decoded image's
                // real dimensions.
                var texture = new Texture2D(2, 2);
                // When decoding fails, the texture is destroyed right away because it never enters
                // ownedTextures and Clear would not reach it.
                if (!ImageConversion.LoadImage(texture, contents, markNonReadable: false)) {
                    UnityEngine.Object.Destroy(texture);
                    return;
                }
                // The texture is tracked as soon as it decodes, so Clear destroys it even when no
                // badge index is in range.
                ownedTextures.Add(texture);

                if (entry.iconCount > 0) {
                    var (columns, rows) = EndingBadgeSheetSlicer.ComputeGrid(entry.iconCount);
                    var badges = EndingBadgeSheetSlicer.Slice(texture, entry.iconCount, columns, rows);
                    // All sliced badges are tracked, not just the one shown, because each is a
                    // separate Sprite that Clear must destroy.
                    ownedSprites.AddRange(badges);

                    // An out-of-range iconIndex leaves the category glyph or fallback in place.
                    if (entry.iconIndex >= 0 && entry.iconIndex < badges.Length) {
                        icon.style.backgroundImage = new StyleBackground(badges[entry.iconIndex]);
                        icon.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
                    }
                } else {
                    // Plain single image (game cover), usable as-is (PROGRESSION-11).
                    icon.style.backgroundImage = new StyleBackground(texture);
                    icon.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
                }
            } catch (Exception ex) {
                // Load failures only log; the icon keeps its glyph or fallback.
                Debug.LogWarning($"[PointSourceList] Failed to load icon '{entry.iconPath}': {ex.Message}");
            }
        }

        public void Clear() {
            // Full teardown (PROGRESSION-16): empties the container and destroys the sprites and textures this view loaded.
            container.Clear();
            foreach (var sprite in ownedSprites)
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
            ownedSprites.Clear();
            foreach (var texture in ownedTextures)
                if (texture != null) UnityEngine.Object.Destroy(texture);
            ownedTextures.Clear();
        }
    }
}
