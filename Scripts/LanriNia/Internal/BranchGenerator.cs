/*
 * Fills in branch presentation text, branch opening events and ending info on an already generated
 * step list by asking the language model through LLMDefault.Instance.Get, each call paired with a
 * validator. Generate runs two phases in order. First, each step with two or more options and a
 * story beat of the same name gets its choice text and then its per-option opening events. Second,
 * steps whose beats are flagged as endings are marked final and given titles. Different steps are
 * handled concurrently, and a null model result leaves the existing values in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PelnoRo;
using AILib;

namespace LanriNia.Internal
{
    internal static class BranchGenerator
    {
        /// <summary>
        /// Used in three places that must agree: the prompt text, ValidatePresentation and
        /// NormalizeExplicitBranchCopy.
        /// </summary>
        const int ExplicitChoicePromptMaxWords = 10;
        /// <summary>
        /// Per-option counterpart of ExplicitChoicePromptMaxWords. It is enforced the same three
        /// ways, but only for Explicit branches.
        /// </summary>
        const int ExplicitOptionDescriptionMaxWords = 10;

        /// <summary>
        /// Works on the AIStep objects in place and returns nothing. All results are written into
        /// the steps and their options.
        /// </summary>
        public static async Task Generate(List<AIStep> steps, AIGameDefinition gameDef)
        {
            // Fewer than 3 steps leaves no room for a branch point with a step after it, so
            // nothing is generated.
            if (steps == null || steps.Count < 3) return;

            // Awaited fully before ending discovery starts, so the two phases never run at the
            // same time.
            await GenerateBranchPresentation(steps, gameDef);
            await DiscoverAndMarkEndings(steps, gameDef);
        }

        private static async Task GenerateBranchPresentation(List<AIStep> steps, AIGameDefinition gameDef)
        {
            // Only steps with at least two options count as real choices. Each runs its model
            // calls concurrently with the others.
            var branchSteps = steps.Where(s => s.Branches?.Options?.Count >= 2).ToList();
            if (branchSteps.Count == 0) return;

            // Select is lazy, so the per-step work starts only when Task.WhenAll enumerates the
            // sequence.
            var tasks = branchSteps.Select(step =>
            {
                // Unlike the option and ending lookups, this match uses == and is therefore
                // case-sensitive.
                var beat = gameDef.StoryBrief.StoryBeats?.FirstOrDefault(b => b.Name == step.Name);
                // A branch step with no story beat of the same name gets no presentation or
                // events. Its options are left as they are.
                if (beat is null) return Task.CompletedTask;
                return GeneratePresentationAndEvents(step, beat);
            });

            // If any step's task fails, the exception surfaces here after all the tasks finish.
            await Task.WhenAll(tasks);
        }

        private static async Task GeneratePresentationAndEvents(AIStep step, StoryBeat beat)
        {
            // Presentation must finish first because the event prompt in
            // GenerateSingleOptionEvents reads option.Description. That value may have just been
            // replaced or truncated.
            await GeneratePresentationForStep(step, beat);
            await GenerateBranchOptionEvents(step.Branches.Options, step, beat);
            // Each option is logged as Name[n], where n is the number of steps that option
            // unlocks.
            AIDebugLogger.Log($"<color=magenta>BRANCH ADDED:</color> Step '{step.Name}' has {step.Branches.Options.Count} {step.Branches.Type} branches " +
                      $"({TextUtils.CommaList(step.Branches.Options.Select(o => $"{o.Name}[{o.UnlocksSteps.Count}]"), ", ")})", AILogType.Debug);
        }

        private static async Task GeneratePresentationForStep(AIStep step, StoryBeat beat)
        {
            // Any type other than Conversation gets the Explicit prompt and checks. Only
            // BranchType.Explicit is truncated at the end, though.
            bool isConversation = step.Branches.Type == BranchType.Conversation;

            var prompt = new StringBuilder();
            // The options are listed so the model returns entries under the same names. The
            // validator and the merge below both look up by those names.
            prompt.AppendLine($"The step '{step.Name}' ({step.Description}) is a branching point with these pre-defined options:");
            foreach (var opt in step.Branches.Options)
                prompt.AppendLine($" - {opt.Name}: {opt.Description}");
            prompt.AppendLine();
            prompt.AppendLine($"Branch context: {beat.BranchDescription}");
            prompt.AppendLine($"Branch type: {step.Branches.Type}");
            prompt.AppendLine();

            if (isConversation)
            {
                prompt.AppendLine("This is a Conversation branch. Fill in:");
                prompt.AppendLine(" - ConversationHint on the StepBranches: a short teaser (under 10 words) hinting at the stakes. Example: 'Will you confront them or play along?'");
                prompt.AppendLine(" - ConversationCondition on each option: what conversation outcome triggers that branch");
            }
            else
            {
                prompt.AppendLine("This is an Explicit branch. Fill in:");
                prompt.AppendLine($" - ChoicePrompt on the StepBranches: the prompt shown to the player. Keep it under {ExplicitChoicePromptMaxWords} words.");
                prompt.AppendLine($" - Description on each option: a short action phrase the narrator reads. Keep each under {ExplicitOptionDescriptionMaxWords} words.");
                prompt.AppendLine(" - PanelDescription on each option: visual description for image generation of that choice panel.");
            }

            // The validator returns null to accept a result or a message describing what is
            // missing or too long.
            var result = await LLMDefault.Instance.Get<StepBranches>(
                prompt.ToString(),
                $"Branch Presentation: {step.Name}",
                validate: r => ValidatePresentation(r, step.Branches, isConversation));

            // With no result the branch is left untouched, and the truncation step below is also
            // skipped.
            if (result is null) return;

            // Both fields are copied whatever the branch type, so the one a type does not use
            // takes whatever the model returned.
            step.Branches.ChoicePrompt = result.ChoicePrompt;
            step.Branches.ConversationHint = result.ConversationHint;

            foreach (var existing in step.Branches.Options)
            {
                // Names are matched without regard to case, as in ValidatePresentation. Options
                // the model leaves out keep their existing values.
                var match = result.Options?.FirstOrDefault(o => string.Equals(o.Name, existing.Name, StringComparison.OrdinalIgnoreCase));
                if (match is not null)
                {
                    // These two fields are overwritten even when the model left them empty.
                    // Description is the only field with a fallback.
                    existing.PanelDescription = match.PanelDescription;
                    existing.ConversationCondition = match.ConversationCondition;
                    // An empty description from the model keeps the pre-defined one rather than
                    // blanking it.
                    existing.Description = match.Description.IsSet() ? match.Description : existing.Description;
                }
            }

            // Validation only rejects overlong text when a retry can fix it. Truncating here
            // enforces the word limits no matter what was accepted.
            if (step.Branches.Type == BranchType.Explicit)
                NormalizeExplicitBranchCopy(step.Branches);
        }

        /// <summary>
        /// Returns the first failure found as a message, or null when every check passes.
        /// Conversation branches skip all word-count checks.
        /// </summary>
        private static Task<string> ValidatePresentation(StepBranches result, StepBranches existing, bool isConversation)
        {
            if (result is null) return Task.FromResult("No result");
            if (isConversation)
            {
                if (!result.ConversationHint.IsSet())
                    return Task.FromResult("ConversationHint is required for Conversation branches");
            }
            else
            {
                if (!result.ChoicePrompt.IsSet())
                    return Task.FromResult("ChoicePrompt is required for Explicit branches");
                // An 11-word prompt such as "Will you trust the stranger or walk away alone
                // tonight, friend" fails here, while 10 words pass.
                if (CountWords(result.ChoicePrompt) > ExplicitChoicePromptMaxWords)
                    return Task.FromResult($"ChoicePrompt must be {ExplicitChoicePromptMaxWords} words or fewer");
            }

            // The count check comes first as a quick reject. The per-option name match below still
            // catches wrong or duplicate names.
            if (result.Options is null || result.Options.Count < existing.Options.Count)
                return Task.FromResult($"Provide presentation details for all {existing.Options.Count} options");

            // Extra or unknown options in the result are never looked at, so they neither fail
            // validation nor get merged.
            foreach (var existingOpt in existing.Options)
            {
                var match = result.Options.FirstOrDefault(o => string.Equals(o.Name, existingOpt.Name, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                    return Task.FromResult($"Missing presentation for option '{existingOpt.Name}'");
                if (isConversation && !match.ConversationCondition.IsSet())
                    return Task.FromResult($"Option '{existingOpt.Name}' needs a ConversationCondition");
                if (!isConversation && !match.PanelDescription.IsSet())
                    return Task.FromResult($"Option '{existingOpt.Name}' needs a PanelDescription");
                // An empty Description passes because the merge keeps the pre-defined one in that
                // case.
                if (!isConversation && match.Description.IsSet() && CountWords(match.Description) > ExplicitOptionDescriptionMaxWords)
                    return Task.FromResult($"Option '{existingOpt.Name}' description must be {ExplicitOptionDescriptionMaxWords} words or fewer");
            }

            return Task.FromResult((string)null);
        }

        private static void NormalizeExplicitBranchCopy(StepBranches branches)
        {
            // For example, a 12-word prompt becomes its first 10 words followed by "...". Text
            // already within the limit is only trimmed.
            branches.ChoicePrompt = TruncateWords(branches.ChoicePrompt, ExplicitChoicePromptMaxWords);
            foreach (var option in branches.Options)
                option.Description = TruncateWords(option.Description, ExplicitOptionDescriptionMaxWords);
        }

        private static int CountWords(string text)
        {
            // Null or unset text counts as zero words, so it never fails a length check.
            if (!text.IsSet()) return 0;
            // Passing a null separator array splits on any whitespace, so runs of spaces or
            // newlines count as one break.
            return text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Length;
        }

        private static string TruncateWords(string text, int maxWords)
        {
            // Unset text is returned as given, so a null description stays null.
            if (!text.IsSet()) return text;
            var words = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
            // Within the limit the original inner spacing is kept. Once cut, the words are
            // rejoined with single spaces.
            if (words.Length <= maxWords) return text.Trim();
            // Trailing list punctuation is stripped before the ellipsis, so a cut never ends in
            // forms like ",...".
            return string.Join(" ", words.Take(maxWords)).TrimEnd(',', ';', ':') + "...";
        }

        private static async Task GenerateBranchOptionEvents(
            List<BranchOption> options, AIStep step, StoryBeat beat)
        {
            // Each option gets its own model call, and each call writes only to its own option, so
            // they can run together.
            var tasks = options.Select(option => GenerateSingleOptionEvents(option, step, beat));
            await Task.WhenAll(tasks);
        }

        private static async Task GenerateSingleOptionEvents(BranchOption option, AIStep step, StoryBeat beat)
        {
            // The prompt carries the step, the beat's branch context and the chosen option. It
            // asks for 2 to 4 opening events with Timing set to OnStepCompleted.
            var prompt =
                $"The player just completed step '{step.Name}': {step.Description}\n" +
                $"Branch context: {beat.BranchDescription}\n\n" +
                $"The player chose: {option.Name} -- {option.Description}\n\n" +
                "Generate 2-4 events that play immediately when this branch begins, " +
                "before any gameplay steps start. " +
                "These events should set the new scene, show the immediate consequences of the player's choice, " +
                "and build anticipation for what's ahead. " +
                "A cutscene as the first event is encouraged for a cinematic transition, " +
                "since this is the visual payoff for the player's choice.\n\n" +
                "IMPORTANT: These events are the OPENING of this branch, not the conclusion of the story. " +
                "More gameplay steps follow after these events. " +
                "Do NOT narrate this moment as if the story is ending or wrapping up -- " +
                "no 'and so...', 'in the end...', 'finally...' framing, no retrospective summaries. " +
                "Write these events as a transition that launches the player into what comes next, " +
                "leaving threads open for the follow-up steps to resolve, even if the ending is close.\n\n" +
                "Pick whichever event types best serve the transition (the EventType schema describes what each does).\n" +
                "Set all event Timing to OnStepCompleted " +
                "(these are standalone events, not tied to a step's availability).";

            // The validator accepts any list of 1 to 6 events that has no more than one Cutscene.
            // A null or empty list is rejected.
            var events = await LLMDefault.Instance.Get<List<AIGameEvent>>(
                prompt, $"Branch Events: {option.Name}",
                validate: result => Task.FromResult(
                    result == null || result.Count == 0 ? "Generate at least 2 opening events" :
                    result.Count > 6 ? $"Too many events ({result.Count}), keep it to 2-4" :
                    result.Count(e => e.EventType == AIGameEventType.Cutscene) > 1 ? "At most one cutscene per branch opening" :
                    null));

            // Drop events that don't pass schema validation (e.g. MoveTo with no target),
            // rather than failing the whole list and retrying everything.
            var validEvents = events?
                .Where(e =>
                {
                    // Validate returns null for a usable event, otherwise a reason, which is
                    // logged before the event is dropped.
                    var reason = e.Validate();
                    if (reason != null) AIDebugLogger.Log($"<color=yellow>[BranchGen] Dropping invalid event '{e.EventType}' for branch '{option.Name}': {reason}</color>", AILogType.Warning);
                    return reason == null;
                })
                .ToList() ?? new List<AIGameEvent>();

            // Generated events go before any events the option already holds, so they play first
            // as the branch opening.
            option.Events.InsertRange(0, validEvents);
            // Nothing is logged when every event was dropped or none came back.
            if (validEvents.Count > 0)
                AIDebugLogger.Log($"<color=cyan>[BranchGen] Branch '{option.Name}' events: {TextUtils.CommaList(validEvents.Select(e => e.EventType.ToString()), ", ")}</color>", AILogType.Debug);
        }

        /// <summary>
        /// An ending is a step whose name matches a PlayerAction beat flagged IsEndingStep. Steps
        /// already marked final are not cleared here.
        /// </summary>
        private static async Task DiscoverAndMarkEndings(List<AIStep> steps, AIGameDefinition gameDef)
        {
            // A missing StoryBrief or beat list leaves the name set empty, so no step is marked
            // and GenerateEndingInfo returns at once.
            var beats = gameDef.StoryBrief?.StoryBeats;
            var endingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (beats is not null)
                foreach (var b in beats.Where(b => b.Type == BeatType.PlayerAction && b.IsEndingStep))
                    endingNames.Add(b.Name);

            // Step names are compared without regard to case, following the set's comparer.
            var endingSteps = steps.Where(s => endingNames.Contains(s.Name)).ToList();
            foreach (var s in endingSteps)
                s.IsFinalStep = true;
            // The steps keep their order from the steps list. That order sets both the numbering
            // in the prompt and the index mapping of the results.
            await GenerateEndingInfo(endingSteps, gameDef);

            AIDebugLogger.Log($"<color=magenta>ENDINGS:</color> {endingSteps.Count} ending(s): {TextUtils.CommaList(endingSteps.Select(s => s.Name), ", ")}", AILogType.Debug);
        }

        private static async Task GenerateEndingInfo(List<AIStep> endingSteps, AIGameDefinition gameDef)
        {
            if (endingSteps.Count == 0) return;
            // A single ending needs no model call and gets a fixed title.
            if (endingSteps.Count == 1)
            {
                // The ending description reuses the step's own description.
                endingSteps[0].Ending = new EndingInfo
                {
                    EndingTitle = "The End",
                    EndingDescription = endingSteps[0].Description,
                };
                return;
            }

            var prompt = new StringBuilder();
            // If StoryBrief is null the title interpolates as an empty string.
            prompt.AppendLine($"This game '{gameDef.StoryBrief?.StoryTitle}' has {endingSteps.Count} different endings based on player choices.");
            prompt.AppendLine("Give each ending a unique, evocative title and a brief description of the outcome.");
            prompt.AppendLine("Each ending should feel meaningfully different from the others.");
            prompt.AppendLine("If an ending is the player's death or a tragic demise, give it a fittingly somber, final title and description -- not a celebratory one.");
            prompt.AppendLine();
            // Endings are numbered from 1. With three ending steps the prompt lists Ending 1 to
            // Ending 3 in step order.
            for (int i = 0; i < endingSteps.Count; i++)
                prompt.AppendLine($"Ending {i + 1} (step '{endingSteps[i].Name}'): {endingSteps[i].Description}");

            int expectedCount = endingSteps.Count;
            // A null result gives a null count, and the lifted comparison with expectedCount is
            // then false. So no error is reported, and the fallback below fills every ending.
            var endings = await LLMDefault.Instance.Get<List<EndingInfo>>(prompt.ToString(),
                "Generate Ending Titles",
                validate: result =>
                {
                    // Only too few endings is rejected. Extra entries pass and are ignored,
                    // because endings map to steps by index below.
                    string error = result?.Count < expectedCount
                        ? $"Need exactly {expectedCount} endings, got {result?.Count ?? 0}" : null;
                    return Task.FromResult(error);
                });

            // Endings are assigned by position, not by name. If the model returns fewer than
            // needed or nothing at all, the missing entries fall back to a numbered title.
            for (int i = 0; i < endingSteps.Count; i++)
                endingSteps[i].Ending = (endings is not null && i < endings.Count) ? endings[i] : new EndingInfo
                {
                    EndingTitle = $"Ending {i + 1}",
                    EndingDescription = endingSteps[i].Description,
                };
        }
    }
}
