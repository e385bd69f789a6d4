/*
 * Runs a fixed series of live LLM requests and checks that each typed result comes back with its
 * required fields set. RunTests first awaits Initialize, which waits for AIManager, takes its LLM
 * client and installs the mock game state. It then awaits each test in turn and restores the game
 * state in a finally block. Every test catches its own exceptions and records the outcome in the
 * shared static counters, so one failure doesn't stop the rest. Prompts embed the base class's
 * valid-name lists so the model is steered toward names present in the mock game.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Cysharp.Threading.Tasks;
using PelnoRo;
using AILib;

public static class AIVerbTestsRest
{
    /// <summary>
    /// Counters are static and shared by every test; RunTests resets them to zero at the start of
    /// each run.
    /// </summary>
    private static int testsPassed = 0;
    private static int testsFailed = 0;
    /// <summary>
    /// Assigned by Initialize and used by every test; it is null until initialization succeeds.
    /// </summary>
    private static ILLM client;

    /// <summary>
    /// Declared async void, so callers cannot await it; the outcome is visible only in the log.
    /// </summary>
    public static async void RunTests()
    {
        AIVerbTestsBase.LogTestHeader("AIVerb REST Client Validation Tests");
        testsPassed = 0;
        testsFailed = 0;

        // An initialization failure returns before the try block, so Cleanup is skipped. That is
        // consistent because the mock state is installed only after the client check passes.
        if (!await Initialize()) return;

        try
        {
            // Tests are awaited one after another, so requests never overlap and counter updates
            // stay in order.
            await TestExamineVerb_ValidTarget_PassesValidation();
            await TestExamineVerb_InvalidTarget_TriggersRetry();
            await TestTalkToVerb_MissingFields_TriggersRetry();
            await TestNestedVerbInContainer_ValidatesVerb();
            await TestListOfSteps_ValidatesNestedVerbs();
            await TestUseOnVerb_InvalidRefs_TriggersRetry();
        }
        finally
        {
            Cleanup();
        }

        // Logged after the finally block; it runs once all tests have caught their own failures.
        AIVerbTestsBase.LogTestResults(testsPassed, testsFailed);
    }

    private static async UniTask<bool> Initialize()
    {
        UnityEngine.Debug.Log("\n<color=yellow>--- Initializing REST Client ---</color>");

        // Waits for AIManager to be ready before reading Obj.LLM.
        await AIManager.Init.WaitIfNotReady();
        client = AIManager.Obj.LLM;
        if (client == null)
        {
            UnityEngine.Debug.LogError("<color=red>AIManager.Obj.LLM is null</color>");
            return false;
        }
        UnityEngine.Debug.Log("<color=green>âœ“ REST client ready</color>");

        // Runs only once a client exists, so a failed run never leaves CurrentGame replaced.
        AIVerbTestsBase.SetupMockGameState();
        UnityEngine.Debug.Log("<color=green>âœ“ Mock game state ready</color>");

        return true;
    }

    private static void Cleanup()
    {
        AIVerbTestsBase.RestoreMockGameState();
        UnityEngine.Debug.Log("<color=yellow>REST tests cleanup complete</color>");
    }

    // ==================== SINGLE VERB TESTS ====================

    private static async UniTask TestExamineVerb_ValidTarget_PassesValidation()
    {
        UnityEngine.Debug.Log("\n<color=yellow>--- Test: REST ExamineVerb with valid target passes ---</color>");
        try
        {
            // Produces "player, wooden_table, red_chair, ..." for the prompt text.
            string validList = string.Join(", ", AIVerbTestsBase.MockValidObjects);
            // Get<T> receives the prompt, a label naming the test, and a log type; the result is
            // typed as ExamineVerb.
            var result = await client.Get<ExamineVerb>(
                $"Return an ExamineVerb where Target is 'player'. Valid objects are: {validList}",
                "RestVerbTest:ExamineVerb", AILogType.Debug);

            AIVerbTestsBase.Assert(result != null, "Result should not be null");
            // Only non-emptiness is checked, not that the value equals 'player'.
            AIVerbTestsBase.Assert(!string.IsNullOrEmpty(result.Target), "Target should be set");
            AIVerbTestsBase.LogPass("REST ExamineVerb valid target", ref testsPassed);
        }
        catch (Exception ex)
        {
            AIVerbTestsBase.LogFail("REST ExamineVerb valid target", ex, ref testsFailed);
        }
    }

    private static async UniTask TestExamineVerb_InvalidTarget_TriggersRetry()
    {
        UnityEngine.Debug.Log("\n<color=yellow>--- Test: REST ExamineVerb with invalid target triggers retry ---</color>");
        try
        {
            string validList = string.Join(", ", AIVerbTestsBase.MockValidObjects);
            // The prompt first names an object outside the list, then allows a fallback.
            var result = await client.Get<ExamineVerb>(
                $"Return an ExamineVerb. Initially try Target='nonexistent_fake_object', but valid objects are: {validList}. If that's invalid, use 'player' instead.",
                "RestVerbTest:ExamineRetry", AILogType.Debug);

            AIVerbTestsBase.Assert(result != null, "Result should not be null after retry");
            // The assertions accept any non-empty Target; the line below logs which name was
            // actually returned.
            AIVerbTestsBase.Assert(!string.IsNullOrEmpty(result.Target), "Target should be set after retry");
            UnityEngine.Debug.Log($"<color=lime>Target resolved to: {result.Target}</color>");
            AIVerbTestsBase.LogPass("REST ExamineVerb invalid target retry", ref testsPassed);
        }
        catch (Exception ex)
        {
            AIVerbTestsBase.LogFail("REST ExamineVerb invalid target retry", ex, ref testsFailed);
        }
    }

    private static async UniTask TestTalkToVerb_MissingFields_TriggersRetry()
    {
        UnityEngine.Debug.Log("\n<color=yellow>--- Test: REST TalkToVerb with missing fields triggers IValidated retry ---</color>");
        try
        {
            string validChars = string.Join(", ", AIVerbTestsBase.MockValidCharacters);
            var result = await client.Get<TalkToVerb>(
                $"Return a TalkToVerb with Character='guard' and ConversationResultRequired='agrees to help'. Valid characters are: {validChars}",
                "RestVerbTest:TalkToVerb", AILogType.Debug);

            AIVerbTestsBase.Assert(result != null, "Result should not be null");
            // Character is checked through IsSet() rather than a string emptiness test.
            AIVerbTestsBase.Assert(result.Character.IsSet(), "Character should be set");
            AIVerbTestsBase.Assert(!string.IsNullOrEmpty(result.RequiredResultToSucceedTheStep), "ConversationResult should be set");
            AIVerbTestsBase.LogPass("REST TalkToVerb fields validation", ref testsPassed);
        }
        catch (Exception ex)
        {
            AIVerbTestsBase.LogFail("REST TalkToVerb fields validation", ex, ref testsFailed);
        }
    }

    // ==================== CONTAINER TESTS ====================

    private class VerbContainerWrapper
    {
        /// <summary>
        /// Each property carries a System.ComponentModel Description text.
        /// </summary>
        [Description("A container with a name and nested verb")]
        public string Name { get; set; }
        [Description("The verb inside the container")]
        public AIVerb Verb { get; set; }
    }

    private static async UniTask TestNestedVerbInContainer_ValidatesVerb()
    {
        UnityEngine.Debug.Log("\n<color=yellow>--- Test: REST nested verb in container gets validated ---</color>");
        try
        {
            string validList = string.Join(", ", AIVerbTestsBase.MockValidObjects);
            var result = await client.Get<VerbContainerWrapper>(
                $"Return a container with Name='test_container' and Verb being an ExamineVerb with Target='wooden_table'. Valid targets are: {validList}",
                "RestVerbTest:NestedVerb", AILogType.Debug);

            AIVerbTestsBase.Assert(result != null, "Result should not be null");
            AIVerbTestsBase.Assert(result.Verb != null, "Nested verb should not be null");
            // Verb is typed as the AIVerb base, so the target is read through GetTarget() instead
            // of a subtype property.
            var target = result.Verb.GetTarget();
            AIVerbTestsBase.Assert(!string.IsNullOrEmpty(target), "Nested verb's target should be set");
            UnityEngine.Debug.Log($"<color=lime>Nested verb target: {target}</color>");
            AIVerbTestsBase.LogPass("REST nested verb validation", ref testsPassed);
        }
        catch (Exception ex)
        {
            AIVerbTestsBase.LogFail("REST nested verb validation", ex, ref testsFailed);
        }
    }

    // ==================== LIST TESTS ====================

    private class TestStep
    {
        [Description("Name of the step")]
        public string Name { get; set; }
        [Description("The verb action for this step")]
        public AIVerb Verb { get; set; }
    }

    private static async UniTask TestListOfSteps_ValidatesNestedVerbs()
    {
        UnityEngine.Debug.Log("\n<color=yellow>--- Test: REST list of steps validates all nested verbs (StoryGenerator scenario) ---</color>");
        try
        {
            string validObjs = string.Join(", ", AIVerbTestsBase.MockValidObjects);
            string validChars = string.Join(", ", AIVerbTestsBase.MockValidCharacters);

            // The result type is a whole list, so each element's nested AIVerb comes back in one
            // response.
            var result = await client.Get<List<TestStep>>(
                "Return a list of 2 steps:\n" +
                "1. Name='examine_table', Verb=ExamineVerb with Target='wooden_table'\n" +
                "2. Name='talk_guard', Verb=TalkToVerb with Character='guard' and ConversationResultRequired='gets info'\n" +
                $"Valid objects: {validObjs}. Valid characters: {validChars}",
                "RestVerbTest:ListOfSteps", AILogType.Debug);

            // The prompt asks for two steps, but a single step is enough to pass this check.
            AIVerbTestsBase.Assert(result != null && result.Count >= 1, "Should have at least 1 step");
            foreach (var step in result)
            {
                AIVerbTestsBase.Assert(step.Verb != null, $"Step '{step.Name}' should have a verb");
                // Logs the runtime subtype name, for example ExamineVerb or TalkToVerb, together
                // with each step's target.
                UnityEngine.Debug.Log($"<color=lime>Step '{step.Name}': {step.Verb.GetType().Name} -> {step.Verb.GetTarget()}</color>");
            }
            AIVerbTestsBase.LogPass("REST list of steps nested verb validation", ref testsPassed);
        }
        catch (Exception ex)
        {
            AIVerbTestsBase.LogFail("REST list of steps nested verb validation", ex, ref testsFailed);
        }
    }

    // ==================== COMPLEX VERB TESTS ====================

    private static async UniTask TestUseOnVerb_InvalidRefs_TriggersRetry()
    {
        UnityEngine.Debug.Log("\n<color=yellow>--- Test: REST UseOnVerb with invalid refs triggers retry ---</color>");
        try
        {
            string validObjs = string.Join(", ", AIVerbTestsBase.MockValidObjects);
            string validItems = string.Join(", ", AIVerbTestsBase.MockValidItems);

            // UseOnTargetVerb needs two references; both Target and Item must be non-empty to
            // pass.
            var result = await client.Get<UseOnTargetVerb>(
                $"Return a UseOnVerb with Target='treasure_chest' and Item='golden_sword'. Valid targets: {validObjs}. Valid items: {validItems}",
                "RestVerbTest:UseOnVerb", AILogType.Debug);

            AIVerbTestsBase.Assert(result != null, "Result should not be null");
            AIVerbTestsBase.Assert(!string.IsNullOrEmpty(result.Target), "Target should be set");
            AIVerbTestsBase.Assert(!string.IsNullOrEmpty(result.Item), "Item should be set");
            UnityEngine.Debug.Log($"<color=lime>UseOnVerb: Target={result.Target}, Item={result.Item}</color>");
            AIVerbTestsBase.LogPass("REST UseOnVerb refs validation", ref testsPassed);
        }
        catch (Exception ex)
        {
            AIVerbTestsBase.LogFail("REST UseOnVerb refs validation", ex, ref testsFailed);
        }
    }
}
