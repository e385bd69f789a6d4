/*
 * Runs one Background Music lookup from the inspector prompt. It turns the prompt into weighted
 * keywords, asks for the best asset in that category, and writes each step into ResultLog.
 * IsRunning keeps a second run from starting while one is in progress.
 */
using System;
using System.Linq;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;
using PelnoRo.Models;

/// <summary>
/// Keyword search flow for Background Music:
/// AssetLibraryProvider.BuildSearchKeywords → DreamFile.LoadAssetByKeywords(category Background Music).
/// Attach this to a GameObject in the dev scene and call RunTest.
/// </summary>
public class BgMusicAssetLibraryTest : MonoBehaviour
{
    private const string CATEGORY = "Background Music";

    [SerializeField, TextArea(2, 6)]
    private string prompt = "soothing ambient background music for a peaceful exploration game";

    public string ResultLog { get; private set; } = "";
    public bool IsRunning { get; private set; }

    public void RunTest()
    {
        // Forget starts the UniTask without awaiting it, so RunTest returns at once and progress
        // is visible only through IsRunning and ResultLog.
        RunTestAsync().Forget();
    }

    private async UniTaskVoid RunTestAsync()
    {
        if (IsRunning)
        {
            ResultLog = "Test already running.";
            return;
        }

        IsRunning = true;
        ResultLog = "Running Background Music asset library test...";

        try
        {
            // Only the prompt is supplied here; the other four arguments are null.
            var (keywords, keywordWeights) = AssetLibraryProvider.BuildSearchKeywords(
                null,
                prompt,
                null,
                null,
                null);

            // The count covers every keyword, but only the first 20 are listed.
            ResultLog += $"\nKeywords ({keywords.Count}): [{string.Join(", ", keywords.Take(20))}]";

            // A limit of 1 asks for the top match only, which is why only results[0] is reported
            // below.
            var results = await DreamFile.LoadAssetByKeywords(
                keywords,
                CATEGORY,
                1,
                null,
                null,
                null,
                keywordWeights);

            if (results == null || results.Count == 0)
            {
                ResultLog += "\nNo match found (or server returned empty).";
                return;
            }

            var top = results[0];
            ResultLog += $"\n\nMatch: {top.AssetPath}";
            ResultLog += $"\nName: {top.AssetName}";
            ResultLog += $"\nScore: {top.Score}  Matched: {top.MatchedKeywords?.Count ?? 0}  TotalCandidates: {top.TotalCandidates}";
            if (top.MatchedKeywords != null && top.MatchedKeywords.Count > 0)
            {
                ResultLog += $"\nMatched keywords: [{string.Join(", ", top.MatchedKeywords)}]";
            }
        }
        catch (Exception ex)
        {
            ResultLog += $"\nError: {ex.Message}";
        }
        finally
        {
            // This finally block also runs on the early return for no results and after a caught
            // exception, so the flag is always released.
            IsRunning = false;
        }
    }
}
