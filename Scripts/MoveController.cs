using LanriNia;
using Cysharp.Threading.Tasks;
using Gameplay.Animations.Playables;
using Gameplay.Controllers.Internal;
using Controllers.Move.Internal;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Utils;
using Debug = UnityEngine.Debug;

// requires NavMeshAgent component
[RequireComponent(typeof(NavMeshAgent))]
public class MoveController : MonoBehaviour, ISubscriber, IDebugMove
{
    [SerializeField]
    private float
        AnimSmoothSpeed; // The smoothness of the animation when adjusting to directions

    [SerializeField] private float AnimDecaySpeed; // How fast the animation decays when stopped

    [SerializeField]
    private float
        StopDistance; // The distance to the target where the character will stop under normal circumstances

    [SerializeField]
    private float
        CharacterStopPadding; // Extra stop distance added for character targets (e.g., to account for moving targets)

    [SerializeField]
    private float
        RotatingTurnThreshold; // Angle in degrees where the character is considered to be actively turning in place

    List<Action> ISubscriber.UnsubscribeActions { get; set; }

    static bool Log => GameConfig.Obj.DebugOpts.Movement;
    static void DbgLog(string msg) { if (Log) Debug.Log($"<color=#ADD8E6>[Movement]</color> {msg}"); }

    // hashes
    static readonly int SpeedMultiplier = Animator.StringToHash("SpeedMultiplier");
    static readonly int Walking = Animator.StringToHash("Walking");
    static readonly int Forward = Animator.StringToHash("Forward");
    static readonly int Turn = Animator.StringToHash("Turn");

    static readonly AnimationCurve TurnSensitivityCurve =
        AnimationCurve.Linear(0, 1, 90, 6); // Adjust turn sensitivity based on angle

    // components
    Animator animator;
    CharacterAnimationPlayer animPlayer;

    NavMeshObstacle navMeshObstacle;
    DestinationMarker destinationMarker;
    FacingController facingController;

    // Extracted helpers
    Controllers.Move.Internal.NavMeshFollower follower;
    StuckHandler stuckHandler;
    internal bool HasPendingMove => hasMoveTarget;
    internal float LastStuckTime => stuckHandler?.LastStuckTime ?? -1f;
    internal IEnumerable<string> CollisionNames => collisionHitNames;
    internal bool SuppressRootMotion { get; set; }
    float Gameplay.Controllers.Internal.IDebugMove.LastStuckTime => LastStuckTime;
    IEnumerable<string> Gameplay.Controllers.Internal.IDebugMove.CollisionNames => CollisionNames;
    // Blocking-object names from OnControllerColliderHit — diagnostics only.
    // Cleared at each Update start so it reflects the most recent frame.
    readonly HashSet<string> collisionHitNames = new HashSet<string>();
    internal bool SuppressStuckDetection
    {
        get => stuckHandler.ExternalControl;
        set => stuckHandler.ExternalControl = value;
    }
    float lastTurnDegPerSec;
    float nextLogTime;
    // Throttle for the Movement debug log so it stays readable when logging every frame.
    const float LOG_INTERVAL = 0.5f;
    CharacterController characterController;
    NavMeshAgent navMeshAgent;
    public bool IsMoving => follower?.IsMoving ?? false;

    Vector3 moveTarget;
    float moveTargetRadius;
    bool hasMoveTarget;
    bool skipRootMotionDeltaOnce;

    public event Action<Vector3> MovementStarting;

    void Awake()
    {
        // Disable until the room is initialized.
        enabled = false;
        // Init runs once the room is ready; until then Update and the public move methods stay
        // inactive because enabled is false.
        RoomManager.RoomInitialized.RunIfOrWhenInitialized(this, Init);
    }

    void OnDestroy() => SubscriptionTracker.UnsubscribeAll(this);

    // Stop any movement when disabled.
    void OnDisable()
    {
        ResetMovement();
    }

