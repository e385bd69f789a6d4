/*
 * Debug view of an NPC's behavior sequence: the active behavior, all behaviors, the next index,
 * and a ForceJobsOnly command.
 */
using System.Collections.Generic;
using Behaviour.NPC;

namespace Gameplay.Controllers.Internal
{
    internal interface IDebugNPC
    {
        INPCBehavior ActiveBehavior      { get; }
        IReadOnlyList<INPCBehavior> AllBehaviors { get; }
        int  NextBehaviorIndex           { get; }
        void ForceJobsOnly();
    }
}
