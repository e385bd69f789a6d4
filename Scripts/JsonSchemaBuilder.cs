using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.Serialization;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utils;

/// <summary>
/// Builds JSON Schema from .NET types and methods for OpenAI function calling
/// </summary>
public static class JsonSchemaBuilder
{
    /// <summary>
    /// Builds a JSON schema for a function/delegate
    /// </summary>
    public static object BuildFunctionSchema(Delegate function, string overrideName = null, Dictionary<string, string> parameterDescriptions = null)
    {
        // Returns an anonymous {name, description, parameters} object. In the multi-parameter path
        // every parameter is listed in required, optional ones included, e.g. Move(int x, int y =
        // 0) requires both x and y.
        MethodInfo method = function.Method;
        ParameterInfo[] parameters = method.GetParameters();

        // Get function name
        var functionName = overrideName ?? OpenAIJsonHelper.GetSchemaFunctionName(function);

        // Create schema context to track types and enable proper ref usage
        var context = new SchemaContext();

        // First pass: count all types recursively to determine which should be refs
        CountTypeUsage(parameters.Select(p => p.ParameterType), context);

        // Determine if this is a simple single-parameter function
        bool isSingleParameterLambda = (function.Method.Name.StartsWith("Action`1") || function.Method.Name.StartsWith("<")) && parameters.Length == 1;

        // For single-parameter delegates with an object-typed parameter, the named wrapper is
        // skipped and that type's schema is the whole parameters schema. MapArguments relies on
        // the same test.
        if (isSingleParameterLambda)
        {
            // Handle single parameter lambda directly
            var param = parameters[0];
            var paramType = param.ParameterType;

            // Build the parameter schema directly without wrapping in an object
            object paramSchema = BuildTypeSchema(paramType, parameterDescriptions?.GetValueOrDefault(param.Name), context);

            // Add strict mode for objects
            if (GetJsonType(param.ParameterType) == "object")
            {
                // Abstract and interface parameters produce an anyOf schema and are left without
                // strict. An existing strict key is not overwritten.
                if (!param.ParameterType.IsAbstract && !param.ParameterType.IsInterface && paramSchema is Dictionary<string, object> schemaDict)
                {
                    if (!schemaDict.ContainsKey("strict"))
                    {
                        schemaDict["strict"] = true;
                    }
                }

                return new
                {
                    name = functionName,
                    description = method.GetCustomAttribute<DescriptionAttribute>()?.Description,
                    parameters = paramSchema
                };
            }
            else
            {
                // For primitive parameters, wrap in an object with the parameter name
                var result = new
                {
                    name = functionName,
                    description = method.GetCustomAttribute<DescriptionAttribute>()?.Description,
                    parameters = new Dictionary<string, object>
                    {
                        ["strict"] = true,
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            [param.Name] = paramSchema
                        },
                        ["required"] = new[] { param.Name },
                        ["additionalProperties"] = false
                    }
                };

                // Add definitions if any exist
                if (context.Definitions.Count > 0)
                {
                    // The anonymous property is read-only, but the Dictionary it holds is not, so
                    // $defs can be added after construction.
                    result.parameters["$defs"] = context.Definitions;
                }
                return result;
            }
        }

        // Standard multi-parameter function build
        string description = method.GetCustomAttribute<DescriptionAttribute>()?.Description;

        // Generate parameter schema
        var properties = parameters.ToDictionary(
            param => param.Name,
            param => BuildTypeSchema(param.ParameterType, parameterDescriptions?.GetValueOrDefault(param.Name), context)
        );

        // Check if any parameters are abstract/polymorphic types - if so, don't use strict mode
        bool hasPolymorphicParams = parameters.Any(p => p.ParameterType.IsAbstract || p.ParameterType.IsInterface);

