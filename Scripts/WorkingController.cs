using Behaviour.NPC;
using Gameplay.Animations.Playables;
using LanriNia;
using UnityEngine;

/// <summary>
/// A character working at an object: it turns to the object and loops the work animation that fits
/// the object's height (or the requested one). When the work needed a held item, the character
/// puts it back before it is free again (IsReturningItem).
/// </summary>
public class WorkingController : MonoBehaviour
{
    private const float ReturnItemSeconds = 0.5f;

    private CharacterAnimationPlayer animPlayer;
    private HeightBasedAnimationSelector selector;
    private PelnoRoObj target;
    private float returnUntil = -1f;

    public bool IsWorking => target != null;
    public PelnoRoObj Target => target;
    public string HeldItem { get; private set; }
    public bool IsReturningItem => returnUntil >= 0f && Time.time < returnUntil;

    private void Awake()
    {
        animPlayer = GetComponentInChildren<CharacterAnimationPlayer>();
        var cc = GetComponent<CharacterController>();
        if (cc != null) selector = new HeightBasedAnimationSelector(cc);
    }

    /// <summary>Starts working at <paramref name="workTarget"/>; returns the clip that plays (null when there is no animation player).</summary>
    public AnimationClip StartWorking(PelnoRoObj workTarget, bool isInteracting, string item, InteractAnimation? forcedAnimation, bool turnTowardsTarget)
    {
        if (workTarget == null) return null;
        target = workTarget;
        returnUntil = -1f;
        var anim = forcedAnimation ?? InteractAnimation.Undefined;
        HeldItem = item ?? (anim.RequiresHeldItem() ? workTarget.Name : null);
        if (turnTowardsTarget)
            gameObject.GetOrAddComponent<FacingController>().Face(workTarget.transform);
        if (animPlayer == null) animPlayer = GetComponentInChildren<CharacterAnimationPlayer>();
        if (animPlayer == null) return null;
        string variant = selector != null
            ? AnimationUtils.GetAnimationVariant(anim, workTarget.gameObject, selector)
            : (anim == InteractAnimation.Undefined ? HeightBasedAnimationSelector.StandingVariant : anim.ToString().ToLowerInvariant());
        return isInteracting
            ? animPlayer.PlayOneShot(AnimState.Working, variant)
            : animPlayer.PlayLoop(AnimState.Working, variant);
    }

    public void StopWorking()
    {
        if (target == null) return;
        if (HeldItem != null) returnUntil = Time.time + ReturnItemSeconds;
        HeldItem = null;
        target = null;
        gameObject.GetComponent<FacingController>()?.Face(null);
        if (animPlayer != null) animPlayer.PlayLoop(AnimState.Relaxing, null);
    }

    /// <summary>Ends the work at once, the held item back in place without waiting.</summary>
    public void ForceRestoreItem()
    {
        returnUntil = -1f;
        HeldItem = null;
        if (target != null)
        {
            target = null;
            if (animPlayer != null) animPlayer.PlayLoop(AnimState.Relaxing, null);
        }
    }
}
