/*
 * Builds Responses API request bodies as dictionaries of anonymous objects, and reads model output
 * back into .NET values. Delegates become function tools through JsonSchemaBuilder. Each schema is
 * stored in a caller-owned dictionary keyed by MethodInfo.ToString(), and all three payload
 * builders read that dictionary first and fill it on a miss. Structured-output requests instead
 * carry a strict json_schema text format built from a type. On the way back, function-call
 * arguments are mapped onto a delegate's parameters, free text is trimmed to its JSON part, and
 * DeserializeArrayOrWrapped accepts either a bare array or a one-key object holding one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utils;

/// <summary>
/// Provides static helper methods for generating and handling JSON schemas
/// specifically formatted for OpenAI's Function Calling and Structured Output features.
/// </summary>
public static class OpenAIJsonHelper
{
    #region OpenAI-Specific Schema & Payload Generation

    /// <summary>
    /// Caches the JSON schema for a function tool, preventing redundant schema generation.
    /// This version adapts the schema for OpenAI's 'function' tool type.
    /// </summary>
    public static object CacheFunctionSchema(Delegate function, IDictionary<string, object> cachedFunctionSchemas)
    {
        // Each parameter's description comes from its DescriptionAttribute, or falls back to the
        // parameter's own name when the attribute is absent.
        var parameterDescriptions = function.Method.GetParameters().ToDictionary(
            param => param.Name,
            param => param.GetCustomAttributes(typeof(DescriptionAttribute), false)
                          .Cast<DescriptionAttribute>()
                          .FirstOrDefault()?.Description ?? param.Name
        );

        var genericSchema = JsonSchemaBuilder.BuildFunctionSchema(function, null, parameterDescriptions); 

        // The generic schema is read back by reflection, using the exact property names name,
        // description and parameters. If the shape lacks one of them, GetProperty gives null and
        // the ?. leaves that field null instead of throwing.
        var genericSchemaType = genericSchema.GetType();
        var nameProperty = genericSchemaType.GetProperty("name");
        var descriptionProperty = genericSchemaType.GetProperty("description");
        var parametersProperty = genericSchemaType.GetProperty("parameters");

        // A Responses API function tool keeps name and description beside type at the top level,
        // so the generic schema is flattened into that shape.
        var cachedSchema = new 
        {
            type = "function",
            name = (string)nameProperty?.GetValue(genericSchema),
            description = (string)descriptionProperty?.GetValue(genericSchema),
            parameters = parametersProperty?.GetValue(genericSchema)
        };
        // This key matches the lookups in the payload builders. Repeated calls overwrite the
        // entry, and delegates over the same method share one entry whatever their target.
        cachedFunctionSchemas[function.Method.ToString()] = cachedSchema;
        
        return cachedSchema;
    }

    /// <summary>
    /// Determines the function name that OpenAI should use when invoking a tool.
    /// For compiler-generated local functions (names containing "g__Name|N_..."), the local name is extracted.
    /// </summary>
    public static string GetSchemaFunctionName(Delegate function)
    {
        var method = function.Method;
        var candidate = method.Name;
        // For a method name such as "<Run>g__Lookup|3_0", the result is "Lookup": the text between
        // the first "g__" and the next '|'. Names without "g__" are returned unchanged.
        var gIndex = candidate.IndexOf("g__", StringComparison.Ordinal);
        if (gIndex >= 0)
        {
            var nameStart = gIndex + 3;
            var nameEnd = candidate.IndexOf('|', nameStart);
            // IndexOf returns -1 when no '|' follows, and a '|' directly after "g__" would give an
            // empty name. Both cases fail this test, and the full method name is kept.
            if (nameEnd > nameStart)
            {
                var extracted = candidate.Substring(nameStart, nameEnd - nameStart);
                if (!string.IsNullOrWhiteSpace(extracted))
                    candidate = extracted;
            }
        }

        return candidate;
    }

    /// <summary>
    /// Maps a type name to a schema name made only of letters, digits, '_' and '-'. "List`1"
    /// becomes "List_1", and a null or empty name becomes "Schema".
    /// </summary>
    private static string SanitizeSchemaName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "Schema";

        var sb = new StringBuilder();
        foreach (var c in name)
        {
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                sb.Append(c);
            else
                sb.Append('_');
        }

        var result = sb.ToString();
        // A single Replace pass turns "___" into "__", so the loop repeats until no doubled
        // underscore remains.
        while (result.Contains("__"))
            result = result.Replace("__", "_");

        // A name that starts with a digit or '-' gets a leading underscore, so "1Item" becomes
        // "_1Item".
        if (result.Length > 0 && !char.IsLetter(result[0]) && result[0] != '_')
            result = "_" + result;

        return string.IsNullOrEmpty(result) ? "Schema" : result;
    }

    /// <summary>
    /// Builds the complete request payload for the OpenAI Responses API.
    /// </summary>
    public static object BuildResponsesPayload(
        IEnumerable<Delegate> functions,
        Dictionary<string, object> cachedFunctionSchemas,
        string instructions,
        string userText,
        PelnoRo.ImageData[] images,
        bool useStructuredJson,
        Type structuredType,
        string previousResponseId,
        string model = "gpt-4o",
        bool store = true,
        bool background = false)
    {
        // The user's text, when present, is always the first content part, followed by the images
        // in array order.
        var contentParts = new List<object>();
        if (!string.IsNullOrEmpty(userText))
        {
            contentParts.Add(new { type = "input_text", text = userText });
        }
        if (images != null)
        {
            foreach (var img in images)
            {
                // Null images, and images whose ToDataUri returns null or empty, are skipped
                // without error.
                if (img == null) continue;
                var dataUri = img.ToDataUri();
                if (!string.IsNullOrEmpty(dataUri))
                {
                    contentParts.Add(new { type = "input_image", image_url = dataUri });
                }
            }
        }

        object[] tools = Array.Empty<object>();
        object toolChoice = null;

        // Tools and structured output exclude each other: tools are built only when structured
        // JSON is off, and the text format only when it is on. With structured JSON on but
        // structuredType null, the request carries neither.
        if (!useStructuredJson)
        {
            // A cache miss goes through CacheFunctionSchema, which stores into this same
            // dictionary, so building a payload also fills the cache. functions must not be null
            // here, because Select on null throws ArgumentNullException.
            tools = functions.Select(function =>
                cachedFunctionSchemas.TryGetValue(function.Method.ToString(), out var schema) ? schema : CacheFunctionSchema(function, cachedFunctionSchemas))
                .Cast<object>()
                .ToArray();

            if (functions.Any())
            {
                // "required" makes the model call one of the tools rather than answer in text.
                toolChoice = "required";
            }
        }

        object textFormat = null;
        if (useStructuredJson && structuredType != null)
        {
            // Usage counts for the type are gathered into ctx before the schema is built from that
            // same context, with EnableRefs turned off.
            var ctx = new SchemaContext { EnableRefs = false };
            JsonSchemaBuilder.CountTypeUsage(new[] { structuredType }, ctx);
            object schemaJObject = JsonSchemaBuilder.BuildTypeSchema(structuredType, null, ctx, wrapPrimitivesForResponses: true);

            // Array and list types are wrapped by WrapArraySchema. DeserializeArrayOrWrapped below
            // reads back a one-key object that holds an array.
            if (JsonSchemaBuilder.IsArrayOrList(structuredType))
            {
                schemaJObject = JsonSchemaBuilder.WrapArraySchema(schemaJObject, excludeAdditionalProperties: false);
            }

            // TypeNameHandling.None keeps $type entries out of the schema JSON sent to the API.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };
            var jObject = JObject.FromObject(schemaJObject, JsonSerializer.Create(settings));

            var name = SanitizeSchemaName(structuredType.Name);
            textFormat = new
            {
                type = "json_schema",
                name = name,
                schema = jObject,
                strict = true
            };
        }

        // A dictionary is used so that optional keys can be added only when they have a value. The
        // input is always a single user message.
        var payload = new Dictionary<string, object>
        {
            { "model", model },
            { "store", store },
            { "input", new object[]
                {
                    new
                    {
                        role = "user",
                        content = contentParts.ToArray()
                    }
                }
            }
        };

        if (!string.IsNullOrEmpty(instructions))
        {
            payload["instructions"] = instructions;
        }
        if (tools.Length > 0)
        {
            payload["tools"] = tools;
        }
        if (toolChoice != null)
        {
            payload["tool_choice"] = toolChoice;
        }
        if (textFormat != null)
        {
            payload["text"] = new { format = textFormat };
        }
        // Chains this request onto an earlier stored response.
        if (!string.IsNullOrEmpty(previousResponseId))
        {
            payload["previous_response_id"] = previousResponseId;
        }
        if (background)
        {
            payload["background"] = true;
        }

        return payload;
    }

    /// <summary>
    /// Builds request payload for multiple images each with its own prompt inserted immediately before the image.
    /// </summary>
    public static object BuildResponsesPayloadWithPrompts(
        IEnumerable<Delegate> functions,
        Dictionary<string, object> cachedFunctionSchemas,
        string instructions,
        string userText,
        ImageWithPrompt[] imagesWithPrompts,
        bool useStructuredJson,
        Type structuredType,
        string previousResponseId,
        string model = "gpt-4o",
        bool store = true,
        bool background = false)
    {
        var contentParts = new List<object>();
        if (!string.IsNullOrEmpty(userText))
        {
            contentParts.Add(new { type = "input_text", text = userText });
        }
        if (imagesWithPrompts != null)
        {
            foreach (var item in imagesWithPrompts)
            {
                // An item with no image is dropped together with its prompt, so a prompt never
                // appears without the image it introduces.
                if (item.Image == null) continue;

                // Each prompt goes immediately before its image; for two items the content is
                // text, prompt1, image1, prompt2, image2.
                if (!string.IsNullOrWhiteSpace(item.Prompt))
                {
                    contentParts.Add(new { type = "input_text", text = item.Prompt });
                }
                var dataUri = item.Image.ToDataUri();
                if (!string.IsNullOrEmpty(dataUri))
                {
                    contentParts.Add(new { type = "input_image", image_url = dataUri });
                }
            }
        }

        object[] tools = Array.Empty<object>();
        object toolChoice = null;
        if (!useStructuredJson)
        {
            // Uses the same cache-first tool lookup as BuildResponsesPayload.
            tools = functions.Select(function =>
                cachedFunctionSchemas.TryGetValue(function.Method.ToString(), out var schema) ? schema : CacheFunctionSchema(function, cachedFunctionSchemas))
                .Cast<object>()
                .ToArray();
            if (functions.Any())
            {
                toolChoice = "required";
            }
        }

        object textFormat = null;
        if (useStructuredJson && structuredType != null)
        {
            var ctx = new SchemaContext { EnableRefs = false };
            JsonSchemaBuilder.CountTypeUsage(new[] { structuredType }, ctx);
            object schemaJObject = JsonSchemaBuilder.BuildTypeSchema(structuredType, null, ctx, wrapPrimitivesForResponses: true);
            if (JsonSchemaBuilder.IsArrayOrList(structuredType))
                schemaJObject = JsonSchemaBuilder.WrapArraySchema(schemaJObject, excludeAdditionalProperties: false);

            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };
            var jObject = JObject.FromObject(schemaJObject, JsonSerializer.Create(settings));

            var name = SanitizeSchemaName(structuredType.Name);
            textFormat = new
            {
                type = "json_schema",
                name = name,
                schema = jObject,
                strict = true
            };
        }

        var payload = new Dictionary<string, object>
        {
            { "model", model },
            { "store", store },
            { "input", new object[]
                {
                    new
                    {
                        role = "user",
                        content = contentParts.ToArray()
                    }
                }
            }
        };

        if (!string.IsNullOrEmpty(instructions))
        {
            payload["instructions"] = instructions;
        }
        if (tools.Length > 0)
        {
            payload["tools"] = tools;
        }
        if (toolChoice != null)
        {
            payload["tool_choice"] = toolChoice;
        }
        if (textFormat != null)
        {
            payload["text"] = new { format = textFormat };
        }
        if (!string.IsNullOrEmpty(previousResponseId))
        {
            payload["previous_response_id"] = previousResponseId;
        }
        if (background)
        {
            payload["background"] = true;
        }

        return payload;
    }

    /// <summary>
    /// Builds the request payload specifically for the second call of the agentic pattern,
    /// which lets the model choose a tool.
    /// </summary>
    public static object BuildResponsesPayloadWithTools(
        IEnumerable<Delegate> functions,
        Dictionary<string, object> cachedFunctionSchemas,
        string instructions,
        string userText,
        PelnoRo.ImageData[] images,
        string previousResponseId,
        string model = "gpt-4o",
        bool store = true)
    {
        var contentParts = new List<object>();
        if (!string.IsNullOrEmpty(userText))
        {
            contentParts.Add(new { type = "input_text", text = userText });
        }
        if (images != null)
        {
            foreach (var img in images)
            {
                if (img == null) continue;
                var dataUri = img.ToDataUri();
                if (!string.IsNullOrEmpty(dataUri))
                {
                    contentParts.Add(new { type = "input_image", image_url = dataUri });
                }
            }
        }

        // This builder has no structured-output branch and no background flag. Tools are always
        // built, and a null functions throws here.
        var tools = functions.Select(function =>
            cachedFunctionSchemas.TryGetValue(function.Method.ToString(), out var schema) ? schema : CacheFunctionSchema(function, cachedFunctionSchemas)
        ).ToArray();

        var payload = new Dictionary<string, object>
        {
            { "model", model },
            { "store", store },
            { "input", new object[]
                {
                    new
                    {
                        role = "user",
                        content = contentParts.ToArray()
                    }
                }
            }
        };

        if (!string.IsNullOrEmpty(instructions))
        {
            payload["instructions"] = instructions;
        }

        // tool_choice is set only alongside a non-empty tools list.
        if (tools.Length > 0)
        {
            payload["tools"] = tools.Cast<object>().ToArray();
            payload["tool_choice"] = "required";
        }

        if (!string.IsNullOrEmpty(previousResponseId))
        {
            payload["previous_response_id"] = previousResponseId;
        }

        return payload;
    }

    #endregion

    #region OpenAI-Specific Response Parsing

    /// <summary>
    /// Extracts function arguments from a FunctionCall item as returned by the OpenAI Responses API.
    /// </summary>
    public static object[] ExtractArgumentsFromFunctionCallItem(Delegate function, JObject functionCallItem, out string argsJson)
    {
        // The arguments arrive as a JSON string inside the call item, and a missing or empty value
        // throws.
        var argumentsString = (string)functionCallItem["arguments"];
        if (string.IsNullOrEmpty(argumentsString))
        {
            throw new Exception("Invalid response format: Missing function arguments.");
        }

        // JObject.Parse throws if the string is not a JSON object, for example "[1]".
        var argsObj = JObject.Parse(argumentsString);
        // argsJson is the re-serialized, indented form of the parsed object, not the original
        // text.
        argsJson = argsObj.ToString();

        return JsonSchemaBuilder.MapArguments(function, argsObj);
    }

    #endregion

    #region Generic Helpers

    /// <summary>
    /// Trims model output down to its JSON. The steps run in order: strip a code fence, unwrap a
    /// quoted JSON string, then, if prose still leads, extract a balanced block. Null or empty
    /// input is returned as is.
    /// </summary>
    public static string CleanToJson(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        var s = text.Trim();

        // For "```json\n{...}\n```", the first line with the language tag and the closing fence
        // are removed. If there is no newline, only the closing fence goes, and the block
        // extraction below still finds the JSON.
        if (s.StartsWith("```", StringComparison.OrdinalIgnoreCase) && s.EndsWith("```", StringComparison.OrdinalIgnoreCase))
        {
            var first = s.IndexOf('\n');
            if (first >= 0)
                s = s.Substring(first + 1);
            if (s.EndsWith("```", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - 3);
            s = s.Trim();
        }

        // A whole reply wrapped in quotes is unescaped. The unescaped result is kept only when it
        // starts with '{' or '['; otherwise the quoted text is left as it was.
        if (s.StartsWith("\"", StringComparison.Ordinal) && s.EndsWith("\"", StringComparison.Ordinal))
        {
            var inner = s.Substring(1, s.Length - 2);
            inner = inner.Replace("\\\"", "\"").Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t").Replace("\\\\", "\\");
            if (inner.Length > 0 && (inner[0] == '{' || inner[0] == '['))
                s = inner;
        }

        // When prose comes before the JSON, an object is preferred over an array even if the array
        // appears first, unless the object lies inside that array. For "ids: [1] {\"a\":2}" the
        // result is "{\"a\":2}"; for "items: [{\"a\":1},{\"a\":2}]" it is the whole array.
        if (s.Length > 0 && s[0] != '{' && s[0] != '[')
        {
            var objExtract = ExtractFirstBalancedBlock(s, '{', '}');
            var arrExtract = ExtractFirstBalancedBlock(s, '[', ']');
            if (!string.IsNullOrEmpty(arrExtract) && !string.IsNullOrEmpty(objExtract) &&
                s.IndexOf('[') < s.IndexOf('{') && s.IndexOf('{') < s.IndexOf('[') + arrExtract.Length)
                return arrExtract;
            // When neither block is found, the trimmed text is returned unchanged.
            if (!string.IsNullOrEmpty(objExtract))
                return objExtract;
            if (!string.IsNullOrEmpty(arrExtract))
                return arrExtract;
        }

        // Text that already starts with '{' or '[' is returned here without removing anything
        // after the JSON.
        return s;
    }

    /// <summary>
    /// Returns the text from the first open character through its matching close, found by counting
    /// depth. For "x {a{b}c} y" with '{' and '}', the result is "{a{b}c}". Returns null if the open
    /// character is absent or is never balanced.
    /// </summary>
    private static string ExtractFirstBalancedBlock(string s, char open, char close)
    {
        var start = s.IndexOf(open);
        if (start < 0) return null;
        int depth = 0;
        for (int i = start; i < s.Length; i++)
        {
            var c = s[i];
            if (c == open) depth++;
            else if (c == close)
            {
                depth--;
                if (depth == 0)
                {
                    return s.Substring(start, i - start + 1);
                }
            }
        }

        return null;
    }

    #endregion

    #region Structured Output Helpers


    /// <summary>
    /// Determines if a given type should be treated as a primitive type or string.
    /// This is an OpenAI-specific helper for structured JSON output.
    /// </summary>
    public static bool IsPrimitiveOrString(Type type)
    {
        // decimal is not a primitive type in .NET, so it is checked separately. IsPrimitive itself
        // also accepts bool, char and the integer and floating-point types.
        return type.IsPrimitive || type == typeof(string) || type == typeof(decimal);
    }

    #endregion

    #region Serialiser Helpers

    /// <summary>
    /// A bare array is deserialized directly. An object with exactly one property whose value is an
    /// array, such as {"items":[...]}, yields that inner array. Any other shape, including objects
    /// with several keys, is deserialized whole. Invalid JSON throws from JToken.Parse.
    /// </summary>
    public static T DeserializeArrayOrWrapped<T>(string json)
    {
        var token = JToken.Parse(json);
        if (token is JArray)
        {
            return (T)Utils.JsonUtils.DeserializeFromAI<T>(json);
        }
        else if (token is JObject jObj && jObj.Count == 1)
        {
            var first = jObj.Properties().First();
            if (first.Value is JArray)
            {
                return (T)Utils.JsonUtils.DeserializeFromAI<T>(first.Value.ToString());
            }
        }
        // Otherwise, attempt normal deserialization
        return (T)Utils.JsonUtils.DeserializeFromAI<T>(json);
    }

    #endregion
}