        // Use strict mode only if no polymorphic parameters (polymorphic schemas might not support additionalProperties: false)
        var parametersSchema = new Dictionary<string, object>
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = parameters.Select(p => p.Name).ToArray(),
            ["additionalProperties"] = false
        };

        // Conditionally add strict mode
        if (!hasPolymorphicParams)
        {
            // Abstract and interface parameters produce anyOf schemas, so strict is left off when
            // any are present.
            parametersSchema["strict"] = true;
        }

        // Add definitions if any exist
        if (context.Definitions.Count > 0)
        {
            // The context's Definitions dictionary is attached by reference, not copied.
            parametersSchema["$defs"] = context.Definitions;
        }

        return new
        {
            name = functionName,
            description = description,
            parameters = parametersSchema
        };
    }

    /// <summary>
    /// First pass: count usage of all types recursively
    /// </summary>
    public static void CountTypeUsage(IEnumerable<Type> types, SchemaContext context)
    {
        // One visited set spans all root types, so a type reachable from several parameters has
        // its members walked only once.
        var visited = new HashSet<Type>();
        foreach (var type in types)
        {
            CountTypeUsageRecursive(type, context, visited);
        }
    }

    private static void CountTypeUsageRecursive(Type type, SchemaContext context, HashSet<Type> visited)
    {
        // Handle nullable
        var underlyingType = Nullable.GetUnderlyingType(type);
        // Nullable<T> is counted as T, so int? and Vector3? share counts with int and Vector3.
        if (underlyingType != null)
        {
            CountTypeUsageRecursive(underlyingType, context, visited);
            return;
        }

        // Skip primitives
        if (IsPrimitiveOrString(type))
        {
            return;
        }

        // Count this type
        context.RecordTypeUsage(type);

        // Skip enums and already processed types
        if (type.IsEnum)
        {
            return;
        }

        // The visited check comes after RecordTypeUsage, so every occurrence of a type is counted
        // even though its members are walked only the first time. It also stops the walk on types
        // that contain themselves.
        if (visited.Contains(type))
        {
            return;
        }

        visited.Add(type);

        // Handle arrays
        if (type.IsArray)
        {
            CountTypeUsageRecursive(type.GetElementType(), context, visited);
            return;
        }

        // Handle generic collections
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            CountTypeUsageRecursive(type.GetGenericArguments()[0], context, visited);
            return;
        }

        // Process object properties
        if (!type.IsPrimitive && !type.IsAbstract && !type.IsInterface)
        {
            // Abstract types and interfaces are counted but not walked. Their concrete derived
            // types are not counted in this pass.
            var properties = GetSerializableProperties(type).Select(p => p.PropertyType);
            var fields = GetSerializableFields(type).Select(f => f.FieldType);

            foreach (var propertyType in properties.Concat(fields))
            {
                CountTypeUsageRecursive(propertyType, context, visited);
            }
        }
    }

    /// <summary>
    /// Only a call without a context is top level. It creates a ref-enabled context, counts usage
    /// itself, and is the only call that attaches $defs. Nested calls pass their context, so their
    /// results never carry $defs, and a primitive root never gets one either.
    /// </summary>
    public static object BuildTypeSchema(Type type, string description = null, SchemaContext context = null, bool wrapPrimitivesForResponses = false, bool excludeAdditionalProperties = false, bool flatAnyOf = false)
    {
        // Create default context if not provided
        bool isTopLevel = context == null;
        if (context == null)
        {
            context = new SchemaContext() { EnableRefs = true };
            CountTypeUsage(new[] { type }, context);
        }

        var schema = BuildTypeSchemaInternal(type, description, context, wrapPrimitivesForResponses, excludeAdditionalProperties, flatAnyOf);

        // If at the top level and we have definitions, add them to the root schema
        if (isTopLevel && context.Definitions.Count > 0 && !context.DefsAlreadyAdded && schema is Dictionary<string, object> dict && !IsPrimitiveOrString(type))
        {
            // Optimize definitions by using aliases for identical types
            OptimizeDefinitionsWithRefs(context);
            // Definitions is optimized in place and then attached by reference. DefsAlreadyAdded
            // keeps a reused context from attaching it to a second root.
            dict["$defs"] = context.Definitions;
            context.DefsAlreadyAdded = true;
        }

        return schema;
    }

    private static object BuildTypeSchemaInternal(Type type, string description, SchemaContext context, bool wrapPrimitivesForResponses = false, bool excludeAdditionalProperties = false, bool flatAnyOf = false, bool buildingOwnDefinition = false)
    {
        // Handle nullable types
        var underlyingType = Nullable.GetUnderlyingType(type);
        if (underlyingType != null)
        {
            return BuildTypeSchemaInternal(underlyingType, description, context, wrapPrimitivesForResponses, excludeAdditionalProperties, flatAnyOf);
        }

        // A type reached again while its own definition is being built becomes a ref to that
        // definition, which is stored once the build finishes. The call that builds the definition
        // itself passes buildingOwnDefinition.
        if (!buildingOwnDefinition && context.TypesBeingDefined.Contains(type) && !IsPrimitiveOrString(type))
        {
            return new Dictionary<string, object> { ["$ref"] = $"#/$defs/{context.GetOrCreateRefName(type)}" };
        }

        // Check if this type should use a $ref
        if (context.ShouldUseRef(type) && !IsPrimitiveOrString(type) && context.EnableRefs)
        {
            var refName = context.GetOrCreateRefName(type);

            // If we haven't already defined this type, do it now
            if (!context.Definitions.ContainsKey(refName))
            {
                // Prevent infinite recursion by marking this type as being defined
                if (context.TypesBeingDefined.Contains(type))
                {
                    // Type is already being defined, just return a simplified version without ref to prevent recursion
                    var oldEnableRefsRecursion = context.EnableRefs;
                    // The type is inlined with refs off for this call only. The previous flag is
                    // restored in finally, so the caller's setting survives even if the build
                    // throws.
                    context.EnableRefs = false;
                    try
                    {
                        return BuildTypeSchemaInternal(type, description, context, wrapPrimitivesForResponses, excludeAdditionalProperties, flatAnyOf);
                    }
                    finally
                    {
                        context.EnableRefs = oldEnableRefsRecursion;
                    }
                }

                context.TypesBeingDefined.Add(type);
                try
                {
                    var originalEnableRefs = context.EnableRefs;
                    // While refs are off, every type reached from this definition is inlined into
                    // it rather than referenced, so each entry in Definitions is self-contained.
                    // OptimizeDefinitionsWithRefs later swaps inlined x/y(/z) shapes back to refs.
                    context.EnableRefs = false; // Disable refs for the definition itself
                    var definitionSchema = BuildTypeSchemaInternal(type, null, context, wrapPrimitivesForResponses, excludeAdditionalProperties, flatAnyOf, buildingOwnDefinition: true);
                    // The definition is stored only after it is fully built, so the ContainsKey
                    // check above sees only finished entries. A type reached again during its own
                    // build is caught by TypesBeingDefined instead.
                    context.Definitions[refName] = definitionSchema;
                    context.EnableRefs = originalEnableRefs;
                }
                finally
                {
                    // This runs in finally so that a build that throws does not leave the type
                    // marked as in progress on the same context.
                    context.TypesBeingDefined.Remove(type);
                }
            }

            // Return the ref
            return new Dictionary<string, object> { ["$ref"] = $"#/$defs/{refName}" };
        }

        // Basic JSON types
        var jsonType = GetJsonType(type);

        // Handle enums
        if (type.IsEnum)
        {
            // EnumMember values replace member names when present, e.g. Red with [EnumMember(Value
            // = "red")] is listed as "red". The description below uses the same strings.
            var enumNames = Enum.GetNames(type)
                .Select(n => type.GetField(n)?.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? n)
                .ToArray();
            
            // Get descriptions for each enum value
            var enumDescriptions = Enum.GetNames(type)
                .Select(v => {
                    var value = type.GetField(v)?.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? v;
                    var description = type.GetField(v)?.GetCustomAttribute<DescriptionAttribute>()?.Description;
                    return description != null ? $"'{value}' ({description})" : $"'{value}'";
                });
            
            // Create explicit enum constraint message
            var enumConstraintMessage = string.Join(", ", enumDescriptions);
            // Example: enum Color { Red, Blue } with no description and no attributes gives "Enum
            // value for Color. CRITICAL: Must be EXACTLY one of these values: 'Red', 'Blue'. ". A
            // supplied description becomes the prefix, so one ending in a period gets a second
            // period.
            var finalDescription = (description ?? $"Enum value for {type.Name}") + 
                $". CRITICAL: Must be EXACTLY one of these values: {enumConstraintMessage}. ";
            
            return new Dictionary<string, object>
            {
                ["type"] = "string",
                ["enum"] = enumNames,
                ["description"] = finalDescription
            };
        }

        // Handle arrays/lists
        if (jsonType == "array")
        {
            // GetJsonType returns "array" only for arrays and List<T>, so a non-array here always
            // has exactly one generic argument.
            var elementType = type.IsArray
                ? type.GetElementType()
                : type.GetGenericArguments()[0];

            // For primitive arrays, simple definition
            if (elementType.IsPrimitive || elementType == typeof(string))
            {
                var result = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["items"] = new Dictionary<string, object>
                    {
                        ["type"] = GetJsonType(elementType)
                    }
                };

                if (description != null)
                    result["description"] = description;

                return result;
            }

            // Special handling for enum arrays to preserve @enum field
            if (elementType.IsEnum)
            {
                var result = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["items"] = BuildTypeSchemaInternal(elementType, null, context, wrapPrimitivesForResponses: false, excludeAdditionalProperties: excludeAdditionalProperties, flatAnyOf: flatAnyOf)
                };

                if (description != null)
                    result["description"] = description;

                return result;
            }

            // For arrays of complex types, element schema as-is (no wrapping)
            var complexResult = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = BuildTypeSchema(elementType, null, context, wrapPrimitivesForResponses: false, excludeAdditionalProperties: excludeAdditionalProperties, flatAnyOf: flatAnyOf)
            };

            if (description != null)
                complexResult["description"] = description;

            return complexResult;
        }

        // Handle complex types
        if (jsonType == "object" && !type.IsPrimitive)
        {
            // Check if this is an abstract class or interface - these need special handling
            if (type.IsAbstract || type.IsInterface)
            {
                // This is checked before the vector cases, so it applies to every abstract class
                // and interface. The result carries a 'kind' discriminator.
                return BuildAnyOfForAbstract(type, context, excludeAdditionalProperties, flatAnyOf);
            }
            
            // Handle Vector2 and Vector3 explicitly to ensure proper schema
            if (type == typeof(Vector2))
            {
                // GetTypeSignature matches the lowercase x/y names and their count when sharing
                // definitions. Renaming or adding properties here stops that matching.
                var vectorProperties = new Dictionary<string, object>
                {
                    ["x"] = new Dictionary<string, object> { ["type"] = "number", ["description"] = "X coordinate" },
                    ["y"] = new Dictionary<string, object> { ["type"] = "number", ["description"] = "Y coordinate" }
                };

                var vectorRequired = new[] { "x", "y" };

                var vectorResult = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = vectorProperties,
                    ["required"] = vectorRequired,
                    ["additionalProperties"] = false
                };

                if (description != null)
                    vectorResult["description"] = description;

                return vectorResult;
            }

            if (type == typeof(Vector3))
            {
                var vectorProperties = new Dictionary<string, object>
                {
                    ["x"] = new Dictionary<string, object> { ["type"] = "number", ["description"] = "X coordinate" },
                    ["y"] = new Dictionary<string, object> { ["type"] = "number", ["description"] = "Y coordinate" },
                    ["z"] = new Dictionary<string, object> { ["type"] = "number", ["description"] = "Z coordinate" }
                };

                var vectorRequired = new[] { "x", "y", "z" };

                var vectorResult = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = vectorProperties,
                    ["required"] = vectorRequired
                };

                if (!excludeAdditionalProperties)
                {
                    vectorResult["additionalProperties"] = false;
                }

                if (description != null)
                    vectorResult["description"] = description;

                return vectorResult;
            }
            
            // Regular object handling for non-abstract classes
            var properties = GetSerializableProperties(type).ToDictionary(
                    prop => prop.Name,
                    prop => BuildTypeSchema(prop.PropertyType, GetMemberDescription(prop), context, wrapPrimitivesForResponses: false, excludeAdditionalProperties: excludeAdditionalProperties, flatAnyOf: flatAnyOf)
                ).Concat(
                    GetSerializableFields(type).ToDictionary(
                        field => field.Name,
                        field => BuildTypeSchema(field.FieldType, GetMemberDescription(field), context, wrapPrimitivesForResponses: false, excludeAdditionalProperties: excludeAdditionalProperties, flatAnyOf: flatAnyOf)
                    )
                ).ToDictionary(x => x.Key, x => x.Value);

            // Members marked NotRequired stay in properties but are left out of required. Every
            // other member is required.
            var required = GetSerializableProperties(type)
                .Where(prop => !prop.GetCustomAttributes<NotRequiredAttribute>().Any())
                .Select(prop => prop.Name)
                .Concat(GetSerializableFields(type)
                    .Where(field => !field.GetCustomAttributes<NotRequiredAttribute>().Any())
                    .Select(field => field.Name)
                ).ToArray();

            // A description passed in for the member wins over the type's own Description
            // attribute.
            var typeDescription = description ?? GetTypeDescription(type);
            
            // Build object schema conditionally including additionalProperties
            var schemaObj = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = required
            };
            if (!excludeAdditionalProperties)
            {
                schemaObj["additionalProperties"] = false;
            }
            if (typeDescription != null)
            {
                schemaObj["description"] = typeDescription;
            }

            return schemaObj;
        }

        // Primitive types
        var schema = new Dictionary<string, object>
        {
            ["type"] = jsonType
        };

        if (description != null)
        {
            schema["description"] = description;
        }

        // Optionally wrap primitives in an object for response_format usage
        if (wrapPrimitivesForResponses && IsPrimitiveOrString(type))
        {
            // Example: a wrapped int becomes
            // {"type":"object","properties":{"value":{"type":"integer"}},"required":["value"]}.
            // Nested calls always pass false, so only the root is wrapped.
            var wrapped = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = new Dictionary<string, object>
                {
                    ["value"] = schema
                },
                ["required"] = new[] { "value" }
            };
            if (!excludeAdditionalProperties)
            {
                wrapped["additionalProperties"] = false;
            }
            return wrapped;
        }

        return schema;
    }

    /// <summary>
    /// Checks if a type is an array or list
    /// </summary>
    public static bool IsArrayOrList(Type type)
    {
        // This matches GetJsonType's array test. Other collections, such as IEnumerable<T>, are
        // not treated as arrays.
        return type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>));
    }

    /// <summary>
    /// Wraps an array schema in a wrapper object since OpenAI doesn't support top-level arrays
    /// </summary>
    public static object WrapArraySchema(object arraySchema, bool excludeAdditionalProperties)
    {
        // Example: an array schema becomes {"type":"object","properties":{"items":<array
        // schema>},"required":["items"]}, so the reply must be read from its "items" property.
        var wrapperProperties = new Dictionary<string, object>
        {
            ["items"] = arraySchema
        };
        
        object wrapperSchema;
        var wrapperObj = new Dictionary<string, object>
        {
            ["type"] = "object",
            ["properties"] = wrapperProperties,
            ["required"] = new[] { "items" }
        };
        if (!excludeAdditionalProperties)
        {
            wrapperObj["additionalProperties"] = false;
        }
        wrapperSchema = wrapperObj;
        
        return wrapperSchema;
    }

    public static object[] MapArguments(Delegate function, JObject arguments)
    {
        // The single-parameter test below mirrors the one in BuildFunctionSchema. If the two
        // differ, arguments are read in a different shape from the one the schema described.
        var parameters = function.Method.GetParameters();
        var serializer = JsonSerializer.Create(JsonUtils.CreateAIApiSettings());

        // Handle single parameter lambda functions properly
        if ((function.Method.Name.StartsWith("Action`1") || function.Method.Name.StartsWith("<")) && parameters.Length == 1)
        {
            var param = parameters[0];
            var paramType = param.ParameterType;

            // For complex types, use the entire arguments object directly
            if (!IsPrimitiveOrString(paramType) && !paramType.IsEnum)
            {
                try
                {
                    // An object-typed single parameter had its own schema used as the function's
                    // parameters, so the whole arguments object is the value.
                    var deserializedObject = arguments.ToObject(paramType, serializer);
                    return [deserializedObject];
                }
                catch (JsonSerializationException ex)
                {
                    // Handle enum errors more clearly
                    if (paramType.IsEnum)
                    {
                        throw new Exception($"Invalid value for enum {paramType.Name} (parameter '{param.Name}'). Valid values: {string.Join(", ", Enum.GetNames(paramType))}", ex);
                    }
                    
                    // Try to deserialize from the parameter name within the arguments object first
                    if (arguments.TryGetValue(param.Name, out var nestedToken))
                    {
                        // This covers replies that wrap the value under the parameter name, e.g.
                        // {"order": {...}} for a parameter named order.
                        return [DeserializeWithEnumErrorHandling(nestedToken, paramType, param.Name, serializer)];
                    }
                    
                    // Fallback: try the first property of the JObject (common for wrapped single parameters)
                    var firstProperty = arguments.Properties().FirstOrDefault();
                    if (firstProperty != null)
                    {
                        // This takes whichever property comes first in the reply, whatever its
                        // name.
                        return [DeserializeWithEnumErrorHandling(firstProperty.Value, paramType, param.Name, serializer)];
                    }
                    
                    throw new Exception($"Could not map argument for parameter {param.Name} of type {paramType.Name}. Arguments: {arguments}");
                }
            }
            else
            {
                // For primitive types, extract the value using the parameter name

                // Try to get the value by the exact parameter name
                if (arguments.TryGetValue(param.Name, out var exactMatch))
                {
                    // Primitive single parameters were wrapped under the parameter name in the
                    // schema, e.g. {"count": 3} for int count.
                    return [DeserializeWithEnumErrorHandling(exactMatch, paramType, param.Name, serializer)];
                }

                // If exact match fails, try the first property (common for wrapped single parameters)
                var firstProperty = arguments.Properties().FirstOrDefault();
                if (firstProperty != null)
                {
                    return [DeserializeWithEnumErrorHandling(firstProperty.Value, paramType, param.Name, serializer)];
                }

                // This is reached only when the arguments object has no properties at all.
                throw new Exception($"Could not map argument for parameter {param.Name} of type {paramType.Name}");
            }
        }

        // Standard multi-parameter function
        var arg_map = new List<object>();
        foreach (var param in parameters)
        {
            // Lookup is by exact parameter name. Extra properties are ignored, and results follow
            // parameter order, not the order in the JSON.
            if (arguments.TryGetValue(param.Name, out var value))
            {
                var deserializedValue = DeserializeWithEnumErrorHandling(value, param.ParameterType, param.Name, serializer);
                arg_map.Add(deserializedValue);
            }
            else
            {
                if (!param.IsOptional)
                {
                    throw new Exception($"Missing argument for parameter {param.Name}");
                }
                // A missing optional parameter takes its declared default. A missing required one
                // throws before anything is returned.
                arg_map.Add(param.DefaultValue);
            }
        }
        return arg_map.ToArray();
    }

    /// <summary>
    /// Deserializes a token to a target type with improved enum error handling
    /// </summary>
    private static object DeserializeWithEnumErrorHandling(JToken token, Type targetType, string paramName, JsonSerializer serializer)
    {
        // Handle string-wrapper pattern that might come from AI for enum types
        if (token is JObject obj && (targetType.IsEnum || IsPrimitiveOrString(targetType)))
        {
            // Check if this is a wrapper pattern like {"item": "value"} for enum deserialization
            var firstValue = obj.Properties().FirstOrDefault()?.Value;
            // Only the first property is unwrapped, e.g. {"value": "Red"} becomes "Red", matching
            // the wrapper from wrapPrimitivesForResponses. Object targets are never unwrapped, and
            // an empty object is passed on unchanged.
            if (firstValue != null)
            {
                token = firstValue;
            }
        }

        // Only enum targets get the rewritten message. Other failures surface as ToObject throws
        // them.
        try
        {
            return token.ToObject(targetType, serializer);
        }
        catch (JsonSerializationException ex) when (targetType.IsEnum)
        {
            var validValues = string.Join(", ", Enum.GetNames(targetType));
            throw new Exception($"Invalid value \"{token}\" for enum {targetType.Name} (parameter '{paramName}'). Valid values: {validValues}", ex);
        }
    }

    /// <summary>
    /// Types not listed here fall through to "object".
    /// </summary>
    static string GetJsonType(Type type)
    {
        var underlyingType = Nullable.GetUnderlyingType(type);

        if (underlyingType is not null)
            return GetJsonType(underlyingType);

        if (type == typeof(string) || type == typeof(char))
            return "string";
        if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(uint) || type == typeof(ulong))
            return "integer";
        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            return "number";
        if (type == typeof(bool))
            return "boolean";
        if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            return "array";
        if (type.IsEnum)
            return "string";
        // Only the immediate base class is checked, and only by generic definition name. The match
        // ignores namespace and assembly and does not look at deeper ancestors.
        if (type.BaseType?.IsGenericType == true && type.BaseType.GetGenericTypeDefinition().Name == "ValidatedReference`1")
            return "string";
        if (type == typeof(Vector2))
            return "object";
        if (type == typeof(Vector3))
            return "object";
        return "object";
    }

    static string GetMemberDescription(MemberInfo member)
    {
        return member.GetCustomAttribute<DescriptionAttribute>()?.Description;
    }

    static string GetTypeDescription(Type type)
    {
        return type.GetCustomAttribute<DescriptionAttribute>()?.Description;
    }

    static bool IsPrimitiveOrString(Type type)
    {
        // decimal is listed because it is not IsPrimitive. Enums and Nullable<T> return false, so
        // callers unwrap nullables first.
        return type.IsPrimitive || type == typeof(string) || type == typeof(decimal);
    }


    /// <summary>
    /// Gets all properties that should be included in serialization
    /// </summary>
    private static IEnumerable<PropertyInfo> GetSerializableProperties(Type type)
    {
        // Only public instance properties with both a getter and a setter are kept.
        // ExcludeFromSerialization with JsonOnly, Both or All removes a member; any other value
        // keeps it.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetCustomAttribute<JsonIgnoreAttribute>() == null)
            .Where(p => !p.GetCustomAttributes<ExcludeFromSerializationAttribute>()
                            .Any(attr => attr.SerializationType == SerializationType.JsonOnly ||
                                        attr.SerializationType == SerializationType.Both ||
                                        attr.SerializationType == SerializationType.All))
            .Where(p => p.CanRead && p.CanWrite);
    }

    /// <summary>
    /// Gets all fields that should be included in serialization
    /// </summary>
    private static IEnumerable<FieldInfo> GetSerializableFields(Type type)
    {
        // Unlike properties, readonly public fields are included, since nothing filters on
        // IsInitOnly.
        return type.GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(f => f.GetCustomAttribute<JsonIgnoreAttribute>() == null)
            .Where(f => !f.GetCustomAttributes<ExcludeFromSerializationAttribute>()
                            .Any(attr => attr.SerializationType == SerializationType.JsonOnly ||
                                        attr.SerializationType == SerializationType.Both ||
                                        attr.SerializationType == SerializationType.All));
    }
    
    /// <summary>
    /// Optimizes definitions by replacing inline type definitions with references where applicable
    /// </summary>
    private static void OptimizeDefinitionsWithRefs(SchemaContext context)
    {
        // Build a map of type signatures to reference names
        var typeSignatureToRef = new Dictionary<string, string>();
        
        // First pass: identify standard types and their signatures
        foreach (var kvp in context.Definitions)
        {
            var refName = kvp.Key;
            var definition = kvp.Value as Dictionary<string, object>;
            
            if (definition != null)
            {
                var signature = GetTypeSignature(definition);
                if (!string.IsNullOrEmpty(signature))
                {
                    // If two definitions share a signature, the later one in enumeration order
                    // overwrites the earlier, so every matching inline shape points to that one.
                    typeSignatureToRef[signature] = refName;
                }
            }
        }
        
        // Second pass: scan for inlined types that match known signatures and replace with refs
        foreach (var kvp in context.Definitions.ToList())
        {
            var refName = kvp.Key;
            var definition = kvp.Value as Dictionary<string, object>;
            
            // A definition's own name is removed from the map, so a Vector3 definition is not
            // replaced by a ref to itself. Only inlined copies inside other definitions become
            // refs. The root schema itself is left as built.
            if (definition != null)
            {
                // Replace any inlined types within this definition with refs
                ReplaceInlinedTypesWithRefs(definition, typeSignatureToRef.Where(pair => pair.Value != refName).ToDictionary(pair => pair.Key, pair => pair.Value));
            }
        }
    }
    
    /// <summary>
    /// Gets a signature for a type schema to identify duplicates
    /// </summary>
    private static string GetTypeSignature(Dictionary<string, object> definition)
    {
        // Check if this is an object type with properties
        if (definition.ContainsKey("type") && definition["type"].ToString() == "object" &&
            definition.ContainsKey("properties"))
        {
            // The signature depends only on property names and count. Any object with exactly x, y
            // and z (or exactly x and y) matches, whatever the property types or the .NET type
            // behind it.
            var props = definition["properties"] as Dictionary<string, object>;
            if (props != null)
            {
                // Look for Vector3 signature: x, y, z properties
                if (props.Count == 3 && props.ContainsKey("x") && props.ContainsKey("y") && props.ContainsKey("z"))
                {
                    return "Vector3";
                }
                // Look for Vector2 signature: x, y properties
                else if (props.Count == 2 && props.ContainsKey("x") && props.ContainsKey("y"))
                {
                    return "Vector2";
                }
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Recursively replaces inlined type definitions with refs
    /// </summary>
    private static void ReplaceInlinedTypesWithRefs(object obj, Dictionary<string, string> typeSignatureToRef)
    {
        // Only Dictionary<string, object> and List<object> are walked. Arrays, such as the anyOf
        // object[], and the JObject options built by BuildAnyOfForAbstract are not descended into.
        if (obj is Dictionary<string, object> dict)
        {
            // Check if this dictionary represents a type we know
            var signature = GetTypeSignature(dict);
            if (!string.IsNullOrEmpty(signature) && typeSignatureToRef.ContainsKey(signature))
            {
                // Replace the entire dictionary content with a ref
                var refName = typeSignatureToRef[signature];
                // The dictionary is cleared in place so the parent that holds it sees the ref. Any
                // description or other keys on it are dropped.
                dict.Clear();
                dict["$ref"] = $"#/$defs/{refName}";
                return; // Don't process the children since we've replaced it
            }
            
            // Recursively process all values
            foreach (var value in dict.Values.ToList())
            {
                ReplaceInlinedTypesWithRefs(value, typeSignatureToRef);
            }
        }
        else if (obj is List<object> list)
        {
            foreach (var item in list)
            {
                ReplaceInlinedTypesWithRefs(item, typeSignatureToRef);
            }
        }
    }

    /// <summary>
    /// Builds anyOf schema for abstract types by finding all concrete derived types
    /// </summary>
    private static object BuildAnyOfForAbstract(Type baseType, SchemaContext context = null, bool excludeAdditionalProperties = false, bool flatAnyOf = false)
    {
        // Without a context, refs are off, so each option is built inline.
        if (context == null)
        {
            context = new SchemaContext() { EnableRefs = false };
        }
        // Reuse discovery logic to find concrete derived types
        var concreteTypes = GetConcreteDerivedTypes(baseType).ToArray();

        // Get the type names for the kind property - exact type names only, no base type names
        var typeNames = concreteTypes.Select(t => t.Name).ToArray();

        // Build anyOf options for concrete types
        var anyOfOptions = new List<object>();
        foreach (var concreteType in concreteTypes)
        {
            // Build the concrete type schema using the shared context
            var schema = BuildTypeSchema(concreteType, null, context, wrapPrimitivesForResponses: false, excludeAdditionalProperties: excludeAdditionalProperties, flatAnyOf: flatAnyOf);
            
            // Convert to JObject safely regardless of whether it's schema is DTO or already a JObject
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };
            // The schema is converted to a JObject so its properties can be reordered with 'kind'
            // first. A schema that is already a JObject is used as is.
            var schemaJObj = schema as JObject ?? JObject.FromObject(schema, JsonSerializer.Create(settings));
            
            // Ensure the concrete option is an object with required properties allowed but not forced
            if (baseType.IsAbstract || baseType.IsInterface)
            {
                // Only schemas whose type is "object" become options. Anything else adds nothing
                // to anyOf.
                if ((string)schemaJObj["type"] == "object")
                {
                    // With excludeAdditionalProperties the discriminator is a one-value enum,
                    // otherwise a const, e.g. {"enum": ["Circle"]} or {"const": "Circle"} for
                    // Circle.
                    var props = schemaJObj["properties"] as JObject ?? new JObject();
                    var required = schemaJObj["required"] as JArray ?? new JArray();

                    // Build kind property based on excludeAdditionalProperties setting
                    var kindProp = !excludeAdditionalProperties
                        ? new JObject
                        {
                            ["type"] = "string",
                            ["const"] = concreteType.Name
                        }
                        : new JObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JArray { concreteType.Name }
                        };

                    // Place 'kind' first for clearer selection and include props
                    var mergedProps = new JObject(
                        new[] { new JProperty("kind", kindProp) }
                            .Concat(props.Properties())
                            .ToArray());

                    var mergedRequired = new JArray
                    {
                        "kind"
                    };
                    foreach (var r in required)
                    {
                        // 'kind' is always first in required, and a member named kind in any
                        // casing is not added a second time.
                        if (!string.Equals((string)r, "kind", StringComparison.OrdinalIgnoreCase))
                            mergedRequired.Add(r);
                    }

                    var flatSchema = new JObject
                    {
                        ["type"] = "object",
                        ["properties"] = mergedProps,
                        ["required"] = mergedRequired
                    };

                    // Conditionally add additionalProperties
                    if (!excludeAdditionalProperties)
                    {
                        flatSchema["additionalProperties"] = false;
                    }

                    anyOfOptions.Add(flatSchema);
                }
            }
        }
        
        
        // Flat mode returns only the description and anyOf, with no outer type, properties or
        // required. Otherwise the outer object also requires 'kind'. Kind values are short type
        // names, so same-named types from different namespaces produce the same value.
        if (flatAnyOf)
        {
            return new Dictionary<string, object>
            {
                ["description"] = $"Polymorphic type. Set 'kind' to one of: {string.Join(", ", typeNames)}. Then include all required properties for that type.",
                ["anyOf"] = anyOfOptions.ToArray()
            };
        }

        return new Dictionary<string, object>
        {
            ["type"] = "object",
            ["description"] = $"Polymorphic type. Set 'kind' to one of: {string.Join(", ", typeNames)}. Then include all required properties for that type.",
            ["properties"] = new Dictionary<string, object>
            {
                ["kind"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["enum"] = typeNames,
                    ["description"] = $"The type of {baseType.Name} to create. Must be one of: {string.Join(", ", typeNames)}"
                }
            },
            ["required"] = new[] { "kind" },
            ["anyOf"] = anyOfOptions.ToArray()
        };
    }

    /// <summary>
    /// Discovers all concrete derived types for a given base type
    /// </summary>
    public static IEnumerable<Type> GetConcreteDerivedTypes(Type baseType)
    {
        // Discover concrete derived types across the base type's assembly and all other loaded assemblies
        var fromBaseAssembly = GetAssemblyConcreteTypes(baseType.Assembly);
        // Types from the base type's own assembly come first, and Distinct drops repeats. The
        // query is lazy and runs when enumerated, so it sees the assemblies loaded by then.
        var fromRuntime = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a != baseType.Assembly)
            .SelectMany(GetAssemblyConcreteTypes);
        return fromBaseAssembly.Concat(fromRuntime).Distinct();

        IEnumerable<Type> GetAssemblyConcreteTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // On a partial load, the types that did load are still searched; null entries for
                // the failed ones are dropped.
                types = ex.Types.Where(x => x != null).ToArray();
            }
            // Only classes qualify, so structs implementing an interface are never options. The
            // abstract base itself is excluded by !IsAbstract.
            return types.Where(t => t.IsClass && !t.IsAbstract && baseType.IsAssignableFrom(t));
        }
    }
}
