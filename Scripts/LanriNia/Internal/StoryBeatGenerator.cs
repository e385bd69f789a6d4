/*
 * Builds a branching story for a one-room game by asking a language model for one phase at a time
 * and turning each phase into game steps. Generate first requests an opening phase (the trunk)
 * that must fork and share out TargetEndings endings, converts its beats to steps, and then passes
 * it to ExpandBranches together with the shared phase list, step list, used-name set, branch-type
 * tracker and counter. GeneratePhase checks every model response with a callback that returns an
 * error message, or null when the response is acceptable. ConvertPhaseToSteps assembles a phase's
 * beats while holding a lock on the shared name set, converts them using the earlier steps as
 * context, tags the resulting steps with the phase index and name, and then generates events.
 * BuildSharedPrompt supplies the rules common to every phase, including which NPCs are away from
 * the room once the opening events have played.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PelnoRo;
using AILib;

using LanriNia.Internal.StoryBeatGeneration;
using static LanriNia.Internal.StoryBeatGeneration.BranchExpander;

namespace LanriNia.Internal
{
    /// <summary>
    /// Generates StoryBeat JSON for dynamically created games.
    /// </summary>
    public static class StoryBeatGenerator
    {
        /// <summary>
        /// Beat bounds for the trunk. The minimum is the number of PlayerAction beats the validator
        /// requires, and the maximum plus 8 is the hard cap on total beats, so the trunk may hold
        /// up to 15 beats of any type.
        /// </summary>
        const int TrunkMinBeats = 4;
        const int TrunkMaxBeats = 7;

        /// <summary>
        /// Target number of story endings the AI will try to produce across all
        /// branching.
        /// </summary>
        internal const int TargetEndings = 5;

        /// <summary>
        /// The AI's planning response for a single phase -- the concrete beats
        /// plus the choice point and 2-3 branch descriptions it says the story
        /// should fork into.
        /// </summary>
        public class PhaseResult
        {
            /// <summary>
            /// GeneratePhase rejects the response if this list is null, has fewer PlayerAction
            /// beats than minBeats, or contains a beat without a Name or Description.
            /// </summary>
            [Description("The story beats in this phase.")]
            public List<StoryBeat> Beats;

            /// <summary>
            /// None of the validation in this class reads this flag. Whether a phase branches is
            /// judged instead from ChoiceDescription together with the number of
            /// BranchDescriptions.
            /// </summary>
            [Description("True if this is a story ending. False if it ends in a choice that branches the story further.")]
            [AllowEmpty]
            public bool IsEnding;

            [Description("What decision the player faces at the end (only if IsEnding is false).")]
            [AllowEmpty]
            public string ChoiceDescription;

            [Description("Conversation: outcome depends on how the player handles dialog. Explicit: player picks from a visual choice panel (only if IsEnding is false).")]
            [AllowEmpty]
            public BranchType BranchType;

            /// <summary>
            /// A phase counts as branching only when this list has at least two entries and
            /// ChoiceDescription is set. When mustBranch is true, more than three entries are
            /// rejected.
            /// </summary>
            [Description("The 2-3 possible branches the player can take (only if IsEnding is false).")]
            [AllowEmpty]
            public List<BranchDescription> BranchDescriptions;

            /// <summary>
            /// The model never fills these fields, so code sets them after generation. The trunk
            /// gets "Trunk" and index 0, and ConvertPhaseToSteps falls back to "Trunk" when the
            /// name is unset.
            /// </summary>
            [ExcludeFromSerialization]
            public string BranchName;

            [ExcludeFromSerialization]
            public string ParentBeatName;

            [ExcludeFromSerialization]
            public int PhaseIndex;
        }

        /// <summary>
        /// One fork option as the model describes it. The budgets of all options in a branching
        /// phase are checked against the ending budget requested for that phase.
        /// </summary>
        public class BranchDescription
        {
            [Description("Short label naming this option as the action or approach itself, 2-4 words. Examples: 'hardware_bypass', 'analytical_confrontation', 'silent_retreat', 'bribe_the_guard'. Do NOT use a 'the_X_path' or '_path'/'_route'/'_approach' suffix pattern -- every choice screen using that template makes games feel formulaic and interchangeable. Name the thing the player is actually doing, not the abstract path. All lowercase, underscores for spaces.")]
            [TreatAsID]
            public string Name;

            [Description("One-sentence description of what this option involves and where it leads. Write it as the action and its immediate stakes, not as 'the path where...'.")]
            public string Description;

            /// <summary>
            /// Each branch needs a value of at least 1, and all values must sum to the phase's
            /// requested budget. For example, with 5 endings the budgets 1, 2, 2 pass, while 2, 2
            /// fails with "must sum to 5, got 4".
            /// </summary>
            [Description("How many story endings this branch path should produce. 1 = ends directly. 2+ = branches further into that many endings.")]
            public int EndingBudget;
        }
        /// <summary>
        /// Generate story beats for a game using AI.
        /// Returns both the story beat list (for StoryBeat JSON) and generated AIStep list (for game definition).
        /// </summary>
        public static async Task<(List<StoryBeat> Beats, List<AIStep> Steps)> Generate(GamePrompt prompt, AIGameDefinition gameDef)
        {
            // Built once and reused. It is appended to the trunk prompt and also handed to
            // ExpandBranches, so every phase sees the same room and character rules.
            string sharedPrompt = BuildSharedPrompt(prompt, gameDef);
            // mustBranch is true and endingBudget is TargetEndings, so the validator forces 2 or 3
            // branches whose budgets sum to exactly 5 before the trunk is accepted.
            var trunk = await GeneratePhase(
                $"The story is told in multiple acts. " +
                $"ACT 1 (more acts follow): This is the opening act, which introduces the world, characters, and a developing situation before reaching the story's first choice point. " +
                $"After this choice, each branch continues with {1}-{6} additional beats " +
                $"and may branch again, so the majority of the story is still ahead.\n" +
                $"PACING: This act is setup and discovery. The player is just arriving in this situation -- let them explore, learn about the characters, and uncover initial tensions. Do NOT reveal the full scope of the conflict or present the story's central choice yet. Key information should remain undiscovered; the player should leave this act with questions, not answers. The fork at the end should be about choosing an approach, following a lead, or deciding who to trust -- an intriguing branching point that opens different exploratory paths, not the story's climactic decision.\n" +
                $"Write {TrunkMinBeats}-{TrunkMaxBeats} beats (at least {TrunkMinBeats} should be PlayerAction beats).\n" +
                $"The last PlayerAction beat should be the moment the story reaches its first fork -- an interesting decision that opens up different directions, not the central dilemma. Build this act from the Setup you created earlier -- the visible situation, characters, and immediate tensions. Do NOT draw from the BranchingPossibilities yet; those thematic threads are for later acts to explore after the player has made their first choice.\n" +
                $"This phase must end in a branch -- define the choice the player faces and 2-3 branches they could take.\n" +
                $"For the choice, decide whether it's a Conversation branch (outcome depends on how the player handles a dialog) or an Explicit branch (player picks from a visual choice panel).\n" +
                $"You have {TargetEndings} story endings to distribute across your branches. " +
                $"Assign each branch an EndingBudget (minimum 1, they must sum to {TargetEndings}). " +
                $"A branch with budget 1 will conclude directly as an ending. A branch with budget 2+ will reach another choice point and branch further into that many endings. " +
                $"Give higher budgets to branches with richer narrative potential that deserve deeper exploration.\n" +
                sharedPrompt,
                "Generate Story Trunk",
                TrunkMinBeats, TrunkMaxBeats, mustBranch: true, endingBudget: TargetEndings);
            // Set here rather than by the model because these fields are excluded from
            // serialization.
            trunk.PhaseIndex = 0;
            trunk.BranchName = "Trunk";

            // The trunk's branch type is recorded before expansion so the tracker already holds it
            // when deeper phases are generated.
            var branchTypes = new BranchTypeTracker();
            branchTypes.Record(trunk.BranchType);

            // Uses case-insensitive comparison, so names that differ only in case count as
            // duplicates. The same set is shared by every phase through ConvertPhaseToSteps and
            // ExpandBranches.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var allPhases = new List<PhaseResult> { trunk };
            var allSteps = new List<AIStep>();

            // Commit the trunk's steps to allSteps before branching -- prior-steps
            // context adds nothing if built from an empty list.
            var phaseCounter = new Counter();
            // priorSteps is still empty here, so the trunk is converted without earlier-step
            // context. Its steps are added before expansion so that branches can use them as
            // context.
            var steps = await ConvertPhaseToSteps(trunk, gameDef, allSteps, usedNames);
            allSteps.AddRange(steps);
            // Starts at depth 0 on the "Default" thread, the same thread the trunk was generated
            // on.
            await ExpandBranches(trunk, sharedPrompt, allPhases, allSteps, usedNames, gameDef,
                                 depth: 0, parentThreadId: "Default", branchTypes: branchTypes, phaseCounter: phaseCounter);

            // Flatten all phases into one beat list for assembly
            var allBeats = allPhases.SelectMany(p => p.Beats).ToList();

            // Operates on the combined beat list from every phase, so it runs only after all
            // branches have been generated.
            SafeFlipToExplicitIfNeeded(allBeats);
            AIDebugLogger.Log($"<color=cyan>[StoryBeatGen] Assembled {allBeats.Count} beats:</color>\n{allBeats.ToStringPretty()}", AILogType.Debug);

            // Runs once over the full step list from all phases, after every phase has been
            // converted.
            StepConverter.PostProcess(allSteps, gameDef);

            // Beats follow the order of allPhases, which starts with the trunk, followed by
            // whatever phases ExpandBranches appended.
            return (allBeats, allSteps);
        }
        /// <summary>
        /// Asks the model for one phase and validates it with a callback that returns the first
        /// failing rule's message, or null when the response passes. The rules are checked in
        /// order: beats present, PlayerAction minimum, total cap, no branching when mustEnd is set,
        /// branch shape when mustBranch is set, ending budgets, beat names and descriptions, and
        /// finally beat dependencies.
        /// </summary>
        public static async Task<PhaseResult> GeneratePhase(
            string prompt, string label, int minBeats, int maxBeats,
            bool mustBranch, bool mustEnd = false, int endingBudget = 0,
            string threadId = "Default")
        {
            // threadId is passed through so that phases on the same thread share one conversation
            // context on the LLM side.
            var result = await LLMDefault.Instance.Get<PhaseResult>(
            prompt,
            label,
            AILogType.Debug,
            (ImageData[])null, 1024, null, threadId,
            async result =>
            {
                // Covers both a null response and a response with no Beats list.
                if (result?.Beats == null)
                    return "No beats generated";

                // Only PlayerAction beats count toward the minimum. A phase of 3 actions plus 5
                // events still fails a minimum of 4.
                int playerBeats = result.Beats.Count(b => b.Type == BeatType.PlayerAction);
                if (playerBeats < minBeats)
                    return $"Needs at least {minBeats} PlayerAction beats, got {playerBeats}";

                // The cap is on all beats, events included. With maxBeats 7, a response of 15
                // beats passes and one of 16 fails.
                if (result.Beats.Count > maxBeats + 8)
                    return $"Too many beats ({result.Beats.Count}), keep it under {maxBeats + 8}";

                // BranchDescriptions is a Count check, not a null check: a response that
                // doesn't branch may still emit an empty BranchDescriptions list rather
                // than omitting it.
                bool phaseBranches = (result.BranchDescriptions?.Count ?? 0) >= 2 && result.ChoiceDescription.IsSet();
                // Only a full branch shape is rejected here. A phase with a single branch
                // description, or with branches but no choice text, is not counted as branching
                // and passes this check.
                if (mustEnd && phaseBranches)
                    return "This branch must end -- it should not create further branches (set IsEnding=true, clear branch fields)";

                // Checked separately from phaseBranches so the message can say exactly what is
                // missing. For example, a set choice with one branch fails with "at least 2", and
                // four branches fails the three-branch limit.
                if (mustBranch)
                {
                    if (!result.ChoiceDescription.IsSet())
                        return "Must include a ChoiceDescription -- this phase must end in a branch";
                    if (result.BranchDescriptions == null || result.BranchDescriptions.Count < 2)
                        return "Must have at least 2 branches";
                    if (result.BranchDescriptions.Count > 3)
                        return $"Should have at most 3 branches, got {result.BranchDescriptions.Count}";
                }

                // Branching phases need per-branch ending budgets that sum to
                // exactly the requested endingBudget (when one is requested).
                if (phaseBranches && endingBudget > 0)
                {
                    // Skipped when the phase does not branch or when endingBudget is 0, which is
                    // the default for callers that do not ask for budgets.
                    foreach (var b in result.BranchDescriptions)
                        if (b.EndingBudget < 1)
                            return $"Branch '{b.Name}' must have EndingBudget >= 1";
                    int totalBudget = result.BranchDescriptions.Sum(b => b.EndingBudget);
                    if (totalBudget != endingBudget)
                        return $"EndingBudget values must sum to {endingBudget}, got {totalBudget}";
                }

                // Every beat is checked, events included. The first unnamed beat stops validation
                // before any description is checked.
                foreach (var beat in result.Beats)
                {
                    if (!beat.Name.IsSet())
                        return "Every beat must have a Name";
                    if (!beat.Description.IsSet())
                        return $"Beat '{beat.Name}' must have a Description";
                }

                // Runs last, after every beat is known to have a name.
                var dependencyError = BeatPhaseAssembler.ValidateBeatDependencies(result.Beats);
                if (dependencyError != null)
                    return dependencyError;

                return null; // passed
            },
            ct: default);

            // Returns whatever the LLM call produced once the callback has returned null for it.
            return result;
        }
        /// <summary>
        /// Turns one validated phase into game steps. Assembly first updates the shared name set,
        /// conversion then uses priorSteps as context, and events are generated after the steps are
        /// tagged. Callers are expected to add the returned steps to their own list.
        /// </summary>
        public static async Task<List<AIStep>> ConvertPhaseToSteps(PhaseResult phase, AIGameDefinition gameDef, List<AIStep> priorSteps, HashSet<string> usedNames, string threadId = "Default")
        {
            // usedNames is shared across the phases of one game, so serialize
            // assembly on it.
            lock (usedNames)
                BeatPhaseAssembler.AssemblePhase(phase, usedNames);

            // priorSteps is read here for context and is not changed by this method.
            var converted = await StepConverter.ConvertBeats(phase.Beats, gameDef, priorSteps, threadId);

            // A phase without a BranchName is labelled "Trunk", the same as the opening phase.
            string phaseName = phase.BranchName.IsSet() ? phase.BranchName : "Trunk";
            foreach (var step in converted.Steps)
            {
                // Every step converted from this phase carries the phase's index and name, so the
                // steps can be traced back to their phase after all phases are merged into one
                // list.
                step.PhaseIndex = phase.PhaseIndex;
                step.PhaseName = phaseName;
            }

            // Uses the same priorSteps and thread as conversion, so events are created alongside
            // the earlier steps.
            await StepEventGenerator.GenerateEvents(converted.Steps, priorSteps, gameDef, threadId);

            // The returned list is the same one that was tagged and given events.
            return converted.Steps;
        }

        //===========Helpers=================
        public static string BuildSharedPrompt(GamePrompt prompt, AIGameDefinition gameDef)
        {
            // True only when Characters is non-null and holds at least one non-player character. A
            // null list yields false rather than throwing.
            bool hasNPCs = prompt.Characters?.Any(c => !c.IsPlayer) == true;
            // Takes the first character marked as player. It is null when there is none, in which
            // case the player rule is left out.
            string playerName = prompt.Characters?.FirstOrDefault(c => c.IsPlayer)?.NameID;
            // Skips NPCs with no NameID, so hasNPCs can be true while this list is empty. The
            // talk-to rule is then written without the list of names.
            var characterNames = prompt.Characters?
                .Where(c => !c.IsPlayer)
                .Select(c => c.NameID)
                .Where(n => n.IsSet())
                .ToList() ?? new List<string>();
            // Worked out from the game definition's opening events, so the prompt reflects the
            // room as it stands after the intro rather than at setup.
            var absentNPCs = ComputeAbsentNPCsAtGameplayStart(gameDef);

            var sb = new StringBuilder();
            // Rules 1 through 7 are fixed. Optional rules are numbered after them.
            sb.AppendLine("The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to.");
            sb.AppendLine("The screenplay has established detailed character roles, motivations, personalities, secrets, and object purposes. Story beats should leverage these specifics -- use the character relationships, private information, and items from the screenplay to drive meaningful interactions and discoveries.");
            sb.AppendLine("Describe the story as a sequence of beats. Each beat is either a PlayerAction or an Event. Rules:");
            sb.AppendLine("1. A PlayerAction is something the player actively does -- examining objects, talking to characters, picking up items, using an object on another object or character, giving items to characters, or performing a custom action. Each should produce a concrete gameplay result (item found, clue learned, relationship shifted, access gained). Actions always target a specific object or character, not the room itself. Only small handheld objects (books, tools, keys, etc.) can be picked up. Furniture, fixtures, appliances, and other large objects cannot be picked up or moved — use examine or custom actions for those. Items used in 'giving items to characters' or 'using an item on a target' actions must be physical objects, never characters. Don't write beats where the player picks up, gives, or uses a character as if they were an item -- even small companion characters or creatures. If a moment is about transferring responsibility for a character to another character, frame it as a conversation (TalkTo) or a custom action on the recipient, not a transfer of inventory.");
            sb.AppendLine("2. An Event is something that happens in the scene -- an NPC acting on their own, a character entering the room, an environmental shift, a dramatic revelation. A CharacterEntrance event is a great way to introduce a character mid-story for dramatic effect (the character must have StartsInRoom=false in the screenplay). When two characters reach an emotional peak -- reconciliation, gratitude, triumph, grief, betrayal, intimidation -- stage it physically as an Event rather than only in words: a hug, handshake, high-five, fist-bump, pat on the back, a slap, shove, or punch. Be bold and dramatic -- do NOT shy away from the confrontational beats. A slap across the face at a betrayal, a shove in a furious argument, or a kill at a murderous climax lands far harder than any line of dialogue. These dramatic interactions are underused gold -- when a scene is built on rage, treachery, heartbreak, or murder, show it on the body, don't bury it in narration. Across the whole story, aim for a few of these physical beats at the moments that earn them, instead of resolving every climax with dialogue alone. In a genuinely lethal story, a branch can even end in the PLAYER's death -- a hostile character kills the player as the fatal outcome of a dangerous final choice. This is a complete, tragic ending: place it ONLY on a final/ending beat that nothing else follows, never mid-story, and describe the player being killed as that beat's outcome. Mix both types naturally. Events can react to the preceding player action or set up the next one. If a PlayerAction beat already involves talking to a character, don't pair it with an Event beat that scripts that same conversation -- the player has the conversation as part of the action. Event beats paired with TalkTo actions should be consequences or environmental changes, not the conversation itself.");
            sb.AppendLine("3. PlayerAction beats are milestones the player unlocks, not rigid scripts. Describe the situation and what the player accomplishes, not the exact words they say or precise actions they take. The player is playing through the story and has freedom in how they approach each beat.");
            sb.AppendLine("4. Avoid having the player examine things that don't lead to a purpose, they dont need to examine for atmosphere.  If they find a hidden object.");
            sb.AppendLine("   while examining, that should be in a single beat (not a separate one to 'take' it). For example, don't examine a table to see what's on it, the");
            sb.AppendLine("   player can already see.");
            sb.AppendLine("5. Game-lifecycle moments (the story beginning, a dramatic opening, and true end-of-story outcomes) should be Events, not PlayerActions. The player doesn't 'start the game' or directly perform the game's final wrap-up as an action -- those are things that happen around them.");
            sb.AppendLine("6. If a beat is the player examining the room or the atmosphere generally, it should be an Event. Player actions always need a specific target, and the 'room' itself is not targetable.");
            sb.AppendLine("7. RequiresSteps defines the dependency order for PlayerAction beats:");
            sb.AppendLine(" - Only reference PlayerAction beat names from this same batch.");
            sb.AppendLine(" - Beats with empty RequiresSteps are available as soon as this phase starts -- there should be several of these so the player has choices.");
            sb.AppendLine(" - A beat that requires another only unlocks after that prerequisite is completed.");
            sb.AppendLine(" - Independent beats (examining different objects, talking to different characters) should not require each other.");
            sb.AppendLine(" - The last PlayerAction beat should generally depend on key earlier beats so the phase builds toward a handoff moment (a branch or setup), not necessarily a story ending.");
            sb.AppendLine(" - Event beats do not use RequiresSteps.");

            // Optional rules take their numbers from this counter with post-increment, so the
            // numbering stays consecutive whichever rules are included. For example, with no NPCs
            // but a named player, the player rule is 8; with NPCs and absent NPCs as well, the
            // rules are 8, 9 and 10.
            int rule = 8;
            if (hasNPCs)
            {
                sb.AppendLine($"{rule++}. Include at least one PlayerAction beat where the player talks to a character. Character conversations are a core part of gameplay.");
                // This line carries no rule number because it extends the talk-to rule above it.
                if (characterNames.Count > 0)
                    sb.AppendLine($"Available characters to talk to: {string.Join(", ", characterNames)}.");
            }
            if (playerName.IsSet())
                sb.AppendLine($"{rule++}. The player character is '{playerName}'. The player shouldn't talk to themselves.");
            // Each absent NPC is listed by name with its reason, for example 'guard' (exited in
            // opening events).
            if (absentNPCs.Count > 0)
                sb.AppendLine($"{rule++}. POST-OPENING ROOM STATE: The opening events have already played. The following NPC(s) are NOT in the room when the first beat of this phase begins: {TextUtils.CommaList(absentNPCs.Select(a => $"'{a.Name}' ({a.Reason})"), ", ")}. Any beat that involves an absent NPC (talking to them, an event targeting them, dialog they speak) MUST be preceded by a CharacterEntrance Event beat that brings them back into the room. If an absent NPC plays no further role in the story, do not include them in any beat.");

            // The returned text has no leading task. Callers place it after their phase-specific
            // instructions.
            return sb.ToString();
        }
        /// <summary>
        /// Simulates what happens when gameplay starts: opening events move some
        /// characters in/out. Returns any NPC who will not be in the room at the
        /// start of the FIRST beat.
        /// </summary>
        static List<(string Name, string Reason)> ComputeAbsentNPCsAtGameplayStart(AIGameDefinition gameDef)
        {
            // Replays the opening events over each NPC's starting state to find who is out of the
            // room when the first beat starts. The result is a list of name and reason pairs,
            // which is empty when the definition or its elements are null.
            var result = new List<(string, string)>();
            var openingEvents = gameDef?.StoryBrief?.Intro?.OpeningEvents;

            // A null game definition or element list gives an empty loop and so an empty result.
            foreach (var element in gameDef?.AllElements ?? Enumerable.Empty<AIElement>())
            {
                // Skips elements with no story character, as well as the player character, so only
                // NPCs can be reported as absent.
                if (element?.Story is not AIStoryCharacter ch || ch is AIStoryCharacterPlayer)
                    continue;

                // Begins from the character's starting placement, and each matching opening event
                // then overrides it.
                bool inRoom = ch.StartsInRoom;
                bool enteredDuringOpening = false;
                bool exitedDuringOpening = false;

                if (openingEvents != null)
                {
                    foreach (var ev in openingEvents)
                    {
                        // Events are matched to an NPC by comparing the event Target, cast to a
                        // string, with the element name, ignoring case. Events aimed at other
                        // targets are ignored.
                        if (!string.Equals((string)ev.Target, element.Name, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Events are applied in list order and the last matching one decides. An
                        // exit followed by an entrance leaves the NPC in the room, and an entrance
                        // followed by an exit leaves it out.
                        if (ev.EventType == AIGameEventType.CharacterEntrance)
                        {
                            inRoom = true;
                            enteredDuringOpening = true;
                        }
                        else if (ev.EventType == AIGameEventType.CharacterExit ||
                                 ev.EventType == AIGameEventType.CharacterRemoval)
                        {
                            inRoom = false;
                            exitedDuringOpening = true;
                        }
                    }
                }

                // Only NPCs that end the opening sequence outside the room are reported.
                if (!inRoom)
                {
                    // An exit seen during the opening takes precedence in the reason text. If
                    // there was no exit, the NPC started outside and no entrance ever brought it
                    // in.
                    string reason = exitedDuringOpening
                        ? "exited in opening events"
                        : enteredDuringOpening
                            ? "entered then exited in opening events"
                            : "StartsInRoom=false and never entered in opening events";
                    result.Add((element.Name, reason));
                }
            }
            // The list keeps element order, which is also the order in which the NPCs appear in
            // the shared prompt.
            return result;
        }
    }
}
