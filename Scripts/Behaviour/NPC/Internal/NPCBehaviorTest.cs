/*
 * Developer commands that find every NPCBehaviour in the scene and push each one into a single
 * mode, relax-only or jobs-only, then log how many were found.
 */
using UnityEngine;
using Behaviour.NPC;

namespace Behaviour.NPC.Internal
{
    [DevCommands]
    public static class NPCBehaviorTest
    {
        [DevCommand("Force All NPCs Relax", "NPC/Behavior", "Stop all jobs and force every NPC into relax-only mode")]
        public static void ForceAllRelax()
        {
            // FindObjectsSortMode.None applies no sorting, so NPCs are visited in whatever order
            // Unity returns them.
            NPCBehaviour[] npcs = Object.FindObjectsByType<NPCBehaviour>(FindObjectsSortMode.None);
            foreach (NPCBehaviour npc in npcs)
            {
                npc.ForceRelaxOnly();
            }
            Debug.Log($"[NPCBehaviorTest] Forced {npcs.Length} NPCs into relax-only mode");
        }

        [DevCommand("Force All NPCs Work", "NPC/Behavior", "Stop all relaxing and force every NPC into jobs-only mode (skips NPCs with no jobs).")]
        public static void ForceAllWork()
        {
            NPCBehaviour[] npcs = Object.FindObjectsByType<NPCBehaviour>(FindObjectsSortMode.None);
            foreach (NPCBehaviour npc in npcs)
            {
                npc.ForceJobsOnly();
            }
            // The count is npcs.Length, meaning every instance found, whatever ForceJobsOnly does
            // with each one.
            Debug.Log($"[NPCBehaviorTest] Forced {npcs.Length} NPCs into jobs-only mode");
        }
    }
}
