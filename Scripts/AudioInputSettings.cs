using System.Linq;
using UnityEngine;

/// <summary>
/// Manages speech-to-text settings stored in PlayerPrefs.
/// </summary>
public static class AudioInputSettings
{
    private const string MicrophoneDeviceKey = "SelectedMicrophoneDevice";

    public static string GetSelectedDevice()
    {
        // When no device has been saved, this returns the empty default.
        var savedDevice = PlayerPrefs.GetString(MicrophoneDeviceKey, "");
        
        // If no setting saved or the device is gone, default to the first available
        if (string.IsNullOrEmpty(savedDevice) || !IsDeviceAvailable(savedDevice))
        {
            // The fallback is not saved. With no microphones this returns an empty string.
            return Microphone.devices.Length > 0 ? Microphone.devices[0] : "";
        }
        
        return savedDevice;
    }

    public static void SetSelectedDevice(string deviceName)
    {
        PlayerPrefs.SetString(MicrophoneDeviceKey, deviceName);
        // Save writes to disk now, so the choice survives a crash before a normal quit.
        PlayerPrefs.Save();
    }

    public static bool IsDeviceAvailable(string deviceName)
    {
        // Needs an exact, case-sensitive name match.
        return Microphone.devices.Contains(deviceName);
    }

    public static string[] GetAvailableDevices()
    {
        return Microphone.devices;
    }

    /// <summary>
    /// Clears the saved speech-to-text settings.
    /// </summary>
    public static void ClearSelection()
    {
        PlayerPrefs.DeleteKey(MicrophoneDeviceKey);
        PlayerPrefs.Save();
    }
}
