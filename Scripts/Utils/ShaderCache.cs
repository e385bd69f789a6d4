using System.Collections.Generic;
using UnityEngine;

namespace Utils
{
    /// <summary>
    /// Lookup cache for all shaders shipped in Resources/Shaders. Shader.Find only resolves
    /// shaders already referenced by a loaded asset, so it fails for ones that are compiled
    /// in but not currently used. Load the full list once and cache by name.
    /// </summary>
    public static class ShaderCache
    {
        private static Dictionary<string, Shader> cache;
        private static void EnsureLoaded()
        {
            // Loaded once, on first use. Shaders added to Resources/Shaders afterwards are not
            // picked up.
            if (cache != null) return;
            cache = new Dictionary<string, Shader>();
            foreach (var shader in Resources.LoadAll<Shader>("Shaders"))
            {
                // When two shaders share a name, the one loaded last wins.
                cache[shader.name] = shader;
            }
        }

        public static Shader Find(string name)
        {
            EnsureLoaded();
            if (cache.TryGetValue(name, out var shader))
            {
                return shader;
            }
            // Names not in Resources/Shaders still fall back to Shader.Find.
            return Shader.Find(name);
        }
    }
}
