/*
 * Moves a character onto furniture seats and back off them. TrySit reserves a seat through
 * SittingSystem and starts a coroutine that walks the character via MoveController to a point
 * beside the seat. The coroutine then turns the character to the seat's look direction and moves
 * the root by script down to a height derived from the measured hip height, with root motion, the
 * CharacterController and furniture collisions switched off. StandUp runs when called directly or
 * when MoveController starts a move while the character is seated; it releases the seat and moves
 * the root back onto the NavMesh before turning everything back on. The isSitting and
 * isTransitioning flags gate TrySit, StandUp and StandUpAndWait, while CancelTransition and
 * ForceReleaseSeat undo the setup early.
 */
using System;
using Cysharp.Threading.Tasks;
using Gameplay.Animations.Playables;
using Gameplay.Controllers;
using UnityEngine;
using UnityEngine.AI;
using Utils;

/// <summary>
/// Handles character sitting down on furniture.
/// Coordinates with MoveController for approach, then plays the sitting animation.
/// Root motion is disabled; we lerp to exact seat position via script.
/// Standing up lerps the position back to the NavMesh.
/// </summary>
[RequireComponent(typeof(MoveController))]
public class SittingController : MonoBehaviour
{
    private MoveController moveController;
    private Animator animator;
    private CharacterAnimationPlayer animPlayer;
    private NavMeshAgent navMeshAgent;
    private CharacterController characterController;
    private Transform hipBone;
    /// <summary>
    /// Root-to-hip height, measured on the first sit and then cached; zero means it has not been
    /// measured yet.
    /// </summary>
    private float standingHipHeight;
    private FacingController facingController;
    /// <summary>
    /// Handle from FacingController.LockBody, disposed when standing finishes or when a sit-down is
    /// cancelled or force-released.
    /// </summary>
    private IDisposable bodyLock;

    private SeatInfo? currentSeatInfo;
    /// <summary>
    /// Holds the reserved seat during the sit-down; CompleteSitting moves it into currentSeatInfo,
    /// and OnDestroy releases whichever of the two is set.
    /// </summary>
    private SeatInfo? pendingSeatInfo;
    private bool isSitting;
    private bool isTransitioning;
    private Coroutine transitionCoroutine;
    private GameObject targetFurniture;

    /// <summary>
    /// Horizontal offset from the seat along the flattened forward axis of the furniture, where
    /// walking stops before the scripted slide.
    /// </summary>
    private const float APPROACH_DISTANCE = 0.25f;
    private const float SITTING_HIP_FRACTION = 0.45f; // hip height while sitting, as fraction of standing
    /// <summary>
    /// Seconds used by both lerp coroutines and by the fallback wait in StandUpCoroutine.
    /// </summary>
    private const float LERP_DURATION = 0.7f;

    public bool IsSitting => isSitting;
    public bool IsTransitioning => isTransitioning;
    public SeatInfo? CurrentSeatInfo => currentSeatInfo;

    private void Awake()
    {
        moveController = GetComponent<MoveController>();
        animator = GetComponentInChildren<Animator>();
        animPlayer = GetComponentInChildren<CharacterAnimationPlayer>();
        navMeshAgent = GetComponent<NavMeshAgent>();
        characterController = GetComponent<CharacterController>();
        facingController = GetComponent<FacingController>();
        hipBone = animator.GetBoneTransform(HumanBodyBones.Hips);
        // Lets a new move order end a seated pose; the handler is removed again in OnDestroy.
        moveController.MovementStarting += OnMovementStarting;
    }

    private void OnDestroy()
    {
        moveController.MovementStarting -= OnMovementStarting;
        RestoreFurnitureCollision();
        if (currentSeatInfo != null)
        {
            SittingSystem.ReleaseSeat(currentSeatInfo.Value, this);
        }
        if (pendingSeatInfo != null)
        {
            SittingSystem.ReleaseSeat(pendingSeatInfo.Value, this);
        }
    }

