/*
 * Lists the .glb files in one subfolder of the mesh cache root as MeshInfo records, one subfolder
 * per category. The random pickers rescan the folder on every call, and the character helpers use
 * the "Character" category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using AILib;
using PelnoRo;


namespace LanriNia
{
    /// <summary>
    /// Lists cached meshes by category.
    /// </summary>
    public static class CacheManager
    {
        private static readonly string CACHE_ROOT = PathLocations.MeshCacheRoot;

        public struct MeshInfo
        {
            public string Category;
            public string Name;
            public string FilePath;
        }

        public static List<MeshInfo> GetAvailableCharacters() => GetAvailableMeshes("Character");

        public static List<MeshInfo> GetAvailableMeshes(string category)
        {
            var infos = new List<MeshInfo>();
            // The folder name is the file-friendly form of the category, while MeshInfo.Category
            // keeps the raw name.
            var catDir = Path.Combine(CACHE_ROOT, FileUtils.FileFriendlyName(category));

            // A missing category folder yields an empty list.
            if (!Directory.Exists(catDir)) return infos;

            try
            {
                foreach (var file in Directory.GetFiles(catDir, "*.glb"))
                {
                    // Name is the file name without extension, so "Knight.glb" gives "Knight".
                    var filename = Path.GetFileNameWithoutExtension(file);
                    infos.Add(new MeshInfo
                    {
                        Category = category,
                        Name = filename,
                        FilePath = file,
                    });
                }
            }
            catch (Exception e)
            {
                // The error is logged and the scan is not retried.
                AIDebugLogger.Log($"Error scanning cached meshes in category '{category}': {e.Message}");
            }

            return infos;
        }

        public static MeshInfo? GetRandomMesh(string category)
        {
            var characters = GetAvailableMeshes(category);
            // Null rather than a default struct marks an empty or missing category.
            if (characters.Count == 0) return null;
            // The int overload excludes the upper bound, so a Count of 3 yields 0, 1 or 2.
            var idx = UnityEngine.Random.Range(0, characters.Count);
            return characters[idx];
        }

        public static MeshInfo? GetRandomCharacter() => GetRandomMesh("Character");
    }
}
