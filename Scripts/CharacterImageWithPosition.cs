using PelnoRo;

/// <summary>
/// An inspiration picture of a character, with which person in it is meant when it shows several.
/// </summary>
public struct CharacterImageWithPosition
{
    public ImageData Image;
    public string CharacterName;
    /// <summary>How to pick the person out of the picture (position, clothing…).</summary>
    public string Description;
    public bool IsMultiPerson;
}
