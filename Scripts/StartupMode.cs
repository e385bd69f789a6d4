/// <summary>How the game starts: the control panel's load mode.</summary>
public enum StartupMode
{
    Create,
    PlayLast,
    GenerateLast,
    RandomPrompt,
    UIDev,
    Testing,
}
