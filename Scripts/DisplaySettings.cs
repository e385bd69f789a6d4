using System;
using UnityEngine;

/// <summary>
/// Windowed or full-screen display, remembered between sessions.
/// </summary>
public static class DisplaySettings
{
    private const string WindowedKey = "DisplayWindowed";

    /// <summary>Fires with the new mode (true = windowed) whenever it changes.</summary>
    public static event Action<bool> WindowedModeChangedEvent;

    public static bool IsWindowed => !Screen.fullScreen;

    public static void SetWindowed(bool windowed)
    {
        PlayerPrefs.SetInt(WindowedKey, windowed ? 1 : 0);
        PlayerPrefs.Save();
        if (IsWindowed == windowed) return;
        Screen.fullScreen = !windowed;
        WindowedModeChangedEvent?.Invoke(windowed);
    }

    /// <summary>Applies the saved mode (full screen when none was saved).</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void ApplySaved()
    {
        if (Application.isMobilePlatform || !PlayerPrefs.HasKey(WindowedKey)) return;
        bool windowed = PlayerPrefs.GetInt(WindowedKey, 0) == 1;
        if (IsWindowed != windowed) Screen.fullScreen = !windowed;
    }
}