    private void OnMovementStarting(Vector3 targetPosition)
    {
        if (!isSitting && !isTransitioning) return;

        // During a transition this handler does nothing; only a fully seated character is stood up
        // here.
        if (!isTransitioning)
        {
            StandUp();
        }
    }

    public bool TrySit(GameObject furniture, ObjectType objectType)
    {
        if (isSitting || isTransitioning) return false;

        var seatInfo = SittingSystem.TryTakeSeat(furniture, objectType, this, transform.position);
        // A null result means no seat was granted, and no state has changed yet.
        if (seatInfo == null) return false;

        facingController?.Face(null, setLookTarget: false);
        // The body stays locked until StandUpCoroutine, CancelTransition or ForceReleaseSeat
        // disposes it.
        bodyLock = facingController?.LockBody();
        pendingSeatInfo = seatInfo.Value;
        // The handle is stored so CancelTransition can stop this coroutine.
        transitionCoroutine = StartCoroutine(SitDownCoroutine());
        return true;
    }

    private System.Collections.IEnumerator SitDownCoroutine()
    {
        isTransitioning = true;

        // Measure hip height above root
        if (standingHipHeight == 0f)
        {
            // The later offset relies on this value being taken while upright, before the root is
            // lowered.
            standingHipHeight = hipBone.position.y - transform.position.y;
        }

        float seatHeight = pendingSeatInfo.Value.position.y;
        float sittingHipOffset = standingHipHeight * SITTING_HIP_FRACTION;
        // Example: a seat point at y=0.6 with a standing hip height of 1.0 gives an offset of 0.45
        // and a root target of 0.15, which leaves the hip near 0.6.
        float targetRootY = seatHeight - sittingHipOffset;

        Vector3 seatPos = new(pendingSeatInfo.Value.position.x, targetRootY, pendingSeatInfo.Value.position.z);
        Vector3 backDir = pendingSeatInfo.Value.furniture.transform.forward;
        backDir.y = 0f;
        // Flattening before normalising keeps the approach offset horizontal, even when the
        // furniture is tilted.
        backDir.Normalize();
        // Example: a seat at x=2, z=3 with backDir (0,0,1) gives an approach point of (2, 0,
        // 3.25).
        Vector3 approachPos = seatPos.WithY(0) + backDir * APPROACH_DISTANCE;

        targetFurniture = pendingSeatInfo.Value.furniture.gameObject;

        SuppressFurnitureFade();
        // The task is not awaited; the loop below polls IsMoving instead.
        moveController.MoveTo(approachPos, 0f, true).Forget();

        while (moveController.IsMoving)
        {
            yield return null;
        }

        // If the move ended more than 1.5 units from the approach point horizontally, the seat is
        // given up and all setup is undone.
        if (VectorUtils.FlatDistance(transform.position, approachPos) > 1.5f)
        {
            CancelTransition();
            yield break;
        }

        // Ignore collision with target furniture while sitting down
        IgnoreFurnitureCollision(true);

        // Suppress root motion and disable the character controller
        moveController.SuppressRootMotion = true;
        animator.applyRootMotion = false;
        // With the controller off, the script can place the root inside the furniture volume.
        characterController.enabled = false;

        // The rotation finishes before the Sitting flag is set and before the slide starts, so the
        // sit animation begins already facing the look direction.
        yield return RotateCoroutine(pendingSeatInfo.Value.lookDirection);

        animPlayer.Params.SetBool(CharacterAnimParamIds.Sitting, true);

        if (GameConfig.Obj.DebugOpts.Sitting)
        {
            Debug.Log($"[Sitting] {gameObject.name} -> {targetFurniture.name}\n"
                + $"  seatHeight={seatHeight:F3}  standingHipHeight={standingHipHeight:F3}\n"
                + $"  sittingHipOffset={sittingHipOffset:F3} ({SITTING_HIP_FRACTION} * {standingHipHeight:F3})\n"
                + $"  targetRootY={targetRootY:F3}"
            );
        }

        yield return LerpPositionCoroutine(seatPos);

        CompleteSitting();
    }

