using System;

namespace AILib
{
    /// <summary>
    /// Exception thrown when LLM generation fails.
    /// Contains detailed information to help debug JSON serialization and generation issues.
    /// </summary>
    public class LLMException : Exception
    {
        /// <summary>
        /// The last JSON request sent to the LLM.
        /// </summary>
        public string LastRequest { get; }

        /// <summary>
        /// The last JSON response received from the LLM (may be null if no response).
        /// </summary>
        public string LastResponse { get; }

        /// <summary>
        /// The error type returned by the LLM API (if available).
        /// </summary>
        public string ErrorType { get; }

        /// <summary>
        /// The name of the AI service that threw the exception (e.g., "Claude", "OpenAI", "Gemini", "Grok").
        /// </summary>
        public string ServiceName { get; }

        /// <summary>
        /// Whether this exception represents a non-retryable error (e.g., HTTP 400 validation error).
        /// Non-retryable exceptions should not be retried as they will fail deterministically.
        /// </summary>
        public bool IsNonRetryable { get; set; }

        /// <summary>
        /// The base message includes the request and response text, so it can get very long.
        /// </summary>
        public LLMException(
            string message,
            string errorType = null,
            string lastRequest = null,
            string lastResponse = null,
            Exception innerException = null,
            string serviceName = null)
            : base(BuildMessage(message, errorType, lastRequest, lastResponse), innerException)
        {
            LastRequest = lastRequest;
            LastResponse = lastResponse;
            ErrorType = errorType;
            // An explicit service name always wins over inference from the message.
            ServiceName = serviceName ?? InferServiceName(message);
        }

        private static string BuildMessage(string message, string errorType, string lastRequest, string lastResponse)
        {
            string fullMessage = message;

            if (!string.IsNullOrEmpty(errorType))
                fullMessage += $"\nError Type: {errorType}";

            if (!string.IsNullOrEmpty(lastRequest))
                fullMessage += $"\n\nLast Request:\n{lastRequest}";

            if (!string.IsNullOrEmpty(lastResponse))
                fullMessage += $"\n\nLast Response:\n{lastResponse}";

            return fullMessage;
        }

        /// <summary>
        /// Infers the service name from the exception message.
        /// Used when no explicit service name is provided.
        /// </summary>
        private static string InferServiceName(string message)
        {
            if (string.IsNullOrEmpty(message))
                return null;

            string lowerMessage = message.ToLowerInvariant();

            // The first match wins, so a message naming both "gemini" and "claude" gives "Gemini".
            if (lowerMessage.Contains("gemini"))
                return "Gemini";
            if (lowerMessage.Contains("openai") || lowerMessage.Contains("responses api"))
                return "OpenAI";
            if (lowerMessage.Contains("claude"))
                return "Claude";
            if (lowerMessage.Contains("grok"))
                return "Grok";
            if (lowerMessage.Contains("hume"))
                return "Hume";
            if (lowerMessage.Contains("trellis"))
                return "Trellis";
            if (lowerMessage.Contains("meshy"))
                return "Meshy";
            if (lowerMessage.Contains("uthana"))
                return "Uthana";
            if (lowerMessage.Contains("diffrhythm"))
                return "DiffRhythm";
            if (lowerMessage.Contains("backend"))
                return "Backend";

            // Null means no known service name was found in the message.
            return null;
        }

        /// <summary>
        /// Checks if an HTTP status code indicates a non-retryable error.
        /// HTTP 400 (Bad Request) means our request is malformed and will fail permanently.
        /// HTTP 401 (Unauthorized) means bad credentials - retrying is pointless.
        /// HTTP 403 (Forbidden) means access denied - won't change by retrying.
        /// HTTP 404 (Not Found) means the resource doesn't exist.
        /// </summary>
        public static bool IsPermanentHttpError(long statusCode)
        {
            // Any other status, such as 429 or 500, is treated as retryable.
            return statusCode == 400 || statusCode == 401 || statusCode == 403 || statusCode == 404;
        }

        /// <summary>
        /// Creates an LLMException for an HTTP error response.
        /// Automatically determines if the error is retryable based on status code.
        /// </summary>
        public static LLMException FromHttpError(
            string message,
            long statusCode,
            string errorType = null,
            string lastRequest = null,
            string lastResponse = null)
        {
            // No service name is passed here, so it is inferred from the message.
            var exception = new LLMException(message, errorType, lastRequest, lastResponse);

            if (IsPermanentHttpError(statusCode))
            {
                exception.IsNonRetryable = true;
            }

            return exception;
        }
    }
}
