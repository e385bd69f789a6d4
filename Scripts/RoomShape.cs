using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// Floor plan of the generated room.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum RoomShape
{
    Rectangle,
    LShape,
    TShape,
    Cross,
    Pentagon,
    Hexagon,
    Octagon,
    AngularCutout,
    CornerColumns,
    Stage
}
