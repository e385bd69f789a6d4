using UnityEngine;
using Utils;

/// <summary>
/// Drives body rotation on a humanoid rig: yaw toward a target each frame, while a
/// <see cref="LookHandler"/> handles the (subtler) head look-at on top of the body turn.
/// Callers set the target by component reference; this class needs no knowledge of callers.
/// </summary>
public class FacingController : MonoBehaviour
{
    /// <summary>
    /// Degrees per second; at 120 a half turn takes about 1.5 seconds.
    /// </summary>
    [SerializeField] private float rotationSpeed = 120f;
    /// <summary>
    /// Degrees of yaw error under which the body counts as facing the target.
    /// </summary>
    [SerializeField] private float alignmentThreshold = 5f;
    
    /// <summary>
    /// Reference counted, so body turning resumes only after every LockBody handle is disposed.
    /// </summary>
    private readonly RefCountLock bodyLock = new RefCountLock();
    private bool BodyRotationEnabled => !bodyLock.IsLocked;

    private Transform target;
    private LookHandler lookHandler;
    
    private void Awake()
    {
        lookHandler = GetComponent<LookHandler>();
    }

    /// <summary> The current body-facing target, or null if facing is reset. </summary>
    public Transform FacingTarget => target;
    
    /// <summary> True when the body has turned enough to face the target and so can start using it. </summary>
    public bool IsAligned => IsAlignedWithin(alignmentThreshold);

    public bool IsAlignedWithin(float thresholdDegrees)
    {
        // No body turn required when facing is reset or rotation is locked.
        if (target == null || !BodyRotationEnabled)
        {
            return true;
        }
        
        Vector3 direction = target.position - transform.position;
        // Flattened to the horizontal plane so only yaw is compared and height differences don't
        // count as misalignment.
        direction.y = 0f;
        // Ignore targets essentially on top of the body because their yaw is degenerate.
        if (direction.sqrMagnitude < 0.001f)
        {
            return true;
        }
        
        return Vector3.Angle(transform.forward, direction) < thresholdDegrees;
    }
    
    /// <summary> Freezes body turning (head look continues) until every returned handle is disposed. </summary>
    public System.IDisposable LockBody() => bodyLock.Lock();

    /// <summary>
    /// While the body is locked the stored target is left unchanged, so a later unlock resumes the
    /// old target, not this one.
    /// </summary>
    public void Face(Transform target, bool setLookTarget = true)
    {
        if (!BodyRotationEnabled)
        {
            // Body turning is locked; keep the head aware but leave the body alone.
            if (setLookTarget)
            {
                lookHandler ??= GetComponent<LookHandler>();
                lookHandler?.SetTarget(target);
            }
            
            return;
        }
        
        this.target = target;
        if (!setLookTarget)
        {
            return;
        }

        // Looked up again in case Awake ran before the LookHandler was added.
        lookHandler ??= GetComponent<LookHandler>();
        lookHandler?.SetTarget(target);
    }
    
    /// <summary> Aims the head look-at at a target without turning the body. </summary>
    public void LookAt(Transform target)
    {
        // Clearing the body target stops Update from turning the body toward anything.
        this.target = null;
        lookHandler ??= GetComponent<LookHandler>();
        lookHandler?.SetTarget(target);
    }
    
    private void Update()
    {
        if (target == null || !BodyRotationEnabled)
        {
            return;
        }

        Vector3 direction = target.position - transform.position;
        direction.y = 0f;
        // Same near-zero guard as IsAlignedWithin; LookRotation of a zero vector would give no
        // usable heading.
        if (direction.sqrMagnitude < 0.001f)
        {
            return;
        }

        Quaternion desiredRotation = Quaternion.LookRotation(direction);
        // RotateTowards caps each frame's turn at rotationSpeed times deltaTime, so the rate stays
        // the same at any frame rate.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, desiredRotation, rotationSpeed * Time.deltaTime);
    }
}
