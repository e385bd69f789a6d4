/*
 * Deserializes JSON into abstract classes and interfaces with Newtonsoft.Json by choosing a
 * concrete subclass at read time. ReadJson loads the token and, for an object or an array of
 * objects, hands each JObject to InferDerivedType. That method gathers candidates through
 * GetConcreteDerivedTypes and picks one by a "kind" discriminator or, failing that, by shared
 * member names. Candidate lookup reflects over the loaded assemblies on every inference, with
 * nothing cached between calls.
 */
using System;using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utils
{
    public class PolymorphicJsonConverter : JsonConverter
    {
        /// <summary>
        /// Any abstract class or interface is accepted, so collection interfaces such as
        /// IList&lt;T&gt; reach ReadJson too, which is why it has a separate path for JSON arrays.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType.IsAbstract || objectType.IsInterface;
        }

        /// <summary>
        /// With CanWrite false, Newtonsoft.Json serializes values itself instead of routing writes
        /// through this converter.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);

            if (token.Type == JTokenType.Null)
                return null;

            if (token is JObject obj)
            {
                var targetType = InferDerivedType(obj, objectType);
                // InferDerivedType returns the base type itself when no concrete subclass exists,
                // so this check turns that case into a serialization error.
                if (targetType.IsAbstract || targetType.IsInterface)
                    throw new JsonSerializationException($"Could not create an instance of type {objectType}.");
                return obj.ToObject(targetType, serializer);
            }

            if (token is JArray arr)
            {
                // For a generic collection only the first type argument is taken as the element
                // type, e.g. IList<Shape> gives Shape.
                var elementType = objectType.IsArray
                    ? objectType.GetElementType()
                    : objectType.IsGenericType ? objectType.GetGenericArguments()[0] : null;

                if (elementType != null && (elementType.IsAbstract || elementType.IsInterface))
                {
                    // The result is built as a List<T> of the abstract element type, and for
                    // non-array targets that list itself is returned.
                    var list = (System.Collections.IList)Activator.CreateInstance(
                        typeof(List<>).MakeGenericType(elementType))!;

                    // Children<JObject>() yields only object elements, so nulls or primitives
                    // inside the array are dropped rather than converted.
                    foreach (var element in arr.Children<JObject>())
                    {
                        var concreteType = InferDerivedType(element, elementType);
                        list.Add(element.ToObject(concreteType, serializer));
                    }

                    if (objectType.IsArray)
                    {
                        var array = Array.CreateInstance(elementType, list.Count);
                        for (int i = 0; i < list.Count; i++)
                            array.SetValue(list[i], i);
                        return array;
                    }

                    return list;
                }
            }

            // Primitives, and arrays of concrete element types, take the default path; for an
            // abstract target this throws.
            if (objectType.IsAbstract || objectType.IsInterface)
                throw new JsonSerializationException($"Could not create an instance of type {objectType}.");
            return token.ToObject(objectType, serializer);
        }

        static Type InferDerivedType(JObject obj, Type baseType)
        {
            var candidates = GetConcreteDerivedTypes(baseType).ToArray();
            if (candidates.Length == 0)
                return baseType;
            if (candidates.Length == 1)
                return candidates[0];
            
            // Prefer the explicit discriminator field if present (e.g. "kind": "Planet")
            var kindToken = obj.Property("kind", StringComparison.OrdinalIgnoreCase)?.Value as JValue;
            // Only a string value of a "kind" property, matched case-insensitively, counts as a
            // discriminator; a number or a missing property falls through to scoring.
            string? typeName = kindToken?.Value as string;
            if (!string.IsNullOrEmpty(typeName))
            {
                // Full name is tried first, then short name, then a suffix test, each taking the
                // first candidate in search order; "Game.Models.Planet" matches a type whose
                // FullName is "Models.Planet" only at the third step.
                var explicitMatch =
                    candidates.FirstOrDefault(t => string.Equals(t.FullName, typeName, StringComparison.Ordinal)) ??
                    candidates.FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.Ordinal)) ??
                    candidates.FirstOrDefault(t => typeName!.EndsWith(t.FullName ?? t.Name, StringComparison.Ordinal));
                if (explicitMatch != null)
                    return explicitMatch;
            }
            
            // Otherwise: score each candidate by how many of its public writable properties
            // (and writable fields) appear as names in the incoming JSON object.
            // The concrete class whose full shape matches the data wins.
            var names = new HashSet<string>(
                obj.Properties().Select(p => p.Name),
                StringComparer.OrdinalIgnoreCase);
            
            // Counts public instance members, meaning writable properties and every public field,
            // whose names appear among the JSON keys case-insensitively. Absent members cost
            // nothing, so with keys name and radius a class with Name, Radius and Mass scores 2
            // and beats one with only Name at 1.
            int Score(Type t)
            {
                var propNames = t.GetProperties(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Where(p => p.CanWrite)
                    .Select(p => p.Name);
                var fieldNames = t.GetFields(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Select(f => f.Name);

                var allMemberNames = propNames.Concat(fieldNames);
                return allMemberNames.Count(names.Contains);
            }
            
            // Highest field-name overlap wins; ties broken by type name.
            return candidates
                .Select(t => new { Type = t, Score = Score(t) })
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Type.Name)
                .First().Type;
        }

        static IEnumerable<Type> GetConcreteDerivedTypes(Type baseType)
        {
            IEnumerable<Type> Candidates(System.Reflection.Assembly a)
            {
                Type[] types;
                // A ReflectionTypeLoadException still carries the types that did load; the null
                // slots for failed ones are removed so one broken assembly does not abort the
                // search.
                try { types = a.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray()!; }
                return types.Where(t => t != null && t.IsClass && !t.IsAbstract && baseType.IsAssignableFrom(t));
            }

            // Primary: types co-located with the base (covers the common case)
            var fromBaseAssembly = Candidates(baseType.Assembly);

            // Fallback: search every other loaded assembly.
            var fromAll = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != baseType.Assembly)
                .SelectMany(Candidates);

            // Base-assembly types come first, so they win the single-candidate and first-match
            // choices above; Distinct removes repeats.
            return fromBaseAssembly.Concat(fromAll).Distinct();
        }
    }
}
