/*
 * Loads game cover images into UI Toolkit elements and caches them in shared static state.
 * Textures are cached by their URL without the query string, and the game-to-URL lookups are
 * cached separately for full covers and for thumbnails. LoadVisibleCovers applies covers it
 * already has to on-screen cards, asks the backend for the missing URLs in one batch and then
 * downloads each image through LoadCoverImage. LoadPopupCover looks up a single game's cover.
 * LoadCoverAsBackgroundAsync uses thumbnails through ResolveThumbUrlAsync, which lets concurrent
 * callers share one lookup per game. ClearCache destroys the cached textures and empties the
 * caches it lists.
 */
using System;
using System.Collections.Generic;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.UIElements;
using Utils;

namespace UI.Internal.RecentGames
{
    /// <summary>
    /// Handles loading and caching of game cover images.
    /// </summary>
    public static class GameCoverLoader
    {
        /// <summary>
        /// Keyed by CacheKey, so "img/a.png?sig=1" and "img/a.png?sig=2" share the entry
        /// "img/a.png"; full covers and thumbnails share this one cache.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TextureCache = new();

        /// <summary>
        /// gameId to the full cover URL, stored exactly as the backend returned it; a key with an
        /// empty value means the game has no cover.
        /// </summary>
        private static readonly Dictionary<string, string> CoverUrlCache = new();
        /// <summary>
        /// Games already included in a batch URL request, so scrolling does not request them again
        /// even when the answer was empty.
        /// </summary>
        private static readonly HashSet<string> CoverUrlsResolved = new();
        /// <summary>
        /// Games with a download in progress; LoadCoverImage adds and removes them.
        /// </summary>
        private static readonly HashSet<string> CoverImagesLoading = new();

        /// <summary>
        /// Holds only non-empty thumbnail URLs; a game without one is recorded only in
        /// CoverThumbUrlsResolved.
        /// </summary>
        private static readonly Dictionary<string, string> CoverThumbUrlCache = new();
        private static readonly HashSet<string> CoverThumbUrlsResolved = new();
        /// <summary>
        /// One pending lookup per gameId, so concurrent callers await the same fetch.
        /// </summary>
        private static readonly Dictionary<string, UniTask<string>> ThumbUrlFetchInFlight = new();

        /// <summary>
        /// Clear all cached textures and URLs - call this on logout to prevent memory leaks
        /// and stale data between user sessions.
        /// </summary>
        public static void ClearCache()
        {
            foreach (var texture in TextureCache.Values)
            {
                if (texture != null)
                    UnityEngine.Object.Destroy(texture);
            }

            TextureCache.Clear();
            CoverUrlCache.Clear();
            CoverUrlsResolved.Clear();
            CoverThumbUrlCache.Clear();
            CoverThumbUrlsResolved.Clear();
            ProfileImageLoader.ClearCache();
        }


        /// <summary>
        /// Tries "card-image" first and falls back to "Cover"; the image fills the element and is
        /// cropped around its center.
        /// </summary>
        public static void ApplyCoverToCard(VisualElement gameCard, Texture2D texture)
        {
            var coverElement = gameCard.Q<VisualElement>("card-image") ?? gameCard.Q<VisualElement>("Cover");
            coverElement.style.backgroundImage = new StyleBackground(texture);
            coverElement.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            coverElement.style.backgroundPositionX =
                new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
            coverElement.style.backgroundPositionY =
                new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
        }

