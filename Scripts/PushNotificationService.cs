using System;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;

/// <summary>
/// Registers this device's push token with the backend so the server can notify the player.
/// Only mobile players receive a push token from their platform; desktop players have none and skip registration.
/// </summary>
public static class PushNotificationService
{
    /// <summary>The platform's push token for this device (null where the platform has no push service).</summary>
    public static string DeviceToken { get; private set; }

    /// <summary>Set by the mobile platform layer when its push service hands out a token.</summary>
    public static Func<UniTask<string>> TokenProvider { get; set; }

    public static string DeviceId => SystemInfo.deviceUniqueIdentifier;

    static bool registered;

    public static async UniTask InitializeAsync()
    {
        if (!Application.isMobilePlatform || TokenProvider == null)
        {
            Debug.Log($"[Push] No push service on {Application.platform}");
            return;
        }
        try
        {
            DeviceToken = await TokenProvider();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Push] Could not get a push token: {e.Message}");
        }
    }

    /// <summary>Fire-and-forget: sends the device token to the signed-in player's record.</summary>
    public static void RegisterWithBackend()
    {
        if (string.IsNullOrEmpty(DeviceToken)) return;
        RegisterAsync().Forget();
    }

    static async UniTaskVoid RegisterAsync()
    {
        var request = new DeviceTokenRequest
        {
            deviceId = DeviceId,
            token = DeviceToken,
            platform = Application.platform.ToString(),
        };
        var (success, _) = await BackendUtils.PostWithResultAsync<Player>("players/me/device-tokens", request);
        registered = success;
        Debug.Log(success ? "[Push] Device registered" : "[Push] Device registration failed");
    }

    /// <summary>Removes this device from the player's record (before sign-out, while the session still exists).</summary>
    public static async UniTask UnregisterFromBackend()
    {
        if (!registered) return;
        registered = !await BackendUtils.DeleteAsync("players/me/device-tokens/" + Uri.EscapeDataString(DeviceId));
    }
}
