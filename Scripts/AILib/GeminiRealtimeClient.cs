/*
 * Runs a model conversation over one WebSocket. ConnectAsync opens the socket and starts a
 * background receive loop, and every send serializes an object to JSON and writes it as one text
 * frame. Registered delegates become tool declarations in a setup message, and incoming
 * functionCall parts are mapped back onto those delegates and invoked. Typed requests (Get, Call)
 * register a temporary tool whose invocation completes a completion source, so their answer
 * arrives as a tool call. GetToolCallsOnly instead waits for a message flagged done and returns
 * the text streamed before it. Fields such as currentRequestDescription, aggregatedText and
 * responseTimer are shared by all requests, and the assertion in GetToolCallsOnlyInternal expects
 * only one such request at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AILib.Internal;
using Cysharp.Threading.Tasks;
using PelnoRo;
using GLTFast;
using Microsoft.CognitiveServices.Speech.Transcription;
using Newtonsoft.Json.Linq;
using Utils;
using ImageData = PelnoRo.ImageData;

namespace AILib
{
	/// <summary>
	/// Implements ILLM over a single socket connection. Most request state lives in fields rather
	/// than per call, so overlapping requests share log descriptions, gathered text and timers.
	/// </summary>
	public class GeminiRealtimeClient : ILLM
	{
		/// <summary>
		/// Placed in the query string of the connection URI by ConnectAsync; the constructor
		/// refuses null.
		/// </summary>
		private readonly string apiKey;
		/// <summary>
		/// Created by ConnectAsync; IsConnected and every send read it.
		/// </summary>
		private ClientWebSocket ws;
		/// <summary>
		/// Linked to AppLifecycle.Token, so either cancelling this or app shutdown stops the
		/// receive loop; DisconnectAsync does nothing while it is null.
		/// </summary>
		private CancellationTokenSource cts;
		/// <summary>
		/// Non-null only while a GetToolCallsOnly request waits; HandleMessage clears it and
		/// completes it with the gathered text when a done message arrives.
		/// </summary>
		private UniTaskCompletionSource<string> responseDoneTcs;
		/// <summary>
		/// Replaced on each UpdateSessionAsync and completed as soon as that setup message has been
		/// written to the socket.
		/// </summary>
		private UniTaskCompletionSource<bool> sessionUpdatedTcs;
		/// <summary>
		/// Keyed by the "Call_"-prefixed tool name, so HandleToolCall can hand a Call() result to
		/// its awaiting caller instead of sending it back to the model; created on first use by
		/// DoCall.
		/// </summary>
		private ConcurrentDictionary<string, RealtimeCallContext> pendingCalls;
		/// <summary>
		/// Set by RegisterTool and UnregisterTool while connected, consumed after the next done
		/// message, and cleared by any UpdateSessionAsync because that message already carries the
		/// current tool set.
		/// </summary>
		private bool sessionUpdatePending;
		/// <summary>
		/// Started per request and stopped on the done message; HandleToolCall reads its elapsed
		/// time while it still runs.
		/// </summary>
		private Stopwatch responseTimer;
		
		#region ILLM Implementation State
		
		// Conversation context management - similar to OpenAIRealtimeClient but adapted for Gemini
		private const string CONTEXT_ITEM_ID = "game_context";
		/// <summary>
		/// Set to true once UpdateGameState has sent a context.
		/// </summary>
		private bool contextExists;
		
		// Current request tracking for debug logging
		private string currentRequestDescription;
		
		// Model name for debug logging
		private string modelName;
		
		#endregion

		/// <summary>
		/// Receives the full gathered text each time a done message arrives.
		/// </summary>
		public Action<string> OnResponseCompleted;
		/// <summary>
		/// Receives each text part as it arrives, before it is appended to aggregatedText.
		/// </summary>
		public Action<string> OnTextDelta;
		/// <summary>
		/// Receives the indented JSON of a message, but only when AIDebugLogger.LogRealTimeMessage
		/// returns true for it.
		/// </summary>
		public Action<string> OnMessage;

		/// <summary>
		/// Raised by LogAndNotifyError for receive, parse and handler failures in the receive loop.
		/// </summary>
		public event Action<string> OnError;
		/// <summary>
		/// Raised with the tool name, a fresh Guid string and the mapped arguments before the tool
		/// is invoked.
		/// </summary>
		public event Action<string, string, object[]> OnFunctionCalled;

		/// <summary>
		/// Only GetToolCallsOnlyInternal sets responseDoneTcs, so a pending Get or Call does not
		/// count as waiting here.
		/// </summary>
		public bool IsWaitingForResponse => responseDoneTcs != null;
		public bool IsConnected => ws != null && ws.State == WebSocketState.Open;
		public bool IsDoingStuff => IsWaitingForResponse;

		/// <summary>
		/// Keyed by the name the model returns in functionCall.name; HandleToolCall finds delegates
		/// only through this key.
		/// </summary>
		private readonly ConcurrentDictionary<string, System.Delegate> tools = new ConcurrentDictionary<string, System.Delegate>();
		/// <summary>
		/// RegisterTool keys entries by Method.ToString(), while temporary tools use their function
		/// name; UpdateSessionAsync reads only the values, so the key form matters only for
		/// removal.
		/// </summary>
		private readonly ConcurrentDictionary<string, object> toolSchemas = new ConcurrentDictionary<string, object>();
		
		/// <summary>
		/// Invoked once at the start of each Get and GetToolCallsOnly request.
		/// </summary>
		public DreamEvent AICallMadeEvent { get; } = new DreamEvent();

		public GeminiRealtimeClient(string apiKey = null)
        {
            // A null key throws at construction, so apiKey is never null later.
            this.apiKey = apiKey ?? throw new InvalidOperationException("GeminiRealtimeClient requires apiKey parameter - direct Google API access is no longer supported. All Gemini calls must go through backend.");
        }

        public Task UpdateSession(string instructions = null, string[] modalities = null, string voice = null)
        {
            // Task wrapper over the UniTask version for callers that need a plain Task.
            return UpdateSessionAsync(instructions, modalities, voice).AsTask();
        }
        
        /// <summary>
        /// Builds a setup message with a fixed model name, an optional system instruction and the
        /// current tool declarations, then sends it.
        /// </summary>
        public async UniTask UpdateSessionAsync(string instructions = null, string[] modalities = null, string voice = null)
        {
            // The caller's description is saved and restored so that logs for a request that
            // updates the session mid-way stay attributed to that request.
            string previousRequestDescription = currentRequestDescription;
            currentRequestDescription = "Update Session";
			// Cleared before sending because this message already includes every tool registered
			// so far.
			sessionUpdatePending = false;

			sessionUpdatedTcs = new UniTaskCompletionSource<bool>();

			// Local list that hides the tools field; it holds wrapped declarations, not delegates.
			var tools = new List<object>();
            foreach (var schemaObj in toolSchemas.Values)
            {
                // Schemas without a public "type" property are skipped. Each kept schema becomes
                // its own entry with a one-element functionDeclarations array, so two schemas give
                // a tools array of two objects, each declaring one function.
                if (HasProperty(schemaObj, "type"))
                {
                    // Reflection reads the members so anonymous schema objects work; a missing
                    // member yields null in the declaration.
                    var schemaType = schemaObj.GetType();
                    var name = schemaType.GetProperty("name")?.GetValue(schemaObj);
                    var description = schemaType.GetProperty("description")?.GetValue(schemaObj);
                    var parameters = schemaType.GetProperty("parameters")?.GetValue(schemaObj);

                    var functionDecl = new[]
                    {
                        new { 
                            name = name, 
                            description = description, 
                            parameters = parameters 
                        }
                    };
                    tools.Add(new { functionDeclarations = functionDecl });
                }
            }

            var updateEvent = new Dictionary<string, object>
            {
                { "setup", new Dictionary<string, object>
                    {
						// Model name for session configuration
						{ "model", "gemini-2.0-flash-exp" }
					}
                }
            };

            // With null instructions the systemInstruction key is left out of the setup message.
            if (instructions != null)
            {
                ((Dictionary<string, object>)updateEvent["setup"])["systemInstruction"] = new { parts = new[] { new { text = instructions } } };
            }

            // With no usable schemas the tools key is left out.
            if (tools.Count > 0)
            {
                ((Dictionary<string, object>)updateEvent["setup"])["tools"] = tools.ToArray();
            }

            await SendAsync(updateEvent);
			// Completed after the send finishes, not on any reply from the server.
			sessionUpdatedTcs?.TrySetResult(true);
			
			// Restore original request description instead of clearing it
			currentRequestDescription = previousRequestDescription;
        }

        /// <summary>
        /// Executes a temporary function call that is only valid for this specific request.
        /// Registers the function; the caller removes it afterwards.
        /// </summary>
        private async UniTask ExecuteTemporaryFunction(System.Delegate function, string functionName, string prompt, string instructions, bool required = false, UnityEngine.Texture2D[] images = null)
        {
			// Reset here so text from the previous response is not carried into this one.
			aggregatedText = "";
				
			// Register the temporary function
			var schemaObj = JsonSchemaBuilder.BuildFunctionSchema(function, functionName);
			tools[functionName] = function;
			toolSchemas[functionName] = schemaObj;

			// Update session to include the new function
			await UpdateSessionAsync(instructions);

            // Send the prompt
			await SendContentAsync(prompt, images);
        }

        /// <summary>
        /// Registers the delegate as Call_&lt;schema name&gt; and awaits a completion source that
        /// HandleToolCall completes with the tool's result string or faults with its exception. If
        /// GetSchemaFunctionName yields SetScore, the model is told to call Call_SetScore.
        /// </summary>
        private async UniTask<string> DoCall(System.Delegate function, string prompt)
        {
            currentRequestDescription = "Call " + function.Method.Name;
			var tcs = new UniTaskCompletionSource<string>();
			var functionId = "Call_" + OpenAIJsonHelper.GetSchemaFunctionName(function);
            // Created here on first use; HandleToolCall checks it for null before using it.
            pendingCalls ??= new ConcurrentDictionary<string, RealtimeCallContext>();
            pendingCalls[functionId] = new RealtimeCallContext { Function = function, task = tcs };
            
            // Sent as the session's system instruction, so it replaces any instruction sent
            // earlier.
            string instructions = "You must call '" + functionId + "', but you should also call other tools as needed by the game, either before or after '" + functionId + "' is called. Do not output text unless the function returns a value to report.";
			await ExecuteTemporaryFunction(function, functionId, prompt, instructions);

			// Resumes only once the model has invoked the temporary tool.
			var result = await tcs.Task;
            
			// Removal is local only; no setup message is sent here, so the server keeps the last
			// declared tool set until the next UpdateSessionAsync.
			pendingCalls.TryRemove(functionId, out _);
			CleanupTemporaryFunction(functionId);
			currentRequestDescription = null;
			return result;
        }

        private void CleanupTemporaryFunction(string functionName)
        {
            tools.TryRemove(functionName, out _);
            toolSchemas.TryRemove(functionName, out _);
        }

        /// <summary>
        /// Stores the schema under Method.ToString() and the delegate under its schema name, the
        /// name the model will send back. The returned handle calls UnregisterTool when disposed.
        /// </summary>
        public IDisposable RegisterTool(System.Delegate function)
        {
            var schemaObj = OpenAIJsonHelper.CacheFunctionSchema(function, toolSchemas as IDictionary<string, object>);
            toolSchemas[function.Method.ToString()] = schemaObj;

            var functionName = OpenAIJsonHelper.GetSchemaFunctionName(function);
            tools[functionName] = function;

			// While connected no setup message is sent now; the update is flagged and sent after
			// the next done message. While disconnected nothing is flagged, and the next
			// UpdateSessionAsync includes the tool.
			if (IsConnected && !sessionUpdatePending)
			{
				// Schedule session update for later when no requests are active
				sessionUpdatePending = true;
			}

			return new ToolRegistration(() => UnregisterTool(function));
        }

        /// <summary>
        /// Removes function from the session. Will also respect pending session updates to ensure no confusion arises from the server.
        /// </summary>
        /// <param name="function"></param>
        public void UnregisterTool(System.Delegate function)
        {
            // Uses the same two keys RegisterTool wrote, so both entries are removed.
            var functionName = OpenAIJsonHelper.GetSchemaFunctionName(function);
			tools.TryRemove(functionName, out _);
			toolSchemas.TryRemove(function.Method.ToString(), out _);
			if (IsConnected && !sessionUpdatePending)
			{
				// Schedule session update for later when no requests are active
				sessionUpdatePending = true;
			}
        }

        
        /// <summary>
        /// Actual implementation of the Get method.
        /// </summary>
        private async UniTask<T> GetInternal<T>(string query, string logTitle = null, UnityEngine.Texture2D[] images = null, int maxImageDimension = 1024, string instructions = null)
        {
            // Uses one fixed tool name, GetResponse, whose Action<T> completes tcs with the
            // argument the model supplies, so the typed answer arrives as a tool call. Since the
            // name is fixed, each request overwrites the same entry.
            currentRequestDescription = logTitle ?? query;
			var tcs = new UniTaskCompletionSource<T>();
			
			// Use a consistent function name - "GetResponse" for single-shot requests
			string functionName = "GetResponse";
			// Timing and the yellow console line start before anything is sent, so the logged time
			// includes the session update.
			responseTimer = Stopwatch.StartNew();
			UnityEngine.Debug.Log("<b><color=yellow>==" + modelName + " Realtime Request: " + currentRequestDescription + "==</color></b>\n" + query);
			
			AICallMadeEvent.Invoke();
			await ExecuteTemporaryFunction(new Action<T>((T value) => { tcs.TrySetResult(value); }), functionName, query, instructions, true, images);

			// Resumes when the model calls GetResponse and HandleToolCall invokes the lambda with
			// the mapped value.
			var result = await tcs.Task;
			CleanupTemporaryFunction(functionName);
			currentRequestDescription = null;
			return result;
        }

        public async UniTask ConnectAsync(string model = "gemini-2.0-flash-exp")
		{
            // Store model for proper logging
            modelName = model;
            
            ws = new ClientWebSocket();
            // The model segment and key go into the URI, so the model chosen here must match the
            // one the setup messages name.
            string uri = $"wss://generativelanguage.googleapis.com/v1alpha/models/{model}:streamGenerateContent?key={apiKey}";
            await ws.ConnectAsync(new Uri(uri), AppLifecycle.Token);

            // Start receive loop
            cts = CancellationTokenSource.CreateLinkedTokenSource(AppLifecycle.Token);
            // Not awaited: the loop runs in the background for the life of the connection.
            ReceiveLoopAsync();
        }

		public async UniTask DisconnectAsync()
		{
            if (cts == null) return;
            // The close handshake goes first, then cancellation stops the loop that would
            // otherwise block in ReceiveAsync.
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", AppLifecycle.Token);
            cts.Cancel();
        }

        private async UniTask SendAsync(object eventData)
        {
            await SendAsync(eventData, currentRequestDescription);
        }

        /// <summary>
        /// Serializes the event, logs it with its event type and the given description, and writes
        /// it as one complete text frame.
        /// </summary>
        private async UniTask SendAsync(object eventData, string requestDescription)
        {
			var json = JsonUtils.SerializeForAI(eventData);
            string eventType = GetEventType(eventData);
            
            // Debug logging with request type and description
            AIDebugLogger.LogRealTimeMessage(modelName + " Realtime Request", eventType, json, requestDescription);
            
            byte[] buffer = Encoding.UTF8.GetBytes(json);            
			// endOfMessage is true, so every payload goes out as a single frame whatever its size.
			await ws.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, AppLifecycle.Token);
        }

        /// <summary>
        /// Collects frame fragments in a memory stream until EndOfMessage, then parses and handles
        /// the whole message. It runs until cancellation, a close frame, or a receive exception.
        /// </summary>
        private async UniTask ReceiveLoopAsync()
        {
            // Messages larger than 4096 bytes arrive over several reads; a 10,000-byte message
            // comes in as 4096, 4096 and 1808 bytes and is parsed after the third.
            byte[] receiveBuffer = new byte[4096];
            var messageStream = new MemoryStream();

			try
			{
                WebSocketMessageType currentMessageType = WebSocketMessageType.Text;
				while (!cts.IsCancellationRequested)
				{
                    WebSocketReceiveResult result;
                    try
                    {
						// Cancellation and socket failures both surface here; the error is
						// reported and the loop returns, with the stream disposed in finally.
						result = await ws.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), cts.Token);
                    }
                    catch (Exception ex)
                    {
						LogAndNotifyError("WebSocket receive error: " + ex.Message);
                        return;
                    }

                    // A close frame from the server ends the loop without any error report.
                    if (result.MessageType == WebSocketMessageType.Close)
						break;

	                if (result.Count > 0)
                    {
                        messageStream.Write(receiveBuffer, 0, result.Count);
					}

                    if (result.EndOfMessage)
                    {
                        // Process message directly without intermediate string conversion
                        var messageBytes = messageStream.ToArray();
                        // Resetting the length keeps the stream's buffer for the next message.
                        messageStream.SetLength(0); // Reuse the existing stream

                        if (currentMessageType == WebSocketMessageType.Text)
                        {
                            // For text messages, we need the string for logging purposes
                            var jsonString = Encoding.UTF8.GetString(messageBytes);
                            
                            // Parse JSON message
                            JObject msg = null;
                            try
                            {
                                // A message that fails to parse is reported and dropped, and the
                                // loop keeps reading.
                                msg = JObject.Parse(jsonString);
							}
                            catch (Exception ex)
                            {
								LogAndNotifyError("JSON parse error: " + ex.Message);
								continue;
                            }

                            try
                            {
                                // Log using AIDebugLogger with current request description if available
                                string responseDescription = currentRequestDescription != null ? 
                                    $"Response to {currentRequestDescription}" : 
                                    modelName + " Realtime response";
                                    
                                // The logger's return value decides whether OnMessage subscribers
                                // see this message.
                                if (AIDebugLogger.LogRealTimeMessage(modelName + " Realtime Response", "gemini_response", 
                                    msg.ToString(Newtonsoft.Json.Formatting.Indented), responseDescription))
                                {
                                    OnMessage?.Invoke(msg.ToString(Newtonsoft.Json.Formatting.Indented));
                                }

                                // Errors thrown while handling are caught so one bad message does
                                // not end the loop; tool calls started with Forget run outside
                                // this catch.
                                HandleMessage(msg);
                            }
                            catch (Exception ex)
                            {
                                LogAndNotifyError("Handler error: " + ex.Message);
                            }
						}
					}
				}
			}
			finally
			{
                messageStream?.Dispose();
			}
		}

        /// <summary>
        /// Sends the deferred setup message only when one is flagged and no GetToolCallsOnly
        /// request is waiting; HandleMessage calls it after each done message.
        /// </summary>
        private async UniTask CheckAndPerformDeferredSessionUpdate()
        {
			if (sessionUpdatePending && !IsWaitingForResponse)
			{
				sessionUpdatePending = false;
                await UpdateSessionAsync();
			}
        }

        /// <summary>
        /// Writes the message to the Unity console in red, then raises OnError.
        /// </summary>
        private void LogAndNotifyError(string errorMessage)
        {
			UnityEngine.Debug.LogError($"<b><color=red>{errorMessage}</color></b>");
            OnError?.Invoke(errorMessage);
        }

        /// <summary>
        /// True when the object's type has a public instance property of that name; GetProperty can
        /// throw on an ambiguous match, which is treated as false.
        /// </summary>
        private static bool HasProperty(object obj, string propertyName)
        {
            try
            {
                var type = obj.GetType();
                var property = type.GetProperty(propertyName);
                return property != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers a "type" field, then the whole "setup" value as a string, and falls back to
        /// "unknown"; a clientContent message therefore logs as "unknown".
        /// </summary>
        private static string GetEventType(object eventData)
        {
            var json = JToken.FromObject(eventData);
            return json["type"]?.ToString() ?? json["setup"]?.ToString() ?? "unknown";
        }

        /// <summary>
        /// Reads only the first candidate. Text parts are appended and streamed, and functionCall
        /// parts start HandleToolCall without waiting. A done flag then finishes the response.
        /// </summary>
        private void HandleMessage(JObject msg)
        {
			if (msg.ContainsKey("candidates"))
            {
				var candidates = msg["candidates"] as JArray;
                if (candidates != null && candidates.Count > 0)
                {
                    var candidate = candidates[0] as JObject;
		                if (candidate?.ContainsKey("content") == true)
                    {
                        var content = candidate["content"] as JObject;
                        if (content?.ContainsKey("parts") == true)
                    {
                            var parts = content["parts"] as JArray;
                        // A part holding both text and functionCall is treated as text only.
                        foreach (JToken part in parts)
                        {
                                var partObj = part as JObject;
                            if (partObj?.ContainsKey("text") == true)
                            {
                                    string textChunk = (string)partObj["text"];
                                    aggregatedText += textChunk;
                                    OnTextDelta?.Invoke(textChunk);
                            }
                            else if (partObj?.ContainsKey("functionCall") == true)
                            {
                                    // Forget lets the tool run while the loop goes on reading, so
                                    // a done message can be handled before the tool finishes.
                                    HandleToolCall(partObj).Forget();
                                }
                            }
                        }
                    }
                }
            }

			// The done value is cast to bool, so it must be a JSON boolean.
			if (msg.ContainsKey("done") && (bool)msg["done"])
            {
					// The field is cleared before completion so continuations see
					// IsWaitingForResponse as false and can start a new request.
					var finalResult = responseDoneTcs;
					responseDoneTcs = null;
				
				// Log final response data if we have a current request
				if (responseTimer != null && currentRequestDescription != null)
				{
					responseTimer.Stop();
					// Milliseconds become seconds, so 2350 ms is logged as 2.35.
					float processingTime = responseTimer.ElapsedMilliseconds / 1000f;
					AIDebugLogger.LogResponse(modelName + " Realtime Complete: " + currentRequestDescription,
						aggregatedText, processingTime);
					responseTimer = null;
				}
				
					finalResult?.TrySetResult(aggregatedText);
                OnResponseCompleted?.Invoke(aggregatedText);

                // Apply any session update that was deferred while the request was active
				CheckAndPerformDeferredSessionUpdate();
			}
        }

        /// <summary>
        /// Looks up the tool by the returned name; unknown names are ignored and get no reply.
        /// Arguments are mapped, validated, announced and logged, then the tool runs. A Call() tool
        /// resolves its caller; any other tool's result is sent back to the model as a function
        /// turn.
        /// </summary>
        private async UniTask HandleToolCall(JObject functionCallPart)
        {
            JObject fc = functionCallPart["functionCall"] as JObject;
            if (fc == null) return;

            string name = (string)fc["name"];
            JObject argsJson = fc["args"] as JObject;
            if (tools.TryGetValue(name, out var tool))
            {
                // Map arguments to correct types
                var args = JsonSchemaBuilder.MapArguments(tool, argsJson);
                Validator.CleanAndValidate(args);
                
				// Fire function called event with mapped args
				OnFunctionCalled?.Invoke(name, Guid.NewGuid().ToString(), args);

				// Log function call as complete unit
				var elapsed = responseTimer?.ElapsedMilliseconds / 1000f;
				string argsJsonString = argsJson?.ToString(Newtonsoft.Json.Formatting.Indented) ?? "(no args)";
				AIDebugLogger.LogResponse($"{modelName} Response: {name} ({currentRequestDescription})",
					argsJsonString, elapsed);
					
				// Invoke the tool and send back result
					object result = null;
				try
				{
					// If the tool returns a UniTask, AwaitIfUniTask waits for it and passes on its
					// result.
					result = tool.DynamicInvoke(args);
					result = await UniTaskUtils.AwaitIfUniTask(result);
				}
				catch (Exception e)
				{
					UnityEngine.Debug.LogError($"[{modelName}] Exception in tool call '{name}': {e}");
					// A pending Call() task is faulted with the exception, and it is then rethrown,
					// so no functionResponse is produced for this call.
					if (pendingCalls != null && pendingCalls.TryGetValue(name, out var failedContext))
						failedContext.task?.TrySetException(e);
					throw;
				}

                // If this was a Call() function, resolve the task instead of sending a response
                if (pendingCalls != null && pendingCalls.TryGetValue(name, out var context))
                {
                    string resultMessage;
                    // Null results and void tools get fixed confirmation text; any other result
                    // uses its ToString.
                    if (result == null)
                        resultMessage = "Function executed successfully (returned null)";
                    else if (tool.Method.ReturnType == typeof(void))
                        resultMessage = "Function executed successfully";
                    else
                        resultMessage = result.ToString();

					// TrySetResult ignores a second completion, so a repeated call of the same
					// tool does not throw.
					context.task?.TrySetResult(resultMessage);
					AIDebugLogger.LogResponse($"{name} Result", resultMessage);
					return;
				}
				else
				{
                    string resultJson;
					// A null result becomes fixed text, and that text is left out of the result
					// log.
					if (result == null)
						resultJson = "Operation completed successfully";
					else
						resultJson = JsonUtils.SerializeForAI(result);
					
					// Log the tool execution result as a separate log with consistent formatting
					if (resultJson != "Operation completed successfully")
					{
						AIDebugLogger.LogResponse($"{name} Result", resultJson);
					}
				// For regular tools, send result back to model for continuation                    
					await SendAsync(new
					{
						clientContent = new
						{
							turns = new[]
							{
								new
								{
									role = "function",
									parts = new[]
									{
										new
										{
											functionResponse = new
											{
												name = name,
												response = new
												{
													content = resultJson
												}
											}
										}
									}
								}
							},
							turnCompleted = true
						}
					}, null);
				}
			}
		}
		
		/// <summary>
		/// Sends content (text and/or images) to Gemini.
		/// </summary>
		private async UniTask SendContentAsync(string text, UnityEngine.Texture2D[] images = null)
        {
            var parts = new List<object>();
            
            if (!string.IsNullOrEmpty(text))
            {
                parts.Add(new { text = text });
            }
            
            if (images != null && images.Length > 0)
			{
                foreach (var texture in images)
                {
                    // Each texture is encoded to PNG at its stored size, then base64-encoded for
                    // the inlineData field.
                    var imageBytes = UnityEngine.ImageConversion.EncodeToPNG(texture);
						var base64Data = Convert.ToBase64String(imageBytes);
                    
                    parts.Add(new { 
                        inlineData = new { 
                            mimeType = "image/png",
                            data = base64Data
                        }
                    });
                }
            }
            
            var eventData = new
            {
                clientContent = new
                {
                    turns = new[]
                    {
                        new 
                        {
                            role = "user",
                            parts = parts.ToArray()
                        }
                    },
						turnCompleted = true
                }
            };
            
            // Send with current request description for debug logging
            await SendAsync(eventData);
        }

		#region ILLM Implementation

		/// <summary>
		/// Aggregated text response for current request.
		/// </summary>
		private string aggregatedText = "";
		
		// ILLM Properties
		public string Model => this.modelName;
		
		// NEW: Implement the required GetToolCallsOnly method with ContextMode
		public async Task GetToolCallsOnly(ContextMode contextMode, string query, string logTitle, AILogType logType, ImageData[] images = null, int maxImageDimension = 1024, string instructions = null)
		{
			// ImageData values become textures through ToTextures; null images stay null.
			await GetToolCallsOnlyInternal(query, logTitle, images?.ToTextures(), maxImageDimension, instructions);
		}
		
		// NEW: Implement the Get<T>() method for typed responses with sync return
		public async Task<T> Get<T>(string query, string logTitle, AILogType logType, ImageData[] images = null, int maxImageDimension = 1024, string instructions = null, string threadId = "Default", Func<T, Task<string>> validate = null, CancellationToken ct = default)
		{
			// Resolves only when the model calls the GetResponse tool with a value of type T.
			return await GetInternal<T>(query, logTitle, images?.ToTextures(), maxImageDimension, instructions);
		}

		/// <summary>
		/// Get<T>() with ImageWithPrompt[] is not supported by this client.
		/// </summary>
		public Task<T> Get<T>(string query, string logTitle, AILogType logType, global::ImageWithPrompt[] imagesWithPrompts, int maxImageDimension = 1024, string instructions = null, string threadId = "Default", System.Func<T, Task<string>> validate = null, CancellationToken ct = default)
		{
			throw new NotImplementedException("GeminiRealtimeClient doesn't support ImageWithPrompt[]");
		}
		
		public Task StoreContextOnly(string query, AILogType logType, ImageData[] images = null, int maxImageDimension = 1024, string logTitle = null, string threadId = "Default")
		{
			throw new NotImplementedException("GeminiRealtimeClient doesn't support StoreContextOnly");
		}
		
		/// <summary>
		/// No per-thread state is kept here, so this does nothing.
		/// </summary>
		public void ResetConversation(string threadId = null)
		{
		}
		
		public void ForkThread(string parentThreadId, string newThreadId)
		{
		}

		/// <summary>
		/// Updates the game state/context in the conversation.
		/// For GeminiRealtimeClient, the context is sent as the session's system instruction.
		/// </summary>
		public async UniTask UpdateGameState(string context)
        {
			// Gemini doesn't have a chat history to insert context into.
            var previousRequestDescription = currentRequestDescription;
            currentRequestDescription = "Update game state";
			var eventData = new
			{
				setup = new
				{
					model = "gemini-2.0-flash-exp",
					systemInstruction = new
					{
						parts = new[] {
							new { text = context }
						}
					}
				}
			};
            await SendAsync(eventData);
			contextExists = true;
			currentRequestDescription = previousRequestDescription;
        }

        /// <summary>
        /// Processes a function call by temporarily registering the function and awaiting its execution.
        /// </summary>
        /// <param name="function">The function to call</param>
        /// <param name="prompt">The prompt to trigger the function call</param>
        /// <returns>The result of the function execution</returns>
        public async UniTask<string> Call<T>(
            Action<T> function,
            string prompt)
        {
            return await DoCall(function, prompt);
        }
        public async UniTask<string> Call(
            Action function,
            string prompt)
        {
            return await DoCall(function, prompt);
        }

        /// <summary>
        /// Every overload passes its delegate unchanged to DoCall, which names the temporary tool
        /// after the delegate's schema name.
        /// </summary>
        public async UniTask<string> Call<T1, T2>(
            Action<T1, T2> function,
            string prompt)
        {
            return await DoCall(function, prompt);
        }
        public async UniTask<string> Call<T1, T2, T3>(
            Action<T1, T2, T3> function,
            string prompt)
        {
            return await DoCall(function, prompt);
        }
        public async UniTask<string> Call<T1, T2, T3, T4>(
        Action<T1, T2, T3, T4> function,
        string prompt)
        {
            return await DoCall(function, prompt);
        }

        public async UniTask<string> Call<T1, T2, T3, T4, T5>(
            Action<T1, T2, T3, T4, T5> function,
            string prompt)
        {
            return await DoCall(function, prompt);
        }

        public async UniTask<string> Call<T1, T2, T3, T4, T5, T6>(
            Action<T1, T2, T3, T4, T5, T6> function,
            string prompt)
        {
            return await DoCall(function, prompt);
        }

        public async UniTask<string> Call<T1, T2, T3, T4, T5, T6, T7>(
            Action<T1, T2, T3, T4, T5, T6, T7> function,
            string prompt)
        {
            return await DoCall(function, prompt);
        }

        public async UniTask<string> Call<T1, T2, T3, T4, T5, T6, T7, T8>(
            Action<T1, T2, T3, T4, T5, T6, T7, T8> function,
            string prompt)
        {
            return await DoCall(function, prompt);
        }

        /// <summary>
        /// Implementation of GetToolCallsOnly as needed by the interface.
        /// </summary>
        private async UniTask<string> GetToolCallsOnlyInternal(string query, string logTitle = null, UnityEngine.Texture2D[] images = null, int maxImageDimension = 1024, string instructions = null)
        {
	        // Only one request of this kind may wait at a time, because the done message completes
	        // this single field.
	        global::Utils.DebugUtils.Assert(responseDoneTcs == null, "responseDoneTcs is already in use, multithreading not setup yet.");
	        currentRequestDescription = logTitle ?? query;

	        aggregatedText = "";

			// Created before sending so a done message that arrives quickly still finds a source
			// to complete.
			responseDoneTcs = new UniTaskCompletionSource<string>();
			responseTimer = Stopwatch.StartNew();
			UnityEngine.Debug.Log($"<b><color=yellow>=={modelName} Realtime Request: {currentRequestDescription}==</color></b>\n{query}");

	        AICallMadeEvent.Invoke();
			await SendContentAsync(query, images);
			
            // Resolves with the text gathered before the done message; tool calls made in the
            // meantime run through HandleToolCall.
            var result = await responseDoneTcs.Task;
            currentRequestDescription = null;
            return result;
        }
		
		#endregion
	}
}
