public enum AudioSourceType
{
    /// <summary>
    /// Master is one of the channel values, listed last.
    /// </summary>
    Voice = 0,
    ThemeSong = 1,
    BackgroundMusic = 2,
    SoundEffect = 3,
    Master = 4
}
