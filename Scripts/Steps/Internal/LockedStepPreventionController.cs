/*
 * Decides whether a player action should be blocked because it matches a story step that is
 * neither open nor complete. When it blocks, it asks the gameplay language model for a short
 * in-world deflection and queues a floating "can't" label. A static set of item names the player
 * has ever held feeds the TalkTo check: an open TalkTo step that names a required inventory item
 * is blocked until that name has been recorded by TrackItemReceived or
 * SeedTrackedItemsFromPlayerInventory, and only ClearTracking removes entries. PreventIfLocked is
 * the entry point; it picks one of two prompt builders, awaits the model call, then defers the
 * floating text. A separate helper class matches open Examine and PickUp steps to target ids,
 * ignoring case.
 */
using System.Collections.Generic;
using System.Linq;
using LanriNia;
using AILib;
using Gameplay;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Steps.Internal
{
    /// <summary>
    /// Controller to prevent specific actions that are part of locked story steps
    /// </summary>
    public static class LockedStepPreventionController
    {
        // Items that the player has ever had
        private static HashSet<string> itemsEverHeld = new HashSet<string>();

        /// <summary>Record that an item was given to the player</summary>
        public static void TrackItemReceived(string itemName)
        {
            // Unset names are ignored. Adding a name that is already present leaves the set
            // unchanged, so repeated gifts of the same item are harmless.
            if (TextUtils.IsSet(itemName))
                itemsEverHeld.Add(itemName);
        }

        /// <summary>Seed from the player's current inventory</summary>
        public static void SeedTrackedItemsFromPlayerInventory()
        {
            // If the room manager or player is missing, the method returns without touching the
            // set. Entries are only ever added, so seeding after earlier gifts keeps those names.
            var inventory = Singleton<RoomManager>.Obj?.Player?.Inventory;
            if (inventory == null) return;
            // Unset references are skipped. Each remaining reference is cast to string, the same
            // form the set stores everywhere else.
            foreach (var itemRef in inventory.Where(i => i.IsSet()))
                itemsEverHeld.Add((string)itemRef);
        }

        /// <summary>True if the player has ever held this item</summary>
        public static bool HasEverHeldItem(string itemName)
        {
            // Membership is exact and case-sensitive under the default HashSet comparer. Once a
            // name is recorded, this stays true until ClearTracking, even if the item has since
            // left the inventory.
            return TextUtils.IsSet(itemName) && itemsEverHeld.Contains(itemName);
        }

        /// <summary>Clear when starting a new game</summary>
        public static void ClearTracking()
        {
            // Without this, items held in a previous game would still satisfy required-item checks
            // in the next one.
            itemsEverHeld.Clear();
        }
        /// <summary>
        /// Checks if a verb/action should be prevented because it matches a locked story step
        /// </summary>
        /// <param name="verb">The verb the player is trying to execute</param>
        /// <param name="targetObj">The target object (optional)</param>
        /// <returns>True if the action should be prevented</returns>
        public static async UniTask<bool> PreventIfLocked(AIVerb verb, PelnoRoObj targetObj = null)
        {
            // A null verb is never blocked.
            if (verb == null) return false;

            // If a conversation is in progress (open TalkTo step), allow it unless
            // it requires an item the player has never held.
            if (verb is TalkToVerb talkVerb)
            {
                // Takes the first open step whose verb matches. If several match, the order of
                // OpenSteps decides which one is used.
                var activeConversation = GameplayStepsManager.OpenSteps.FirstOrDefault(s => s.Verb?.Matches(verb) == true);
                // This branch decides the outcome only when the matched open step is a TalkTo with
                // a required item. An open TalkTo step without one falls through, and the
                // open-step test below then allows it.
                if (activeConversation?.Verb is TalkToVerb activeTalk
                    && TextUtils.IsSet(activeTalk.RequiredInventoryItem))
                {
                    // Checks the ever-held record rather than the current inventory, so an item
                    // already handed away still counts as held.
                    if (!HasEverHeldItem(activeTalk.RequiredInventoryItem))
                    {
                        // Missing an item needed for the conversation — prevent and hint.
                        string missingPrompt = BuildMissingItemPrompt(talkVerb, activeConversation,
                            activeTalk.RequiredInventoryItem, targetObj);
                        Debug.Log($"<color=orange>CONVERSATION PREVENTED:</color> Never held required item '{activeTalk.RequiredInventoryItem}' for step '{activeConversation.Name}'\n{missingPrompt}");
                        // The model call is awaited, so it has finished before the method reports
                        // the action as blocked.
                        await Singleton<AIManager>.Obj.GameplayLLM
                            .GetToolCallsOnly(AILib.ContextMode.GameWorld, missingPrompt, $"Missing Item Prevention - {activeConversation.Name}");
                        // The floating text is deferred to the speech display. If SpeechDisplay is
                        // null, no label appears, but the action is still blocked.
                        UIInterface.SpeechDisplay?.WhenDone(() =>
                            ShowPreventionFloatingText(verb, targetObj, missingRequiredItemForTalk: true));
                        return true;
                    }

                    // The required item has been held, so the conversation is allowed and the
                    // locked-step search is skipped entirely.
                    return false;
                }

                // No active conversation step; fall through to the general check below.
            }

            // If a step is already open for this verb, always allow it
            if (GameplayStepsManager.OpenSteps.Any(s => s.Verb?.Matches(verb) == true))
                return false;

            // Find any locked steps (not open, not complete) that match this verb
            var lockedSteps = GameplayStepsManager.AllSteps
                .Where(s => !s.Complete && !s.Open)
                .Where(s => s.Verb?.Matches(verb) == true)
                .ToList();

            // No locked step matches, so the action is allowed. This includes verbs that match
            // only completed steps.
            if (!lockedSteps.Any())
                return false;

            // We found a locked step that matches - prevent it and return a prevention response
            var lockedStep = lockedSteps.First();
            // Only the first locked match is used, in AllSteps order; its name appears in the log
            // line and the model call label.
            string preventionPrompt = BuildPreventionPrompt(verb, lockedStep, targetObj);
            
            Debug.Log($"<color=orange>ACTION PREVENTED:</color> '{verb.VerbName}' matches locked step '{lockedStep.Name}'\n{preventionPrompt}");
            
            // Generate prevention response - only dialogue and tools
            await Singleton<AIManager>.Obj.GameplayLLM
                .GetToolCallsOnly(AILib.ContextMode.GameWorld, preventionPrompt, $"Locked Step Prevention - {lockedStep.Name}");
            UIInterface.SpeechDisplay?.WhenDone(() => ShowPreventionFloatingText(verb, targetObj));

            // True tells the caller to drop the original action, because the model's line already
            // stands in for it.
            return true; // Prevent the original action
        }

        /// <summary>
        /// Builds the prompt in a fixed order: the attempted action, a context note, up to three
        /// open objectives, personality and manner of speech when the target is an NPC character,
        /// and then the Say/Narrate options. The options can name up to three other characters who
        /// might interrupt.
        /// </summary>
        private static string BuildPreventionPrompt(AIVerb attemptedVerb, AIStep lockedStep, PelnoRoObj targetObj)
        {
            var sb = new System.Text.StringBuilder();
            // Falls back to "the player" when no player exists. The same value is used to keep the
            // player out of the list of other characters.
            string playerName = Singleton<RoomManager>.Obj?.Player?.Name ?? "the player";
            var openSteps = GameplayStepsManager.OpenSteps.ToList();
            
            sb.AppendLine($"The player attempted: {DescribeAttemptedAction(attemptedVerb, targetObj)}");
            sb.AppendLine();
            sb.AppendLine("CONTEXT (for your understanding, don't reveal this directly):");
            sb.AppendLine($"- This action is not available yet. The player needs to complete other objectives first.");
            sb.AppendLine();
            
            // Show what the player SHOULD be doing instead
            if (openSteps.Any())
            {
                sb.AppendLine("CURRENT OBJECTIVES (what the player should be doing instead):");
                // Caps the objectives at three. For example, with five open steps, only the first
                // three in OpenSteps order are listed.
                foreach (var step in openSteps.Take(3))
                {
                    sb.AppendLine($"- {step.Name}: {step.Description}");
                }
                sb.AppendLine();
            }
            
            // Add character context if targeting a character
            var characterStory = targetObj?.AIStory as AIStoryCharacterNPC;
            if (characterStory != null)
            {
                sb.AppendLine($"CHARACTER INFO for {targetObj.Name}:");
                if (TextUtils.IsSet(characterStory.Personality))
                    sb.AppendLine($"- Personality: {characterStory.Personality}");
                if (TextUtils.IsSet(characterStory.MannerOfSpeech))
                    sb.AppendLine($"- Manner of speech: {characterStory.MannerOfSpeech}");
                sb.AppendLine();
            }
            
            // Get available characters for redirection
            var availableCharacters = Singleton<GameManager>.Obj.NameToObject.Values
                .Where(o => o.AIObjectType == AIObjectType.Character && o.Name != targetObj?.Name && o.Name != playerName)
                .Select(o => o.Name)
                .ToList();
            
            sb.AppendLine("YOUR TASK: Redirect the player to their current objectives in a natural, narrative way.");
            sb.AppendLine("A single line is usually enough — pick whichever fits best:");
            // The option for the target to deflect is offered only when there is a target object
            // to name.
            if (targetObj != null)
            {
                sb.AppendLine($"  - Say with {targetObj.Name} deflecting or hinting the player needs to do something else first");
            }
            sb.AppendLine($"  - Say with {playerName} (the player) realizing this isn't the right approach yet");
            // The list excludes the target and the player by name, and at most three of the names
            // are written into the prompt.
            if (availableCharacters.Any())
            {
                sb.AppendLine($"  - Say with another character interrupting or providing a hint ({string.Join(", ", availableCharacters.Take(3))})");
            }
            sb.AppendLine("  - Narrate subtly hinting at what the player should focus on");
            sb.AppendLine();
            sb.AppendLine("IMPORTANT:");
            sb.AppendLine("- Prefer just one line — one Say or one Narrate. Avoid following a Say with a Narrate (or vice versa) unless it really adds something.");
            sb.AppendLine("- Keep it SHORT (1 sentence)");
            sb.AppendLine("- Make it feel natural, like a story beat, not a game blocking the player");
            sb.AppendLine("- Subtly hint at what they SHOULD be doing without explicitly stating 'do X first'");
            sb.AppendLine("- Match character personalities and speech patterns if they speak");
            sb.AppendLine();
            sb.AppendLine("After your line, call YieldToPlayer to return control.");
            
            return sb.ToString();
        }

        /// <summary>
        /// Prompt for when a TalkTo step is open but the player lacks the item the step requires —
        /// reuses the same Say/Narrate redirect pattern as the main prevention prompt.
        /// </summary>
        private static string BuildMissingItemPrompt(TalkToVerb verb, AIStep step, string requiredItem,
            PelnoRoObj targetObj)
        {
            var sb = new System.Text.StringBuilder();
            string playerName = Singleton<RoomManager>.Obj?.Player?.Name ?? "the player";
            // Without a target object, the character named on the verb is used instead.
            string characterName = targetObj?.Name ?? verb.Character.ToString();

            sb.AppendLine($"The player is trying to talk to {characterName}, but they don't have the required item '{requiredItem}' to complete this conversation.");
            sb.AppendLine();
            // The prompt holds the item name for the model's context, but tells it not to state
            // that name outright.
            sb.AppendLine("CONTEXT (for your understanding, don't reveal the exact item name directly):");
            sb.AppendLine($"- The player needs '{requiredItem}' to proceed with this conversation.");
            sb.AppendLine($"- The conversation is about: {step.Description}");
            sb.AppendLine();

            // Add character context if available
            var characterStory = targetObj?.AIStory as AIStoryCharacterNPC;
            if (characterStory != null)
            {
                sb.AppendLine($"CHARACTER INFO for {characterName}:");
                if (TextUtils.IsSet(characterStory.Personality))
                    sb.AppendLine($"- Personality: {characterStory.Personality}");
                if (TextUtils.IsSet(characterStory.MannerOfSpeech))
                    sb.AppendLine($"- Manner of speech: {characterStory.MannerOfSpeech}");
                sb.AppendLine();
            }

            sb.AppendLine("YOUR TASK: Prevent this conversation from progressing in a natural way that hints the player needs something.");
            sb.AppendLine("A single line is usually enough — pick whichever fits best:");
            sb.AppendLine($"  - Say with {characterName} asking if the player has what's needed, or hinting they should come back with something");
            sb.AppendLine($"  - Say with {playerName} (the player) realizing they're missing something important");
            sb.AppendLine("  - Narrate hinting that the player seems unprepared");
            sb.AppendLine();
            sb.AppendLine("IMPORTANT:");
            sb.AppendLine("- Prefer just one line — one Say or one Narrate. Avoid following a Say with a Narrate (or vice versa) unless it really adds something.");
            sb.AppendLine("- Keep it SHORT (1 sentence)");
            sb.AppendLine("- Make it feel natural, like the character is waiting for something or the player realizes they need to find something first");
            sb.AppendLine("- Hint at what kind of item might be needed without being too explicit");
            sb.AppendLine("- Use the character's manner of speech if they speak");
            sb.AppendLine();
            sb.AppendLine("After your line, call YieldToPlayer to return control.");

            return sb.ToString();
        }

        private static string DescribeAttemptedAction(AIVerb verb, PelnoRoObj targetObj)
        {
            // The fallback chain is used only by the CustomVerb arm (when its Target is null) and
            // by the default arm. For example, an unlisted verb type with no target object, target
            // or character gives "interact with something".
            string target = targetObj?.Name ?? verb.GetTarget() ?? verb.GetCharacter()?.ToString() ?? "something";
            
            // Each known verb type is described from its own fields. For example, a GiveVerb
            // becomes "give {Item} to {Character}".
            return verb switch
            {
                TalkToVerb talk => $"talk to {talk.Character}",
                ExamineVerb examine => $"examine {examine.Target}",
                PickUpVerb pickup => $"pick up {pickup.Target}",
                GiveVerb give => $"give {give.Item} to {give.Character}",
                UseOnTargetVerb use => $"use {use.Item} on {use.Target}",
                CustomVerb custom => $"perform '{custom.CustomVerbName}' on {custom.Target ?? target}",
                _ => $"interact with {target}"
            };
        }

        /// <summary>
        /// Shows a short label explaining the block. The label sits above the target's head for a
        /// named character, and otherwise on the target or on the player.
        /// </summary>
        private static void ShowPreventionFloatingText(AIVerb verb, PelnoRoObj targetObj, bool missingRequiredItemForTalk = false)
        {
            var player = Singleton<RoomManager>.Obj?.Player?.gameObject;
            // If there is no player game object, nothing is shown, even when a target exists.
            if (player == null) return;

            string verbDisplay = GetVerbDisplayName(verb);
            // Prefers the target's visual name, then its object name, then the verb's target or
            // character, and finally the word "that".
            string targetDisplay = targetObj?.AIVisual?.VisualName
                ?? targetObj?.Name
                ?? verb.GetTarget()
                ?? verb.GetCharacter()?.ToString()
                ?? "that";
            // The item wording is used only when the flag is set and the verb is a TalkTo.
            // Otherwise, an ExamineVerb with no target object and the target "key" gives "Can't
            // examine key yet."
            string text = missingRequiredItemForTalk && verb is TalkToVerb
                ? $"Item needed to talk to {targetDisplay}."
                : $"Can't {verbDisplay} {targetDisplay} yet.";

            // Above the head for characters, otherwise on the target or the player
            if (targetObj?.IsCharacter == true && TextUtils.IsSet(targetObj.Name))
            {
                // The character's top position is taken in world space and converted to screen
                // coordinates with the main camera.
                Vector3 headPos = Singleton<GameManager>.Obj.GetCharacterTopPosition(targetObj.Name);
                Vector3 screenPos = Camera.main.WorldToScreenPoint(headPos);
                UIInterface.CreateFloatingTextAtScreenPosition(text, screenPos, true, 2f);
            }
            else
            {
                // Non-character targets, and characters without a name, anchor the label to the
                // target's game object, or to the player when there is no target.
                var anchor = targetObj?.gameObject ?? player;
                UIInterface.CreateFloatingTextObj(text, anchor, 0, true, 2f);
            }
        }

        /// <summary>
        /// Maps a verb to the phrase used in "Can't ... yet." A CustomVerb's own name is
        /// lowercased, and a null name falls back to "interact with".
        /// </summary>
        private static string GetVerbDisplayName(AIVerb verb)
        {
            return verb switch
            {
                TalkToVerb => "talk to",
                ExamineVerb => "examine",
                PickUpVerb => "pick up",
                GiveVerb => "give to",
                UseOnTargetVerb => "use item on",
                CustomVerb custom => custom.CustomVerbName?.ToLower() ?? "interact with",
                _ => "interact with"
            };
        }
    }
    /// <summary>
    /// Looks up open Examine and PickUp steps by target id, ignoring case.
    /// </summary>
    internal static class ExaminePickUpOpenStepRouting
    {
        public static bool TargetIdsMatch(string a, string b)
        {
            // Both ids must be set, so two unset ids never count as a match.
            return TextUtils.IsSet(a) && TextUtils.IsSet(b) &&
                   string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds an open Examine step whose target matches the given target id (case-insensitive).
        /// </summary>
        public static AIStep FindOpenExamineStep(string targetId)
        {
            // Returns the first open Examine step in OpenSteps order whose target matches, or null
            // if none does.
            return GameplayStepsManager.OpenSteps.FirstOrDefault(
                s => s.Verb is ExamineVerb ev && TargetIdsMatch(ev.Target, targetId));
        }

        /// <summary>
        /// Works the same way as FindOpenExamineStep, but for PickUp steps. Returns null when no
        /// open PickUp step targets the id.
        /// </summary>
        public static AIStep FindOpenPickUpStep(string targetId)
        {
            return GameplayStepsManager.OpenSteps.FirstOrDefault(
                s => s.Verb is PickUpVerb pv && TargetIdsMatch(pv.Target, targetId));
        }
    }
}
