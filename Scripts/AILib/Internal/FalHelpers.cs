/*
 * Holds the result types for queue-based fal.ai requests. FalSubmitResponse is the serializable
 * shape of the submit reply. The three result classes wrap an outcome as a success flag plus
 * either payload fields or an error message, and are built through paired
 * SuccessResult/FailureResult factories. Properties are get-only, so a result cannot change once
 * created.
 */
using System;

namespace AILib.Internal
{
    /// <summary>
    /// Response and result types for fal.ai queue submissions.
    /// </summary>
    public static class FalHelpers
    {
        /// <summary>
        /// Its field names are lower-case with underscores so a JSON deserializer can map the reply
        /// keys onto them directly.
        /// </summary>
        [Serializable]
        public class FalSubmitResponse
        {
            public string request_id;
            public string status_url;
            public string response_url;
        }

        /// <summary>
        /// The success factory leaves ErrorMessage null. The failure factory leaves the request id
        /// and both URLs null. Callers should check Success before reading either set.
        /// </summary>
        public class FalSubmitResult
        {
            public bool Success { get; }
            public string RequestId { get; }
            public string StatusUrl { get; }
            public string ResponseUrl { get; }
            public string ErrorMessage { get; }

            /// <summary>
            /// Any mix of arguments is accepted here, so only the two factories guarantee that
            /// Success and the filled fields agree.
            /// </summary>
            public FalSubmitResult(bool success, string requestId = null, string statusUrl = null, string responseUrl = null, string errorMessage = null)
            {
                Success = success;
                RequestId = requestId;
                StatusUrl = statusUrl;
                ResponseUrl = responseUrl;
                ErrorMessage = errorMessage;
            }

            public static FalSubmitResult SuccessResult(string requestId, string statusUrl, string responseUrl)
            {
                return new FalSubmitResult(true, requestId, statusUrl, responseUrl, null);
            }

            public static FalSubmitResult FailureResult(string errorMessage)
            {
                return new FalSubmitResult(false, null, null, null, errorMessage);
            }
        }

        /// <summary>
        /// ResponseBody is optional even on success: SuccessResult() with no argument gives a
        /// successful result whose body is null.
        /// </summary>
        public class FalPollResult
        {
            public bool Success { get; }
            public string ErrorMessage { get; }
            public string ResponseBody { get; }

            public FalPollResult(bool success, string errorMessage = null, string responseBody = null)
            {
                Success = success;
                ErrorMessage = errorMessage;
                ResponseBody = responseBody;
            }

            public static FalPollResult SuccessResult(string responseBody = null)
            {
                return new FalPollResult(true, null, responseBody);
            }

            public static FalPollResult FailureResult(string errorMessage)
            {
                return new FalPollResult(false, errorMessage, null);
            }
        }

        /// <summary>
        /// Carries a single URL on success or an error message on failure; the other field stays
        /// null.
        /// </summary>
        public class FalUrlResult
        {
            public bool Success { get; }
            public string Url { get; }
            public string ErrorMessage { get; }

            public FalUrlResult(bool success, string url = null, string errorMessage = null)
            {
                Success = success;
                Url = url;
                ErrorMessage = errorMessage;
            }

            public static FalUrlResult SuccessResult(string url)
            {
                return new FalUrlResult(true, url, null);
            }

            public static FalUrlResult FailureResult(string errorMessage)
            {
                return new FalUrlResult(false, null, errorMessage);
            }
        }
    }
}
