/*
 * Runs the SFX generator from inspector context-menu actions in Play Mode and reports hits,
 * misses, timing and clip format to the console. Each menu entry first checks for Play Mode and a
 * live generator, then starts a fire-and-forget UniTask. The task is either a single search that
 * plays its clip, a sequential ten-query batch, or five repeats of one query that count distinct
 * results. The single search also stores its outcome in serialized last-run fields so it can be
 * read in the inspector.
 */
using Cysharp.Threading.Tasks;
using PelnoRo;
using UnityEngine;

/// <summary>
/// Editor tester for the SFX library. Exercises AISwitchboard.SfxGenerator.GenerateSoundEffect
/// with various search descriptions and plays the results.
///
/// Usage: Attach to any GameObject in a scene, set testDescription, then right-click
/// the component → "1. Search SFX Library (Single)" in the inspector context menu.
/// </summary>
public class SfxLibraryTester : MonoBehaviour
{
    [Header("Test Input")]
    [Tooltip("Description of the sound effect to search for, e.g. 'sword clash', 'rain on roof'")]
    public string testDescription = "door creaking open slowly";

    [Tooltip("Duration hint in seconds (used by the generation path, not search)")]
    public int durationSeconds = 5;

    [Header("Last Run Results (read-only)")]
    [SerializeField] private string lastSearchDescription;
    [SerializeField] private string lastResultPath;
    [SerializeField] private float lastClipDurationSeconds;
    [SerializeField] private float lastSearchTimeSeconds;
    [SerializeField] private string lastAudioFormat;

    // ─── context menu actions ──────────────────────────────────────────

    [ContextMenu("1. Search SFX Library (Single)")]
    private void SearchSingle()
    {
        if (!ValidateSwitchboard()) return;
        // Forget detaches the task, so the menu handler returns at once and the results show up
        // later in the console.
        SearchSfxAsync(testDescription).Forget();
    }

    [ContextMenu("2. Search Multiple SFX (10 Diverse Categories)")]
    private void SearchBatch()
    {
        if (!ValidateSwitchboard()) return;
        RunBatch().Forget();
    }

    [ContextMenu("3. Variation Test (Same SFX, Multiple Results)")]
    private void VariationTest()
    {
        if (!ValidateSwitchboard()) return;
        RunVariationTest().Forget();
    }

    // ─── core search ───────────────────────────────────────────────────

    private async UniTaskVoid SearchSfxAsync(string description)
    {
        Log($"Searching for: \"{description}\"");
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var (audioData, rawBytes) = await AISwitchboard.Obj.SfxGenerator.GenerateSoundEffect(
            description,
            duration: durationSeconds);

        // The measured time covers only the awaited generator call.
        var elapsed = (float)sw.Elapsed.TotalSeconds;
        lastSearchTimeSeconds = elapsed;
        lastSearchDescription = description;

        if (audioData == null)
        {
            // A miss overwrites every last-run field so that values from an earlier hit are not
            // left showing.
            lastResultPath = "(no match)";
            lastClipDurationSeconds = 0;
            lastAudioFormat = "";
            Log($"<color=red>MISS</color> -- no SFX found for \"{description}\" ({elapsed:F1}s)");
            return;
        }

        // This clip is kept alive, unlike in the batch and variation tests, because it is handed
        // to the audio system for playback.
        var clip = audioData.ToAudioClip();
        lastClipDurationSeconds = clip.length;
        lastAudioFormat = $"{clip.frequency}Hz, {clip.channels}ch";

        Log($"<color=green>HIT</color> -- \"{description}\" -> {clip.length:F1}s clip ({lastAudioFormat}), took {elapsed:F1}s");

        // Play via the project's audio system
        AudioManager.Obj.Sources.PlaySoundEffect(clip, loop: false).Forget();
        Log($"Playing clip...");
    }

    // ─── batch test ────────────────────────────────────────────────────

