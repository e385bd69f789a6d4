using System.IO;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace UI.NewUI.Profile
{
    /// <summary>
    /// The signed-in player's profile picture, kept in memory once loaded so every screen shows the
    /// same texture without another download.
    /// </summary>
    public static class ProfilePictureCache
    {
        public static Texture2D Current { get; private set; }

        /// <summary>Blob path the current texture was loaded from; null after a local replace.</summary>
        public static string CurrentPath { get; private set; }

        /// <summary>Makes <paramref name="texture"/> the current picture (a new crop or pick).</summary>
        public static void Replace(Texture2D texture)
        {
            Current = texture;
            CurrentPath = null;
        }

        /// <summary>Loads the picture at <paramref name="blobPath"/> (local cache first, then the blob store).
        /// Current stays null when the file is missing or does not decode.</summary>
        public static async UniTask LoadFromBlobAsync(string blobPath)
        {
            if (string.IsNullOrEmpty(blobPath)) return;
            if (Current != null && CurrentPath == blobPath) return;

            var (data, _) = await DreamFile.Load(blobPath);
            if (data == null || data.Length == 0) return;

            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(data)) return;
            Current = texture;
            CurrentPath = blobPath;
        }

        /// <summary>
        /// Deletes earlier profile pictures cached beside <paramref name="keepPath"/> (same folder,
        /// profile_*.png), keeping that one file.
        /// </summary>
        public static void CleanOldProfileImages(string keepPath)
        {
            var folder = Path.GetDirectoryName(keepPath);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            var keep = Path.GetFullPath(keepPath);
            foreach (var file in Directory.GetFiles(folder, "profile_*.png"))
            {
                if (Path.GetFullPath(file) == keep) continue;
                try { File.Delete(file); }
                catch (IOException e) { Debug.LogWarning($"[ProfilePictureCache] Could not delete {file}: {e.Message}"); }
            }
        }
    }
}
