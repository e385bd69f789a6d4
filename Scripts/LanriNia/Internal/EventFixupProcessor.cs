using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using PelnoRo;

namespace LanriNia.Internal
{
    internal static class EventFixupProcessor
    {
        /// <summary>Applies all post-processing fixups to events. Run after story/element/step packing.</summary>
        public static void Process(AIGameDefinition game, int maxCutscenes = 3)
        {
            // This must run before the effect and cutscene pruning, so it sees every ChangeState
            // event as generated.
            PopulateAlternateStateDescriptions(game);
            EnsureEffectsRemoved(game);
            LimitCutsceneCount(game.Steps, maxCutscenes);
        }

        /// <summary>
        /// Adds the StateDescription of each ChangeState event to the AlternateStateDescriptions of its target object.
        /// </summary>
        public static void PopulateAlternateStateDescriptions(AIGameDefinition game)
        {
            foreach (var evt in AIGameEventUtils.AllEvents(game))
            {
                if (evt.EventType == AIGameEventType.ChangeObjectState
                    && evt.Target.IsSet() && evt.StateDescription.IsSet())
                {
                    var element = game.GetElement((string)evt.Target);
                    if (element?.Visual is AIVisualObject visualObj
                        && !visualObj.AlternateStateDescriptions.Contains(evt.StateDescription))
                    {
                        visualObj.AlternateStateDescriptions.Add(evt.StateDescription);
                        FixupLog.Log($"Object '{evt.Target}' has alternate state: {evt.StateDescription}");
                    }
                }
            }
        }

        /// <summary>
        /// Removes ApplyRoomEffect events that don't have a corresponding RemoveRoomEffect for the same effect type,
        /// and sustained ApplyVisualEffect events without a matching RemoveVisualEffect for the same target and effect.
        /// Such effects would stack forever since nothing removes them.
        /// </summary>
        private static void EnsureEffectsRemoved(AIGameDefinition game)
        {
            // Collect all removed effects
            var removed = new HashSet<RoomEffectType>();
            // Every remove event in the game is gathered before any list is filtered. A remove in
            // a later step therefore still keeps an earlier apply.
            var removedEffects = new HashSet<(string Target, VisualEffectType Effect)>(); // (target, effect)

            foreach (var evt in AIGameEventUtils.AllEvents(game))
            {
                if (evt.EventType == AIGameEventType.RemoveRoomEffect
                    && evt.RoomEffectType != RoomEffectType.None)
                {
                    removed.Add(evt.RoomEffectType);
                }

                if (evt.EventType == AIGameEventType.RemoveEffect
                    && evt.Target.IsSet() && evt.EffectType != VisualEffectType.None)
                {
                    // Matching is by the exact pair of target and effect. A remove on a different
                    // target does not keep an apply alive.
                    removedEffects.Add(((string)evt.Target, evt.EffectType));
                }
            }

            // Remove apply events without a matching remove event
            foreach (var (eventList, context) in AIGameEventUtils.AllEventLists(game))
            {
                int countBefore = eventList.Count;
                eventList.RemoveAll(evt =>
                    (evt.EventType == AIGameEventType.ApplyRoomEffect
                     && evt.RoomEffectType != RoomEffectType.None
                     && !removed.Contains(evt.RoomEffectType))
                    || (evt.EventType == AIGameEventType.ApplyEffect
                        && evt.EffectType != VisualEffectType.None
                        && evt.EffectDurationSeconds <= 0
                        && !removedEffects.Contains(((string)evt.Target, evt.EffectType)))
                );
                int removedCount = countBefore - eventList.Count;
                if (removedCount > 0)
                {
                    FixupLog.Log($"Removed {removedCount} orphaned ApplyRoomEffect event(s) from {context}");
                }
            }
        }

        /// <summary>
        /// Limits cutscenes to intro + (maxCutscenes - 2) interior + outro.
        /// The cutscenes to remove are spread evenly across the middle steps.
        /// </summary>
        private static void LimitCutsceneCount(List<AIStep> steps, int maxCutscenes)
        {
            if (steps == null) return;

            var stepsWithCutscenes = steps.Where(s => s.HasCutscene).ToList();
            if (stepsWithCutscenes.Count <= maxCutscenes) return;

            // The first and last steps that have cutscenes are always kept, so only the ones in
            // between can lose theirs. A count of 2 or more is guaranteed here, since the count
            // exceeds maxCutscenes.
            var middleSteps = stepsWithCutscenes.Skip(1).Take(stepsWithCutscenes.Count - 2).ToList();
            // When maxCutscenes is below 2, no interior slots remain and every middle cutscene is
            // removed. The intro and outro still stay, so the total can be above maxCutscenes.
            int interiorSlots = Math.Max(0, maxCutscenes - 2);
            int cutsToRemove = middleSteps.Count - interiorSlots;
            if (cutsToRemove <= 0) return;

            var removeIndices = new HashSet<int>();
            for (int round = 0; round < cutsToRemove; round++)
            {
                // Spreads cuts evenly by taking the midpoint of each equal share. With 7 middle
                // steps and 3 cuts, the indices are (0.5*7)/3=1, (1.5*7)/3=3 and (2.5*7)/3=5.
                int idx = (int)(((round + 0.5f) * middleSteps.Count) / cutsToRemove);
                removeIndices.Add(idx);
            }

            for (int i = 0; i < middleSteps.Count; i++)
            {
                if (!removeIndices.Contains(i)) continue;
                var step = middleSteps[i];
                step.Events = step.Events?.Where(e => e.EventType != AIGameEventType.Cutscene).ToList();
                // An event list emptied by the cutscene removal becomes null, the same as a step
                // that never had events.
                if (step.Events?.Count == 0) step.Events = null;
                FixupLog.Log($"Removed cutscene from step '{step.Name}' (keeping {maxCutscenes} cutscenes max)");
            }
        }
    }
}
