// Stand-in for UnityEngine.JsonUtility: Unity's field-based JSON (public and [SerializeField] fields) through Newtonsoft.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>Settings reproducing Unity's serializer: fields only, private ones with [SerializeField].</summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var instance = Activator.CreateInstance(type, true);
            JsonConvert.PopulateObject(json, instance, Settings);
            return instance;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, Settings);
        }
    }

    /// <summary>Newtonsoft contract for Unity-serialized types: instance fields that are public or [SerializeField], not [NonSerialized].</summary>
    public sealed class UnityFieldContractResolver : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            if (IsPlain(objectType)) return base.GetSerializableMembers(objectType);
            var members = new List<MemberInfo>();
            var seen = new HashSet<string>();
            for (var t = objectType; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || f.Name.Contains('<')) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (seen.Add(f.Name)) members.Add(f);
                }
            return members;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var p = base.CreateProperty(member, memberSerialization);
            if (member is FieldInfo && !IsPlain(member.DeclaringType)) { p.Readable = true; p.Writable = true; }
            return p;
        }

        private static bool IsPlain(Type t) =>
            t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition().Namespace == "System.Collections.Generic")
            || t.Namespace == "System" || (t.Namespace?.StartsWith("Newtonsoft") ?? false);

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            var c = base.CreateObjectContract(objectType);
            if (!IsPlain(objectType))
            {
                var ctor = objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (ctor != null) c.DefaultCreator = () => ctor.Invoke(null);
                else if (objectType.IsValueType) c.DefaultCreator = () => Activator.CreateInstance(objectType);
                c.MemberSerialization = MemberSerialization.Fields;
            }
            return c;
        }
    }
}
