/*
 * Bundles the player, the target and its bounds, Cinemachine framing components and tuning values
 * into one context. An IInteractionFramer takes this context in Setup and returns a GameObject,
 * and DisableAnchors is a separate call on the framer.
 */
using LanriNia;
using Unity.Cinemachine;
using UnityEngine;

public struct InteractionFrameContext
{
    public PelnoRoObj         Player;
    public GameObject            Target;
    public Bounds                TargetBounds;
    public CinemachineTargetGroup TargetGroup;
    public CinemachineGroupFraming GroupFraming;
    public CinemachineHardLookAt HardLookAt;
    public CinemachineCamera     VirtualCamera;
    public Vector2               DistanceRange;
    public Vector3               BaseCenterOffset;
    public float                 BaseFrameSize;
    public float                 VerticalOffset;
}

public interface IInteractionFramer
{
    GameObject Setup(InteractionFrameContext context);
    void DisableAnchors();
}
