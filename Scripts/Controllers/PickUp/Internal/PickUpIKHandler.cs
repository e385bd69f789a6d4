/*
 * Drives a procedural one-arm reach for pickups. Init finds the arm and spine bones on a humanoid,
 * measures arm reach and adds a hidden component whose LateUpdate calls SolveFrame. That call
 * applies spine lean and a two-bone IK solve after animation has posed the bones.
 * PlayPickUpSequence and ReachAndHold call SetTarget, then ramp the shared ikWeight and leanWeight
 * fields once per frame while SolveFrame reads them. Init must succeed first, because SetTarget
 * and SolveFrame use the bones and root it stores. Cancel zeroes the weights and stops any running
 * loop, and Dispose also removes the driver.
 */
using System;
using Cysharp.Threading.Tasks;
using RootMotion.FinalIK;
using UnityEngine;

namespace Controllers.PickUp.Internal
{
    /// <summary>
    /// IK + spine lean for pickup.
    /// Solves one arm toward grabPoint with a straight-line motion curve.
    /// Applies gradual spine lean when target is far.
    /// </summary>
    internal class PickUpIKHandler
    {
        // ── Fixed design constants
        private const float shoulderHeightFraction = 0.75f;
        /// <summary>
        /// Full lean is reached when the target lies half an arm length or more beyond reach.
        /// </summary>
        private const float maxLeanDegrees = 60f;

        // ── Default speed curve constants
        private const float minSpeed = 0.01f;
        /// <summary>
        /// Shared by every handler and used whenever no curve is passed.
        /// </summary>
        private static readonly AnimationCurve defaultSpeedCurve =
            CreateDefaultSpeedCurve();

        // ── Fields
        private Transform upperArm;
        private Transform forearm;
        private Transform hand;
        private Transform spine;
        private Transform chest;
        private Transform characterRoot;
        private float characterHeight;
        /// <summary>
        /// Sum of the upper-arm and forearm segment lengths, measured from the pose at Init.
        /// </summary>
        private float armReachLength;
        /// <summary>
        /// Distance the target is pulled back so the palm, not the wrist, meets the grab point.
        /// </summary>
        private float palmOffset;
        /// <summary>
        /// False means the left-arm bones are in use.
        /// </summary>
        private bool isRightArm;

        // ── Per-pickup, set by SetTarget()
        private Vector3 targetPosition;
        /// <summary>
        /// The ramp loops write these each frame and SolveFrame reads them. Values at or below
        /// 0.001 leave the animated pose untouched.
        /// </summary>
        private float ikWeight;
        private float leanWeight;
        /// <summary>
        /// Lean angle at full weight, computed once per target.
        /// </summary>
        private float targetLeanAngle;
        /// <summary>
        /// Checked by the ramp loops and set by Cancel to stop them early.
        /// </summary>
        private bool isCancelled;

        // ── LateUpdate driver (initiated at Init())
        private IKLateUpdateDriver driver;

        /// <summary>
        /// True only after a successful Init, since only that creates the driver.
        /// </summary>
        public bool IsInitiated => driver != null;

        // ─── Init

        public bool Init(GameObject character)
        {
            var animator = character.GetComponentInChildren<Animator>();
            // Bones are looked up through HumanBodyBones, so non-humanoid rigs are rejected.
            if (!animator.isHuman)
            {
                return false;
            }

            characterRoot = character.transform;

            upperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            forearm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            hand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            // The right arm is used when all three of its bones exist; otherwise the left arm is
            // tried.
            isRightArm = upperArm != null && forearm != null && hand != null;

            if (!isRightArm)
            {
                upperArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                forearm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                hand = animator.GetBoneTransform(HumanBodyBones.LeftHand);

                if (upperArm == null || forearm == null || hand == null)
                {
                    return false;
                }
            }

            spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            chest = animator.GetBoneTransform(HumanBodyBones.Chest);

            var controller = character.GetComponent<CharacterController>();
            // Without a CharacterController, a fixed fallback height is used.
            characterHeight = controller != null ? controller.height * characterRoot.lossyScale.y : 1.8f;
            armReachLength = Vector3.Distance(upperArm.position, forearm.position) +
                             Vector3.Distance(forearm.position, hand.position);

            var palmEnd = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            // Without that finger bone, a fixed fallback offset is used.
            palmOffset = palmEnd != null ? Vector3.Distance(hand.position, palmEnd.position) : 0.08f;

            // The component's LateUpdate runs after the Animator has written the pose for the
            // frame, so the IK overrides the animation.
            driver = character.AddComponent<IKLateUpdateDriver>();
            driver.hideFlags = HideFlags.HideInInspector;
            driver.solveCallback = SolveFrame;

            return true;
        }

