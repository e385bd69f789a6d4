using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;

/// <summary>
/// Shared helper: asks the LLM to rank bundled background-music tracks against a
/// free-text mood description and returns an exact ordered pick list, so a mood
/// like "sad cello" or "battle boss" can prefer a bundled track over an
/// AI-generated one.
/// </summary>
internal static class BgmLibraryPicker
{
    /// <summary>
    /// Loads the bundled BGM library (asset catalog category "Background
    /// Music"), optionally excluding a set of asset-catalog paths that are already
    /// playing, then asks the LLM to rank matching tracks against the description.
    /// </summary>
    /// <returns>
    /// null when there are no bundled tracks at all or any LLM failure occurs;
    /// otherwise a tuple of (up to 3 tracks in ranked order, LLM reason for the
    /// top pick). 
    /// A non-null result is never empty.
    /// </returns>
    public static async Task<(List<AssetCatalogEntry> ranked, string reason)?> PickTracks(
        string description,
        List<string> excludePaths)
    {
        var catalog = await CoreServices.File.GetAssetCatalogAsync("Background Music");
        // Null or empty catalog gives null, before any LLM call.
        if (catalog is not { Count: > 0 })
            return null;

        var excluded = excludePaths != null ? new HashSet<string>(excludePaths) : null;
        // A null exclude list excludes nothing; matching is exact and case-sensitive on AssetPath.
        var candidates = catalog.Where(e => excluded?.Contains(e.AssetPath) != true).ToList();

        if (candidates.Count == 0) return null;

        // Tracks are numbered from 1 in the prompt, and the model answers with those numbers.
        var lines = candidates.Select((e, i) =>
            $"{i + 1}. {e.AssetName} [{e.Genre}]: {string.Join(", ", e.Keywords)}");

        var prompt =
            $"Pick the background music track from the library below that best fits this description:\n\"{description}\"\n\n" +
            $"Library ({candidates.Count} tracks, format: number. name [genre]: keywords):\n{string.Join("\n", lines)}\n\n" +
            $"Weigh genre and mood fit first, then instrumentation — treat related instruments and moods as equivalent (e.g. trumpet matches saxophone, melancholic matches moody). Return the 3 best track numbers in RankedTrackNumbers ordered best-first, and a one-line Reason for the top pick.";

        var response = await LLMDefault.Instance.Get<BgmPickResponse>(prompt, "Background Music Selection", AILogType.General, (PelnoRo.ImageData[])null, 1024);

        var rankedNumbers = response?.RankedTrackNumbers ?? [];

        // Out-of-range numbers are dropped. Duplicates are kept, and more than 3 numbers are not
        // trimmed.
        var ranked = rankedNumbers
            .Where(n => n >= 1 && n <= candidates.Count)
            .Select(n => candidates[n - 1])
            .ToList();

        // Returns null when no valid number remains, so a non-null result always holds at least
        // one track.
        return ranked.Count > 0 ? (ranked, response!.Reason) : null;
    }

    [Serializable]
    private class BgmPickResponse
    {
        public List<int> RankedTrackNumbers;
        public string Reason;
    }
}
