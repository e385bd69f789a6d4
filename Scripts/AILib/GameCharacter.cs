using System.ComponentModel;

namespace AILib
{
    /// <summary>
    /// A character of a suggested game, as the player confirmed it.
    /// </summary>
    public class GameCharacter
    {
        [Description("The character's proper given name, fitting the genre.")]
        public string Name;

        [Description("A few words describing the character. Use emojis but never alphabet/letter emojis.")]
        public string ShortDescription;

        [Description("True for the one character the player plays.")]
        public bool IsPlayer;

        [Description("True when the inspiration holds a picture of this character.")]
        public bool HasPicture;

        /// <summary>The character's id in the generated cast (lowercase, underscores), once known.</summary>
        [ExcludeFromSerialization]
        public string NameID;
    }
}
