using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Splats.Internal;

/// <summary>
/// One submitted world generation, captured right away so the window can be
/// closed and reopened mid-generation without losing track of it.
/// </summary>
internal class SplatPendingGeneration
{
    public string OperationId;
    public string Prompt;
    public string Model;
    public DateTime StartedUtc;
    public bool UploadToLibrary;
    public string ImagePath;
    public List<string> Keywords;
    public string Description;
    // Set only when generation was started from a library asset card.
    public string LibraryGameId;
    // Populated once the finished world has been downloaded.
    public string DownloadedFolder;
}

/// <summary>
/// Stores pending generations as one JSON file each under the splat cache's
/// .pending folder.
/// </summary>
internal static class SplatPendingStore
{
    private static string Folder => Path.Combine(PathLocations.SplatCacheRoot, ".pending");
    private static string FileFor(string operationId) => Path.Combine(Folder, operationId + ".json");

    // Safety net so an operation that never reports back doesn't stay pending forever.
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);

    /// <summary>
    /// The file name is the OperationId, so adding the same id again replaces the earlier record
    /// instead of keeping two.
    /// </summary>
    public static void Add(SplatPendingGeneration record)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FileFor(record.OperationId), JsonConvert.SerializeObject(record, Formatting.Indented));
    }

    /// <summary>
    /// Removing an id that has no file does nothing.
    /// </summary>
    public static void Remove(string operationId)
    {
        var path = FileFor(operationId);
        if (File.Exists(path)) File.Delete(path);
    }

    public static IReadOnlyList<SplatPendingGeneration> LoadPending()
    {
        if (!Directory.Exists(Folder)) return Array.Empty<SplatPendingGeneration>();
        var list = new List<SplatPendingGeneration>();
        foreach (var path in Directory.EnumerateFiles(Folder, "*.json"))
        {
            var rec = TryRead(path);
            // Records are dropped if they fail to parse, lack an OperationId, or started more than
            // 12 hours ago. Their files are deleted here, so loading changes the disk.
            if (rec == null || string.IsNullOrEmpty(rec.OperationId) || DateTime.UtcNow - rec.StartedUtc > MaxAge)
            {
                File.Delete(path); // unreadable or expired — prune rather than carry forward forever
                continue;
            }
            list.Add(rec);
        }
        // Newest first, e.g. a job started 10:05 lists before one started 09:50.
        return list.OrderByDescending(r => r.StartedUtc).ToList();
    }

    private static SplatPendingGeneration TryRead(string path)
    {
        // Any read or parse error, including a file deleted while it is being listed, comes back
        // as null so the caller prunes it instead of failing the whole load.
        try { return JsonConvert.DeserializeObject<SplatPendingGeneration>(File.ReadAllText(path)); }
        catch { return null; }
    }
}
