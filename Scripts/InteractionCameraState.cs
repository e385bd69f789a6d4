/*
 * Describes how the interaction camera should frame its target, as a set of flags, a desired
 * direction and a list of extra objects. Equality compares every field, and compares the object
 * list element by element in order, so callers can tell whether a framing request changed.
 * ToLogString turns a state plus the old and new targets into one readable line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// How the camera should frame the current interact target: drift idly, stay inside the room,
/// include other objects, look from a direction, frame a conversation or look over the player's shoulder.
/// </summary>
public struct InteractionCameraState : IEquatable<InteractionCameraState>
{
    public bool Drifting;
    public bool PreferInRoom;
    public bool InConversation;
    public bool OverShoulderView;
    public bool DisableFollowTarget;
    /// <summary>Direction from the target toward where the camera should be; zero for none.</summary>
    public Vector3 DesiredDirection;
    public List<GameObject> RelevantObjects;

    public static InteractionCameraState Default => new InteractionCameraState { RelevantObjects = new List<GameObject>() };

    /// <summary>
    /// A null list counts as empty, and order matters, so the lists [a, b] and [b, a] are unequal.
    /// </summary>
    public bool Equals(InteractionCameraState other) =>
        Drifting == other.Drifting && PreferInRoom == other.PreferInRoom && InConversation == other.InConversation &&
        OverShoulderView == other.OverShoulderView && DisableFollowTarget == other.DisableFollowTarget &&
        DesiredDirection == other.DesiredDirection &&
        (RelevantObjects ?? new List<GameObject>()).SequenceEqual(other.RelevantObjects ?? new List<GameObject>());

    public override bool Equals(object obj) => obj is InteractionCameraState s && Equals(s);
    /// <summary>
    /// The list is left out of the hash, but equal states still share every hashed field, so the
    /// hash stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Drifting, PreferInRoom, InConversation, OverShoulderView, DisableFollowTarget, DesiredDirection);
    public static bool operator ==(InteractionCameraState a, InteractionCameraState b) => a.Equals(b);
    public static bool operator !=(InteractionCameraState a, InteractionCameraState b) => !a.Equals(b);

    public string ToLogString(GameObject previousTarget, GameObject newTarget)
    {
        var flags = new List<string>();
        if (Drifting) flags.Add("drifting");
        if (PreferInRoom) flags.Add("in-room");
        if (InConversation) flags.Add("conversation");
        if (OverShoulderView) flags.Add("over-shoulder");
        if (DisableFollowTarget) flags.Add("no-follow");
        if (DesiredDirection != Vector3.zero) flags.Add($"dir {DesiredDirection:F1}");
        // Null entries are left out of the names, but they still count toward the Count check.
        if (RelevantObjects?.Count > 0) flags.Add("with " + string.Join(", ", RelevantObjects.Where(o => o != null).Select(o => o.name)));
        // A drifting state moving from an object named Chair to no target reads "Chair → none
        // [drifting]".
        return $"{(previousTarget != null ? previousTarget.name : "none")} → {(newTarget != null ? newTarget.name : "none")} [{string.Join(", ", flags)}]";
    }

    public override string ToString() => ToLogString(null, null);
}