    public void StandUp()
    {
        // Only a character that is fully seated can stand; calls made during a transition are
        // ignored.
        if (!isSitting) return;

        if (currentSeatInfo != null)
        {
            // The seat is released at the start of standing, so it can be taken again while this
            // character is still rising.
            SittingSystem.ReleaseSeat(currentSeatInfo.Value, this);
        }
        currentSeatInfo = null;
        isTransitioning = true;

        // Root motion stays suppressed until StandUpCoroutine restores it at the end.
        moveController.SuppressRootMotion = true;
        animPlayer.Params.SetBool(CharacterAnimParamIds.Sitting, false);
        animPlayer.StopOverlay(0.5f);

        transitionCoroutine = StartCoroutine(StandUpCoroutine());
    }

    private System.Collections.IEnumerator StandUpCoroutine()
    {
        animator.applyRootMotion = false;

        // The root is not moved until the current state on layer 0 is half played.
        yield return WaitForAnimationProgress(0.5f);

        // When a move is queued, the root stays put for the lerp duration; otherwise it slides to
        // the nearest NavMesh point within 2 units.
        if (moveController.HasPendingMove)
        {
            yield return new WaitForSeconds(LERP_DURATION);
        }
        else
        {
            yield return LerpPositionCoroutine(Utils.NavMeshUtil.ClosestPointOnNavMesh(transform.position, 2.0f));
        }

        // The controller comes back only after the root has left the seat position.
        characterController.enabled = true;

        bodyLock?.Dispose();
        bodyLock = null;
        animator.applyRootMotion = true;
        moveController.SuppressRootMotion = false;
        RestoreFurnitureCollision();
        RestoreFurnitureFade();
        targetFurniture = null;
        // The flags are cleared last, so TrySit and StandUpAndWait stay blocked until every
        // restore step above has run.
        isTransitioning = false;
        isSitting = false;
    }

    /// <summary>
    /// Await until the character is fully standing. Returns immediately if not sitting.
    /// </summary>
    public async Cysharp.Threading.Tasks.UniTask StandUpAndWait()
    {
        if (!isSitting && !isTransitioning) return;

        // Wait for any pending sit-down transition to finish first
        await Cysharp.Threading.Tasks.UniTask.WaitWhile(() => isTransitioning && !GameFlow.FastForward);
        if (!isSitting || GameFlow.FastForward) return;

        StandUp();
        await Cysharp.Threading.Tasks.UniTask.WaitWhile(() => isTransitioning && !GameFlow.FastForward);
    }

    private void IgnoreFurnitureCollision(bool ignore)
    {
        // Does nothing when no furniture is targeted or no CharacterController exists.
        if (targetFurniture == null || characterController == null) return;

        // Includes the colliders on child objects, so multi-part furniture is covered.
        Collider[] furnitureColliders = targetFurniture.GetComponentsInChildren<Collider>();
        foreach (Collider col in furnitureColliders)
        {
            Physics.IgnoreCollision(characterController, col, ignore);
        }
    }

    private void RestoreFurnitureCollision()
    {
        IgnoreFurnitureCollision(false);
    }

    private void SuppressFurnitureFade()
    {
        // Furniture without an ObjectFade is left as it is.
        var fade = targetFurniture?.GetComponentInChildren<ObjectFade>();
        if (fade != null)
        {
            fade.SuppressFade = true;
        }
    }

    private void RestoreFurnitureFade()
    {
        var fade = targetFurniture?.GetComponentInChildren<ObjectFade>();
        if (fade != null)
        {
            fade.SuppressFade = false;
        }
    }

