/*
 * Provides typed wrappers over CoreServices.Http for endpoints relative to the auth service's API
 * base URL. Each wrapper builds the URL with GetUrl, adds bearer and no-cache headers from
 * GetAuthHeaders, and serializes and deserializes with Newtonsoft.Json. A BackendHttpException
 * becomes a logged error plus a default, false or failure-tuple result, while any other exception
 * reaches the caller. Each call is made once, with no retry loop.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelnoRo;

public static class BackendUtils
{
    /// <summary>
    /// Inserts exactly one '/' between the base URL and the endpoint, so endpoint "items" becomes
    /// ApiBaseUrl + "/items".
    /// </summary>
    private static string GetUrl(string endpoint)
    {
        return CoreServices.Auth!.ApiBaseUrl + "/" + endpoint;
    }

    /// <summary>
    /// Authorization is always sent, even with a null or empty token, unlike BackendNetworkUtils,
    /// which omits the header in that case.
    /// </summary>
    private static async Task<Dictionary<string, string>> GetAuthHeaders()
    {
        var token = await CoreServices.Auth!.AcquireTokenAsync();
        return new Dictionary<string, string>
        {
            { "Authorization", "Bearer " + token },
            { "Cache-Control", "no-cache, no-store" }
        };
    }

    #region HTTP Wrappers

    public static async Task<T?> GetAsync<T>(string endpoint, bool silent404 = false)
    {
        // Appends a "_" query parameter set to the current Unix milliseconds so repeated GETs
        // differ. "items?page=2" becomes "items?page=2&_=<ms>", and "items" becomes
        // "items?_=<ms>".
        var separator = endpoint.Contains("?") ? "&" : "?";
        var url = GetUrl($"{endpoint}{separator}_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        try
        {
            var headers = await GetAuthHeaders();
            var response = await CoreServices.Http!.GetStringAsync(url, headers);
            // When T is string, the raw body is returned without any JSON parsing.
            if (typeof(T) == typeof(string))
                return (T)(object)response;
            return JsonConvert.DeserializeObject<T>(response);
        }
        catch (BackendHttpException httpEx)
            when (silent404 && httpEx.Message.Contains("404"))
        {
            // A silent 404 is matched by looking for "404" anywhere in the exception message,
            // which starts with "HTTP <status>". On a match, the method returns default without
            // logging.
            return default;
        }
        catch (BackendHttpException httpEx)
        {
            CoreServices.Logger!.LogError("[BackendUtils] GET " + endpoint + " failed: " + httpEx.Message);
            return default;
        }
    }

    /// <summary>
    /// Drops the success flag, so a failed call and a body that deserializes to null both return
    /// default.
    /// </summary>
    public static async Task<T> PostAsync<T>(string endpoint, object? payload = null)
    {
        var (success, result) = await PostWithResultAsync<T>(endpoint, payload);
        return result;
    }

    public static async Task<(bool Success, T? Data)> PostWithResultAsync<T>(string endpoint, object? payload = null)
    {
        var url = GetUrl(endpoint);

        try
        {
            var headers = await GetAuthHeaders();
            headers["Content-Type"] = "application/json";
            // A null payload sends an empty string as the body.
            var json = payload != null ? JsonConvert.SerializeObject(payload) : "";
            var responseBody = await CoreServices.Http!.PostJsonAsync(url, json, headers);
            var data = JsonConvert.DeserializeObject<T>(responseBody);
            // A null deserialization of a non-empty body is only logged, with at most 500
            // characters of the response, and the call is still reported as successful.
            if (data == null && !string.IsNullOrEmpty(responseBody))
            {
                CoreServices.Logger!.LogWarning(
                    $"[BackendUtils] Deserialization returned null for {typeof(T).Name}. "
                    + $"Raw response: {responseBody.Substring(0, Math.Min(responseBody.Length, 500))}"
                );
            }
            return (true, data);
        }
        catch (BackendHttpException httpEx)
        {
            CoreServices.Logger!.LogError($"[BackendUtils] POST {endpoint} failed: " + httpEx.Message);
            return (false, default);
        }
    }

    /// <summary>Like <see cref="PostWithResultAsync{T}"/> but without auth headers, for unauthenticated endpoints.</summary>
    public static async Task<(bool Success, string? ErrorMessage)> PostPublicAsync(string endpoint, object? payload = null)
    {
        // The response body is discarded. On failure, the exception message is returned so the
        // caller can show it.
        var url = GetUrl(endpoint);

        try
        {
            var headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" };
            var json = payload != null ? JsonConvert.SerializeObject(payload) : "";
            await CoreServices.Http!.PostJsonAsync(url, json, headers);
            return (true, null);
        }
        catch (BackendHttpException httpEx)
        {
            CoreServices.Logger!.LogError($"[BackendUtils] POST {endpoint} failed: " + httpEx.Message);
            return (false, httpEx.Message);
        }
    }

    public static async Task<T> PostMultipartAsync<T>(string endpoint,
        Dictionary<string, string> formFields, FileUploadData fileData)
    {
        var url = GetUrl(endpoint);

        // Missing file bytes stop the call before any token is requested or request is made.
        if (fileData.Data == null)
        {
            CoreServices.Logger!.LogError("FileUploadData.Data must be set");
            return default;
        }

        try
        {
            var headers = await GetAuthHeaders();

            var formFieldsDict = new Dictionary<string, object>();
            foreach (var field in formFields)
            {
                // Null or empty form values are left out of the form entirely.
                if (!string.IsNullOrEmpty(field.Value))
                    formFieldsDict[field.Key] = field.Value;
            }
            // The file part always uses the key "file", replacing any form field of the same name.
            formFieldsDict["file"] = new ValueTuple<byte[], string, string>(fileData.Data, fileData.FileName, fileData.MimeType);

            var responseString = await CoreServices.Http!.PostMultipartAsync(url, formFieldsDict, headers);
            return JsonConvert.DeserializeObject<T>(responseString);
        }
        catch (BackendHttpException httpEx)
        {
            CoreServices.Logger!.LogError("[BackendUtils] POST multipart " + endpoint + " failed: " + httpEx.Message);
            return default;
        }
    }

    public static async Task<bool> DeleteAsync(string endpoint)
    {
        var url = GetUrl(endpoint);

        try
        {
            var headers = await GetAuthHeaders();
            // The client's boolean result is returned as is; only a BackendHttpException is turned
            // into false.
            return await CoreServices.Http!.DeleteAsync(url, headers);
        }
        catch (BackendHttpException httpEx)
        {
            CoreServices.Logger!.LogError("[BackendUtils] DELETE " + endpoint + " failed: " + httpEx.Message);
            return false;
        }
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Returns a constant; nothing is read from configuration.
    /// </summary>
    public static string GetRedirectUri()
    {
        return "http://localhost";
    }

    /// <summary>
    /// Returns a constant file name with no directory part.
    /// </summary>
    public static string GetCacheFileName()
    {
        return "df_auth_clerk.json";
    }

    // Upload data structure
    public class FileUploadData
    {
        /// <summary>
        /// Must be non-null for PostMultipartAsync to send anything. FileName and MimeType are
        /// passed through without checks.
        /// </summary>
        public byte[] Data { get; set; }
        public string FileName { get; set; }
        public string MimeType { get; set; }
    }

    #endregion
}