    void Init()
    {
        animator = GetComponentInChildren<Animator>();
        animPlayer = GetComponentInChildren<CharacterAnimationPlayer>();
        navMeshAgent = GetComponent<NavMeshAgent>();
        navMeshObstacle = GetComponent<NavMeshObstacle>();
        characterController = GetComponent<CharacterController>();
        destinationMarker = GetComponent<DestinationMarker>();
        facingController = GetComponent<FacingController>();

        // Reset Y to the character plane
        transform.position = transform.position.WithY(0f);

        // Activate navmesh agent for pathfinding
        navMeshAgent.enabled = true;

        // Disable automatic updates
        animator.applyRootMotion = true; // Use animator root motion
        navMeshAgent.updatePosition = false; // Use Character Controller for movement
        navMeshAgent.updateRotation = false; // Use Character Controller for rotation

        // Extracted helpers
        stuckHandler = new StuckHandler(transform, characterController, navMeshAgent);
        stuckHandler.GaveUp += OnStuckGaveUp;
        follower = new NavMeshFollower(transform, navMeshAgent, animator, TurnSensitivityCurve);
        // Default stopping distance before any move; each StartMovement replaces it with one that
        // includes the move's target radius.
        follower.UpdateStoppingDistance(characterController.radius + StopDistance);
        follower.Arrived += OnNavMeshArrived;

        ResetMovement();

        ApplySpeedMultiplier();
        // The character starts idle as a nav obstacle, with its agent disabled.
        ActivateObstacle();

        enabled = true;
    }

    void OnNavMeshArrived()
    {
        if (Log) Debug.Log($"[Move] {name} arrived at destination");
        StopMoving();
    }

    void OnStuckGaveUp()
    {
        if (Log) Debug.Log($"[Move] {name} GAVE UP — stuck, stopping movement");
        StopMoving();
    }
    
    public async UniTask MoveTo(GameObject target, float additionalTargetRadius = 0f, bool forceMovement = false, ApproachMode approach = ApproachMode.Navigation)
    {
        if (!enabled)
        {
            if (Log) Debug.Log($"[Move] {name} MoveTo({target.name}) IGNORED: controller disabled");
            return;
        }

        float targetRadius;
        if (approach == ApproachMode.Adjacent)
        {
            // Stop at the edge of the target's traversable surface.
            targetRadius = Mathf.Max(0f, target.GetCollisionRadius() + additionalTargetRadius - StopDistance);
        }
        else
        {
            targetRadius = BoundsUtils.GetBoundingRadius(target);
            // Character targets stop short to account for movement.
            if (target.GetComponent<CharacterController>() != null)
                targetRadius += CharacterStopPadding;
            targetRadius += additionalTargetRadius;
        }

        // Includes both the current and the destination positions of moving characters, so the
        // approach point avoids where others will end up.
        var otherPositions = GetOtherCharacterPositions();
        var moveTargetPos = transform.position.GetApproachPosition(target, targetRadius, otherPositions);

        var offset = Vector3.Distance(target.transform.position.WithY(0f), moveTargetPos.WithY(0f));
        // The approach point may sit away from the target centre to avoid other characters; that
        // offset is taken off the radius so the stop distance is not counted twice. With radius
        // 1.0 and offset 0.7 the character stops 0.3 short of the approach point, and anything
        // past 1.0 clamps to 0.
        var effectiveRadius = Mathf.Max(0f, targetRadius - offset);
        if (Log) Debug.Log($"[Move] {name} MoveTo({target.name}) curDist={VectorUtils.FlatDistance(transform.position, target.transform.position):F2} targetRadius={targetRadius:F2} offset={offset:F2} adjustedRadius={effectiveRadius:F2}");
        await MoveTo(moveTargetPos, effectiveRadius, forceMovement);
    }

    // Walk until the bounding spheres (self + target) touch (+ gap), stopping as soon as the
    // contact is made.
    public async UniTask MoveToCharacter(GameObject target, float boundsGap)
    {
        if (!enabled)
        {
            if (Log) Debug.Log($"[Move] {name} MoveToCharacter({target.name}) IGNORED: controller disabled");
            return;
        }

        var stopCenterDist = characterController.radius + target.GetCollisionRadius() + boundsGap;
        if (Log) Debug.Log($"[Move] {name} MoveToCharacter({target.name}) curDist={VectorUtils.FlatDistance(transform.position, target.transform.position):F2} stopCenterDist={stopCenterDist:F2} (boundsGap={boundsGap:F2})");

        // Target radius 0 with forced movement: the contact-distance check above, not the
        // follower's stopping distance, normally ends this walk.
        BeginMoveTo(target.transform.position, 0f, true);

        // Stops on reaching contact distance, on the follower ending the move itself (arrival or
        // giving up), or on fast-forward; StopMoving then runs in every case.
        await UniTask.WaitUntil(() =>
            !(IsMoving || hasMoveTarget) || GameFlow.FastForward ||
            VectorUtils.FlatDistance(transform.position, target.transform.position) <= stopCenterDist);

        StopMoving();
    }

