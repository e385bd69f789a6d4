using UnityEngine;

/// <summary>
/// Tracks whether the main camera moved or rotated since the previous frame.
/// </summary>
[DefaultExecutionOrder(-50)]
internal sealed class SpeechBubbleCameraMotion : MonoBehaviour
{
    /// <summary>
    /// Position moves of up to 0.001 units per frame still count as stationary.
    /// </summary>
    private const float StationarySqrDist = 0.000001f;
    private const float StationaryMaxAngleDeg = 0.08f;

    private Vector3 lastPos;
    private Quaternion lastRot;
    private bool initialized;

    public static bool IsMainCameraStationary { get; private set; } = true;

    private void OnEnable()
    {
        // Re-seeds on enable, so a jump while disabled is not reported as motion.
        initialized = false;
    }

    private void LateUpdate()
    {
        Camera cam = Camera.main;
        if (cam == null)
            return;

        Transform t = cam.transform;
        if (!initialized)
        {
            lastPos = t.position;
            lastRot = t.rotation;
            initialized = true;
            IsMainCameraStationary = true;
            return;
        }

        bool posStationary = (t.position - lastPos).sqrMagnitude <= StationarySqrDist;
        bool rotStationary = Quaternion.Angle(t.rotation, lastRot) <= StationaryMaxAngleDeg;
        IsMainCameraStationary = posStationary && rotStationary;

        lastPos = t.position;
        lastRot = t.rotation;
    }
}
