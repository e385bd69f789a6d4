/*
 * Holds a story screenplay's player, NPC characters and objects, and checks that their names don't
 * conflict. Validate runs its checks in a fixed order and returns the message for the first one
 * that fails, or null if all pass. The last check runs only when a current game exists, and
 * compares the names here against that game's existing elements.
 */
#nullable enable
using AILib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace LanriNia
{
    public class AIStoryScreenplay : IValidated
    {
        [Description("The name of the main character who the player will play as.")]
        public AIStoryCharacterPlayer Player;

        /// <summary>
        /// Built anew each time it is enumerated: characters first, then objects, then the player
        /// last.
        /// </summary>
        public IEnumerable<AIStoryElementBase> AllStories =>
            Characters.OfType<AIStoryElementBase>().Concat(Objects).Append(Player);

        public string? Validate()
        {
            if (Player == null || !TextUtils.IsSet(Player.Name))
            {
                return "Player character is missing. Exactly one character must be defined as the Player.";
            }

            // The null-forgiving operator is safe here because the check above returned when the
            // name was unset.
            var playerName = Player.Name!;

            // Unset names are dropped, and the set ignores case, so "Bob" and "bob" count as the
            // same name.
            var characterNames = Characters
                .Select(x => x.Name)
                .Where(n => TextUtils.IsSet(n))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var objectNames = Objects
                .Select(x => x.Name)
                .Where(n => TextUtils.IsSet(n))
                .ToList();

            if (characterNames.Contains(playerName))
            {
                return $"Player '{playerName}' should not be included in the Characters list - the player is defined separately.";
            }

            // An entry in Objects that is already a known character: the writer forgot to move it.
            var mislabeledCharacters = objectNames
                .Where(n => characterNames.Contains(n))
                .ToList();
            if (mislabeledCharacters.Any())
            {
                return $"Objects list contains characters: {TextUtils.CommaList(mislabeledCharacters)}. Characters should only appear in the Characters list, not Objects.";
            }

            // This is List.Contains with the default string comparison, so only an exact-case
            // match is caught here.
            if (objectNames.Contains(playerName))
            {
                return $"Objects list contains player '{playerName}'. The player should not be included in the Objects list.";
            }

            // Also guard against naming collisions with the elements already defined in the current game.
            var game = AIGameDefinition.CurrentGame;
            if (game != null)
            {
                // The player joins these names, so an earlier game object whose name matches the
                // player is still handled by the exemption below.
                var knownCharacterNames = characterNames
                    .Append(playerName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var knownObjectNames = objectNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var previous in game.AllElements)
                {
                    if (previous.IsCharacter && knownObjectNames.Contains(previous.Name!))
                    {
                        return $"'{previous.Name}' is a character from the cast but was listed as an Object. Move it to the Characters list (or Player if it's the protagonist).";
                    }
                    // The exemption uses an exact-case comparison with the player name, while the
                    // set lookup before it ignores case.
                    if (!previous.IsCharacter && knownCharacterNames.Contains(previous.Name!)
                        && previous.Name != playerName)
                    {
                        return $"'{previous.Name}' is an object/item from the cast but was listed as a Character. Move it to the Objects list.";
                    }
                }
            }

            // Null means the screenplay passed every check.
            return null;
        }

        [Description("Describe each character from above in more detail. Do not include the player in this list.")]
        public List<AIStoryCharacterNPC> Characters = new List<AIStoryCharacterNPC>();

        [Description("Describe each object from above in more detail. Include both stationary objects and items (objects that can be picked up). Do not include characters!  Anything listed in the characters above should not be included.")]
        public List<AIStoryObject> Objects = new List<AIStoryObject>();
    }
}
