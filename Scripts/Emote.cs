/*
 * Emotes begin with six basic moods (values 0 to 5), then entrance and greeting emotes. Each of
 * the entrance and greeting emotes carries a Description attribute from System.ComponentModel, and
 * that text can be read back at runtime.
 */
using System.ComponentModel;

public enum Emote
{
    /// <summary>
    /// Neutral is 0, so it is the value of any Emote that was never set.
    /// </summary>
    Neutral,
    Happy,
    Sad,
    Angry,
    Fear,
    Surprise,

    /// <summary>
    /// Setting this to 6 continues straight on from Surprise (5), so the later members count up
    /// from 7. For example, BackflipEntrance is 7 and BraggingEntrance is 14.
    /// </summary>
    [Description("A friendly wave hello. The default entrance for most characters.")]
    WaveHello = 6,

    [Description("An acrobatic backflip entrance. For athletic, agile, or showy characters.")]
    BackflipEntrance,

    [Description("An over-the-top enthusiastic entrance with big energy. For very excited, extroverted, or hyperactive characters.")]
    EnthusiasticEntrance,

    [Description("A muscle-flexing entrance showing off strength. For strong, athletic, or vain characters who like to display their physique.")]
    Flex,

    [Description("A smooth, casual, confident entrance. For cool, laid-back, or suave characters.")]
    CoolEntrance,

    [Description("A silly, clumsy entrance. For comedic, goofy, or clumsy characters.")]
    GoofyEntrance,

    [Description("A cheerful, happy wave. For friendly, warm, or joyful characters.")]
    HappyWave,

    [Description("An intimidating, powerful entrance. For monsters, villains, powerful beings, or imposing characters.")]
    PowerEntrance,

    [Description("A smug, bragging entrance with a self-important attitude. For spoiled, vain, or diva-like characters.")]
    BraggingEntrance,
}
