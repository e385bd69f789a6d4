using System;
using Cysharp.Threading.Tasks;

/// <summary>
/// One platform's sign-in: cached tokens, silent refresh, the interactive login and sign-out.
/// <see cref="BackendAuthProvider"/> owns the refresh timing; a platform only keeps and renews its tokens.
/// </summary>
public interface IAuthPlatform
{
    /// <summary>The platform's last token response, or null before sign-in.</summary>
    object AuthResult { get; }

    /// <summary>Loads any cached session; no network.</summary>
    UniTask InitializeAsync();

    /// <summary>The current access token, or null when signed out.</summary>
    string GetAccessToken();

    /// <summary>When the current access token expires (MinValue when there is none).</summary>
    DateTimeOffset GetExpiresOn();

    /// <summary>Renews the access token without the player; false when there is no session to renew.</summary>
    UniTask<bool> TryRefreshAsync();

    /// <summary>Runs the platform's login UI; true once a session exists.</summary>
    UniTask<bool> InteractiveLoginAsync();

    /// <summary>Forgets the session and its cache.</summary>
    UniTask SignOutAsync();
}
