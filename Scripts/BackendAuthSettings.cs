/*
 * Holds the backend connection settings: auth endpoints built from one host string, a table
 * mapping each environment to a base URL, and the current API base URL. ApiBaseUrl starts at the
 * Dev URL and is rewritten in two ways. Setting CurrentEnvironment, or LocalPort while Local is
 * selected, recomputes it from the table. InitializeFromRemoteConfig replaces it with whatever
 * text the config endpoint returns. Whichever runs last wins, so a later environment change
 * overrides the remote value and the reverse.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public enum BackendEnvironment
{
    Production,
    Staging,
    Dev,
    Local,
    DevQuaronia
}

/// <summary>
/// Result of remote config initialization.
/// </summary>
public enum RemoteConfigResult
{
    /// <summary>Backend URL fetched from API. Proceed normally.</summary>
    Success,
    /// <summary>Current app version has no backend mapping. Show update screen.</summary>
    VersionNotFound,
    /// <summary>Network error fetching config. Retry / show connection error.</summary>
    NetworkError
}

public static class BackendAuthSettings
{
    public static string ClerkFrontendApi = "clerk.game-studio.example";
    public static string ClientId = "YOUR_CLERK_CLIENT_ID";

    private const string ProductionUrl = "https://cloud.game-studio.example";
    private const string StagingUrl = "https://staging.cloud.game-studio.example";
    private const string DevUrl = "https://development.cloud.game-studio.example";
    private const string DevQuaroniaUrl = "https://webapp-dev-personal.game-studio.example";
    private const int DefaultLocalPort = 7275;

    /// <summary>
    /// Starts at the Dev URL, matching the default of _currentEnvironment, so reads before any
    /// environment change or remote fetch still get an address.
    /// </summary>
    public static string ApiBaseUrl { get; private set; } = DevUrl;

    public static string AuthorizeEndpoint => $"https://{ClerkFrontendApi}/oauth/authorize";
    public static string TokenEndpoint => $"https://{ClerkFrontendApi}/oauth/token";
    public static string SignInUrl => $"https://{ClerkFrontendApi}/sign-in";
    public static string SignUpUrl => $"https://{ClerkFrontendApi}/sign-up";

    public static string[] DefaultScopes = { "openid", "profile", "email", "offline_access" };

    private static BackendEnvironment _currentEnvironment = BackendEnvironment.Dev;
    private static int _localPort = DefaultLocalPort;

    public static string RedirectUri => BackendUtils.GetRedirectUri();
    private static string LocalUrl => $"https://localhost:{LocalPort}";

    public static BackendEnvironment CurrentEnvironment
    {
        get => _currentEnvironment;
        set
        {
            _currentEnvironment = value;
            UpdateApiBaseUrl();
        }
    }

    public static int LocalPort
    {
        get => _localPort;
        set
        {
            _localPort = value;
            // Only the Local URL uses the port, so in other environments the new port is just
            // stored until Local is chosen and the environment setter recomputes the URL.
            if (_currentEnvironment == BackendEnvironment.Local)
                UpdateApiBaseUrl();
        }
    }

    public static string CacheFileName => BackendUtils.GetCacheFileName();

    public static string GetUrlForEnvironment(BackendEnvironment env)
    {
        // Any value outside the five named members, such as a cast integer, falls back to the
        // Staging URL instead of throwing.
        return env switch
        {
            BackendEnvironment.Production => ProductionUrl,
            BackendEnvironment.Staging => StagingUrl,
            BackendEnvironment.Dev => DevUrl,
            BackendEnvironment.Local => LocalUrl,
            BackendEnvironment.DevQuaronia => DevQuaroniaUrl,
            _ => StagingUrl
        };
    }

    private static void UpdateApiBaseUrl()
    {
        ApiBaseUrl = GetUrlForEnvironment(_currentEnvironment);
    }

    /// <summary>
    /// Fetches the backend URL from the API based on the app version.
    /// The API returns the full cloud URL directly (e.g. "https://cloud.game-studio.example").
    /// </summary>
    public static async UniTask<RemoteConfigResult> InitializeFromRemoteConfig()
    {
        string appVersion = Application.version;
        string configUrl = "https://cloud.game-studio.example/public/backend-url";

        using var request = UnityWebRequest.Get(configUrl);
        // The app's version string is sent as a header, and the server's answer depends on it.
        request.SetRequestHeader("X-App-Version", appVersion);
        try
        {
            await request.SendWebRequest();
        }
        catch (UnityWebRequestException)
        {
            // The request still holds its result and response code, which are checked below.
        }

        // A transport failure or any status other than 200 counts as failure; for example, a 500
        // yields NetworkError, and only a 404 is read as an unsupported version.
        if (request.result != UnityWebRequest.Result.Success || request.responseCode != 200)
        {
            if (request.responseCode == 404)
            {
                // No backend mapping for this app version — unsupported
                Debug.LogError($"[Backend] No backend mapping for v{appVersion} — version not supported");
                return RemoteConfigResult.VersionNotFound;
            }

            Debug.LogError($"[Backend] Failed to fetch config for v{appVersion}: {request.error} (HTTP {request.responseCode})");
            return RemoteConfigResult.NetworkError;
        }

        // The whole response body is taken as the URL with no trimming or format check, and only
        // an empty body is rejected.
        string url = request.downloadHandler.text;
        if (string.IsNullOrEmpty(url))
        {
            Debug.LogError($"[Backend] Invalid config response for v{appVersion}");
            return RemoteConfigResult.NetworkError;
        }

        // Overwrites any URL chosen through CurrentEnvironment until that setter runs again.
        ApiBaseUrl = url;
        Debug.Log($"[Backend] v{appVersion} targeting: {ApiBaseUrl}");
        return RemoteConfigResult.Success;
    }
}
