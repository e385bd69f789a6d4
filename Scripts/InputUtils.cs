using UnityEngine;
using UnityEngine.EventSystems;

public static class InputUtils
{
    /// <summary>
    /// Seconds allowed between taps; unused while double tap detection is disabled.
    /// </summary>
    private const float DoubleTapWindow = 0.4f;
    private static float lastTapTime = 0f;

    // Detect if running on mobile or mobile simulator
    public static bool IsMobileOrSimulator => Application.isMobilePlatform ||
        UnityEngine.Device.Application.platform == RuntimePlatform.Android ||
        UnityEngine.Device.Application.platform == RuntimePlatform.IPhonePlayer;

    // Detect keyboard shortcuts or modifier keys
    public static bool IsModifierOrSpecialKey()
    {
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
            || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
            || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)
            || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab);
    }

    // Double tap is disabled: input handling on the mobile simulator is
    // unreliable, so this always reports no double tap.
    public static bool DoubleTapDetected()
    {
        return false;
    }

    // Unified input handling for both PC/Mac and mobile
    public static bool GetPointerInput(out Vector2 position, out bool isOverGameObject)
    {
        position = Vector2.zero;
        isOverGameObject = false;

        // Always reads the mouse position and always reports true; on touch devices Unity maps the
        // first touch to the mouse.
        position = Input.mousePosition;
        // Throws if no EventSystem exists in the scene, unlike IsAnyTouchOverUI.
        isOverGameObject = EventSystem.current.IsPointerOverGameObject();
        return true;
    }

    // Handle pinch-to-zoom gesture detection
    public static bool IsPinching() => Input.touchCount == 2;

    // Get pinch delta
    public static float GetPinchDelta()
    {
        if (Input.touchCount != 2) return 0f;

        Touch touch0 = Input.GetTouch(0);
        Touch touch1 = Input.GetTouch(1);

        // Subtracting this frame's movement gives each finger's previous position.
        Vector2 prevPos0 = touch0.position - touch0.deltaPosition;
        Vector2 prevPos1 = touch1.position - touch1.deltaPosition;

        float prevMag = (prevPos0 - prevPos1).magnitude;
        float currentMag = (touch0.position - touch1.position).magnitude;

        // Example: fingers 100 px apart last frame and 130 px now give +30.
        return currentMag - prevMag; // Positive for zoom in, negative for zoom out
    }

    // Handle pointer down (mouse click or touch began)
    public static bool GetPointerDown() => Input.GetMouseButtonDown(0);

    // Get current pointer position (mouse or touch)
    public static bool TryGetPointerPosition(out Vector2 position)
    {
        position = Input.mousePosition;
        return true;
    }

    // Get delta for two-finger drag (average of two touches)
    public static Vector2 GetTwoFingerDragDelta()
    {
        if (Input.touchCount != 2)
        {
            return Vector2.zero;
        }

        Touch t0 = Input.GetTouch(0);
        Touch t1 = Input.GetTouch(1);

        // Averages both fingers' movement: deltas (10,0) and (20,0) give (15,0).
        return (t0.deltaPosition + t1.deltaPosition) * 0.5f;
    }

    // Detect a two finger press beginning
    public static bool IsTwoFingerBegan()
    {
        if (Input.touchCount != 2)
        {
            return false;
        }

        // Only the second touch's phase is checked, so this fires when the second finger lands
        // while the first is already down.
        var t1 = Input.GetTouch(1);
        return t1.phase == TouchPhase.Began;
    }

    // Check if any touch is currently over a UI element, testing each
    // finger by its own id.
    public static bool IsAnyTouchOverUI()
    {
        if (EventSystem.current == null)
        {
            return false;
        }

        for (int i = 0; i < Input.touchCount; i++)
        {
            int fingerId = Input.GetTouch(i).fingerId;
            // The finger id must be passed; the parameterless overload tests only the mouse
            // pointer.
            if (EventSystem.current.IsPointerOverGameObject(fingerId))
            {
                return true;
            }
        }

        return false;
    }
}
