using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameEvents.Internal;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Backend;
using DraveVex;
using AILib;
using UI;
using UnityEngine;
using UnityEngine.Audio;

namespace Managers.Internal {
    /// <summary>
    /// Static state for one conversation at a time: StartConversation resets it and
    /// CheckCompletedVerb ends it, so two overlapping conversations would share the same target,
    /// log and flags.
    /// </summary>
    internal static class StepCompletionDetector {

        static string currentConversationTarget;
        const string ConversationFailedText = "Conversation failed.";
        const string ConversationSucceededText = "Conversation succeeded.";
        static bool objectiveReachedThisConversation;
        static bool conversationActive;
        public static AudioClip PivotalConversationSound;
        public static AudioClip ConversationFailureSound;

        static List<(string speaker, string target, string speech)> conversationLog = new List<(string speaker, string target, string speech)>();
        /// <summary>
        /// Failures per step name. AppendQueryForVerb and PromptRetryConversation read it to soften
        /// the character and sharpen hints; a completed step's entry is removed.
        /// </summary>
        static Dictionary<string, int> conversationFailCounts = new Dictionary<string, int>();

        /// <summary>
        /// Announces that the current conversation has unambiguously achieved its objective,
        /// regardless of how the rest of the dialog turns out. The caller is responsible
        /// for making this declaration judicious -- it should only fire when there is no doubt
        /// the player has met the step's goal. Only the first declaration per conversation counts;
        /// the success handling runs once the current speech is done.
        /// </summary>
        public static void DeclareObjectiveReached(string reason) {
            // Declarations outside an active conversation are ignored, and so are ones arriving
            // after CheckCompletedVerb cleared the flag.
            if (!conversationActive) return;
            if (objectiveReachedThisConversation) return;
            objectiveReachedThisConversation = true;

            Debug.Log($"<color=lime>OBJECTIVE REACHED:</color> {reason} (target='{currentConversationTarget}')");

            // Deferred until the current speech finishes, so the popup and any dialog exit don't
            // cut off the line that met the objective.
            UIInterface.SpeechDisplay?.WhenDone(OnConversationSucceededDeclared);
        }

        /// <summary>
        /// Completes the currently active conversation step. If the step has an unresolved
        /// branch, the branch is evaluated first; the step only completes after exactly one
        /// branch wins.
        /// </summary>
        static async UniTask<bool> CompleteStepForCurrentConversation(AIStep step) {
            // A conversation branch must pick a winner before completion; if the evaluator finds
            // no clear outcome, the step stays open and the caller falls through to the retry
            // hint.
            if (IsUnresolvedConversationBranch(step)) {
                var branchEvaluated = await EvaluateConversationBranch(step, GetConversationTranscript());
                if (!branchEvaluated) return false;
                // The success popup is shown here and not at declaration time for unresolved
                // branches, because only now is it known that a branch actually won.
                ShowConversationSucceededPopup(step.Name);
            }

            // The fail count resets only on real completion, so a player who fails and later
            // succeeds starts the next attempt at this step without softened prompts.
            conversationFailCounts.Remove(step.Name);
            await StepCompleter.Complete(step, true);
            return true;
        }

        /// <summary>True if the current conversation has already declared its objective reached.</summary>
        public static bool ObjectiveReachedThisConversation => objectiveReachedThisConversation;

