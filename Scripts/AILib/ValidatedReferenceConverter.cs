using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace AILib
{
    /// <summary>
    /// Base JSON converter for ValidatedReference types.
    /// Supports both string format and object format.
    /// Derived classes must implement CreateInstance to support their specific constructor.
    /// </summary>
    public abstract class ValidatedReferenceConverter<T> : JsonConverter<T> where T : ValidatedReference<T>
    {
        /// <summary>
        /// Creates an instance of T from a string value.
        /// Derived classes must implement this to support their specific constructor signature.
        /// </summary>
        /// <param name="value">The string value (may be null)</param>
        /// <returns>A new instance of T</returns>
        protected abstract T CreateInstance(string value);

        /// <summary>
        /// References are always written as a bare string, so reading them back takes the string
        /// branch.
        /// </summary>
        public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // Write as simple string value
            writer.WriteValue(value.GetValue());
        }

        public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Handle null
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // Handle simple string format
            if (reader.TokenType == JsonToken.String)
            {
                // The string value may be null; CreateInstance must accept that.
                return CreateInstance(reader.Value as string);
            }

            // Handle object format
            if (reader.TokenType == JsonToken.StartObject)
            {
                // Loading the object consumes all of its tokens, so the reader is positioned after
                // it for the caller.
                JObject obj = JObject.Load(reader);

                // Try to find any string property and use it as the id
                var stringProp = obj.Properties()
                    .FirstOrDefault(p => p.Value.Type == JTokenType.String);

                if (stringProp != null)
                {
                    return CreateInstance(stringProp.Value.ToString());
                }

                throw new JsonSerializationException($"Object has no string property to convert to {typeof(T).Name}: {obj}");
            }

            // Numbers, booleans and arrays are rejected rather than converted.
            throw new JsonSerializationException($"Cannot convert {reader.TokenType} to {typeof(T).Name}");
        }
    }
}
