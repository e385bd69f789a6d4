/*
 * Runs an AI call again and again until it returns a response that passes validation, allowing
 * maxRetries + 1 attempts in total. Each attempt checks the result: strings must not be blank,
 * other types must not be null, and field validation plus a repetition scan can be added. On
 * failure the prompt is rebuilt from the original query plus the error text through
 * AIResponseValidator.GetRetryPrompt. Validation failures retry at once, while thrown exceptions
 * first wait according to a backoff table. Non-retryable LLMException instances, cancellation and
 * any failure on the last attempt are rethrown to the caller.
 */
using System;
using System.Threading.Tasks;
using static PelnoRo.CoreServices;

namespace AILib.Internal
{
    public static class LLMRetryHelper
    {
        /// <summary>
        /// This counts retries, not attempts, so the default allows 9 calls.
        /// </summary>
        public const int DEFAULT_MAX_RETRIES = 8;

        /// <summary>
        /// Backoff delays in ms capped at 5s per retry:
        /// attempt 0 → 1000ms, attempt 1 → 2000ms, attempt 2 → 3000ms, attempt 3-7 → 5000ms
        /// </summary>
        private static readonly int[] RETRY_DELAYS_MS = { 1000, 2000, 3000, 5000, 5000, 5000, 5000, 5000 };

