using System;

/// <summary>
/// Marks a field or property to be excluded from serialization. 
/// Can optionally specify a <see cref="SerializationType"/> to indicate
/// which serialization type(s) the exclusion applies to.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public class ExcludeFromSerializationAttribute : Attribute
{
    /// <summary>
    /// Gets the serialization type(s) for which this exclusion applies.
    /// </summary>
    public SerializationType SerializationType { get; }

    /// <summary>
    /// Constructs a new ExcludeFromSerializationAttribute.
    /// </summary>
    /// <param name="serializationType">
    /// The serialization type(s) for which this attribute applies. 
    /// Defaults to <see cref="SerializationType.All"/> if not specified.
    /// </param>
    public ExcludeFromSerializationAttribute(SerializationType serializationType = SerializationType.All)
    {
        // AllowMultiple is true, so a member can carry one attribute per serialization type.
        SerializationType = serializationType;
    }
}
