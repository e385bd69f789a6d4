/*
 * Exposes a realtime model session through the ILLM interface. Connect creates a tool registry, a
 * transport and a tool executor that share that registry, so anything that touches them needs
 * Connect to have run first. Get<T> registers a temporary GetResponse function whose callback
 * stores the typed answer, pushes the session update, sends the query with that tool forced, and
 * runs the returned calls through ExecuteToolCalls. It throws when the function was never called,
 * and hands validation to UniTaskValidator. Requests wait on the IsDoingStuff flag, and
 * ExecuteToolCalls validates arguments, re-prompts on bad ones and chains follow-up responses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using AILib.Internal;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace AILib
{
    public class OpenAIRealTimeClient : ILLM
    {
        /// <summary>
        /// Static and shared by every instance; it is read only inside Connect, as the last
        /// argument to transport.Connect, so changing it affects only later connections.
        /// </summary>
        public static bool USEDIRECT = false;

        /// <summary>
        /// One config object is handed to both the transport and the executor, and ExecuteToolCalls
        /// reads its LogMessages flag, so toggling it affects all three.
        /// </summary>
        private readonly RealTimeLoggingConfig loggingConfig = new RealTimeLoggingConfig();
        
        private RealTimeToolRegistry toolRegistry;
        private RealTimeTransport transport;
        private RealTimeToolExecutor toolExecutor;
        /// <summary>
        /// Static, so request numbers keep rising across all client instances and only label log
        /// lines and warnings.
        /// </summary>
        private static int requestIdCounter = 0;
        /// <summary>
        /// Holds the running request's number between the flag being set and the finally block. It
        /// drives the concurrency warning and the "#id" tag in response logs, which shows "?" when
        /// it is null.
        /// </summary>
        private int? activeRequestId = null;

        public string Model { get; private set; }
        public event Action<string> OnError;
        public event Action<string, string, object[]> OnFunctionCalled;
        public DreamEvent AICallMadeEvent { get; } = new DreamEvent();
        
        /// <summary>
        /// Reports false before Connect, because transport is still null then.
        /// </summary>
        public bool IsConnected => transport?.IsConnected ?? false;
        /// <summary>
        /// Works as a one-at-a-time gate: Get&lt;T&gt; and GetToolCallsOnly wait until it is false,
        /// set it, and clear it in finally.
        /// </summary>
        public bool IsDoingStuff { get; private set; }
        public string SessionId => transport?.SessionId;
        public string ConversationId => transport?.ConversationId;

        /// <summary>
        /// Each call builds a fresh registry, transport and executor, so tools registered on an
        /// earlier connection are not carried over. The callbacks read OnError and OnFunctionCalled
        /// when they fire, so handlers added after Connect still receive events.
        /// </summary>
        public async UniTask Connect(
            string model = "gpt-realtime",
            string service = "openai", RealTimeContext context = RealTimeContext.Game)
        {
            Model = model;

            toolRegistry = new RealTimeToolRegistry();
            transport = new RealTimeTransport(
                toolRegistry, loggingConfig,
                getGameId: () => AIGameDefinition.CurrentGameId,
                onError: msg => OnError?.Invoke(msg)
            );
            toolExecutor = new RealTimeToolExecutor(
                toolRegistry, transport, loggingConfig,
                onFunctionCalled: (name, callId, args) => OnFunctionCalled?.Invoke(name, callId, args)
            );

            await transport.Connect(model, service, context, USEDIRECT);
        }

        /// <summary>
        /// Needs Connect first, since transport is null until then.
        /// </summary>
        public async UniTask Disconnect() => await transport.Disconnect();

        // Function calling
        public IDisposable RegisterTool(Delegate function) 
            => new ToolRegistration(toolRegistry.RegisterTool(function));
        
        public void UnregisterTool(Delegate function) 
            => toolRegistry.UnregisterTool(function);

        public async Task UpdateSession(string instructions = null, string[] modalities = null, string voice = null) 
            => await transport.UpdateSession(instructions, modalities, voice);

        // ILLM API - matches existing signatures
        public async UniTask<T> Get<T>(ContextMode contextMode, string query, string logTitle = null,
            Texture2D[] images = null, int maxImageDimension = 1024, string instructions = null,
            Func<T, UniTask<string>> validate = null)
        {
            // A simulated failure returns default(T) before any waiting or flag changes, so it
            // never blocks other requests.
            if (FailSimulator.ShouldFail(logTitle ?? query)) return default(T);

            // Check concurrent active requests
            int requestId = ++requestIdCounter;
            // This only warns; the new request is not rejected and still waits below.
            if (activeRequestId.HasValue)
            {
                UnityEngine.Debug.LogWarning(
                    $"<b><color=red>[AI CONCURRENT REQUEST]</color></b> Request #{requestId} starting while #{activeRequestId} is still active! Query: {logTitle ?? query}");
            }

            if (IsDoingStuff)
            {
                UnityEngine.Debug.LogWarning("Get<T> is already doing stuff when query issued: " + query);
            }

            // Suspends until the earlier request's finally block clears the flag; the flag is then
            // set straight away for this request.
            await UniTask.WaitWhile(() => IsDoingStuff);

            IsDoingStuff = true;
            activeRequestId = requestId;
            try
            {
                string title = logTitle ?? query;
                Stopwatch stopwatch = Stopwatch.StartNew();
                UnityEngine.Debug.Log($"<b><color=yellow>=={Model} Request #{requestId}: {title}==</color></b>\nConversationId: {ConversationId}\nContextMode: {contextMode}\n{query}");

                AICallMadeEvent.Invoke();

                // Both locals are captured by the GetResponse callbacks below, and executing that
                // tool during ExecuteToolCalls is what fills them.
                T capturedResult = default(T);
                bool resultCaptured = false;

                // Register function that captures the decision
                string functionName = "GetResponse";
                // Builds the GetResponse schema from an Action<T> delegate; the same capture logic
                // is registered below as the callable function.
                var functionSchema =
                    JsonSchemaBuilder.BuildFunctionSchema((Action<T>)(value =>
                    {
                        capturedResult = value;
                        resultCaptured = true;
                    }), functionName);


                // Build full tool schema with name/type for forcing
                var toolSchemaObj = functionSchema.GetType().GetProperty("parameters")?.GetValue(functionSchema);
                // Wraps the parameters of the built schema, read by reflection from a property
                // named "parameters", into a function-tool shape and passes it to Send as the
                // forced tool. If that property is missing, parameters is null.
                object fullToolSchema = new
                {
                    type = "function",
                    name = functionName,
                    parameters = toolSchemaObj
                };

                // Registers the capturing function under GetResponse so the executor can run it
                // when the model calls it; it is removed again after the validated result is
                // returned.
                toolRegistry.RegisterTemporaryFunction(
                    (Action<T>)(value =>
                    {
                        capturedResult = value;
                        resultCaptured = true;
                    }),
                    functionName,
                    functionSchema
                );

                // Update session with only this function
                await transport.UpdateSession();

                // Make request with validation
                string effectiveInstructions = instructions ?? $"Call {functionName} with your answer.";
                // Only ContextMode.Ephemeral asks the transport for an ephemeral send; Persistent
                // sends into the ongoing conversation.
                bool ephemeralRequested = (contextMode == ContextMode.Ephemeral);
                // UniTaskValidator.Do receives the attempt lambda and the caller's validate
                // function. Each run of the lambda either returns capturedResult or throws an
                // LLMException that carries the last request and response text.
                T result = await UniTaskValidator.Do(
                    query,
                    async (q) =>
                    {
                        // Resetting before each attempt stops a value captured by an earlier
                        // attempt from counting as this attempt's answer.
                        resultCaptured = false;
                        string lastRequest = $"Query: {q}\nInstructions: {effectiveInstructions}";
                        string lastResponse = null;

                        try
                        {
                            var response = await transport.Send(q, images, effectiveInstructions, ephemeralRequested, fullToolSchema, maxImageDimension);
                            
                            // Capture response details for error reporting
                            lastResponse = $"Text: {response.Text}\nFunctionCalls: {response.FunctionCalls.Count}";
                            if (response.FunctionCalls.Count > 0)
                            {
                                // Adds the names of the returned calls so an error report shows
                                // what the model chose instead of, or besides, GetResponse.
                                lastResponse += $"\nFunctionCallDetails: {string.Join(", ", response.FunctionCalls.Select(f => (string)f["name"]))}";
                            }

                            // Runs every returned call, GetResponse included, plus any follow-up
                            // rounds, so resultCaptured can only be true after this completes.
                            await ExecuteToolCalls(response, title, stopwatch);
                        }
                        catch (LLMException e)
                        {
                            // Enhance with context if provider didn't set it
                            if (string.IsNullOrEmpty(e.LastRequest) || string.IsNullOrEmpty(e.LastResponse))
                            {
                                // Fills in only the missing side. For example, if the provider set
                                // LastRequest but left LastResponse null, the local response
                                // summary is used and the original exception becomes the inner
                                // one.
                                string request = e.LastRequest ?? lastRequest;
                                string response = e.LastResponse ?? lastResponse;
                                throw new LLMException(e.Message, e.ErrorType, request, response, e);
                            }
                            // When both fields are already set, the exception is rethrown
                            // unchanged, keeping its stack.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Wrap unexpected exceptions
                            throw new LLMException($"RealTime request failed: {ex.Message}", "RealTimeError", 
                                lastRequest, lastResponse, ex);
                        }

                        // The model answered, but neither the direct calls nor the follow-ups
                        // invoked GetResponse, so this attempt fails with FunctionNotCalled.
                        if (!resultCaptured)
                        {
                            throw new LLMException($"AI did not call {functionName}", "FunctionNotCalled", 
                                lastRequest, lastResponse);
                        }

                        return capturedResult;
                    },
                    validate
                );

                // Cleanup
                toolRegistry.UnregisterTemporaryFunction(functionName);
                // Pushes the session again now that the temporary function is gone.
                await transport.UpdateSession();

                return result;
            }
            finally
            {
                // Runs even when an attempt throws, so requests waiting on the flag always get to
                // continue.
                IsDoingStuff = false;
                activeRequestId = null;
            }
        }

        public async Task<T> Get<T>(string query, string logTitle, AILogType logType,
            PelnoRo.ImageData[] images = null, int maxImageDimension = 1024, string instructions = null,
            string threadId = "Default", Func<T, Task<string>> validate = null, System.Threading.CancellationToken ct = default)
        {
            // A null threadId maps to Ephemeral, and any other value maps to Persistent. "Default"
            // and every other name therefore share one persistent context, because thread ids are
            // not used further.
            var contextMode = threadId == null ? ContextMode.Ephemeral : ContextMode.Persistent;
            // Converts ImageData to textures and wraps a Task-based validator as a UniTask; a null
            // validator stays null.
            return await Get<T>(contextMode, query, logTitle, images?.ToTextures(), maxImageDimension, instructions,
                validate == null ? null : (Func<T, UniTask<string>>)(v => validate(v).AsUniTask()));
        }

        public Task<T> Get<T>(string query, string logTitle, AILogType logType,
            ImageWithPrompt[] imagesWithPrompts, int maxImageDimension = 1024, string instructions = null,
            string threadId = "Default", Func<T, Task<string>> validate = null, System.Threading.CancellationToken ct = default)
        {
            // Always throws, so callers must use the ImageData[] overload instead.
            throw new NotImplementedException("OpenAIRealTimeClient doesn't support ImageWithPrompt[] yet");
        }

        public Task StoreContextOnly(string query, AILogType logType, PelnoRo.ImageData[] images = null, int maxImageDimension = 1024, string logTitle = null, string threadId = "Default")
        {
            // Always throws; this client cannot store context without running a request.
            throw new NotImplementedException("Realtime client doesn't support StoreContextOnly - use UpdateContext instead");
        }

        public void ResetConversation(string threadId = null)
        {
            // Realtime client: no per-thread support yet
        }

        public void ForkThread(string parentThreadId, string newThreadId)
        {
            // Realtime client: no per-thread support yet
        }

        /// <summary>
        /// Uses the same gating, logging and event steps as Get&lt;T&gt;, but registers no
        /// temporary function and forces no tool, and returns nothing.
        /// </summary>
        public async Task GetToolCallsOnly(ContextMode contextMode, string query, string logTitle, AILogType logType,
            PelnoRo.ImageData[] images = null, int maxImageDimension = 1024, string instructions = null)
        {
            // Check concurrent active requests
            if (FailSimulator.ShouldFail(logTitle ?? query)) return;

            int requestId = ++requestIdCounter;
            if (activeRequestId.HasValue)
            {
                UnityEngine.Debug.LogWarning(
                    $"<b><color=red>[AI CONCURRENT REQUEST]</color></b> Request #{requestId} starting while #{activeRequestId} is still active! Query: {logTitle ?? query}");
            }

            if (IsDoingStuff)
            {
                UnityEngine.Debug.LogWarning("Get<T> is already doing stuff when query issued: " + query);
            }

            await UniTask.WaitWhile(() => IsDoingStuff);

            IsDoingStuff = true;
            activeRequestId = requestId;
            try
            {
                string title = logTitle ?? query;
                Stopwatch stopwatch = Stopwatch.StartNew();
                UnityEngine.Debug.Log($"<b><color=yellow>=={Model} Request #{requestId}: {title}==</color></b>\nConversationId: {ConversationId}\nContextMode: {contextMode}\n{query}");

                AICallMadeEvent.Invoke();

                bool ephemeral = (contextMode == ContextMode.Ephemeral);
                // With forcedToolSchema null the model may call any registered tool or none; those
                // calls are run for their side effects.
                await SendAndExecuteTools(query, title, images?.ToTextures(), instructions, ephemeral, null, maxImageDimension, stopwatch);
            }
            finally
            {
                IsDoingStuff = false;
                activeRequestId = null;
            }
        }

        private async UniTask SendAndExecuteTools(string text, string title,
            Texture2D[] images = null, string instructions = null, bool ephemeral = false, object forcedToolSchema = null, int maxImageDimension = 1024, Stopwatch stopwatch = null)
        {
            // Sends first and only then executes, so the calls come from this single response plus
            // any follow-ups ExecuteToolCalls requests.
            var result = await transport.Send(text, images, instructions, ephemeral, forcedToolSchema, maxImageDimension);
            await ExecuteToolCalls(result, title, stopwatch);
        }

        /// <summary>
        /// Runs a batch of calls in order, validating each one against the registered delegate's
        /// parameters. Rejected calls are re-prompted and their replacements are appended to the
        /// same list. After the batch, it recurses on a follow-up response when the last executed
        /// tool asks for one.
        /// </summary>
        private async UniTask ExecuteToolCalls(RealTimeResponse result, string title, Stopwatch stopwatch = null)
        {
            // Make a list we can iterate by index even if new calls arrive
            var calls = result.FunctionCalls.ToList();
            // Counts failures across the whole batch, not per call, so the retry limit is shared
            // by all calls in it.
            int validationFailures = 0;
            // Overwritten by each executed call, so the follow-up decision rests on the last call
            // that actually ran.
            bool executed = false;
            var reqTag = activeRequestId.HasValue ? $"#{activeRequestId}" : "?";

            for (int i = 0; i < calls.Count; i++)
            {
                var call = calls[i];
                // Both fields are read by key; call_id is what the executor uses to answer this
                // specific call.
                var name = (string)call["name"];
                var callId = (string)call["call_id"];
                var args = toolExecutor.Args(call);

                // Validate args before executing
                if (toolRegistry.TryGetTool(name, out var del))
                {
                    var validationResult = Validator.ValidateArgs(args, name, del?.Method.GetParameters());
                    if (validationResult != null)
                    {
                        // Log validation failure
                        var argsStr = args.Length > 0 
                            ? TextUtils.ToStringPretty(TextUtils.NewlineList(args.Select((a, idx) => $"Arg {idx}: {TextUtils.ToStringPretty(a, 0)}"), 1)) 
                            : "(no args)";
                        AIDebugLogger.LogResponse(
                            $"<color=red>VALIDATION FAILED</color> {reqTag}: {name} ({title})", 
                            $"{argsStr}\n\n<color=orange>Error:</color> {validationResult}",
                            stopwatch?.ElapsedMilliseconds / 1000f);
                        
                        // invalid args: retry the SAME function
                        var schema = toolRegistry.GetToolSchema(name);

                        // The validation message is sent back as the user text while the same
                        // tool's schema is forced, at most DEFAULT_MAX_RETRIES times a batch. The
                        // new calls join the list and are validated in turn.
                        if (validationFailures < LLMRetryHelper.DEFAULT_MAX_RETRIES)
                        {
                            var response = await transport.Send(validationResult, forcedToolSchema: schema);
                            calls.AddRange(response.FunctionCalls);
                        }

                        // The failing call is always skipped. Once the counter reaches
                        // DEFAULT_MAX_RETRIES no new prompt is sent, so that call is never
                        // executed.
                        validationFailures++;
                        continue;
                    }
                }

                // Log argument dump before execution
                {
                    // Zero args log an empty string, and one arg logs its pretty form plus the
                    // failure count. Two or more are listed as "Arg i:" lines.
                    var argsStr = args.Length switch
                    {
                        0 => $"",
                        1 => TextUtils.ToStringPretty(args[0]) + (validationFailures > 0 ? $" validation failures: {validationFailures}" : ""),
                        _ => TextUtils.ToStringPretty(TextUtils.NewlineList(args.Select((a, idx) => $"Arg {idx}: {TextUtils.ToStringPretty(a, 0)}"), 1))
                    };
                    AIDebugLogger.LogResponse($"{Model} Response {reqTag}: {name} ({title}){(validationFailures > 0 ? $" validation failures: {validationFailures}" : "")}", argsStr, stopwatch?.ElapsedMilliseconds / 1000f);
                }
                
                // Execute the tool
                var (shouldFollowUp, executeResult) = await toolExecutor.ExecuteToolCall(call, args, title);
                // Only the last executed call's flag survives to decide the follow-up.
                executed = shouldFollowUp;

                // Log tool execution result (skip null or generic success)
                if (executeResult != null && executeResult != "Operation completed successfully")
                {
                    // Null results and the literal generic success message are left out of the log
                    // to keep it short.
                    AIDebugLogger.LogResponse($"{name} Result", executeResult);
                }
            }
            
            // After the batch, request ONE follow-up only if needed
            if (executed)
            {
                // Counts calls after retries were appended, so the number can exceed the original
                // batch size.
                if (loggingConfig.LogMessages)
                    UnityEngine.Debug.Log($"[RealTime] requesting follow-up after batch of {calls.Count} tool(s)");

                Stopwatch functionWatch = Stopwatch.StartNew();

                // Asks for another model response without new user text, letting the model react
                // to the tool results that were sent.
                var followUpResult = await transport.RequestResponse();

                if (loggingConfig.LogMessages)
                    UnityEngine.Debug.Log($"[RealTime] follow-up received functions={followUpResult.FunctionCalls.Count}");

                // Execute any new calls the model emitted in the follow-up
                await ExecuteToolCalls(followUpResult, title, functionWatch);
            }
        }
    }
}