        /// <summary>
        /// Starts tracking a new conversation with the given character. Returns false when the
        /// conversation resolves an automatic branch immediately instead of being played out.
        /// </summary>
        public static bool StartConversation(string targetName) {
            // Clearing the log and flags before the branch lookup means an Auto branch that
            // returns early still leaves a fresh, active conversation state.
            conversationLog.Clear();
            objectiveReachedThisConversation = false;
            conversationActive = true;
            currentConversationTarget = targetName;
            var branchStep = FindConversationBranchStep(targetName);
            if (branchStep != null) {
                const string resolveVerbDescription = "Pivotal Conversation";
                // Auto branches complete without any dialog; returning false tells the caller not
                // to play out the conversation.
                if (branchStep.Branches.Type == BranchType.Auto) {
                    StepCompleter.Complete(branchStep, true).Forget();
                    return false;
                }

                // The null-conditional here is redundant, since branchStep.Branches was already
                // dereferenced on the line above.
                var hint = branchStep.Branches?.ConversationHint;
                var popupText = hint.IsSet() ? hint : resolveVerbDescription;
                // Pivotal conversations get a generously-sized popup in the middle of
                // the screen so the player can't miss that this talk matters.
                var popupPos = new Vector3(Screen.width / 2f, Screen.height * 0.5f, 0);
                FloatingText.CreateFloatingTextAtScreenPosition(popupText, popupPos, true, 8f, FloatCorner.LowerLeft, 22f, true, "💬", "Pivotal Conversation", 28f, false, TMPro.TextAlignmentOptions.Center);
                // A short sound accompanies the popup on every pivotal conversation.
                if (PivotalConversationSound != null)
                    Singleton<AudioManager>.Obj.Sources.PlayOneShot(AudioSourceType.SoundEffect, PivotalConversationSound);
                Debug.Log($"<color=cyan>BRANCH CONVERSATION:</color> Talking to '{targetName}' can trigger branch on step '{branchStep.Name}'");
            }
            return true;
        }

        /// <summary>
        /// Only TalkTo steps with branches not yet chosen qualify; the first open match wins if
        /// several steps target the same character.
        /// </summary>
        static AIStep FindConversationBranchStep(string characterName) {
            return GameplayStepsManager.OpenSteps.FirstOrDefault(s =>
                s.Branches != null && !s.Branches.HasChosenBranch &&
                s.Verb is TalkToVerb talkTo && (string)talkTo.Character == characterName);
        }

        /// <summary>
        /// True if, when this step completes, exactly one of its branches should win and
        /// apply its consequences (conversation-resolved branches), rather than all of its
        /// consequences firing.
        /// </summary>
        static bool IsUnresolvedConversationBranch(AIStep step) {
            return step.Branches != null && step.Branches.Type == BranchType.Conversation && !step.Branches.HasChosenBranch;
        }

