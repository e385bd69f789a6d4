using LanriNia;

/// <summary>
/// A verb aimed at a character (talk to, give to).
/// </summary>
public interface ICharacterTargetVerb
{
    PelnoRoCharacterRef Character { get; set; }
}
