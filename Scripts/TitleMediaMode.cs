/// <summary>How the title screen shows a game's cover.</summary>
public enum TitleMediaMode
{
    Video,
    StaticImage,
    CardOnly,
    None,
}