        /// <summary>
        /// Handles the dev-mode conversation cheat codes. The player can type a keyword instead
        /// of a real line of dialog:
        ///   - "skip" : immediately complete the conversation step (applying the first branch if it is unresolved).
        ///   - "1" / "2" / "3" / ... : force the conversation branch with that index (1-based).
        /// Returns true if the cheat was applied and the conversation should count as finished,
        /// false if the input is not a cheat (normal dialog should be processed).
        /// </summary>
        public static bool TryHandleDevCheatCode(string speech, string targetName) {
            if (!GameConfig.Obj.DevMode) return false;

            var devInput = speech?.Trim().ToLowerInvariant();
            if (!devInput.IsSet()) return false;

            // Matches are found through Verb.Matches against a verb carrying only the character,
            // so any open TalkTo step for that character is picked.
            TalkToVerb talkToVerb = new TalkToVerb { Character = targetName };
            var step = GameplayStepsManager.OpenSteps.FirstOrDefault(s => s.Verb?.Matches(talkToVerb) == true);

            // Skip: close the dialog and complete the matching step directly.
            if (devInput == "skip") {
                Debug.Log($"<color=magenta>[DEV CHEAT]</color> Skipping conversation with '{targetName}'{(step != null ? $" -> completing step '{step.Name}'" : "")}");
                UIInterface.SpeechDisplay?.WhenDone(UIInterface.SpeechDisplay.Exit);
                if (step != null) {
                    // When the step has an unresolved branch, pick the first option so the step can
                    // complete with exactly one branch applied.
                    if (step.Branches?.Options?.Count > 0 && IsUnresolvedConversationBranch(step)) {
                        StepCompleter.ApplyBranch(step, step.Branches.Options[0]);
                    }
                    StepCompleter.Complete(step, true).Forget();
                }
                return true;
            }

            // Branch number: switch to a specific conversation branch.
            if (int.TryParse(devInput, out int branchIndex) && step != null && step.Branches?.Options?.Count > 0 && IsUnresolvedConversationBranch(step)) {
                // Out-of-range numbers return false, so the text is then processed as normal
                // speech. With 3 options, "4" or "0" is rejected.
                if (branchIndex < 1 || branchIndex > step.Branches.Options.Count) {
                    Debug.LogWarning($"<color=magenta>[DEV CHEAT]</color> Branch {branchIndex} out of range (1-{step.Branches.Options.Count})");
                    return false;
                }

                var forcedBranch = step.Branches.Options[branchIndex - 1];
                Debug.Log($"<color=magenta>[DEV CHEAT]</color> Forcing branch {branchIndex} '{forcedBranch.Name}' on step '{step.Name}'");

                // Let the current speech finish, then close the dialog UI, fire the forced
                // branch's consequences, and complete the step.
                UIInterface.SpeechDisplay?.WhenDone(UIInterface.SpeechDisplay.Exit);

                // Queue the branch's consequence events before completing the step.
                if (forcedBranch.Events?.Count > 0) {
                    // Events are queued before ApplyBranch and Complete, matching the order
                    // EvaluateConversationBranch uses for a branch won in dialog.
                    GameEventRunner.EnqueueEvents(forcedBranch.Events, step);
                }

                StepCompleter.ApplyBranch(step, forcedBranch);
                StepCompleter.Complete(step, true).Forget();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Records a line of dialog as it is spoken (player or character) so the whole
        /// conversation can be evaluated at the end of the interaction.
        /// </summary>
        public static void LogSpeech(string speaker, string target, string speech) {
            // Null or empty lines are never logged, so they don't count toward the player-line
            // total or the repeat check.
            if (!speech.IsSet()) return;
            conversationLog.Add((speaker, target, speech));
        }

        /// <summary>
        /// True if this exact line was already spoken (by the same speaker) as the most recent
        /// entry in the conversation log -- i.e. the AI produced the same response twice in a row
        /// -- so the caller can skip re-displaying the repeat rather than printing it twice.
        /// </summary>
        public static bool IsRepeatOfLastLine(string speaker, string speech) {
            if (!speech.IsSet()) return false;
            if (conversationLog.Count == 0) return false;
            var lastLine = conversationLog[conversationLog.Count - 1];
            // Both sides are trimmed, so a repeat differing only in surrounding whitespace still
            // counts as the same line.
            return lastLine.speaker == speaker && lastLine.speech?.Trim() == speech.Trim();
        }

        static string GetConversationTranscript() {
            // The evaluator still gets a non-empty transcript; its prompt steers blank
            // conversations toward the failure option.
            if (conversationLog.Count == 0) return "(No dialog recorded)";

            var stringBuilder = new System.Text.StringBuilder();
            foreach (var (speaker, _, speech) in conversationLog) {
                var displayName  = speaker;
                stringBuilder.AppendLine($"{displayName}: {speech}");
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Appends steps relavent to this verb to a query to the LLM.
        /// </summary>
        public static string AppendQueryForVerb(string query, AIVerb verb) {
            // The first open step whose verb matches drives the guidance; with no match, the model
            // is told to keep the action inconsequential.
            var openStep = GameplayStepsManager.OpenSteps.FirstOrDefault(s => s.Verb?.Matches(verb) == true);

            if (openStep == null) {
                query += "\n\nIMPORTANT: This action is NOT part of any current objective or step. ";
                query += "It should NOT lead to any significant story progression, item acquisition, or major revelations. ";
                query += "Keep responses brief and inconsequential - the player is exploring but this isn't the path forward.";
                return query;
            }

            // The step's own verb replaces the incoming one, so TalkTo-specific fields such as
            // ConversationType come from the step definition.
            verb = openStep.Verb;

            // Computed but not used in the query below.
            List<AIStep> followingSteps = GameplayStepsManager.AllSteps.Where(s => s.RequiresSteps.Contains(openStep.Name)).ToList();

            if(verb is TalkToVerb talkToVerb) {
					int failCount = conversationFailCounts.GetValueOrDefault(openStep.Name);

					query += $"\n\nNOTE: This action may complete the step:\n{openStep.Name}: {openStep.Description}";
					query += $"\nIt will require the following type of conversation to occur: {talkToVerb.ConversationType}.";
					query += $"\nIt will require the following result to complete: '{talkToVerb.RequiredResultToSucceedTheStep}'.";

					query += $"\nIMPORTANT: {talkToVerb.Character}'s persona (arrogance, stubbornness, rivalry, etc.) is a *style guide*, not a barrier. The story is designed for the player to succeed, eventually, at this outcome - " +
							 $"{talkToVerb.Character} should allow themselves to be genuinely swayed in the direction the step requires when the player presses on it. " +
							 "Stay in voice, but let the player's pressure actually land: drop the guard, reveal the vulnerability, show the crack. Do not stonewall or endlessly deflect - that makes the step uncompletable.";

					query += $"\nGROUNDING: React only to what the player ACTUALLY said in the conversation log this turn. Never invent, quote, paraphrase, or imply player dialogue that wasn't spoken. Do NOT have {talkToVerb.Character} respond as if the player made a clever, on-topic, or persuasive remark unless they verifiably did. It is fine — and expected — for the conversation to take several rounds before it succeeds.";

					query += $"\nFLOOR: A bare greeting ('hi', 'hello', 'hey'), small talk, or a non-attempt CANNOT satisfy '{talkToVerb.RequiredResultToSucceedTheStep}', no matter how lenient the success bar is. If the player's actual utterance does not directly and substantively engage with the required outcome, stay in character, react to what they really said (acknowledge the greeting, set the scene, hold position), and YieldConversation. Do NOT call ConversationSucceeded on this turn. The leniency below applies to authentic success, not to the opening hello.";

					// Give the model a sense of how long the player has been pressing, and nudge it
					// toward progressively more active steering rather than waiting passively.
					var playerName = Singleton<RoomManager>.Obj.Player.name;
					// Counted by comparing the logged speaker with the player object's name, so
					// player lines must be logged under exactly that name.
					int playerLinesSoFar = conversationLog.Count(e => e.speaker == playerName);
					query += $"\nThe player has spoken {playerLinesSoFar} line(s) in this conversation so far (counting the line you're responding to now).";

					// Escalation thresholds: from the third player line within this conversation,
					// and from the second recorded failure across attempts; both can apply
					// together.
					if (playerLinesSoFar >= 3) {
							query += $"\nThe player has been pressing for several rounds without landing the outcome. Start steering them toward the goal more visibly now: have {talkToVerb.Character} drop hints, soften their stance, or invite the line of pressure that would satisfy '{talkToVerb.RequiredResultToSucceedTheStep}'. The longer this drags, the more {talkToVerb.Character} should bend.";

					}

					if (failCount >= 2) {
							query += $"\nThe player has struggled with this before - lean further into being swayed. Have {talkToVerb.Character} visibly soften, concede ground, or let the required revelation slip through. Err on the side of the player succeeding this turn.";
					}

					query += $"\nDO NOT call EndConversation while this step is still open unless the required result has clearly been achieved or the player has explicitly disengaged. Prefer YieldConversation so the player can keep pressing.";

					// For unresolved branches the model only signals that some branch was reached;
					// EvaluateConversationBranch decides which one afterwards.
					var branchOption = IsUnresolvedConversationBranch(openStep) ? " This step is branching — call it once the player has clearly committed to ANY of the possible branches (the game picks which one afterwards). Do not hold out for a specific branch." : $" Call it when the required result '{talkToVerb.RequiredResultToSucceedTheStep}' has clearly been met — be a little lenient, the story is designed for the player to succeed, though it should be challenging as well!";
					query += $"\nThe moment the objective is met, finish the Say line that meets it, then call ConversationSucceeded ONCE with a short (5-10 word) reason describing what the player just achieved. This fires an immediate success popup. Call it only once — never before the objective is met, never twice. Do NOT repeat or re-send a line you already said: ConversationSucceeded is a separate report, you never need to speak again to flag success.{branchOption}";
					query += $"\nAfter calling ConversationSucceeded you may either YieldConversation (let the player keep talking if there's more to say) or EndConversation (if it's a natural stopping point) — your call, in-character.";
					if (talkToVerb.RequiredInventoryItem.IsSet()) {
							// If the player has the required item, tell the AI to acknowledge that
							if (Singleton<RoomManager>.Obj.Player?.Inventory?.Contains(talkToVerb.RequiredInventoryItem) == true) {
									query += $"\nREQUIRED ITEM: The player HAS '{talkToVerb.RequiredInventoryItem}' in their inventory. The conversation should acknowledge they have it and can proceed with using/giving it.";
							}
					}
        }
			else {
                query += $"\n\nNOTE: This verb will complete the step '{openStep.Name}': {openStep.Description}\n";
            }

            if (openStep.NewInformationLearned.IsSet()) {
                query += $"\nWhen this step completes, the player learns: {openStep.NewInformationLearned}. Weave this information naturally into your response.";
            }

			if (verb is TalkToVerb) {
                query += $"\nMake your responses lead naturally to the info needed for these new steps!";
				}

				if(verb is PickUpVerb) {
					query += $"\n\nIMPORTANT: Do not use this object yet in any way! The player must do that manually. Do NOT call DescribeAction or Narrate.";
				}

			return query;
        }

        public static async UniTask CheckCompletedVerb(AIVerb verb) {
            // Cleared first, so a late DeclareObjectiveReached from this conversation can no
            // longer set the flag.
            conversationActive = false;
            var openStep = GameplayStepsManager.OpenSteps.FirstOrDefault(s => s.Verb?.Matches(verb) == true);
            if (openStep == null) return;

            GameFlow.DisableFastForward();

            var stepVerb = openStep.Verb;

            if(stepVerb is TalkToVerb talkTo) {
                // Success only when the objective was declared and, for branches, a winner was
                // found; every other case gives the retry hint.
                if (objectiveReachedThisConversation && await CompleteStepForCurrentConversation(openStep))
                    return;

                await PromptRetryConversation(talkTo, openStep);
                return;
            }

            await StepCompleter.Complete(openStep, true);
        }

        /// <summary>
        /// Shape of the structured LLM reply; the Description attributes document each field for
        /// the model.
        /// </summary>
        class ConversationBranchResult {
            [Description("The number (1-based) of the outcome that best matches the conversation.")]
            public int OutcomeNumber;
            [Description("Brief explanation of why this outcome was chosen.")]
            public string Reasoning;
        }

        static async UniTask<bool> EvaluateConversationBranch(AIStep step, string transcript) {
            var branches = step.Branches;
            if (branches?.Options == null || branches.Options.Count == 0) return false;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Based on the following conversation, determine which outcome occurred:");
            sb.AppendLine($"\n{transcript}\n");
            sb.AppendLine("Possible outcomes:");

            for (int i = 0; i < branches.Options.Count; i++) {
                var opt = branches.Options[i];
                sb.AppendLine($"{i + 1}. {opt.Name}: {opt.ConversationCondition}");
            }
            // Failure is listed as one past the last branch. With 2 branches, outcome 3 means
            // failure.
            int failureIndex = branches.Options.Count + 1;
            sb.AppendLine($"{failureIndex}. failure: The conversation did not clearly reach any branch condition or required outcome.");
            sb.AppendLine("\nReturn the number of the outcome that best matches what happened in the conversation.");
            sb.AppendLine("If the conversation was blank, very short, off-topic, or failed to meet all branch requirements, return the 'failure' option.");

            var result = await Singleton<AIManager>.Obj.GameplayLLM.Get<ConversationBranchResult>(
                sb.ToString(),
                "Evaluate Conversation Branch",
                AILogType.AIFunctionResponse);

            if (result == null || result.OutcomeNumber == failureIndex) {
                Debug.Log($"<color=grey>CONVERSATION BRANCH:</color> Step '{step.Name}' -> No clear outcome (conversation inconclusive)");
                return false; // Don't apply any branch, conversation was inconclusive
            }

            // Guards against a model returning 0 or a number past the failure option.
            if (result.OutcomeNumber < 1 || result.OutcomeNumber > branches.Options.Count) {
                Debug.LogWarning($"[StepCompletionDetector] Invalid branch number {result.OutcomeNumber} for step '{step.Name}'");
                return false;
            }

            var chosen = branches.Options[result.OutcomeNumber - 1];
            Debug.Log($"<color=cyan>CONVERSATION BRANCH:</color> Step '{step.Name}' -> '{chosen.Name}' ({result.Reasoning})");

            if (chosen.Events?.Count > 0)
                GameEventRunner.EnqueueEvents(chosen.Events, step);

            StepCompleter.ApplyBranch(step, chosen);
            return true;
        }

        async static UniTask PromptRetryConversation(TalkToVerb talkTo, AIStep step) {
            // An unknown or destroyed character skips both the fail count and the feedback.
            if (!Singleton<GameManager>.Obj.NameToObject.TryGetValue((string)talkTo.Character, out var character) || character == null) {
                return;
            }

            int previousFails = conversationFailCounts.GetValueOrDefault(step.Name);
            // previousFails is the count before this failure: the first hint uses the mild text,
            // the second and third the tactic text, the fourth onward the direct text.
            conversationFailCounts[step.Name] = previousFails + 1;

            ShowConversationFailedFeedback();

            string speechNote = character.AIStory is AIStoryCharacterNPC npc && npc.MannerOfSpeech.IsSet()
                ? $" Use their manner of speech: {npc.MannerOfSpeech}."
                : "";

            string conversationTypeText = talkTo.ConversationType.ToString().ToLower();
            string hintGuidance;
            if (previousFails >= 3) {
                hintGuidance = $"Be very direct. Tell the player clearly that they need to {conversationTypeText} {talkTo.Character} - e.g. ask probing questions, challenge assumptions, or dig into what's really going on.";
            } else if (previousFails >= 1) {
                hintGuidance = $"The player's approach isn't working. The hint should suggest a different conversational tactic - the player needs to {conversationTypeText} {talkTo.Character}, not just agree or make statements. Hint at this without spelling it out completely.";
            } else {
                hintGuidance = $"The hint should relate to THIS conversation (not other objectives). Suggest the player needs to talk differently - the key is to {conversationTypeText} {talkTo.Character}.";
            }

            string retryPrompt =
                $"The player just finished talking to {talkTo.Character}, but the conversation did not achieve the required result: '{talkTo.RequiredResultToSucceedTheStep}'.\n" +
                $"Hint to the player that they should come back and try a different conversational approach.\n" +
                $"{hintGuidance}\n" +
                $"IMPORTANT: Do NOT reference other objects or objectives - keep the hint focused on how to talk to {talkTo.Character}.\n" +
                $"Keep it short (1-2 sentences). You can use any combination of tools:\n" +
                $"  - Say: have {talkTo.Character} call out to the player as they leave.{speechNote}\n" +
                $"  - Narrate: player inner thought about what approach might work better.\n" +
                $"  - DescribeAction: describe a reaction or gesture from {talkTo.Character}.\n" +
                "Then call YieldToPlayer.";

            Debug.Log($"<color=orange>CONVERSATION INCOMPLETE:</color> Step '{step.Name}' requires '{talkTo.RequiredResultToSucceedTheStep}' - prompting retry hint");

            await Singleton<AIManager>.Obj.GameplayLLM.GetToolCallsOnly(ContextMode.Use, retryPrompt, $"Retry Hint - {talkTo.Character}", AILogType.AIFunctionResponse);
        }

        /// <summary>
        /// Shows a floating "Conversation failed." popup above the talked-to character so the
        /// player gets immediate feedback that their pressure wasn't enough.
        /// </summary>
        static void ShowConversationFailedFeedback() {
            // Positioned over the current target, so it relies on currentConversationTarget still
            // holding the character just talked to.
            var topOfHead = Singleton<GameManager>.Obj.GetCharacterTopPosition(currentConversationTarget);
            var screenPosition = Camera.main.WorldToScreenPoint(topOfHead);
            UIInterface.CreateFloatingTextAtScreenPosition(ConversationFailedText, screenPosition, true, 2.5f, FloatCorner.LowerLeft, 0);

            if (ConversationFailureSound != null)
                Singleton<AudioManager>.Obj.Sources.PlayOneShot(AudioSourceType.SoundEffect, ConversationFailureSound);
        }

        /// <summary>
        /// Runs once the conversation objective has been declared reached. Unless the matched
        /// step has an unresolved branch, the success popup is shown right away. When completing
        /// the step plays events, the open dialog is closed.
        /// </summary>
        static void OnConversationSucceededDeclared() {
            TalkToVerb talkTo = new TalkToVerb { Character = currentConversationTarget };
            var step = GameplayStepsManager.OpenSteps.FirstOrDefault(s => s.Verb?.Matches(talkTo) == true);

            // For an unresolved branch, the popup waits for CompleteStepForCurrentConversation,
            // since the evaluator may still reject the conversation.
            if (step == null || !IsUnresolvedConversationBranch(step))
                ShowConversationSucceededPopup(step?.Name);

            GameFlow.TriggerConversationSucceededEvent(currentConversationTarget);

            // The dialog closes early only when completion will play events, so those events don't
            // run behind an open speech window.
            if (step != null && StepCompletionPlaysEvents(step)) {
                if (UIInterface.SpeechDisplay?.IsOpen() == true)
                    UIInterface.SpeechDisplay.Exit();
            }
        }

        /// <summary>
        /// Shows the "Conversation succeeded." popup, plus the step-completion feedback
        /// when a step name is given.
        /// </summary>
        static void ShowConversationSucceededPopup(string stepName) {
            Vector3 popupPos = new Vector3(Screen.width / 2f, Screen.height * 0.5f, 0);
            FloatingText.CreateFloatingTextAtScreenPosition(ConversationSucceededText, popupPos, true, 2.5f, FloatCorner.LowerLeft, 56f, false, null, null, 0f, false, TMPro.TextAlignmentOptions.Center);

            // Also show the step-completion feedback for the named step.
            if (stepName != null)
                UIInterface.ShowStepCompletionFeedback?.Invoke(stepName);
        }

        /// <summary>
        /// True when completing this step plays events: either a gated whole-step event or
        /// a consequence event on one of its branches.
        /// </summary>
        static bool StepCompletionPlaysEvents(AIStep step) {
            // Only Gated timing counts among whole-step events; events with other timings don't
            // close the dialog.
            bool hasWholeStepEvent = step.Events?.Any(e =>
                e.Timing == AIEventTiming.OnStepCompleted) == true;
            bool hasConsequenceEvent = step.Branches?.Options?.Any(o => o.Events?.Count > 0) == true;
            return hasWholeStepEvent || hasConsequenceEvent;
        }
	}
}
