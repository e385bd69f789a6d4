using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// A trace of everything logged for one game, kept in a local file from generation through play, and uploaded for
/// diagnosis on failures, slow generations, completions or when the player reports a problem. Lines logged before
/// a game starts are buffered (from the first flow start) and open the game's trace.
/// </summary>
public static class GameTraceLog
{
    private const int MaxBufferedLines = 5000;

    private static readonly object gate = new object();
    private static readonly List<string> buffer = new List<string>();
    private static bool buffering;
    private static StreamWriter writer;
    private static string currentPath;
    private static string currentGameId;
    private static string currentTitle;

    private static string TraceFolder => Path.Combine(Application.persistentDataPath, "TraceLogs");

    /// <summary>
    /// Keeps lines logged while no game trace is open, so the start of a session is part of the first trace.
    /// </summary>
    public static void StartBuffering()
    {
        lock (gate)
        {
            buffering = true;
            buffer.Clear();
        }
    }

    /// <summary>
    /// Opens a new trace file for a game, closing any open one. Buffered lines are written first.
    /// </summary>
    public static void Start(string title, string gameId)
    {
        lock (gate)
        {
            CloseWriter();
            try
            {
                Directory.CreateDirectory(TraceFolder);
                currentGameId = gameId;
                currentTitle = title;
                currentPath = Path.Combine(TraceFolder, $"{FileSafe(gameId ?? "game")}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                writer = new StreamWriter(new FileStream(currentPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8) { AutoFlush = true };
                writer.WriteLine($"=== Game trace: {title} ({gameId}) started {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
                foreach (var line in buffer) writer.WriteLine(line);
            }
            catch (Exception)
            {
                writer = null;
            }
            buffer.Clear();
            buffering = false;
        }
    }

    /// <summary>
    /// Appends a line to the open trace, or to the buffer while buffering. Otherwise the line is dropped.
    /// </summary>
    public static void Write(string line)
    {
        if (line == null) return;
        lock (gate)
        {
            if (writer != null)
            {
                try { writer.WriteLine(line); }
                catch (Exception) { }
                return;
            }

            if (!buffering) return;
            if (buffer.Count >= MaxBufferedLines) buffer.RemoveAt(0);
            buffer.Add(line);
        }
    }

    /// <summary>
    /// Closes the open trace. The file stays on disk and remains the one uploaded until the next Start.
    /// </summary>
    public static void Stop()
    {
        lock (gate)
        {
            CloseWriter();
        }
    }

    /// <summary>
    /// Uploads the current (or last) game trace with the reason and description at its head.
    /// Returns false when there is no trace to upload; upload errors are thrown.
    /// </summary>
    public static async UniTask<bool> UploadAsync(string reason, string description)
    {
        byte[] bytes;
        string gameId;
        lock (gate)
        {
            gameId = currentGameId;
            string body = null;
            if (currentPath != null && File.Exists(currentPath))
            {
                writer?.Flush();
                using var stream = new FileStream(currentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                body = reader.ReadToEnd();
            }
            else if (buffer.Count > 0)
            {
                body = string.Join("\n", buffer);
            }

            if (body == null) return false;

            var header = new StringBuilder();
            header.AppendLine($"Reason: {reason}");
            header.AppendLine($"Description: {description}");
            header.AppendLine($"Game: {currentTitle} ({gameId})");
            header.AppendLine($"Uploaded: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
            header.AppendLine();
            bytes = Encoding.UTF8.GetBytes(header + body);
        }

        string blobPath = $"{(string.IsNullOrEmpty(gameId) ? "no-game" : gameId)}/Traces/{FileSafe(reason)}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt";
        await DreamFile.SaveDirectlyToBlob(bytes, blobPath);
        Debug.Log($"[GameTraceLog] Uploaded trace ({reason}) to {blobPath}");
        return true;
    }

    private static void CloseWriter()
    {
        if (writer == null) return;
        try
        {
            writer.WriteLine($"=== Trace stopped {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
            writer.Dispose();
        }
        catch (Exception) { }
        writer = null;
    }

    private static string FileSafe(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var c in name) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }
}
