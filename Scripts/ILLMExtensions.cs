using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AILib;
using Utils;

/// <summary>
/// Extension methods on <see cref="ILLM"/> that handle per-item and per-batch generation of lists.
/// </summary>
public static class ILLMExtensions
{
    public delegate string ValidateEntry<TResult, TValidate>(
        string input,
        TValidate validateObj,
        TResult result);

    /// <summary>
    /// Generates a list of TOutput from a list of inputs by batching the AI calls.
    /// Errors are thrown.
    /// </summary>
    /// <param name="client">ILLM implementation.</param>
    /// <param name="prompt">The base prompt (without the generation instruction).</param>
    /// <param name="name">Name of the list being generated (e.g. "ItemsData").</param>
    /// <param name="logType">AILogger type.</param>
    /// <param name="input">Items to create one entry for each (1:1).</param>
    /// <param name="describe">Describes an input item for the prompt.</param>
    /// <param name="validate">
    /// Optional output validator. Receives each input item and the entry generated for it
    /// and returns null if acceptable, or an error string to be sent back
    /// to the model as a correction. Return null to accept.
    /// </param>
    /// <param name="batchSize">Batch-based calls until desired number of items are generated.</param>
    /// <param name="onItemGenerated">Callback, passing back input and TOutput of each generated item.</param>
    /// <param name="perBatchContext">
    /// Optional delegate invoked before each batch after the first. Should return context about
    /// what has already been generated (e.g. a numbered list of existing names) so the model can
    /// avoid duplicates within a batch. Passed the results accumulated so far. Return null or
    /// empty to skip appending context for that batch.
    /// </param>
    /// <param name="threadId">Forward to the underlying ILLM.Get calls.</param>
    public static async Task<List<TOutput>> GetInBatches<TOutput, TInput>(
        this ILLM client,
        string prompt,
        string name,
        AILogType logType,
        IEnumerable<TInput> input,
        Func<TInput, string> describe,
        Func<TInput, TOutput, Task<string>> validate,
        int batchSize = 30,
        Action<TInput, TOutput> onItemGenerated = null,
        Func<List<TOutput>, string> perBatchContext = null,
        string threadId = "Default")

    {
        // The disposable tracks timing under the list name for the whole run, including batches
        // that throw.
        using (var timing = UniTaskMonitor.TrackDisposable(name))
        {
            // Input is materialised once so that counting, Take and Skip do not enumerate the
            // source several times.
            var inputs = input.ToList();

            // No need to generate anything if we don't have any input.
            if (!inputs.Any())
                return new List<TOutput>();

            // First batch is capped at 6 so that we generate the first 6 entries quickly.
            int firstBatchSize = Math.Min(6, batchSize);

            // The first batch holds up to 6 items and the rest are chunked by batchSize; with 40
            // inputs and batchSize 30 that gives batches of 6, 30 and 4.
            List<IEnumerable<TInput>> batches = new()
            {
                inputs.Take(firstBatchSize)
            };

            batches.AddRange(inputs.Skip(firstBatchSize).Batch(batchSize));

            List<TOutput> results = new();

            // Every batch prompt is rebuilt from this copy; the prompt parameter is overwritten
            // each loop, so appending to it would pile up earlier batches' text.
            string basePrompt = prompt;

            for (int i = 0; i < batches.Count; i++)
            {
                var batch = batches[i].ToArray();

                // Items are renumbered from 1 in each batch, and leading spaces and dashes are
                // trimmed so an existing bullet is not doubled next to the number.
                string batchList = $"{batch.Select((item, idx) => $"{idx + 1}. {describe(item).TrimStart(' ', '-')}").NewlineList(1)}";

                // Turn the base prompt into a batch-specific prompt.
                // On batches after the first, ask the caller for per-batch context (e.g. a numbered
                // description of existing items) so the model can avoid duplicates within this batch.
                string batchContext = (i > 0) ? perBatchContext?.Invoke(results) : null;

                // Count and batch position are written into the prompt, so the model is asked for
                // exactly batch.Length entries, for example "Create 6 entries ... (batch 1/3)".
                prompt = basePrompt
                         + (batchContext.IsSet() ? "\n" + batchContext : "")
                         + $"\nCreate {batch.Length} entries, one each for the following {batch.Length} item(s) (batch {i + 1}/{batches.Count}):\n{batchList}"
                    ;

                try
                {
                    // Get the batch's entries, validating the entire batch (count + each element) via ILLM retry.
                    var entries = await client.Get<List<TOutput>>(
                        prompt,
                        logTitle: name,
                        logType: logType,
                        images: null,
                        maxImageDimension: 1024,
                        instructions: null,
                        threadId: threadId,
                        validate: async (x) =>
                        {
                            // Validation errors are returned as strings for the ILLM retry to send
                            // back; null means the batch is accepted.
                            if (x == null)
                                return "Response was null";

                            // The count is checked before the elements so that x[j] below never
                            // goes out of range.
                            if (x.Count != batch.Length)
                                return $"Expected exactly {batch.Length} entries but got {x.Count}. Return exactly one entry per input item.";

                            // Elements are matched to inputs by position, and the first failing
                            // element rejects the whole batch.
                            for (int j = 0; j < batch.Length; j++)
                            {
                                var elementError = validate != null ? await validate(batch[j], x[j]) : null;
                                if (elementError != null)
                                    return elementError;
                            }

                            return null;
                        });

                    // A null result after the retries is turned into an exception, so partial
                    // results are never returned.
                    if (entries == null)
                        throw new Exception($"LLM failed to generate batch {i + 1}/{batches.Count} for '{name}' after all retries");

                    // Call the callback for each item in the new batch.
                    if (onItemGenerated != null)
                    {
                        // The callback runs only after the whole batch has passed, and in input
                        // order.
                        for (int j = 0; j < batch.Length; j++)
                            onItemGenerated(batch[j], entries[j]);
                    }
                    
                    // Results stay in input order because each batch is appended whole after
                    // validation.
                    results.AddRange(entries);
                }
                catch (LLMException llmEx)
                {
                    // The inner message is added only when the request or response is known, and
                    // the ILLM details are kept on the new exception.
                    var msg2 = $"LLM failed to generate batch {i + 1}/{batches.Count} for '{name}' after all retries";
                    if (!string.IsNullOrEmpty(llmEx.LastRequest) || !string.IsNullOrEmpty(llmEx.LastResponse))
                        msg2 += "\n\n" + llmEx.Message;
                    throw new LLMException(msg2, llmEx.ErrorType, llmEx.LastRequest, llmEx.LastResponse, llmEx);
                }
                catch (Exception ex)
                {
                    // All other exceptions, including the null-result one thrown above, are
                    // wrapped with the batch position.
                    var msg2 = $"LLM failed to generate batch {i + 1}/{batches.Count} for '{name}' after all retries";
                    if (ex is LLMException llmEx2)
                    {
                        if (!string.IsNullOrEmpty(llmEx2.LastRequest) || !string.IsNullOrEmpty(llmEx2.LastResponse))
                            msg2 += "\n\n" + llmEx2.Message;
                        throw new LLMException(msg2, llmEx2.ErrorType, llmEx2.LastRequest, llmEx2.LastResponse, llmEx2);
                    }
                    throw new Exception(msg2, ex);
                }
            }

            // On success the result count equals the input count, one entry per input in the same
            // order.
            return results;
        }
    }
}
