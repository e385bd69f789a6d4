/// <summary>
/// Configuration for which LLM implementations to test.
/// </summary>
public static class LLMTestConfig
{
    /// <summary>
    /// All LLM clients to test. Add/remove as needed.
    /// </summary>
    public static readonly LLMClient[] ClientsToTest = new[]
    {
        LLMClient.OpenAIRest,
    };

    /// <summary>
    /// Which test suites to run. Comment out to skip tests.
    /// </summary>
    public static readonly LLMTestSuite[] SuitesToRun = new[]
    {
        LLMTestSuite.Core,
        LLMTestSuite.Threads,
        LLMTestSuite.Validation,
        LLMTestSuite.AIVerbs,
        LLMTestSuite.Extensions,
        LLMTestSuite.ToolCalling,
        LLMTestSuite.Concurrent,
    };

    /// <summary>
    /// Stop testing a client if any test fails.
    /// </summary>
    public static bool StopOnFirstFailure = true;

    /// <summary>
    /// Only run tests matching this filter (null = run all). Example: "Consistency" or "AIVerb"
    /// </summary>
    public static string TestNameFilter = null;
}
