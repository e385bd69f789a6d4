/*
 * Holds room-level layout data: approximate width, height and depth, a free-text description,
 * floor-plan shape, an elevation flag and floor glossiness. Wall vertices are kept out of AI and
 * internal-persistence serialization. The three approximate extents are also exposed together as a
 * computed array that JSON serialization skips.
 */
using System.ComponentModel;
using Newtonsoft.Json;

public class AIRoomDescription
{
    public float ApproximateRoomWidth;
    public float ApproximateRoomHeight;
    public float ApproximateRoomDepth;
    public string RoomDescription;

    [Description("The overall floor plan shape of the room. Choose the shape that best fits the room's character and contents: Rectangle (standard, default); Hexagon/Octagon (grand, ceremonial, or organic spaces); Pentagon (quirky, asymmetric); LShape/TShape/Cross (rooms with distinct connected zones or wings); Stage (performance/throne rooms oriented to one end); CornerColumns (framed, temple-like centers); AngularCutout (rooms with one clipped corner). Favor non-rectangular shapes when they suit the setting.")]
    public RoomShape RoomShape;

    [Description("True if this room is high up in a tall building (an upper floor, penthouse, skyscraper level, tower, etc.), so the structure continues far below it. False for ground-floor, basement, outdoor, or single-story rooms. When true, the lower floors of the building are rendered below the room.")]
    public bool IsElevated;

    [ExcludeFromSerialization(SerializationType.AI | SerializationType.InternalPersistence)]
    public float[][] WallVertices;

    [JsonIgnore]
    public float[] Dimensions => [ApproximateRoomWidth, ApproximateRoomHeight, ApproximateRoomDepth];

    [Description("Floor glossiness: 0.0 (matte) to 1.0 (polished/glossy). Determine based on material type (carpet=low, marble=high, etc).")]
    public float FloorGlossiness = 0.5f;
}
