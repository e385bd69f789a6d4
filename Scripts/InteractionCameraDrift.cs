using UnityEngine;

/// <summary>
/// Slow drift of the interaction camera around what it looks at: the follow point circles the
/// look-at point by a few degrees and bobs gently; stopping puts it back where the drift began.
/// </summary>
public class InteractionCameraDrift
{
    private const float DegreesPerSecond = 2f;
    private const float MaxDegrees = 12f;
    private const float BobAmplitude = 0.05f;
    private const float BobHz = 0.12f;

    private readonly Transform follow;
    private Vector3 startPos;
    private float startTime;
    private bool active;

    public bool IsActive => active;

    public InteractionCameraDrift(Transform follow)
    {
        this.follow = follow;
    }

    public void Update(Vector3 lookAt)
    {
        if (follow == null) return;
        if (!active)
        {
            startPos = follow.position;
            startTime = Time.time;
            active = true;
        }
        float t = Time.time - startTime;
        float angle = Mathf.PingPong(t * DegreesPerSecond, 2 * MaxDegrees) - MaxDegrees;
        var offset = Quaternion.AngleAxis(angle, Vector3.up) * (startPos - lookAt);
        follow.position = lookAt + offset + Vector3.up * Mathf.Sin(t * Mathf.PI * 2f * BobHz) * BobAmplitude;
    }

    public void Stop()
    {
        if (!active) return;
        active = false;
        if (follow != null) follow.position = startPos;
    }
}