    private async UniTaskVoid RunBatch()
    {
        string[] categories = new[]
        {
            "footstep walk gravel",
            "explosion earthy grounded",
            "metal clang hit",
            "water splash drip",
            "glass shatter break",
            "wood crack snap",
            "wind gust howl",
            "bell chime ring",
            "car engine vehicle",
            "frog animal creature"
        };

        int hits = 0;
        int total = categories.Length;

        Log($"<color=cyan>Starting 10-category diversity test</color>");
        // Queries run one after another, each awaited before the next starts, so the batch takes
        // roughly the sum of the per-query times.
        foreach (var desc in categories)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var (audioData, _) = await AISwitchboard.Obj.SfxGenerator.GenerateSoundEffect(
                desc, duration: durationSeconds);
            var t = sw.Elapsed.TotalSeconds;

            if (audioData != null)
            {
                hits++;
                var clip = audioData.ToAudioClip();
                Log($"  <color=green>HIT</color> \"{desc}\" -> {clip.length:F1}s ({t:F1}s)");
                // Each clip is only measured, so it is destroyed at once rather than letting ten
                // audio clips pile up.
                Object.Destroy(clip);
            }
            else
            {
                Log($"  <color=red>MISS</color> \"{desc}\" ({t:F1}s)");
            }
        }

        Log($"<color=cyan>Diversity test complete: {hits}/{total} hits</color>");
    }

    /// <summary>
    /// Runs the same description multiple times to verify we get different assets
    /// and that deduplication (UsedAssetPaths) is working.
    /// </summary>
    private async UniTaskVoid RunVariationTest()
    {
        string desc = "footstep walk";
        const int repeats = 5;

        Log($"<color=cyan>Variation test: searching \"{desc}\" {repeats} times (expecting {repeats} different results)</color>");
        var paths = new System.Collections.Generic.List<string>();
        int hits = 0;

        for (int i = 0; i < repeats; i++)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var (audioData, _) = await AISwitchboard.Obj.SfxGenerator.GenerateSoundEffect(
                desc, duration: durationSeconds);
            var t = sw.Elapsed.TotalSeconds;

            if (audioData != null)
            {
                hits++;
                var clip = audioData.ToAudioClip();
                var info = $"{clip.length:F1}s, {clip.frequency}Hz";
                Log($"  <color=green>HIT #{i + 1}</color> -> {info} ({t:F1}s)");
                // The clip name is the only identity used to tell results apart, so two hits with
                // the same name count as one asset.
                paths.Add(clip.name);
                Object.Destroy(clip);
            }
            else
            {
                Log($"  <color=red>MISS #{i + 1}</color> ({t:F1}s) -- library may be exhausted for this query");
                // Every miss adds the same placeholder, so two or more misses already make the set
                // smaller than the list.
                paths.Add("(miss)");
            }
        }

        // Example: three hits with distinct names plus two misses give five entries but four
        // unique values, so allUnique is false and the warning below is logged even though no
        // asset repeated.
        var unique = new System.Collections.Generic.HashSet<string>(paths).Count;
        var allUnique = unique == paths.Count;
        var color = allUnique ? "green" : "yellow";
        Log($"<color=cyan>Variation test complete: {hits}/{repeats} hits, <color={color}>{unique} unique</color> assets returned</color>");
        if (!allUnique)
        {
            Log("<color=yellow>WARNING: Some assets were duplicated -- check UsedAssetPaths deduplication</color>");
        }
    }

    // ─── helpers ───────────────────────────────────────────────────────

    private bool ValidateSwitchboard()
    {
        // Both checks run before any task starts, so a failed check logs an error and the menu
        // action does nothing.
        if (!Application.isPlaying)
        {
            Debug.LogError("[SfxTester] Must be in Play Mode");
            return false;
        }
        // The null-conditional catches a missing switchboard instance as well as a missing
        // generator.
        if (AISwitchboard.Obj?.SfxGenerator == null)
        {
            Debug.LogError("[SfxTester] AISwitchboard.SfxGenerator is null -- is the switchboard initialized?");
            return false;
        }
        return true;
    }

    private static void Log(string msg)
    {
        // The colored prefix relies on Unity console rich text, and the message itself may carry
        // further color tags.
        Debug.Log($"<color=#FF9900>[SfxTester]</color> {msg}");
    }
}