        // ─── Per-LateUpdate solve

        private void SolveFrame()
        {
            // Near-zero weight skips both lean and IK, leaving the animation as it is.
            if (ikWeight <= 0.001f)
            {
                return;
            }

            ApplySpineLean();

            // Passed as the bend normal and mirrored between arms, so either elbow bends the same
            // way relative to the body.
            var armForward = isRightArm ? -characterRoot.right : characterRoot.right;
            IKSolverTrigonometric.Solve(upperArm, forearm, hand, targetPosition, armForward, ikWeight);
        }

        // ─── Public API

        public async UniTask PlayPickUpSequence(Vector3 grabPoint, Action onGrabbed = null, AnimationCurve speedCurve = null)
        {
            // The ??= assigns the default curve only when none is given.
            speedCurve ??= defaultSpeedCurve;

            SetTarget(grabPoint);
            isCancelled = false;

            // progress goes 0 → 1 at variable speed
            // weight peaks at progress=0.5 (grab point)
            // weight = 1 - |2*progress - 1|
            //   at progress=0.0 → weight = 0   (arm at rest)
            //   at progress=0.5 → weight = 1   (arm at grab point)
            //   at progress=1.0 → weight = 0   (arm back at rest)
            float progress = 0f;
            bool grabbed = false;

            while (progress < 1f && !isCancelled)
            {
                // The floor keeps progress advancing wherever the curve dips to zero or below.
                float speed = Mathf.Max(minSpeed, speedCurve.Evaluate(progress));
                // Speed is in progress per second. At the curve's start speed of 1 and a frame
                // time of 0.02 s, progress rises by 0.02.
                progress = Mathf.Min(1f, progress + speed * Time.deltaTime);

                float w = 1f - Mathf.Abs(2f * progress - 1f);
                ikWeight = w;
                leanWeight = w;

                // The callback fires once, on the first frame that reaches the grab point.
                if (!grabbed && progress >= 0.5f)
                {
                    onGrabbed?.Invoke();
                    grabbed = true;
                }

                await UniTask.Yield();
            }

            // Reached on completion and after Cancel, zeroing the weights so the next LateUpdate
            // leaves the pose alone.
            Deactivate();
        }

        /// <summary>
        /// Reach to the grab point and stop at the attachment pose (progress = 0.5, full weight).
        /// Caller is responsible for ending the hold via Cancel() or another PlayPickUpSequence.
        /// </summary>
        public async UniTask ReachAndHold(Vector3 grabPoint)
        {
            // The loop stops at progress 0.5 with full weight and does not reset the weights. The
            // arm keeps solving toward the target every frame until Cancel or a new sequence
            // changes them.
            SetTarget(grabPoint);
            isCancelled = false;

            const float progressTarget = 0.5f;
            float progress = 0f;

            while (progress < progressTarget && !isCancelled)
            {
                // Always uses the default curve; this method takes no curve argument.
                float speed = Mathf.Max(minSpeed, defaultSpeedCurve.Evaluate(progress));
                progress = Mathf.Min(progressTarget, progress + speed * Time.deltaTime);

                float w = 1f - Mathf.Abs(2f * progress - 1f);
                ikWeight = w;
                leanWeight = w;

                await UniTask.Yield();
            }
        }

