/// <summary>
/// Audio source categories with explicit integer values; Master is 4 even though it is declared
/// last.
/// </summary>
public enum AudioSourceType
{
    Voice = 0,
    ThemeSong = 1,
    BackgroundMusic = 2,
    SoundEffect = 3,
    MusicLoop = 5,
    OneShot = 6,
    PLAYER = 7,
    SpeechUI = 8,
    UI = 9,
    Master = 4
}
