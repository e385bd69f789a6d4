using UnityEngine;

/// <summary>
/// Holds the mobile keyboard visibility state and the event that reports when it changes.
/// </summary>
public class MobileKeyboardDetector : MonoBehaviour
{
    // Static event that other scripts can subscribe to.
    public static event System.Action<bool> OnKeyboardStateChanged;

    // A public static property that can be checked anywhere in your code.
    public static bool IsKeyboardVisible { get; private set; } = false;
}
