/*
 * Drives the startup sign-in sequence from Start and reports its outcome through static events. It
 * first resolves the backend URL via remote config and stops with VersionMismatch or
 * BackendUnreachable if that fails. It then routes core-service token requests through
 * BackendAuthProvider, sets up push notifications, tries a cached token and fetches the player to
 * confirm the backend answers. Only after all that does it register push, tag analytics with the
 * player id and raise LoginSuccessful. NotifyLoginSuccess repeats those final steps for logins
 * completed elsewhere, and a subscriber attached after an event fires does not see it.
 */
using System;
using Cysharp.Threading.Tasks;
using GameAnalyticsSDK;
using UnityEngine;

/// <summary>
/// Backend authentication connection that uses <see cref="BackendAuthProvider"/>
/// for all authentication. The provider internally delegates to the active
/// <see cref="IAuthPlatform"/> implementation.
/// </summary>
public class BasicBackendAuthConnection : MonoBehaviour
{
    [SerializeField] bool allowLog;

    public static event Action LoginSuccessful;
    public static event Action<string> LoginFailed;
    public static event Action BackendUnreachable;
    public static event Action ConnectionLost;
    public static event Action VersionMismatch;

    public string ApiBaseUrl => Singleton<BackendAuthProvider>.Obj.ApiBaseUrl;

    /// <summary>
    /// Moves to the main thread before raising ConnectionLost, so subscribers run there no matter
    /// which thread calls the core-services hook.
    /// </summary>
    static async UniTaskVoid RaiseConnectionLostOnMainThread()
    {
        await UniTask.SwitchToMainThread();
        ConnectionLost?.Invoke();
    }

    void Start()
    {
        // The sequence runs detached, so Start returns before sign-in has finished.
        StartAsync().Forget();
    }

    async UniTask StartAsync()
    {
        // Set up authentication (remote config resolves backend URL first)
        Singleton<BackendAuthProvider>.Obj.Initialize();
        var configResult = await Singleton<BackendAuthProvider>.Obj.InitializeAsync();

        // Both failure results stop the sequence before any service is wired, so no token request
        // or player fetch happens.
        if (configResult == RemoteConfigResult.VersionNotFound)
        {
            VersionMismatch?.Invoke();
            return;
        }

        if (configResult == RemoteConfigResult.NetworkError)
        {
            BackendUnreachable?.Invoke();
            return;
        }

        // Wire AuthBridge before PushNotificationService so core services
        // acquire tokens through BackendAuthProvider (supports silent token refresh)
        PelnoRo.CoreServices.Auth = new AuthBridge();

        // The stored hook only starts the main-thread hop and returns at once.
        PelnoRo.CoreServices.BackendUnreachable = () => RaiseConnectionLostOnMainThread().Forget();

        // Initialize push notifications before loading any backend data.
        await PushNotificationService.InitializeAsync();

        // On a fresh install there are no cached tokens, so this returns null.
        // Callers must invoke InteractiveLoginAsync() to present the login flow.
        var token = await Singleton<BackendAuthProvider>.Obj.TryAcquireTokenAsync();

        // Push registration, analytics and LoginSuccessful are all skipped on this path.
        if (token == null)
        {
            LoginFailed?.Invoke("No cached credentials");
            return;
        }

        if (allowLog)
        {
            Debug.Log("ACCESS_TOKEN acquired (" + token.Length + " chars)");
            DebugJwt(token);
        }

        // Pre-load player data via provider to confirm backend is reachable
        var player = await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
        // A null player after a valid token is treated as the backend being down, not as an auth
        // failure.
        if (player == null)
        {
            Debug.LogError($"[Auth] Backend unreachable at {Singleton<BackendAuthProvider>.Obj.ApiBaseUrl}");
            BackendUnreachable?.Invoke();
            return;
        }

        PushNotificationService.RegisterWithBackend();

        SetSingularUserId();
        InitializeGameAnalytics(player);
        LoginSuccessful?.Invoke();
    }

    /// <summary>
    /// Mirrors the end of StartAsync; analytics is set only when a player is already loaded, while
    /// LoginSuccessful fires either way.
    /// </summary>
    public static void NotifyLoginSuccess()
    {
        PushNotificationService.RegisterWithBackend();
        SetSingularUserId();
        var player = Singleton<PlayerManager>.Obj?.CurrentPlayer;
        if (player != null) InitializeGameAnalytics(player);
        LoginSuccessful?.Invoke();
    }

    static void SetSingularUserId()
    {
        // The null-conditionals make this do nothing when there is no manager, player or id.
        var playerId = Singleton<PlayerManager>.Obj?.CurrentPlayer?.playerId;
        if (!string.IsNullOrEmpty(playerId))
            Singular.SingularSDK.SetCustomUserId(playerId);
    }

    static void InitializeGameAnalytics(PelnoRo.Models.Player player)
    {
        GameAnalytics.SetCustomId(player.playerId);
        GameAnalytics.Initialize();
        GameAnalytics.SetCustomDimension01(player.isInternal ? "internal" : "external");
    }

    [ContextMenu("Sign Out")]
    public async void SignOut()
    {
        // Push is unregistered before the session is cleared, so that backend call runs while
        // still signed in.
        await PushNotificationService.UnregisterFromBackend();
        await Singleton<BackendAuthProvider>.Obj.SignOutAsync();
    }

    static void DebugJwt(string accessToken)
    {
        try
        {
            var parts = accessToken.Split('.');
            if (parts.Length < 2)
            {
                Debug.LogWarning("Bad JWT");
                return;
            }

            // JWT segments are base64url, so '-' and '_' are mapped back and padding restored: a
            // 22-character segment gives 22 % 4 = 2 and gets "==", a 23-character one gets "=",
            // and a remainder of 1 is left as is, so Convert throws and the catch logs it.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }

            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            Debug.Log("<color=#00FFFF>JWT payload</color>: " + json);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Decode JWT failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Adapter that gives the core services the provider's base URL and tokens; each call reads the
    /// singleton again, so a URL changed after wiring is still seen.
    /// </summary>
    class AuthBridge : PelnoRo.ICoreAuthProvider
    {
        public string ApiBaseUrl => Singleton<BackendAuthProvider>.Obj.ApiBaseUrl;

        /// <summary>
        /// Returns the cached token when more than two minutes remain before expiry, and otherwise
        /// refreshes first.
        /// </summary>
        public async System.Threading.Tasks.Task<string> AcquireTokenAsync()
            => await Singleton<BackendAuthProvider>.Obj.AcquireTokenAsync();
    }
}