    // Walk until the character stops about stopSlop away from `position`.
    public async UniTask MoveToExact(Vector3 position, float stopSlop = 0.12f)
    {
        if (!enabled)
        {
            if (Log) Debug.Log($"[Move] {name} MoveToExact IGNORED: controller disabled");
            return;
        }

        // Offset the stopping distance so the character stops stopSlop from `position`.
        var targetRadius = stopSlop - characterController.radius - StopDistance;

        if (Log) Debug.Log($"[Move] {name} MoveToExact -> {position:F2}  stopSlop={stopSlop:F2}  targetRadius={targetRadius:F2}");

        BeginMoveTo(position, targetRadius, true);

        await WaitForArrival();
    }

    // Teleports the character by worldDelta, re-pinning Y to 0 to match the rest of the controller's Y handling.
    public void ShiftBy(Vector3 worldDelta)
    {
        transform.position = (transform.position + worldDelta).WithY(0f);

        if (Log) Debug.Log($"[Move] {name} ShiftBy({worldDelta:F2}) -> {transform.position:F2}");
    }

    // Smoothly eases the character by worldDelta over duration seconds.
    public async UniTask SlideBy(Vector3 worldDelta, float duration)
    {
        // A zero or negative duration, or fast-forward, moves instantly; this also avoids dividing
        // by zero in t / duration.
        if (duration <= 0f || GameFlow.FastForward)
        {
            ShiftBy(worldDelta);
            return;
        }

        var start = transform.position;
        var end = (start + worldDelta).WithY(0f);
        float t = 0f;

        while (t < duration && !GameFlow.FastForward)
        {
            t += Time.deltaTime;
            transform.position = Vector3.Lerp(start, end, Mathf.SmoothStep(0f, 1f, t / duration)).WithY(0f);
            await UniTask.Yield();
        }

        // The final assignment makes sure the exact end point is reached even when the loop exits
        // early for fast-forward or overshoots on the last frame.
        transform.position = end;
    }

    // Smoothly turns the character to face worldDir over duration seconds. Pivot-only — never translates.
    public async UniTask RotateTo(Vector3 worldDir, float duration)
    {
        worldDir.y = 0f;
        // A direction with no horizontal part cannot be looked along, so the call does nothing.
        if (worldDir.sqrMagnitude < 0.0001f)
            return;

        var target = Quaternion.LookRotation(worldDir.normalized);

        if (duration <= 0f || GameFlow.FastForward)
        {
            transform.rotation = target;

            return;
        }

        var startRot = transform.rotation;
        float t = 0f;

        while (t < duration && !GameFlow.FastForward)
        {
            t += Time.deltaTime;
            transform.rotation = Quaternion.Slerp(startRot, target, Mathf.SmoothStep(0f, 1f, t / duration));
            await UniTask.Yield();
        }

        transform.rotation = target;
    }

    /// <summary>
    /// Gets the positions of other characters in the room, including their current and target positions if they are moving. 
    /// </summary>
    List<Vector3> GetOtherCharacterPositions()
    {
        var positions = new List<Vector3>();
        var activeCharacters = Singleton<RoomManager>.Obj?.ActiveCharacters;
        if (activeCharacters == null)
            return positions;

        foreach (var activeCharacter in activeCharacters)
        {
            if (activeCharacter.gameObject == gameObject)
                continue;

            var otherMove = activeCharacter.GetComponent<MoveController>();
            if (otherMove == null)
                continue;

            positions.Add(otherMove.transform.position);

            if (otherMove.IsMoving)
                positions.Add(otherMove.follower.TargetPosition);
        }

        return positions;
    }

