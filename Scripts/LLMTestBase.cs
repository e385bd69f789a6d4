/*
 * Shared helpers for the LLM test suites. RunTest wraps one test body: it can skip the body by
 * name filter or after an earlier failure, reports a normal return through Pass, and reports any
 * exception through Fail. Assert signals failure by throwing, which is how RunTest detects it.
 * Pass, Fail and LogSection each write to the caller's summary and to the Unity console.
 */
using System;
using System.Text;
using Cysharp.Threading.Tasks;

/// <summary>
///     Base utilities for LLM tests.
/// </summary>
public static class LLMTestBase
{
    /// <summary>
    /// These static counters are shared by every suite. Nothing here resets them, so they keep
    /// accumulating until a caller sets them.
    /// </summary>
    public static int TestsPassed { get; set; }
    public static int TestsFailed { get; set; }
    
    public static string TestNameFilter { get; set; }
    
    public static void Assert(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }
    
    public static void Pass(StringBuilder summary, string testName)
    {
        summary.AppendLine($"    ✓ {testName}");
        UnityEngine.Debug.Log($"<color=green>    ✓ {testName}</color>");
        TestsPassed++;
    }

    public static void Fail(StringBuilder summary, string testName, Exception ex)
    {
        summary.AppendLine($"    ✗ {testName}: {ex.Message}");
        UnityEngine.Debug.LogError($"<color=red>    ✗ {testName}: {ex.Message}</color>");
        TestsFailed++;
    }

    public static async UniTask RunTest(StringBuilder summary, string testName, Func<UniTask> test)
    {
        // With a null filter every test runs. Otherwise the test name must contain the filter,
        // ignoring case: "tool" keeps "RegisterTool_Basic" but skips "Nested". A skipped test is
        // counted as neither passed nor failed.
        if (TestNameFilter != null && !testName.Contains(TestNameFilter, StringComparison.OrdinalIgnoreCase))
            return;
        
        // TestsFailed also counts failures from earlier suites, so after any failure every later
        // RunTest call returns at once.
        if (LLMTestConfig.StopOnFirstFailure && TestsFailed > 0)
            return;
        
        try
        {
            await test();
            Pass(summary, testName);
        }
        catch (Exception ex)
        {
            Fail(summary, testName, ex);
        }
    }
    
    public static void LogSection(StringBuilder summary, string sectionName)
    {
        summary.AppendLine($"  [{sectionName}]");
        UnityEngine.Debug.Log($"<color=cyan>  [{sectionName}]</color>");
    }
}
