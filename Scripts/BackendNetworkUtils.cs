/*
 * Sends JSON, multipart and binary requests through the shared CoreServices HTTP client, and runs
 * each one through a single retry loop that turns thrown errors into HttpResult values. Each
 * public method builds a request lambda. The lambda fetches a bearer token on every attempt where
 * needed, calls CoreServices.Http, and maps a null body to a failed result with code 0. WithRetry
 * then retries code 0, 429 and 5xx failures with doubling delays. BackendHttpException carries the
 * status and body of a failed response, FormatBackendError shortens that body into a display
 * message, and CostFromHeaders reads the server-reported cost from returned headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelnoRo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Keeps the status, URL and raw body of a failed response as separate properties, so callers can
/// read the status and body directly instead of parsing the message text.
/// </summary>
public class BackendHttpException : Exception
{
    public long StatusCode { get; }
    public string Url { get; }
    public string ResponseBody { get; }

    /// <summary>
    /// The message is built by a static helper because a constructor initializer runs before any
    /// instance state exists.
    /// </summary>
    public BackendHttpException(long statusCode, string url, string responseBody, string reasonPhrase) : base(BuildMessage(statusCode, url, responseBody, reasonPhrase))
    {
        StatusCode = statusCode;
        Url = url;
        ResponseBody = responseBody;
    }

    private static string BuildMessage(long statusCode, string url, string body, string reasonPhrase)
    {
        // Null or empty bodies become "(no body)", and bodies over 4000 characters keep their
        // first 4000 plus a marker. For example, a 5000-character HTML error page is cut to 4000
        // characters followed by "...[truncated]".
        var b = string.IsNullOrEmpty(body) ? "(no body)" : (body.Length > 4000 ? body.Substring(0, 4000) + "...[truncated]" : body);
        // The reason phrase is appended with a leading space only when present, giving "HTTP 404
        // Not Found" or just "HTTP 404".
        var separator = string.IsNullOrEmpty(reasonPhrase) ? "" : " " + reasonPhrase;
        return $"HTTP {statusCode}{separator} [{url}]\n{b}";
    }
}

/// <summary>
/// Low-level HTTP networking utilities with retry and auth support.
/// </summary>
public static class BackendNetworkUtils
{
    /// <summary>
    /// This counts total attempts, not extra retries: one initial try plus at most two retries.
    /// </summary>
    private const int MaxRetries = 3;

    /// <summary>
    /// Standard response header carrying the server-computed dollar cost (e.g. "0.0032").
    /// </summary>
    public const string CostHeader = "X-AI-Cost-USD";

    #region HTTP Core with Retry

    /// <summary>
    /// Returns the first successful result, or the last failure once it is not retryable or
    /// attempts run out. OperationCanceledException is excluded from the general catch, so
    /// cancellation escapes the loop immediately instead of being retried.
    /// </summary>
    private static async Task<HttpResult> WithRetry(
        string url,
        Func<Task<HttpResult>> executeRequest
    )
    {
        HttpResult result = default;
        for (var attempt = 1; attempt <= MaxRetries; attempt++)
        {
            // This is checked before every attempt, so a shutdown that happens between attempts
            // stops further requests.
            CoreServices.AppLifetimeToken.ThrowIfCancellationRequested();
            try
            {
                result = await executeRequest();
            }
            catch (BackendHttpException httpEx)
            {
                // FormatBackendError uses the real status and body, so the logged and returned
                // message shows the server's reason rather than the raw exception text.
                var errorMsg = FormatBackendError(httpEx.StatusCode, httpEx.ResponseBody);
                result = new HttpResult
                {
                    Success = false,
                    ErrorMessage = errorMsg,
                    ResponseCode = httpEx.StatusCode,
                };
                CoreServices.Logger?.LogWarning(
                    $"[BackendNetworkUtils] {url} attempt {attempt}/{MaxRetries}\n{errorMsg}"
                );

                // Quota / credit-cap responses bubble up a process-wide event so the UI
                // can show a clear, actionable message instead of raw HTTP error spam.
                if (LLMUsageCap.IsUsageCapResponse(httpEx.StatusCode, httpEx.ResponseBody))
                    LLMUsageCap.UsageCapReached.Invoke();
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Transport-level exceptions get code 0, which the retry rule below treats as a
                // network failure.
                var exceptionMsg = FormatExceptionChain(ex);
                result = new HttpResult
                {
                    Success = false,
                    ErrorMessage = exceptionMsg,
                    ResponseCode = 0L,
                };
                CoreServices.Logger?.LogWarning(
                    $"[BackendNetworkUtils] {url} attempt {attempt}/{MaxRetries} threw:\n{exceptionMsg}"
                );
            }

            if (result.Success)
                return result;

            // Retry on: network failure (ResponseCode == 0), Rate limit (429), or Server error (>= 500)
            bool canRetry =
                result.ResponseCode == 0
                || result.ResponseCode == 429
                || (result.ResponseCode >= 500 && result.ResponseCode < 600);

            // A non-retryable code such as 400 or 401 returns after the first attempt. On the
            // third attempt, any failure is returned.
            if (!canRetry || attempt == MaxRetries)
            {
                // Only code 0 counts as unreachable, so repeated 5xx or 429 responses never raise
                // BackendUnreachable.
                if (!result.Success && result.ResponseCode == 0)
                    CoreServices.BackendUnreachable?.Invoke(); // retries exhausted on a dead connection
                return result;
            }

            // The delay doubles per attempt: 2000 ms after attempt 1 and 4000 ms after attempt 2.
            // The wait uses the app lifetime token, so a shutdown cancels it with an exception
            // rather than returning a result.
            await Task.Delay(1000 * (1 << attempt), CoreServices.AppLifetimeToken);
        }

        // Reached only if MaxRetries were below 1, since with a positive count the final attempt
        // always returns from inside the loop.
        return new HttpResult { Success = false, ErrorMessage = "Max retries exceeded" };
    }

    #endregion

    #region Auth-Aware Public API

    /// <summary>
    /// POST JSON body with Authorization: Bearer header and default content-type, with optional ct parameter.
    /// </summary>
    public static async Task<HttpResult> HttpPostJsonWithBearer(
        string url,
        string jsonBody,
        int timeoutSeconds = 60,
        CancellationToken ct = default
    )
    {
        // Links the caller's token with the app lifetime token so either one aborts the request.
        // It is disposed in finally only after the whole retry sequence has finished.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            CoreServices.AppLifetimeToken, ct);
        try
        {
            var requestToken = linkedCts.Token;
            requestToken.ThrowIfCancellationRequested();

            return await WithRetry(
                url,
                async () =>
                {
                    // WithRetry's back-off delay only watches the app lifetime token. This check
                    // is therefore what stops the next attempt after the caller cancels during a
                    // delay.
                    requestToken.ThrowIfCancellationRequested();

                    // The token is fetched inside the lambda so each retry asks for a fresh one.
                    // An empty token sends the request without Authorization instead of failing.
                    var token = await CoreServices.Auth!.AcquireTokenAsync();

                    var headers = new Dictionary<string, string>
                    {
                        ["Content-Type"] = "application/json",
                    };

                    if (!string.IsNullOrEmpty(token))
                        headers["Authorization"] = "Bearer " + token;
                    var (responseBody, responseHeaders) =
                        await CoreServices.Http!.PostJsonWithHeadersAsync(url, jsonBody, headers, requestToken);

                    // Any non-null body is reported as 200. A null body becomes code 0, which
                    // WithRetry retries as if the connection had dropped.
                    if (responseBody != null)
                        return new HttpResult
                        {
                            Success = true,
                            Response = responseBody,
                            ResponseCode = 200L,
                            ResponseHeaders = responseHeaders
                        };
                    else
                        return new HttpResult
                        {
                            Success = false,
                            ErrorMessage = $"POST {url} failed",
                            ResponseCode = 0L,
                        };
                }
            );
        }
        finally
        {
            linkedCts?.Dispose();
        }
    }

    /// <summary>
    /// GET endpoint with Authorization: Bearer header and default response handling.
    /// </summary>
    public static async Task<HttpResult> HttpGetWithBearer(string url, int timeoutSeconds = 60)
    {
        // Unlike the JSON POST, this method takes no caller token; only the app lifetime token
        // cancels it.
        CoreServices.AppLifetimeToken.ThrowIfCancellationRequested();
        return await WithRetry(
            url,
            async () =>
            {
                CoreServices.AppLifetimeToken.ThrowIfCancellationRequested();
                var token = await CoreServices.Auth!.AcquireTokenAsync();

                var headers = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(token))
                    headers["Authorization"] = "Bearer " + token;

                // Response headers are not captured here, so results from this method cannot be
                // passed to CostFromHeaders.
                var responseBody = await CoreServices.Http!.GetStringAsync(url, headers, CoreServices.AppLifetimeToken);

                if (responseBody != null)
                    return new HttpResult
                    {
                        Success = true,
                        Response = responseBody,
                        ResponseCode = 200L,
                    };
                else
                    return new HttpResult
                    {
                        Success = false,
                        ErrorMessage = $"GET {url} failed",
                        ResponseCode = 0L,
                    };
            }
        );
    }

    /// <summary>
    /// GET endpoint with default response handling (no Authorization header).
    /// Use this for endpoints that do not require authentication.
    /// </summary>
    public static async Task<HttpResult> HttpGetBinaryWithRetry(string url, int timeoutSeconds = 60)
    {
        // No token is requested and no Authorization header is sent.
        CoreServices.AppLifetimeToken.ThrowIfCancellationRequested();
        return await WithRetry(
            url,
            async () =>
            {
                CoreServices.AppLifetimeToken.ThrowIfCancellationRequested();
                var responseBytes = await CoreServices.Http!.GetBytesAsync(url, CoreServices.AppLifetimeToken);
                // A zero-length download is treated as a failure with code 0, so an empty file is
                // retried like a dropped connection.
                if (responseBytes != null && responseBytes.Length > 0)
                    return new HttpResult
                    {
                        Success = true,
                        Data = responseBytes,
                        ResponseCode = 200L,
                    };
                else
                    return new HttpResult
                    {
                        Success = false,
                        ErrorMessage = $"GET binary {url} failed",
                        ResponseCode = 0L,
                    };
            }
        );
    }

    /// <summary>
    /// POST multipart form with Authorization: Bearer header and default response handling.
    /// </summary>
    public static async Task<HttpResult> HttpPostMultipartWithBearer(
        string url,
        Dictionary<string, object> formFields,
        int timeoutSeconds = 120
    )
    {
        // The form fields are handed to the client as given; file parts must already be in
        // whatever shape PostMultipartWithHeadersAsync accepts.
        CoreServices.AppLifetimeToken.ThrowIfCancellationRequested();
        return await WithRetry(
            url,
            async () =>
            {
                CoreServices.AppLifetimeToken.ThrowIfCancellationRequested();
                var token = await CoreServices.Auth!.AcquireTokenAsync();

                var headers = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(token))
                    headers["Authorization"] = "Bearer " + token;

                // Response headers are kept in the result so the caller can read the cost with
                // CostFromHeaders.
                var (responseBody, responseHeaders) = await CoreServices.Http!.PostMultipartWithHeadersAsync(url, formFields, headers, CoreServices.AppLifetimeToken);

                if (responseBody != null)
                    return new HttpResult { Success = true, Response = responseBody, ResponseCode = 200L, ResponseHeaders = responseHeaders };

                return new HttpResult
                {
                    Success = false,
                    ErrorMessage = $"POST multipart {url} failed",
                    ResponseCode = 0L,
                };
            }
        );
    }

    /// <summary>
    /// POST multipart form with string values and Authorization: Bearer header.
    /// Values that name an existing file are uploaded as file parts.
    /// </summary>
    public static async Task<HttpResult> HttpPostMultipartWithBearer(string url, Dictionary<string, string> formData, int timeoutSeconds = 60)
    {
        // The string-valued overload converts values into the object form before posting; its
        // response headers are not kept.
        CoreServices.AppLifetimeToken.ThrowIfCancellationRequested();
        return await WithRetry(
            url,
            async () =>
            {
                CoreServices.AppLifetimeToken.ThrowIfCancellationRequested();
                var token = await CoreServices.Auth!.AcquireTokenAsync();

                var headers = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(token))
                    headers["Authorization"] = "Bearer " + token;

                var formFields = new Dictionary<string, object>();
                // Any value that is a path to an existing file is read fully into memory and sent
                // as a (bytes, file name, media type) tuple; other values are sent as text.
                // Because this runs inside the retry lambda, the files are read again on every
                // attempt.
                foreach (var kvp in formData)
                {
                    if (File.Exists(kvp.Value))
                    {
                        var fileData = File.ReadAllBytes(kvp.Value);
                        var fileName = Path.GetFileName(kvp.Value);
                        formFields[kvp.Key] = new ValueTuple<byte[], string, string>(fileData, fileName, FileUtils.GuessMediaType(fileName));
                    }
                    else
                    {
                        formFields[kvp.Key] = kvp.Value;
                    }
                }

                var responseBody = await CoreServices.Http!.PostMultipartAsync(url, formFields, headers, CoreServices.AppLifetimeToken);

                if (responseBody != null)
                    return new HttpResult
                    {
                        Success = true,
                        Response = responseBody,
                        ResponseCode = 200L,
                    };
                else
                    return new HttpResult
                    {
                        Success = false,
                        ErrorMessage = $"POST multipart {url} failed",
                        ResponseCode = 0L,
                    };
            }
        );
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Returns the dollar-cost reported by the server in the standard <see cref="CostHeader"/> response
    /// header, or null when absent, empty, unparsable, or zero. Shared by every authenticated,
    /// cost-reporting code path so the header name and parsing rules live in exactly one place.
    /// </summary>
    public static float? CostFromHeaders(IReadOnlyDictionary<string, string> headers)
    {
        // Parsing uses the invariant culture so "0.0032" reads the same on machines whose locale
        // uses a comma as the decimal separator. "0.0032" gives 0.0032, while "0", "-1", "abc" or
        // a missing header give null.
        if (headers == null
            || !headers.TryGetValue(CostHeader, out var s) || string.IsNullOrEmpty(s)
            || !float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var cost)
            || cost <= 0f)
            return null;
        return cost;
    }

    /// <summary>
    /// A null input is treated as an empty string, and reserved characters are percent-encoded; for
    /// example, "a b/c" becomes "a%20b%2Fc".
    /// </summary>
    public static string Escape(string s) => Uri.EscapeDataString(s ?? string.Empty);

    /// <summary>
    /// Walks an exception's InnerException chain and joins the messages, so Refit/MAUI wrapper
    /// messages ("An error occurred while sending the request.") don't swallow the real cause.
    /// </summary>
    private static string FormatExceptionChain(Exception ex)
    {
        var sb = new StringBuilder();
        // Messages are listed outermost first. For example, an HttpRequestException wrapping a
        // SocketException yields "HttpRequestException: …" followed by "→ SocketException: …" on
        // an indented line.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (sb.Length > 0)
                sb.Append("\n  → ");
            sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Formats a backend HTTP error body for display. PelnoRo.API returns MinimalAPIs problem
    /// details: {"title","detail","status"} for caught exceptions, or
    /// {"error":{"status","message","code"}} for Gemini-shaped failures.
    /// </summary>
    private static string FormatBackendError(long statusCode, string responseBody)
    {
        // Checks are tried in this order: detail, error.message, a non-empty errors array, title,
        // and finally the raw body truncated to 500 characters.
        if (string.IsNullOrEmpty(responseBody))
            return $"HTTP {statusCode} (no body)";

        // Non-JSON bodies such as HTML or plain text skip all field lookups and are shown raw,
        // truncated.
        var json = TryParseJson(responseBody);
        if (json == null)
            return $"HTTP {statusCode}: {TextUtils.Truncate(responseBody, 500)}";

        // Caught exception: UnhandledExceptionMiddleware -> Results.Problem(detail = exception text)
        var detail = (string)json["detail"];
        // A detail field takes priority even when an error object is also present.
        if (!string.IsNullOrEmpty(detail))
        {
            // Stack traces are noise in a toast; show the message head only.
            var stackTraceIndex = detail.IndexOf("\nStack Trace:", StringComparison.Ordinal);
            // The detail is cut at a "\nStack Trace:" marker, or else at the first blank line. If
            // neither exists, or the cut falls at index 0, the whole detail is shown.
            if (stackTraceIndex < 0)
                stackTraceIndex = detail.IndexOf("\n\n", StringComparison.Ordinal);
            var head = stackTraceIndex > 0 ? detail.Substring(0, stackTraceIndex) : detail;
            // A missing title is shown as "Error", giving for example "HTTP 500: Error — Object
            // reference not set".
            return $"HTTP {statusCode}: {(string)json["title"] ?? "Error"} — {head}";
        }

        // Gemini-shaped error: {"error":{"code","message","status","type"}}
        var err = json["error"] as JObject;
        var geminiMessage = (string)err?["message"];
        // The code falls back from code to status to type, and numeric codes are read as strings.
        // For example, {"error":{"code":429,"message":"Quota"}} gives "HTTP 429: Quota (429)".
        var code = (string)(err?["code"] ?? err?["status"] ?? err?["type"]);
        if (!string.IsNullOrEmpty(geminiMessage))
            return code != null ? $"HTTP {statusCode}: {geminiMessage} ({code})" : $"HTTP {statusCode}: {geminiMessage}";

        // Validation problem details: {"errors":[{"code","message"},...]}
        var validationErrors = json["errors"] as JArray;
        // Each validation entry goes on its own indented line as "[code] message". Entries missing
        // either field show that part empty.
        if (validationErrors != null && validationErrors.Count > 0)
        {
            var sb = new StringBuilder($"HTTP {statusCode}:");
            foreach (var validationError in validationErrors)
                sb.Append("\n  [" + (string)validationError["code"] + "] " + (string)validationError["message"]);
            return sb.ToString();
        }

        if (!string.IsNullOrEmpty((string)json["title"]))
            return $"HTTP {statusCode}: {(string)json["title"]}";

        return $"HTTP {statusCode}: {TextUtils.Truncate(responseBody, 500)}";
    }

    private static JObject TryParseJson(string text)
    {
        // Only text starting with '{' is parsed, so arrays, HTML and bodies with leading
        // whitespace fall back to the raw-text message.
        if (string.IsNullOrWhiteSpace(text) || text[0] != '{')
            return null;

        try
        {
            return JObject.Parse(text);
        }
        catch (JsonReaderException)
        {
            // Malformed JSON yields null instead of an exception, so error formatting itself
            // cannot throw on a bad body.
            return null;
        }
    }

    #endregion
}
