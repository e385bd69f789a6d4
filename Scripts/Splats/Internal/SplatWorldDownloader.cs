using System.IO;
using Cysharp.Threading.Tasks;
using PelnoRo;
using AILib.Splats;
using UnityEngine;

namespace Splats.Internal
{
    /// <summary>
    /// Downloads the visual assets of a 3DGS world into a folder: the pano preview, the thumbnail,
    /// the highest-resolution splat and the collider mesh. It also writes the raw info JSON and the
    /// caption, so the world can later be read offline.
    ///
    /// Files that already exist with content are not downloaded again.
    /// </summary>
    internal static class SplatWorldDownloader
    {
        public static async UniTask<string> DownloadAsync(SplatWorldInfo info)
        {
            var folder = await SplatWorldFolders.PrepareAsync(info, null);

            if (!string.IsNullOrEmpty(info.RawJson))
                File.WriteAllText(SplatWorldPaths.Info(folder), info.RawJson);
            if (!string.IsNullOrEmpty(info.Caption))
                File.WriteAllText(SplatWorldPaths.Prompt(folder), info.Caption);

            await DownloadIfMissing(info.PanoUrl, SplatWorldPaths.Pano(folder));
            await DownloadIfMissing(info.ThumbnailUrl, SplatWorldPaths.Thumbnail(folder));
            var (variant, url) = SplatClient.HighestSpzVariant(info);
            if (!string.IsNullOrEmpty(url))
                await DownloadIfMissing(url, SplatWorldPaths.Spz(folder, "_" + variant));
            await DownloadIfMissing(info.ColliderMeshUrl, SplatWorldPaths.Collider(folder));

            return folder;
        }

        /// <summary>
        /// True when the highest-resolution splat named by the stored info JSON exists on disk with
        /// content, or when the unsuffixed legacy splat file does.
        /// </summary>
        public static bool HasHighestRes(string folder)
        {
            var (want, _) = SplatClient.HighestSpzVariant(
                SplatResponseParser.ParseSavedFile(SplatWorldPaths.Info(folder)));
            if (string.IsNullOrEmpty(want)) return false;
            return HasNonEmpty(SplatWorldPaths.Spz(folder, "_" + want))
                || HasNonEmpty(SplatWorldPaths.Spz(folder)); // legacy unsuffixed file
        }

        // A failed download is only logged; it is not retried.
        private static async UniTask DownloadIfMissing(string url, string path)
        {
            if (string.IsNullOrEmpty(url)) return;
            if (HasNonEmpty(path)) return;
            var (ok, err) = await FileUtils.DownloadFileAsync(url, path);
            if (!ok) Debug.LogWarning($"[SplatSync] download failed ({System.IO.Path.GetFileName(path)}): {err}");
        }

        private static bool HasNonEmpty(string path) => File.Exists(path) && new FileInfo(path).Length > 0;
    }
}
