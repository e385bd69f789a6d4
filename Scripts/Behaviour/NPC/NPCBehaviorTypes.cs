/*
 * Gathers the components an NPC behavior is given to work with, and turns an NPCBehaviorType value
 * into a new behavior object.
 */
using System;
using LanriNia;
using Gameplay.Animations.Playables;

namespace Behaviour.NPC
{
    /// <summary>
    /// A plain holder with public fields and no constructor logic, so any field stays null until
    /// whoever builds the context assigns it.
    /// </summary>
    public class BehaviorContext
    {
        public PelnoRoObj PelnoRoObj;
        public MoveController MoveController;
        public CharacterAnimationPlayer AnimPlayer;
        public SittingController SittingController;
        public NPCJobController JobController;
        public NPCConversationController ConversationController;
        public WorkingController WorkingController;
        public UnityEngine.Transform Transform;
    }

    public static class NPCBehaviorTypeExtensions
    {
        /// <summary>
        /// Each call creates a new behavior instance; types not listed throw.
        /// </summary>
        public static INPCBehavior MakeBehavior(this NPCBehaviorType type)
        {
            // Jobs maps to JobBehavior and Relaxing to RelaxBehavior; the exception for any other
            // value carries that value for diagnosis.
            return type switch
            {
                NPCBehaviorType.Jobs => new Internal.JobBehavior(),
                NPCBehaviorType.Relaxing => new Internal.RelaxBehavior(),
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }
    }
}
