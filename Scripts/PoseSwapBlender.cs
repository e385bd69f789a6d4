using UnityEngine;

/// <summary>
/// Blends the just-applied root-motion pose out over 0.5 s.
/// Attach to the player (or any animated character).
/// </summary>
[RequireComponent(typeof(Animator))]
public class PoseSwapBlender : MonoBehaviour
{
    const float BlendDuration = 0.5f;   // seconds

    Animator animator;
    Transform[] bones;
    Quaternion[] snapshot;
    float elapsed = float.MaxValue;     // > Duration → blender inactive

    void Awake()
    {
        animator = GetComponent<Animator>();
    }

    /// <summary>
    /// Call right *after* an Animator.Play containing root-motion.
    /// </summary>
    public void Snapshot()
    {
        if (bones == null) CacheBones();          // once per entity

        for (int i = 0; i < bones.Length; i++)
            snapshot[i] = bones[i].localRotation; // only rotations need blending

        elapsed = 0f;                             // reset timer
    }

    void CacheBones()
    {
        var list = new System.Collections.Generic.List<Transform>();
        foreach (HumanBodyBones hb in System.Enum.GetValues(typeof(HumanBodyBones)))
        {
            // LastBone is a count marker, not a bone.
            if (hb == HumanBodyBones.LastBone) continue;
            Transform b = animator.GetBoneTransform(hb);
            // Missing bones are dropped; snapshot is sized from this list so indices match.
            if (b != null) list.Add(b);
        }
        bones    = list.ToArray();
        snapshot = new Quaternion[bones.Length];
    }

    void LateUpdate()
    {
        // elapsed starts at float.MaxValue, so nothing runs, and uncached bones are never touched,
        // until Snapshot.
        if (elapsed >= BlendDuration) return;

        elapsed += Time.deltaTime;
        // Time is added first, so the first frame already moves; elapsed 0.25 s gives t = 0.5.
        float t = Mathf.Clamp01(elapsed / BlendDuration);

        for (int i = 0; i < bones.Length; i++)
        {
            // snapshot stores previous pose, current pose is already written by the Animator
            if (bones[i])
                bones[i].localRotation = Quaternion.Slerp(
                    snapshot[i],          // old pose
                    bones[i].localRotation,
                    t);                   // 0 → 1 over 0.5 s
        }
    }
}