    public async UniTask MoveTo(Vector3 position, float targetRadius, bool forceMovement = false)
    {
        if (!enabled)
            return;

        BeginMoveTo(position, targetRadius, forceMovement);

        await WaitForArrival();
    }

    // Records the destination, clears the facing target, then kicks off movement unless root
    // motion is suppressed (the move then starts from Update once it clears).
    private void BeginMoveTo(Vector3 position, float targetRadius, bool forceMovement)
    {
        moveTarget = position;
        moveTargetRadius = targetRadius;
        hasMoveTarget = true;

        facingController?.Face(null, true);

        MovementStarting?.Invoke(position);

        if (!SuppressRootMotion)
            StartMovement();
        else if (Log) Debug.Log($"[Move] {name} BeginMoveTo deferred: SuppressRootMotion (will start when it clears)");
    }

    private void StartMovement()
    {
        // Cleared first because Update calls StartMovement whenever hasMoveTarget is set and the
        // follower is idle; leaving it set would restart the move every frame after an early exit.
        hasMoveTarget = false;

        // Disable obstacle before character moves through
        DeactivateObstacle();

        ApplySpeedMultiplier();
        follower.UpdateStoppingDistance(characterController.radius + StopDistance + moveTargetRadius);

        // Early exit if already close enough
        if (IsCloseEnoughTo(moveTarget))
        {
            if (Log) Debug.Log($"[Move] {name} StartMovement SKIPPED: already close enough — dist={VectorUtils.FlatDistance(transform.position, moveTarget):F2} stopDist={follower.StoppingDistance:F2} (no walk)");

            ActivateObstacle();

            return;
        }

        // Snap the agent to the nearest valid nav mesh point before moving.
        if (navMeshAgent.enabled)
        {
            var warpTarget = transform.position;

            // Sampling within 2 units keeps Warp on a valid mesh point; if nothing is found the
            // agent warps to the current position as it is.
            if (NavMesh.SamplePosition(warpTarget, out var hit, 2f, NavMesh.AllAreas))
                warpTarget = hit.position;

            navMeshAgent.Warp(warpTarget);
        }

        // Snap Y to 0 for the destination marker and the follower (the character plane is y=0).
        var targetPosition = moveTarget.WithY(0f);

        // ActivateDestinationMarker
        destinationMarker?.SetDestination(targetPosition);

        // Log movement start
        if (Log)
        {
            var flatDist = VectorUtils.FlatDistance(transform.position, targetPosition);
            var angle = AngleUtils.AbsAngleBetween(transform.forward,
                (targetPosition - transform.position).WithY(0f).normalized);
            Debug.Log($"[Move] {name} START → {targetPosition:F1}  dist={flatDist:F2}  angle={angle:F0}°  stopDist={follower.StoppingDistance:F2}");
            nextLogTime = 0f; // force first frame log
        }
        // Delegate stuck detection and path following to extracted helpers
        stuckHandler.Reset();

        follower.Start(targetPosition);
    }

    async UniTask WaitForArrival()
    {
        // Loop until any deferred move has started and pathfinding says we've arrived.
        while ((IsMoving || hasMoveTarget) && !GameFlow.FastForward)
            await UniTask.Yield();

        // On fast-forward, stop instead of walking on toward the target.
        if (GameFlow.FastForward)
            StopMoving();
    }

    bool IsCloseEnoughTo(Vector3 position) => follower.IsCloseEnoughTo(position);

