/*
 * Runs a fixed set of structured-output prompts against LLM clients and reports pass and fail
 * counts. The MonoBehaviour waits for AIManager, then passes its chosen models to the static
 * runner, or null for every LLMModel value. For each model the runner resolves a client through
 * ModelRegistry and AIManager and runs four groups of tests in turn through client.Get<T>.
 * TestAsync wraps each test, so a thrown exception becomes a failed result instead of ending the
 * run. Totals and per-model timings live in static fields that RunTests resets first and
 * LogFinalSummary reads last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Cysharp.Threading.Tasks;
using PelnoRo;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Integration tests for all LLM models used by the Companion system.
/// Tests structured output capabilities across all supported models.
/// </summary>
public class CompanionModelTests : MonoBehaviour
{
    /// <summary>
    /// These settings are read only when RunAllTests starts, so changing them mid-run does not
    /// affect that run.
    /// </summary>
    [Header("Test Configuration")]
    [Tooltip("Run tests automatically on Start")]
    public bool runOnStart = true;
    [Tooltip("Skip realtime models (they require WebSocket connection)")]
    public bool skipRealtimeModels = true;
    /// <summary>
    /// An empty list makes GetModelsToTest return null, which the runner reads as every LLMModel
    /// value.
    /// </summary>
    [Tooltip("Test only specific models (empty = test all)")]
    public List<LLMModel> modelsToTest = new();
    [Tooltip("Stop on first failure")]
    public bool stopOnFailure = false;

    void Start()
    {
        if (runOnStart)
        {
            // Forget starts the run without awaiting it, so Start returns at once and the tests
            // continue asynchronously.
            RunAllTests().Forget();
        }
    }

    [ContextMenu("Run All Companion Model Tests")]
    public void RunTestsFromMenu()
    {
        RunAllTests().Forget();
    }

    public async UniTask RunAllTests()
    {
        // Awaited first because RunTestsForModel resolves clients through AIManager.Obj.
        await AIManager.Init.WaitIfNotReady();
        var summary = new StringBuilder();

        await CompanionModelTestRunner.RunTests(
            summary,
            GetModelsToTest(),
            skipRealtimeModels,
            stopOnFailure);
        // The whole summary is logged once more as a single block, after the per-line logs written
        // during the run.
        Debug.Log($"<color=cyan>═══ FULL TEST SUMMARY ═══</color>\n{summary}");
    }

    private LLMModel[] GetModelsToTest()
    {
        if (modelsToTest.Count > 0)
        {
            return modelsToTest.ToArray();
        }
        // Returns null rather than an empty array because RunTests substitutes all models only on
        // null. An empty array would run no model at all.
        return null;
    }
}

public static class CompanionModelTestRunner
{
    /// <summary>
    /// Running totals across all models of one RunTests call. A model whose client cannot be
    /// resolved adds one to totalFailed without getting a per-model entry.
    /// </summary>
    private static int totalPassed = 0;
    private static int totalFailed = 0;

    public static async UniTask RunTests(StringBuilder summary, LLMModel[] specificModels = null, bool skipRealtime = true, bool stopOnFailure = false)
    {
        summary.AppendLine("╔══════════════════════════════════════════════════════╗");
        summary.AppendLine("║       Companion Model LLM Integration Tests          ║");
        summary.AppendLine("╚══════════════════════════════════════════════════════╝");
        Debug.Log("<color=cyan>╔══════════════════════════════════════════════════════╗\n║       Companion Model LLM Integration Tests          ║\n╚══════════════════════════════════════════════════════╝</color>");

        // Reset here because the fields are static and would otherwise keep counts from an earlier
        // run.
        totalPassed = 0;
        totalFailed = 0;
        modelResults.Clear();

        // Enum.GetValues yields members in order of their underlying values, so that is the test
        // order when no list is given.
        var modelsToTest = specificModels ?? Enum.GetValues(typeof(LLMModel)).Cast<LLMModel>().ToArray();

        foreach (var model in modelsToTest)
        {
            if (skipRealtime && model.IsRealtime())
            {
                summary.AppendLine($"\n⏭ Skipping {model.GetDisplayName()} (realtime)");
                Debug.Log($"<color=gray>⏭ Skipping {model.GetDisplayName()} (realtime)</color>");
                continue;
            }

            // Only the failed count steers the loop. The totals were already added inside
            // RunTestsForModel.
            var (passed, failed) = await RunTestsForModel(model, summary);

            // The loop stops only after a whole model has run, so every test of the failing model
            // is still reported and the final summary below is still written.
            if (stopOnFailure && failed > 0)
            {
                break;
            }
        }

        LogFinalSummary(summary);
    }

    private static async UniTask<(int passed, int failed)> RunTestsForModel(LLMModel model, StringBuilder summary)
    {
        var displayName = model.GetDisplayName();
        var stopwatch = Stopwatch.StartNew();
        int passed = 0;
        int failed = 0;

        summary.AppendLine($"\n▶ Testing {displayName}...");
        Debug.Log($"<color=yellow>▶ Testing {displayName}...</color>");

        // Reverse lookup that takes the first registry entry whose value is this model. When none
        // matches, FirstOrDefault gives a default pair whose Key is null, so no client is
        // resolved.
        var modelKey = ModelRegistry.LLMModels.FirstOrDefault(x => x.Value == model).Key;

        ILLM client = modelKey != null ? AIManager.Obj.ResolveLLMByName(modelKey) : null;

        // An unresolved client counts as one failure and returns (0, 1), which also triggers
        // stopOnFailure. No timing entry is stored, so this model is absent from the per-model
        // breakdown.
        if (client == null)
        {
            summary.AppendLine($"  ✗ Could not resolve LLM client for {displayName}");
            Debug.LogError($"<color=red>  ✗ Could not resolve LLM client for {displayName}</color>");
            totalFailed++;
            return (0, 1);
        }

        // The groups run one after another on the same client, and each request starts only after
        // the previous one has finished.
        try
        {
            // Run structured output tests
            var results = new List<(string name, bool success, string error)>();

            // Basic data types
            results.AddRange(await RunBasicQueryTests(client, displayName));

            // Structured output tests
            results.AddRange(await RunStructuredDataTests(client, displayName));

            // Complex nested tests
            results.AddRange(await RunComplexObjectTests(client, displayName));

            // Edge cases
            results.AddRange(await RunEdgeCaseTests(client, displayName));

            // Results are tallied only after all four groups return. A model that passes
            // everything gets 15 passes (4 + 4 + 3 + 4).
            foreach (var (name, success, error) in results)
            {
                if (success)
                {
                    passed++;
                    summary.AppendLine($"  ✓ {name}");
                    Debug.Log($"<color=green>  ✓ {name}</color>");
                }
                else
                {
                    failed++;
                    summary.AppendLine($"  ✗ {name}: {error}");
                    Debug.Log($"<color=red>  ✗ {name}: {error}</color>");
                }
            }
        }
        catch (Exception ex)
        {
            // Reached only for an exception that escapes a group method, because TestAsync already
            // catches exceptions inside individual tests. It counts as one failure, and results
            // gathered before the exception are not tallied.
            failed++;
            summary.AppendLine($"  ✗ Test suite crashed: {ex.Message}");
            Debug.LogError($"<color=red>  ✗ {displayName} test suite crashed: {ex.Message}</color>");
        }
        finally
        {
            // Runs after both success and a crash, so the conversation state left by these prompts
            // is reset before the method returns.
            client.ResetConversation();
        }

        stopwatch.Stop();
        // Keyed by display name. A model listed twice in modelsToTest keeps only its last timing
        // here, while the totals count both runs.
        modelResults[displayName] = (passed, failed, stopwatch.Elapsed);
        totalPassed += passed;
        totalFailed += failed;

        var modelColor = (failed == 0) ? "green" : "orange";
        var resultMsg = $"  {displayName}: {passed} passed, {failed} failed ({stopwatch.Elapsed.TotalSeconds:F2}s)";
        summary.AppendLine(resultMsg);
        Debug.Log($"<color={modelColor}>{resultMsg}</color>");

        return (passed, failed);
    }

    private static async UniTask<List<(string name, bool success, string error)>> RunBasicQueryTests(ILLM client, string modelName)
    {
        var results = new List<(string, bool, string)>();

        // Substring check, so both "4" and "The answer is 4." pass.
        results.Add(await TestAsync("SimpleString", async () =>
        {
            var result = await client.Get<string>("What is 2+2? Reply with just the number.", $"{modelName}:SimpleString");
            if (string.IsNullOrEmpty(result)) throw new Exception("Empty response");
            if (!result.Contains("4")) throw new Exception($"Expected '4', got '{result}'");
        }));

        results.Add(await TestAsync("IntegerResponse", async () =>
        {
            // The typed Get<T> returns an IntResponse, and its Value must be exactly 7.
            var result = await client.Get<IntResponse>("How many days are in a week? Return as integer.", $"{modelName}:IntResponse");
            if (result.Value != 7) throw new Exception($"Expected 7, got {result.Value}");
        }));

        results.Add(await TestAsync("BooleanResponse", async () =>
        {
            var result = await client.Get<BoolResponse>("Is the sky blue? Return true or false.", $"{modelName}:BoolResponse");
            // Only true passes, and the message shows the value received.
            if (!result.Value) throw new Exception($"Expected true, got {result.Value}");
        }));

        results.Add(await TestAsync("StringList", async () =>
        {
            var result = await client.Get<StringListResponse>("List 3 primary colors.", $"{modelName}:StringList");
            // Three or more items pass. A null list is reported as a count of 0.
            if (result.Items == null || result.Items.Count < 3)
                throw new Exception($"Expected 3+ items, got {result.Items?.Count ?? 0}");
        }));

        return results;
    }

    private static async UniTask<List<(string name, bool success, string error)>> RunStructuredDataTests(ILLM client, string modelName)
    {
        var results = new List<(string, bool, string)>();

        results.Add(await TestAsync("SimpleObject", async () =>
        {
            var result = await client.Get<PersonInfo>(
                "Create a fictional person named Alice who is 30 years old from Canada.",
                $"{modelName}:SimpleObject");
            // Only presence is checked: any non-empty name and any age above 0 pass, not
            // necessarily Alice and 30. Country is not checked.
            if (string.IsNullOrEmpty(result.Name)) throw new Exception("Name is empty");
            if (result.Age <= 0) throw new Exception($"Invalid age: {result.Age}");
        }));

        results.Add(await TestAsync("NestedObject", async () =>
        {
            var result = await client.Get<GameCharacter>(
                "Create a level 50 warrior named Thorin with 80 strength and 30 intelligence.",
                $"{modelName}:NestedObject");
            if (string.IsNullOrEmpty(result.Name)) throw new Exception("Name is empty");
            if (result.Stats == null) throw new Exception("Stats is null");
            // The prompt asks for 80, but any strength of 50 or more passes: 60 passes and 45
            // fails. Level, class and intelligence are not checked.
            if (result.Stats.Strength < 50) throw new Exception($"Expected high strength, got {result.Stats.Strength}");
        }));

        results.Add(await TestAsync("ObjectArray", async () =>
        {
            var result = await client.Get<InventoryResponse>(
                "Create an inventory with 3 items: sword, shield, potion.",
                $"{modelName}:ObjectArray");
            if (result.Items == null || result.Items.Count < 3)
                throw new Exception($"Expected 3+ items, got {result.Items?.Count ?? 0}");
        }));

        results.Add(await TestAsync("ConstrainedValues", async () =>
        {
            var result = await client.Get<StatusResponse>(
                "Set status to 'approved' and priority to 'high'.",
                $"{modelName}:ConstrainedValues");
            // Compared after ToLower, so "Approved" passes. A null Status makes the
            // null-conditional yield null, which differs from "approved" and fails.
            if (result.Status?.ToLower() != "approved")
                throw new Exception($"Expected 'approved', got '{result.Status}'");
            if (result.Priority?.ToLower() != "high")
                throw new Exception($"Expected 'high', got '{result.Priority}'");
        }));

        return results;
    }

    private static async UniTask<List<(string name, bool success, string error)>> RunComplexObjectTests(ILLM client, string modelName)
    {
        var results = new List<(string, bool, string)>();

        results.Add(await TestAsync("DeepNesting", async () =>
        {
            var result = await client.Get<GameWorld>(
                "Create a fantasy world called 'Eldoria' with one region 'Northern Wastes' containing a city 'Frosthold'.",
                $"{modelName}:DeepNesting");
            if (string.IsNullOrEmpty(result.Name)) throw new Exception("World name is empty");
            if (result.Regions == null || result.Regions.Count == 0) throw new Exception("No regions");
            // Only the first region's cities are checked, so any other regions may be empty.
            if (result.Regions[0].Cities == null || result.Regions[0].Cities.Count == 0)
                throw new Exception("No cities in region");
        }));

        results.Add(await TestAsync("MultipleArrays", async () =>
        {
            var result = await client.Get<PartyComposition>(
                "Create a party with 2 warriors and 2 mages, plus 3 items in inventory.",
                $"{modelName}:MultipleArrays");
            // Each list is checked against its own minimum in turn, and the first shortfall ends
            // the test with that message.
            if (result.Warriors == null || result.Warriors.Count < 2)
                throw new Exception($"Expected 2+ warriors, got {result.Warriors?.Count ?? 0}");
            if (result.Mages == null || result.Mages.Count < 2)
                throw new Exception($"Expected 2+ mages, got {result.Mages?.Count ?? 0}");
            if (result.Inventory == null || result.Inventory.Count < 3)
                throw new Exception($"Expected 3+ items, got {result.Inventory?.Count ?? 0}");
        }));

        results.Add(await TestAsync("NumericPrecision", async () =>
        {
            var result = await client.Get<CoordinateResponse>(
                "Return coordinates for New York City (approximately 40.7, -74.0).",
                $"{modelName}:NumericPrecision");
            // The bounds are inclusive: 40.7 and -74.0 pass, as would 41.0 and -75.0, while 41.2
            // fails.
            if (result.Latitude < 40 || result.Latitude > 41)
                throw new Exception($"Latitude out of range: {result.Latitude}");
            if (result.Longitude < -75 || result.Longitude > -73)
                throw new Exception($"Longitude out of range: {result.Longitude}");
        }));

        return results;
    }

    private static async UniTask<List<(string name, bool success, string error)>> RunEdgeCaseTests(ILLM client, string modelName)
    {
        var results = new List<(string, bool, string)>();

        results.Add(await TestAsync("MinimalResponse", async () =>
        {
            var result = await client.Get<MinimalObject>(
                "Create an object with name 'X'.",
                $"{modelName}:MinimalResponse");
            // Only a non-empty name is required, not the value X.
            if (string.IsNullOrEmpty(result.Name)) throw new Exception("Name is empty");
        }));

        results.Add(await TestAsync("LongText", async () =>
        {
            var result = await client.Get<StoryResponse>(
                "Write a 2-3 sentence story about a dragon.",
                $"{modelName}:LongText");
            if (string.IsNullOrEmpty(result.Story)) throw new Exception("Story is empty");
            // Length counts characters, so a 49-character story fails and a 50-character story
            // passes.
            if (result.Story.Length < 50) throw new Exception($"Story too short: {result.Story.Length} chars");
        }));

        results.Add(await TestAsync("SpecialCharacters", async () =>
        {
            var result = await client.Get<TextResponse>(
                "Return the text: Hello, World! How's it going? (with quotes)",
                $"{modelName}:SpecialCharacters");
            // Only non-empty text is required. The quotes and punctuation in the prompt are not
            // compared.
            if (string.IsNullOrEmpty(result.Text)) throw new Exception("Text is empty");
        }));

        results.Add(await TestAsync("ZeroValues", async () =>
        {
            var result = await client.Get<NumericResponse>(
                "Return a number with value 0.",
                $"{modelName}:ZeroValues");
            // Passes only when the integer Value is exactly 0.
            if (result.Value != 0) throw new Exception($"Expected 0, got {result.Value}");
        }));

        return results;
    }

    /// <summary>
    /// Turns one test into a result tuple. Success carries a null error, and any exception becomes
    /// a failure whose error is the exception message, so later tests still run.
    /// </summary>
    private static async UniTask<(string name, bool success, string error)> TestAsync(string name, Func<UniTask> test)
    {
        try
        {
            await test();
            return (name, true, null);
        }
        catch (Exception ex)
        {
            return (name, false, ex.Message);
        }
    }

    /// <summary>
    /// Per-model results for the current run, keyed by display name. RunTests clears it and
    /// LogFinalSummary reads it.
    /// </summary>
    private static readonly Dictionary<string, (int passed, int failed, TimeSpan time)> modelResults = new();

    private static void LogFinalSummary(StringBuilder summary)
    {
        summary.AppendLine("\n══════════════════════════════════════════════════════");
        var finalColor = totalFailed == 0 ? "green" : "red";
        var finalMsg = totalFailed == 0
            ? $"✓ ALL COMPANION MODEL TESTS PASSED ({totalPassed} total)"
            : $"✗ SOME TESTS FAILED ({totalPassed} passed, {totalFailed} failed)";
        summary.AppendLine(finalMsg);
        Debug.Log($"<color={finalColor}>{finalMsg}</color>");

        // Per-model timing breakdown
        summary.AppendLine("\n⏱ Per-Model Results:");
        Debug.Log("<color=cyan>⏱ Per-Model Results:</color>");
        var totalTime = TimeSpan.Zero;
        // Sorted by elapsed time in ascending order, so the fastest model is listed first.
        foreach (var kvp in modelResults.OrderBy(x => x.Value.time))
        {
            var status = kvp.Value.failed == 0 ? "✓" : "✗";
            // For 12 passed and 3 failed this prints "12/15 passed". A model whose suite crashed
            // has 0 and 1, so it prints "0/1 passed".
            var line = $"  {status} {kvp.Key}: {kvp.Value.passed}/{kvp.Value.passed + kvp.Value.failed} passed ({kvp.Value.time.TotalSeconds:F2}s)";
            summary.AppendLine(line);
            Debug.Log($"<color={(kvp.Value.failed == 0 ? "green" : "orange")}>{line}</color>");
            totalTime += kvp.Value.time;
        }
        // Sums the per-model times only, so skipped and unresolved models add nothing, and time
        // spent outside RunTestsForModel is not counted.
        var totalTimeMsg = $"  Total time: {totalTime.TotalSeconds:F2}s";
        summary.AppendLine(totalTimeMsg);
        Debug.Log($"<color=yellow>{totalTimeMsg}</color>");
        summary.AppendLine("══════════════════════════════════════════════════════");
    }
}

// Simple DTO for basic data type tests
public class IntResponse
{
    /// <summary>
    /// IntResponse and NumericResponse have the same shape, a single int Value. The runner uses
    /// them in IntegerResponse, which expects 7, and in ZeroValues, which expects 0.
    /// </summary>
    [System.ComponentModel.Description("Integer value")]
    public int Value { get; set; }
}

public class BoolResponse
{
    [System.ComponentModel.Description("Boolean value")]
    public bool Value { get; set; }
}

public class NumericResponse
{
    [System.ComponentModel.Description("Numeric value")]
    public int Value { get; set; }
}

public class TextResponse
{
    [System.ComponentModel.Description("Text content")]
    public string Text { get; set; }
}

/// <summary>
/// MinimalObject, StoryResponse and TextResponse each carry one string property that the edge-case
/// tests check for being non-empty. StoryResponse must also reach 50 characters.
/// </summary>
public class MinimalObject
{
    [System.ComponentModel.Description("Object name")]
    public string Name { get; set; }
}

public class StoryResponse
{
    [System.ComponentModel.Description("The story text")]
    public string Story { get; set; }
}

public class StringListResponse
{
    [System.ComponentModel.Description("List of strings")]
    public List<string> Items { get; set; }
}
