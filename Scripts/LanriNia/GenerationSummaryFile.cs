using System.IO;
using System.Security.Cryptography;

namespace LanriNia;

/// <summary>
/// Central path + synchronized write helper for the per-game generation summary
/// (<c>LastGameGenSummary.txt</c> in the generation cache root). Consolidates
/// the Directory/File/lock boilerplate so productions can just compute strings.
/// </summary>
static class GenerationSummaryFile
{
    const string FileName = "LastGameGenSummary.txt";
    /// <summary>
    /// One lock for reset, append and read, so threads in this process never interleave writes or
    /// read a half-written file.
    /// </summary>
    static readonly object fileLock = new object();

    public static string FilePath => Path.Combine(PathLocations.GenerationCacheRoot, FileName);

    /// <summary>Overwrite the file with <paramref name="header"/>.</summary>
    public static void Reset(string header)
    {
        lock (fileLock)
        {
            // Recreates the cache folder so writing still works after it was deleted.
            Directory.CreateDirectory(PathLocations.GenerationCacheRoot);
            File.WriteAllText(FilePath, header);
        }
    }

    public static void Append(string text)
    {
        lock (fileLock)
        {
            // Append creates the file when missing, so appending before any Reset still works.
            Directory.CreateDirectory(PathLocations.GenerationCacheRoot);
            File.AppendAllText(FilePath, text);
        }
    }

    /// <summary>Raw bytes of the summary file. Null if the file isn't there.</summary>
    public static byte[] ReadBytes()
    {
        lock (fileLock)
        {
            // Null, not an empty array, signals that no summary exists yet.
            return File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
        }
    }
}
