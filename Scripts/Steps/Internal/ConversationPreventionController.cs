using System.Linq;
using LanriNia;
using Gameplay;
using Cysharp.Threading.Tasks;
using UnityEngine;
using AILib;

namespace Steps.Internal
{
    /// <summary>
    /// Controller to prevent conversations with characters who have locked story steps
    /// </summary>
    public static class ConversationPreventionController
    {
        /// <summary>
        /// Off by default, so IsCharacterConversationLocked returns false for everyone and no
        /// conversation is blocked until this is set.
        /// </summary>
        public static bool Enabled = false;

        /// <summary>
        /// Checks if a character has any locked story steps that would be beneficial to them
        /// </summary>
        public static bool IsCharacterConversationLocked(string characterName)
        {
            if (!Enabled) return false;
            if (!TextUtils.IsSet(characterName)) return false;
            
            // Only TalkTo steps whose character equals the name exactly count; steps for other
            // verbs on the same character are ignored.
            var characterSteps = GameplayStepsManager.AllSteps
                .Where(s => s.Verb is TalkToVerb talk && (string)talk.Character == characterName)
                .ToList();
            
            if (!characterSteps.Any()) return false;
            
            // Check if they have an active open step - if so, they're talkable
            bool hasActiveOpenStep = characterSteps.Any(s => s.Open && !s.Complete);
            // An open, unfinished step takes priority over any locked ones, so a character with
            // both is still talkable.
            if (hasActiveOpenStep)
            {
                return false; // They have an active story, so they're talkable
            }
            
            // Check if they have LOCKED steps (not open, not complete)
            bool hasLockedSteps = characterSteps.Any(s => !s.Open && !s.Complete);
            
            // Locked here means neither open nor complete; a character whose steps are all
            // complete is never blocked.
            if (hasLockedSteps)
            {
                return true; // They have locked steps they need help with
            }
            
            return false; // No active open steps and no locked steps
        }

        /// <summary>
        /// Gets the locked step that caused the prevention
        /// </summary>
        private static AIStep GetLockedStepForCharacter(string characterName)
        {
            // Unlike the public check, this does not look at Enabled, so a direct call still finds
            // a locked step while the feature is off.
            if (!TextUtils.IsSet(characterName)) return null;
            
            // The filter order differs from IsCharacterConversationLocked but the result is the
            // same: the first locked TalkTo step for this character in AllSteps order.
            return GameplayStepsManager.AllSteps
                .Where(s => !s.Complete && !s.Open) // Locked steps
                .Where(s => s.Verb is TalkToVerb talk && (string)talk.Character == characterName)
                .FirstOrDefault();
        }

        /// <summary>
        /// Triggers a prevention response from the character instead of allowing conversation
        /// </summary>
        public static async UniTask TriggerPreventionResponse(PelnoRoObj targetObj)
        {
            // A null target gives a null name, which makes the lookup return null and ends the
            // method without any prompt.
            string characterName = targetObj?.Name;
            var lockedStep = GetLockedStepForCharacter(characterName);
            
            // Nothing is sent to the model unless a locked step exists, so calling this for an
            // unlocked character has no effect.
            if (lockedStep == null) return;
            
            // Build prevention prompt
            string preventionPrompt = BuildPreventionPrompt(targetObj, lockedStep);
            
            Debug.Log($"<color=orange>CONVERSATION PREVENTED:</color> {characterName} has locked step '{lockedStep.Name}'\n{preventionPrompt}");
            
            // Generate prevention response - only dialogue and tools
            await Singleton<AIManager>.Obj.GameplayLLM
                .GetToolCallsOnly(AILib.ContextMode.GameWorld, preventionPrompt, "Conversation Prevention - " + characterName);
        }

        private static string BuildPreventionPrompt(PelnoRoObj targetObj, AIStep lockedStep)
        {
            var sb = new System.Text.StringBuilder();
            // targetObj is dereferenced without a null check; callers only reach here after a
            // locked step was found for its name.
            string characterName = targetObj.Name;
            string playerName = Singleton<RoomManager>.Obj?.Player?.Name ?? "the player";
            var characterStory = targetObj.AIStory as AIStoryCharacterNPC;
            
            sb.AppendLine($"The player is trying to talk to {characterName}, but they haven't completed the prerequisites needed for this conversation.");
            sb.AppendLine();
            sb.AppendLine("CONTEXT (for your understanding, don't reveal this directly):");
            sb.AppendLine($"- The step '{lockedStep.Name}' requires prerequisites that haven't been completed yet.");
            
            // Show which prerequisite steps are missing
            if (lockedStep.RequiresSteps?.Any() == true)
            {
                // A prerequisite id that Step cannot resolve gives null, and null == false is
                // false, so unknown ids are left out of the missing list.
                var missingPrereqs = lockedStep.RequiresSteps
                    .Where(r => GameplayStepsManager.Step(r)?.Complete == false)
                    .ToList();
                if (missingPrereqs.Any())
                    sb.AppendLine($"- Missing prerequisites: {string.Join(", ", missingPrereqs)}");
            }
            sb.AppendLine();
            
            // Add character personality for voice consistency
            if (characterStory != null)
            {
                sb.AppendLine($"CHARACTER INFO for {characterName}:");
                if (TextUtils.IsSet(characterStory.Personality))
                    sb.AppendLine($"- Personality: {characterStory.Personality}");
                if (TextUtils.IsSet(characterStory.MannerOfSpeech))
                    sb.AppendLine($"- Manner of speech: {characterStory.MannerOfSpeech}");
                if (TextUtils.IsSet(characterStory.RelationshipToPlayer))
                    sb.AppendLine($"- Relationship: {characterStory.RelationshipToPlayer}");
                sb.AppendLine();
            }
            
            // Get other characters in the room for interruption option
            var otherCharacters = Singleton<GameManager>.Obj.NameToObject.Values
                .Where(o => o.AIObjectType == AIObjectType.Character && o.Name != characterName && o.Name != playerName)
                .Select(o => o.Name)
                .ToList();
            
            sb.AppendLine("YOUR TASK: Prevent this conversation from happening in a natural, narrative way.");
            sb.AppendLine("A single line is usually enough — pick whichever fits best:");
            sb.AppendLine($"  - Say with {characterName} briefly dismissing/deflecting the player");
            sb.AppendLine($"  - Say with {playerName} (the player) realizing this isn't the right time");
            // The interruption option is offered only when some other character exists, so the
            // model is never asked to use one that doesn't.
            if (otherCharacters.Any())
            {
                sb.AppendLine($"  - Say with another character in the room interrupting or distracting ({string.Join(", ", otherCharacters)})");
            }
            sb.AppendLine("  - Narrate describing why this isn't possible right now");
            sb.AppendLine();
            sb.AppendLine("IMPORTANT:");
            sb.AppendLine("- Prefer just one line — one Say or one Narrate. Avoid following a Say with a Narrate (or vice versa) unless it really adds something.");
            sb.AppendLine("- Keep it SHORT (1 sentence)");
            sb.AppendLine("- Make it feel natural, not like a game blocking the player");
            sb.AppendLine("- Subtly hint that there's something else the player should do first, without being explicit");
            sb.AppendLine("- Use the character's manner of speech if they speak");
            sb.AppendLine();
            // The model's reply is expected to end with YieldToPlayer so control goes back to the
            // player.
            sb.AppendLine("After your line, call YieldToPlayer to return control.");
            
            return sb.ToString();
        }
    }
}
