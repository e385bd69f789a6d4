using UnityEngine;

/// <summary>
/// Provides typography utilities for normalizing font sizes across the game.
/// </summary>
public static class TypographySystem
{
    /// <summary>
    /// Applies typography normalization to all eligible UI elements in the scene.
    /// </summary>
    /// <param name="log">If true, logs detailed information about the normalization process.</param>
    public static void ApplyAll(bool log = false)
    {
        var toolkitReport = FontNormalizer.NormalizeAllToolkitDocuments(captureSkipReasons: log);
        var tmpReport = FontNormalizer.NormalizeTmpUnderKnownCanvases();

        if (log)
        {
            Debug.Log($"[Typography] TextElements normalized: {toolkitReport.ElementsNormalized}, UIDocuments skipped: {toolkitReport.DocumentsSkipped}, TextMeshProUGUI: {tmpReport.ComponentsNormalized}");
            if (toolkitReport.SkipReasons != null && toolkitReport.SkipReasons.Count > 0)
            {
                foreach (var line in toolkitReport.SkipReasons)
                {
                    Debug.Log($"[Typography] Skipped UIDocument: {line}");
                }
            }
        }
    }
}
