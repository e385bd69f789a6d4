using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;

/// <summary>
/// Placement rules per object type.
/// </summary>
public static class ObjectTypeExtensions
{
    /// <summary>Whether a description is for generating the object's image or for checking a generated mesh.</summary>
    public enum GenOrCheck
    {
        Generate,
        Check
    }

    public static bool IsWallMounted(this ObjectType type) => type is ObjectType.WallPainting or ObjectType.WallDecoration
        or ObjectType.WallLightFixture or ObjectType.Window or ObjectType.Door or ObjectType.Doorway;

    /// <summary>Cut into the wall rather than hung on it.</summary>
    public static bool IsWallEmbedded(this ObjectType type) => type is ObjectType.Window or ObjectType.Door or ObjectType.Doorway;

    public static bool IsCeilingMounted(this ObjectType type) => type == ObjectType.CeilingLight;

    public static bool IsLight(this ObjectType type) => type is ObjectType.WallLightFixture or ObjectType.CeilingLight or ObjectType.TallTorch;

    public static bool IsTable(this ObjectType type) => type is ObjectType.Table or ObjectType.Desk or ObjectType.DiningTableSet
        or ObjectType.Counter or ObjectType.BarCounter or ObjectType.Nightstand;

    public static bool IsSmallSeating(this ObjectType type) => type is ObjectType.Chair or ObjectType.Stool or ObjectType.BarStool;

    /// <summary>Chairs, stools and sofas: things a character sits on.</summary>
    public static bool IsSeating(this ObjectType type) => type.IsSmallSeating() || type == ObjectType.Seating;

    /// <summary>Flat pieces characters walk over; they get no colliders and only keep clear of each other.</summary>
    public static bool CanWalkOn(this ObjectType type) => type is ObjectType.Rug or ObjectType.Navigation;

    /// <summary>Tall narrow pieces that are tried in the room's corners after the main pass.</summary>
    public static bool IsCornerPlacement(this ObjectType type) => type is ObjectType.TallTorch or ObjectType.Statue
        or ObjectType.Sculpture or ObjectType.Column;

    /// <summary>Order in which surfaces take tabletop objects: 1 for tables and counters, 2 for the tops of storage
    /// furniture, -1 for anything that is not a tabletop surface.</summary>
    public static int TableTopPriority(this ObjectType type) => type switch
    {
        _ when type.IsTable() => 1,
        ObjectType.Cabinet or ObjectType.Dresser or ObjectType.Shelf or ObjectType.Bookcase => 2,
        _ => -1
    };

    /// <summary>Floor-standing decoration that can fill the middle of the room.</summary>
    public static bool IsFloorDecoration(this ObjectType type) => type is ObjectType.Statue or ObjectType.Sculpture
        or ObjectType.Vase or ObjectType.TallTorch or ObjectType.Column;

    /// <summary>Tall floor furniture that stands against a bare wall to fill it.</summary>
    public static bool IsWallFillable(this ObjectType type) => type is ObjectType.Cabinet or ObjectType.Dresser
        or ObjectType.Bookcase or ObjectType.Shelf;

    public static bool IsFixture(this ObjectType type) => type == ObjectType.Fixture;

    /// <summary>0 for big furniture placed first, 1 for other floor objects, 2 for wall and ceiling objects, 3 for small objects placed last.</summary>
    public static int PlacementPriority(this ObjectType type) => type switch
    {
        ObjectType.Bed or ObjectType.Table or ObjectType.Desk or ObjectType.DiningTableSet or ObjectType.Counter
            or ObjectType.BarCounter or ObjectType.Cabinet or ObjectType.Dresser or ObjectType.Bookcase
            or ObjectType.Seating or ObjectType.Pillar => 0,
        _ when type.IsWallMounted() || type.IsCeilingMounted() => 2,
        ObjectType.Static or ObjectType.Books or ObjectType.Trophy or ObjectType.Vase or ObjectType.ItemSet or ObjectType.Unknown => 3,
        _ => 1
    };

    /// <summary>How many of this type a room may hold at most.</summary>
    public static int MaxTotalInRoom(this ObjectType type) => type switch
    {
        ObjectType.Chair or ObjectType.Stool or ObjectType.BarStool => 12,
        ObjectType.Pillar or ObjectType.Column => 8,
        ObjectType.WallLightFixture or ObjectType.Window => 6,
        ObjectType.Door or ObjectType.Bed or ObjectType.DiningTableSet or ObjectType.BarCounter or ObjectType.CeilingLight => 2,
        _ => 4
    };

    /// <summary>Small enough to stand or lie on a table.</summary>
    public static bool CanBeOnTable(this ObjectType type) => type is ObjectType.Static or ObjectType.Books or ObjectType.Vase
        or ObjectType.Trophy or ObjectType.ItemSet or ObjectType.Unknown or ObjectType.CompoundObject;

    /// <summary>Structural objects (doors, windows, pillars, lights) are set dressing, not story objects.</summary>
    public static bool CanBePartOfStory(this ObjectType type) => !(type.IsWallEmbedded() || type.IsLight()
        || type is ObjectType.Pillar or ObjectType.Column or ObjectType.Navigation or ObjectType.Portal);

    /// <summary>Types a room naturally has several identical copies of.</summary>
    public static bool AlwaysAllowDuplicates(this ObjectType type) => type.IsSmallSeating() || type.IsLight()
        || type is ObjectType.Pillar or ObjectType.Column or ObjectType.Window or ObjectType.Books;

    /// <summary>Camera elevation in degrees for the object cleaner's renders: level for wall objects, from above otherwise.</summary>
    public static float GetCleanerRenderAngleElevation(this ObjectType type) => type.IsWallMounted() ? 0f : type.IsCeilingMounted() ? -20f : 20f;

    /// <summary>"WallPainting" becomes "wall painting".</summary>
    public static string ToStringNoCamel(this ObjectType type) =>
        Regex.Replace(type.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();

    /// <summary>How the object must face in its image (or generated mesh) so it is placed the right way round.</summary>
    public static string GetNormalDescription(this ObjectType type, ObjectMounting mounting, GenOrCheck mode)
    {
        string subject = mode == GenOrCheck.Generate ? "The image shows" : "The model shows";
        if (type.IsWallMounted() || mounting.IsWallMounted())
            return $"- {subject} the {type.ToStringNoCamel()} straight from the front, flat against an invisible wall behind it.\n";
        if (type.IsCeilingMounted() || mounting == ObjectMounting.Ceiling)
            return $"- {subject} the {type.ToStringNoCamel()} from slightly below, hanging from its top.\n";
        return $"- {subject} the whole {type.ToStringNoCamel()} from the front and slightly above, standing upright on its base.\n";
    }

    /// <summary>What the type is, from its [Description], as a prompt line: "- wall painting: A painting hanging on a wall.".</summary>
    public static string GetPromptDescription(this ObjectType type)
    {
        var description = typeof(ObjectType).GetField(type.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description;
        return $"- {type.ToStringNoCamel()}: {description ?? type.ToStringNoCamel()}\n";
    }
}
