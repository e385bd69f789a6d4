/*
 * Runs function calls requested by the model against delegates in the tool registry. It maps the
 * JSON arguments to parameters, invokes the delegate and awaits a UniTask result if one is
 * returned, then serializes the output. Outputs go back to the conversation only for non-ephemeral
 * requests. The returned flag tells the caller whether the model should be asked for a follow-up
 * response.
 */
using System;
using System.Reflection;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utils;

namespace AILib.Internal
{
    /// <summary>
    /// Handles tool/function execution for realtime API
    /// </summary>
    public class RealTimeToolExecutor
    {
        public const string DefaultSuccessOutput = "Operation completed successfully";
        private readonly RealTimeToolRegistry toolRegistry;
        private readonly RealTimeTransport transport;
        private readonly RealTimeLoggingConfig loggingConfig;
        private readonly Action<string, string, object[]> onFunctionCalled;
        
        public RealTimeToolExecutor(
            RealTimeToolRegistry toolRegistry,
            RealTimeTransport transport,
            RealTimeLoggingConfig loggingConfig,
            Action<string, string, object[]> onFunctionCalled)
        {
            this.toolRegistry = toolRegistry;
            this.transport = transport;
            this.loggingConfig = loggingConfig;
            this.onFunctionCalled = onFunctionCalled;
        }

        /// <summary>
        /// The arguments string is parsed before the tool lookup, so malformed JSON throws even for
        /// an unknown tool; a missing tool returns null.
        /// </summary>
        public object[] Args(JObject item)
        {
            var functionName = (string)item["name"];
            var parsedArgs = JObject.Parse((string)item["arguments"]);
            if (!toolRegistry.TryGetTool(functionName, out var tool))
            {
                Debug.LogError($"Missing tool: {functionName}");
                return null;
            }
            
            return JsonSchemaBuilder.MapArguments(tool, parsedArgs);
        }
        
        /// <summary>
        /// Execute a tool call and handle its response
        /// </summary>
        public async UniTask<(bool needsResponse, string output)> ExecuteToolCall(JObject item, object[] args = null, string requestDescription = null)
        {
            // Callers may pass arguments they have already mapped; otherwise they are built from
            // the item here.
            if (args == null)
                args = Args(item);
            
            var name = (string)item["name"];
            var callId = (string)item["call_id"];
            
            if (!toolRegistry.TryGetTool(name, out var tool))
            {
                Debug.LogError($"Missing tool: {name}");
                return (false, null);
            }
            
            // Fires before the tool runs, with the call id and the mapped arguments.
            onFunctionCalled?.Invoke(name, callId, args);
            
            object output;
            try 
            {
                // dynamic invoke has extra level of overhead, using delegate.invoke didn't work
                output = tool.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the tool's own exception instead of the reflection wrapper.
                throw ex.InnerException;
            }
            
            // if it's an async method, wait for it to finish
            output = await UniTaskUtils.AwaitIfUniTask(output);
            
            // A null result, as from a void method, is reported as DefaultSuccessOutput.
            var outputString = output == null ? DefaultSuccessOutput : JsonUtils.SerializeForAI(output);
            
            // Ephemeral requests send no output, so the persistent conversation is not changed.
            if (!transport.IsCurrentRequestEphemeral)
                await transport.SendFunctionOutput(callId, outputString);

            // Special-case: GetResponse should NEVER trigger a follow-up response.create
            // This prevents infinite recursion where GetResponse -> response.create -> function_call_output -> response.create -> ...
            bool needsNewResponse = name != "GetResponse";

            // The attribute is read from the delegate's target method, so it must be on the
            // registered method itself.
            var noResponseAttribute = tool.Method.GetCustomAttribute<DoesntNeedResponseFromAIAttribute>();
            if (noResponseAttribute != null) needsNewResponse = false;

            // For ephemeral requests, avoid starting a second turn from the function call; the
            // structured response.output_item.done + response.done will drive ResponseCompleted.
            if (transport.IsCurrentRequestEphemeral)
                needsNewResponse = false;
            
            if (loggingConfig.LogMessages)
                Debug.Log($"[RealTime] post-tool {name} attr_noResponse={needsNewResponse} ephemeral={transport.IsCurrentRequestEphemeral}");
            
            // needsResponse is true only when the tool is not "GetResponse", lacks the attribute
            // and the request is not ephemeral.
            return (needsNewResponse, outputString);
        }
        
        /// <summary>
        /// A single argument is logged through its ToString; two or more are logged as indented
        /// JSON under "Arguments:".
        /// </summary>
        private static void LogToolCall(string name, object[] args, string requestDescription)
        {
            var argsJson = args.Length == 1 ? args[0]?.ToString() : "Arguments:\n" + JsonConvert.SerializeObject(args, Formatting.Indented);
            var description = !string.IsNullOrEmpty(requestDescription) ? $"{requestDescription} ({name})" : name;
            Debug.Log($"<b><color=#00FFFF>==OpenAI Tool Call: {description}==</color></b>\n" + argsJson);
        }
    }
}
