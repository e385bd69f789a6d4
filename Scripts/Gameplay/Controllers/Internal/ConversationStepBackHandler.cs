/*
 * When two characters stand closer than their combined bounding radii plus padding, measured on
 * the flat plane, the first character turns to face the second and then plays a step-back
 * animation until the gap is wide enough or a time cap runs out. HandleStepBackIfNeeded computes
 * the threshold once and passes it to PlayStepBackAnimation, so both the entry check and the stop
 * check use the same distance.
 */
using System;
using Cysharp.Threading.Tasks;
using Gameplay.Controllers.Internal;
using Gameplay.Animations.Playables;
using UnityEngine;

namespace Gameplay.Controllers.Internal
{
    public static class ConversationStepBackHandler
    {
        private const float STEP_BACK_PADDING = 0.6f;
        private const float MAX_STEP_BACK_DURATION = 3.5f;
        private const float IDLE_CROSSFADE_DURATION = 0.3f;

        private static float GetDistanceThreshold(Transform character1, Transform character2)
        {
            float radius1 = BoundsUtils.GetBoundingRadius(character1.gameObject);
            float radius2 = BoundsUtils.GetBoundingRadius(character2.gameObject);
            // For example, radii of 0.4 and 0.5 give a threshold of 0.4 + 0.5 + 0.6 = 1.5.
            return radius1 + radius2 + STEP_BACK_PADDING;
        }

        public static async UniTask HandleStepBackIfNeeded(Transform character1, Transform character2)
        {
            var dist = VectorUtils.FlatDistance(character1.position, character2.position);
            var threshold = GetDistanceThreshold(character1, character2);
            
            if (dist >= threshold)
            {
                return; // Distance is good
            }

            var player = character1.GetComponentInChildren<CharacterAnimationPlayer>();
            // Without an animation player there is nothing to drive the step, so the character
            // stays where it is.
            if (player == null)
            {
                return;
            }

            // Turn to face the other character before stepping back
            var facingController = character1.gameObject.GetOrAddComponent<FacingController>();
            facingController.Face(character2);
            
            // Waits one frame at a time until the controller reports alignment.
            while (!facingController.IsAligned)
            {
                await UniTask.Yield();
            }
            
            // Release the facing target before the step back
            facingController.Face(null);
            
            await PlayStepBackAnimation(player, character1, character2, threshold);
        }

        private static async UniTask PlayStepBackAnimation(
            CharacterAnimationPlayer player,
            Transform stepper,
            Transform target,
            float threshold)
        {
            player.PlayOneShot(AnimState.StepBack, player.RandomVariant(AnimState.StepBack), 0.5f);

            float elapsed = 0f;
            // If the gap never reaches the threshold, the loop ends after about 3.5 seconds of
            // summed frame time without calling StopOverlay.
            while (elapsed < MAX_STEP_BACK_DURATION)
            {
                await UniTask.Yield();
                elapsed += Time.deltaTime;

                // The check runs after the yield, so the first test happens one frame after the
                // one-shot starts.
                if (VectorUtils.FlatDistance(stepper.position, target.position) >= threshold)
                {
                    player.StopOverlay(IDLE_CROSSFADE_DURATION);
                    return;
                }
            }
        }
    }
}