        /// <summary>
        /// The image is anchored at the top, and the parent's height becomes auto so the container
        /// can size itself to its content; coverElement must have a parent.
        /// </summary>
        public static void ApplyCoverToPopup(VisualElement coverElement, Texture2D texture)
        {
            coverElement.style.backgroundImage = new StyleBackground(texture);
            coverElement.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            coverElement.style.backgroundPositionY =
                new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Top));
            coverElement.parent.style.height = new StyleLength(StyleKeyword.Auto);
        }


        /// <summary>
        /// Load covers only for cards that are visible in the viewport.
        /// </summary>
        public static async UniTaskVoid LoadVisibleCovers(ScrollView scrollView, VisualElement gridContainer)
        {
            // Visibility compares each card's worldBound against the viewport's worldBound, both in
            // world coordinates; a card that is only partly in view still
            // counts as visible.
            float viewTop = scrollView.contentViewport.worldBound.yMin;
            // Example: with a viewport from 100 to 500, a card from 480 to 620 overlaps it and is
            // loaded, while a card from 510 to 700 is skipped.
            float viewBottom = scrollView.contentViewport.worldBound.yMax;

            var needUrls = new List<string>();
            var visibleCards = new Dictionary<string, VisualElement>();

            foreach (var child in gridContainer.Children())
            {
                // Only children whose userData holds a string gameId are candidates.
                if (child?.userData is not string gameId) continue;

                var bounds = child.worldBound;
                if (bounds.yMax < viewTop || bounds.yMin > viewBottom) continue;

                // Downloads later target the card seen in this pass; if two cards share a gameId,
                // the last one wins.
                visibleCards[gameId] = child;

                if (CoverUrlCache.TryGetValue(gameId, out var cachedUrl) && !string.IsNullOrEmpty(cachedUrl))
                {
                    var key = CacheKey(cachedUrl);
                    if (TextureCache.TryGetValue(key, out var cachedTexture))
                    {
                        ApplyCoverToCard(child, cachedTexture);
                        continue;
                    }
                }

                // Games already requested or still downloading are left alone, so repeated scroll
                // calls do not add duplicate requests.
                if (!CoverUrlsResolved.Contains(gameId) && !CoverImagesLoading.Contains(gameId))
                    needUrls.Add(gameId);
            }

            if (needUrls.Count == 0) return;

            // Marked before the await so that a call overlapping this one does not request the
            // same ids again.
            CoverUrlsResolved.UnionWith(needUrls);
            var coverUrls = await GamePersistenceClient.GetCoverUrls(needUrls);
            foreach (var pair in coverUrls)
                CoverUrlCache[pair.Key] = pair.Value;

            // Uses the snapshot of visible cards, so a card that scrolled away during the request
            // still gets its image.
            foreach (var gameId in needUrls)
            {
                if (coverUrls.TryGetValue(gameId, out var url) && !string.IsNullOrEmpty(url) &&
                    visibleCards.TryGetValue(gameId, out var card))
                    LoadCoverImage(card, url, gameId, ApplyCoverToCard).Forget();
            }
        }

        /// <summary>
        /// Load cover image for the popup.
        /// </summary>
        public static async UniTaskVoid LoadPopupCover(VisualElement? popup, SharedGameDto game)
        {
            if (popup == null) return;

            var coverContainer = popup?.Q<VisualElement>("cover-image");
            if (coverContainer == null) return;

            if (CoverUrlCache.TryGetValue(game.gameId, out var cachedUrl) && !string.IsNullOrEmpty(cachedUrl))
            {
                var cacheKey = CacheKey(cachedUrl);
                if (TextureCache.TryGetValue(cacheKey, out var cachedTexture))
                {
                    ApplyCoverToPopup(coverContainer, cachedTexture);
                    return;
                }
            }

            // Fetches only when no entry exists; an existing empty entry means "no cover" and is
            // not requested again.
            if (!CoverUrlCache.ContainsKey(game.gameId))
            {
                var gameIds = new List<string> { game.gameId };
                var coverUrls = await GamePersistenceClient.GetCoverUrls(gameIds);
                if (coverUrls.TryGetValue(game.gameId, out var coverUrl))
                    CoverUrlCache[game.gameId] = coverUrl;
            }

            var url = CoverUrlCache.GetValueOrDefault(game.gameId);
            // The popup may have been detached while the lookup was awaited; in that case nothing
            // more is done.
            if (string.IsNullOrEmpty(url) || popup?.parent == null) return;

            try
            {
                var cacheKey = CacheKey(url);
                if (!TextureCache.TryGetValue(cacheKey, out var texture))
                {
                    texture = await MemoryEfficientTextureLoader.LoadFromUrl(new Uri(url).AbsoluteUri, true);
                    if (texture == null) return;

                    TextureCache[cacheKey] = texture;
                }

                // Checked again because the download awaits and the popup may have closed in the
                // meantime.
                if (popup?.parent == null) return;

                ApplyCoverToPopup(coverContainer, texture);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Background cover: resolves the cover thumbnail URL for that gameId, then downloads it.
        /// Uses BackgroundSizeType.Contain. Does not change the target's size; call after target has layout size.
        /// </summary>
        public static async UniTaskVoid LoadCoverAsBackgroundAsync(VisualElement target, string gameId)
        {
            if (target == null || string.IsNullOrEmpty(gameId)) return;

            var url = await ResolveThumbUrlAsync(gameId);
            if (string.IsNullOrEmpty(url)) return;

            var cacheKey = CacheKey(url);
            // Thumbnail URLs differ from full cover URLs, so they get their own entries even
            // though the cache is shared.
            if (!TextureCache.TryGetValue(cacheKey, out var texture))
            {
                try
                {
                    texture = await MemoryEfficientTextureLoader.LoadFromUrl(new Uri(url).AbsoluteUri, true);
                    if (texture == null) return;
                    TextureCache[cacheKey] = texture;
                }
                catch
                {
                    return;
                }
            }

            target.style.backgroundImage = new StyleBackground(texture);
            // Contain fits the whole image inside the target, unlike the cropping Cover mode used
            // for cards and the popup.
            target.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
        }

        private static async UniTask<string> ResolveThumbUrlAsync(string gameId)
        {
            if (CoverThumbUrlCache.TryGetValue(gameId, out var cachedUrl))
                return cachedUrl;
            // The game was looked up before and has no thumbnail, so an empty string is returned
            // without another request.
            if (CoverThumbUrlsResolved.Contains(gameId))
                return string.Empty;

            // Joins a lookup that is already running instead of starting a second one.
            if (ThumbUrlFetchInFlight.TryGetValue(gameId, out var pending))
                return await pending;

            // Preserve makes the UniTask awaitable more than once, which later callers that await
            // it through the dictionary depend on.
            var task = FetchThumbUrlAsync(gameId).Preserve();
            ThumbUrlFetchInFlight[gameId] = task;
            try
            {
                return await task;
            }
            finally
            {
                // The entry is removed once the lookup finishes, because from then on the result
                // is answered by the two caches above.
                ThumbUrlFetchInFlight.Remove(gameId);
            }
        }

        private static async UniTask<string> FetchThumbUrlAsync(string gameId)
        {
            string resolved = string.Empty;
            try
            {
                var thumbs = await GamePersistenceClient.GetCoverThumbnailUrls(new List<string> { gameId });
                if (thumbs != null && thumbs.TryGetValue(gameId, out var thumb) && !string.IsNullOrEmpty(thumb))
                {
                    resolved = thumb;
                }
            }
            catch
            {
            }

            // Recorded even after a failure, so the game is not retried until ClearCache runs.
            CoverThumbUrlsResolved.Add(gameId);
            if (!string.IsNullOrEmpty(resolved))
                CoverThumbUrlCache[gameId] = resolved;

            return resolved;
        }

        private static async UniTaskVoid LoadCoverImage(VisualElement gameCard, string? url, string gameId,
            Action<VisualElement, Texture2D> apply)
        {
            CoverImagesLoading.Add(gameId);
            // Callers pass a non-empty URL, as LoadVisibleCovers filters out empty ones.
            var cacheKey = CacheKey(url!);

            // Another load may have filled the cache for the same image since this call was
            // scheduled.
            if (TextureCache.TryGetValue(cacheKey, out var cachedTexture))
            {
                apply(gameCard, cachedTexture);
                CoverImagesLoading.Remove(gameId);
                return;
            }

            try
            {
                var texture = await MemoryEfficientTextureLoader.LoadFromUrl(new Uri(url!).AbsoluteUri, true);
                if (texture == null)
                {
                    CoverImagesLoading.Remove(gameId);
                    return;
                }

                // Cached before it is applied so that other cards and the popup can reuse it.
                TextureCache[cacheKey] = texture;
                apply(gameCard, texture);
            }
            catch
            {
                // ignored
            }

            CoverImagesLoading.Remove(gameId);
        }

        private static string CacheKey(string url)
        {
            // Strip the query string so signed URLs for the same object share one cache entry.
            return url.Contains("?") ? url.Substring(0, url.IndexOf("?", StringComparison.Ordinal)) : url;
        }
    }
}
