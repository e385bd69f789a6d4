/// <summary>
/// How long a generated game should play.
/// </summary>
public enum GameLength
{
    Short,
    Medium,
    Long
}
