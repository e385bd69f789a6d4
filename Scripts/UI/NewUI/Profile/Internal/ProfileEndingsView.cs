/*
 * Fetches the player's endings summary and builds one card per game. Each card holds a cover tile
 * plus a badge tile per ending. Cover and badge-sheet images are downloaded and decoded into
 * textures, and the badge sheet is cut into sprites. These textures and sprites are recorded in
 * owned lists so that Clear can destroy them along with the UI. Refresh always starts by calling
 * Clear. Game tiles fetch the public shared-game entry on click, then either hand it to the
 * injected callback or open it in GameViewUI.
 */
using System;
using System.Collections.Generic;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.UIElements;
using Utils;

namespace UI.NewUI.Profile.Internal
{
    /// <summary>
    /// Renders the player's earned endings as a flex wrap, grouped by game.
    /// Each game produces one tile (its cover image — click opens the game)
    /// plus one tile per unlocked ending (badge slice + ending title).
    /// </summary>
    public class ProfileEndingsView
    {
        private readonly VisualElement gridContainer;
        private readonly VisualElement emptyStateLabel;
        private readonly Action<PelnoRo.Models.SharedGameDto> onGameTileClicked;
        private readonly Action onEndingClicked;
        /// <summary>
        /// Textures and sprites created by this view, destroyed in Clear; anything created here
        /// must be added to these lists.
        /// </summary>
        private readonly List<Texture2D> ownedTextures = new List<Texture2D>();
        private readonly List<Sprite> ownedSprites = new List<Sprite>();

        public ProfileEndingsView(
            VisualElement gridContainer,
            VisualElement emptyStateLabel,
            Action<PelnoRo.Models.SharedGameDto> onGameTileClicked = null,
            Action onEndingClicked = null,
            bool closeup = false)
        {
            this.gridContainer = gridContainer;
            this.emptyStateLabel = emptyStateLabel;
            this.onGameTileClicked = onGameTileClicked;
            this.onEndingClicked = onEndingClicked;
            // The closeup flag only adds a style class to the container.
            if (closeup) gridContainer.AddToClassList("profile-endings-closeup");
        }

        /// <summary>
        /// Fire-and-forget; errors inside RefreshAsync are handled there, and the caller does not
        /// wait for the grid to fill.
        /// </summary>
        public void Refresh() => RefreshAsync().Forget();

        private async UniTaskVoid RefreshAsync()
        {
            // Destroys the previous refresh's tiles and images before new ones are built.
            Clear();

            PlayerEndingsSummaryDto summary;
            try
            {
                summary = await PlayerEndingsClient.GetSummary();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[ProfileEndings] GetSummary failed: {ex.Message}");
                // A failed fetch shows the empty state instead of leaving the grid blank.
                emptyStateLabel.EnableInClassList("df-hidden", false);
                return;
            }

            bool hasAny = summary?.games != null && summary.games.Count > 0;
            emptyStateLabel.EnableInClassList("df-hidden", hasAny);
            if (!hasAny) return;

            // Groups are awaited one after another, so cards are appended in summary order, each
            // as soon as its images are ready.
            foreach (var group in summary.games)
                gridContainer.Add(await BuildGroupAsync(group));
        }

        private async UniTask<VisualElement> BuildGroupAsync(PlayerEndingsGameGroupDto group)
        {
            var card = new VisualElement();
            card.AddToClassList("profile-game-group");

            // Cover image and the badge sheet are independent — fetch both
            // concurrently instead of awaiting cover-then-sheet serially.
            var coverTask = LoadTextureAsync(group.coverImagePath);
            var sheetTask = LoadTextureAsync(group.badgeSheetPath);
            var (coverTex, sheetTex) = await UniTask.WhenAll(coverTask, sheetTask);

            card.Add(BuildGameTile(group, coverTex));

            Sprite[] sprites = null;
            // Slicing needs both a decoded sheet and a positive ending count; otherwise every
            // ending tile gets a blank icon.
            if (sheetTex != null && group.endingCount > 0)
            {
                // The grid shape comes from the ending count alone, so the sheet must be laid out
                // for that same count.
                var (cols, rows) = EndingBadgeSheetSlicer.ComputeGrid(group.endingCount);
                sprites = EndingBadgeSheetSlicer.Slice(sheetTex, group.endingCount, cols, rows);
                ownedSprites.AddRange(sprites);
            }

            foreach (var ending in group.endings)
            {
                // An endingIndex outside the sliced range falls back to a blank icon rather than
                // throwing.
                Sprite sprite = sprites != null && ending.endingIndex >= 0 && ending.endingIndex < sprites.Length
                    ? sprites[ending.endingIndex]
                    : null;
                card.Add(BuildBadgeTile(sprite, ending.endingTitle));
            }
            return card;
        }

