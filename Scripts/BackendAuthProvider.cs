using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Thin wrapper around the platform-specific authentication provider.
/// All auth logic lives in the platform implementations; this class handles
/// lifecycle, token refresh coordination, and the public API surface.
/// </summary>
public class BackendAuthProvider : Singleton<BackendAuthProvider>
{
    public string ApiBaseUrl => BackendAuthSettings.ApiBaseUrl;

    private IAuthPlatform platform;
    /// <summary>
    /// Created lazily on first access, so every member that touches Platform works even before
    /// Awake has run.
    /// </summary>
    private IAuthPlatform Platform => platform ??= CreatePlatform();

    private static IAuthPlatform CreatePlatform() => new PCAuthPlatform();

    public object AuthResult => Platform?.AuthResult;

    protected override void Awake()
    {
        base.Awake();
        // Discarding the property read forces the platform to exist before anything calls into it.
        _ = Platform; // ensure platform is created early
    }

    public void Initialize()
    {
    }

    public async UniTask<RemoteConfigResult> InitializeAsync()
    {
        var result = await BackendAuthSettings.InitializeFromRemoteConfig();
        // On any failure the platform is never initialized, so no token or login call should
        // follow a non-Success result.
        if (result != RemoteConfigResult.Success)
        {
            Debug.LogError("[Backend] Remote config initialization failed - app version may not be supported");
            return result;
        }

        await Platform.InitializeAsync();
        return result;
    }

    /// <summary>
    /// Tokens are treated as stale two minutes before expiry, e.g. one expiring at 12:10 is
    /// refreshed from 12:08 on, so a request is not sent with a token that lapses in flight.
    /// </summary>
    static readonly TimeSpan RefreshSkew = TimeSpan.FromMinutes(2);

    private bool HasFreshToken()
    {
        return !string.IsNullOrEmpty(Platform.GetAccessToken())
            && DateTimeOffset.UtcNow < Platform.GetExpiresOn() - RefreshSkew;
    }

    /// <summary>Acquire a valid access token, trying silent refresh first.</summary>
    public async UniTask<string> TryAcquireTokenAsync()
    {
        if (HasFreshToken())
            return Platform.GetAccessToken();

        // Returns null when refresh fails, which lets callers tell "no session" apart from a valid
        // token.
        bool success = await Platform.TryRefreshAsync();
        return success ? Platform.GetAccessToken() : null;
    }

    /// <summary>
    /// Acquire a valid access token, attempting silent refresh first.
    /// </summary>
    public async UniTask<string> AcquireTokenAsync()
    {
        if (HasFreshToken())
            return Platform.GetAccessToken();

        // The refresh result is ignored, so the caller may get a stale, empty or null token back.
        await Platform.TryRefreshAsync();
        return Platform.GetAccessToken();
    }

    /// <summary>Present the platform's interactive login UI.</summary>
    public async UniTask<bool> InteractiveLoginAsync()
    {
        return await Platform.InteractiveLoginAsync();
    }

    /// <summary>Platform sign-out (clear cache / local session).</summary>
    public async UniTask SignOutAsync()
    {
        await Platform.SignOutAsync();
    }
}
