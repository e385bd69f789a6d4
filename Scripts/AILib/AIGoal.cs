/*
 * Holds the player's main objective as a short display title plus a brief description, each
 * carrying length guidance.
 */
using System.ComponentModel;

namespace AILib;

[Description("Defines the players main objective for the game.")]
public class AIGoal
{
    [Description("The goal title, which should be just a short phrase, short and exciting, which will be displayed to the player.")]
    public string Title;

    [Description("A brief description of the goal. Should be under 20 words.")]
    public string Description;
}
