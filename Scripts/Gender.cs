/*
 * Serialized to JSON by member name, not number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

[JsonConverter(typeof(StringEnumConverter))]
public enum Gender
{
    /// <summary>Non-human or genderless characters.</summary>
    Undefined,
    Male,
    Female
}