    private System.Collections.IEnumerator RotateCoroutine(Vector3 lookDir)
    {
        Quaternion startRot = transform.rotation;
        // lookDir should be non-zero for LookRotation to give a meaningful rotation.
        Quaternion targetRot = Quaternion.LookRotation(lookDir);
        float elapsed = 0f;
        while (elapsed < LERP_DURATION)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases in and out and clamps the ratio once elapsed passes the duration;
            // the assignment after the loop lands exactly on the target.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / LERP_DURATION);
            transform.rotation = Quaternion.Slerp(startRot, targetRot, t);
            yield return null;
        }
        transform.rotation = targetRot;
    }

    private System.Collections.IEnumerator WaitForAnimationProgress(float targetNormalizedTime)
    {
        // Skipping one frame lets the animator pick up the Sitting parameter that was just changed
        // before the transition state is read.
        yield return null;
        while (animPlayer.Params.IsInTransition(0))
        {
            yield return null;
        }
        // A normalizedTime of 0.5 means half of the current state's clip on layer 0.
        while (animPlayer.Params.GetCurrentStateInfo(0).normalizedTime < targetNormalizedTime)
        {
            yield return null;
        }
    }

    private System.Collections.IEnumerator LerpPositionCoroutine(Vector3 targetPos)
    {
        Vector3 startPos = transform.position;
        float elapsed = 0f;
        while (elapsed < LERP_DURATION)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / LERP_DURATION);
            transform.position = Vector3.Lerp(startPos, targetPos, t);
            yield return null;
        }
        transform.position = targetPos;
    }

    private void CompleteSitting()
    {
        currentSeatInfo = pendingSeatInfo;
        pendingSeatInfo = null;
        isTransitioning = false;
        isSitting = true;

        // NavMeshAgent must not update position once we own the root transform
        navMeshAgent.updatePosition = false;
        navMeshAgent.updateRotation = false;

        // The idle pose starts only after the flags mark the character as seated.
        animPlayer.PlaySittingIdle();
    }

    private void CancelTransition()
    {
        if (transitionCoroutine != null)
        {
            StopCoroutine(transitionCoroutine);
            transitionCoroutine = null;
        }

        // The body lock is disposed only when a seat was pending, which means the cancel
        // interrupted a sit-down.
        if (pendingSeatInfo != null)
        {
            SittingSystem.ReleaseSeat(pendingSeatInfo.Value, this);
            pendingSeatInfo = null;
            bodyLock?.Dispose();
            bodyLock = null;
        }

        characterController.enabled = true;
        RestoreFurnitureCollision();
        RestoreFurnitureFade();
        targetFurniture = null;
        animator.applyRootMotion = true;
        moveController.SuppressRootMotion = false;
        moveController.StopMoving();
        isTransitioning = false;
        // Warp puts the agent at the point where the character stopped.
        navMeshAgent.Warp(transform.position);
    }

    /// <summary>
    /// Force-release the seat immediately, bypassing the stand-up animation.
    /// Delegates to CancelTransition and then forces sitting state to false.
    /// </summary>
    public void ForceReleaseSeat()
    {
        // CancelTransition runs even when nothing is in progress, so the controller, root motion
        // and agent are reset in every case.
        CancelTransition();
        RestoreFurnitureFade();

        // The steps below run only for a character that is fully seated.
        if (!isSitting) return;

        if (currentSeatInfo != null)
        {
            SittingSystem.ReleaseSeat(currentSeatInfo.Value, this);
        }
        currentSeatInfo = null;
        isSitting = false;

        characterController.enabled = true;
        animator.applyRootMotion = true;
        moveController.SuppressRootMotion = false;
        bodyLock?.Dispose();
        bodyLock = null;

        animPlayer.Params.SetBool(CharacterAnimParamIds.Sitting, false);
        animPlayer.StopOverlay(0.5f);
        // Moves the character out of any overlap with the furniture before the agent is warped to
        // the new position.
        transform.position += Utils.CharacterCollisionUtils.ComputeDepenetrationOffset(characterController);
        navMeshAgent.Warp(transform.position);
    }
}