    void Update()
    {
        // Collect this frame's front-hit objects fresh (cleared at the top of Update).
        collisionHitNames.Clear();

        if (!IsMoving)
        {
            // A move deferred while SuppressRootMotion was set starts once it clears.
            if (hasMoveTarget && !SuppressRootMotion)
                StartMovement();
            else
                DecayBlendParams();
            return;
        }

        var dirToTarget = follower.DirectionToTarget;
        // The character counts as turning when either the measured turn rate or the angle still to
        // cover exceeds the threshold, so stuck detection can treat a turn in place differently
        // from a blocked walk.
        bool isRotating = Mathf.Abs(lastTurnDegPerSec) > RotatingTurnThreshold
                          || (dirToTarget.sqrMagnitude > 0.001f
                              && AngleUtils.AbsAngleBetween(transform.forward, dirToTarget) > RotatingTurnThreshold);
        stuckHandler.Tick(follower.TargetPosition, isRotating);

        follower.Tick();

        // follower.Tick can raise Arrived, which stops movement; animation and logging are skipped
        // so Walking is not set true again after the stop.
        if (!IsMoving)
            return;

        // Update blend tree with direction to target if valid
        if (dirToTarget.sqrMagnitude > 0.001f)
        {
            UpdateAnimation(dirToTarget);
        }

        if (Log && Time.time >= nextLogTime)
        {
            nextLogTime = Time.time + LOG_INTERVAL;
            var flatDist = VectorUtils.FlatDistance(transform.position, follower.TargetPosition);
            var dirAngle = dirToTarget.sqrMagnitude > 0.001f
                ? AngleUtils.AbsAngleBetween(transform.forward, dirToTarget)
                : 0f;

            var fwd   = animPlayer.Params.GetFloat(Forward);
            var turn  = animPlayer.Params.GetFloat(Turn);
            var hits  = collisionHitNames.Count > 0 ? "  hitting=[" + string.Join(",", collisionHitNames) + "]" : "";

            Debug.Log($"[Move] {name}  angle={dirAngle:F0}°  fwd={fwd:F2}  turn={turn:F1}  turnDeg/s={lastTurnDegPerSec:F0}  dist={flatDist:F2}  rotating={isRotating}  stuck={stuckHandler.IsStuck}{hits}");
        }
    }

    // Called when the animation is cut short; the next root-motion delta is skipped so it is not
    // applied at the point of the cut.
    public void NotifyAnimationCut() => skipRootMotionDeltaOnce = true;

    void OnAnimatorMove()
    {
        // While suppressed, the animation does not move or rotate the character, and the nav agent
        // is not synced either.
        if (SuppressRootMotion)
            return;

        var deltaPos = animator.deltaPosition;
        deltaPos.y = 0f;

        // Skip movement once for an animation-completion cut — see NotifyAnimationCut.
        if (skipRootMotionDeltaOnce)
        {
            skipRootMotionDeltaOnce = false;
        }
        else if (deltaPos.magnitude > 0.0001f)
        {
            characterController.Move(deltaPos);
        }

        if (IsMoving)
        {
            var dirToTarget = follower.DirectionToTarget;

            // Update rotation
            var deltaRot = ClampRotationToTarget(animator.deltaRotation, dirToTarget);
            transform.rotation = deltaRot * transform.rotation;

            // Track turn rate for the rotating check in Update
            var turnRad = 2f * Mathf.Atan2(deltaRot.y, deltaRot.w);
            lastTurnDegPerSec = Time.deltaTime > 0.0001f
                ? turnRad * Mathf.Rad2Deg / Time.deltaTime
                : 0f;

            if (Log && dirToTarget.sqrMagnitude < 0.001f && deltaPos.magnitude > 0.001f)
                Debug.Log($"[Move] {name} WARNING: moving with no nav direction (path pending or off-mesh), rootMotion={deltaPos.magnitude:F3}");
        }
        else
        {
            lastTurnDegPerSec = 0f;
        }

        // Root motion and the controller can push Y off the plane; it is pinned back to 0 every
        // animator move.
        transform.position = transform.position.WithY(0f);

        // Keep nav mesh agent position in sync
        if (navMeshAgent.enabled)
        {
            follower.SyncNavMeshPosition();
        }
    }

    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        // Ignore floor contacts: an upward-facing hit near the bottom of the bounds is ground, not a wall.
        var hitHeight = hit.point.y - characterController.bounds.min.y;
        // An upward-facing normal (above 0.7) within step height plus 0.05 of the controller's
        // bottom counts as ground and is not recorded as a blocker.
        if (hit.normal.y > 0.7f && hitHeight < characterController.stepOffset + 0.05f)
            return;

        // Cleared at the top of Update, so this holds the most recent frame's blocking object(s).
        var blocker = hit.collider.GetComponentInParent<PelnoRoObj>();
        var blockName = blocker != null ? blocker.Name : hit.collider.gameObject.name;
        collisionHitNames.Add(blockName);

        if (!IsMoving)
            return;

