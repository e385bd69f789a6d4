using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// How a wall is built: a flat textured surface or a 3D mesh.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum RenderSurfaceType
{
    FlatTexture,
    Mesh
}
