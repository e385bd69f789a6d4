using UnityEngine;

/// <summary>On-screen camera stick (touch devices): its deflection, x and y in -1..1, zero when untouched.</summary>
public class CameraJoystickUI : MonoBehaviour
{
    public static Vector2 Value { get; set; }

    private void OnDisable() => Value = Vector2.zero;
}
