// Generic AI companion-character state, animation, and expression types.
// These describe what a character is doing (social states), the cue it
// animates (celebrate, dance, clap, …) and the expression it shows
// (smile, frown, …).

public enum DraveVexAnimation
{
    /// <summary>
    /// Numeric values are explicit; keep them fixed when adding cues so stored values keep their
    /// meaning.
    /// </summary>
    None = 0,
    Celebrate = 1,
    Chefskiss = 2,
    Comeon = 3,
    Dance = 4,
    Clap = 5,
    Laugh = 6,
    Stretch = 7,
    Turn = 8,
    Welcome = 9,
    React = 10,
    Sad = 11
}

public enum DraveVexExpression
{
    /// <summary>
    /// _R and _L pairs are separate values per side, not one value with a side flag.
    /// </summary>
    None = 0,
    WinK_R = 1,
    WinK_L = 2,
    EyebrowRaise_R = 3,
    EyebrowRaise_L = 4,
    EyebrowDown_R = 5,
    EyebrowDown_L = 6,
    EyebrowsAngry = 7,
    Surprised_1 = 8,
    Surprised_2 = 9,
    Surprised_Big = 10,
    Smile_1 = 11,
    Smile_2 = 12,
    Grin = 13,
    Angry_1 = 14,
    Angry_2 = 15,
    Annoyed = 16,
    Sad = 17
}

public enum DraveVexState
{
    Idle,
    Thinking,
    Listening,
    Talking,
    Waiting
}