        /// <summary>
        /// The target is pulled back along the shoulder-to-grab direction by palmOffset. For
        /// example, a grab point 0.5 from the shoulder with a palm offset of 0.08 puts the hand
        /// target 0.42 from the shoulder.
        /// </summary>
        private void SetTarget(Vector3 grabPoint)
        {
            // The shoulder is estimated as a point straight above the root at a fixed fraction of
            // height, not taken from a bone.
            var shoulderPosition = characterRoot.position + Vector3.up * (characterHeight * shoulderHeightFraction);
            var dir = (grabPoint - shoulderPosition).normalized;
            targetPosition = grabPoint - dir * palmOffset;
            targetLeanAngle = CalculateLeanAngle(grabPoint);

            // Start at zero — PlayPickUpSequence or ReachAndHold animates from here
            ikWeight = 0f;
            // Resetting here makes a new sequence start from rest even if a hold was active.
            leanWeight = 0f;
        }

        // ─── Spine lean

        private void ApplySpineLean()
        {
            if (leanWeight <= 0.001f)
            {
                return;
            }

            // The lean is split 60/40 between spine and chest as negative rotations about local X.
            // It is applied on top of each frame's rotation.
            var leanAngle = targetLeanAngle * leanWeight;

            if (spine != null)
            {
                spine.localRotation *= Quaternion.Euler(-leanAngle * 0.6f, 0f, 0f);
            }

            if (chest != null)
            {
                chest.localRotation *= Quaternion.Euler(-leanAngle * 0.4f, 0f, 0f);
            }
        }

        /// <summary>
        /// For a reach of 0.6 and a distance of 0.75, the excess of 0.15 divided by 0.3 gives 0.5,
        /// so a 30° lean. Distances within reach give 0°, and 0.9 or more gives the full 60°.
        /// </summary>
        private float CalculateLeanAngle(Vector3 grabPoint)
        {
            var shoulderHeight = characterRoot.position + Vector3.up * (characterHeight * shoulderHeightFraction);
            var distance = Vector3.Distance(shoulderHeight, grabPoint);
            var excessDistance = Mathf.Max(0f, distance - armReachLength);
            var leanFactor = Mathf.Clamp01(excessDistance / (armReachLength * 0.5f));

            return leanFactor * maxLeanDegrees;
        }

        public float CharacterHeight => characterHeight;

        public float ShoulderHeightFraction => shoulderHeightFraction;

        public Transform CharacterRoot => characterRoot;

        /// <summary>
        /// Speeds are in progress per second. The two keys around 0.5 slow the hand near the grab
        /// point, between faster mid-reach and mid-retract sections.
        /// </summary>
        private static AnimationCurve CreateDefaultSpeedCurve()
        {
            // keys: (time, speed, inTangent, outTangent)
            return new AnimationCurve(
                new Keyframe(0.00f, 1.0f, 0f, 0f), // start: normal
                new Keyframe(0.25f, 1.5f, 0f, 0f), // mid-reach: fast
                new Keyframe(0.45f, 0.3f, 0f, 0f), // approach grab: slow
                new Keyframe(0.55f, 0.3f, 0f, 0f), // at grab: slow
                new Keyframe(0.70f, 1.5f, 0f, 0f), // mid-retract: fast
                new Keyframe(0.90f, 0.25f, 0f, 0f), // near end: slow
                new Keyframe(1.00f, 0.6f, 0f, 0f) // settle: ease out
            );
        }
        /// <summary>
        /// Zeroing both weights makes SolveFrame do nothing from the next LateUpdate on.
        /// </summary>
        private void Deactivate()
        {
            ikWeight = 0f;
            leanWeight = 0f;
        }

        /// <summary>
        /// Any running ramp loop sees the flag at its next iteration and exits.
        /// </summary>
        public void Cancel()
        {
            isCancelled = true;
            Deactivate();
        }

        /// <summary>
        /// Stops any reach and removes the driver, after which SolveFrame no longer runs.
        /// </summary>
        public void Dispose()
        {
            Cancel();

            if (driver != null)
            {
                UnityEngine.Object.Destroy(driver);
            }
        }
    }

    // Runs after Animator writes pose, allowing IK to override locked animation.
    internal class IKLateUpdateDriver : MonoBehaviour
    {
        /// <summary>
        /// Set by Init to the handler's SolveFrame.
        /// </summary>
        internal Action solveCallback;

        private void LateUpdate()
        {
            solveCallback?.Invoke();
        }
    }
}
