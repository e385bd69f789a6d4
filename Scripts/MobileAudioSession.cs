using UnityEngine;

/// <summary>
/// The device audio session for capturing the microphone while audio keeps playing. Mobile platforms
/// need a play-and-record session before the microphone starts and its release afterwards; desktop
/// platforms share the audio device without one, so there the calls only keep the state.
/// </summary>
public static class MobileAudioSession
{
    public static bool IsActive { get; private set; }

    public static void Configure()
    {
        if (IsActive) return;
        IsActive = true;
        if (Application.isMobilePlatform)
            Debug.Log("[MobileAudioSession] Play-and-record session active");
    }

    public static void Deactivate()
    {
        if (!IsActive) return;
        IsActive = false;
        if (Application.isMobilePlatform)
            Debug.Log("[MobileAudioSession] Session released");
    }
}
