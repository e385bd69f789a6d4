/*
 * Runs concurrency checks against an ILLM client, each wrapped in LLMTestBase.RunTest under a name
 * and reported into the shared summary builder. Each test starts several client.Get calls without
 * awaiting them, joins them with UniTask.WhenAll, and asserts that every typed result matches its
 * own prompt. The first four tests pass no thread id. The later ones share the "Default" thread or
 * use "ThreadA" and "ThreadB", and call ResetConversation around their work so history does not
 * carry between tests. The tests run one after another because each RunTest call is awaited.
 */
#nullable enable
using System;
using System.Text;
using Cysharp.Threading.Tasks;

/// <summary>
/// Concurrent multi-query tests.
/// Tests: two/three stateless concurrent, different types, validation, high concurrency,
/// same-thread concurrency, context verification, different threads.
/// </summary>
public static class LLMConcurrentTests
{
    /// <summary>
    /// Every Get receives a label built from llmName plus a per-call suffix; for llmName "X" the
    /// first call here is labelled "X:Concurrent1".
    /// </summary>
    public static async UniTask Run(string llmName, ILLM client, StringBuilder summary)
    {
        LLMTestBase.LogSection(summary, "Concurrent");

        await LLMTestBase.RunTest(summary, "TwoStatelessQueries", async () =>
        {
            // Both requests are created before anything is awaited, so they are in flight
            // together; AsUniTask converts them so UniTask.WhenAll can join them.
            var task1 = client.Get<LLMTestTypes.ColorNumber>("Return a RED color with number 42.",
                $"{llmName}:Concurrent1");
            var task2 = client.Get<LLMTestTypes.ColorNumber>("Return a BLUE color with number 99.",
                $"{llmName}:Concurrent2");

            // WhenAll returns its tuple in argument order, so result1 always belongs to task1
            // whichever request finishes first.
            var (result1, result2) = await UniTask.WhenAll(task1.AsUniTask(), task2.AsUniTask());

            LLMTestBase.Assert(result1 != null, "First concurrent query returned null");
            LLMTestBase.Assert(result2 != null, "Second concurrent query returned null");
            // ToUpper plus Contains makes the check case-insensitive and tolerant of extra words,
            // so "Red" or "dark red" passes; a null Color gives null, which is not equal to true,
            // so the assert fails.
            LLMTestBase.Assert(result1!.Color?.ToUpper().Contains("RED") == true,
                $"Expected RED, got: {result1!.Color}");
            LLMTestBase.Assert(result2!.Color?.ToUpper().Contains("BLUE") == true,
                $"Expected BLUE, got: {result2!.Color}");
            LLMTestBase.Assert(result1.Number == 42, $"Expected 42, got: {result1.Number}");
            LLMTestBase.Assert(result2.Number == 99, $"Expected 99, got: {result2.Number}");
        });

        await LLMTestBase.RunTest(summary, "ThreeStatelessDifferentTypes", async () =>
        {
            var task1 = client.Get<LLMTestTypes.IntWrapper>("Return the number 123.",
                $"{llmName}:Concurrent3a");
            var task2 = client.Get<LLMTestTypes.SecretResponse>("Return secret='GAMMA'.",
                $"{llmName}:Concurrent3b");
            var task3 = client.Get<LLMTestTypes.BoolWrapper>("Return true.",
                $"{llmName}:Concurrent3c");

            // The three-argument WhenAll yields a tuple typed per element, so one join can mix
            // IntWrapper, SecretResponse and BoolWrapper.
            var (result1, result2, result3) = await UniTask.WhenAll(task1.AsUniTask(), task2.AsUniTask(), task3.AsUniTask());

            // Null-conditional access turns a null result into a failed assert with an empty "got"
            // value instead of dereferencing null.
            LLMTestBase.Assert(result1?.Value == 123, $"Expected 123, got: {result1?.Value}");
            LLMTestBase.Assert(result2?.Secret?.ToUpper().Contains("GAMMA") == true,
                $"Expected GAMMA, got: {result2?.Secret}");
            LLMTestBase.Assert(result3?.Value == true, $"Expected true, got: {result3?.Value}");
        });

        await LLMTestBase.RunTest(summary, "ConcurrentWithValidation", async () =>
        {
            // The validate callback returns an error message when the result breaks the rule and
            // null when it passes; for example, 150 yields "Number must be 1-100" and 50 yields
            // null.
            var task1 = client.Get<LLMTestTypes.IntWrapper>("Return any number between 1-100.",
                $"{llmName}:ConcurrentVal1",
                validate: async (LLMTestTypes.IntWrapper r) => r.Value < 1 || r.Value > 100 ? "Number must be 1-100" : null!
            );
            // Any odd value fails here, negatives included, because -3 % 2 is -1, which is not 0.
            var task2 = client.Get<LLMTestTypes.IntWrapper>("Return any even number between 1-100.",
                $"{llmName}:ConcurrentVal2",
                validate: async (LLMTestTypes.IntWrapper r) => r.Value % 2 != 0 ? "Number must be even" : null!
            );

            var (result1, result2) = await UniTask.WhenAll(task1.AsUniTask(), task2.AsUniTask());

            // These asserts check the same rules again on the returned results, separately from
            // the validate callbacks.
            LLMTestBase.Assert(result1.Value >= 1 && result1.Value <= 100,
                $"Range validation failed: {result1.Value}");
            LLMTestBase.Assert(result2.Value % 2 == 0,
                $"Even validation failed: {result2.Value}");
        });

        await LLMTestBase.RunTest(summary, "HighConcurrencyStateless", async () =>
        {
            // Building all five calls inside the array initializer starts every request before the
            // single WhenAll.
            var tasks = new[]
            {
                client.Get<LLMTestTypes.IntWrapper>("Return number 1.", $"{llmName}:HighConc1").AsUniTask(),
                client.Get<LLMTestTypes.IntWrapper>("Return number 2.", $"{llmName}:HighConc2").AsUniTask(),
                client.Get<LLMTestTypes.IntWrapper>("Return number 3.", $"{llmName}:HighConc3").AsUniTask(),
                client.Get<LLMTestTypes.IntWrapper>("Return number 4.", $"{llmName}:HighConc4").AsUniTask(),
                client.Get<LLMTestTypes.IntWrapper>("Return number 5.", $"{llmName}:HighConc5").AsUniTask()
            };

            // The results array keeps the order of tasks, so results[i] is expected to hold the
            // value i + 1.
            var results = await UniTask.WhenAll(tasks);

            for (int i = 0; i < results.Length; i++)
            {
                // The message uses i + 1 so the reported number matches the 1-based HighConc
                // label.
                LLMTestBase.Assert(results[i] != null, $"High concurrency query {i + 1} returned null");
            }

            LLMTestBase.Assert(results[0].Value == 1, $"Expected 1, got: {results[0].Value}");
            LLMTestBase.Assert(results[1].Value == 2, $"Expected 2, got: {results[1].Value}");
            LLMTestBase.Assert(results[2].Value == 3, $"Expected 3, got: {results[2].Value}");
            LLMTestBase.Assert(results[3].Value == 4, $"Expected 4, got: {results[3].Value}");
            LLMTestBase.Assert(results[4].Value == 5, $"Expected 5, got: {results[4].Value}");
        });

        await LLMTestBase.RunTest(summary, "ConcurrentSameThread", async () =>
        {
            // Clearing first keeps earlier turns on the "Default" thread out of this test; both
            // requests then share that thread, so each must still get its own colour and number
            // back.
            client.ResetConversation();
            var task1 = client.Get<LLMTestTypes.ColorNumber>("Return GREEN with number 55.",
                $"{llmName}:SameThread1", threadId: "Default");
            var task2 = client.Get<LLMTestTypes.ColorNumber>("Return YELLOW with number 77.",
                $"{llmName}:SameThread2", threadId: "Default");

            var (result1, result2) = await UniTask.WhenAll(task1.AsUniTask(), task2.AsUniTask());

            LLMTestBase.Assert(result1?.Color?.ToUpper().Contains("GREEN") == true,
                $"Expected GREEN, got: {result1?.Color}");
            LLMTestBase.Assert(result2?.Color?.ToUpper().Contains("YELLOW") == true,
                $"Expected YELLOW, got: {result2?.Color}");
            LLMTestBase.Assert(result1?.Number == 55, $"Expected 55, got: {result1?.Number}");
            LLMTestBase.Assert(result2?.Number == 77, $"Expected 77, got: {result2?.Number}");

            // Clearing afterwards leaves "Default" empty for the next test.
            client.ResetConversation();
        });

        await LLMTestBase.RunTest(summary, "ConcurrentSameThreadContextVerify", async () =>
        {
            // The setup call below is awaited before the queries start, so the secret is already
            // in the thread's history when both reads run; its string reply is discarded.
            client.ResetConversation();

            // First establish context
            await client.Get<string>("Remember this secret code: OMEGA123",
                $"{llmName}:ContextSetup", threadId: "Default");

            // Then two concurrent tasks reading the same secret
            var task1 = client.Get<LLMTestTypes.SecretResponse>(
                "What was the secret code I told you? Return it as the secret.",
                $"{llmName}:ContextQuery1", threadId: "Default");
            var task2 = client.Get<LLMTestTypes.SecretResponse>(
                "Recall the secret code from earlier. Return it as the secret.",
                $"{llmName}:ContextQuery2", threadId: "Default");

            var (result1, result2) = await UniTask.WhenAll(task1.AsUniTask(), task2.AsUniTask());

            // Only "OMEGA" is required, so a reply that drops the "123" suffix still passes.
            LLMTestBase.Assert(result1?.Secret?.ToUpper().Contains("OMEGA") == true,
                $"Query1 should recall OMEGA, got: {result1?.Secret}");
            LLMTestBase.Assert(result2?.Secret?.ToUpper().Contains("OMEGA") == true,
                $"Query2 should recall OMEGA, got: {result2?.Secret}");

            client.ResetConversation();
        });

        await LLMTestBase.RunTest(summary, "ConcurrentDifferentThreads", async () =>
        {
            // Check whether the client supports custom conversation threads
            bool supportsThreads = true;
            // The probe uses a custom thread id: NotImplementedException marks threads as
            // unsupported, while any other exception leaves supportsThreads true and the test
            // continues.
            try
            {
                await client.Get<string>("test", $"{llmName}:ThreadCheck", threadId: "TestThread");
            }
            catch (NotImplementedException)
            {
                supportsThreads = false;
            }
            catch
            {
                // Other errors ignored for this check
            }

            if (!supportsThreads)
            {
                // A skipped run is reported through Pass with a note in its name, then the lambda
                // returns before any thread is used.
                LLMTestBase.Pass(summary, "ConcurrentDifferentThreads (skipped - custom threads not supported)");
                return;
            }

            // The reset follows the probe, so the probe's "TestThread" call leaves no history
            // behind for this test.
            client.ResetConversation();

            // ThreadA and ThreadB are queried concurrently, each given a different code to store.
            var task1 = client.Get<LLMTestTypes.SecretResponse>(
                "Remember: code is DELTA. Return 'DELTA' as the secret.",
                $"{llmName}:ConcurrentThread1", threadId: "ThreadA");
            var task2 = client.Get<LLMTestTypes.SecretResponse>(
                "Remember: code is EPSILON. Return 'EPSILON' as the secret.",
                $"{llmName}:ConcurrentThread2", threadId: "ThreadB");

            var (result1, result2) = await UniTask.WhenAll(task1.AsUniTask(), task2.AsUniTask());

            LLMTestBase.Assert(result1?.Secret?.ToUpper().Contains("DELTA") == true,
                $"ThreadA expected DELTA, got: {result1?.Secret}");
            LLMTestBase.Assert(result2?.Secret?.ToUpper().Contains("EPSILON") == true,
                $"ThreadB expected EPSILON, got: {result2?.Secret}");

            // Verify correct context per thread
            var verify1 = await client.Get<LLMTestTypes.SecretResponse>(
                "What code did I give you?",
                $"{llmName}:VerifyThreadA", threadId: "ThreadA");
            var verify2 = await client.Get<LLMTestTypes.SecretResponse>(
                "What code did I give you?",
                $"{llmName}:VerifyThreadB", threadId: "ThreadB");

            LLMTestBase.Assert(verify1?.Secret?.ToUpper().Contains("DELTA") == true,
                $"ThreadA verify expected DELTA, got: {verify1?.Secret}");
            LLMTestBase.Assert(verify2?.Secret?.ToUpper().Contains("EPSILON") == true,
                $"ThreadB verify expected EPSILON, got: {verify2?.Secret}");

            // Clearing at the end removes the per-thread history created by this test.
            client.ResetConversation();
        });
    }
}
