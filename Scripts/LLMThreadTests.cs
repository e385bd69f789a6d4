/*
 * Checks conversation memory on an ILLM client. It first checks that two plain Get calls share no
 * context, then that two calls given the thread name "Default" do. ResetConversation runs before
 * and after the threaded test, so earlier history cannot supply the answer and later suites do not
 * inherit it.
 */
using System.Text;
using AILib;
using Cysharp.Threading.Tasks;
using PelnoRo;

/// <summary>
///     Thread and stateless mode tests.
/// </summary>
public static class LLMThreadTests
{
    public static async UniTask Run(string llmName, ILLM client, StringBuilder summary)
    {
        LLMTestBase.LogSection(summary, "Threads");

        await LLMTestBase.RunTest(summary, "Stateless", async () =>
        {
            await client.Get<string>("Remember: secret is ALPHA.", llmName + ":Stateless1");
            var result = await client.Get<LLMTestTypes.SecretResponse>(
                "What was the secret? If unknown, return 'UNKNOWN'.", llmName + ":Stateless2");
            // The test passes only when Secret contains UNKNOWN in any case. A null result or a
            // null Secret fails through the == true comparison.
            LLMTestBase.Assert(result?.Secret?.ToUpper().Contains("UNKNOWN") == true,
                $"Stateless should not remember, got: {result?.Secret}");
        });

        await LLMTestBase.RunTest(summary, "DefaultThread", async () =>
        {
            client.ResetConversation();
            // The final argument "Default" is the thread name that both calls share. The arguments
            // between the tag and it are passed identically in both calls.
            await client.Get<string>("Remember this secret value: BETA.", llmName + ":Thread1", AILogType.Trace, images: null, 1024, null, "Default");
            var result = await client.Get<LLMTestTypes.SecretResponse>(
                "What was the secret value I told you to remember? Return just that value.", llmName + ":Thread2", AILogType.Trace, images: null, 1024, null, "Default");
            LLMTestBase.Assert(result?.Secret?.ToUpper().Contains("BETA") == true,
                $"Thread should remember, got: {result?.Secret}");
            client.ResetConversation();
        });
    }
}
