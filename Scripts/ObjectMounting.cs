/*
 * Lists what a room object is attached to, serialized to JSON by member name. Each [Description]
 * gives a readable explanation of its value.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// What an object is placed against in the room.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ObjectMounting
{
    /// <summary>
    /// None is the default value, 0, so an unset field reads as None.
    /// </summary>
    [Description("Not set.")]
    None,
    [Description("Stands on the floor, anywhere in the room.")]
    Floor,
    [Description("Stands on the floor in the middle of the room.")]
    FloorCentered,
    [Description("Stands on the floor with its back against a wall.")]
    AgainstWallAndTouchingFloor,
    [Description("Hangs on a wall.")]
    OnWall,
    [Description("Hangs from the ceiling.")]
    Ceiling,
    [Description("Lies on top of another object (a table, a shelf).")]
    OnSurface,
    [Description("Stands upright on top of another object.")]
    OnSurfaceUpright,
    [Description("Is kept inside another object (a drawer, a chest) and not visible until found.")]
    InsideOf
}
