/*
 * Lists the animations a character can play while interacting with an object. StringEnumConverter
 * makes JSON carry the member names, such as "PushButton", instead of numbers, and each
 * Description attribute explains its value.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// Animation a character plays while working at or with an object. The lower-cased name is the
/// animation clip's variant name.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum InteractAnimation
{
    /// <summary>
    /// Undefined is the first member and so the zero value, which is the default of any unset field
    /// of this type.
    /// </summary>
    [Description("No specific animation; one is chosen from the object's height.")]
    Undefined,
    [Description("Working on, using, examining or cleaning the object with the hands. The default.")]
    InspectItem,
    [Description("Surveying the room, not focused on any particular object.")]
    NeutralLookingAround,
    [Description("Contemplating something the character cannot or should not touch.")]
    ThinkingStanding,
    [Description("Typing on a keyboard or keypad.")]
    Type,
    [Description("Holding something up to show it.")]
    Presenting,
    [Description("Pressing a button or switch.")]
    PushButton,
    [Description("Hiding something away.")]
    Hide,
    [Description("Finding something and reacting to it.")]
    Discovering,
    [Description("Pointing at something.")]
    Point,
    [Description("Waving at someone.")]
    Wave,
    [Description("Singing, for example into a microphone.")]
    Sing,
    [Description("Boxing, punching a bag.")]
    Box,
    [Description("Digging.")]
    Dig
}
