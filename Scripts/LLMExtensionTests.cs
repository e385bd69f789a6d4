/*
 * Exercises the GetInBatches extension on an ILLM client. Three string inputs are each turned into
 * a line by a formatter lambda and sent with a shared instruction, and the results come back as a
 * list that the tests count. The first test passes null in the validator position, and the second
 * passes a validator that checks each result's Number. batchSize 3 equals the input count, so all
 * items fit in a single batch.
 */
using System.Text;
using AILib;
using Cysharp.Threading.Tasks;
using PelnoRo;

/// <summary>
///     Extension method tests (GetInBatches).
/// </summary>
public static class LLMExtensionTests
{
    public static async UniTask Run(string llmName, ILLM client, StringBuilder summary)
    {
        LLMTestBase.LogSection(summary, "Extensions");
        
        await LLMTestBase.RunTest(summary, "GetInBatches", async () =>
        {
            var items = new[] { "apple", "banana", "cherry" };
            var results = await client.GetInBatches<LLMTestTypes.FruitInfo, string>(
                "Describe each fruit with a color.", llmName + ":Batches", AILogType.Trace,
                items, input => $"Fruit: {input}", null, batchSize: 3);
            
            LLMTestBase.Assert(results?.Count == 3, $"Expected 3 results, got: {results?.Count}");
        });

        await LLMTestBase.RunTest(summary, "GetInBatchesWithValidation", async () =>
        {
            var items = new[] { "red", "green", "blue" };
            
            var results = await client.GetInBatches<LLMTestTypes.ColorNumber, string>(
                "For each color, return the color name and a number 1-50.", llmName + ":BatchesValidation", AILogType.Trace,
                items, 
                color => $"Color: {color}",
                async (input, result) =>
                {
                    // Returns a message naming the input when Number is outside 1 to 50, for
                    // example 0 or 51, and returns null for values such as 1, 25 or 50.
                    if (result.Number < 1 || result.Number > 50)
                        return $"Number must be 1-50 for {input}";
                    return null;
                },
                batchSize: 3);
            
            LLMTestBase.Assert(results?.Count == 3, $"Expected 3 results, got: {results?.Count}");
            // The range is checked again here instead of relying on the validator. results cannot
            // be null at this point, because the count assertion above would have thrown.
            foreach (var result in results)
                LLMTestBase.Assert(result.Number is >= 1 and <= 50, $"Number out of range: {result.Number}");
        });
    }
}
