/*
 * The orientation methods have empty bodies, and OpenAppSettings only logs a warning. Any platform
 * other than Android or iPhone counts as desktop, including the editor.
 */
using UnityEngine;

public static class MobileUtils
{
    public static void ForceLandscape()
    {
    }

    public static void ForcePortrait()
    {
    }

    public static void UnlockOrientation()
    {
    }

    public static bool IsDesktopPlatform()
    {
        return Application.platform != RuntimePlatform.Android && 
               Application.platform != RuntimePlatform.IPhonePlayer;
    }

    public static void OpenAppSettings()
    {
        Debug.LogWarning("OpenAppSettings is only supported on iOS and Android platforms.");
    }
}
