/*
 * Runs one job as a small state machine that the caller drives through Enter, repeated Tick calls
 * and Stop. Enter takes the next job from the job controller and starts a walk that is not
 * awaited. Tick polls the mover until it halts, then tells the controller the character has
 * arrived and is working, and leaves it to TickWorking to decide when the job is done. Stop undoes
 * whatever the current phase started.
 */
using Cysharp.Threading.Tasks;
using LanriNia;

namespace Behaviour.NPC.Internal
{
    /// <summary>
    /// Does the character's next job: walks to the job's object, works there for the job's duration,
    /// then completes. Completes at once when no job can be started.
    /// </summary>
    public class JobBehavior : INPCBehavior
    {
        private enum Phase { Walking, Working, Done }

        private BehaviorContext ctx;
        private Phase phase = Phase.Done;
        private PelnoRoObj target;
        private NPCJob job;
        private float walkTime;
        /// <summary>
        /// The walk limit is the sum of the deltaTime values passed in, so at 60 frames per second
        /// it is reached after about 1800 ticks.
        /// </summary>
        private const float MaxWalkSeconds = 30f;

        public NPCBehaviour.NpcState CurrentState => phase switch
        {
            Phase.Walking => NPCBehaviour.NpcState.Moving,
            Phase.Working => NPCBehaviour.NpcState.Working,
            _ => NPCBehaviour.NpcState.Idle,
        };

        public string StatusDetail => phase == Phase.Done ? "no job" : $"{phase} '{job?.TargetItem}'";

        public void Enter(BehaviorContext context)
        {
            ctx = context;
            walkTime = 0f;
            // With no job controller or no job to start, the phase stays Done and the first Tick
            // completes at once.
            if (ctx.JobController == null || !ctx.JobController.TryBeginNextJob(out target, out job))
            {
                phase = Phase.Done;
                return;
            }
            phase = Phase.Walking;
            // Arrival is found by polling IsMoving in Tick, so with no mover the next Tick treats
            // the character as already there.
            ctx.MoveController?.MoveTo(target.gameObject, 0f, false, ApproachMode.Adjacent).Forget();
        }

        public BehaviorStatus Tick(float deltaTime)
        {
            switch (phase)
            {
                case Phase.Walking:
                    walkTime += deltaTime;
                    // A destroyed target or a walk past the limit skips this job; Stop then halts
                    // the mover, because the phase is still Walking.
                    if (target == null || walkTime > MaxWalkSeconds)
                    {
                        ctx.JobController.SkipToNextJob();
                        Stop();
                        return BehaviorStatus.Complete;
                    }
                    if (ctx.MoveController != null && ctx.MoveController.IsMoving) return BehaviorStatus.Running;
                    ctx.JobController.OnArrivedAtTarget();
                    ctx.JobController.UpdateWorking(true);
                    phase = Phase.Working;
                    return BehaviorStatus.Running;
                case Phase.Working:
                    if (!ctx.JobController.TickWorking(deltaTime)) return BehaviorStatus.Running;
                    ctx.JobController.UpdateWorking(false);
                    phase = Phase.Done;
                    return BehaviorStatus.Complete;
                default:
                    return BehaviorStatus.Complete;
            }
        }

        public void Stop()
        {
            if (phase == Phase.Working) ctx?.JobController?.UpdateWorking(false);
            if (phase == Phase.Walking) ctx?.MoveController?.StopMoving();
            phase = Phase.Done;
        }
    }
}
