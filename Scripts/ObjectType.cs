/*
 * Names the physical kinds of room object, serialized to JSON as member names. Renaming a member
 * changes its JSON text; reordering members does not. ObjectTypeExtensions.GetPromptDescription
 * reads each [Description] by reflection to build a prompt line.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// The physical kind of a room object, which decides how and where it is placed.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ObjectType
{
    /// <summary>
    /// Unknown is the default value, 0. Placement treats it as a small object that can go on a
    /// table and is placed last.
    /// </summary>
    [Description("Anything that fits no other type.")]
    Unknown,
    [Description("A small object with no placement needs of its own (props, tools, ornaments).")]
    Static,
    [Description("A chair for one person.")]
    Chair,
    [Description("A low seat without a back.")]
    Stool,
    [Description("A tall stool for a bar counter.")]
    BarStool,
    [Description("A sofa, bench or other seating for several people.")]
    Seating,
    [Description("A table.")]
    Table,
    [Description("A desk to work at.")]
    Desk,
    [Description("A dining table with its chairs, as one object.")]
    DiningTableSet,
    [Description("A counter or worktop.")]
    Counter,
    [Description("A bar counter.")]
    BarCounter,
    [Description("A cabinet or cupboard.")]
    Cabinet,
    [Description("A chest of drawers.")]
    Dresser,
    [Description("A small bedside table.")]
    Nightstand,
    [Description("A shelf, freestanding or on a wall.")]
    Shelf,
    [Description("A tall bookcase.")]
    Bookcase,
    [Description("A bed.")]
    Bed,
    [Description("Books or a stack of books.")]
    Books,
    [Description("A vase or pot.")]
    Vase,
    [Description("A statue standing on the floor.")]
    Statue,
    [Description("A sculpture or other large floor-standing art.")]
    Sculpture,
    [Description("A trophy or award.")]
    Trophy,
    /// <summary>
    /// TallTorch counts as a light, a floor decoration and a corner piece in the placement rules.
    /// </summary>
    [Description("A tall standing torch or floor lamp.")]
    TallTorch,
    /// <summary>
    /// Pillars are placed in the first pass with big furniture, allow duplicates up to eight per
    /// room, and are never story objects.
    /// </summary>
    [Description("A pillar that holds up the ceiling; only in spaces that would have one.")]
    Pillar,
    [Description("A decorative column.")]
    Column,
    [Description("A painting hanging on a wall.")]
    WallPainting,
    [Description("Something else hanging on a wall: a mirror, clock, banner, curtain.")]
    WallDecoration,
    [Description("A lamp or sconce mounted on a wall.")]
    WallLightFixture,
    [Description("A light hanging from the ceiling, such as a chandelier.")]
    CeilingLight,
    /// <summary>
    /// Window, Door and Doorway are embedded in the wall and also count as wall-mounted.
    /// </summary>
    [Description("A window in a wall.")]
    Window,
    [Description("A door in a wall.")]
    Door,
    [Description("An opening in a wall without a door: an archway, a fireplace.")]
    Doorway,
    [Description("Plumbing and utility hardware: sinks, toilets, faucets, radiators.")]
    Fixture,
    [Description("Several different parts making up one object (a workbench with its tools).")]
    CompoundObject,
    [Description("A set of like items shown together (a row of bottles).")]
    ItemSet,
    /// <summary>
    /// Portal and Navigation are both excluded from story objects.
    /// </summary>
    [Description("Something a character can pass through into or out of the room.")]
    Portal,
    [Description("A marker used for walking paths; not a visible object.")]
    Navigation,
    /// <summary>
    /// Rug, like Navigation, counts as walkable, so it gets no collider.
    /// </summary>
    [Description("A rug, carpet or mat lying flat on the floor; characters walk over it.")]
    Rug
}
