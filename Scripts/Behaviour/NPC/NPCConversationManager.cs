/*
 * Runs AI-written group conversations among NPCs. TryStartConversation checks every participant,
 * marks them, registers a state keyed by the initiator and starts RunConversation without awaiting
 * it. RunConversation requests lines from the LLM, plays each through SpeakLine and waits for that
 * line to finish before starting the next. EndConversation is the shared teardown, reached from
 * RunConversation's finally block, from an initiator's pause hook or from EndAllConversations.
 * Clearing the Running flag stops the line loop, and removing the entry turns later calls into
 * no-ops.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanriNia;
using Cysharp.Threading.Tasks;
using Gameplay.Animations.Playables;
using UnityEngine;
using AILib;

namespace Behaviour.NPC
{
    public static class NPCConversationManager
    {
        /// <summary>
        /// Conversations are keyed only by initiator, so a target cannot look up or end the
        /// conversation it is in.
        /// </summary>
        private static readonly Dictionary<NPCConversationController, ConversationState> activeConversations = new();

        /// <summary>
        /// One seed is picked at random per prompt to vary the subject.
        /// </summary>
        private static readonly string[] ConversationTopicSeeds = new[]
        {
            "gossip about another character in this world",
            "reminisce about something from before now",
            "complain about their work or situation",
            "speculate about what's been happening lately",
            "share an opinion or observation about someone the player knows",
            "half-joke about something one of them is anxious about",
            "have a small disagreement about a recent event",
        };

        /// <summary>
        /// Participants holds the initiator first, then the targets in the order given. Running is
        /// set false only by EndConversation.
        /// </summary>
        private class ConversationState
        {
            public NPCConversationController Initiator;
            public List<NPCConversationController> Participants = new();
            public bool Running;
        }

        /// <summary>
        /// Starts are blocked while the action queue is busy or while the speech callback reports
        /// true; a null callback counts as false.
        /// </summary>
        private static bool EventOrBlockingSpeechActive =>
            GameFlow.ActionQueue.IsBusy || (GameFlow.HasActiveSpeech?.Invoke() ?? false);

        /// <summary>
        /// Attempts to start a group conversation: the initiator plus any number of nearby NPCs sitting idle.
        /// All participants enter conversation state atomically — either everyone joins or nobody does.
        /// Returns false (no side effects) if any participant is still performing an animation, or if any
        /// target is already in conversation (which would otherwise double-subscribe their walk callback and break the state machine).
        /// </summary>
        public static bool TryStartConversation(NPCConversationController initiator, List<PelnoRoObj> targets)
        {
            // Only IsInConversation is checked here, not the cooldown exposed by
            // CanInitiateConversation.
            if (initiator.IsInConversation)
            {
                return false;
            }

            if (targets == null || targets.Count == 0)
            {
                return false;
            }

            if (EventOrBlockingSpeechActive)
            {
                return false;
            }

            // Resolve every target's controller first, and bail before mutating any state if any of them is already in a conversation.
            var resolvedTargets = new List<NPCConversationController>();
            // Every target is resolved before anything is changed. A missing controller or a busy
            // target returns false with no flags set and no entry registered.
            foreach (var target in targets)
            {
                var controller = target.GetComponent<NPCConversationController>();
                if (controller == null || controller.IsInConversation)
                {
                    return false;
                }

                resolvedTargets.Add(controller);
            }

            var state = new ConversationState
            {
                Initiator = initiator,
                Running = true
            };
            state.Participants.Add(initiator);
            state.Participants.AddRange(resolvedTargets);

            // The initiator and target flags are set before the entry is registered, so any
            // participant's IsInConversation is already true when RunConversation starts.
            initiator.MarkAsInitiator(true);
            foreach (var controller in resolvedTargets)
            {
                controller.MarkAsTarget(true);
            }

            // The entry is registered before RunConversation runs, so an EndConversation called
            // from inside it can find the state.
            activeConversations[initiator] = state;

            var targetNames = string.Join(", ", System.Linq.Enumerable.Select(targets, t => t.Name));
            Debug.Log($"[NPCConversation] {initiator.PelnoRoObj.Name} starting group conversation with {targetNames}");

            // RunConversation runs synchronously up to its first await. If any participant lacks
            // an NPC story, the conversation is already torn down before this returns true.
            RunConversation(state).Forget();
            return true;
        }

        /// <summary>Called when the initiator pauses. Ends the conversation and resets all participants.</summary>
        public static void EndConversation(NPCConversationController initiator)
        {
            // An unknown or already removed initiator returns here, which makes the unconditional
            // call in RunConversation's finally block harmless.
            if (!activeConversations.TryGetValue(initiator, out var state))
            {
                return;
            }

            if (!state.Running)
            {
                return;
            }

            // Cleared first so the line loop in RunConversation exits at its next check, even
            // while it is awaiting a line.
            state.Running = false;

            var otherNames = string.Join(", ",
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(state.Participants, p => p != initiator), p => p.PelnoRoObj.Name));
            Debug.Log($"[NPCConversation] {initiator.PelnoRoObj.Name} ending group conversation with {otherNames}");

            // The first pass resets facing, the talk animation and listening for each participant.
            // It also starts each one's 30–60 second cooldown.
            foreach (var participant in state.Participants)
            {
                participant.LookAt(null);
                participant.SetTalking(false);
                CharacterTalkAnimUtil.SetListening(participant.PelnoRoObj, false);
                participant.RecordConversationEnd();
            }

            // Flags are cleared only after every participant has been reset, so IsInConversation
            // stays true throughout the reset pass.
            foreach (var participant in state.Participants)
            {
                if (participant == initiator)
                {
                    participant.MarkAsInitiator(false);
                }
                else
                {
                    participant.MarkAsTarget(false);
                }
            }

            activeConversations.Remove(initiator);
        }

        /// <summary>Ends every active conversation. Called when returning to the main menu.</summary>
        public static void EndAllConversations()
        {
            // The keys are copied because EndConversation removes entries from the dictionary
            // during the loop.
            foreach (var initiator in activeConversations.Keys.ToList())
            {
                EndConversation(initiator);
            }
        }

        private static async UniTaskVoid RunConversation(ConversationState state)
        {
            // Stories are built in participant order. The "as" cast yields null for any story that
            // is not an NPC story.
            var stories = state.Participants
                .Select(p => p.PelnoRoObj.AIStory as AIStoryCharacterNPC)
                .ToList();

            // One unsuitable participant cancels the whole conversation before any request is
            // made.
            if (stories.Any(s => s == null))
            {
                EndConversation(state.Initiator);
                return;
            }

            try
            {
                var lines = await GenerateConversationLines(stories);

                if (lines == null || lines.Count == 0)
                {
                    Debug.LogWarning("[NPCConversation] AI generated no conversation lines");
                    EndConversation(state.Initiator);
                    return;
                }

                // Everyone starts in listening mode. Each speaker is switched out of it only for
                // their own line.
                foreach (var participant in state.Participants)
                {
                    CharacterTalkAnimUtil.SetListening(participant.PelnoRoObj, true);
                }

                foreach (var line in lines)
                {
                    if (!state.Running) break;

                    // Speaker names must match exactly. A name that matches no one falls back to
                    // the initiator.
                    var speaker = state.Participants.FirstOrDefault(p => p.PelnoRoObj.Name == line.Speaker)
                                  ?? state.Initiator;

                    var others = state.Participants.Where(p => p != speaker).ToList();
                    // The speaker faces the first other participant, and everyone else faces the
                    // speaker. For example, with A, B and C where B speaks, B faces A while A and
                    // C face B.
                    var target = others.FirstOrDefault();

                    foreach (var participant in state.Participants)
                    {
                        participant.LookAt(participant == speaker ? target?.PelnoRoObj.transform : speaker.PelnoRoObj.transform);
                    }

                    CharacterTalkAnimUtil.SetListening(speaker.PelnoRoObj, false);

                    // Bridge the play+hide completion (which fires in SpeechDisplay.Hide() on the next Update after MarkForDeletion)
                    // into the same-Update flow that follows the line's subtitle.
                    // ReleaseSubTitles() early-outs when ActionQueue is busy, and SpeechBubble.Hide's MarkForDeletion needs one
                    // more Update before the onComplete chain runs, so awaiting Delay here would strand the bubble forever.
                    var lineComplete = new UniTaskCompletionSource();
                    // The loop resumes only when the display's onComplete fires; until then this
                    // await stays suspended.
                    SpeakLine(speaker, line.Text, line.TalkingStyle, line.Performance, () => lineComplete.TrySetResult());
                    await lineComplete.Task;

                    // Listening is not restored if the conversation ended during the line, so
                    // EndConversation's reset is not undone.
                    if (state.Running)
                    {
                        CharacterTalkAnimUtil.SetListening(speaker.PelnoRoObj, true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are only logged here; the finally block still performs the teardown.
                Debug.LogError($"[NPCConversation] AI conversation failed: {ex.Message}");
            }
            finally
            {
                // Runs on every exit, including normal completion and early break. It does nothing
                // if the conversation has already ended.
                EndConversation(state.Initiator);
            }
        }

        private static void SpeakLine(
            NPCConversationController speaker,
            string text,
            string talkingStyle,
            string performance,
            System.Action onComplete)
        {
            // If no speech display exists, nothing is enqueued, so onComplete fires at once and the
            // awaiting loop goes on.
            if (UIInterface.SpeechDisplay == null)
            {
                // With no speech display, each line completes at once, so the loop runs through
                // every line without waiting.
                onComplete?.Invoke();
                return;
            }

            // The talk animation starts when the line begins and stops when its audio ends. Only
            // onComplete resumes the awaiting loop.
            UIInterface.SpeechDisplay?.Enqueue(
                character: speaker.PelnoRoObj.Name,
                text: text,
                stageAction: false,
                onStart: () => speaker.SetTalking(true, talkingStyle),
                onComplete: _ => onComplete?.Invoke(),
                onAudioComplete: () => speaker.SetTalking(false),
                skipFocus: false,
                performance: performance);
        }

        private static async UniTask<List<NPCConversationLine>> GenerateConversationLines(List<AIStoryCharacterNPC> stories)
        {
            var sb = new StringBuilder();

            // The integer Random.Range excludes its upper bound, so every seed index can be
            // chosen.
            var topicSeed = ConversationTopicSeeds[Random.Range(0, ConversationTopicSeeds.Length)];
            sb.AppendLine($"Generate a conversation between {stories.Count} characters who are sitting together — a brief slice of life that feels like it could only happen between THESE people in THIS world.");
            sb.AppendLine($"Flavor for this conversation: {topicSeed}.");
            sb.AppendLine("Avoid generic small-talk (weather, hello-how-are-you). Lean into their personalities, their roles in the story, and how they feel about the world around them.");
            sb.AppendLine();

            // World context from the game's story brief, if one's loaded.
            var brief = AIGameDefinition.CurrentGame?.StoryBrief;
            // Each world field is written only when it is set. The header line appears whenever a
            // brief exists.
            if (brief != null)
            {
                sb.AppendLine("World context:");
                if (brief.Tone.IsSet()) sb.AppendLine($"- Tone: {brief.Tone}");
                if (brief.Overview?.Theme.IsSet() == true) sb.AppendLine($"- Theme: {brief.Overview.Theme}");
                if (brief.Overview?.Atmosphere.IsSet() == true) sb.AppendLine($"- Atmosphere: {brief.Overview.Atmosphere}");
                if (brief.Overview?.SettingDescription.IsSet() == true) sb.AppendLine($"- Setting: {brief.Overview.SettingDescription}");
                sb.AppendLine();
            }

            // Characters are numbered from 1 in participant order, so Character 1 is always the
            // initiator.
            for (var i = 0; i < stories.Count; i++)
            {
                var story = stories[i];
                sb.AppendLine($"Character {i + 1}: {story.Name}");
                if (story.StoryRole.IsSet()) sb.AppendLine($"- Role in the story: {story.StoryRole}");
                if (story.Personality.IsSet()) sb.AppendLine($"- Personality: {story.Personality}");
                if (story.MannerOfSpeech.IsSet()) sb.AppendLine($"- Manner of speech: {story.MannerOfSpeech}");
                if (story.RelationshipToPlayer.IsSet()) sb.AppendLine($"- Relationship to the player: {story.RelationshipToPlayer}");
                if (story.FeelingsTowardPlayer.IsSet()) sb.AppendLine($"- Feelings toward the player: {story.FeelingsTowardPlayer}");
                if (story.PrivateInformation.IsSet()) sb.AppendLine($"- What they privately know or want (subtext, don't state outright): {story.PrivateInformation}");
                sb.AppendLine();
            }

            // The upper bound is exclusive. Two characters give Range(2, 5), so 2 to 4 lines.
            // Three or more characters cap the bound at 7, so 2 to 6 lines.
            var lineCount = Random.Range(2, Mathf.Min(stories.Count * 2 + 1, 7));
            sb.AppendLine($"Write {lineCount} lines of dialogue. Any character can speak (multiple lines in a row from the same character is fine if it fits).");
            sb.AppendLine("Each line's Speaker field should match one of the character names exactly.");
            sb.AppendLine("Each line's Text must contain ONLY the spoken words - no stage directions, action descriptions, or non-verbal cues, neither in angle brackets like <smiles> nor asterisks like *waves*. Use the Performance field for delivery cues (e.g. 'whispered', 'excited').");

            try
            {
                // The LLM reply is parsed into line objects. Any exception becomes null, which
                // RunConversation treats the same as an empty result.
                return await Singleton<AIManager>.Obj.LLM.Get<List<NPCConversationLine>>(
                    sb.ToString(),
                    "NPC Group Conversation",
                    AILogType.NPCRelated);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[NPCConversation] Failed to generate conversation: {ex.Message}");
                return null;
            }
        }
    }
}
