namespace AILib
{
    /// <summary>
    /// What an inspiration entry describes.
    /// </summary>
    public enum InspirationCategory
    {
        Character,
        Location,
        Relationship,
        Goal,
        /// <summary>A summary of the whole game idea.</summary>
        Overview
    }
}
