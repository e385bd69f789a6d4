/*
 * Shows a player's profile image as an element's background. It fetches the player's profile
 * record from the backend, loads the file named by its "profileImagePath", decodes the bytes into
 * a texture and caches it by player id. Later loads for the same id reuse the cached texture until
 * ClearCache destroys every cached texture and empties the map.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    static class ProfileImageLoader
    {
        static readonly Dictionary<string, Texture2D> cache = new();

        /// <summary>
        /// Clears all cached profile images.
        /// </summary>
        public static void ClearCache()
        {
            foreach (var texture in cache.Values)
            {
                if (texture != null)
                {
                    Object.Destroy(texture);
                }
            }
            cache.Clear();
        }

        public static async UniTaskVoid Load(VisualElement target, string playerId)
        {
            // On a cache hit the background is set synchronously, whether or not the target is
            // still attached.
            if (cache.TryGetValue(playerId, out Texture2D cached))
            {
                target.style.backgroundImage = new StyleBackground(cached);
                return;
            }

            var profileDict = await BackendUtils.GetAsync<Dictionary<string, string>>($"players/{playerId}/profile-image");
            // A missing record or key ends the load and leaves the background untouched.
            if (profileDict == null || !profileDict.TryGetValue("profileImagePath", out var dreamFilePath))
                return;

            var (bytes, _) = await Backend.DreamFile.Load(dreamFilePath);
            if (bytes == null || bytes.Length == 0)
                return;

            // The 2x2 size is only a starting size: LoadImage resizes the texture to the decoded
            // image. Passing true marks it non-readable, which drops its CPU-side copy.
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(bytes, true);
            cache[playerId] = texture;

            // The texture is cached even if the target was detached during the awaits. It is only
            // assigned while the element still has a parent.
            if (target.parent != null)
            {
                target.style.backgroundImage = new StyleBackground(texture);
            }
        }

        public static UniTaskVoid LoadCurrentUser(VisualElement target)
        {
            return Load(target, Singleton<PlayerManager>.Obj.CurrentPlayer.playerId);
        }
    }
}
