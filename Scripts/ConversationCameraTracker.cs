using UnityEngine;

/// <summary>
/// Keeps an over-the-shoulder conversation shot on a moving speaker: the camera and its aim keep the
/// offsets they had from the speaker's head when the shot was chosen, and follow the head smoothly.
/// </summary>
public class ConversationCameraTracker
{
    private const float Smoothing = 4f;
    private Vector3 cameraOffset;
    private Vector3 lookAtOffset;
    private bool active;
    private float minPlayerDistance = 0.3f;

    public bool IsActive => active;

    public void Activate(Vector3 targetHead, Vector3 cameraPosition, Vector3 lookAtPosition, float scaleFactor)
    {
        cameraOffset = cameraPosition - targetHead;
        lookAtOffset = lookAtPosition - targetHead;
        minPlayerDistance = 0.3f * Mathf.Max(0.05f, scaleFactor);
        active = true;
    }

    public void Update(Transform follow, Transform lookAt, Vector3 targetHead, Vector3 playerPosition)
    {
        if (!active || follow == null || lookAt == null) return;
        float k = 1f - Mathf.Exp(-Smoothing * Time.deltaTime);
        var desiredCamera = targetHead + cameraOffset;
        if ((desiredCamera - playerPosition).sqrMagnitude < minPlayerDistance * minPlayerDistance)
            desiredCamera += (desiredCamera - targetHead).normalized * minPlayerDistance;
        follow.position = Vector3.Lerp(follow.position, desiredCamera, k);
        lookAt.position = Vector3.Lerp(lookAt.position, targetHead + lookAtOffset, k);
    }

    public void Stop() => active = false;
}
