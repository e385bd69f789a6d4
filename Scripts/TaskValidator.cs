using System;
using System.Reflection;
using System.Threading.Tasks;
using static PelnoRo.CoreServices;

/// <summary>
/// Provides a generic retry-on-validation-error loop for task operations.
/// If execution or validation fails, the error message is appended to the original query
/// and the task is retried up to the specified maximum number of attempts.
/// </summary>
public static class TaskValidator
{
    /// <summary>
    /// Common validator text for appended validation error messages.
    /// </summary>
    public const string MicroFixRegenOption =
        "If this can't be reasonably fixed, respond with exactly 'REGEN' to trigger a full regeneration.";

    /// <summary>
    /// Executes the given task and optional synchronous validator.
    /// Retries on validation or execution failures up to <paramref name="maxRetries"/> times.
    /// On retry, the original query plus error message is used as input.
    /// </summary>
    /// <typeparam name="T">Task output type.</typeparam>
    /// <param name="initialQuery">The initial task input string.</param>
    /// <param name="taskGenerator">Function that given a query string returns a Task producing a result.</param>
    /// <param name="validator">Optional action that validates the result and returns error message or null if valid.</param>
    /// <param name="maxRetries">Maximum number of retry attempts. Default is 3.</param>
    /// <param name="log">Optional logger for warnings and retries.</param>
    /// <param name="logError">Optional logger for fatal errors after all retries.</param>
    /// <returns>The first validated, non-failing task result.</returns>
    public static async Task<T> Do<T>(
        string initialQuery,
        Func<string, Task<T>> taskGenerator,
        Func<T, string?>? validator = null,
        int maxRetries = 3,
        Action<string>? log = null,
        Action<string>? logError = null)
    {
        var query = initialQuery;

        string? lastError = null;
        Exception? lastException = null;

        // The loop runs maxRetries + 1 times, one first try plus the retries. The default of 3
        // makes 4 attempts.
        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            try
            {
                var result = await taskGenerator(query);

                var validationError = validator?.Invoke(result);
                // A validator that returns null or an empty string accepts the result; with no
                // validator the first result is returned.
                if (string.IsNullOrEmpty(validationError))
                    return result;

                lastError = validationError;
                // A failed validation clears the stored exception, so the final exception wraps an
                // inner exception only when the last attempt threw.
                lastException = null;
            }
            catch (OperationCanceledException)
            {
                throw; // respect user/app-level cancellation immediately
            }
            catch (Exception ex) when (!IsNonRetryable(ex))
            {
                lastError = ex.Message;
                lastException = ex;
            }

            var warn = $"[TaskValidator] Attempt {attempt + 1}/{maxRetries + 1} failed: {lastError}";
            if (log != null) log(warn);
            else Logger.LogWarning($"<color=orange>{warn}</color>");

            // Each retry is rebuilt from initialQuery, so only the latest error is included and
            // earlier errors do not pile up.
            query = $"Error: {lastError}\nPlease try again.\nOriginal query:\n{initialQuery}";
        }

        var fail = $"[TaskValidator] All {maxRetries + 1} attempts failed. Last error: {lastError}";
        if (logError != null) logError(fail);
        else Logger.LogError(fail);

        if (lastException != null)
            throw new InvalidOperationException(fail, lastException);

        throw new InvalidOperationException(fail);
    }

    /// <summary>
    /// Executes the given task with an optional async validator.
    /// Retries on validation or execution failures up to <paramref name="maxRetries"/> times.
    /// On retry, the original query plus error message is used as input.
    /// </summary>
    /// <typeparam name="T">Task output type.</typeparam>
    /// <param name="initialQuery">The initial task input string.</param>
    /// <param name="taskGenerator">Function that given a query string returns a Task producing a result.</param>
    /// <param name="validator">Async func validating the result and returning error message or null if valid.</param>
    /// <param name="maxRetries">Maximum number of retry attempts. Default is 3.</param>
    /// <param name="log">Optional logger for warnings and retries.</param>
    /// <param name="logError">Optional logger for fatal errors after all retries.</param>
    /// <returns>The first validated, non-failing task result.</returns>
    public static async Task<T> Do<T>(
        string initialQuery,
        Func<string, Task<T>> taskGenerator,
        Func<T, Task<string?>> validator,
        int maxRetries = 3,
        Action<string>? log = null,
        Action<string>? logError = null)
    {
        var query = initialQuery;

        string? lastError = null;
        Exception? lastException = null;

        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            try
            {
                var result = await taskGenerator(query);

                // A null validator leaves validationError null, so the first result is accepted.
                var validationError = validator != null ? await validator(result) : null;
                if (string.IsNullOrEmpty(validationError))
                    return result;

                lastError = validationError;
                lastException = null;
            }
            catch (OperationCanceledException)
            {
                throw; // respect user/app-level cancellation immediately
            }
            catch (Exception ex) when (!IsNonRetryable(ex))
            {
                lastError = ex.Message;
                lastException = ex;
            }

            var warn = $"[TaskValidator] Attempt {attempt + 1}/{maxRetries + 1} failed: {lastError}";
            if (log != null) log(warn);
            else Logger.LogWarning($"<color=orange>{warn}</color>");

            query = $"Error: {lastError}\nPlease try again.\nOriginal query:\n{initialQuery}";
        }

        var fail = $"[TaskValidator] All {maxRetries + 1} attempts failed. Last error: {lastError}";
        if (logError != null) logError(fail);
        else Logger.LogError(fail);

        if (lastException != null)
            throw new InvalidOperationException(fail, lastException);

        throw new InvalidOperationException(fail);
    }

    /// <summary>
    /// Detects non-retryable exceptions by checking the exception and its inner exceptions
    /// for a true IsNonRetryable property.
    /// </summary>
    private static bool IsNonRetryable(Exception ex)
    {
        Exception? current = ex;
        while (current != null)
        {
            var prop = current.GetType().GetProperty("IsNonRetryable");
            // The property is found by name through reflection, so any exception type with a bool
            // IsNonRetryable property opts in.
            if (prop != null && prop.PropertyType == typeof(bool) && (bool)prop.GetValue(current)!)
                return true;
            // Inner exceptions are walked too, so a wrapped non-retryable failure still stops the
            // retries.
            current = current.InnerException;
        }

        return false;
    }
}
