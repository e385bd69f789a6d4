/*
 * Keeps the character idle for a random 6 to 14 seconds while a relaxed animation loops, counting
 * the time down in Tick; Stop cuts it short, so the next Tick completes.
 */
using UnityEngine;

namespace Behaviour.NPC.Internal
{
    /// <summary>The character idles in place with a relaxed animation for a while, then completes.</summary>
    public class RelaxBehavior : INPCBehavior
    {
        private const float MinSeconds = 6f, MaxSeconds = 14f;
        private float remaining;
        private bool running;

        public NPCBehaviour.NpcState CurrentState => running ? NPCBehaviour.NpcState.Waiting : NPCBehaviour.NpcState.Idle;
        public string StatusDetail => running ? $"relaxing {remaining:F0}s" : "idle";

        public void Enter(BehaviorContext context)
        {
            remaining = Random.Range(MinSeconds, MaxSeconds);
            running = true;
            var anim = context.AnimPlayer;
            // A random variant of the relaxing animation is picked on every Enter; with no
            // animation player the timer still runs.
            if (anim != null) anim.PlayLoop(AnimState.Relaxing, anim.RandomVariant(AnimState.Relaxing));
        }

        public BehaviorStatus Tick(float deltaTime)
        {
            if (!running) return BehaviorStatus.Complete;
            remaining -= deltaTime;
            if (remaining > 0f) return BehaviorStatus.Running;
            running = false;
            return BehaviorStatus.Complete;
        }

        public void Stop() => running = false;
    }
}
