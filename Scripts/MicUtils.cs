/*
 * Treats having at least one listed microphone device as permission; the request method is empty.
 */
using UnityEngine;
public static class MicUtils
{
    public static bool HasMicrophonePermission()
    {
        return Microphone.devices != null && Microphone.devices.Length > 0;
    }

    public static void RequestMicrophonePermission()
    {
    }
}
