/*
 * Places a Cinemachine camera to frame the objects involved in an interaction. ConfigureForTargets
 * gathers the targets and builds candidate camera positions: an orbit for examining, a
 * paired-character arc for conversations, or a fan behind the player for the over-the-shoulder
 * view. It then orders and filters the candidates, picks the first one with no occluders (or else
 * the one with the fewest), and snaps the camera there. Update relies on the targets, baseline
 * position and locked look-at that ConfigureForTargets stores, and does nothing until that call
 * has run and the priority is positive. Each frame it follows target movement, re-aims, and drives
 * drift and conversation tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriNia;
using CameraSystem.Internal;
using PelnoRo.Shared;
using Gameplay.GameFramework;
using Unity.Cinemachine;
using UnityEngine;

public class InteractionCameraController : MonoBehaviour
{
    /// <summary>
    /// Awake sets the priority to -100, so the camera reads as inactive until SetPriority is called
    /// with a positive value.
    /// </summary>
    public bool IsActive => interactionCamera.Priority > 0;

    private CinemachineCamera interactionCamera;
    private CinemachineRotationComposer rotationComposer;
    private CinemachineFollow followComponent;

    private InteractionCameraDrift drift;
    private ConversationCameraTracker tracker;
    /// <summary>
    /// Stays null until the first ConfigureForTargets call. Update skips all work while it is null.
    /// If no targets were found, this holds an empty list instead, and GetLookAtCenter then returns
    /// the origin.
    /// </summary>
    private List<GameObject> currentTargets;

    /// <summary>
    /// Baseline for the per-frame target delta in Update. ConfigureForTargets sets it, and Update
    /// moves it forward only when the target has moved past the threshold.
    /// </summary>
    private Vector3 lastTargetPosition;
    /// <summary>
    /// Look-at point captured by ConfigureForTargets in over-the-shoulder mode. Update reuses it
    /// instead of recomputing, as long as overShoulderLookAtIsLocked is set.
    /// </summary>
    private Vector3 overShoulderLockedLookAt;
    private bool overShoulderLookAtIsLocked;

    /// <summary>
    /// Optional hook that returns an elevation in degrees for examine candidates. When it is
    /// unassigned, 30 degrees is used.
    /// </summary>
    public static Func<float> GetElevationAngle;

    [Header("Candidate Generation")]
    [SerializeField] private float framePadding = 1f;

    /// <summary>
    /// Candidates at or closer than this distance to a wall are dropped by the in-room preference
    /// filter when other in-room candidates exist.
    /// </summary>
    private const float MinWallDistance = 1f;
    /// <summary>
    /// Used as a Lerp fraction from the player's head toward the aim point: 0.6 puts the look-at
    /// 60% of the way to the aim. GetConversationBounds also reuses it as the height fraction of
    /// its upper band.
    /// </summary>
    private const float OverShoulderLookAtBias = 0.6f;
    /// <summary>
    /// Examine azimuths whose horizontal direction lies within this angle of the player's direction
    /// are skipped. The test compares the dot product against cos(20°) ≈ 0.94.
    /// </summary>
    private const float PlayerBehindExclusionAngle = 20f; // Degrees
    /// <summary>
    /// Divides the average target height to get a scale factor. For example, targets averaging 0.9
    /// units tall give 0.5, which halves the examine distance range to 1.5–5.
    /// </summary>
    private const float StandardCharacterHeight = 1.8f; // Scale basis

    public void SetPriority(int priority)
    {
        interactionCamera.Priority = priority;

        // Deactivating stops drift and tracking so they do not keep moving the Follow and LookAt
        // transforms while another camera is live.
        if (priority <= 0)
        {
            drift?.Stop();
            tracker?.Stop();
        }
    }

    private void Awake()
    {
        interactionCamera = GetComponent<CinemachineCamera>();
        rotationComposer = GetComponent<CinemachineRotationComposer>();
        followComponent = GetComponent<CinemachineFollow>();
        interactionCamera.Priority = -100;

        // The drift helper receives the Follow transform as it is at Awake. ConfigureForTargets
        // and Update later move that same transform.
        drift = new InteractionCameraDrift(interactionCamera.Follow);
        tracker = new ConversationCameraTracker();
    }

    public void ConfigureForTargets()
    {
        // Builds a new list so that appending the interact target does not change the shared
        // RelevantObjects list. A null list is treated as empty.
        var targets = new List<GameObject>(GameState.CameraState.RelevantObjects ?? new List<GameObject>());
        if (GameState.InteractTarget != null && !targets.Contains(GameState.InteractTarget))
        {
            targets.Add(GameState.InteractTarget);
        }

        // Stored before the early returns, so Update works with this target set even when no new
        // camera position is chosen.
        currentTargets = targets;

        if (targets.Count == 0)
        {
            return;
        }

        if (Camera.main != null)
        {
            interactionCamera.Lens.FieldOfView = Camera.main.fieldOfView;
        }

        // Shrinks the near plane for small targets so close-up cameras do not clip them. A scale
        // of 0.15 gives 0.045, and any scale of 1 or more stays at 0.3.
        interactionCamera.Lens.NearClipPlane = Mathf.Clamp(0.3f * GetTargetScaleFactor(targets), 0.02f, 0.3f);

        // The examine generator is used unless OverShoulderView is true. The examine path itself
        // switches to conversation candidates when two or more targets are in a conversation.
        var (lookAtCenter, combinedBounds, candidatePositions) =
            GameState.CameraState.OverShoulderView != true
                ? GenerateCandidatePositionsForExamine(targets)
                : GenerateCandidatePositionsForOverTheShoulderView(targets);
        if (candidatePositions.Count == 0)
        {
            return;
        }

        var prevCameraState = GameState.CameraState;
        var desiredDir = prevCameraState.DesiredDirection;
        // When no direction is requested, a wall-mounted interact target supplies its wall's
        // normal as the preferred direction.
        if (desiredDir == Vector3.zero && GameState.InteractTarget != null)
        {
            desiredDir = GetWallInwardNormal(GameState.InteractTarget);
        }

        var currentCameraPos = Camera.main.transform.position;
        var playerPos = RoomManager.Obj?.Player?.transform.position ?? lookAtCenter;
        // Conversation candidates keep the order their generator chose. With a desired direction,
        // candidates whose direction from the center best matches it come first. Otherwise the
        // nearest to the player (in over-the-shoulder mode) or to the current camera come first.
        var sortedCandidates = GameState.CameraState.InConversation
            ? candidatePositions
            : desiredDir != Vector3.zero
                ? candidatePositions.OrderByDescending(c => Vector3.Dot((c.position - lookAtCenter).normalized, desiredDir.normalized)).ToList()
                : candidatePositions.OrderBy(c => (c.position - (prevCameraState.OverShoulderView ? playerPos : currentCameraPos)).sqrMagnitude).ToList();

        // Filter to prefer candidates in-room
        if (GameState.CameraState.PreferInRoom)
        {
            sortedCandidates = FilterByInRoomPreference(sortedCandidates, currentCameraPos);
        }

        // The list is not empty here: the generators returned at least one candidate, and the
        // in-room filter only swaps in a narrower list when that list has entries.
        var bestCandidate = sortedCandidates[0];
        var bestBlockCount = int.MaxValue;

        // These sets only feed the debug visualization.
        var tested = new HashSet<Vector3>();
        var blocked = new HashSet<Vector3>();
        var overShoulder = prevCameraState.OverShoulderView;
        // Walks candidates in preference order and stops at the first one with zero occluders.
        // Otherwise it keeps the first candidate with the strictly smallest count, so ties go to
        // the earlier one. For example, counts 2, 1, 1 select the second candidate.
        foreach (var candidate in sortedCandidates)
        {
            tested.Add(candidate.position);
            var blockCount = CameraCandidateScorer.CountOccluders(candidate.position, targets, overShoulder);

            if (blockCount == 0)
            {
                bestCandidate = candidate;
                break;
            }

            blocked.Add(candidate.position);
            if (blockCount < bestBlockCount)
            {
                bestBlockCount = blockCount;
                bestCandidate = candidate;
            }
        }
        if (GameConfig.Obj?.DebugOpts?.Camera == true)
        {
            VisualizeCandidates(lookAtCenter, sortedCandidates, bestCandidate.position, tested, blocked, playerPos);
        }

        // In conversation, the aim is the average head position of the speakers rather than the
        // bounds center.
        var finalLookAtPos = GameState.CameraState.InConversation ? GetConversationAim(targets) : lookAtCenter;
        if (prevCameraState.OverShoulderView)
        {
            // Lower the look at point slightly to make sure the player's head is always in frame.
            var player = RoomManager.Obj?.Player?.gameObject;
            var headTarget = player != null ? GetHeadPosition(player) : finalLookAtPos;
            // Lerp(head, aim, 0.6) places the point 60% of the way from the player's head to the
            // aim.
            finalLookAtPos = Vector3.Lerp(headTarget, finalLookAtPos, OverShoulderLookAtBias);
        }
        // Follow and LookAt are transforms that the Cinemachine components read. The
        // ForceCameraPosition calls below snap the camera to the new pose instead of blending
        // toward it.
        interactionCamera.Follow.position = bestCandidate.position;
        interactionCamera.LookAt.position = finalLookAtPos;

        var finalRotation = Quaternion.LookRotation(finalLookAtPos - bestCandidate.position);
        followComponent?.ForceCameraPosition(bestCandidate.position, finalRotation);
        rotationComposer?.ForceCameraPosition(bestCandidate.position, finalRotation);

        // Resets the movement baseline so Update measures only motion after this reconfiguration.
        lastTargetPosition = GameState.InteractTarget != null ? GameState.InteractTarget.transform.position : lookAtCenter;

        if (prevCameraState.OverShoulderView)
        {
            // Locking stops Update from recomputing the look-at each frame in over-the-shoulder
            // mode, so the framing chosen here holds.
            overShoulderLockedLookAt = finalLookAtPos;
            overShoulderLookAtIsLocked = true;
        }
        else
        {
            overShoulderLookAtIsLocked = false;
        }

        // Start tracking for moving conversation participants
        if (GameState.CameraState.InConversation && GameState.CameraState.OverShoulderView && GameState.InteractTarget != null)
        {
            var conversationTargetHead = GetHeadPosition(GameState.InteractTarget);

            // The tracker starts from the chosen pose and the speaker's head. Update then feeds it
            // the current head and player positions each frame.
            tracker.Activate(
                conversationTargetHead,
                bestCandidate.position,
                finalLookAtPos,
                GetTargetScaleFactor(targets)
            );
        }
        else
        {
            tracker.Stop();
        }
    }

    /// <summary>
    /// Draws every candidate with a 1-based label in sorted order. Green marks the selection, red a
    /// candidate with occluders (also suffixed " X"), white a candidate never tested because the
    /// search stopped earlier, and yellow any other tested one.
    /// </summary>
    private void VisualizeCandidates(Vector3 center, List<(Vector3 position, float fov)> candidates, Vector3 selectedPos, HashSet<Vector3> tested, HashSet<Vector3> blocked, Vector3 playerPos)
    {
        // Clears previous markers so only the current configuration is shown.
        ShapeDebugViewer.Clear();
        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            var isBlocked = blocked.Contains(candidate.position);
            Color color;
            if (candidate.position == selectedPos)
            {
                color = Color.green;
            }
            else if (isBlocked)
            {
                color = Color.red;
            }
            else if (!tested.Contains(candidate.position))
            {
                color = Color.white;
            }
            else
            {
                color = Color.yellow;
            }

            var label = $"{i + 1}{(isBlocked ? " X" : "")}";
            ShapeDebugViewer.LogPosition(candidate.position, color, 0.15f, label, -1);
        }
    }

    /// <summary>
    /// Narrows candidates only when the camera is currently inside the room floor. Candidates that
    /// are inside and more than MinWallDistance from a wall come first, then any inside candidates,
    /// and otherwise the list comes back unchanged. Where keeps the input order, so the earlier
    /// sorting survives.
    /// </summary>
    private List<(Vector3 position, float fov)> FilterByInRoomPreference(
        List<(Vector3 position, float fov)> candidates,
        Vector3 currentCameraPos)
    {
        var room = RoomManager.Obj?.CurrentRoom;
        if (room == null)
        {
            return candidates;
        }

        // Only apply preference if camera is currently inside
        if (!room.IsPointInsideFloor(currentCameraPos))
        {
            return candidates;
        }

        // Find candidates that are inside the room and not too close to walls
        var inRoomCandidates = candidates.Where(c =>
            room.IsPointInsideFloor(c.position) &&
            room.DistanceToNearestWall(c.position) > MinWallDistance
        ).ToList();

        if (inRoomCandidates.Count > 0)
        {
            return inRoomCandidates;
        }

        // If no candidates in desired zone, check if any are inside at all
        var insideCandidates = candidates.Where(c => room.IsPointInsideFloor(c.position)).ToList();
        return insideCandidates.Count > 0 ? insideCandidates : candidates;
    }

    /// <summary>
    /// Converts a wall's normal direction to an inward direction for camera positioning.
    /// </summary>
    private static Vector3 GetWallInwardNormal(GameObject target)
    {
        // Returns zero, meaning no preference, unless the target sits under a wall-mounted object
        // with a non-negative wall index. Otherwise it returns that wall's Normal3D from the
        // current room, or zero if the room or wall is missing.
        var pelnoRoObj = target.GetComponentInParent<PelnoRoObj>();
        if (pelnoRoObj == null || !pelnoRoObj.Mounting.IsWallMounted() || pelnoRoObj.PlacedOnWallIndex < 0)
        {
            return Vector3.zero;
        }

        var room = RoomManager.Obj?.CurrentRoom;
        var wall = room?.GetWallByIndex(pelnoRoObj.PlacedOnWallIndex);
        return wall?.Normal3D ?? Vector3.zero;
    }

    private void Update()
    {
        if (!IsActive || currentTargets == null)
        {
            return;
        }

        // Handle target movement (for standard mode)
        if (!GameState.CameraState.DisableFollowTarget && !GameState.CameraState.OverShoulderView && GameState.InteractTarget != null)
        {
            var currentTargetPosition = GameState.InteractTarget.transform.position;
            var targetDelta = currentTargetPosition - lastTargetPosition;
            // A threshold of 0.0001 squared means 0.01 units. Because the baseline advances only
            // past it, slow movement builds up until it crosses the threshold, instead of being
            // lost frame by frame.
            if (targetDelta.sqrMagnitude > 0.0001f)
            {
                interactionCamera.Follow.position += targetDelta;
                lastTargetPosition = currentTargetPosition;
            }
        }

        // Keep LookAt centered for standard and conversation views
        var currentLookAt = GameState.CameraState.OverShoulderView && overShoulderLookAtIsLocked ? overShoulderLockedLookAt : GetLookAtCenter();
        interactionCamera.LookAt.position = currentLookAt;

        // Handle drift (for standard mode)
        if (GameState.CameraState.Drifting)
        {
            drift.Update(currentLookAt);
        }
        else
        {
            drift.Stop();
        }

        // Smooth tracking for conversation mode
        if (GameState.CameraState.InConversation &&
            GameState.CameraState.OverShoulderView &&
            GameState.InteractTarget != null)
        {
            var conversationTargetHead = GetHeadPosition(GameState.InteractTarget);
            // Without a player, the head position stands in as the player position passed to the
            // tracker.
            var trackPlayerPos = RoomManager.Obj?.Player?.transform.position ?? conversationTargetHead;

            tracker.Update(
                interactionCamera.Follow,
                interactionCamera.LookAt,
                conversationTargetHead,
                trackPlayerPos
            );
        }
        else
        {
            tracker.Stop();
        }
    }

    /// <summary>
    /// Calculates world position of an object's head.
    /// </summary>
    private static Vector3 GetHeadPosition(GameObject obj)
    {
        // Prefers the rigged head bone. Otherwise it estimates the head at 85% of the height above
        // the bottom, with the bottom clamped to the ground. For example, bounds from -0.2 to 1.8
        // with ground at 0 give a height of 1.53.
        var lookHandler = obj.GetComponent<LookHandler>();
        if (lookHandler != null && lookHandler.HeadBone != null)
        {
            return lookHandler.HeadBone.position;
        }

        var bounds = obj.StaticBounds();
        var groundY = obj.transform.position.y;
        var basedMinY = Mathf.Max(bounds.min.y, groundY);
        return new Vector3(bounds.center.x, basedMinY + (bounds.max.y - basedMinY) * 0.85f, bounds.center.z);
    }

    /// <summary>
    /// Averages head positions, skipping the player in over-the-shoulder mode. Returns the origin
    /// if every target was skipped.
    /// </summary>
    private Vector3 GetConversationAim(List<GameObject> allTargets)
    {
        var player = RoomManager.Obj?.Player?.gameObject;
        var aim = Vector3.zero;
        var count = 0;
        foreach (var target in allTargets)
        {
            // In over-the-shoulder mode (i.e. player is in the shot) exclude the player so the aim is placed between the viewed character and the camera.
            if (target == player && GameState.CameraState.OverShoulderView)
            {
                continue;
            }

            aim += GetHeadPosition(target);
            count++;
        }

        return count > 0 ? aim / count : Vector3.zero;
    }

    /// <summary>
    /// Calculates the look-at point (centroid of all relevant objects) based on the current mode.
    /// </summary>
    private Vector3 GetLookAtCenter()
    {
        // Follows the same rules ConfigureForTargets uses for its look-at. The examine case takes
        // the combined bounds center, and the over-the-shoulder case pulls toward the player's
        // head.
        if (currentTargets == null || currentTargets.Count == 0)
        {
            return Vector3.zero;
        }

        var position = GameState.CameraState.InConversation
            ? GetConversationAim(currentTargets)
            : InteractionCameraUtility.CombineBounds(currentTargets).Item1;

        if (GameState.CameraState.OverShoulderView)
        {
            // Lower the look at point slightly to make sure the player's head is always in frame.
            var player = RoomManager.Obj?.Player?.gameObject;
            var headTarget = player != null ? GetHeadPosition(player) : position;
            position = Vector3.Lerp(headTarget, position, OverShoulderLookAtBias);
        }

        return position;
    }

    /// <summary>
    /// Combines the bounds of all given targets, excluding the player.
    /// </summary>
    private Bounds GetConversationBounds(List<GameObject> allTargets)
    {
        var player = RoomManager.Obj?.Player?.gameObject;
        var combinedBounds = new Bounds();
        var isFirst = true;

        // The player is excluded only in over-the-shoulder mode. If every target is excluded, the
        // result is a default Bounds of zero size at the origin.
        foreach (var target in allTargets)
        {
            if (target == player && GameState.CameraState.OverShoulderView)
            {
                continue;
            }

            var bounds = target.StaticBounds();
            var groundY = target.transform.position.y;
            var basedMinY = Mathf.Max(bounds.min.y, groundY);
            var basedHeight = bounds.max.y - basedMinY;

            // Use only the upper 60% of the height to anchor vertically on the chest/head
            var upperBounds = new Bounds(
                new Vector3(bounds.center.x, basedMinY + basedHeight * 0.7f, bounds.center.z),
                new Vector3(bounds.size.x, basedHeight * OverShoulderLookAtBias, bounds.size.z)
            );

            if (isFirst)
            {
                combinedBounds = upperBounds;
                isFirst = false;
            }
            else
            {
                combinedBounds.Encapsulate(upperBounds);
            }
        }

        return combinedBounds;
    }

    private static float GetTargetScaleFactor(List<GameObject> targets)
    {
        if (targets.Count == 0)
        {
            return 1f;
        }

        // Averages the full bounds heights and divides by the standard height. The clamp limits
        // the factor to 0.15–2, so the examine distance stays within 0.45–20.
        var avgHeight = targets.Average(t => t.StaticBounds().size.y);
        return Mathf.Clamp(avgHeight / StandardCharacterHeight, 0.15f, 2f);
    }

    private (Vector3 lookAtCenter, Bounds combinedBounds, List<(Vector3 position, float fov)> candidates) GenerateCandidatePositionsForExamine(List<GameObject> allTargets)
    {
        var scaleFactor = GetTargetScaleFactor(allTargets);
        var minDistance = 3f * scaleFactor;
        var maxDistance = 10f * scaleFactor;

        var (center, combinedBounds) = InteractionCameraUtility.CombineBounds(allTargets);
        var fovDegrees = interactionCamera.Lens.FieldOfView;
        var aspectRatio = Camera.main != null ? Camera.main.aspect : 16f / 9f;
        // The angle is converted to radians because the candidate directions use Mathf.Cos and
        // Mathf.Sin.
        var elevationAngle = (GetElevationAngle?.Invoke() ?? 30f) * Mathf.Deg2Rad;

        // Get player for exclusion
        var player = RoomManager.Obj?.Player?.gameObject;
        var playerPos = player != null ? player.transform.position : Vector3.zero;

        // For two-character conversation, use character-then-pan generation
        if (GameState.CameraState.InConversation && allTargets.Count >= 2)
        {
            return GenerateConversationCandidates(allTargets, center, combinedBounds, fovDegrees, aspectRatio, elevationAngle, minDistance, maxDistance);
        }

        var candidates = new List<(Vector3 position, float fov)>();
        const int numSamples = 12; // every 30 degrees
        var anglePerSample = 360f / numSamples;

        // Precompute player exclusion direction
        var toPlayer = (playerPos - center).WithY(0).normalized;

        for (int i = 0; i < numSamples; i++)
        {
            var azimuth = i * anglePerSample * Mathf.Deg2Rad;
            var horizontal = new Vector3(Mathf.Cos(azimuth), 0, Mathf.Sin(azimuth));

            // Skip if this direction is too close to player direction (dot > cos(angle))
            if (player != null && Vector3.Dot(horizontal, toPlayer) > Mathf.Cos(PlayerBehindExclusionAngle * Mathf.Deg2Rad))
            {
                continue;
            }

            // The direction points from the camera down toward the center. Subtracting it puts the
            // camera outward and above. For example, 30° elevation at distance 4 gives a
            // horizontal offset of about 3.46 and a height of 2 above the center.
            var direction = new Vector3(
                -horizontal.x * Mathf.Cos(elevationAngle),
                -Mathf.Sin(elevationAngle),
                -horizontal.z * Mathf.Cos(elevationAngle)
            );

            // The fit distance is clamped to the scale-based range, so tiny or huge bounds cannot
            // put the camera too close or too far.
            var distance = InteractionCameraUtility.CalculateDistanceToFitBounds(combinedBounds, direction, fovDegrees, aspectRatio) * framePadding;
            distance = Mathf.Clamp(distance, minDistance, maxDistance);
            var pos = center - direction * distance;

            candidates.Add((pos, fovDegrees));
        }

        return (center, combinedBounds, candidates);
    }

    /// <summary>
    /// Generates candidates for two-character conversation.
    /// Primary: 45-degree offset from the line between the two characters (best for facial expressions)
    /// Fallback: positions on the opposite side of the characters
    /// </summary>
    private (Vector3 lookAtCenter, Bounds combinedBounds, List<(Vector3 position, float fov)> candidates) GenerateConversationCandidates(
        List<GameObject> allTargets, Vector3 center, Bounds combinedBounds, float fovDegrees,
        float aspectRatio, float elevationAngle, float minDistance, float maxDistance)
    {
        var candidates = new List<(Vector3 position, float fov)>();
        var player = RoomManager.Obj?.Player?.gameObject;
        var interactTarget = GameState.InteractTarget;

        // Identify character A and character B
        GameObject charA = null, charB = null;

        // Prefer InteractTarget as one of the characters
        if (interactTarget != null)
        {
            charA = interactTarget;
        }

        // Find the other character (prefer player if in conversation)
        if (player != null && allTargets.Any(t => t == player || t.transform.IsChildOf(player.transform)))
        {
            charB = player;
        }

        // Fallback: use first two targets
        if (charA == null)
        {
            charA = allTargets.FirstOrDefault();
        }
        if (charB == null)
        {
            charB = allTargets.FirstOrDefault(t => t != charA);
        }
        if (charB == null)
        {
            // With a single target, both characters are the same. The zero-length line then falls
            // back to Vector3.forward below.
            charB = charA; // Edge case: only one target
        }

        var posA = charA != null ? charA.transform.position : center;
        var posB = charB != null ? charB.transform.position : center;

        // Horizontal direction of the line between the two characters
        var charLineDir = (posB - posA).WithY(0);
        if (charLineDir.sqrMagnitude < 0.01f)
        {
            charLineDir = Vector3.forward;
        }

        charLineDir.Normalize();

        // Camera looks at display's Z axis, characters looks at negative Z axis
        // turning left: +Y axis, turning right: -Y axis
        const float cameraPosAngleY = 45f;
        // (-z, 0, x) is perpendicular to the character line. Rotating it 45° about Y gives the
        // main camera bearing.
        var primaryCameraDir = Quaternion.Euler(0, cameraPosAngleY, 0) * new Vector3(-charLineDir.z, 0, charLineDir.x);
        var currentCameraPos = Camera.main != null ? Camera.main.transform.position : center;
        // Derives a starting side from the current camera, and both sides are generated. The final
        // sort by distance to the current camera decides the preference, and ConfigureForTargets
        // keeps that order during conversations.
        var currentCameraSign = Vector3.Dot((center - currentCameraPos).WithY(0), primaryCameraDir) > 0 ? 1 : -1;

        // Generate positions at different azimuth offsets around the primary direction
        const int primaryAzimuthSampleCount = 8;
        const float primaryAzimuthRange = 60f;

        foreach (var sign in new[] { currentCameraSign, -currentCameraSign })
        {
            var directionOrigin = primaryCameraDir * sign;
            for (int i = 0; i < primaryAzimuthSampleCount; i++)
            {
                // Eight samples at 60/8 = 7.5° steps cover offsets from 0° to 52.5°, giving 16
                // candidates across both sides.
                var azimuthDegrees = primaryAzimuthRange / primaryAzimuthSampleCount * i;
                var horizontal = Quaternion.Euler(0, azimuthDegrees, 0) * directionOrigin;

                var direction = new Vector3(
                    -horizontal.x * Mathf.Cos(elevationAngle),
                    -Mathf.Sin(elevationAngle),
                    -horizontal.z * Mathf.Cos(elevationAngle)
                );

                var distance = InteractionCameraUtility.CalculateDistanceToFitBounds(combinedBounds, direction, fovDegrees, aspectRatio) * framePadding;
                distance = Mathf.Clamp(distance, minDistance, maxDistance);
                var pos = center - direction * distance;

                candidates.Add((pos, fovDegrees));
            }
        }

        candidates = candidates.OrderBy(c => (c.position - currentCameraPos).sqrMagnitude).ToList();
        return (center, combinedBounds, candidates);
    }

    private (Vector3 lookAtCenter, Bounds combinedBounds, List<(Vector3 position, float fov)> candidates) GenerateCandidatePositionsForOverTheShoulderView(List<GameObject> allTargets)
    {
        var scaleFactor = GetTargetScaleFactor(allTargets);
        const int numSamples = 12;

        // Get player info
        var player = RoomManager.Obj?.Player?.gameObject;
        var playerGroundY = player != null ? player.transform.position.y : 0f;
        var playerHeight = player != null ? BoundsUtils.GroundClampedHeight(player.Bounds(), playerGroundY) : StandardCharacterHeight;

        // The camera is placed at 95% of the player's ground-clamped height, roughly eye level.
        var cameraHeight = playerGroundY + playerHeight * 0.95f;

        // Calculate target positions (avg of character positions)
        var combinedBounds = GetConversationBounds(allTargets);
        var lookAtCenter = combinedBounds.center;

        var playerPos = player != null ? player.transform.position : Vector3.zero;
        var toTarget = (lookAtCenter - playerPos).normalized;

        toTarget.y = 0;
        if (toTarget.sqrMagnitude < 0.01f)
        {
            toTarget = Vector3.forward;
        }

        toTarget.Normalize();

        // The minimum distance is the flat distance to the target plus 40% of the player height,
        // which puts the camera behind the player. The maximum allows 3.5 more units, scaled by
        // target size.
        var distToTarget = (lookAtCenter - playerPos).WithY(0).magnitude;
        // Minimum distance should be close enough to keep the player in frame but just far enough
        // that the camera isn't inside the player model.
        var minDistance = distToTarget + playerHeight * 0.4f;
        var maxDistance = minDistance + 3.5f*scaleFactor;

        // Generate candidates in a fan from -60 to +60 degrees around the player's toward-target axis.
        var candidates = new List<(Vector3 position, float fov)>(numSamples);
        var fovDegrees = interactionCamera.Lens.FieldOfView;
        var aspectRatio = Camera.main != null ? Camera.main.aspect : 16f / 9f;
        const float fanHalfDeg = 60f;
        const float safePlayerAngleDeg = 45f;
        // Twelve samples span 120° in steps of about 10.9°. Skipping angles under 45° leaves only
        // ±49.1° and ±60°, so this yields four candidates.
        var degreeStep = fanHalfDeg * 2 / (numSamples - 1);
        var startDeg = -fanHalfDeg;
        for (var i = 0; i < numSamples; i++)
        {
            var angleDeg = startDeg + i * degreeStep;
            if (Mathf.Abs(angleDeg) < safePlayerAngleDeg)
            {
                continue;
            }

            // Rotates the direction pointing away from the target, so samples lie behind the
            // player on either side.
            var direction = Quaternion.Euler(0, angleDeg, 0) * -toTarget;

            // This direction still has a vertical component. The Y of the final position is
            // overwritten with cameraHeight afterwards.
            var horizontalDir = (lookAtCenter - (playerPos + direction)).normalized;

            // The extra 0.8 factor pulls over-the-shoulder candidates closer than the examine fit
            // would.
            var distance = InteractionCameraUtility.CalculateDistanceToFitBounds(combinedBounds, horizontalDir, fovDegrees, aspectRatio) * framePadding * 0.8f;
            distance = Mathf.Clamp(distance, minDistance, maxDistance);

            var pos = lookAtCenter - horizontalDir * distance;
            pos = pos.WithY(cameraHeight);

            candidates.Add((pos, fovDegrees));
        }

        // Sort by two criteria:
        // 1. Prefer candidates on the same side as the current camera (avoids a full camera swing when switching to OTS).
        // 2. Prefer candidates closest to the player.
        var currentCameraPos = Camera.main != null ? Camera.main.transform.position : lookAtCenter;
        var rightPerp = Vector3.Cross(Vector3.up, toTarget).normalized;
        // A camera exactly on the target axis counts as being on the right side.
        var cameraSide = Vector3.Dot((currentCameraPos - playerPos).WithY(0), rightPerp) >= 0f ? 1f : -1f;
        candidates = candidates
            .OrderBy(c => Vector3.Dot((c.position - playerPos).WithY(0), rightPerp) * cameraSide >= 0f ? 0 : 1)
            .ThenBy(c => (c.position - playerPos).sqrMagnitude)
            .ToList();

        return (lookAtCenter, combinedBounds, candidates);
    }
}
