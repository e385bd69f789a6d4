/*
 * Runs the core suite against one ILLM client. Each test sends a prompt through client.Get<T> and
 * asserts on the parsed result, where T is string or a type from LLMTestTypes. The tests run one
 * after another through LLMTestBase.RunTest, which records each pass or fail in the shared
 * summary, so a failing test does not stop the later ones.
 */
using System.Text;
using AILib;
using Cysharp.Threading.Tasks;
using PelnoRo;

/// <summary>
///     Core API and structured type tests.
/// </summary>
public static class LLMCoreTests
{
    public static async UniTask Run(string llmName, ILLM client, StringBuilder summary)
    {
        LLMTestBase.LogSection(summary, "Core");

        await LLMTestBase.RunTest(summary, "SimpleString", async () =>
        {
            string result = await client.Get<string>("Say exactly: HELLO", llmName + ":SimpleString");
            // ToUpper makes the match case-insensitive, so replies such as "hello there" also
            // pass; the test fails only on a null reply or one without the word.
            LLMTestBase.Assert(result != null && result.ToUpper().Contains("HELLO"), $"Expected HELLO, got: {result}");
        });

        await LLMTestBase.RunTest(summary, "Structured", async () =>
        {
            var result = await client.Get<LLMTestTypes.ColorNumber>("Return color 'blue' and number 42.", llmName + ":Structured");
            LLMTestBase.Assert(result != null && result.Color?.ToLower() == "blue" && result.Number == 42,
                $"Expected blue/42, got: {result?.Color}/{result?.Number}");
        });

        await LLMTestBase.RunTest(summary, "Nested", async () =>
        {
            var result = await client.Get<LLMTestTypes.Character>("Create a level 5 warrior named Thorin with 15 strength.", llmName + ":Nested");
            // This checks only that Name and Stats are present. The requested level, class and
            // strength values are not compared.
            LLMTestBase.Assert(result != null && result.Name != null && result.Stats != null, "Invalid nested response");
        });

        await LLMTestBase.RunTest(summary, "List", async () =>
        {
            var result = await client.Get<LLMTestTypes.ItemList>("List 3 fantasy weapons: sword, axe, bow.", llmName + ":List");
            LLMTestBase.Assert(result?.Items != null && result.Items.Count >= 3, $"Expected 3+ items, got: {result?.Items?.Count}");
        });

        await LLMTestBase.RunTest(summary, "Primitives", async () =>
        {
            var intResult = await client.Get<LLMTestTypes.IntWrapper>("Return value 123.", llmName + ":Int");
            LLMTestBase.Assert(intResult?.Value == 123, $"Expected 123, got: {intResult?.Value}");
            
            // This call is reached only if the int check passed, because Assert throws and ends
            // the test body at the first failure.
            var boolResult = await client.Get<LLMTestTypes.BoolWrapper>("Return value true.", llmName + ":Bool");
            LLMTestBase.Assert(boolResult?.Value == true, $"Expected true, got: {boolResult?.Value}");
        });
    }
}
