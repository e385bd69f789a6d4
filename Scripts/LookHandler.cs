/*
 * Rotates a head bone each LateUpdate, after animation, toward an optional target, with yaw and
 * pitch clamped relative to the character's body. With no target it eases back to the rest
 * rotation captured in Awake. Without a head bone, whether assigned or found on a humanoid
 * Animator, the component does nothing.
 */
using UnityEngine;

/// <summary>Turns a character's head toward a look target, within a comfortable neck range.</summary>
public class LookHandler : MonoBehaviour
{
    public Transform HeadBone;
    public float MaxYaw = 70f;
    public float MaxPitch = 35f;
    public float Speed = 6f;

    private Transform target;
    private Quaternion restLocalRotation;

    public Transform Target => target;

    private void Awake()
    {
        if (HeadBone == null)
        {
            var animator = GetComponentInChildren<Animator>();
            if (animator != null && animator.isHuman) HeadBone = animator.GetBoneTransform(HumanBodyBones.Head);
        }
        if (HeadBone != null) restLocalRotation = HeadBone.localRotation;
    }

    public void SetTarget(Transform newTarget) => target = newTarget;

    private void LateUpdate()
    {
        if (HeadBone == null) return;
        var desired = restLocalRotation;
        if (target != null)
        {
            var local = transform.InverseTransformDirection(target.position - HeadBone.position);
            if (local.sqrMagnitude > 1e-6f)
            {
                float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -MaxYaw, MaxYaw);
                // The angle is negated because a positive Euler x tilts the head down, so a target
                // above the head gives a negative pitch.
                float pitch = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -MaxPitch, MaxPitch);
                desired = Quaternion.Euler(pitch, yaw, 0f) * restLocalRotation;
            }
        }
        // Using 1 - exp(-Speed·dt) keeps the easing frame-rate independent: Speed 6 at 60 fps
        // moves about 0.095 of the remaining angle per frame.
        HeadBone.localRotation = Quaternion.Slerp(HeadBone.localRotation, desired, 1f - Mathf.Exp(-Speed * Time.deltaTime));
    }
}
