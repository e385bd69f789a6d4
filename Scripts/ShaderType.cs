using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// Special shader for a character or object; the name is the last segment of the shader's path.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ShaderType
{
    None,
    Transparent,
    Glowing,
    Hologram,
    Forcefield
}
