using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace AILib.Internal
{

    /// <summary>
    /// Registry for managing tool functions and their schemas
    /// </summary>
    public class RealTimeToolRegistry
    {
        /// <summary>
        /// Tools are keyed by schema function name, while schemas are keyed by the method's
        /// signature string, or by the given name for temporary functions.
        /// </summary>
        private readonly ConcurrentDictionary<string, Delegate> tools = new();
        private readonly ConcurrentDictionary<string, object> toolSchemas = new();
        
        /// <summary>
        /// Get all registered tool schemas
        /// </summary>
        public IReadOnlyDictionary<string, object> ToolSchemas => toolSchemas;
        
        /// <summary>
        /// Get number of registered tools
        /// </summary>
        public int ToolCount => tools.Count;
                
        /// <summary>
        /// Register a function tool with automatic schema generation
        /// </summary>
        public Action RegisterTool(Delegate function)
        {
            // The helper may already store the schema in the dictionary; the assignment below
            // makes sure the entry exists under the method signature.
            var schema = OpenAIJsonHelper.CacheFunctionSchema(function, toolSchemas);
            toolSchemas[function.Method.ToString()] = schema;
            var functionName = OpenAIJsonHelper.GetSchemaFunctionName(function);
            // A second delegate with the same schema name replaces the first in tools.
            tools[functionName] = function;
            // The returned action lets the caller undo this registration without keeping the
            // delegate around.
            return () => UnregisterTool(function);
        }
        
        /// <summary>
        /// Unregister a function tool
        /// </summary>
        public void UnregisterTool(Delegate function)
        {
            var functionName = OpenAIJsonHelper.GetSchemaFunctionName(function);
            tools.TryRemove(functionName, out _);
            toolSchemas.TryRemove(function.Method.ToString(), out _);
        }
        
        /// <summary>
        /// Try to get a registered tool
        /// </summary>
        public bool TryGetTool(string functionName, out Delegate tool)
        {
            return tools.TryGetValue(functionName, out tool);
        }

        /// <summary>
        /// Looks up by direct key first, which covers temporary functions, then through the tool's
        /// method signature for regular tools.
        /// </summary>
        public object GetToolSchema(string functionName)
        {
            if (toolSchemas.TryGetValue(functionName, out object schema))
            {
                return schema;
            }
            
            if (TryGetTool(functionName, out var tool) && toolSchemas.TryGetValue(tool.Method.ToString(), out schema))
            {
                return schema;
            }
            
            return null;
        }
        
        /// <summary>
        /// Register a temporary function (for ephemeral requests)
        /// </summary>
        public void RegisterTemporaryFunction(Delegate function, string functionName, object functionSchema)
        {
            // Unlike RegisterTool, both entries share the given name, so
            // UnregisterTemporaryFunction can remove them by name alone.
            tools[functionName] = function;
            toolSchemas[functionName] = functionSchema;
        }
        
        /// <summary>
        /// Remove temporary function registration
        /// </summary>
        public void UnregisterTemporaryFunction(string functionName)
        {
            tools.TryRemove(functionName, out _);
            toolSchemas.TryRemove(functionName, out _);
        }
        
        /// <summary>
        /// Build tools array for OpenAI API
        /// </summary>
        public object[] BuildToolsArray()
        {
            var list = new List<object>();
            foreach (var schemaObj in toolSchemas.Values)
            {
                // If already in the OpenAI tools format (has "type"), use directly
                if (RealTimeHelpers.HasProperty(schemaObj, "type"))
                {
                    list.Add(schemaObj);
                    continue;
                }
                // Schemas without a type are read by reflection; a missing name, description or
                // parameters property yields null, which the sender then omits.
                var t = schemaObj.GetType();
                var wrapped = new
                {
                    type = "function",
                    name = t.GetProperty("name")?.GetValue(schemaObj),
                    description = t.GetProperty("description")?.GetValue(schemaObj),
                    parameters = t.GetProperty("parameters")?.GetValue(schemaObj)
                };
                list.Add(wrapped);
            }
            return list.ToArray();
        }
    }

}
