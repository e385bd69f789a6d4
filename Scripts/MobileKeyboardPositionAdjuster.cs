using UnityEngine;
using System.Collections;

/// <summary>
/// Attach this script to a UI Panel (a RectTransform) that you want to automatically
/// move up when the mobile keyboard is visible (to prevent getting hidden).
///
/// You must have a MobileKeyboardDetector in the scene (either on one of your
/// objects or a standalone empty GameObject).
/// </summary>
public class MobileKeyboardPositionAdjuster : MonoBehaviour
{
    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private Canvas canvas;

    [Tooltip("When enabled, layout behaves as if the keyboard is visible (useful in Editor / without a real keyboard).")]
    [SerializeField] private bool debugForceKeyboardUp;

    private Vector2 originalAnchoredPosition;
    private bool hasInitialized = false;

    /// <summary>
    /// rectTransform must be assigned in the Inspector, because both the canvas lookup and the
    /// saved position read it.
    /// </summary>
    private void Awake()
    {
        // Auto-find if not assigned
        if (canvas == null)
            canvas = rectTransform.GetComponentInParent<Canvas>();

        // Store the original anchored position so we can return to it
        // when the keyboard is hidden.
        originalAnchoredPosition = rectTransform.anchoredPosition;
        hasInitialized = true;
    }

    private void Start()
    {
        // Subscribe to keyboard state changes
        MobileKeyboardDetector.OnKeyboardStateChanged += OnKeyboardStateChanged;

        // If the keyboard is already visible at startup, we can immediately adjust
        if (EffectiveKeyboardVisible(MobileKeyboardDetector.IsKeyboardVisible))
        {
            AdjustPosition();
        }
    }

    /// <summary>
    /// The event is static, so it keeps a reference to this component until it is removed here.
    /// Otherwise later events would reach a destroyed object.
    /// </summary>
    private void OnDestroy()
    {
        // Unsubscribe to avoid memory leaks
        MobileKeyboardDetector.OnKeyboardStateChanged -= OnKeyboardStateChanged;
    }

    private void OnKeyboardStateChanged(bool isVisible)
    {
        // Events that arrive before the original position is saved are dropped, so that position
        // is never overwritten.
        if (!hasInitialized)
            return;

        // With debugForceKeyboardUp on, a "hidden" event still moves the panel up, so it never
        // returns to its original spot.
        StartCoroutine(AdjustPositionRoutine(EffectiveKeyboardVisible(isVisible), 2));
    }

    private bool EffectiveKeyboardVisible(bool fromDetector) =>
        debugForceKeyboardUp || fromDetector;

    /// <summary>
    /// Each yield waits one frame. A count of 0 applies the change at once, inside StartCoroutine.
    /// </summary>
    private IEnumerator AdjustPositionRoutine(bool isVisible, int waitFrameCount = 2)
    {
        // Wait a frame or two for the layout to update before we move the UI
        for (int i = 0; i < waitFrameCount; i++)
            yield return null;

        if (isVisible)
        {
            // Keyboard is visible, so move this panel up
            AdjustPosition();
        }
        else
        {
            // Keyboard is hidden, so return this panel to its original position
            rectTransform.anchoredPosition = originalAnchoredPosition;
        }
    }

    private void AdjustPosition()
    {
        // GetKeyboardHeightPixels returns the keyboard height in physical device pixels.
        // Convert to UI units by dividing by scaleFactor, so it matches RectTransform coordinates.
        float localKeyboardHeight = GetKeyboardHeightPixels() / canvas.scaleFactor;

        // Move the UI panel up by the keyboard height (in UI units).
        // We want it to be above the keyboard, so we set its anchoredPosition.y to that amount.
        Vector2 newPos = originalAnchoredPosition;
        // Y is replaced by the keyboard height, not added to the original Y; X stays at its
        // original value. For example, 1036 pixels at a scaleFactor of 2 gives a Y of 518.
        newPos.y = localKeyboardHeight;
        rectTransform.anchoredPosition = newPos;
    }

    private int GetKeyboardHeightPixels()
    {
        // A square screen counts as landscape.
        bool isPortrait = Screen.height > Screen.width;

        if (isPortrait)
            return 1036;
        else
            return 560;
    }
}
