using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PelnoRo
{
    /// <summary>
    /// Static file-level helpers: path validation, filename normalization,
    /// media-type mapping, asset-path conversion and disk I/O helpers.
    /// </summary>
    public static class FileUtils
    {
        #region Writing

        public static async Task WriteAllBytesAsync(string path, byte[]? bytes)
        {
            // A null or empty payload writes nothing and leaves any existing file in place.
            if (bytes == null || bytes.Length == 0)
                return;

            // A bare filename has no directory part, so no directory is created for it.
            EnsureDirectoryExists(path);
            await File.WriteAllBytesAsync(path, bytes);
        }

        #endregion

        #region Filename / Path Validation

        public static string FileFriendlyName(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return "unnamed";
            // Keep letters, numbers, dashes, underscores, and dots
            var safe = Regex.Replace(input, @"[^\w\-.]", "_");
            // Runs of underscores collapse, so "a  / b" becomes "a_b".
            safe = Regex.Replace(safe, @"[_\s]+", "_");
            // Leading dots are removed, so the result is never a hidden file or a relative-path
            // segment.
            safe = safe.Trim('_', ' ', '.');
            // The name is capped at 100 characters, then trimmed again so the cut does not leave a
            // trailing separator.
            if (safe.Length > 100)
                safe = safe.Substring(0, 100).TrimEnd('_', ' ', '.');
            // Input made only of symbols ends up empty after trimming and becomes "unnamed".
            return string.IsNullOrEmpty(safe) ? "unnamed" : safe;
        }

        public static bool ValidateRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                CoreServices.Logger.LogError("Path cannot be null or empty");
                return false;
            }

            if (Path.IsPathRooted(path))
            {
                CoreServices.Logger.LogError($"Path must be relative, not absolute. Got: '{path}'");
                return false;
            }

            // Only forward slashes are allowed, so stored paths look the same on every platform.
            if (path.Contains("\\"))
            {
                CoreServices.Logger.LogError($"Path must use forward slashes (/), not backslashes (\\). Got: '{path}'");
                return false;
            }

            // This checks characters only; ".." segments are not rejected here.
            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                CoreServices.Logger.LogError($"Path contains invalid characters. Got: '{path}'");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether the supplied <paramref name="pathOrId"/> represents a <em>file path</em>
        /// rather than just a bare asset identifier.  A value is considered to be a file path when:
        /// <list type="bullet">
        ///   <item><description>It contains a directory separator (<c>/</c> or <c>\\</c>), or</description></item>
        ///   <item><description>It ends with one of the supplied <paramref name="extensions"/> (case-insensitive).</description></item>
        /// </list>
        /// This allows service classes to treat both raw IDs and fully-qualified paths interchangeably
        /// without having to inspect string content themselves.
        /// </summary>
        /// <param name="pathOrId">The candidate path or identifier string.</param>
        /// <param name="extensions">File extensions to consider (e.g. <c>".webm"</c>, <c>".vtt"</c>). If empty, only a separator counts.</param>
        public static bool CheckIsFilePath(string? pathOrId, params string[] extensions)
        {
            if (string.IsNullOrEmpty(pathOrId))
                return false;

            // Directory separators indicate a path
            if (pathOrId.IndexOf(Path.DirectorySeparatorChar) != -1 ||
                pathOrId.IndexOf(Path.AltDirectorySeparatorChar) != -1)
                return true;

            // Check provided extensions
            if (extensions == null || extensions.Length == 0)
                return false;

            foreach (var ext in extensions)
            {
                // This is a plain suffix match, so an extension given without its dot also matches
                // bare IDs ending in the same letters.
                if (pathOrId.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Writes a byte array to a file path, creating any missing directories first.
        /// </summary>
        public static void WriteAllBytesWithDirectory(string path, byte[] bytes)
        {
            EnsureDirectoryExists(path);
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Ensures that the parent directory of <paramref name="filePath"/> exists, creating it if necessary.
        /// No-ops when the path has no directory component (e.g. a bare filename).
        /// </summary>
        public static void EnsureDirectoryExists(string filePath)
        {
            string? directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Writes a text string to a file path, creating any missing directories first.
        /// </summary>
        public static void WriteAllTextWithDirectory(string path, string contents)
        {
            EnsureDirectoryExists(path);
            File.WriteAllText(path, contents);
        }

        /// <summary>
        /// Returns <c>true</c> if <paramref name="filePaths"/> is non-empty and every entry points to an existing file.
        /// Returns <c>false</c> as soon as any path is null, empty, or missing from disk.
        /// </summary>
        public static bool AllFilesExist(List<string> filePaths)
        {
            if (filePaths == null || filePaths.Count == 0)
                return false;
            foreach (var path in filePaths)
            {
                // Stops at the first bad entry.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Guess a MIME / media type from a file extension.
        /// </summary>
        public static string GuessMediaType(string path)
        {
            // Extensions are lowercased, so ".PNG" maps the same as ".png".
            var ext = Path.GetExtension(path)?.ToLowerInvariant();
            return ext switch
            {
                ".fbx" => "model/fbx",
                ".glb" => "model/gltf-binary",
                ".gltf" => "model/gltf+json",
                ".obj" => "model/obj",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".mp3" => "audio/mpeg",
                ".wav" => "audio/wav",
                ".mp4" => "video/mp4",
                _ => "application/octet-stream"
            };
        }

        #endregion

        #region Download

        /// <summary>
        /// Download a file from a URL to a specific filepath.<br/>
        /// Returns a <c>(success, errorMessage)</c> tuple.
        /// </summary>
        public static async Task<(bool success, string? error)> DownloadFileAsync(string url, string savePath, string? authorizationHeader = null)
        {
            var dir = Path.GetDirectoryName(savePath);
            // The folder is created before the request, so a failed download can still leave an
            // empty directory behind.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            try
            {
                var headers = authorizationHeader != null
                    ? new Dictionary<string, string> { ["Authorization"] = authorizationHeader }
                    : null;
                // Surrounding whitespace in the URL is trimmed before the request is made.
                var data = await CoreServices.Http.GetBytesAsync(url.Trim(), headers: headers);
                File.WriteAllBytes(savePath, data);
                return (true, null);
            }
            catch (Exception ex)
            {
                // Every failure, whether network or disk, comes back as a message instead of an
                // exception.
                return (false, $"Download failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies <paramref name="sourcePath"/> into <paramref name="destinationPath"/> under the backend cache root,
        /// overwriting any existing file. Returns the copy's path relative to the cache root (forward slashes),
        /// or <c>null</c> if the source is missing or no destination was given.
        /// </summary>
        public static string? CopyFileToGameStorage(string sourcePath, string destinationPath)
        {
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                return null;

            if (string.IsNullOrEmpty(destinationPath))
                return null;

            // destinationPath is a folder under the cache root, and the source keeps its own file
            // name.
            var destinationDir = Path.Combine(PathLocations.BackendCacheRoot, destinationPath);
            if (!Directory.Exists(destinationDir))
                Directory.CreateDirectory(destinationDir);

            var fileName = Path.GetFileName(sourcePath);
            var destinationFile = Path.Combine(destinationDir, fileName);
            File.Copy(sourcePath, destinationFile, true);
            // The result uses forward slashes whatever the platform.
            return Path.GetRelativePath(PathLocations.BackendCacheRoot, destinationFile).Replace("\\", "/");
        }

        /// <summary>
        /// Returns <paramref name="baseFileName"/> if the path built by <paramref name="filePath"/> does not exist yet;
        /// otherwise the first free <c>{path}_{n}</c>.
        /// </summary>
        public static string GetUniqueFilename(string baseFileName, Func<string, string> filePath)
        {
            var candidate = filePath(baseFileName);
            if (!File.Exists(candidate))
                return baseFileName;

            var index = 1;
            do
            {
                // The suffix goes after the whole built path, extension included, and that full
                // path is returned rather than a bare name.
                candidate = $"{filePath(baseFileName)}_{index}";
                index++;
            } while (File.Exists(candidate));

            return candidate;
        }

        /// <summary>
        /// Returns <paramref name="baseFilename"/> if it is free in <paramref name="directory"/>;
        /// otherwise the first free <c>{name}_{n}{extension}</c>.
        /// </summary>
        public static string GetUniqueFilename(string directory, string baseFilename)
        {
            // Only the returned name is checked; the file is not reserved, so two callers can pick
            // the same name.
            var fullPath = Path.Combine(directory, baseFilename);
            if (!File.Exists(fullPath))
                return baseFilename;

            var nameWithoutExt = Path.GetFileNameWithoutExtension(baseFilename);
            var extension = Path.GetExtension(baseFilename);
            var index = 1;
            string newFilename;
            do
            {
                // The counter goes before the extension, so "a.png" becomes "a_1.png", then
                // "a_2.png".
                newFilename = $"{nameWithoutExt}_{index}{extension}";
                fullPath = Path.Combine(directory, newFilename);
                index++;
            } while (File.Exists(fullPath));

            return newFilename;
        }

        /// <summary>
        /// Tries to deserialize a JSON file. Returns <c>false</c> when the file is missing,
        /// cannot be parsed, or deserializes to <c>null</c>.
        /// </summary>
        public static bool TryLoadJson<T>(string path, out T result)
        {
            result = default!;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return false;

            try
            {
                var json = File.ReadAllText(path);
                result = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json)!;
                // A literal "null" in the file parses without error but still returns false.
                return result != null;
            }
            catch (Exception ex)
            {
                // Read or parse errors are logged as warnings and reported through the false
                // return, not thrown.
                CoreServices.Logger.LogWarning($"Failed to load JSON from {path}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Moves any existing file at <paramref name="filePath"/> to a numbered backup
        /// (<c>name_old1.ext</c>, <c>name_old2.ext</c>, …) so the next write starts clean.
        /// Returns the new path, or <c>null</c> if no existing file was found.
        /// </summary>
        public static string? RenameExistingToOld(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            var directory = Path.GetDirectoryName(filePath)!;
            var nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);
            var index = 1;
            string newPath;
            do
            {
                // Picks the first index that is free, so older backups are never overwritten.
                newPath = Path.Combine(directory, $"{nameWithoutExt}_old{index}{extension}");
                index++;
            } while (File.Exists(newPath));

            File.Move(filePath, newPath);
            return newPath;
        }

        /// <summary>
        /// Like <see cref="WriteAllTextWithDirectory"/> but renames any existing file to an
        /// <c>_old</c> backup before writing, preserving the previous version.
        /// </summary>
        public static void WriteTextWithRenameOld(string path, string contents)
        {
            // The backup happens first, so the old text is kept even if the write that follows
            // fails.
            RenameExistingToOld(path);
            WriteAllTextWithDirectory(path, contents);
        }

        #endregion

        #region File IO

        /// <summary>
        /// Serializes an object to a JSON file on disk, creating any missing directories
        /// and pretty-printing the output with <see cref="Newtonsoft.Json.Formatting.Indented"/>.
        /// </summary>
        public static void SaveJson<T>(string path, T obj)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Uses Newtonsoft's default settings, not the server-safe ones used for switchboard
            // JSON.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Saves a sequence of images —
        /// each as <c>{baseFilename}_{index}{extension}</c> in <paramref name="folderPath"/>.
        /// </summary>
        public static void SaveImagesAsFiles(IEnumerable<byte[]> images, string folderPath, string baseFilename, string extension = ".jpg")
        {
            var imageList = images.ToList();
            // Indices start at 0, so two images become name_0.jpg and name_1.jpg.
            for (int i = 0; i < imageList.Count; i++)
            {
                var filename = $"{baseFilename}_{i}{extension}";
                var path = Path.Combine(folderPath, filename);
                WriteAllBytesWithDirectory(path, imageList[i]);
            }
        }

        /// <summary>
        /// Collapses underscores, dashes and whitespace into single spaces, trims and lowercases.
        /// </summary>
        public static string NormalizeForComparison(string? input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            // For example, "Big_Red-Car " becomes "big red car".
            return Regex.Replace(input, @"[_\-\s]+", " ").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Converts a local path under the generation cache root into a forward-slash blob path.
        /// </summary>
        public static string GetBlobPathFromLocalPath(string localPath)
        {
            // A path outside the cache root comes back as "../" segments.
            return Path.GetRelativePath(PathLocations.GenerationCacheRoot, localPath).Replace('\\', '/');
        }

        /// <summary>
        /// Resolves an asset path against the generation cache root; rooted paths are returned unchanged.
        /// </summary>
        public static string? GetLocalPathFromAssetPath(this string? assetPath)
        {
            if (string.IsNullOrEmpty(assetPath))
                return null;

            if (Path.IsPathRooted(assetPath))
                return assetPath;

            return Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
        }

        /// <summary>
        /// Converts a rooted local path to an asset path; relative or empty paths are returned unchanged.
        /// </summary>
        public static string? ToAssetPath(this string? path)
        {
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path))
                return path;

            return GetBlobPathFromLocalPath(path);
        }

        public static bool AssetExistsLocally(string? assetPath)
        {
            if (string.IsNullOrEmpty(assetPath))
                return false;

            // A rooted asset path is checked as it stands, with no root applied.
            return File.Exists(GetLocalPathFromAssetPath(assetPath));
        }

        /// <summary>
        /// Reads a file, retrying on <see cref="IOException"/> with exponential back-off
        /// (50 ms, 100 ms, …) up to <paramref name="maxRetries"/> times.
        /// </summary>
        public static byte[] ReadAllBytesRetry(string path, int maxRetries = 5)
        {
            // The loop ends only by returning or by an exception that escapes; non-IO errors are
            // never retried.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return File.ReadAllBytes(path);
                }
                catch (IOException) when (attempt < maxRetries)
                {
                    // Waits 50, 100, 200, 400 and 800 ms with the default of 5 retries; the sixth
                    // failure is thrown.
                    Thread.Sleep(50 * (1 << attempt));
                }
            }
        }

        public static byte[]? ReadFile(string? path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            return File.ReadAllBytes(path);
        }

        public static async Task<byte[]?> ReadFileAsync(string? path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            // The file-exists check happens before the read, so a file removed in between still
            // throws.
            return await Task.Run(() => File.ReadAllBytes(path));
        }

        #endregion
    }
}
