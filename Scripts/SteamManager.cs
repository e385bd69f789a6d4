using Steamworks;
using UnityEngine;

/// <summary>
/// Owns the Steam API for the app's lifetime: initialises it once, pumps its callbacks every frame and shuts it
/// down on exit. Initialized stays false when the Steam client is not running.
/// </summary>
[DisallowMultipleComponent]
public class SteamManager : MonoBehaviour
{
    private static SteamManager s_instance;
    private bool m_bInitialized;

    public static bool Initialized => s_instance != null && s_instance.m_bInitialized;

    private void Awake()
    {
        if (s_instance != null)
        {
            Destroy(gameObject);
            return;
        }
        s_instance = this;
        DontDestroyOnLoad(gameObject);

        m_bInitialized = SteamAPI.Init();
        if (!m_bInitialized)
        {
            Debug.Log("[Steamworks.NET] SteamAPI.Init() failed: the Steam client is not running. Store purchases use web checkout.");
        }
    }

    private void OnDestroy()
    {
        if (s_instance != this) return;
        s_instance = null;
        if (!m_bInitialized) return;
        SteamAPI.Shutdown();
    }

    private void Update()
    {
        if (!m_bInitialized) return;
        SteamAPI.RunCallbacks();
    }
}
