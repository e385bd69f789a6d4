using System.Collections.Generic;
using System;
using System.Linq;

public class SchemaContext
{
    /// <summary>
    /// This flag is only stored here; the context does not check it itself.
    /// </summary>
    public bool DefsAlreadyAdded { get; set; }
    // Use a mapping from type to an assigned reference name.
    public Dictionary<Type, string> TypeToRefName { get; } = new Dictionary<Type, string>();
    // The definitions dictionary, keyed by the reference name.
    public Dictionary<string, object> Definitions { get; } = new Dictionary<string, object>();

    // Track how many times each type is used in the schema
    public Dictionary<Type, int> TypeUsageCount { get; } = new Dictionary<Type, int>();

    // Flag to enable/disable ref usage
    public bool EnableRefs { get; set; } = true;

    // Track types currently being defined to prevent infinite recursion on recursive types
    public HashSet<Type> TypesBeingDefined { get; } = new HashSet<Type>();

    /// <summary>
    /// Tracks a usage of a type in the schema
    /// </summary>
    public void RecordTypeUsage(Type type)
    {
        // Counts start at zero before the increment, so the first recorded use leaves the count at
        // 1.
        if (!TypeUsageCount.ContainsKey(type))
        {
            TypeUsageCount[type] = 0;
        }
        TypeUsageCount[type]++;
    }

    /// <summary>
    /// Determines if a type should be referenced rather than inlined
    /// </summary>
    public bool ShouldUseRef(Type type)
    {
        // A type seen once is inlined. A $ref is used only from the second use on, and only while
        // EnableRefs is true.
        return EnableRefs &&
               TypeUsageCount.ContainsKey(type) &&
               TypeUsageCount[type] > 1;
    }

    /// <summary>
    /// Returns an existing unique name for the type or generates a new one.
    /// For generic types, all type parameters are included and nested canonical names are used.
    /// </summary>
    public string GetOrCreateRefName(Type type)
    {
        // The name is fixed on first request, so the same type always maps to the same definition
        // key.
        if (!TypeToRefName.ContainsKey(type))
        {
            string canonicalName = GetCleanTypeName(type);
            // Ensure uniqueness by appending a counter if needed.
            string name = canonicalName;
            int counter = 1;
            // A rising suffix keeps names unique when two types clean to the same name, for
            // example Foo, then Foo1, Foo2. ContainsValue is a linear scan on each try.
            while (TypeToRefName.ContainsValue(name))
            {
                name = canonicalName + counter;
                counter++;
            }
            TypeToRefName[type] = name;
        }
        return TypeToRefName[type];
    }

    /// <summary>
    /// Generates a canonical name for a type. For nongeneric types, this is just the type name.
    /// For generic types, it appends the names of all type parameters, e.g. AILLMDebugAIListAILLMLogAIListString.
    /// This uses the compiled type name (e.g. "AIList`1") so no fully qualified names are used.
    /// </summary>
    private string GetCleanTypeName(Type type)
    {
        if (type.IsGenericType)
        {
            // Remove the generic arity suffix.
            string baseName = type.Name.Split('`')[0];
            // Include every generic argument.
            var argTypes = type.GetGenericArguments();
            // Arguments are joined with no separator, so a List of Dictionary<string,int> becomes
            // ListDictionaryStringInt32. Different generic shapes can still collide, which the
            // counter in GetOrCreateRefName handles.
            return baseName + string.Join("", argTypes.Select(GetCleanTypeName));
        }
        else if (type.IsArray)
        {
            // Arrays are named from their element type, so int[] gives Int32Array. Jagged arrays
            // nest, so int[][] gives Int32ArrayArray.
            return GetCleanTypeName(type.GetElementType()) + "Array";
        }
        else
        {
            // Only the short name is used, so types with the same name in different namespaces
            // clean to the same name.
            return type.Name;
        }
    }
}
