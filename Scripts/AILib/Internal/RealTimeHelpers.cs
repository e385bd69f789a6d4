using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace AILib.Internal
{
    public static class RealTimeHelpers
    {
        /// <summary>
        /// Whether a schema object carries a member named <paramref name="name"/>: a key of a dictionary or JSON object,
        /// or a property or field of a plain (e.g. anonymous) object.
        /// </summary>
        public static bool HasProperty(object obj, string name)
        {
            switch (obj)
            {
                case null:
                    return false;
                case JObject j:
                    return j.ContainsKey(name);
                case IDictionary<string, object> d:
                    return d.ContainsKey(name);
                case IDictionary d:
                    return d.Contains(name);
            }
            var type = obj.GetType();
            return type.GetProperty(name) != null || type.GetField(name) != null;
        }
    }
}
