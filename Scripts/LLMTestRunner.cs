/*
 * Runs each configured test suite against each configured LLM client and writes progress both to a
 * StringBuilder summary and to the Unity console. RunTests copies the name filter, waits for
 * AIManager to be ready, resets its static totals and then tests the clients one after another.
 * For each client, RunTestsForClient zeroes the static pass and fail counters in LLMTestBase and
 * sends each suite to its Run method through RunTestSuite. It then stores the counts and elapsed
 * time in clientResults and adds them to the totals. Because those counters are static, clients
 * must never be tested in parallel. LogFinalSummary reports the overall outcome and a per-client
 * breakdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Cysharp.Threading.Tasks;
using PelnoRo;
using Debug = UnityEngine.Debug;

/// <summary>
/// Test suites that can be run.
/// </summary>
public enum LLMTestSuite
{
    /// <summary>
    /// Each value maps to one suite's Run call in RunTestSuite.
    /// </summary>
    Core,
    Threads,
    Validation,
    AIVerbs,
    Extensions,
    ToolCalling,
    Concurrent
}

/// <summary>
/// Orchestrates the running of all LLM tests.
/// Uses configuration from LLMTestConfig.
/// </summary>
public static class LLMTestRunner
{
    /// <summary>
    /// These running totals span all clients and are zeroed at the start of each RunTests call.
    /// </summary>
    static int totalPassed = 0;
    static int totalFailed = 0;
    /// <summary>
    /// The dictionary is keyed by client name. A client listed twice keeps only its last run here,
    /// while the totals add up both runs.
    /// </summary>
    static readonly Dictionary<string, (int passed, int failed, TimeSpan elapsed)> clientResults = new();

    public static async UniTask RunTests(StringBuilder summary)
    {
        // Set up test filter
        LLMTestBase.TestNameFilter = LLMTestConfig.TestNameFilter;
        
        summary.AppendLine("╔══════════════════════════════════════════════════════╗");
        summary.AppendLine("║         Unified LLM Integration Tests                ║");
        summary.AppendLine("╚══════════════════════════════════════════════════════╝");
        Debug.Log("<color=cyan>╔══════════════════════════════════════════════════════╗\n" +
                  "║         Unified LLM Integration Tests                ║\n" +
                  "╚══════════════════════════════════════════════════════╝</color>");

        summary.AppendLine($"\nClients: {string.Join(", ", LLMTestConfig.ClientsToTest)}");
        summary.AppendLine($"Suites: {string.Join(", ", LLMTestConfig.SuitesToRun)}");
        // The filter line is written only for a non-null filter; an empty string still prints.
        if (LLMTestConfig.TestNameFilter != null)
            summary.AppendLine($"Filter: \"{LLMTestConfig.TestNameFilter}\"");
        
        Debug.Log($"<color=gray>Clients: {string.Join(", ", LLMTestConfig.ClientsToTest)}</color>");
        Debug.Log($"<color=gray>Suites: {string.Join(", ", LLMTestConfig.SuitesToRun)}</color>");

        // Clients are fetched from AIManager.Obj only after Init reports ready.
        await AIManager.Init.WaitIfNotReady();

        // This reset keeps a second RunTests call in the same session from adding to the earlier
        // counts.
        totalPassed = 0;
        totalFailed = 0;
        clientResults.Clear();

        foreach (var clientType in LLMTestConfig.ClientsToTest)
        {
            var client = AIManager.Obj.GetClientForTesting(clientType);
            var clientName = clientType.ToString();
            
            var result = await RunTestsForClient(clientName, client, summary);
            
            // Breaking here skips all later clients, and they get no entry in clientResults or the
            // final breakdown.
            if (LLMTestConfig.StopOnFirstFailure && result.failed > 0)
            {
                summary.AppendLine($"\n⚠ Stopping early due to failures in {clientName}");
                Debug.Log($"<color=orange>⚠ Stopping early due to failures in {clientName}</color>");
                break;
            }
        }

        LogFinalSummary(summary);
    }

    static async UniTask<(int passed, int failed)> RunTestsForClient(
        string name, ILLM client, StringBuilder summary)
    {
        // The counters are static and shared by every suite, so they are zeroed here to give
        // counts for this client only.
        LLMTestBase.TestsPassed = 0;
        LLMTestBase.TestsFailed = 0;
        var stopwatch = Stopwatch.StartNew();

        summary.AppendLine($"\n▶ Testing {name}...");
        Debug.Log($"<color=yellow>▶ Testing {name}...</color>");

        try
        {
            // Suites run in the order of SuitesToRun, not in the order of the switch cases.
            foreach (var suite in LLMTestConfig.SuitesToRun)
            {
                await RunTestSuite(suite, name, client, summary);
                
                // This loop checks for failure only between suites, so it never cuts off a suite
                // that has already started.
                if (LLMTestConfig.StopOnFirstFailure && LLMTestBase.TestsFailed > 0)
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception that escapes a suite counts as one extra failure and ends the remaining
            // suites for this client. The results are still recorded below, and a nonzero failure
            // count then lets RunTests stop on the next check.
            summary.AppendLine($"  ✗ {name} test suite crashed: {ex.Message}");
            Debug.LogError($"<color=red>✗ {name} test suite crashed: {ex.Message}</color>");
            LLMTestBase.TestsFailed++;
        }

        stopwatch.Stop();
        // The stored time covers every suite this client ran, including a run that ended in a
        // crash.
        clientResults[name] = (LLMTestBase.TestsPassed, LLMTestBase.TestsFailed, stopwatch.Elapsed);

        var color = LLMTestBase.TestsFailed == 0 ? "green" : "orange";
        // F2 rounds to two decimals, so 12.3456 seconds prints as 12.35s.
        var resultMsg = $"  {name}: {LLMTestBase.TestsPassed} passed, {LLMTestBase.TestsFailed} failed ({stopwatch.Elapsed.TotalSeconds:F2}s)";
        
        summary.AppendLine(resultMsg);
        Debug.Log($"<color={color}>{resultMsg}</color>");

        totalPassed += LLMTestBase.TestsPassed;
        totalFailed += LLMTestBase.TestsFailed;
        
        // ResetConversation runs after the counts are taken, on both the normal path and the crash
        // path.
        client.ResetConversation();
        // RunTests uses the failed count from this result to decide whether to stop early.
        return (LLMTestBase.TestsPassed, LLMTestBase.TestsFailed);
    }

    static async UniTask RunTestSuite(LLMTestSuite suite, string clientName, ILLM client, StringBuilder summary)
    {
        // There is no default branch, so a suite value without a case runs nothing and reports
        // nothing.
        switch (suite)
        {
            case LLMTestSuite.Core:
                await LLMCoreTests.Run(clientName, client, summary);
                break;
            case LLMTestSuite.Threads:
                await LLMThreadTests.Run(clientName, client, summary);
                break;
            case LLMTestSuite.Validation:
                await LLMValidationTests.Run(clientName, client, summary);
                break;
            case LLMTestSuite.AIVerbs:
                await LLMAIVerbTests.Run(clientName, client, summary);
                break;
            case LLMTestSuite.Extensions:
                await LLMExtensionTests.Run(clientName, client, summary);
                break;
            case LLMTestSuite.Concurrent:
                await LLMConcurrentTests.Run(clientName, client, summary);
                break;
            case LLMTestSuite.ToolCalling:
                await LLMToolCallingTests.Run(clientName, client, summary);
                break;
        }
    }

    static void LogFinalSummary(StringBuilder summary)
    {
        summary.AppendLine($"\n══════════════════════════════════════════════════════");
        
        // The overall status fails if any client had a failure, including a suite that crashed.
        var overallColor = totalFailed == 0 ? "green" : "red";
        var overallMsg = totalFailed == 0
            ? $"✓ ALL LLM TESTS PASSED ({totalPassed} total)"
            : $"✗ SOME TESTS FAILED ({totalPassed} passed, {totalFailed} failed)";
        
        summary.AppendLine(overallMsg);
        Debug.Log($"<color={overallColor}>{overallMsg}</color>");

        // Per-client breakdown
        summary.AppendLine($"\n⏱ Per-Client Results:");
        Debug.Log($"<color=cyan>⏱ Per-Client Results:</color>");
        
        TimeSpan totalTime = TimeSpan.Zero;
        // Each KeyValuePair is split into the name and the tuple, and entries are sorted by
        // elapsed time so the fastest client comes first.
        foreach (var (clientName, (passed, failed, elapsed)) in clientResults.OrderBy(x => x.Value.elapsed))
        {
            var status = failed == 0 ? "✓" : "✗";
            // For 4 passed and 1 failed, this prints "4/5 passed".
            var time = $"  {status} {clientName}: {passed}/{passed + failed} passed ({elapsed.TotalSeconds:F2}s)";
            summary.AppendLine(time);
            Debug.Log($"<color={(failed == 0 ? "green" : "orange")}>{time}</color>");
            // The total sums only the per-client times, so the wait for AIManager and the summary
            // writing are left out.
            totalTime += elapsed;
        }

        var totalMsg = $"  Total time: {totalTime.TotalSeconds:F2}s";
        summary.AppendLine(totalMsg);
        Debug.Log($"<color=yellow>{totalMsg}</color>");
        
        summary.AppendLine($"══════════════════════════════════════════════════════");
    }
}
