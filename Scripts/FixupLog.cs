using System.Collections.Generic;
using System.Linq;
using System.Text;
using PelnoRo;
using static PelnoRo.CoreServices;

/// <summary>
/// Captures fixup actions/warnings/errors encountered during game setup (character/object/base game validation).
/// Entries are collected into a list and can be appended as bullet points to a report.
/// </summary>
public static class FixupLog
{
    private static readonly DualLocal<List<string>> _entries = new();
    /// <summary>
    /// Each DualLocal scope keeps its own list, created on first use.
    /// </summary>
    private static List<string> entries => _entries.Value ?? (_entries.Value = new List<string>());

    public static void Clear() => entries.Clear();
    public static bool HasEntries => entries.Count > 0;

    /// <summary>
    /// Plain fixes only go into the report. Errors and warnings also go to the Logger.
    /// </summary>
    public static void Log(string message)
    {
        entries.Add(message);
    }

    public static void LogError(string message)
    {
        Logger.LogError($"[Fixup] {message}");
        entries.Add(message);
    }

    public static void LogWarning(string message)
    {
        Logger.LogWarning($"[Fixup] {message}");
        entries.Add(message);
    }

    public static void AppendChangeBullets(StringBuilder sb)
    {
        // An empty log adds nothing at all, not even the blank line before the heading.
        if (!entries.Any()) return;
        sb.AppendLine();
        sb.AppendLine($"Changes ({entries.Count}):");
        foreach (var e in entries)
            sb.AppendLine($"  - {e}");
    }
}
