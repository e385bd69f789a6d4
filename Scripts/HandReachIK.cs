using RootMotion.FinalIK;
using UnityEngine;

/// <summary>
/// IK component that bends a single arm to reach a world point. Owns the IK driver
/// component and drives a humanoid arm chain with <see cref="IKSolverTrigonometric"/>
/// (analytic 2-bone solve, no solver setup required), with weight-based blending.
/// Jobs provide their target point and hand weight; this class has no knowledge of jobs.
/// </summary>
public class HandReachIK
{
    private Transform upperArm;
    private Transform forearm;
    private Transform hand;
    private Transform contactBone;
    private Transform root;
    private float palmOffset;
    
    private Vector3 targetPosition;
    private Vector3 animatedContact;
    private float weight;
    private HandReachIKDriver driver;

    /// <summary>
    /// True only between a successful Init and Dispose.
    /// </summary>
    public bool IsInitiated => driver != null;

    public float Weight
    {
        get => weight;
        // Clamped to 0..1 because the solver weight blends between animated and reached poses.
        set => weight = Mathf.Clamp01(value);
    }
    
    /// <summary> World position of the contact bone as animation alone placed it this frame. </summary>
    public Vector3 ContactPoint => animatedContact;

    /// <summary>
    /// Only humanoid rigs with a right upper arm, forearm and hand are supported; otherwise this
    /// returns false and adds no driver.
    /// </summary>
    public bool Init(GameObject character)
    {
        Animator anim = character.GetComponentInChildren<Animator>();
        if (anim == null || !anim.isHuman)
        {
            return false;
        }

        root = character.transform;
        upperArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
        forearm = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
        hand = anim.GetBoneTransform(HumanBodyBones.RightHand);
        if (upperArm == null || forearm == null || hand == null)
        {
            return false;
        }
        
        // Use the palm as the contact point when the rig has it, and its distance from the
        // wrist as the offset that keeps the palm, not the wrist, on the target.
        Transform palmBone = anim.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
        contactBone = palmBone != null ? palmBone : hand;
        // Without a palm bone a fixed 0.08 offset is used and the hand bone itself is the contact
        // point.
        palmOffset = palmBone != null ? Vector3.Distance(hand.position, palmBone.position) : 0.08f;

        animatedContact = contactBone.position;
        driver = character.AddComponent<HandReachIKDriver>();
        // Hidden in the Inspector because this class adds it at runtime.
        driver.hideFlags = HideFlags.HideInInspector;
        // The driver calls Solve in LateUpdate, after the Animator has posed the bones for the
        // frame.
        driver.solve = Solve;
        
        return true;
    }
    
    /// <summary> Sets the world point the arm reaches toward, blended in by <see cref="Weight"/>. </summary>
    public void SetTarget(Vector3 worldPoint)
    {
        if (upperArm == null)
        {
            return;
        }

        // Aim the palm at the point by pulling the target toward the shoulder by the
        // palm-to-hand gap.
        Vector3 approach = worldPoint - upperArm.position;
        // If the point sits on the shoulder the direction is undefined, so the character's forward
        // is used.
        Vector3 bend = approach.sqrMagnitude > 1e-6f ? approach.normalized : root.forward;
        // Example: with a 0.08 offset and a point 0.5 in front of the shoulder, the wrist goal is
        // 0.42 away, leaving the palm on the point.
        targetPosition = worldPoint - bend * palmOffset;
    }

    private void Solve()
    {
        // Record where animation placed the contact bone before the solve moves it.
        if (contactBone != null)
        {
            animatedContact = contactBone.position;
        }

        // Weight 0 is a no-op, so the animated arm shows through within a frame of
        // the reach finishing.
        if (weight <= 0.001f || upperArm == null)
        {
            return;
        }

        IKSolverTrigonometric.Solve(
            upperArm,
            forearm,
            hand,
            targetPosition,
            -root.right,
            weight);
    }
    
    /// <summary> Releases the driver component. Safe to call repeatedly. </summary>
    public void Dispose()
    {
        // Zeroing weight first means a solve that runs before the destroy takes effect changes
        // nothing.
        weight = 0f;
        if (driver != null)
        {
            Object.Destroy(driver);
        }

        driver = null;
    }
}

/// <summary>
/// Plain MonoBehaviour whose only job is to run a LateUpdate hook. Stays on the
/// character until <see cref="HandReachIK.Dispose"/> is called.
/// </summary>
public class HandReachIKDriver : MonoBehaviour
{
    internal System.Action solve;
    /// <summary>
    /// Runs in LateUpdate so it overrides the pose the Animator wrote this frame.
    /// </summary>
    private void LateUpdate() => solve?.Invoke();
}
