using System;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Utils;

/// <summary>
/// Provides the same retry + validation orchestration as TaskValidator, but for UniTask.
/// Under the hood, all work is executed via TaskValidator's atom to keep a single source of truth.
/// </summary>
public static class UniTaskValidator
{
    /// <summary>
    /// A null validator is passed through as null rather than wrapped, so the Task-based Do sees no
    /// validation step.
    /// </summary>
    public static async Task<T> Do<T>(string initialQuery,
                                      Func<string, UniTask<T>> taskGenerator,
                                      Func<T, UniTask<string>> validator,
                                      int maxRetries = 3,
                                      Action<string> log = null,
                                      Action<string> logError = null)
    {
        // Each query is turned into a fresh UniTask and converted, so retries never reuse an
        // already awaited UniTask.
        return await TaskValidator.Do(
            initialQuery,
            q => taskGenerator(q).AsTask(),
            validator != null ? (T v) => validator(v).AsTask() : null,
            maxRetries,
            log,
            logError
        );
    }

    // Overload so we can omit the validator.
    public static async Task<T> Do<T>(string initialQuery,
                                      Func<string, UniTask<T>> taskGenerator,
                                      Func<T, string> validator = null,
                                      int maxRetries = 3,
                                      Action<string> log = null,
                                      Action<string> logError = null)
    {
        // The synchronous validator needs no conversion and is forwarded as is.
        return await TaskValidator.Do(
            initialQuery,
            q => taskGenerator(q).AsTask(),
            validator,
            maxRetries,
            log,
            logError
        );
        
    }
}
