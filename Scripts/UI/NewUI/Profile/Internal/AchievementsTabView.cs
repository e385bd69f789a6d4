/*
 * Builds the profile Achievements tab. The constructor clones a UXML layout into the given
 * container and caches its named elements. On desktop it also regroups the endings and badges
 * sections into two columns and wires the paging arrows. Refresh first destroys the sprites and
 * textures made by the previous pass. It then fills the level card from the logged-in player,
 * fetches ending summaries asynchronously and builds badge tiles from the player's unlocked
 * achievements. Endings and badges are each kept as a flat tile list that RenderRows shows six at
 * a time. Viewing another user shows only the level card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Profile.Internal
{
    /// <summary>
    /// Renders the Achievements tab into its UXML container.
    /// </summary>
    public class AchievementsTabView : IProfileTabView
    {
        /// <summary>
        /// Resources path of the layout cloned in the constructor; every Q lookup below depends on
        /// the element names defined there.
        /// </summary>
        const string Uxml = "UI/Profile/Tabs/AchievementsTab";
        /// <summary>
        /// Badge atlas loaded from Resources on each BuildBadges and handed to
        /// AchievementBadgeSlicer with each definition's icon index.
        /// </summary>
        const string BadgeSheetResource = "UI/Profile/AchievementBadges";
        /// <summary>
        /// Badge icons get a fixed height and a width from the sprite's aspect ratio: a 200x100
        /// sprite gives ratio 2, so 256 wide here or 232 on desktop.
        /// </summary>
        const float BadgeIconHeight = 128f;
        const float BadgeIconHeightDesktop = 116f;
        /// <summary>
        /// Each page is two rows of three, so six tiles; seven tiles make two pages.
        /// </summary>
        const int PageCols = 3;
        const int PageRows = 2;
        const int PageSize = PageCols * PageRows;

        /// <summary>
        /// The layout is fixed at construction, so the height never changes for this instance.
        /// </summary>
        float BadgeHeight => desktopLayout ? BadgeIconHeightDesktop : BadgeIconHeight;

        /// <summary>
        /// Any non-empty id counts as another user; null or empty means the player's own profile.
        /// </summary>
        bool IsOtherUser => !string.IsNullOrEmpty(viewedPlayerId);
        /// <summary>
        /// Hex level emblem on the level card (see AchievementsTab.uxml).
        /// </summary>
        VisualElement hexEmblem;
        Label levelNumLabel;
        Label levelTitleLabel;
        VisualElement xpFill;
        Label xpCaption;
        Label statScore;
        Label statReferrals;
        Label statCreated;
        Label statPlayed;
        VisualElement endingsSection;
        VisualElement endingsCarousel;
        VisualElement endingsGrid;
        VisualElement endingsEmpty;
        VisualElement endingsPrev;
        VisualElement endingsNext;
        VisualElement endingsPager;
        Label endingsPageLabel;
        /// <summary>
        /// Arrow clicks move this freely; RenderEndingsPage clamps it back into range before
        /// drawing.
        /// </summary>
        int endingsPage;
        /// <summary>
        /// Every ending tile from the last build; RenderRows re-parents one page's slice of them
        /// into the grid.
        /// </summary>
        readonly List<VisualElement> endingTiles = new();
        VisualElement badgesCarousel;
        VisualElement badgesGrid;
        VisualElement badgesEmpty;
        VisualElement badgesPrev;
        VisualElement badgesNext;
        VisualElement badgesPager;
        Label badgesPageLabel;
        int badgesPage;
        /// <summary>
        /// Badge tiles in newest-first unlock order, paged the same way as the ending tiles.
        /// </summary>
        readonly List<VisualElement> badgeTiles = new();
        /// <summary>
        /// Textures created locally for sheets loaded from the platform — owned so
        /// they are destroyed on each Refresh instead of leaking as native textures
        /// and detached sprites.
        /// </summary>
        readonly List<Texture2D> ownedTextures = new();
        /// <summary>
        /// Sprites cut from the owned textures; ClearOwned destroys them before their textures.
        /// </summary>
        readonly List<Sprite> ownedSprites = new();

        public AchievementsTabView(VisualElement container, string viewedPlayerId)
        {
            this.viewedPlayerId = viewedPlayerId;
            var asset = Resources.Load<VisualTreeAsset>(Uxml);
            // If the asset does not load, the container is left empty.
            if (asset != null) asset.CloneTree(container);
            root = container;

            // Decided once here; the column split, the side arrows and BadgeHeight all follow this
            // flag.
            desktopLayout = ProfileTabView.IsDesktopLayout(container);
            if (desktopLayout)
            {
                BuildDesktopColumns();
            }

            hexEmblem = root.Q<VisualElement>("ach-hex-emblem");
            levelNumLabel = root.Q<Label>("ach-level-num");
            levelTitleLabel = root.Q<Label>("ach-level-title");
            xpFill = root.Q<VisualElement>("ach-xp-fill");
            xpCaption = root.Q<Label>("ach-xp-caption");
            statScore = root.Q<Label>("ach-stat-score-value");
            statReferrals = root.Q<Label>("ach-stat-referrals-value");
            statCreated = root.Q<Label>("ach-stat-created-value");
            statPlayed = root.Q<Label>("ach-stat-played-value");

            endingsSection = root.Q<VisualElement>("ach-endings-section");
            endingsCarousel = root.Q<VisualElement>("ach-endings-carousel");
            endingsGrid = root.Q<VisualElement>("ach-endings-grid");
            endingsEmpty = root.Q<VisualElement>("ach-endings-empty");
            endingsPrev = root.Q<VisualElement>("ach-endings-prev");
            endingsNext = root.Q<VisualElement>("ach-endings-next");
            endingsPager = root.Q<VisualElement>("ach-endings-pager");
            endingsPageLabel = root.Q<Label>("ach-endings-page-label");

            badgesCarousel = root.Q<VisualElement>("ach-badges-carousel");
            badgesGrid = root.Q<VisualElement>("ach-badges-grid");
            badgesEmpty = root.Q<VisualElement>("ach-badges-empty");
            badgesPrev = root.Q<VisualElement>("ach-badges-prev");
            badgesNext = root.Q<VisualElement>("ach-badges-next");
            badgesPager = root.Q<VisualElement>("ach-badges-pager");
            badgesPageLabel = root.Q<Label>("ach-badges-page-label");

            // The handlers only shift the page index; the render methods clamp it and redraw.
            WirePager(endingsPrev, () => { endingsPage--; RenderEndingsPage(); });
            WirePager(endingsNext, () => { endingsPage++; RenderEndingsPage(); });
            WirePager(badgesPrev, () => { badgesPage--; RenderBadgesPage(); });
            WirePager(badgesNext, () => { badgesPage++; RenderBadgesPage(); });

            if (desktopLayout)
            {
                // Moves each section's arrows into its carousel so that prev is the first child
                // and next the last, flanking the grid.
                MountSideCarouselArrows(endingsCarousel, endingsPrev, endingsNext);
                MountSideCarouselArrows(badgesCarousel, badgesPrev, badgesNext);
            }

            endingsGrid.AddToClassList("ach-paged-grid");
            badgesGrid.AddToClassList("ach-paged-grid");
        }

        /// <summary>
        /// Wraps the endings and badges sections in a new left/right column row placed where the
        /// endings section stood. If the tab root or either section is missing, the layout is left
        /// unchanged.
        /// </summary>
        void BuildDesktopColumns()
        {
            var tabRoot = root.Q<VisualElement>("achievements-tab-root");
            var endings = root.Q<VisualElement>("ach-endings-section");
            var badges = root.Q<VisualElement>("ach-badges-section");
            if (tabRoot == null || endings == null || badges == null)
            {
                return;
            }

            var columns = new VisualElement { name = "ach-columns" };
            columns.AddToClassList("ach-columns");
            var left  = new VisualElement { name = "ach-col-left"  };
            left.AddToClassList("ach-col-left");
            var right = new VisualElement { name = "ach-col-right" };
            right.AddToClassList("ach-col-right");
            columns.Add(left);
            columns.Add(right);

            // The index is read before Add moves the endings section out of the tab root, so the
            // column row takes its slot.
            var insertIdx = tabRoot.IndexOf(endings);
            tabRoot.Insert(insertIdx, columns);
            left.Add(endings);
            right.Add(badges);
        }

        /// <summary>
        /// When viewing another user, the endings and badges sections are hidden and the
        /// level card falls back to the logged-in user's own level — there is currently
        /// no API to fetch another user's progression.
        /// </summary>
        public void Refresh()
        {
            // Releases the sprites and textures made by the previous Refresh before any new ones
            // are created.
            ClearOwned();
            if (IsOtherUser)
            {
                endingsSection?.AddToClassList("df-hidden");
                var badges = root.Q<VisualElement>("ach-badges-section");
                badges?.AddToClassList("df-hidden");
                PopulateLevelCard();
            }
            else
            {
                PopulateLevelCard();
                // Not awaited: badges are built at once, and ending tiles appear when the summary
                // fetch finishes.
                BuildEndingsAsync().Forget();
                BuildBadges();
            }
        }

        private readonly string viewedPlayerId;
        private readonly VisualElement root;
        private readonly bool desktopLayout;

        /// <summary>
        /// Fills the level card: level number and standing title, the hex emblem, the
        /// XP-progress fill toward the next level, and the score / referrals / created /
        /// played stat tiles.
        /// </summary>
        private void PopulateLevelCard()
        {
            // With no player manager or no current player, the card shows score 0 and level 1.
            var player = Singleton<PlayerManager>.Obj?.CurrentPlayer;
            long score = player?.dreamScore ?? 0L;
            int level = Mathf.Clamp(player?.dreamLevel ?? 1, 1, 100);


            levelNumLabel.text = $"Lvl {level}";
            levelTitleLabel.text = DreamLevelConfig.TitleForLevel(level).ToUpperInvariant();
            if (hexEmblem != null)
            {
                DreamLevelBadgeView.Apply(hexEmblem, level);
            }

            // LevelBand gives the points earned inside the current level and the width of that
            // level.
            var (earnedInLevel, levelSpan) = DreamLevelConfig.LevelBand(score, level);
            // Earned 250 of a 1,000 span gives a 25% bar; a zero span shows a full bar.
            float fillPct = levelSpan > 0 ? Mathf.Clamp01((float)earnedInLevel / levelSpan) * 100f : 100f;
            if (xpFill != null)
            {
                xpFill.style.width = new StyleLength(Length.Percent(fillPct));
            }
            // At level 100 the caption is fixed. Otherwise it reads, for example, 1,250/5,000,
            // with invariant thousands separators.
            xpCaption.text = level >= 100
                ? "Max Level"
                : earnedInLevel.ToString("N0", CultureInfo.InvariantCulture) + "/" + levelSpan.ToString("N0", CultureInfo.InvariantCulture);

            statScore.text     = (player?.dreamScore ?? 0L)    .ToString("N0", CultureInfo.InvariantCulture);
            statReferrals.text = (player?.referralBalance ?? 0).ToString("N0", CultureInfo.InvariantCulture);
            statCreated.text   = (player?.gamesCreated ?? 0)   .ToString("N0", CultureInfo.InvariantCulture);
            statPlayed.text    = (player?.gamesPlayed ?? 0)    .ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Resets the ending tiles and page, then fetches the summary. A thrown fetch is logged and
        /// shows the empty state. Each game with endings has its badge sheet loaded and awaited in
        /// turn, so tiles keep the summary's game order. The first page is rendered at the end.
        /// </summary>
        async UniTaskVoid BuildEndingsAsync()
        {
            endingsGrid.Clear();
            endingTiles.Clear();
            endingsPage = 0;

            PlayerEndingsSummaryDto summary;
            bool hasAnyEnding;
            try
            {
                summary = await PlayerEndingsClient.GetSummary();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AchievementsTab] GetSummary failed: {ex.Message}");
                ShowEndingsEmpty(true);
                return;
            }
            // Empty when the summary or its game list is null, or when no game has any ending.
            hasAnyEnding = summary?.games != null
                        && summary.games.Any(g => g.endings != null && g.endings.Count > 0);

            // endingTiles is still empty at this point, so the pager is hidden here; UpdatePager
            // shows it later if there are more than six tiles.
            ShowEndingsEmpty(!hasAnyEnding);
            if (!hasAnyEnding) return;

            foreach (var group in summary.games)
            {
                if (group?.endings == null || group.endings.Count == 0) continue;

                var sheet = await LoadTextureAsync(group.badgeSheetPath);
                Sprite[] sliced = null;
                if (sheet != null && group.endingCount > 0)
                {
                    // The sheet is cut into a grid sized for this game's ending count.
                    var (gridCols, gridRows) = EndingBadgeSheetSlicer.ComputeGrid(group.endingCount);
                    sliced = EndingBadgeSheetSlicer.Slice(sheet, group.endingCount, gridCols, gridRows);
                    // Registered as owned so the next ClearOwned destroys them.
                    if (sliced != null) ownedSprites.AddRange(sliced);
                }

                foreach (var e in group.endings)
                {
                    // With no sheet, or an endingIndex outside the sliced range, the tile is built
                    // without an emblem.
                    var sprite = (sliced != null && e.endingIndex >= 0 && e.endingIndex < sliced.Length)
                        ? sliced[e.endingIndex]
                        : null;
                    endingTiles.Add(BuildEndingTile(sprite, e.endingTitle));
                }
            }

            RenderEndingsPage();
        }

        void ShowEndingsEmpty(bool empty)
        {
            endingsEmpty?.EnableInClassList("df-hidden", !empty);
            endingsCarousel?.EnableInClassList("df-hidden", empty);
            endingsPager?.EnableInClassList("df-hidden", empty || EndingPageCount <= 1);
        }

        /// <summary>
        /// The title serves as both tooltip and caption; a null title gives empty text.
        /// </summary>
        VisualElement BuildEndingTile(Sprite sprite, string endingTitle)
        {
            var tile = new VisualElement();
            tile.AddToClassList("ach-ending-tile");
            tile.tooltip = endingTitle ?? string.Empty;
            ApplyCardBackground(tile);

            var frame = new VisualElement();
            frame.AddToClassList("ach-ending-frame");
            var emblem = new VisualElement();
            emblem.AddToClassList("ach-ending-emblem");
            if (sprite != null) emblem.style.backgroundImage = new StyleBackground(sprite);
            frame.Add(emblem);
            tile.Add(frame);

            var caption = new Label(endingTitle ?? "");
            caption.AddToClassList("ach-ending-caption");
            tile.Add(caption);

            return tile;
        }

        void BuildBadges()
        {
            badgesGrid.Clear();
            badgeTiles.Clear();
            badgesPage = 0;

            // A missing player yields an empty list, which shows the empty state.
            var unlocked = Singleton<PlayerManager>.Obj?.CurrentPlayer?.unlockedAchievements
                           ?? new List<AchievementUnlock>();

            bool empty = unlocked.Count == 0;
            badgesEmpty?.EnableInClassList("df-hidden", !empty);
            badgesCarousel?.EnableInClassList("df-hidden", empty);
            // badgeTiles was just cleared, so BadgePageCount is 1 here; RenderBadgesPage reveals
            // the pager when needed.
            badgesPager?.EnableInClassList("df-hidden", empty || BadgePageCount <= 1);
            if (empty) return;

            var sheet = Resources.Load<Texture2D>(BadgeSheetResource);
            // Newest unlocks first. Ids that AchievementCatalog does not know are skipped, so
            // there can be fewer tiles than unlocks.
            foreach (var u in unlocked.OrderByDescending(a => a.unlockedUtc))
            {
                var def = AchievementCatalog.Get(u.id);
                if (def == null) continue;
                badgeTiles.Add(BuildBadgeTile(def, sheet, u.unlockedUtc));
            }

            RenderBadgesPage();
        }

        VisualElement BuildBadgeTile(AchievementDefinition def, Texture2D sheet, DateTime date)
        {
            var tile = new VisualElement();
            tile.AddToClassList("ach-badge-tile");
            tile.tooltip = def.title;
            ApplyCardBackground(tile);

            var icon = new VisualElement();
            icon.AddToClassList("ach-badge-icon");
            icon.AddToClassList("df-fx");
            icon.style.height = BadgeHeight;

            var sprite = AchievementBadgeSlicer.GetBadge(sheet, def.iconIndex);
            if (sprite != null)
            {
                icon.style.backgroundImage = new StyleBackground(sprite);
                // A zero-height rect falls back to a square icon.
                float ratio = sprite.rect.height > 0 ? sprite.rect.width / sprite.rect.height : 1f;
                icon.style.width = BadgeHeight * ratio;
            }
            tile.Add(icon);

            var caption = new Label(def.title);
            caption.AddToClassList("ach-badge-caption");
            tile.Add(caption);

            // The click opens the detail popup on the tab root with the definition and its unlock
            // time.
            tile.RegisterCallback<ClickEvent>(_ => AchievementDetailPopup.Show(root, def, date));
            return tile;
        }

        /// <summary>
        /// Never below 1, so clamping to Count−1 stays valid: 0 tiles give 1 page, 6 give 1, and 7
        /// give 2.
        /// </summary>
        int EndingPageCount => Mathf.Max(1, Mathf.CeilToInt(endingTiles.Count / (float)PageSize));
        int BadgePageCount => Mathf.Max(1, Mathf.CeilToInt(badgeTiles.Count / (float)PageSize));

        /// <summary>
        /// A null arrow is skipped. StopPropagation keeps the click from reaching parent handlers.
        /// Arrows disabled by UpdatePager ignore clicks through the enabledSelf check.
        /// </summary>
        static void WirePager(VisualElement arrow, Action onClick)
        {
            arrow?.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                if (arrow.enabledSelf) onClick();
            });
        }

        static void MountSideCarouselArrows(VisualElement carousel, VisualElement prev, VisualElement next)
        {
            // All three elements are required; otherwise the arrows stay where the layout put
            // them.
            if (carousel == null || prev == null || next == null) return;
            prev.RemoveFromHierarchy();
            next.RemoveFromHierarchy();
            carousel.Insert(0, prev);
            carousel.Add(next);
        }

        void RenderEndingsPage()
        {
            // The clamp undoes any overshoot from the arrow handlers, for example a decrement from
            // page 0.
            endingsPage = Mathf.Clamp(endingsPage, 0, EndingPageCount - 1);
            RenderRows(endingsGrid, endingTiles, endingsPage);
            UpdatePager(endingsPrev, endingsNext, endingsPager, endingsPageLabel, endingsPage, EndingPageCount, endingTiles.Count);
        }

        void RenderBadgesPage()
        {
            badgesPage = Mathf.Clamp(badgesPage, 0, BadgePageCount - 1);
            RenderRows(badgesGrid, badgeTiles, badgesPage);
            UpdatePager(badgesPrev, badgesNext, badgesPager, badgesPageLabel, badgesPage, BadgePageCount, badgeTiles.Count);
        }

        /// <summary>
        /// Detaches whatever the grid holds and re-adds up to two rows of three existing tiles from
        /// page*6. With 8 tiles on page 1, row 0 gets tiles 6 and 7; row 1 would start at 9, past
        /// the end, so no row is added.
        /// </summary>
        static void RenderRows(VisualElement grid, List<VisualElement> tiles, int page)
        {
            grid.Clear();
            int pageStart = page * PageSize;
            for (int row = 0; row < PageRows; row++)
            {
                int rowStart = pageStart + row * PageCols;
                if (rowStart >= tiles.Count) break;

                var rowElement = new VisualElement();
                rowElement.AddToClassList("ach-page-row");
                for (int col = 0; col < PageCols; col++)
                {
                    int index = rowStart + col;
                    // Stops at the end of the list and never takes more than one page's six tiles.
                    if (index >= tiles.Count || index >= pageStart + PageSize) break;
                    rowElement.Add(tiles[index]);
                }
                grid.Add(rowElement);
            }
        }

        /// <summary>
        /// Arrows and pager show only when there are more than six items. Prev is enabled past page
        /// 0 and next before the last page. The label is one-based, so page 1 of 3 reads 2 / 3.
        /// </summary>
        static void UpdatePager(VisualElement prev, VisualElement next, VisualElement pager, Label label,
            int page, int pageCount, int itemCount)
        {
            bool paged = itemCount > PageSize;
            pager?.EnableInClassList("df-hidden", !paged);
            prev?.EnableInClassList("df-hidden", !paged);
            next?.EnableInClassList("df-hidden", !paged);
            prev?.SetEnabled(page > 0);
            next?.SetEnabled(page < pageCount - 1);
            if (label != null) label.text = $"{page + 1} / {pageCount}";
        }

        /// <summary>
        /// Paints the tile background with a procedurally generated radial gradient.
        /// The gradient is rasterized into a 64x64 Texture2D that is cached and shared
        /// across all tiles, and stretched to 100% of the tile.
        /// </summary>
        static void ApplyCardBackground(VisualElement tile)
        {
            tile.style.backgroundImage = new StyleBackground(CardGradient());
            tile.style.backgroundSize = new StyleBackgroundSize(
                new BackgroundSize(Length.Percent(100), Length.Percent(100)));
        }

        static Texture2D cardGradient;

        /// <summary>
        /// Built once and held in a static field shared by every instance. It is not in
        /// ownedTextures, so ClearOwned never destroys it, and HideAndDontSave keeps it hidden and
        /// unsaved.
        /// </summary>
        static Texture2D CardGradient()
        {
            if (cardGradient != null) return cardGradient;

            const int size = 64;
            Color32 inner = new Color32(32, 34, 150, 196);  // #202296 @ 77%
            Color32 outer = new Color32(12, 12, 57, 196);   // #0C0C39 @ 77%

            cardGradient = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
                name = "AchievementCardRadialGradient"
            };

            // The center lies between the four middle pixels at 31.5, so maxDist is about 44.5.
            // Corner pixels get t = 1, the outer color, and the middle pixels get t ≈ 0.016,
            // nearly the inner color.
            Vector2 center = new Vector2(size / 2f - 0.5f, size / 2f - 0.5f);
            float maxDist = center.magnitude;

            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float t = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), center) / maxDist);
                cardGradient.SetPixel(x, y, Color.Lerp(inner, outer, t));
            }

            // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be written
            // again after this.
            cardGradient.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return cardGradient;
        }

        /// <summary>
        /// Returns null for an empty path, empty bytes, an image that fails to decode or a thrown
        /// load, logging only the exception case. LoadImage resizes the 2x2 placeholder to the
        /// image's size. A decoded texture is added to ownedTextures so the next Refresh destroys
        /// it.
        /// </summary>
        async UniTask<Texture2D> LoadTextureAsync(string blobPath)
        {
            if (string.IsNullOrEmpty(blobPath)) return null;
            try
            {
                var bytes = (await DreamFile.Load(blobPath)).Item1;
                if (bytes == null || bytes.Length == 0) return null;
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(bytes))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                ownedTextures.Add(tex);
                return tex;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[AchievementsTab] Failed to load '{blobPath}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The null checks also skip objects Unity has already destroyed, since destroyed objects
        /// compare equal to null.
        /// </summary>
        void ClearOwned()
        {
            foreach (var s in ownedSprites)
                if (s != null) UnityEngine.Object.Destroy(s);
            ownedSprites.Clear();

            foreach (var t in ownedTextures)
                if (t != null) UnityEngine.Object.Destroy(t);
            ownedTextures.Clear();
        }
    }
}
