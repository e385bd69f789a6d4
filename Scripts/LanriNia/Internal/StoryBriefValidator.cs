/*
 * Checks model-generated story data against fixed rules and returns the first failing rule as a
 * message, or null when every check passes. The overview needs at least two characters with
 * exactly one player, no role-label names, every cast character listed, and no cast object among
 * the characters. Beats need enough player actions, a bounded total, a branching step, two
 * endings, and names and descriptions. Both paths scan ID fields by reflection for references to
 * rooms other than the single room. A role-label name is first repaired by a model call that edits
 * the overview in place.
 */
using AILib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanriNia.Internal
{
    internal static class StoryBriefValidator
    {
        /// <summary>
        /// Matches a room qualifier, then an underscore or whitespace, then room or rooms, anywhere
        /// in the text and in any case. Example: "key_in_Hidden_Room" matches on "Hidden_Room",
        /// while "backroom" does not because nothing separates the two words.
        /// </summary>
        private static readonly Regex MultiRoomIdPattern = new Regex(
            @"(secret|hidden|adjacent|next|another|other|second|back|side|separate|additional)[_\s]rooms?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Compared case-insensitively, so "Hero" and "HERO" are both rejected.
        /// </summary>
        private static readonly HashSet<string> ForbiddenCharacterNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "player", "protagonist", "hero", "heroine", "main_character", "the_player", "adventurer"
        };

        // Returns null on valid, error message string on invalid
        public static async Task<string?> ValidateStoryOverview(AIStoryOverview x, GamePrompt prompt, List<string> castCharacterNames)
        {
            // Quick checks first
            if (x.Characters.Count < 2) return "There should be at least 2 characters in the story, and one of them should be the player.";
            // Both zero players and two or more players fail here.
            if (x.Characters.Count(c => c.IsPlayer) != 1) return "There should be exactly one player character in the story.";

            // Check for literal role names used as character names
            var badName = x.Characters.FirstOrDefault(c => ForbiddenCharacterNames.Contains(c.Name?.ToLowerInvariant()));
            // Only the first character with a role-label name is checked and repaired in this
            // call.
            if (badName != null)
            {
                var genre = prompt.GameFictionGenre.DisplayName();
                var fixPrompt = $"The character '{badName.Name}' needs a proper given name, not a role label. " +
                    $"The story genre is {genre}. Invent a fitting character name. Return just the name. " +
                    $"If this can't be reasonably fixed, respond with exactly 'REGEN' to trigger a full regeneration.";
                var newName = await LLMDefault.Instance.Get<string>(fixPrompt, "Fix Character Name");
                // The replacement must be non-empty and not itself a role label; a 'REGEN' reply
                // fails this test and triggers regeneration.
                if (newName.IsSet() && !ForbiddenCharacterNames.Contains(newName.ToLowerInvariant())
                    && !string.Equals(newName.Trim(), "REGEN", StringComparison.OrdinalIgnoreCase))
                {
                    AIDebugLogger.Log($"<color=cyan>[StoryBriefValidator] Micro-fixed character name: '{badName.Name}' -> '{newName}'</color>");
                    // The overview is changed in place, and validation continues with the later
                    // checks instead of failing.
                    badName.Name = newName;
                }
                else
                {
                    return $"Character '{badName.Name}' needs a proper given name, not a role label. Give them a real name fitting the genre.";
                }
            }

            // Check cast character coverage
            var coverageError = ValidateCastCharacterCoverage(x, castCharacterNames);
            // Checks run in order and the first error is returned, so coverage problems are
            // reported before room ID problems.
            if (coverageError != null) return coverageError;

            // Check for multi-room id's
            var r = HasMultiRoomId(x);
            if (r != null) return r;

            return null; // Valid
        }

        /// <summary>
        /// Returns null when no cast names are given. Names are compared case-insensitively, and a
        /// cast object listed as a character is reported before any missing characters.
        /// </summary>
        private static string? ValidateCastCharacterCoverage(AIStoryOverview x, List<string> castCharacterNames)
        {
            if (castCharacterNames == null || castCharacterNames.Count == 0)
                return null;

            var overviewCharNames = new HashSet<string>(
                x.Characters?.Select(c => c.Name).Where(n => n.IsSet()) ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            // Reject object cast items placed into characters list
            var castNonCharNames = AIGameDefinition.CurrentGame?
                .AllElements.Where(e => !e.IsCharacter).Select(e => e.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Without a current game there is no object list, so this check is skipped.
            if (castNonCharNames != null)
            {
                var nonCharInCharList = x.Characters?.FirstOrDefault(c => castNonCharNames.Contains(c.Name));
                if (nonCharInCharList != null)
                    return $"'{nonCharInCharList.Name}' is an object/item from the cast, not a character. Move it out of the Characters list. Only characters (living beings) belong in Characters.";
            }

            // Keeps only the cast names that are absent from the characters list. Extra overview
            // characters that are not in the cast are allowed.
            var missingFromCast = castCharacterNames.Where(name => !overviewCharNames.Contains(name)).ToList();
            if (missingFromCast.Count == 0) return null;

            var objDesc = x.ImportantObjectsAndItems?.ToLowerInvariant() ?? "";
            // Underscores in cast names become spaces before the lower-cased objects text is
            // searched. Example: a missing "old_guard" is found if the text contains "old guard",
            // which produces the more specific message below.
            var mentionedInObjects = missingFromCast.Where(name => objDesc.Contains(name.Replace('_', ' '))).ToList();
            if (mentionedInObjects.Any())
                return $"Characters {mentionedInObjects.CommaList()} were described in ImportantObjectsAndItems instead of in the Characters list. " +
                       "Characters (including monsters, creatures, enemies) must each have their own entry in the Characters array.";

            return $"Missing cast characters from the Characters list: {missingFromCast.CommaList()}. " +
                   "Every character from the cast must have an entry in Characters -- including non-speaking characters like monsters or enemies.";
        }

        // Returns null if valid, error string if invalid
        public static Task<string?> ValidateStoryBeats(List<StoryBeat>? result, int minActions, int hardMaxBeats)
        {
            // Each check returns at once, so only the first failure is reported. The Task wraps a
            // result that is already finished.
            if (result == null) return Task.FromResult<string?>("No beats generated");

            var playerActions = result.Where(b => b.Type == BeatType.PlayerAction).ToList();
            if (playerActions.Count < minActions)
                return Task.FromResult<string?>($"Must have at least {minActions} PlayerAction beats, got {playerActions.Count}");

            // Example: with minActions 4 and hardMaxBeats 12, three player actions fail the check
            // above even if the total is fine, and thirteen beats fail here.
            if (result.Count > hardMaxBeats)
                return Task.FromResult<string?>($"Must have no more than {hardMaxBeats} total beats");

            // Branching and ending flags are counted only on PlayerAction beats.
            var branchingSteps = playerActions.Count(b => b.IsBranchingStep);
            if (branchingSteps < 1)
                return Task.FromResult<string?>("At least 1 PlayerAction beat should be marked as a branching step.");

            var endingSteps = playerActions.Count(b => b.IsEndingStep);
            if (endingSteps < 2)
                return Task.FromResult<string?>($"At least 2 PlayerAction beats should be ending steps (one per ending), got {endingSteps}.");

            // Runs after the count checks, so a beat without a name is reported only once the
            // counts pass.
            foreach (var beat in result)
            {
                if (!beat.Name.IsSet()) return Task.FromResult<string?>("Every beat must have a Name");
                if (!beat.Description.IsSet()) return Task.FromResult<string?>($"Beat '{beat.Name}' must have a Description");

                // Check for multi-room ids
                var r = HasMultiRoomId(beat);
                if (r != null) return Task.FromResult<string?>(r);
            }

            return Task.FromResult<string?>(null);
        }

        // Rejects object ids that reference secret/hidden/adjacent/extra rooms.
        // The game takes place in a single room and rooms cannot be added.
        static string? HasMultiRoomId(object? obj)
        {
            // Returns the first matching message in field order, searching depth-first. A null
            // input, or an object with no matching ID, gives null.
            if (obj == null) return null;
            // Only public instance fields are inspected; properties are not.
            var fields = obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                // A collection field not marked as an ID is walked, and each element is checked
                // recursively. string is excluded because it is itself IEnumerable. Plain fields
                // without the attribute, including nested objects, are not searched.
                if (field.IsDefined(typeof(TreatAsIDAttribute), true) == false &&
                    typeof(IEnumerable).IsAssignableFrom(field.FieldType) &&
                    field.FieldType != typeof(string))
                {
                    if (field.GetValue(obj) is IEnumerable ienum)
                        foreach (var v in ienum)
                        {
                            var r = HasMultiRoomId(v);
                            if (r != null) return r;
                        }
                    // Collection fields are fully handled above, so they never reach the ID checks
                    // below.
                    continue;
                }
                // [TreatAsID] string field: check directly for multi-room patterns
                if (field.IsDefined(typeof(TreatAsIDAttribute), true))
                {
                    if (field.FieldType == typeof(string))
                    {
                        var val = field.GetValue(obj) as string;
                        // Null or empty IDs are skipped.
                        if (!val.IsSet()) continue;
                        var m = MultiRoomIdPattern.Match(val);
                        if (m.Success) return $"The ID '{val}' references '{m.Value}', but The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to. Rewrite so everything happens in the single room.";
                    }
                    else
                    {
                        // Also check List<string> for [TreatAsID] fields
                        if (field.GetValue(obj) is List<string> id)
                            foreach (var val in id)
                            {
                                // Each entry of a List<string> ID field is checked like a single
                                // string ID. ID fields of any other type are not checked.
                                if (!val.IsSet()) continue;
                                var m = MultiRoomIdPattern.Match(val);
                                if (m.Success) return $"The ID '{val}' references '{m.Value}', but The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to. Rewrite so everything happens in the single room.";
                            }
                    }
                }
            }
            // No ID anywhere in the searched fields matched.
            return null;
        }
    }
}
