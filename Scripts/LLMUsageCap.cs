using System;

/// <summary>
/// Detects when the platform's AI provider returns a "your daily allowance is used up" response
/// and surfaces it via a static <see cref="DreamEvent"/> that any subscriber can hook.
/// The backend is the source of truth for whether a call is allowed, so the client doesn't
/// pre-decide it.
///
/// When a model call hits the platform after the cap, the platform returns HTTP 402
/// with a body containing <c>usage_cap_reached</c>.
/// </summary>
public static class LLMUsageCap
{
    /// <summary>
    /// String the server includes in the JSON body of a 402 response when the user's
    /// daily AI allowance is exhausted.
    /// </summary>
    public const string ErrorCode = "usage_cap_reached";

    /// <summary>
    /// True if the given response indicates the user has hit their daily AI cap.
    ///
    /// The check requires the response status to be 402 first, then looks for the code
    /// string in the body. Without the 402 guard, plain text bodies (e.g. an HTML gateway
    /// page that happens to contain "usage_cap_reached") could trip false positives.
    /// </summary>
    public static bool IsUsageCapResponse(long statusCode, string responseBody)
    {
        // The 402 check comes first, so a body mentioning the code under any other status is
        // ignored.
        if (statusCode != 402) return false;
        if (string.IsNullOrEmpty(responseBody)) return false;
        // This is a case-sensitive substring match on the raw body, and the body is not parsed as
        // JSON.
        return responseBody.Contains(ErrorCode);
    }

    /// <summary>
    /// Raised when a model call returns the "usage_cap_reached" error. Subscribers receive
    /// no event data — they should display a friendly message via whatever UI primitives their app has.
    /// </summary>
    public static DreamEvent UsageCapReached { get; } = new DreamEvent();
}
