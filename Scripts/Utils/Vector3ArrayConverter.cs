using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Utils
{
    /// <summary>
    /// Custom JSON converter that handles Vector3 arrays in flexible formats:
    /// - Array format: [5.1, 1.9, 2.1]
    /// - Object format: {"x": 5.1, "y": 1.9, "z": 2.1}
    /// </summary>
    public class Vector3ArrayConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Applies to every float[] property the converter is attached to, not only
            // three-element ones.
            return objectType == typeof(float[]);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            
            if (token.Type == JTokenType.Array)
            {
                // Standard array format: [x, y, z]
                var array = (JArray)token;
                // Arrays keep their own length; only the object form is guaranteed to have three
                // elements.
                var result = new float[array.Count];
                for (int i = 0; i < array.Count; i++)
                {
                    result[i] = array[i].Value<float>();
                }
                return result;
            }
            else if (token.Type == JTokenType.Object)
            {
                // Object format: {x, y, z}
                var obj = (JObject)token;
                // A missing key becomes 0, so {} reads as [0,0,0].
                var x = obj["x"]?.Value<float>() ?? 0f;
                var y = obj["y"]?.Value<float>() ?? 0f;
                var z = obj["z"]?.Value<float>() ?? 0f;
                return new float[] { x, y, z };
            }
            
            // Null, strings and numbers all deserialize to null rather than throwing.
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Default serialization for writing
            serializer.Serialize(writer, value);
        }

        /// <summary>
        /// With CanWrite false, Json.NET never calls WriteJson and uses default serialization.
        /// </summary>
        public override bool CanWrite => false;
    }
}
