using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using static PelnoRo.CoreServices;
using File = System.IO.File;

/// <summary>
/// Shared engine for per-game AI prompt/response logging. Captures entries in
/// memory during a generation run and writes one file per type (Log_{type}.txt)
/// under the PathLocations.GenerationCacheRoot folder.
///
/// Start() clears prior files and opens capture, Log() buffers each entry while
/// a run is active, Flush() writes a type to disk on demand, and Finish() flushes
/// every type and uploads each file to the game's blob folder
/// (*{gameId}/{type}GenLog.txt*). A buffer is written when it crosses the
/// threshold, on demand, at Finish, or immediately for StoryError entries.
///
/// Entries logged while no run is active are dropped.
/// </summary>
public static class AILogFiles
{
    static readonly object bufferLock = new object();

    static readonly Dictionary<AILogType, StringBuilder> buffers =
        new Dictionary<AILogType, StringBuilder>();

    static bool active;
    static string root;

    const int FlushThresholdBytes = 16 * 1024;

    // Types that are never captured or uploaded.
    static readonly AILogType[] SkippedTypes = new[] { AILogType.General, AILogType.Test };

    // Banner wrapped around entries logged as StoryError.
    const string ErrorBanner =
        "************************************************************";

    static string FilePathForType(AILogType logType)
        => Path.Combine(root, $"Log_{logType}.txt");

    // Begins a generation run: resolves the log root, clears any files from the
    // previous run, and opens capture.
    public static void Start()
    {
        root = PathLocations.GenerationCacheRoot;
        Directory.CreateDirectory(root);
        lock (bufferLock)
        {
            // Entries buffered from an unfinished earlier run are discarded with its files.
            buffers.Clear();
        }
        foreach (string path in Directory.GetFiles(root, "Log_*.txt"))
        {
            File.Delete(path);
        }
        active = true;
    }

    // Captures one AI log entry while a generation run is active.
    public static void Log(string message, AILogType logType)
    {
        if (!active || string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        if (SkippedTypes.Contains(logType))
        {
            return;
        }

        // StoryError entries go to the Story file, wrapped in the error
        // banner, and are flushed to disk immediately.
        bool error = logType == AILogType.StoryError;
        if (error)
        {
            // Map to Story before the buffer lookup, so StoryError never gets its own buffer or
            // file and Finish can skip it.
            logType = AILogType.Story;
        }
        string entry = error
            ? $"{ErrorBanner}\n{message}\n{ErrorBanner}\n\n"
            : $"{message}\n\n";

        lock (bufferLock)
        {
            if (!buffers.TryGetValue(logType, out StringBuilder buffer))
            {
                buffers[logType] = buffer = new StringBuilder();
            }
            buffer.Append(entry);

            // Length counts chars, not bytes, so the threshold is about 16K characters; an error
            // entry forces a write so it reaches disk even if Finish never runs.
            if (error || buffer.Length >= FlushThresholdBytes)
            {
                FlushLocked(logType);
            }
        }
    }

    // Writes the buffered entries for one log type to disk. No-op (and no
    // empty file) when nothing has been logged for that type this run.
    public static void Flush(AILogType logType)
    {
        lock (bufferLock)
        {
            FlushLocked(logType);
        }
    }

    public static void FlushAll()
    {
        lock (bufferLock)
        {
            // Keys are copied because FlushLocked runs inside the loop; the snapshot keeps the
            // iteration independent of the dictionary.
            foreach (AILogType logType in buffers.Keys.ToList())
            {
                FlushLocked(logType);
            }
        }
    }

    /// <summary>
    /// Caller must hold bufferLock.
    /// </summary>
    static void FlushLocked(AILogType logType)
    {
        if (!buffers.TryGetValue(logType, out StringBuilder buffer) || buffer.Length == 0)
        {
            return;
        }
        // Appends rather than overwrites, since a type may be flushed several times per run;
        // Start() deletes old files so each run begins empty.
        File.AppendAllText(FilePathForType(logType), buffer.ToString());
        // Clearing after the write keeps a later flush from appending the same entries twice.
        buffer.Clear();
    }

    // Ends a generation run: flushes every type and uploads each on-disk file
    // into the game's blob folder (*{gameId}/{type}GenLog.txt*).
    public static void Finish(string gameId)
    {
        if (!active)
        {
            return;
        }
        // Cleared before flushing so entries logged from now on are dropped, and a second Finish
        // returns at once.
        active = false;

        FlushAll();

        // Without a game id the logs stay on disk only; nothing is uploaded.
        if (!TextUtils.IsSet(gameId))
        {
            return;
        }

        foreach (AILogType logType in Enum.GetValues(typeof(AILogType)))
        {
            if (SkippedTypes.Contains(logType) || logType == AILogType.StoryError)
            {
                continue;
            }

            string filePath = FilePathForType(logType);
            // Types with no entries this run have no file, because empty buffers are never
            // written.
            if (!File.Exists(filePath))
            {
                continue;
            }

            string logName = $"{gameId}/{logType}GenLog.txt";
            Backend.DreamFile.SaveDirectlyToBlob(File.ReadAllBytes(filePath), logName);
        }

        Logger.Log($"<color=cyan>[AILogFiles] Per-type logs saved to {root}</color>");
    }
}