        private VisualElement BuildGameTile(PlayerEndingsGameGroupDto group, Texture2D coverTex)
        {
            var tile = new VisualElement();
            tile.AddToClassList("profile-ending-tile");
            tile.AddToClassList("profile-game-tile");
            tile.tooltip = group.gameTitle ?? string.Empty;

            var icon = new VisualElement();
            icon.AddToClassList("profile-ending-icon");
            if (coverTex != null)
                icon.style.backgroundImage = new StyleBackground(coverTex);
            tile.Add(icon);

            // A present title gets a trailing colon so it reads as a heading for the ending tiles
            // that follow; a missing one gives an empty label.
            var label = new Label(string.IsNullOrEmpty(group.gameTitle)
                ? ""
                : group.gameTitle + ":");
            label.AddToClassList("profile-ending-label");
            tile.Add(label);

            // Click → fetch the game's public shared-game entry and open it.
            tile.RegisterCallback<ClickEvent>(_ => OnGameTileClickedAsync(group.gameId).Forget());

            return tile;
        }

        private async UniTask OnGameTileClickedAsync(string gameId)
        {
            // Groups without a game id make the tile do nothing on click.
            if (string.IsNullOrEmpty(gameId)) return;

            try
            {
                var fetch = await BackendNetworkUtils.HttpGetWithBearer(
                    $"{BackendAuthProvider.Obj.ApiBaseUrl}/Public/shared-game/{gameId}", 60);
                // Non-success responses are only logged, and nothing opens.
                if (!fetch.Success)
                {
                    UnityEngine.Debug.LogWarning($"[ProfileEndings] Could not fetch game '{gameId}': HTTP {fetch.ResponseCode} {fetch.ErrorMessage}");
                    return;
                }

                // A body that does not deserialize is dropped silently.
                var dto = Utils.JsonUtils.TryDeserializeObject<PelnoRo.Models.SharedGameDto>(fetch.Response);
                if (dto == null) return;

                // An injected callback replaces the default behaviour of opening the game in
                // GameViewUI.
                if (onGameTileClicked != null)
                    onGameTileClicked(dto);
                else
                    GameViewUI.Obj?.OpenForSharedGame(dto);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[ProfileEndings] OpenGameInLibrary failed for '{gameId}': {ex.Message}");
            }
        }

        /// <summary>One ending's badge + title as a wrapping tile. Falls back to a blank tile when the sprite slice is unavailable.</summary>
        private VisualElement BuildBadgeTile(Sprite sprite, string endingTitle)
        {
            var tile = new VisualElement();
            tile.AddToClassList("profile-ending-tile");
            tile.tooltip = endingTitle ?? string.Empty;

            var icon = new VisualElement();
            icon.AddToClassList("profile-ending-icon");
            if (sprite != null)
                icon.style.backgroundImage = new StyleBackground(sprite);
            tile.Add(icon);

            var label = new Label(endingTitle ?? "");
            label.AddToClassList("profile-ending-label");
            tile.Add(label);

            if (onEndingClicked != null)
                tile.RegisterCallback<ClickEvent>(_ => onEndingClicked());

            return tile;
        }

        /// <summary>Downloads + decodes a DreamFile blob into an ownership-tracked Texture2D. Null on any failure.</summary>
        private async UniTask<Texture2D> LoadTextureAsync(string blobPath)
        {
            if (string.IsNullOrEmpty(blobPath)) return null;
            try
            {
                // Only the byte payload of the returned tuple is used; null or empty means nothing
                // to decode.
                var responseBody = (await DreamFile.Load(blobPath)).Item1;
                if (responseBody == null || responseBody.Length == 0) return null;

                // 2x2 seed — LoadImage resizes to the downloaded PNG's real dimensions on decode.
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(responseBody))
                {
                    // A texture that fails to decode is destroyed at once, since it is never added
                    // to the owned list and Clear would not reach it.
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                ownedTextures.Add(tex);
                return tex;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ProfileEndings] Failed to load '{blobPath}': {ex.Message}");
                return null;
            }
        }

        public void Clear()
        {
            gridContainer.Clear();
            // The null checks skip entries Unity has already destroyed elsewhere.
            foreach (var s in ownedSprites)
                if (s != null) UnityEngine.Object.Destroy(s);
            ownedSprites.Clear();
            foreach (var t in ownedTextures)
                if (t != null) UnityEngine.Object.Destroy(t);
            ownedTextures.Clear();
        }
    }
}
