/// <summary>
/// Two approach modes, Navigation and Adjacent, with implicit values 0 and 1.
/// </summary>
public enum ApproachMode
{
    Navigation,
    Adjacent
}
