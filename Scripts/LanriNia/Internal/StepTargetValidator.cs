using System;
using System.Collections.Generic;
using System.Linq;
using AILib;

namespace LanriNia.Internal
{
    /// <summary>
    /// Deterministic checks for nonsensical step targets: TalkTo targeting the player, or room IDs
    /// used where a specific object or character is required. Also marks step-targeted objects as
    /// unique in the room and checks the ordering of DestroyObject events.
    /// </summary>
    internal static class StepTargetValidator
    {
        /// <summary>
        /// Order matters. The two reject passes only log. Uniqueness marking changes the visuals.
        /// The ordering check runs last over the final step data.
        /// </summary>
        public static void Validate(AIGameDefinition game)
        {
            RejectStepsTargetingPlayer(game);
            RejectStepsTargetingRoom(game);
            EnsureTargetedObjectsAreUnique(game);
            ValidateDestroyedObjectOrdering(game);
        }

        /// <summary>
        /// A target refers to the room when it matches the prompt's room name (after id-normalization)
        /// and does NOT match a known entity id. Known entities win over the room check so objects that
        /// share the room's name (e.g. a chair in a bedroom) are still accepted.
        /// </summary>
        public static bool IsRoomTarget(string target, string roomName, ICollection<string> knownEntityIds = null)
        {
            // Entity ids are checked raw, before normalization. The shown caller builds a
            // case-insensitive set, so an exact entity name wins over any fuzzy room match.
            if (knownEntityIds != null && knownEntityIds.Contains(target)) return false;

            string roomId = NormalizeToId(roomName);

            // Both sides are normalized first, so "Living Room" and "living-room" both become
            // "living_room".
            return IsRoomName(NormalizeToId(target), roomId);
        }

