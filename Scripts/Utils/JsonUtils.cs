using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Utils
{
    /// <summary>
    /// JSON for the AI layer: the settings for text sent to and read from LLMs and for the game's own
    /// saves (members marked <see cref="ExcludeFromSerializationAttribute"/> for that kind are left out),
    /// and tolerant reading of provider answers.
    /// </summary>
    public static class JsonUtils
    {
        private sealed class ExclusionResolver : DefaultContractResolver
        {
            private readonly SerializationType kind;
            public ExclusionResolver(SerializationType kind) => this.kind = kind;

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (member.GetCustomAttributes<ExcludeFromSerializationAttribute>().Any(a => (a.SerializationType & kind) != 0))
                    property.Ignored = true;
                // In a save, a game member declared abstract (an element's Visual and Story, a step's Verb) keeps its
                // concrete type, and so do the items of a collection of them.
                if (kind == SerializationType.InternalPersistence && member.DeclaringType?.Assembly == typeof(JsonUtils).Assembly)
                {
                    static bool Polymorphic(Type t) => t != null && t.IsAbstract && !typeof(System.Collections.IEnumerable).IsAssignableFrom(t);
                    var type = property.PropertyType;
                    var item = type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments().Last() : null;
                    if (Polymorphic(type)) property.TypeNameHandling = TypeNameHandling.Auto;
                    else if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && Polymorphic(item)) property.ItemTypeNameHandling = TypeNameHandling.Auto;
                }
                return property;
            }
        }

        private static readonly ExclusionResolver AIResolver = new ExclusionResolver(SerializationType.AI);
        private static readonly ExclusionResolver AIAnswerResolver = new ExclusionResolver(SerializationType.AI | SerializationType.AIObjectLoad);
        private static readonly ExclusionResolver PersistenceResolver = new ExclusionResolver(SerializationType.InternalPersistence);
        private static bool initialized;

        /// <summary>Settings for JSON exchanged with AI APIs: enums by name, nulls left out, AI-excluded members left out,
        /// abstract members read as the concrete type the answer names ("kind") or matches.</summary>
        public static JsonSerializerSettings CreateAIApiSettings() => new JsonSerializerSettings
        {
            ContractResolver = AIResolver,
            Converters = { new StringEnumConverter(), new PolymorphicJsonConverter() },
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        /// <summary>Installs the game's default JSON settings (saves and definitions) once.</summary>
        public static void EnsureInitialized()
        {
            if (initialized) return;
            initialized = true;
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                ContractResolver = PersistenceResolver,
                Converters = { new StringEnumConverter() },
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                SerializationBinder = new GameTypesBinder(),
            };
        }

        /// <summary>Reads only the game's own types (and collections and arrays of them) from "$type": a shared game is
        /// another player's file.</summary>
        private sealed class GameTypesBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                if (!Allowed(type)) throw new JsonSerializationException($"'{typeName}' is not a game type");
                return type;
            }

            private static bool Allowed(Type t) =>
                t.Assembly == typeof(JsonUtils).Assembly || t.Assembly == typeof(UnityEngine.Vector3).Assembly
                || t.IsPrimitive || t == typeof(string) || t.IsEnum && Allowed(Enum.GetUnderlyingType(t))
                || t.IsArray && Allowed(t.GetElementType())
                || t.IsGenericType && t.Namespace == "System.Collections.Generic" && t.GetGenericArguments().All(Allowed);
        }

        public static string SerializeForAI(object value) => JsonConvert.SerializeObject(value, CreateAIApiSettings());

        /// <summary>Reads an AI answer, first stripping a markdown code fence around it; members not loaded from an AI answer
        /// (<see cref="SerializationType.AIObjectLoad"/>) keep their values.</summary>
        public static T DeserializeFromAI<T>(string json)
        {
            if (json == null) return default;
            var settings = CreateAIApiSettings();
            settings.ContractResolver = AIAnswerResolver;
            return JsonConvert.DeserializeObject<T>(StripCodeFence(json), settings);
        }

        /// <summary>Reads T from the root, or from the named property when the root wraps it (e.g. {"data": {...}}).</summary>
        public static T DeserializeRootOrProperty<T>(string json, string propertyName)
        {
            if (!LooksLikeJson(json)) return default;
            var token = JToken.Parse(json);
            if (token is JObject obj && obj.TryGetValue(propertyName, out var inner) && inner.Type == JTokenType.Object)
                token = inner;
            return token.ToObject<T>(JsonSerializer.Create(CreateAIApiSettings()));
        }

        public static T TryDeserializeObject<T>(string json) where T : class
        {
            if (!LooksLikeJson(json)) return null;
            try { return JsonConvert.DeserializeObject<T>(json); }
            catch (JsonException) { return null; }
        }

        public static bool LooksLikeJson(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            return (s.StartsWith("{") && s.EndsWith("}")) || (s.StartsWith("[") && s.EndsWith("]"));
        }

        /// <summary>The JSON string escape of a value, without the surrounding quotes.</summary>
        public static string EscapeJsonString(string s)
        {
            var quoted = JsonConvert.ToString(s ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>The string values of every property, at any depth, whose name is one of the given names.</summary>
        public static List<string> GetMatchingFields(string json, IEnumerable<string> names)
        {
            var result = new List<string>();
            if (!LooksLikeJson(json)) return result;
            var wanted = new HashSet<string>(names);
            JToken root;
            try { root = JToken.Parse(json); }
            catch (JsonException) { return result; }
            foreach (var prop in (root is JContainer container ? container.DescendantsAndSelf() : Enumerable.Empty<JToken>()).OfType<JProperty>())
                if (wanted.Contains(prop.Name) && prop.Value.Type == JTokenType.String)
                    result.Add((string)prop.Value);
            return result;
        }

        /// <summary>The JSON text without every property of that name, at any depth (for logs); text that is not JSON comes back as is.</summary>
        public static string RemoveProperty(this string json, string name)
        {
            if (!LooksLikeJson(json)) return json;
            JToken root;
            try { root = JToken.Parse(json); }
            catch (JsonException) { return json; }
            if (root is not JContainer container) return json;
            foreach (var prop in container.DescendantsAndSelf().OfType<JProperty>().Where(p => p.Name == name).ToList())
                prop.Remove();
            return root.ToString(Formatting.None);
        }

        /// <summary>A deep copy through the game's own JSON form.</summary>
        public static T DeepClone<T>(T value)
        {
            if (value == null) return default;
            var settings = new JsonSerializerSettings
            {
                ContractResolver = PersistenceResolver,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                TypeNameHandling = TypeNameHandling.Auto,
            };
            return (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(value, typeof(T), settings), value.GetType(), settings);
        }

        private static string StripCodeFence(string s)
        {
            s = s.Trim();
            if (!s.StartsWith("```")) return s;
            int firstNewline = s.IndexOf('\n');
            int lastFence = s.LastIndexOf("```", StringComparison.Ordinal);
            if (firstNewline < 0 || lastFence <= firstNewline) return s;
            return s.Substring(firstNewline + 1, lastFence - firstNewline - 1).Trim();
        }
    }
}
