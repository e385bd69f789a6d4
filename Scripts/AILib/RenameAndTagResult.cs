namespace AILib
{
    /// <summary>
    /// Outcome of renaming an inspiration entry and tagging it with a character name.
    /// </summary>
    public enum RenameAndTagResult
    {
        Success,
        NotFound,
        NameCollision,
        CollidesWithOtherCharacter,
        InvalidInput
    }
}
