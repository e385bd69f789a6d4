namespace Behaviour.NPC
{
    /// <summary>
    /// Execution status returned by each custom behavior's Tick() method.
    /// </summary>
    public enum BehaviorStatus
    {
        /// <summary>Still executing — call Tick() again next frame.</summary>
        Running,

        /// <summary>Behavior has finished — advance to next behavior in the sequence.</summary>
        Complete
    }

    /// <summary>
    /// Common interface for NPC behaviors driven by a tick-based loop.
    /// 
    /// Lifecycle:
    ///   Enter(context)  → setup animations/state
    ///   Tick(dt)        → do one frame of work, return Running or Complete
    ///   Stop()          → cleanup and release resources
    /// </summary>
    public interface INPCBehavior
    {
        /// <summary>The NPC state this behavior represents.</summary>
        NPCBehaviour.NpcState CurrentState { get; }

        /// <summary>Human-readable detail about the current sub-state (e.g. "Move — Assisting player").</summary>
        string StatusDetail { get; }

        /// <summary>
        /// Called once when this behavior becomes active.
        /// </summary>
        void Enter(BehaviorContext context);

        /// <summary>
        /// Called every frame while this behavior is active.
        /// Return <see cref="BehaviorStatus.Running"/> to continue, or
        /// <see cref="BehaviorStatus.Complete"/> to advance to the next behavior.
        /// </summary>
        /// <param name="deltaTime">Frame time step</param>
        BehaviorStatus Tick(float deltaTime);

        /// <summary>
        /// Called when the behavior is being torn down — either naturally on Complete
        /// or externally.
        /// </summary>
        void Stop();
    }
}
