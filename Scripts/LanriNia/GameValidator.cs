/*
 * Runs a fixed sequence of checks and repairs over a game definition and logs what it finds
 * through FixupLog. Some steps only report mismatches. Others change the game in place by marking
 * a final step or dropping extra cutscene events. The last step passes the game to
 * Validator.CleanAndValidate. Validate is async only in signature, since it awaits an already
 * completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanriNia.Internal;
using AILib;

namespace LanriNia;

public static class GameValidator
{
   public static async Task Validate(AIGameDefinition game)
   {
      ValidateElementNames(game);
      StepTargetValidator.Validate(game);
      EnsureFinalStepExists(game);
      EnforceMaxOneCutscenePerEventList(game);
      CharacterPresenceValidator.Validate(game);
      ItemValidator.Validate(game);
      ValidateGameDefinition(game);
      await Task.CompletedTask;
   }
   
   private static void ValidateElementNames(AIGameDefinition game)
   {
      foreach (var element in game.AllElements)
      {
         // Without a visual, the name and type checks below cannot run, so the element is skipped
         // after one error.
         if (element.Visual == null)
         {
            FixupLog.LogError($"Element '{element.Name}' has no visual");
            continue;
         }

         if (element.Visual.Name != element.Name)
         {
            FixupLog.LogError($"Element '{element.Name}' has visual with mismatched name '{element.Visual.Name}'");
         }

         if (element.Story is not { } story) continue;

         if (story.Name != element.Name)
         {
            FixupLog.LogError($"Element '{element.Name}' has story with mismatched name '{story.Name}'");
         }
         
         // Only object and character stories are checked against the visual type, and any other
         // story type passes.
         if (story is AIStoryObject && element.Visual is not AIVisualObject)
         {
            FixupLog.LogError($"Element '{element.Name}' is an object but has a story that is not an object. Story type: {story.GetType().Name}, Visual type: {element.Visual.GetType().Name}");
         }
         else if (story is AIStoryCharacter && element.Visual is not AIVisualCharacter)
         {
            FixupLog.LogError($"Element '{element.Name}' is a character but has a story that is not a character");
         }
      }
   }

   private static void EnsureFinalStepExists(AIGameDefinition game)
   {
      var steps = game.Steps;
      if (steps == null || steps.Count == 0)
         return;

      // An existing final mark is kept, and nothing is changed.
      if (steps.Any(s => s.IsFinalStep))
         return;

      // Prefers the last non-implicit step and falls back to the very last step only when every
      // step is implicit. For example, steps A then implicit B picks A.
      var candidate = steps.LastOrDefault(s => !s.IsImplicit) ?? steps.Last();
      candidate.IsFinalStep = true;
      FixupLog.Log($"No final step was marked - automatically set '{candidate.Name}' as final step");
   }

   private static void EnforceMaxOneCutscenePerEventList(AIGameDefinition game)
   {
      foreach (var (events, context) in game.AllEventLists())
      {
         RemoveExtraCutscenes(events, context);
      }
   }

   private static void RemoveExtraCutscenes(List<AIGameEvent> events, string context)
   {
      if (events == null) return;
      var seenCutscene = false;
      var i = 0;
      // The index advances only past kept events, so after RemoveAt the same index is checked
      // again. For example, Cutscene, other, Cutscene, Cutscene keeps the first cutscene and
      // removes the last two.
      while (i < events.Count)
      {
         if (events[i].EventType != AIGameEventType.Cutscene) { i++; continue; }
         if (!seenCutscene) { seenCutscene = true; i++; continue; }
         FixupLog.Log($"Removed extra Cutscene event from {context} - only one cutscene per event list is allowed");
         events.RemoveAt(i);
      }
   }
   
   private static void ValidateGameDefinition(AIGameDefinition game)
   {
      var validationErrors = Validator.CleanAndValidate(game);
      // The returned errors are logged, not thrown.
      if (validationErrors.Count == 0)
      {
         return;
      }

      foreach (var error in validationErrors)
      {
         FixupLog.LogError($"Validation error: {error}");
      }
   }
   
}
