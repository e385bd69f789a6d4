/*
 * Decides, before a 3D object is generated, whether generation should go ahead. When the flags
 * allow it, a cache hit is tried first. If that misses, a config switch can stop the request.
 * Otherwise a cost confirmation from the UI gives the final answer. Each exit returns a pair:
 * `true` with a null result means generate, and `false` comes with either the cache hit or a
 * failed result for the caller to use.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PelnoRo;

namespace AILib
{
    public static class GenerationHelper
    {
        /// <summary>
        /// Tries cache and/or asks the user to confirm before any 3D object generation.
        /// </summary>
        /// <returns>(shouldGenerate, cacheResult) - if cacheResult is set, the caller is meant to check it</returns>
        public static async Task<(bool shouldGenerate, ModelGenerationResult cacheResult)> PerformPreGenerationChecks(
            string category, string name, GenerationFlags flags, string serviceName = null, 
            string costDescription = "40 cents", Action<float, string> setProgress = null)
        {
            if (flags.HasFlag(GenerationFlags.AllowCache))
            {
                setProgress?.Invoke(0.5f, "Trying to load from cache...");
                // The last argument is true only when the category is exactly "Character", a
                // case-sensitive ordinal comparison.
                var cached = await MeshCacheManager.TryGetCache(category, name, flags, category == "Character");
                if (cached.Success)
                {
                    return (false, cached);
                }
            }

            // This is reached only when caching is off or missed, so with this setting on the
            // request ends as a failure and nothing is generated.
            if (GameConfig.Obj.UseSimilarCachedAssets)
            {
                CoreServices.Logger.Log($"[GenerationHelper] Skipping mesh generation (UseSimilarCachedAssets enabled, no cache found): {category}/{name}");
                return (false, ModelGenerationResult.Failed());
            }

            // An unset cost description skips the confirmation prompt and goes straight to
            // generation.
            if (!costDescription.IsSet())
            {
                return (true, null);
            }

            // When no UI service exists, confirmation counts as given, so generation proceeds
            // without asking.
            bool confirm = CoreServices.UI == null || await CoreServices.UI.ConfirmAsync($"Generate 3D Object '{name}'?\nCost: {costDescription}.", serviceName);
            if (!confirm)
            {
                return (false, ModelGenerationResult.Failed());
            }

            return (true, null);
        }
    }
}