        public static async Task<T> ExecuteWithRetry<T>(
            string query,
            Func<string, Task<T>> executeCall,
            int maxRetries = DEFAULT_MAX_RETRIES,
            bool validateIValidated = false,
            string callName = null,
            AILogType logType = AILogType.General)
        {
            // Every retry prompt is built from the original query rather than from currentQuery,
            // so feedback from earlier attempts never piles up and only the latest error is sent.
            string currentQuery = query;
            // Kept so that later failures can wrap it, carrying its ErrorType, LastRequest and
            // LastResponse into the final exception.
            LLMException lastLLMException = null;

            for (int attempt = 0; attempt <= maxRetries; attempt++)
            {
                // This is checked before each attempt and outside the try, so cancellation ends
                // the loop without being logged or retried.
                AppLifetimeToken.ThrowIfCancellationRequested();
                try
                {
                    T response = await executeCall(currentQuery);

                    bool isInvalid;
                    string validationErrorMessage = null;

                    // For any other T only null counts as invalid, so a value-type result can
                    // never fail this check.
                    if (typeof(T) == typeof(string))
                    {
                        isInvalid = AIResponseValidator.IsInvalidStringResponse(response as string);
                        if (isInvalid)
                        {
                            validationErrorMessage = "Response was null, empty, or whitespace. You must provide actual content.";
                            AIResponseValidator.LogStringValidationFailure(attempt, maxRetries, response as string, callName, logType);
                        }
                    }
                    else
                    {
                        if (AIResponseValidator.IsInvalidStructuredResponse(response, out AILib.Internal.ValidationFailureDetails failureDetails))
                        {
                            isInvalid = true;
                            validationErrorMessage = failureDetails?.FailureReason ?? "Response was null or invalid structure";
                            AIResponseValidator.LogValidationFailure(failureDetails, attempt, maxRetries, callName, logType);
                        }
                        else
                        {
                            isInvalid = false;
                        }
                    }

                    if (isInvalid)
                    {
                        GenerationErrorLog.Log("AI", callName ?? "LLM Request", "ValidationFailure", validationErrorMessage, attempt + 1, attempt < maxRetries);
                        if (attempt < maxRetries)
                        {
                            // Unlike the exception paths below, validation failures retry without
                            // waiting.
                            currentQuery = AIResponseValidator.GetRetryPrompt(query, attempt + 1, validationErrorMessage);
                            continue;
                        }

                        // This is thrown inside the try, so it passes through the LLMException
                        // handler below. That handler logs it again and, because this is the last
                        // attempt, rethrows it.
                        string failureMsg = $"AI failed to provide valid response after {maxRetries + 1} attempts";
                        if (lastLLMException != null)
                        {
                            throw new LLMException(failureMsg, lastLLMException.ErrorType, lastLLMException.LastRequest, lastLLMException.LastResponse, lastLLMException);
                        }
                        throw new LLMException(failureMsg);
                    }

                    if (validateIValidated)
                    {
                        // Runs only when validateIValidated is set and the basic check has passed.
                        // Each returned error becomes one line of the feedback.
                        var validationErrors = Validator.CleanAndValidate(response);

                        if (validationErrors.Count > 0)
                        {
                            string errorMsg = string.Join("\n", validationErrors);
                            Logger.LogWarning($"<color=orange>Validation errors (attempt {attempt + 1}/{maxRetries + 1}):</color>\n{errorMsg}");
                            GenerationErrorLog.Log("AI", callName ?? "LLM Request", "IValidatedFailure", errorMsg, attempt + 1, attempt < maxRetries);
                            if (attempt < maxRetries)
                            {
                                currentQuery = AIResponseValidator.GetRetryPrompt(query, attempt + 1, "Validation errors in your response:\n" + errorMsg);
                                continue;
                            }
                            string failureMsg = $"AI response failed validation after {maxRetries + 1} attempts: {errorMsg}";
                            if (lastLLMException != null)
                                throw new LLMException(failureMsg, lastLLMException.ErrorType, lastLLMException.LastRequest, lastLLMException.LastResponse, lastLLMException);
                            else
                                throw new LLMException(failureMsg);
                        }

                        // The response is serialised to JSON and scanned for arrays over 100
                        // items, or for more than 40 name values that share a first word. This
                        // runs only after field validation found no errors.
                        string repetitionError = AIResponseValidator.DetectExcessiveRepetition(Newtonsoft.Json.JsonConvert.SerializeObject(response));
                        if (repetitionError != null)
                        {
                            Logger.LogWarning($"<color=orange>Repetition detected (attempt {attempt + 1}/{maxRetries + 1}):</color>\n{repetitionError}");
                            GenerationErrorLog.Log("AI", callName ?? "LLM Request", "RepetitionDetected", repetitionError, attempt + 1, attempt < maxRetries);
                            if (attempt < maxRetries)
                            {
                                currentQuery = AIResponseValidator.GetRetryPrompt(query, attempt + 1, repetitionError);
                                continue;
                            }
                            string failureMsg = $"AI response contained excessive repetition after {maxRetries + 1} attempts: {repetitionError}";
                            if (lastLLMException != null)
                                throw new LLMException(failureMsg, lastLLMException.ErrorType, lastLLMException.LastRequest, lastLLMException.LastResponse, lastLLMException);
                            else
                                throw new LLMException(failureMsg);
                        }
                    }

                    return response;
                }
                catch (LLMException llmEx)
                {
                    lastLLMException = llmEx;
                    string errorDetails = ExtractErrorDetails(llmEx);
                    // The retry flag logged here is false both on the last attempt and for
                    // non-retryable errors.
                    GenerationErrorLog.LogException("AI", callName ?? "LLM Request", llmEx, attempt + 1, attempt < maxRetries && !llmEx.IsNonRetryable, llmEx.ServiceName, llmEx.ErrorType);

                    if (llmEx.IsNonRetryable)
                    {
                        // Permanent failure. Throw immediately.
                        Logger.LogWarning($"<color=red>AI request permanently failed (non-retryable): {llmEx.Message}</color>");
                        throw;
                    }

                    if (attempt < maxRetries)
                    {
                        // The delay is indexed by attempt, so attempt 2 waits 3000 ms. Past the
                        // end of the table the last entry, 5000 ms, repeats. With the default 8
                        // retries the waits total at most 31000 ms.
                        int retryDelayWait = attempt < RETRY_DELAYS_MS.Length
                            ? RETRY_DELAYS_MS[attempt]
                            : RETRY_DELAYS_MS[RETRY_DELAYS_MS.Length - 1];
                        Logger.LogWarning($"<color=orange>AI request failed (attempt {attempt + 1}/{maxRetries + 1}), retrying in {retryDelayWait}ms...</color> {llmEx.Message}");
                        await Task.Delay(retryDelayWait);
                        // The shortened message, prefixed with its error type, is what the model
                        // sees on the next attempt.
                        currentQuery = AIResponseValidator.GetRetryPrompt(query, attempt + 1, errorDetails);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation raised by the call is rethrown rather than retried.
                    throw;
                }
                catch (Exception ex)
                {
                    // Other exceptions get the same backoff and send their raw message as
                    // feedback. They are never treated as non-retryable.
                    string errorDetails = ex.Message;
                    GenerationErrorLog.LogException("AI", callName ?? "LLM Request", ex, attempt + 1, attempt < maxRetries);

                    if (attempt < maxRetries)
                    {
                        int retryDelay = attempt < RETRY_DELAYS_MS.Length
                            ? RETRY_DELAYS_MS[attempt]
                            : RETRY_DELAYS_MS[RETRY_DELAYS_MS.Length - 1];
                        Logger.LogWarning($"<color=orange>AI request failed (attempt {attempt + 1}/{maxRetries + 1}), retrying in {retryDelay}ms...</color> {ex.Message}");
                        await Task.Delay(retryDelay);
                        currentQuery = AIResponseValidator.GetRetryPrompt(query, attempt + 1, errorDetails);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // This is reached only when maxRetries is negative and no attempt runs, because on the
            // last attempt every path above returns or throws. lastLLMException is therefore
            // always null here.
            string finalMsg = $"Failed to get valid response after {maxRetries + 1} attempts";
            if (lastLLMException != null)
            {
                throw new LLMException(finalMsg, lastLLMException.ErrorType, lastLLMException.LastRequest, lastLLMException.LastResponse, lastLLMException);
            }
            throw new LLMException(finalMsg);
        }

        /// <summary>
        /// Extracts meaningful error details from an LLMException for feedback to the AI
        /// </summary>
        private static string ExtractErrorDetails(LLMException ex)
        {
            // Keeps only the leading summary by cutting the message at its first blank line, then
            // at a line that starts with Error Type:. For example, Bad output followed by a blank
            // line and request data, with no ErrorType, yields just Bad output.
            string prefix = !string.IsNullOrEmpty(ex.ErrorType) ? $"[{ex.ErrorType}] " : "";
            string message = ex.Message ?? "";

            // Remove confusing details like Request/Response data if present
            int detailsIndex = message.IndexOf("\n\n");
            // The test is greater than zero, not -1, so a message that begins with the separator
            // is kept whole instead of being cut to nothing.
            if (detailsIndex > 0)
            {
                message = message.Substring(0, detailsIndex);
            }

            int requestIndex = message.IndexOf("\nError Type:");
            if (requestIndex > 0)
            {
                message = message.Substring(0, requestIndex);
            }

            return prefix + message;
        }
    }
}