        /// <summary>
        /// A target matches a room name when it equals it, equals it after stripping a leading
        /// article, or when either article-stripped form (of at least 4 characters) is contained
        /// in the other.
        /// </summary>
        private static bool IsRoomName(string targetId, string roomId)
        {
            if (string.Equals(targetId, roomId, StringComparison.OrdinalIgnoreCase))
                return true;

            // Only one leading article is removed, and the article must be lowercase.
            // NormalizeToId lowercases its input first, so this holds for the ids compared here.
            string targetStripped = StripArticle(targetId);
            string roomStripped = StripArticle(roomId);
            if (string.Equals(targetStripped, roomStripped, StringComparison.OrdinalIgnoreCase))
                return true;

            // Containment in either direction.
            if (roomStripped.Length >= 4 && targetStripped.Contains(roomStripped, StringComparison.OrdinalIgnoreCase))
                return true;
            // The 4-character minimum stops short ids such as "bed" or "tv" from matching any room
            // name that happens to contain them.
            if (targetStripped.Length >= 4 && roomStripped.Contains(targetStripped, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        private static string StripArticle(string id)
        {
            if (id.StartsWith("a_")) return id.Substring(2);
            if (id.StartsWith("an_")) return id.Substring(3);
            if (id.StartsWith("the_")) return id.Substring(4);
            return id;
        }

        /// <summary>
        /// Keeps letters and digits in lowercase and maps spaces, '-' and '_' to '_'. All other
        /// characters are dropped, so "Kid's Room" becomes "kids_room". Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string NormalizeToId(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            var sb = new System.Text.StringBuilder(input.Length);
            foreach (char c in input)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
                else if (char.IsWhiteSpace(c) || c == '-' || c == '_')
                    sb.Append('_');
            }
            return sb.ToString();
        }

        private static void RejectStepsTargetingPlayer(AIGameDefinition game)
        {
            var steps = game.Steps;
            string playerName = game.PlayerName;
            // Without a player name there is nothing to compare against. The check only logs
            // errors and never changes the steps.
            if (steps == null || !playerName.IsSet()) return;

            foreach (var step in steps.Where(s => s.Verb is TalkToVerb))
            {
                string character = ((TalkToVerb)step.Verb).GetCharacter();
                if (character.IsSet() && string.Equals(character, playerName, StringComparison.OrdinalIgnoreCase))
                    FixupLog.LogError(
                        $"Step '{step.Name}' has the player talking to themselves - TalkTo should target other characters");
            }
        }

        /// <summary>
        /// A step must not target the room itself — the target string equals or substring-matches
        /// the room name compared case-insensitively, unless the target string is a known entity id.
        /// </summary>
        private static void RejectStepsTargetingRoom(AIGameDefinition game)
        {
            // Needs a room name from the prompt; games without one skip the check entirely.
            var steps = game.Steps;
            string roomName = game.Prompt?.Room;
            if (steps == null || !roomName.IsSet()) return;

            // Element names are collected case-insensitively so a target such as "Bedroom Lamp" is
            // accepted whenever an element with that name exists.
            HashSet<string> knownIds = new HashSet<string>(
                game.AllElements.Select(e => e.Name),
                StringComparer.OrdinalIgnoreCase);

            foreach (var step in steps)
            {
                string target = (step.Verb as ITargetedVerb)?.Target;
                if (!target.IsSet()) continue;

                if (IsRoomTarget(target, roomName, knownIds))
                    FixupLog.LogError(
                        $"Step '{step.Name}' targets the room itself ('{target}') - verb targets must be specific objects or characters");
            }
        }

        /// <summary>
        /// A step that targets an object via ITargetedVerb must see that object alone in the
        /// room so the player clicks and acts on the right item. Any non-character target with a
        /// non-empty target string gets its element's <see cref="AIVisualObject.UniqueInRoom"/>
        /// set, unless the object type always allows duplicates.
        /// </summary>
        private static void EnsureTargetedObjectsAreUnique(AIGameDefinition game)
        {
            // Sets UniqueInRoom, which changes generation output. Character targets are skipped,
            // and so are object types that always allow duplicates.
            var steps = game.Steps;
            if (steps == null || steps.Count == 0) return;

            var targeted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var step in steps)
            {
                string target = (step.Verb as ITargetedVerb)?.Target;
                if (!target.IsSet()) continue;
                // Unknown targets are collected too; they are filtered out below when no object
                // visual is found.
                if (game.GetElement(target)?.Visual is AIVisualCharacter) continue;
                targeted.Add(target);
            }

            if (targeted.Count == 0) return;

            foreach (string id in targeted)
            {
                if (!(game.GetElement(id)?.Visual is AIVisualObject visual)) continue;
                // Objects already marked unique are skipped so the fix-up log only records real
                // changes.
                if (visual.UniqueInRoom || visual.ObjectType.AlwaysAllowDuplicates()) continue;
                visual.UniqueInRoom = true;
                FixupLog.Log($"Object '{id}' is targeted by a step - marked as UniqueInRoom");
            }
        }

