using System.Collections.Generic;
using LanriNia;
using UnityEngine;

/// <summary>
/// Mutual exclusion on object use between scripted jobs and player events, keyed by
/// the <see cref="PelnoRoObj"/>. Any holder of the object reference can resolve the
/// owner, so consumers of an object (e.g. a player Use event) can find and abort whatever
/// ambient job is driving the NPC instead of overlapping it. Ownership-checked: only the
/// claiming instance may release.
/// </summary>
internal static class TargetReservations
{
    private static readonly Dictionary<PelnoRoObj, MonoBehaviour> claims =
        new Dictionary<PelnoRoObj, MonoBehaviour>();

    public static bool IsClaimed(PelnoRoObj target, MonoBehaviour excludeOwner)
    {
        // Passing the caller as excludeOwner lets an owner check for claims by others while
        // ignoring its own.
        return claims.TryGetValue(target, out MonoBehaviour owner) && owner != excludeOwner;
    }

    public static void Claim(PelnoRoObj target, MonoBehaviour owner)
    {
        if (target != null)
        {
            // A new claim replaces any existing owner without notice; callers should check
            // IsClaimed first. A null target is ignored.
            claims[target] = owner;
        }
    }

    public static void Release(PelnoRoObj target, MonoBehaviour owner)
    {
        // Only the current claimant can release, so a stale owner's release can't drop someone
        // else's newer claim.
        if (target != null && claims.TryGetValue(target, out MonoBehaviour claimant) && claimant == owner)
        {
            claims.Remove(target);
        }
    }

    /// <summary>
    /// Breaks any existing claim on the object so an event may use it, aborting the
    /// incumbent's job and resetting its interactor.
    /// </summary>
    public static void ForceEvict(PelnoRoObj target)
    {
        if (target == null || !claims.TryGetValue(target, out MonoBehaviour owner))
        {
            return;
        }

        // The claim is removed before aborting so the aborted job's own Release finds nothing to
        // remove.
        claims.Remove(target);

        GameObject npc = owner.gameObject;
        npc.GetComponent<NPCJobController>()?.AbortCurrentJobForOpenStepConflict();

        // The interactor runs independently of the job system; bouncing it clears any
        // in-flight walk and animation so it cannot overlap the event's use.
        NPCBehaviour interactor = npc.GetComponent<NPCBehaviour>();
        if (interactor != null)
        {
            // Toggling scripted mode on and off resets the interactor; calling it only once would
            // leave it in scripted mode.
            interactor.SetScriptedMode(true);
            interactor.SetScriptedMode(false);
        }

        Debug.Log($"[TargetReservations] Force-evicted {owner.name} from '{target.Name}' for event use");
    }
}
