/*
 * Stages a scripted two-character interaction. It waits until neither participant is busy in
 * another one, pauses their NPC behaviour and stands them up. It then walks the performer to a
 * stand spot, face to face at a reach-based distance or behind and beside the receiver for the
 * distribute type, and plays the performer's clip with the receiver's reaction after a per-type
 * delay, with optional dialog before and after. The stand distance comes from Reach, which samples
 * a clip on the rig to find how far a contact bone gets ahead of the root and caches that per
 * animator, clip and bone. GameFlow.FastForward is checked after most awaits, and finally blocks
 * clear the busy set, facing, root-motion suppression and NPC pauses, while a shove kills the
 * receiver even when the sequence is cut short.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Gameplay.Animations.Playables;
using UnityEngine;
using UnityEngine.AI;
using AILib;

namespace GameEvents.Internal;

public static class CharacterInteractionHandler
{
    /// <summary>
    /// Fade used when the receiver's reaction clip blends in, and when the
    /// performer arrives at the stand spot.
    /// </summary>
    private const float ReactionBlendSeconds = 0.12f;

    /// <summary>
    /// Seconds the receiver's death clip is given to settle to the ground
    /// after a lethal interaction.
    /// </summary>
    private const float DeathSettleSeconds = 0.8f;

    /// <summary>
    /// Extra clearance added to the stand distance for interactions where
    /// only the performer reaches (non-mutual contact).
    /// </summary>
    private const float StruckStandoff = 0.15f;

    /// <summary>
    /// With both radii at 0.3 this puts the performer (0.3 + 0.3) × 1.1 = 0.66 m behind the
    /// receiver.
    /// </summary>
    private const float SideBySideBackMult = 1.1f;   // forward-back standoff = totalCollider * this

    /// <summary>
    /// Lateral offset of the side-by-side stand, as a fraction of the
    /// receiver's collision radius (negative places it to the receiver's left).
    /// </summary>
    private const float SideBySideSideFraction = -0.3f;

    /// <summary>
    /// Both distances are multiplied in HandContactWeight by the larger collision radius divided by
    /// 0.3, so they hold as written only for 0.3 m radii.
    /// </summary>
    private const float HandContactLockDist = 0.6f;   // gap (m) at which the contact locks up
    private const float HandContactEngageDist = 1.3f; // gap (m) below which the contact engages

    /// <summary>
    /// Scale applied to the stand distance for hand-contact interactions.
    /// </summary>
    private const float HandContactReachFraction = 0.9f;

    /// <summary>
    /// Characters currently inside PerformInteraction, shared by every call: both participants are
    /// added before the core runs and removed in its finally, so another interaction involving
    /// either one waits in the queue loop.
    /// </summary>
    private static readonly HashSet<LanriNia.PelnoRoObj> busyCharacters =
        new HashSet<LanriNia.PelnoRoObj>();

    /// <summary>
    /// Bone pair whose reach decides the stand distance for each interaction
    /// type, and whether both sides reach toward each other.
    /// </summary>
    private static (HumanBodyBones performer, HumanBodyBones receiver, bool mutual) ContactSpec(
        CharacterInteractionType type)
    {
        // For non-mutual entries the receiver's bone is measured in its current pose, not at its
        // clip's apex. Distribute falls to the default, but it never reaches this method because
        // it takes the side-by-side path.
        switch (type)
        {
            case CharacterInteractionType.Hug:
                return (HumanBodyBones.RightHand, HumanBodyBones.RightHand, true);
            case CharacterInteractionType.Cradle:
                return (HumanBodyBones.RightHand, HumanBodyBones.RightHand, true);
            case CharacterInteractionType.Guarding:
                return (HumanBodyBones.RightHand, HumanBodyBones.RightHand, true);
            case CharacterInteractionType.Embrace:
                return (HumanBodyBones.UpperChest, HumanBodyBones.UpperChest, true);
            case CharacterInteractionType.StruckOrGrabbed:
                return (HumanBodyBones.Head, HumanBodyBones.Head, true);
            case CharacterInteractionType.Pat:
                return (HumanBodyBones.RightHand, HumanBodyBones.Head, false);
            case CharacterInteractionType.CallAttention:
                return (HumanBodyBones.RightHand, HumanBodyBones.Head, false);
            case CharacterInteractionType.Push:
                return (HumanBodyBones.RightHand, HumanBodyBones.UpperChest, false);
            case CharacterInteractionType.Corkscrew:
                return (HumanBodyBones.RightHand, HumanBodyBones.UpperChest, false);
            case CharacterInteractionType.Shove:
                return (HumanBodyBones.RightHand, HumanBodyBones.UpperChest, false);
            default:
                return (HumanBodyBones.RightHand, HumanBodyBones.RightHand, true);
        }
    }

    /// <summary>
    /// Delay before the receiver's reaction clip starts, per type.
    /// </summary>
    private static float ReactionDelayFor(CharacterInteractionType type)
    {
        // These values are later clamped to the length of the clip the performer actually plays,
        // so a 0.5 s shove delay with a 0.4 s clip becomes 0.4 s; unlisted types react at once.
        return type switch
        {
            CharacterInteractionType.Pat => 0f,          // simultaneous with the stroke
            CharacterInteractionType.CallAttention => 0.4f,
            CharacterInteractionType.Push => 0.35f,      // push meets the body, then topples
            CharacterInteractionType.StruckOrGrabbed => 0.35f,
            CharacterInteractionType.Shove => 0.5f,      // lethal: delayed react + collapse
            _ => 0f,
        };
    }

    /// <summary>
    /// A seated character stands up before the exchange. In fast forward the
    /// seat is simply released in place.
    /// </summary>
    private static async UniTask EnsureStanding(Component character)
    {
        // Characters with no SittingController, or neither seated nor mid-transition, need
        // nothing.
        var st = character.GetComponent<SittingController>();
        if (st == null || (!st.IsSitting && !st.IsTransitioning))
        {
            return;
        }
        if (GameFlow.FastForward)
        {
            // Fast forward releases the seat immediately instead of awaiting the stand-up
            // animation.
            st.ForceReleaseSeat();
            return;
        }
        await st.StandUpAndWait();
    }

    /// <summary>
    /// True for the distribute exchange, the only interaction that keeps the
    /// characters side by side; every other type meets face to face.
    /// </summary>
    private static bool IsSideBySide(CharacterInteractionType type)
    {
        return type == CharacterInteractionType.Distribute;
    }

    /// <summary>
    /// Where the performer stands for a face-to-face exchange: along the
    /// performer's current approach direction from the receiver, at the larger
    /// of the two clips' combined reach and the combined collision radii,
    /// snapped to the navmesh. Also returns the direction the receiver faces.
    /// </summary>
    private static (Vector3 stand, Vector3 receiverFacing) ComputeStandPosition(
        LanriNia.PelnoRoObj performer,
        LanriNia.PelnoRoObj receiver,
        CharacterInteractionType type,
        AnimationClip performerClip,
        AnimationClip receiverClip)
    {
        // Work on the ground plane: the receiver position and approach vector both drop their
        // height.
        var rPos = receiver.transform.position;
        rPos.y = 0f;

        // Performer's CURRENT approach direction decides which side of the
        // receiver the stand is on.
        var approach = performer.transform.position - rPos;
        approach.y = 0f;
        // Under 1 cm apart the direction is undefined, so the receiver's forward is used and the
        // stand lands in front of the receiver.
        if (approach.sqrMagnitude < 0.0001f)
        {
            approach = receiver.transform.forward;
            approach.y = 0f;
        }
        approach = approach.normalized;

        var spec = ContactSpec(type);
        // The performer is always measured at its clip's apex; the receiver only when the contact
        // is mutual. Example: reaches 0.5 + 0.5 = 1.0 beat radii 0.3 + 0.3 = 0.6, so the stand is
        // 1.0 m out.
        var perfReach = Reach.Measure(performer, performerClip, spec.performer, reaching: true);
        var recvReach = Reach.Measure(receiver, receiverClip, spec.receiver, reaching: spec.mutual);
        var forwardDist = Mathf.Max(
            perfReach.ahead + recvReach.ahead,
            CollisionRadius(performer) + CollisionRadius(receiver));
        // Non-mutual types add 0.15 m, so 1.0 becomes 1.15. The hand-contact types are all mutual
        // in ContactSpec, so this and the 0.9 scale below never both apply.
        if (!spec.mutual)
        {
            forwardDist += StruckStandoff;
        }
        if (IsHandContact(type))
        {
            // A hug measured at 1.0 m is placed at 0.9 m; during the clip the hand IK in
            // UpdateHandContact pulls the hands together.
            forwardDist *= HandContactReachFraction;
        }

        var target = rPos + approach * forwardDist;
        GameEventRunner.Log($"[Interaction] stand distance {type}: fwd={forwardDist:F2} " +
                  $"(perfReach={perfReach.ahead:F2} recvReach={recvReach.ahead:F2} mutual={spec.mutual})");

        // Snap to the nearest navmesh point within 1 m; if none is found the raw point is kept.
        // Height is then zeroed to match the flattened receiver position.
        if (NavMesh.SamplePosition(target, out var hit, 1f, NavMesh.AllAreas))
        {
            target = hit.position;
        }
        target.y = 0f;

        // The approach direction doubles as the receiver's facing: it points from the receiver
        // toward the stand, so the receiver turns toward the performer.
        return (target, approach);
    }

    /// <summary>
    /// Walks the performer to the face-to-face stand spot while the receiver
    /// turns toward it, giving up after a distance-based time budget, then
    /// turns the performer to face the receiver.
    /// </summary>
    private static async UniTask PositionFaceToFace(
        LanriNia.PelnoRoObj performer, MoveController performerMove, NPCBehaviour performerNpc,
        LanriNia.PelnoRoObj receiver,
        CharacterInteractionType type, AnimationClip performerClip, AnimationClip receiverClip)
    {
        var (stand, receiverFacing) = ComputeStandPosition(
            performer, receiver, type, performerClip, receiverClip);
        var receiverMove = receiver.GetComponent<MoveController>();

        // Real time is read only for the elapsed figure in the end-of-approach log.
        float t0 = Time.realtimeSinceStartup;

        var planarDist = VectorUtils.FlatDistance(performer.transform.position, receiver.transform.position);
        GameEventRunner.Log($"[Interaction] approach begin: '{performer.name}' {type} '{receiver.name}' | " +
                  $"dist={planarDist:F2} stand={stand:F2} perfState={performerNpc?.State.ToString() ?? "<noNpc>"} " +
                  $"moveEnabled={performerMove.enabled} isMoving={performerMove.IsMoving}");

        // Both FacingControllers are created if absent and given a null target before the walk and
        // turn, the same call the cleanup uses to release facing.
        UnityUtils.GetOrAddComponent<FacingController>(performer.gameObject).Face(null, true);
        UnityUtils.GetOrAddComponent<FacingController>(receiver.gameObject).Face(null, true);

        // The budget grows with distance and is clamped to 12–40 s: 1 m gives 12 s, 5 m gives 28
        // s, and 10 m gives 48 s, clamped to 40.
        var walkBudget = Mathf.Clamp(planarDist * 4f + 8f, 12f, 40f);

        // The walk and the receiver's 0.4 s turn run together. WhenAny returns 0 when both finish
        // first and 1 when the budget delay wins. Without a MoveController the receiver does not
        // turn.
        var walkResult = await UniTask.WhenAny(
            UniTask.WhenAll(
                performerMove.MoveToExact(stand, ReactionBlendSeconds),
                receiverMove != null
                    ? receiverMove.RotateTo(receiverFacing, 0.4f)
                    : UniTask.CompletedTask),
            UniTask.Delay(TimeSpan.FromSeconds(walkBudget)));
        // On timeout the walk is stopped wherever the performer is, and the interaction plays from
        // there.
        if (walkResult == 1)
        {
            GameEventRunner.Log($"[Interaction] approach TIMED OUT after {walkBudget:F0}s: " +
                      $"'{performer.name}' is " +
                      $"{VectorUtils.FlatDistance(performer.transform.position, stand):F2}m " +
                      $"short of the stand spot (occupied/unreachable?) — playing from here");
            performerMove.StopMoving();
        }

        GameEventRunner.Log($"[Interaction] approach end: dist=" +
                  $"{VectorUtils.FlatDistance(performer.transform.position, receiver.transform.position):F2} " +
                  $"(was {planarDist:F2}) elapsed={(Time.realtimeSinceStartup - t0):F2}s " +
                  $"isMoving={performerMove.IsMoving}");

        // Fast forward skips the final turn.
        if (GameFlow.FastForward)
        {
            return;
        }

        // Negating the receiver's facing points the performer back toward the receiver.
        await performerMove.RotateTo(-receiverFacing, 0.2f);
    }

    /// <summary>
    /// Distribute: the performer walks to a spot behind and beside the
    /// receiver, snapped to the navmesh, then turns to the receiver's facing.
    /// </summary>
    private static async UniTask PositionSideBySide(
        LanriNia.PelnoRoObj performer, MoveController performerMove,
        LanriNia.PelnoRoObj receiver)
    {
        // The receiver's flattened forward becomes the performer's final facing, so both end up
        // looking the same way.
        var faceDir = receiver.transform.forward;
        faceDir.y = 0f;
        faceDir.Normalize();

        // With radii of 0.3, the spot is 0.66 m behind the receiver and 0.09 m along its negative
        // right axis, which is to the receiver's left. It is snapped within 1.16 m.
        float standoff = (CollisionRadius(receiver) + CollisionRadius(performer)) * SideBySideBackMult;
        float lateral = CollisionRadius(receiver) * SideBySideSideFraction;
        var sidePos = receiver.transform.position
            + receiver.transform.right * lateral
            - receiver.transform.forward * standoff;
        if (NavMesh.SamplePosition(sidePos, out var hit, standoff + 0.5f, NavMesh.AllAreas))
        {
            sidePos = hit.position;
        }

        // Unlike the face-to-face path, the FacingController is cleared here only if it already
        // exists.
        performer.gameObject.GetComponent<FacingController>()?.Face(null, true);
        // Same budget formula as the face-to-face walk, measured to the side spot.
        float patWalkBudget = Mathf.Clamp(
            VectorUtils.FlatDistance(performer.transform.position, sidePos) * 4f + 8f, 12f, 40f);
        // Index 1 means the budget delay finished before the walk.
        if (await UniTask.WhenAny(
                performerMove.MoveTo(sidePos, 0f, true),
                UniTask.Delay(TimeSpan.FromSeconds(patWalkBudget)))
            == 1)
        {
            GameEventRunner.Log($"[Interaction] side-by-side approach TIMED OUT after {patWalkBudget:F0}s: " +
                      $"'{performer.name}' is " +
                      $"{VectorUtils.FlatDistance(performer.transform.position, sidePos):F2}m " +
                      $"short — playing from here");
            performerMove.StopMoving();
        }

        // Fast forward is checked after each await, so both the turn and the 150 ms pause that
        // follows it are skipped.
        if (GameFlow.FastForward)
        {
            return;
        }
        await performerMove.RotateTo(faceDir, 0.25f);
        if (GameFlow.FastForward)
        {
            return;
        }
        await UniTask.Delay(150);
    }

    /// <summary>
    /// Collision radius in world units: the CharacterController radius scaled
    /// by the larger horizontal lossy scale. 0.3 for characters without one.
    /// </summary>
    private static float CollisionRadius(LanriNia.PelnoRoObj character)
    {
        // Characters with no CharacterController get a fixed 0.3, the radius the hand-contact
        // distances are tuned to.
        var controller = character.GetComponent<CharacterController>();
        if (controller == null)
        {
            return 0.3f;
        }
        var s = character.transform.lossyScale;
        // A 0.25 radius on an object with lossy scale (2, 1, 1.5) yields 0.25 × 2 = 0.5; the
        // vertical scale is ignored.
        return controller.radius * Mathf.Max(s.x, s.z);
    }

    /// <summary>
    /// True for the interactions whose hands are pulled together by IK while
    /// the clips play (Hug / Cradle / Guarding).
    /// </summary>
    private static bool IsHandContact(CharacterInteractionType type)
    {
        return type == CharacterInteractionType.Hug
            || type == CharacterInteractionType.Cradle
            || type == CharacterInteractionType.Guarding;
    }

    /// <summary>
    /// Weight ramp for the hand contact: 0 at or beyond
    /// <see cref="HandContactEngageDist"/>, smoothly rising to 1 at
    /// <see cref="HandContactLockDist"/>. Both distances scale with the larger
    /// of the two collision radii.
    /// </summary>
    private static float HandContactWeight(float gap, LanriNia.PelnoRoObj performer,
        LanriNia.PelnoRoObj receiver)
    {
        // With both radii at 0.3, k = 1; a 0.45 radius gives k = 1.5, moving the lock gap to 0.9 m
        // and the engage gap to 1.95 m.
        float k = Mathf.Max(CollisionRadius(performer), CollisionRadius(receiver)) / 0.3f;
        float lock_ = HandContactLockDist * k, engage = HandContactEngageDist * k;
        // InverseLerp runs from engage down to lock. With k = 1, a gap of 0.95 maps to 0.5, and
        // SmoothStep keeps it at 0.5. Gaps of 1.3 or more give 0, and gaps of 0.6 or less give 1.
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(engage, lock_, gap));
    }

    /// <summary>
    /// Fire-and-forget helper: it waits the delay, rounded to whole milliseconds, and then plays
    /// the clip with the given fade unless fast forward began or the animator was destroyed in the
    /// meantime.
    /// </summary>
    private static async UniTask PlayClipAfter(Animator animator, AnimationClip clip, float delaySeconds, float fade)
    {
        await UniTask.Delay(Mathf.RoundToInt(delaySeconds * 1000f));
        if (GameFlow.FastForward || animator == null)
        {
            return;
        }
        Singleton<EmoteController>.Obj.PlayClip(animator, clip, fade);
    }

    /// <summary>
    /// After the delay it plays the reaction, if there is one, and kills the receiver. If fast
    /// forward began or the receiver is gone or already dead it does nothing. The core's finally
    /// still kills a receiver that is alive when the interaction ends.
    /// </summary>
    private static async UniTask PlayLethalReactionAfter(
        LanriNia.PelnoRoObj receiver, Animator receiverAnimator, AnimationClip clip, float delaySeconds)
    {
        await UniTask.Delay(Mathf.RoundToInt(delaySeconds * 1000f));
        if (GameFlow.FastForward || receiver == null || receiver.IsDead)
        {
            return;
        }
        if (clip != null)
        {
            Singleton<EmoteController>.Obj.PlayClip(receiverAnimator, clip, ReactionBlendSeconds);
        }
        CharacterDeathUtil.Die(receiver);
    }

    public static async UniTask HandleInteraction(AIGameEvent evt)
    {
        // Target and SecondaryTarget are cast to strings and resolved to characters by name.
        var performer = ScriptedConversationHandler.GetCharacter((string)evt.Target);
        var receiver = ScriptedConversationHandler.GetCharacter((string)evt.SecondaryTarget);
        // Missing, inactive or identical participants abort the event with an error and nothing
        // else.
        if (performer == null || receiver == null
            || !performer.gameObject.activeInHierarchy || !receiver.gameObject.activeInHierarchy
            || performer == receiver)
        {
            Debug.LogError($"[CharacterInteraction] Invalid event: performer '{evt.Target}' or receiver " +
                           $"'{evt.SecondaryTarget}' missing/inactive/same.");
            return;
        }
        // A missing interaction type defaults to Hug.
        await PerformInteraction(performer, receiver, evt.InteractionType ?? CharacterInteractionType.Hug,
            evt.DialogLines, evt.AfterDialogLines);
    }

    /// <summary>
    /// Runs one interaction, first waiting (up to 30 seconds) while either
    /// participant is busy in another one.
    /// </summary>
    public static async UniTask PerformInteraction(
        LanriNia.PelnoRoObj performer,
        LanriNia.PelnoRoObj receiver,
        CharacterInteractionType type,
        List<ScriptedDialogLine> before = null,
        List<ScriptedDialogLine> after = null)
    {
        // Polls once per frame while either participant is in busyCharacters, adding each frame's
        // deltaTime. After 30 s of accumulated frame time, or once fast forward starts, it stops
        // waiting and proceeds.
        for (float queued = 0f;
             (busyCharacters.Contains(performer) || busyCharacters.Contains(receiver))
             && queued < 30f && !GameFlow.FastForward;
             queued += Time.deltaTime)
        {
            // Only the first pass logs, so a long wait produces one line.
            if (queued == 0f)
            {
                GameEventRunner.Log($"[Interaction] {type} '{performer.name}'->'{receiver.name}' queued: " +
                                    "participant busy in another interaction");
            }
            await UniTask.Yield();
        }
        // Both are marked busy before the core runs and unmarked in finally, including when the
        // core throws or returns early.
        busyCharacters.Add(performer);
        busyCharacters.Add(receiver);
        try
        {
            await PerformInteractionCore(performer, receiver, type, before, after);
        }
        finally
        {
            busyCharacters.Remove(performer);
            busyCharacters.Remove(receiver);
        }
    }

    private static async UniTask PerformInteractionCore(
        LanriNia.PelnoRoObj performer,
        LanriNia.PelnoRoObj receiver,
        CharacterInteractionType type,
        List<ScriptedDialogLine> before,
        List<ScriptedDialogLine> after)
    {
        // Without a bank it returns before pausing, moving or marking anything.
        var bank = CharacterInteractionBank.Default;
        if (bank == null)
        {
            Debug.LogError("[CharacterInteraction] No CharacterInteractionBank found in Resources/.");
            return;
        }

        // Each character looks up the clip with its own animation style, or the default when it
        // has no AIVisualCharacter. The performer's clip is the first out value, the receiver's
        // the second.
        var performerStyle = performer.AIVisualCharacter?.AnimationStyle ?? default(AnimationStyle);
        var receiverStyle = receiver.AIVisualCharacter?.AnimationStyle ?? default(AnimationStyle);
        bank.TryGet(type, performerStyle, out AnimationClip performerClip, out AnimationClip unused);
        bank.TryGet(type, receiverStyle, out unused, out AnimationClip receiverClip);
        // A missing performer clip only warns; the sequence still runs.
        if (performerClip == null)
        {
            Debug.LogWarning($"[CharacterInteraction] No performer clip configured for {type} (style {performerStyle}).");
        }

        // Shove is the only lethal type. It changes root-motion handling, the hold time, whether
        // the receiver is resumed, and adds the death call.
        bool isLethal = type == CharacterInteractionType.Shove;
        var performerNpc = performer.GetComponent<NPCBehaviour>();
        var receiverNpc = receiver.GetComponent<NPCBehaviour>();
        var performerMove = performer.GetComponent<MoveController>();
        // When the performer is the player, the interaction focus is neither set nor cleared.
        bool isPerformerPlayer = performer == Singleton<RoomManager>.Obj?.Player;

        // Both NPC behaviours are paused before standing and positioning; the finally resumes the
        // performer always and the receiver unless the type is lethal.
        performerNpc?.Pause();
        receiverNpc?.Pause();
        await UniTask.WhenAll(EnsureStanding(performer), EnsureStanding(receiver));

        if (!isPerformerPlayer)
        {
            InteractionFocusUtil.SetInteractTargetAndFacingToMultiple(
                performer, new LanriNia.PelnoRoObj[] { receiver });
        }
        // GetOrAddComponent provides the FacingController that later plain GetComponent calls rely
        // on. The receiver gets one here only for face-to-face types, the same condition used when
        // facing is reapplied after the opening dialog.
        UnityUtils.GetOrAddComponent<FacingController>(performer.gameObject).Face(receiver.transform, true);
        if (!IsSideBySide(type))
        {
            UnityUtils.GetOrAddComponent<FacingController>(receiver.gameObject).Face(performer.transform, true);
        }

        // Declared outside the try so the finally can dispose whichever IK was created.
        HandReachIK performerReach = null;
        HandReachIK receiverReach = null;
        var receiverMove = receiver.GetComponent<MoveController>();
        try
        {
            // Returning here still runs the finally: facing, focus, root motion and NPC pauses are
            // restored, and a shove still kills the receiver.
            if (GameFlow.FastForward)
            {
                GameEventRunner.Log($"CharacterInteraction skipped (instant): '{performer.name}' {type} '{receiver.name}'");
                return;
            }
            // One frame is yielded, then any camera blend is awaited before positioning begins.
            await UniTask.Yield();
            if (Singleton<CameraManager>.Obj != null)
            {
                await Singleton<CameraManager>.Obj.WaitForBlendComplete();
            }
            if (GameFlow.FastForward)
            {
                return;
            }

            if (IsSideBySide(type))
            {
                await PositionSideBySide(performer, performerMove, receiver);
            }
            else
            {
                await PositionFaceToFace(performer, performerMove, performerNpc, receiver, type,
                    performerClip, receiverClip);
            }
            if (GameFlow.FastForward)
            {
                return;
            }

            // After the opening dialog, focus and facing targets are applied again before the
            // clips.
            if (before?.Count > 0)
            {
                await ScriptedConversationHandler.ExecuteConversation(performer.name, before, false, receiver.name);
                if (GameFlow.FastForward)
                {
                    return;
                }
                if (!isPerformerPlayer)
                {
                    InteractionFocusUtil.SetInteractTargetAndFacingToMultiple(
                        performer, new LanriNia.PelnoRoObj[] { receiver });
                }
                performer.gameObject.GetComponent<FacingController>().Face(receiver.transform, true);
                if (!IsSideBySide(type))
                {
                    receiver.gameObject.GetComponent<FacingController>().Face(performer.transform, true);
                }
            }

            // Facing targets are dropped before the clips play.
            performer.gameObject.GetComponent<FacingController>()?.Face(null, true);
            receiver.gameObject.GetComponent<FacingController>()?.Face(null, true);

            // Root motion is suppressed for the performer, and for the receiver except in a shove;
            // the finally re-enables it under the same conditions.
            if (performerMove != null)
            {
                performerMove.SuppressRootMotion = true;
            }
            if (!isLethal && receiverMove != null)
            {
                receiverMove.SuppressRootMotion = true;
            }

            var performerAnimator = performer.GetComponentInChildren<Animator>();
            // Timing uses PlayClip's return value; a null return counts as length 0.
            var playedClip = Singleton<EmoteController>.Obj.PlayClip(performerAnimator, performerClip);
            // A Push delay of 0.35 with a 1.0 s played clip stays 0.35. With no played clip it
            // clamps to 0, and the reaction starts now.
            float reactionDelay = Mathf.Clamp(ReactionDelayFor(type), 0f, playedClip?.length ?? 0f);
            float totalDuration;
            if (isLethal)
            {
                var receiverAnimator = receiver.GetComponentInChildren<Animator>();
                // With a positive delay, the reaction and death run in a fire-and-forget task;
                // with zero delay they happen immediately.
                if (reactionDelay > 0f)
                {
                    PlayLethalReactionAfter(receiver, receiverAnimator, receiverClip, reactionDelay).Forget();
                }
                else
                {
                    if (receiverClip != null)
                    {
                        Singleton<EmoteController>.Obj.PlayClip(receiverAnimator, receiverClip, ReactionBlendSeconds);
                    }
                    CharacterDeathUtil.Die(receiver);
                }
                // Example: performer 1.2 s, delay 0.5, receiver clip 0.6 s gives max(1.2, 0.5 +
                // max(0.6, 0.8)) = 1.3 s.
                totalDuration = Mathf.Max(playedClip?.length ?? 0f,
                    reactionDelay + Mathf.Max(receiverClip?.length ?? 0f, DeathSettleSeconds));
            }
            else
            {
                var receiverAnimator = receiver.GetComponentInChildren<Animator>();
                if (reactionDelay > 0f)
                {
                    // The delayed reaction blends in over ReactionBlendSeconds; the immediate one
                    // uses PlayClip's default fade.
                    PlayClipAfter(receiverAnimator, receiverClip, reactionDelay, ReactionBlendSeconds).Forget();
                }
                else
                {
                    Singleton<EmoteController>.Obj.PlayClip(receiverAnimator, receiverClip);
                }
                // Example: performer 1.0 s, delay 0.35, receiver 0.9 s gives max(1.0, 1.25) = 1.25
                // s.
                totalDuration = Mathf.Max(playedClip?.length ?? 0f, reactionDelay + (receiverClip?.length ?? 0f));
            }

            // IK is set up only for the hand-contact types with a played clip, and each side is
            // dropped if its Init fails. UpdateHandContact acts only when both sides exist.
            if (IsHandContact(type) && playedClip != null)
            {
                performerReach = new HandReachIK();
                receiverReach = new HandReachIK();
                if (!performerReach.Init(performer.gameObject))
                {
                    performerReach = null;
                }
                if (!receiverReach.Init(receiver.gameObject))
                {
                    receiverReach = null;
                }
            }

            var performerPlayer = performer.GetComponentInChildren<CharacterAnimationPlayer>();
            var receiverPlayer = receiver.GetComponentInChildren<CharacterAnimationPlayer>();

            // An overlay playing on either character keeps the hold going.
            bool AnyOverlayPlaying()
            {
                return (performerPlayer != null && performerPlayer.IsPlayingOverlay)
                    || (receiverPlayer != null && receiverPlayer.IsPlayingOverlay);
            }

            // For the 1.3 s shove example: minHold = 0.5 + 0.8 = 1.3, safetyCap = 4.3, and
            // startupCap = 1.8. For non-lethal types minHold is only the reaction delay.
            float minHold = isLethal ? reactionDelay + DeathSettleSeconds : reactionDelay;
            float safetyCap = totalDuration + 3f;
            float elapsed = 0f;
            // The first loop waits up to startupCap for either overlay to begin. The elapsed time
            // carries into the second loop, so both loops share the safety cap.
            float startupCap = minHold + 0.5f;

            // Wait for the overlays to start playing.
            while (!GameFlow.FastForward && elapsed < startupCap && !AnyOverlayPlaying())
            {
                UpdateHandContact();
                await UniTask.Yield();
                elapsed += Time.deltaTime;
            }

            // Hold until the overlays finish, but at least minHold and at most safetyCap.
            while (!GameFlow.FastForward && elapsed < safetyCap)
            {
                // The hold ends once no overlay is playing and minHold has passed; otherwise it
                // ends at safetyCap or on fast forward.
                if (!AnyOverlayPlaying() && elapsed >= minHold)
                {
                    break;
                }
                UpdateHandContact();
                await UniTask.Yield();
                elapsed += Time.deltaTime;
            }

            // The closing dialog runs only if fast forward has not started.
            if (!GameFlow.FastForward && after?.Count > 0)
            {
                await ScriptedConversationHandler.ExecuteConversation(performer.name, after, false, receiver.name);
            }
        }
        finally
        {
            // The cleanup runs on every exit from the try, including the fast-forward returns and
            // exceptions.
            performerReach?.Dispose();
            receiverReach?.Dispose();
            if (performerMove != null)
            {
                performerMove.SuppressRootMotion = false;
            }
            if (!isLethal && receiverMove != null)
            {
                receiverMove.SuppressRootMotion = false;
            }
            // Guarantees that a shove leaves the receiver dead, even when the delayed death never
            // ran.
            if (isLethal && !receiver.IsDead)
            {
                CharacterDeathUtil.Die(receiver);
            }
            performer.gameObject.GetComponent<FacingController>()?.Face(null, true);
            receiver.gameObject.GetComponent<FacingController>()?.Face(null, true);
            // A killed receiver's NPC behaviour stays paused.
            performerNpc?.Resume();
            if (!isLethal)
            {
                receiverNpc?.Resume();
            }
            if (!isPerformerPlayer)
            {
                InteractionFocusUtil.ClearInteractTargetAndFacing();
            }
            // The game is marked updated whenever the try block was entered, whether the
            // interaction completed or was cut short.
            AIGameDefinition.CurrentGame?.MarkUpdated(true);
        }

        // Pulls both hands toward their shared midpoint, weighted by the gap.
        void UpdateHandContact()
        {
            // Runs once per frame from both hold loops. With radii of 0.3 and contact points 0.95
            // m apart, both hands target their midpoint with weight 0.5.
            if (performerReach == null || receiverReach == null)
            {
                return;
            }
            var performerContact = performerReach.ContactPoint;
            var receiverContact = receiverReach.ContactPoint;
            // Both IK targets share one midpoint so the hands meet in between rather than one
            // reaching the other.
            var mid = (performerContact + receiverContact) * 0.5f;
            performerReach.SetTarget(mid);
            receiverReach.SetTarget(mid);
            float weight = HandContactWeight(Vector3.Distance(performerContact, receiverContact), performer, receiver);
            performerReach.Weight = weight;
            receiverReach.Weight = weight;
        }
    }

    /// <summary>
    /// Planar reach of a bone, measured from the rig: how far ahead and how far
    /// sideways it gets relative to the animator root, and the normalized clip
    /// time at which that happens. Results for sampled clips are cached.
    /// </summary>
    private static class Reach
    {
        /// <summary>
        /// The key is (animator instance id, clip instance id, bone). Only the reaching-with-clip
        /// path stores entries, whether sampled or estimated.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<(int, int, int), (float ahead, float sideways, float head)> cache
            = new System.Collections.Generic.Dictionary<(int, int, int), (float, float, float)>();

        /// <summary>
        /// For a reaching side with a clip, the bone's furthest forward point
        /// over the clip; otherwise the bone's current position.
        /// </summary>
        public static (float ahead, float sideways, float head) Measure(
            LanriNia.PelnoRoObj character, AnimationClip clip, HumanBodyBones bone, bool reaching)
        {
            // Rigs without a humanoid Animator get fixed defaults: 0.4 ahead, 0 sideways, 0.5 as
            // the third element.
            var animator = character.GetComponentInChildren<Animator>();
            if (animator == null || !animator.isHuman)
            {
                return (0.4f, 0f, 0.5f);
            }
            var root = animator.transform;
            // Non-reaching sides, or a missing clip, use the bone's current pose. This result is
            // not cached, and a missing bone gives 0.2 ahead.
            if (reaching == false || clip == null)
            {
                var current = ResolveBone(animator, bone);
                if (current == null)
                {
                    return (0.2f, 0f, 0f);
                }
                return Project(root, current.position, 0f);
            }
            var key = (animator.GetInstanceID(), clip.GetInstanceID(), (int)bone);
            if (cache.TryGetValue(key, out var cached))
            {
                return cached;
            }
            // A failed sample falls back to the skeleton estimate, which is also cached, so
            // sampling is not retried for that key.
            var result = TrySampleApex(animator, root, clip, bone, out var sampled)
                ? sampled
                : SkeletonEstimate(animator, root, bone);
            cache[key] = result;
            return result;
        }

        private static bool TrySampleApex(
            Animator animator, Transform root, AnimationClip clip, HumanBodyBones bone,
            out (float ahead, float sideways, float head) result)
        {
            // The out value is zeroed so every false return leaves a defined result.
            result = (0f, 0f, 0f);
            var measured = ResolveBone(animator, bone);
            if (measured == null)
            {
                return false;
            }
            // SampleAnimation may move the root along with the clip's motion:
            // restore its position and rotation afterwards.
            var savedPosition = root.position;
            var savedRotation = root.rotation;
            float best = float.NegativeInfinity;
            float bestSide = 0f;
            float bestT = 0f;
            bool sampled = false;
            try
            {
                // 17 samples at t = 0, 1/16, …, 1. The apex is the sample with the largest ahead
                // value, and the third element records its t.
                const int steps = 16;
                for (int i = 0; i <= steps; i++)
                {
                    var t = i / (float)steps;
                    // SampleAnimation poses the rig at t × length, so each sample is measured in
                    // root-relative terms.
                    clip.SampleAnimation(animator.gameObject, t * clip.length);
                    var d = Project(root, measured.position, t);
                    if (d.ahead > best)
                    {
                        best = d.ahead;
                        bestSide = d.sideways;
                        bestT = t;
                        sampled = true;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception during sampling counts as a failed measurement.
                sampled = false;
            }
            // The root is restored whether or not sampling threw.
            root.position = savedPosition;
            root.rotation = savedRotation;
            // An apex under 0.05 m or over 2 m is rejected and the skeleton estimate is used
            // instead.
            if (!sampled || float.IsNaN(best) || best < 0.05f || best > 2f)
            {
                return false;
            }
            result = (best, bestSide, bestT);
            return true;
        }

        // Fallback when sampling fails: for a hand, the upper arm's position
        // plus most of the arm's length; for any other bone, its current position.
        private static (float ahead, float sideways, float head) SkeletonEstimate(
            Animator animator, Transform root, HumanBodyBones bone)
        {
            // Hand example: upper arm 0.05 ahead, segments 0.28 + 0.25 = 0.53, gives 0.05 + 0.424
            // = 0.474 ahead, with the upper arm's sideways halved.
            if (bone is HumanBodyBones.LeftHand or HumanBodyBones.RightHand)
            {
                bool left = bone == HumanBodyBones.LeftHand;
                var upperArm = animator.GetBoneTransform(
                    left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
                var lowerArm = animator.GetBoneTransform(
                    left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
                var hand = animator.GetBoneTransform(bone);
                if (upperArm != null && lowerArm != null && hand != null)
                {
                    float sum = Vector3.Distance(upperArm.position, lowerArm.position)
                        + Vector3.Distance(lowerArm.position, hand.position);
                    var r = Project(root, upperArm.position, 0.5f);
                    return (
                        r.ahead + sum * 0.8f,
                        r.sideways * 0.5f,
                        0.5f);
                }
            }
            // Non-hand bones, or hands missing an arm bone, use the bone's current position. This
            // is floored at 0.05 ahead, and a missing bone gives the 0.4 default.
            var t = ResolveBone(animator, bone);
            if (t == null)
            {
                return (0.4f, 0f, 0.5f);
            }
            var r2 = Project(root, t.position, 0.5f);
            return (Mathf.Max(0.05f, r2.ahead), r2.sideways, 0.5f);
        }

        /// <summary>
        /// World point onto the root's planar body frame — ahead (+forward),
        /// sideways (+right) — together with the given normalized time;
        /// degenerate axes guarded.
        /// </summary>
        private static (float ahead, float sideways, float head) Project(
            Transform root, Vector3 worldPoint, float timeNorm)
        {
            // Height is dropped before projecting. Example: with the root at the origin facing +z,
            // the point (0.3, 1, 0.5) gives 0.5 ahead and 0.3 sideways.
            var d = worldPoint - root.position;
            d.y = 0f;
            var f = root.forward;
            f.y = 0f;
            // A root whose forward or right is nearly vertical falls back to the world axes to
            // avoid normalizing a zero vector.
            f = f.sqrMagnitude < 1e-6f ? Vector3.forward : f.normalized;
            var rgt = root.right;
            rgt.y = 0f;
            rgt = rgt.sqrMagnitude < 1e-6f ? Vector3.right : rgt.normalized;
            return (Vector3.Dot(d, f), Vector3.Dot(d, rgt), timeNorm);
        }

        /// <summary>
        /// Bone transform, falling back from the upper chest to the chest and
        /// then the spine on rigs that lack it.
        /// </summary>
        private static Transform ResolveBone(
            Animator a, HumanBodyBones bone)
        {
            // UpperChest falls back to Chest and then Spine; any other bone returns null when the
            // rig lacks it.
            if (bone == HumanBodyBones.UpperChest)
            {
                return a.GetBoneTransform(HumanBodyBones.UpperChest)
                    ?? a.GetBoneTransform(HumanBodyBones.Chest)
                    ?? a.GetBoneTransform(HumanBodyBones.Spine);
            }
            return a.GetBoneTransform(bone);
        }
    }
}