        /// <summary>
        /// An object destroyed by a DestroyObject event (step-level or branch event) must not be
        /// referenced by any OTHER step that can run on the same playthrough path, unless the
        /// destroying step requires that step. Violations are logged as errors.
        /// </summary>
        private static void ValidateDestroyedObjectOrdering(AIGameDefinition game)
        {
            var steps = game.Steps;
            if (steps == null || steps.Count == 0) return;

            // ToDictionary throws on duplicate step names, compared case-insensitively, so step
            // names must be unique.
            Dictionary<string, AIStep> byName = steps.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<string>> branchGroups = AIStepUtils.BuildBranchGroups(steps);
            // Step-name sets, one per root-to-leaf branch path of the playthrough tree. Two steps
            // can run on the same playthrough exactly when some path contains both.
            List<HashSet<string>> branchPaths = AIStepUtils.EnumerateAllBranchPaths(steps);
            // The reachability cache is shared by every IsTransitiveRequirement call in this pass.
            Dictionary<(string From, string To), bool> reachCache =
                new Dictionary<(string From, string To), bool>();

            // Destroy directives: one per (step, destroyed object) per event.
            List<(string StepName, string Target)> destroys = new List<(string, string)>();
            foreach (AIStep step in steps)
            {
                // Covers step-level and branch-option events alike. A step that destroys the same
                // target in two events adds two entries and can log the same error twice.
                foreach (AIGameEvent evt in step.AllStepEvents())
                {
                    if (evt.EventType == AIGameEventType.DestroyObject && evt.Target.IsSet())
                        destroys.Add((step.Name, evt.Target));
                }
            }

            foreach (var d in destroys)
            {
                string destroyStep = d.StepName;
                string target = d.Target;

                foreach (AIStep other in steps)
                {
                    // A step may reference the object it destroys itself; only other steps count.
                    if (string.Equals(other.Name, destroyStep, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Direct story references only. DestroyObject events are excluded so a second
                    // destroy directive on the same target does not trigger itself.
                    foreach (string reference in StoryReferencesExcludingDestroyEvents(other))
                    {
                        if (!string.Equals(reference, target, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Three exemptions are checked before an error is logged. The steps sit on
                        // exclusive branches, or no playthrough path holds both, or the destroy
                        // step transitively requires the other step, which makes the other step
                        // run first.
                        if (AIStepUtils.AreOnExclusiveBranchPaths(other.Name, destroyStep, branchGroups))
                            continue;
                        // The two steps must be able to run on the same playthrough; if no root-to-leaf
                        // path contains both, the destroy cannot possibly run before this reference.
                        if (!StepsShareAPlaythroughPath(branchPaths, other.Name, destroyStep))
                            continue;
                        if (AIStepUtils.IsTransitiveRequirement(destroyStep, other.Name, byName, reachCache))
                            continue;

                        FixupLog.LogError($"DestroyObject ordering: step '{other.Name}' references '{target}' " +
                            $"destroyed in '{destroyStep}' on a path where both can run, but '{destroyStep}' does not " +
                            $"require '{other.Name}' (destroy may run first). Add RequiresSteps on the destroy " +
                            $"step, move the destroy, or split across exclusive branches.");
                    }
                }
            }
        }

        /// <summary>
        /// True when some root-to-leaf playthrough path visits both named steps. Comparison is
        /// ordinal-case-insensitive, matching the rest of the step plumbing.
        /// </summary>
        private static bool StepsShareAPlaythroughPath(
            List<HashSet<string>> branchPaths, string stepA, string stepB)
        {
            // Runs in O(paths × path length) per call with no caching. A path can return early
            // once both names have been seen.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            foreach (HashSet<string> path in branchPaths)
            {
                bool hasA = false;
                bool hasB = false;
                foreach (string s in path)
                {
                    if (comparer.Equals(s, stepA)) hasA = true;
                    if (comparer.Equals(s, stepB)) hasB = true;
                    if (hasA && hasB) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Direct mentions of other game objects anywhere in the step: inventory in/out, verb
        /// Character/ObjectsRequired items, or any Condition/Result of any event (step level or
        /// branch option). DestroyObject events are excluded because a destroy blocks later uses
        /// of the item — counting them would make the destroy invalidate itself.
        /// </summary>
        private static IEnumerable<string> StoryReferencesExcludingDestroyEvents(AIStep step)
        {
            // Yields raw values, which may repeat or be empty. The caller compares them
            // case-insensitively against one target, so duplicates only risk repeated log lines.
            if (step.ReceiveItems != null)
            {
                foreach (string item in step.ReceiveItems)
                    yield return item;
            }

            if (step.ConsumeItems != null)
            {
                foreach (string item in step.ConsumeItems)
                    yield return item;
            }

            if (step.Verb is ICharacterTargetVerb characterVerb && characterVerb.Character.IsSet())
                yield return characterVerb.Character;

            if (step.Verb != null)
            {
                foreach (string item in step.Verb.AllItemsReferenced)
                    yield return item;
            }

            if (step.Events != null)
            {
                foreach (AIGameEvent evt in step.Events)
                {
                    if (evt.EventType == AIGameEventType.DestroyObject) continue;
                    foreach (string id in evt.EnumerateReferencedEntityIds())
                        yield return id;
                }
            }

            if (step.Branches?.Options != null)
            {
                foreach (var option in step.Branches.Options)
                {
                    if (option.Events == null) continue;
                    foreach (AIGameEvent evt in option.Events)
                    {
                        if (evt.EventType == AIGameEventType.DestroyObject) continue;
                        foreach (string id in evt.EnumerateReferencedEntityIds())
                            yield return id;
                    }
                }
            }
        }
    }
}
