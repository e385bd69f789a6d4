/*
 * Deletes a splat. If allowed, it first removes the matching asset from the backend library, then
 * it removes local files. Library errors are logged and swallowed so the disk delete still runs,
 * but disk errors propagate to the caller. A .spz directly in the splat cache root loses only
 * itself, its sidecar and its .semantics.json. A .spz in any other folder has that whole folder
 * deleted recursively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Splats.Internal
{
    internal static class SplatDeleter
    {
        public static async UniTask DeleteAsync(string spzPath, bool canUseLibrary)
        {
            if (canUseLibrary)
            {
                try
                {
                    await DeleteFromLibraryAsync(spzPath);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[SplatDelete] library delete failed: " + ex.Message);
                }
            }
            DeleteFromDisk(spzPath);
        }

        private static async UniTask DeleteFromLibraryAsync(string spzPath)
        {
            // The asset is matched by file name without extension, compared case-insensitively
            // with assetName.
            string name = Path.GetFileNameWithoutExtension(spzPath);
            // Only assets returned by this one search of up to 500 are checked. If the match isn't
            // among them, nothing is deleted from the library.
            var search = new AssetLibrarySearch
            {
                mediaCategory = "Splats",
                take = 500,
                sortBy = "createdAt",
                sortAsc = false
            };
            var page = await BackendUtils.PostAsync<AssetLibraryPage>("assets/search", search);
            // A null page or asset list gives a null item. When several names match, the first one
            // in the returned order is used.
            var item = page?.assets?.FirstOrDefault(a => string.Equals(a.assetName, name, StringComparison.OrdinalIgnoreCase));
            if (item == null) return;

            var req = new AssetBatchDeleteRequest
            {
                operation = "delete",
                assets = new List<AssetBatchId> { new AssetBatchId { id = item.id, gameId = item.gameId } }
            };
            await BackendUtils.PostAsync<object>("assets/batch-update", req);
        }

        private static void DeleteFromDisk(string spzPath)
        {
            string folder = Path.GetDirectoryName(spzPath);

            if (IsCacheRoot(folder))
            {
                string[] siblings =
                {
                    spzPath,
                    SplatCalibration.SidecarPath(spzPath),
                    Path.ChangeExtension(spzPath, ".semantics.json")
                };
                foreach (var path in siblings)
                {
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            else
            {
                // Recursive: every file and subfolder beside the .spz goes with it.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        private static bool IsCacheRoot(string folder)
        {
            // Both paths are made absolute and lose trailing separators, so "cache/" and "cache"
            // compare equal. The comparison is ordinal and case-sensitive.
            string root = Path.GetFullPath(PathLocations.SplatCacheRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string target = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return target == root;
        }
    }

    internal class AssetBatchDeleteRequest
    {
        public string operation { get; set; }
        public List<AssetBatchId> assets { get; set; }
    }

    internal class AssetBatchId
    {
        public string id { get; set; }
        public string gameId { get; set; }
    }
}
