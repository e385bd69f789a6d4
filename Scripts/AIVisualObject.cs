/*
 * Describes one placeable object for generation and placement, and repairs inconsistent field
 * combinations in Validate before the object is used. Validate runs an ordered chain of fixups
 * over mounting, type, count, floor contact and parent link. It logs each change to FixupLog and
 * always returns null. Later steps read values that earlier steps wrote, so their order matters.
 * Two write-only JSON properties map older key names onto ParentObject and mounting, and three
 * lists hold per-state descriptions, rendered image paths and mesh specifiers for alternate
 * states.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LanriNia;
using AILib;
using PelnoRo;
using Newtonsoft.Json;

/// <summary>
/// Visual properties for an object.
/// </summary>
public class AIVisualObject : AIVisualBase, IValidated
{
    /// <summary>
    /// Feeds ShouldBePlacedInRoom; while this is false the object is not placed, whatever its
    /// mounting.
    /// </summary>
    [ExcludeFromSerialization(SerializationType.AI | SerializationType.InternalPersistence)]
    public bool ImmediatelyAvailable;

    [Description("A detailed visual description of this object's appearance, including parts, features, materials, shapes, colors, patterns, everything visual about it! This will be used to generate the object's image and 3D model. For most objects, describe one individual item. However, for ObjectType 'ItemSet', describe the entire grouped arrangement (e.g., 'three tennis rackets standing in a wooden rack'). Seating (chairs, stools, sofas) should always be individual objects, never sets. Keep to 2-3 sentences.")]
    public string VisualDescription;

    [Description("The category of the object, like 'Chair' or 'Table'. Should not be plural.")]
    public string Category { get; set; }

    [Description("Width of the object in meters")]
    public float SizeX;
    [Description("Height of the object in meters")]
    public float SizeY;
    [Description("Depth of the object in meters")]
    public float SizeZ;

    [Description("The physical type that determines how this object is placed in the room. Choose by how the real-world object is mounted/positioned, not by what room it's in. Use Fixture types for plumbing and utility hardware (sinks, toilets, faucets), NOT Counter or Cabinet.")]
    public ObjectType ObjectType { get; set; }

    /// <summary>
    /// Groups SizeX, SizeY and SizeZ as one array for callers; JsonIgnore keeps it from being
    /// written alongside the separate fields.
    /// </summary>
    [JsonIgnore]
    public float[] Size
    {
        // Each read allocates a new array, so changing an element of the result does not resize
        // the object.
        get => [SizeX, SizeY, SizeZ];
        set
        {
            // A null array or one shorter than three leaves all sizes unchanged, and entries past
            // the third are ignored, e.g. [1, 2, 3, 4] sets X=1, Y=2, Z=3.
            if (value != null && value.Length >= 3)
            {
                SizeX = value[0];
                SizeY = value[1];
                SizeZ = value[2];
            }
        }
    }

    /// <summary>
    /// True only for objects flagged immediately available whose mounting is not InsideOf, so
    /// contained items are excluded even when available.
    /// </summary>
    public bool ShouldBePlacedInRoom => ImmediatelyAvailable && !ObjectMounting.IsInsideOf();

    [Description("Where is the object positioned against in the room?")]
    public ObjectMounting ObjectMounting;

    [Description("True if this wall-mounted object stands on the floor (columns, grandfather clocks, curtains, large cabinets, tall bookshelves). False if it hangs above the floor (paintings, small clocks, mirrors, wall lamps, shelves). Only relevant for wall-mounted objects.")]
    public bool ShouldTouchFloor;

    [Description("Parent object if on top of or inside another object (surface vs InsideOf mounting). Leave null if not needed.")]
    [AllowEmpty]
    public PelnoRoObjRef ParentObject;

    // Compat setters for models / saves still using the old JSON key names.
    [JsonProperty("OnTopOfObject")]
    [ExcludeFromSerialization(SerializationType.All)]
    private PelnoRoObjRef OnTopOfObjectCompat { set { if (ParentObject == null) ParentObject = value; } }
    /// <summary>
    /// Like the OnTopOfObject setter, this fills ParentObject only while it is still null, so the
    /// first reference read is kept.
    /// </summary>
    [JsonProperty("InsideOfObject")]
    [ExcludeFromSerialization(SerializationType.All)]
    private PelnoRoObjRef InsideOfObjectCompat
    {
        set
        {
            if (ParentObject == null) ParentObject = value;
            // ParentObject alone does not say whether the item is on top of or inside its parent;
            // mounting carries that, so this legacy key also switches mounting to InsideOf when
            // the reference is set.
            if (value.IsSet()) ObjectMounting = ObjectMounting.InsideOf;
        }
    }

    [Description("How many copies of this object appear visibly in the room. DEFAULT TO 1. Only set higher when repetition genuinely makes sense for THIS specific room — for example: a restaurant has many tables and chairs; a gallery may have several statues; a sun-room or church has multiple windows. Decorative items that naturally repeat (windows, wall lamps, plants, mirrors, wall art) can have moderate counts (2-6) when the room calls for it. Avoid duplicates of unique-feeling items (centerpieces, story-relevant objects, statement furniture).")]
    public int CountInRoom { get; set; }

    [Description("Does this object emit light, or have a light source on it?")]
    public bool HasLight;

    [Description("If the object emits light, set this. Otherwise leave it null.")]
    [AllowEmpty]
    [ExcludeFromSerialization(SerializationType.AI | SerializationType.InternalPersistence)]
    public LightData LightData;

    [Description("Is this object interesting enough that the player should be allowed to comment on it, even if it's not part of the story?  Set to true for unique and interesting items, a few in each room but not too many.")]
    public bool IsInteresting;

    [Description("Is this object small enough to be held in one or two hands? Examples: books, cups, phones, tools, weapons, food items, small decorations. Not handheld: furniture, large appliances, plants in heavy pots. If you need 3+ of the same handheld item, use ObjectType 'ItemSet' instead with CountInRoom=1.")]
    public bool IsHandheld;

    [Description("USUALLY FALSE. Only set to true for truly one-of-a-kind story items (e.g., 'the king's crown', 'the murder weapon'). Regular furniture, decorations, and common objects should be false - having multiple chairs, lamps, plants, books, etc. is normal and expected.")]
    public bool UniqueInRoom { get; set; }

    [Description("Is this a prominent centerpiece object that should be placed in the middle of the room? Examples: grand piano, fountain, statue, pool table, large sculpture. Most objects should be false. Centerpieces must have ObjectMounting=Floor (freestanding in the room center, not against a wall, not on a surface).")]
    public bool IsCenterpiece;

    [Description("The color of the object, like 'Red' or 'Blue'.")]
    public string Color;

    [Description("Material transparency for this object's mesh. Use Blend for see-through translucency (glass windows, bottles, water, ghostly things), Mask for hard-edged cutouts where parts are fully see-through and the rest is solid (foliage, leaves, chain-link fences, grates, lace), and Opaque for everything else. Default to Opaque — most objects are solid.")]
    public PelnoRo.MeshAlphaMode AlphaMode { get; set; }

    [Description("Optional animation for special object interactions. Leave null for most objects. Only set for objects with unique interactions like Sing for microphones, Dig for shovels, Box for punching bags.")]
    [AllowEmpty]
    public InteractAnimation? InteractAnimation;

    // Alternate state
    [JsonIgnore]
    [ExcludeFromSerialization(SerializationType.AI | SerializationType.InternalPersistence)]
    public bool IsInAlternateState;

    [ExcludeFromSerialization(SerializationType.AI | SerializationType.InternalPersistence)]
    // Descriptions of alternate appearances (e.g., "Light Switch OFF", "Light Switch ON")
    public List<string> AlternateStateDescriptions = new List<string>();

    // Generated image paths for alternate states
    [ExcludeFromSerialization(SerializationType.AI | SerializationType.InternalPersistence)]
    public List<string> AlternateStateRenderedImagePaths = new List<string>();
    [ExcludeFromSerialization(SerializationType.AI | SerializationType.InternalPersistence)]

    // Generated mesh specifiers for alternate states
    public List<string> AlternateStateMeshSpecifiers = new List<string>();

    /// <summary>
    /// Formats as the de-camel-cased ObjectType, a colon, then Name; DisplayCategory below uses the
    /// same type text without the name.
    /// </summary>
    public override string ToString() => $"{TextUtils.RemoveCamelCase(ObjectType.ToString())}: {Name}";

    /// <summary>
    /// The kind of object this is; subclasses may override.
    /// </summary>
    public virtual AIObjectType ObjectInRoomType => AIObjectType.Object;
    public override string DisplayCategory() => TextUtils.RemoveCamelCase(ObjectType.ToString());

    // Curtains/drapes often come with the wrong type or mounting; they are converted to WallDecoration with AgainstWallAndTouchingFloor.
    private static readonly string[] curtainCategories = { "windowdressing", "windowtreatment", "curtain", "curtains" };  // "drape" handled separately via the name check

    /// <summary>
    /// Null Category or Name is treated as empty text, so an object with neither is never
    /// curtain-like.
    /// </summary>
    private bool IsCurtainLike()
    {
        // Checked first, so a window or door whose name mentions curtains keeps its type.
        if (ObjectType == ObjectType.Window || ObjectType == ObjectType.Door) return false;
        // Lowercases and strips spaces and underscores before comparing, so 'Window Treatment' and
        // 'window_treatment' both match 'windowtreatment'.
        var c = (Category ?? "").ToLowerInvariant().Replace(" ", "").Replace("_", "");
        if (curtainCategories.Contains(c)) return true;
        var n = (Name ?? "").ToLowerInvariant();
        // 'curtain' and 'drapes' are substring tests, but 'drape' must end the name: 'Velvet
        // Drape' and 'Curtain Rod' match, while 'Drapery' does not.
        return n.Contains("curtain") || n.Contains("drapes") || n.EndsWith("drape");
    }

    /// <summary>
    /// Mutates this object in place and always returns null; every repair is recorded through
    /// FixupLog.Log. Steps run in a fixed order, and later ones read what earlier ones changed. For
    /// example, a handheld set converted to ItemSet has IsHandheld cleared, so it skips both the
    /// handheld cap and the move of small handheld items onto a surface.
    /// </summary>
    public string Validate()
    {
        // InsideOf with a set parent returns at once, so contained items keep their type, count
        // and floor flag untouched. Without a parent, the mounting falls back to OnSurfaceUpright
        // and the remaining checks then run.
        if (ObjectMounting.IsInsideOf())
        {
            if (!ParentObject.IsSet())
            {
                FixupLog.Log($"'{Name}': InsideOf mounting requires ParentObject, clearing to OnSurfaceUpright");
                ObjectMounting = ObjectMounting.OnSurfaceUpright;
            }
            else
            {
                // Inside-mounted items skip the rest of the mounting fixups.
                return null;
            }
        }
        // Fires when either the type is not wall-mounted or the mounting differs, and then resets
        // both. An already wall-mounted type other than WallDecoration is therefore replaced too.
        if (IsCurtainLike())
        {
            // Regardless of current mounting, curtains should be a full-size wall decoration touching the floor.
            if (!ObjectType.IsWallMounted() || ObjectMounting != ObjectMounting.AgainstWallAndTouchingFloor)
            {
                FixupLog.Log($"'{Name}': curtain/drape forced to WallDecoration + AgainstWallAndTouchingFloor (was {ObjectType}/{ObjectMounting})");
                ObjectType = ObjectType.WallDecoration;
                ObjectMounting = ObjectMounting.AgainstWallAndTouchingFloor;
            }
        }

        // Handheld objects making up sets should become ItemSet type
        if (IsHandheld && CountInRoom > 2 && ObjectType != ObjectType.ItemSet)
        {
            FixupLog.Log($"'{Name}': converted to ItemSet (was {CountInRoom}x handheld)");
            ObjectType = ObjectType.ItemSet;
            CountInRoom = 1;
            IsHandheld = false; // ItemSets aren't in the handheld range
        }

        // Cap count for handheld items (shouldn't need 3+ of a small handheld item)
        if (IsHandheld && CountInRoom > maxHandheldCount)
        {
            FixupLog.Log($"'{Name}': capped handheld count from {CountInRoom} to {maxHandheldCount}");
            CountInRoom = maxHandheldCount;
        }

        // Enforce per-type max
        int maxForType = ObjectType.MaxTotalInRoom();
        if (CountInRoom > maxForType)
        {
            FixupLog.Log($"'{Name}': capped {ObjectType} count from {CountInRoom} to {maxForType}");
            CountInRoom = maxForType;
        }

        // Centerpieces and room-unique objects must only announce a single copy.
        if (IsCenterpiece || UniqueInRoom)
        {
            if (CountInRoom > 1)
            {
                var reason = IsCenterpiece ? "IsCenterpiece" : "UniqueInRoom";
                FixupLog.Log($"'{Name}': forced count {CountInRoom} -> 1 ({reason})");
                CountInRoom = 1;
            }
        }

        // Windows shouldn't extend to the floor.
        if (ObjectType == ObjectType.Window && ObjectMounting == ObjectMounting.AgainstWallAndTouchingFloor)
        {
            FixupLog.Log($"'{Name}': Window forced to OnWall (was AgainstWallAndTouchingFloor)");
            ObjectMounting = ObjectMounting.OnWall;
            ShouldTouchFloor = false;
        }

        // A lone pillar isn't a valid feature — pillars should come as pairs.
        if (ObjectType == ObjectType.Pillar && CountInRoom == 1)
        {
            FixupLog.Log($"'{Name}': bumped lone pillar count 1 -> 2 (pillars place only as pairs)");
            CountInRoom = 2;
        }

        // ShouldTouchFloor for wall-mounted objects follows from the mounting.
        if (ObjectType.IsWallMounted()
            && !ObjectMounting.IsOnSurface()
            && !ObjectMounting.IsInsideOf())
        {
            bool derived = ObjectMounting == ObjectMounting.AgainstWallAndTouchingFloor;
            if (derived != ShouldTouchFloor)
            {
                FixupLog.Log($"'{Name}': ShouldTouchFloor corrected to {derived} (was {ShouldTouchFloor}, mounting={ObjectMounting})");
                ShouldTouchFloor = derived;
            }
        }

        // Fix invalid mounting/ParentObject combinations
        if (!ObjectType.IsWallMounted() && !ObjectType.IsCeilingMounted())
        {
            // A centerpiece with any other mounting is moved to the floor, and any parent link is
            // dropped because a floor object has no surface parent.
            if (IsCenterpiece && ObjectMounting != ObjectMounting.Floor)
            {
                FixupLog.Log($"'{Name}': mounting changed to Floor (IsCenterpiece, was {ObjectMounting})");
                ObjectMounting = ObjectMounting.Floor;
                if (ParentObject.IsSet())
                {
                    FixupLog.Log($"'{Name}': cleared ParentObject='{ParentObject}' (centerpiece)");
                    ParentObject = null;
                }
            }

            // Over 0.7 on any axis counts as large. A handheld item sized 0.3 x 0.9 x 0.2 keeps
            // its mounting, while one sized 0.3 x 0.3 x 0.2 on the floor is moved onto a surface.
            bool isLargeObject = SizeX > 0.7f || SizeY > 0.7f || SizeZ > 0.7f;
            if (IsHandheld && !isLargeObject && !ObjectMounting.IsOnSurface())
            {
                FixupLog.Log($"'{Name}': mounting changed to OnSurfaceUpright (handheld item was {ObjectMounting})");
                ObjectMounting = ObjectMounting.OnSurfaceUpright;
            }

            // Surface-mounted objects whose type can't sit on a table go on the floor
            if (ObjectMounting.IsOnSurface() && !ObjectType.CanBeOnTable())
            {
                FixupLog.Log($"'{Name}': mounting changed to Floor ({ObjectType} can't be on table)");
                ObjectMounting = ObjectMounting.Floor;
                if (ParentObject.IsSet())
                {
                    FixupLog.Log($"'{Name}': cleared ParentObject='{ParentObject}' (floor object can't be on a surface)");
                    ParentObject = null;
                }
            }
        }

        // Validate ParentObject is not self-referencing
        if (ParentObject.IsSet() && (string)ParentObject == Name)
        {
            FixupLog.Log($"'{Name}': cleared self-referencing ParentObject");
            ParentObject = null;
        }

        // If ParentObject is set but mounting isn't on a surface, fix mounting
        if (ParentObject.IsSet() && !ObjectMounting.IsOnSurface() && !ObjectType.IsWallMounted() && !ObjectType.IsCeilingMounted())
        {
            FixupLog.Log($"'{Name}': mounting changed to OnSurfaceUpright (has ParentObject='{ParentObject}')");
            ObjectMounting = ObjectMounting.OnSurfaceUpright;
        }

        return null;
    }
    // Cap for handheld items (shouldn't need 3+ of a small handheld item like cup or book)
    private const int maxHandheldCount = 2;
}
