/*
 * Exercises the Window keyword search in two ways. One call lists the top-scored rows with their
 * tier, scores and matched or unmatched keywords. The other makes repeated single-result calls and
 * counts how many distinct asset paths come back. Both build keywords from the description, room
 * category and asset name fields, and both require generation-validated assets. The public entry
 * points start UniTask wrappers that check and set IsRunning and then call the Internal methods,
 * which do the work and catch their own exceptions, so each wrapper's finally always clears the
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;
using PelnoRo.Models;

/// <summary>
/// Keyword search path for Window:
/// AssetLibraryProvider.BuildSearchKeywords → DreamFile.LoadAssetByKeywords(category Window).
/// Attach to a GameObject in a dev scene, then call RunTopMatchesTest / RunRepeatSinglePickTest.
/// </summary>
public class WindowAssetLibraryTest : MonoBehaviour
{
    private const string CATEGORY = "Window";

    [SerializeField, TextArea(2, 6)]
    private string description = "large two-pane wooden window with white frame, colonial style";

    [Tooltip("Object / room category passed into keyword build (e.g. bedroom, kitchen).")]
    [SerializeField]
    private string category = "bedroom";

    [Tooltip("Visual name used for name-similarity scoring (e.g. WindowTwoPaneColonial).")]
    [SerializeField]
    private string assetName = "Window";

    [Tooltip("How many top-scored results to request in one call (server returns sorted list).")]
    [SerializeField]
    private int topMatchLimit = 8;

    [Tooltip("Run the same search N times with limit=1 to spot random tie-breaking / non-determinism.")]
    [SerializeField]
    private int repeatSinglePickRuns = 6;

    public string ResultLog { get; private set; } = "";
    public bool IsRunning { get; private set; }

    public void RunTopMatchesTest()
    {
        RunTopMatchesAsync().Forget();
    }

    public void RunRepeatSinglePickTest()
    {
        RunRepeatSinglePickAsync().Forget();
    }

    public void RunBothTests()
    {
        RunBothAsync().Forget();
    }

    /// <summary>
    /// Calls the Internal methods directly instead of the other wrappers, because those would find
    /// IsRunning already true and stop with the already-running message.
    /// </summary>
    private async UniTaskVoid RunBothAsync()
    {
        if (IsRunning)
        {
            ResultLog = "Test already running.";
            return;
        }

        IsRunning = true;
        ResultLog = "Running Window tests (top matches + repeat picks)...";

        try
        {
            // RunTopMatchesInternal catches its own errors, so a failure here is logged and the
            // repeat test below still runs.
            await RunTopMatchesInternal();
            ResultLog += "\n\n--- Repeat single-pick ---\n";
            // The header is skipped because the top-matches step has already written the keyword
            // list.
            await RunRepeatSinglePickInternal(includeKeywordHeader: false);
        }
        finally
        {
            IsRunning = false;
        }
    }

    private async UniTaskVoid RunTopMatchesAsync()
    {
        if (IsRunning)
        {
            ResultLog = "Test already running.";
            return;
        }

        IsRunning = true;
        ResultLog = "Running Window top-matches test...";

        try
        {
            await RunTopMatchesInternal();
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Builds keywords and makes one search for up to topMatchLimit rows, then logs each row that
    /// has a path.
    /// </summary>
    private async UniTask RunTopMatchesInternal()
    {
        try
        {
            var (keywords, keywordWeights) = AssetLibraryProvider.BuildSearchKeywords(
                null,
                description,
                category,
                null,
                assetName);

            // Plain assignment here replaces the starting message, including the one RunBothAsync
            // wrote.
            ResultLog = $"Keywords ({keywords.Count}): [{string.Join(", ", keywords.Take(25))}]";
            ResultLog += $"\nRequest RequireGenerationValidated: true";

            var results = await DreamFile.LoadAssetByKeywords(
                keywords,
                CATEGORY,
                Mathf.Max(1, topMatchLimit),
                null,
                null,
                string.IsNullOrWhiteSpace(assetName) ? null : assetName,
                keywordWeights,
                requireGenerationValidated: true);

            if (results == null || results.Count == 0)
            {
                ResultLog += "\nNo match found (or server returned empty).";
                return;
            }

            // TotalCandidates is read from the first row only.
            ResultLog += $"\n\nReturned {results.Count} row(s). TotalCandidates on first row: {results[0].TotalCandidates}";

            for (var i = 0; i < results.Count; i++)
            {
                var r = results[i];
                // Rows without a path are skipped, but the numbering keeps the list index, so a
                // skipped second row shows as #1 followed by #3.
                if (string.IsNullOrEmpty(r.AssetPath)) continue;

                ResultLog += $"\n\n--- #{i + 1} ---";
                ResultLog += $"\nPath: {r.AssetPath}";
                ResultLog += $"\nName: {r.AssetName}";
                ResultLog += $"\nTier: {r.MatchTier} | Score: {r.Score:F3} | WeightedScore: {r.WeightedScore:F3} | MatchCount: {r.MatchCount}";
                ResultLog += $"\nAsset generationIsValidated (from API): {r.GenerationIsValidated} (false often means field missing in DB, or API build predates this property)";
                if (r.MatchedKeywords != null && r.MatchedKeywords.Count > 0)
                {
                    ResultLog += $"\nMatched keywords: [{string.Join(", ", r.MatchedKeywords)}]";
                }
                if (r.UnmatchedKeywords != null && r.UnmatchedKeywords.Count > 0)
                {
                    ResultLog += $"\nUnmatched keywords: [{string.Join(", ", r.UnmatchedKeywords)}]";
                }
            }
        }
        catch (Exception ex)
        {
            ResultLog += $"\nError: {ex.Message}";
        }
    }

    private async UniTaskVoid RunRepeatSinglePickAsync()
    {
        if (IsRunning)
        {
            ResultLog = "Test already running.";
            return;
        }

        IsRunning = true;
        ResultLog = "Running Window repeat single-pick test...";

        try
        {
            await RunRepeatSinglePickInternal(includeKeywordHeader: true);
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Rebuilds the keywords on every call instead of reusing those from the top-matches step;
    /// includeKeywordHeader only controls whether they are logged.
    /// </summary>
    private async UniTask RunRepeatSinglePickInternal(bool includeKeywordHeader = true)
    {
        try
        {
            var (keywords, keywordWeights) = AssetLibraryProvider.BuildSearchKeywords(
                null,
                description,
                category,
                null,
                assetName);

            if (includeKeywordHeader)
            {
                ResultLog += $"\nKeywords ({keywords.Count}): [{string.Join(", ", keywords.Take(25))}]";
                ResultLog += $"\nRequest RequireGenerationValidated: true";
            }

            var paths = new List<string>();

            // Clamped like the limit, so a value of 0 or less still performs one search.
            for (var run = 0; run < Mathf.Max(1, repeatSinglePickRuns); run++)
            {
                var results = await DreamFile.LoadAssetByKeywords(
                    keywords,
                    CATEGORY,
                    1,
                    null,
                    null,
                    string.IsNullOrWhiteSpace(assetName) ? null : assetName,
                    keywordWeights,
                    requireGenerationValidated: true);

                // A missing result or path still adds a placeholder, so failed runs count toward
                // the total and toward the distinct paths.
                if (results == null || results.Count == 0 || string.IsNullOrEmpty(results[0].AssetPath))
                {
                    ResultLog += $"\nRun {run + 1}: (no path)";
                    paths.Add("(none)");
                    continue;
                }

                var r = results[0];
                paths.Add(r.AssetPath);
                ResultLog += $"\nRun {run + 1}: {r.AssetPath} | tier={r.MatchTier} score={r.Score:F3} wScore={r.WeightedScore:F3} candidates={r.TotalCandidates} genValidated={r.GenerationIsValidated}";
            }

            // For example, six runs that return the same path five times and no path once give 2 /
            // 6, which triggers the note below.
            var distinct = paths.Distinct().Count();
            ResultLog += $"\n\nDistinct paths across runs: {distinct} / {paths.Count}";
            if (distinct > 1)
            {
                ResultLog += "\n(>1 distinct — likely tied scores shuffled with Random on server, or Random tier.)";
            }
        }
        catch (Exception ex)
        {
            ResultLog += $"\nError: {ex.Message}";
        }
    }
}