        if (Log && Time.time >= nextLogTime)
            Debug.Log($"[Move] {name} collider hit: {blockName}"
                      + $"  normal={hit.normal:F2}  moveDir={hit.moveDirection:F2}");

        stuckHandler.SetBlockingObject(hit.collider.gameObject);
    }

    void ApplySpeedMultiplier()
    {
        var capsuleHeight = characterController.height * transform.lossyScale.y;
        // The multiplier is 1.75 divided by the scaled capsule height, so a 3.5 high capsule plays
        // animations at 0.5 speed; the clamp keeps it within 0.2 to 3 and stops a tiny height from
        // blowing the value up.
        var normalizedHeight = Mathf.Clamp(1.75f / capsuleHeight, 0.2f, 3f);
        animPlayer.Params.SetFloat(SpeedMultiplier, normalizedHeight);
    }

    void ResetMovement()
    {
        // Safe before Init, when the follower does not exist yet.
        if (follower == null) return;
        follower.Stop();

        destinationMarker?.ClearDestination();
    }

    void DecayBlendParams()
    {
        animPlayer.Params.DecayFloat(Forward, 0f, AnimDecaySpeed);
        animPlayer.Params.DecayFloat(Turn, 0f, AnimDecaySpeed);
    }

    void ActivateObstacle()
    {
        navMeshAgent.enabled = false;
        navMeshObstacle.enabled = true;
    }

    void DeactivateObstacle()
    {
        navMeshObstacle.enabled = false;
        navMeshAgent.enabled = true;
    }

    Quaternion ClampRotationToTarget(Quaternion delta, Vector3 targetDir)
    {
        // Early exit if no target direction
        if (targetDir.sqrMagnitude < 0.001f)
            return delta;

        // Convert quaternion to yaw angle (Y-axis rotation in degrees)
        var deltaY = 2f * Mathf.Atan2(delta.y, delta.w) * Mathf.Rad2Deg;

        // Early exit if no rotation
        if (Mathf.Abs(deltaY) < 0.001f)
            return delta;

        // Calculate angle to target direction
        var angleToTarget = Vector3.SignedAngle(transform.forward, targetDir, Vector3.up);

        // Clamp rotation: only allow turning in the target direction
        var sameDirection = Mathf.Sign(deltaY) == Mathf.Sign(angleToTarget);
        // Only overshoot toward the target is trimmed; a root-motion turn away from the target, or
        // one smaller than the remaining angle, passes through unchanged.
        var canRotateMore = Mathf.Abs(deltaY) > Mathf.Abs(angleToTarget);

        if (sameDirection && canRotateMore)
        {
            // Clamp to the required angle to face target
            deltaY = angleToTarget;
        }

        // The rebuilt rotation keeps only yaw, so any pitch or roll in the animator's delta
        // rotation is dropped.
        return Quaternion.Euler(0f, deltaY, 0f);
    }

    void UpdateAnimation(Vector3 directionToTarget)
    {
        var toTargetAngle = AngleUtils.AbsAngleBetween(transform.forward, directionToTarget);
        // The turn value grows with the remaining angle: the curve runs from 1 at 0 degrees to 6
        // at 90 degrees, so a target 90 degrees to the right gives a turn value of about 6.
        var turnValue = Vector3.Dot(transform.right, directionToTarget) *
                        TurnSensitivityCurve.Evaluate(toTargetAngle);
        // Negative dot products clamp to 0, so a target behind the character yields no forward
        // motion, only turning.
        var forwardValue = Mathf.Clamp01(Vector3.Dot(transform.forward, directionToTarget));

        animPlayer.Params.SmoothSetFloat(Forward, forwardValue,
            1f / AnimSmoothSpeed, Time.deltaTime);
        animPlayer.Params.SmoothSetFloat(Turn, turnValue,
            1f / AnimSmoothSpeed, Time.deltaTime);
        animPlayer.Params.SetBool(Walking, true);
    }

    public void StopMoving()
    {
        // Does nothing while disabled, including during Awake before Init, when helpers do not
        // exist yet.
        if (!enabled) return;
        hasMoveTarget = false;
        ResetMovement();

        ActivateObstacle();
        animPlayer.Params.SetBool(Walking, false);
    }
}
