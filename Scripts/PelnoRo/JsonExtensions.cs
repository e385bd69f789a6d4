/*
 * Renders a JSON token as indented text, or an empty string for a null token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoRo
{
    public static class JsonExtensions
    {
        public static string ToStringPretty(this JToken token)
        {
            return token?.ToString(Formatting.Indented) ?? "";
        }
    }
}
