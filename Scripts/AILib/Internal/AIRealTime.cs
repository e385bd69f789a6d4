/*
 * Runs one realtime model session over a channel, either SignalR or a direct WebSocket, and
 * matches the server's JSON events to the callers waiting on them. Connect builds the channel,
 * wires its events and waits for "session.created". Send and RequestResponse each queue a
 * completion source and then send their events. HandleMessage collects output items into
 * currentResponse until "response.done" or "error" completes the oldest queued waiter.
 * Reconnection is lazy: channel close, channel reconnecting, session expiry and send failures set
 * needsReconnection. EnsureConnectedAsync, called before sends, then restarts the channel under a
 * semaphore and re-sends the session configuration with the cached instructions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Extensions.Logging;

namespace AILib.Internal
{
    /// <summary>
    /// Thrown into the oldest pending response waiter when the server reports "session_expired";
    /// Send catches it on its first attempt and retries the whole request.
    /// </summary>
    internal class SessionExpiredException : Exception
    {
    }

    public class RealTimeTransport
    {
        private readonly RealTimeToolRegistry toolRegistry;
        private readonly RealTimeLoggingConfig loggingConfig;
        private readonly Func<string> getGameId;
        /// <summary>
        /// FIFO of callers awaiting a response; each "response.done" or "error" event dequeues and
        /// completes the oldest one.
        /// </summary>
        private readonly Queue<UniTaskCompletionSource<RealTimeResponse>> responseQueue = new();
        /// <summary>
        /// Single permit, so concurrent callers of EnsureConnectedAsync run at most one channel
        /// restart at a time.
        /// </summary>
        private readonly SemaphoreSlim reconnectLock = new(1, 1);
        
        private IRealTimeChannel channel;
        /// <summary>
        /// Replaced before each channel start, so only the "session.created" that follows that
        /// start completes it; error handling also completes it to unblock waiters.
        /// </summary>
        private UniTaskCompletionSource<bool> sessionCreatedTask;
        private UniTaskCompletionSource<bool> sessionUpdatedTask;
        /// <summary>
        /// Aggregator for the response in flight; it is set to null after a response ends when no
        /// other waiter is queued, and events that arrive then are dropped by the null-conditional
        /// accesses.
        /// </summary>
        private RealTimeResponse currentResponse;
        /// <summary>
        /// Read by log lines to tag sends and events with the latest response id.
        /// </summary>
        private string activeResponseId;
        private string lastToolCallId;
        /// <summary>
        /// Set by Send and read by RealTimeToolExecutor through IsCurrentRequestEphemeral;
        /// RequestResponse leaves it unchanged.
        /// </summary>
        private bool currentRequestIsEphemeral;
        /// <summary>
        /// Set by channel close or reconnecting, session expiry and send failures; cleared only
        /// after a connect or restart succeeds.
        /// </summary>
        private bool needsReconnection;
        private bool isReconnecting;
        /// <summary>
        /// True from "session.created" until Disconnect or a session expiry; a live channel without
        /// it still reports IsConnected as false.
        /// </summary>
        private bool sessionReady;
        /// <summary>
        /// Last non-null instructions given to UpdateSession; every later session.update re-sends
        /// them, including the one sent during state restoration.
        /// </summary>
        private string cachedInstructions;
        private readonly Action<string> onError;
        
        // Connection state
        public string SessionId { get; private set; }
        public string ConversationId { get; private set; }
        public bool IsConnected => channel != null && channel.IsConnected && sessionReady;
        public bool IsCurrentRequestEphemeral => currentRequestIsEphemeral;
        
        // Events
        public Action<RealTimeResponse> OnResponseCompleted;

        /// <summary>
        /// getGameId is handed only to SignalRChannel; onError receives channel errors,
        /// message-parsing failures and server "error" events.
        /// </summary>
        public RealTimeTransport(
            RealTimeToolRegistry toolRegistry,
            RealTimeLoggingConfig loggingConfig,
            Func<string> getGameId,
            Action<string> onError)
        {
            this.toolRegistry = toolRegistry;
            this.loggingConfig = loggingConfig;
            this.getGameId = getGameId;
            this.onError = onError;
        }
        
        /// <summary>
        /// Makes up to three attempts and retries only on TimeoutException. For example, if
        /// attempts 1 and 2 time out, each failed channel is disconnected and dropped. If attempt 3
        /// also times out, the filter is false and the exception reaches the caller. Other
        /// exceptions propagate on the first attempt.
        /// </summary>
        public async UniTask Connect(string model, string service, RealTimeContext context, bool useDirect = false)
        {
            int attempt = 1;
            while (attempt <= 3)
            {
                try
                {
                    await ConnectOnce(model, service, context, useDirect);
                    break;
                }
                catch (TimeoutException) when (attempt < 3)
                {
                    Debug.LogWarning($"[RealTime] Connection attempt {attempt} timed out, retrying...");
                    // Clean up the failed channel before retry
                    if (channel != null)
                    {
                        await channel.DisconnectAsync();
                        channel = null;
                    }
                    attempt++;
                }
            }
        }

        /// <summary>
        /// Disposes of any previous channel, builds a new one, subscribes to its events, then
        /// connects, starts it and blocks until the server's "session.created" arrives.
        /// </summary>
        private async UniTask ConnectOnce(string model, string service, RealTimeContext context, bool useDirect)
        {
            // Clean up existing channel before creating a new one
            if (channel != null)
            {
                Debug.Log("[RealTime] Cleaning up existing channel before reconnect");
                await channel.DisconnectAsync();
                channel = null;
            }

            bool directServer = useDirect;
            // Created before the channel starts, so a "session.created" that arrives right away
            // has a source to complete.
            sessionCreatedTask = new UniTaskCompletionSource<bool>();

            channel = directServer ? new DirectWebSocketChannel() : new SignalRChannel(model, service, context, loggingConfig, getGameId);
            
            // Handlers are attached before ConnectAsync so that no early message or state event is
            // missed.
            channel.OnMessage += HandleReceiveMessage;
            channel.OnError += err =>
            {
                Debug.LogError($"[Channel] Error: {err}");
                onError?.Invoke(err);
            };
            
            // Does not reconnect at once; the next EnsureConnectedAsync, triggered by a send,
            // performs the restart.
            channel.OnClosed += error =>
            {
                if (loggingConfig.LogMessages)
                    Debug.Log($"[Channel] Connection closed: {error}");
                needsReconnection = true;
                isReconnecting = false;
            };
            
            channel.OnReconnecting += error =>
            {
                if (loggingConfig.LogMessages)
                    Debug.Log($"[Channel] Reconnecting: {error}");
                needsReconnection = true;
            };
            
            // The channel reconnected on its own, so only the session configuration is re-sent,
            // without being awaited.
            channel.OnReconnected += id =>
            {
                if (loggingConfig.LogMessages)
                    Debug.Log($"[Channel] Reconnected: {id}");
                RestoreStateAfterReconnection().Forget();
            };
            
            await channel.ConnectAsync();
            await channel.StartAsync();
            // Connect's retry loop handles only a TimeoutException from this wait.
            await sessionCreatedTask.Task.AsTask().WithTimeout();
            needsReconnection = false;
            isReconnecting = false; 
        }
        
        /// <summary>
        /// Session lifecycle events are handled inline so connect and restart waits complete here.
        /// All other events are posted with UniTask.Post to run HandleMessage on Unity's player
        /// loop. Parse failures go to onError instead of escaping into the channel callback.
        /// </summary>
        private void HandleReceiveMessage(string json)
        {
            try
            {
                if (loggingConfig.LogMessages)
                    Debug.Log("[RealTime] recv: " + json);
                
                var msg = JObject.Parse(json);
                var type = (string)msg["type"];
                
                if (type == "session.created")
                {
                    sessionReady = true;
                    // The null-conditional chain leaves the ids null when the server omits the
                    // session or conversation object.
                    SessionId = (string)msg["session"]?["id"];
                    ConversationId = (string)msg["session"]?["conversation"]?["id"];
                    sessionCreatedTask?.TrySetResult(true);
                    return;
                }

                if (type == "session.updated")
                {
                    sessionUpdatedTask?.TrySetResult(true);
                    return;
                }

                // Process on Unity game loop
                UniTask.Post(() => HandleMessage(msg));
            }
            catch (Exception e)
            {
                Debug.LogError($"[RealTime] Error handling message: {e.Message}");
                onError?.Invoke($"Error handling message: {e.Message}");
            }
        }
        
        /// <summary>
        /// Keeps the channel reference. Clearing sessionReady makes IsConnected false even while
        /// the channel is still up.
        /// </summary>
        public async UniTask Disconnect()
        {
            sessionReady = false;
            if (channel != null)
            {
                await channel.DisconnectAsync();
            }
        }
        
        /// <summary>
        /// Checks the flag once without the lock and again inside it. This lets callers that waited
        /// on the lock return once another caller has restored the session. It makes up to three
        /// attempts. A failure on the third attempt is rethrown and needsReconnection stays true,
        /// so the next send tries again.
        /// </summary>
        private async UniTask EnsureConnectedAsync()
        {
            if (!needsReconnection)
                return;
                
            await reconnectLock.WaitAsync();
            try
            {
                // Double-check after acquiring lock
                if (!needsReconnection)
                    return;
                    
                isReconnecting = true;
                
                if (loggingConfig.LogMessages)
                    Debug.Log("[OpenAI RealTime] Reconnecting...");
                
                // Retry logic with delay
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        if (attempt > 0)
                        {
                            if (loggingConfig.LogMessages)
                                Debug.Log($"[OpenAI RealTime] Reconnection attempt {attempt + 1}/{3}...");
                            // Backoff grows linearly: no wait on attempt 1, 500 ms before attempt
                            // 2, and 1000 ms before attempt 3.
                            await UniTask.Delay(500 * attempt);
                        }
                        
                        // Only reconnect if channel isn't already connected
                        if (!channel.IsConnected)
                        {
                            // A fresh source is needed because the previous one may already be
                            // completed, which would let the await below pass at once.
                            sessionCreatedTask = new UniTaskCompletionSource<bool>();
                            await channel.StartAsync();
                            await sessionCreatedTask.Task.AsTask().WithTimeout();
                        }
                        
                        // Restore session state
                        await RestoreStateAfterReconnection();
                        
                        needsReconnection = false;
                        isReconnecting = false;
                        
                        if (loggingConfig.LogMessages)
                            Debug.Log("[OpenAI RealTime] Reconnection complete");
                        
                        return;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[OpenAI RealTime] Reconnection attempt {attempt + 1} failed: {ex.Message}");
                        if (attempt == 2)
                        {
                            needsReconnection = true;
                            isReconnecting = false;
                            Debug.LogError($"[OpenAI RealTime] Failed to reconnect after {3} attempts");
                            throw;
                        }
                        // Try to stop if start failed to avoid stuck state
                        try
                        {
                            // The channel is stopped after a failed attempt so the next StartAsync
                            // begins from a stopped channel; a failure to stop is only logged.
                            await channel.StopAsync();
                            await UniTask.Delay(200);
                        }
                        catch (Exception stopEx) 
                        {
                             Debug.LogWarning($"[OpenAI RealTime] Failed to stop channel: {stopEx.Message}");
                        }
                    }
                }
            }
            finally
            {
                // Released in finally so the early return, the success return and the rethrow all
                // free the permit.
                reconnectLock.Release();
            }
        }
        /// <summary>
        /// Sends session.update with no arguments, so the restored session gets the current tool
        /// set and cached instructions. Output modality falls back to text and no voice is sent.
        /// Failures are logged and rethrown to EnsureConnectedAsync, or are dropped by Forget on
        /// the OnReconnected path.
        /// </summary>
        private async UniTask RestoreStateAfterReconnection()
        {
            if (loggingConfig.LogMessages)
                Debug.Log($"[OpenAI RealTime] Restoring session state...");
            
            try
            {
                // update session w/ tools
                await UpdateSession();
                
                if (loggingConfig.LogMessages)
                    Debug.Log($"[OpenAI RealTime] State restoration completed");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[OpenAI RealTime] State restoration failed: {ex}");
                throw;
            }
        }
        
        /// <summary>
        /// Each call sends the whole session object again. Tools come from every schema currently
        /// in the registry. Output modalities default to text only. Server VAD runs with
        /// create_response false, so detected speech does not start a response by itself; only
        /// response.create does.
        /// </summary>
        public async UniTask UpdateSession(string instructions = null, string[] modalities = null, string voice = null)
        {
            // Cache instructions for potential reconnection
            if (instructions != null)
            {
                cachedInstructions = instructions;
            }
            
            var toolsArray = toolRegistry.BuildToolsArray();
            
            var sessionConfig = new Dictionary<string, object>
            {
                { "type", "realtime" },
                { "output_modalities", modalities ?? new[] { "text" } },
                { "tools", toolsArray },
                { "audio", new { 
                        input = new {
                            turn_detection = new {
                                type = "server_vad",
                                create_response = false
                            }
                        } 
                    } 
                }
            };
            // The cached value is used rather than the argument, so a call with null instructions
            // still carries the last ones set.
            if (cachedInstructions != null) sessionConfig["instructions"] = cachedInstructions;
            if (voice != null) sessionConfig["voice"] = voice;

            // Log session update bodies for debugging
            if (instructions != null)
            {
                AIDebugLogger.LogRequest($"Session Update", instructions, AILogType.Debug);
            }

            await SendRawAsync(new
            {
                type = "session.update",
                session = sessionConfig
            });
        }
        
        public async UniTask SendRaw(object payload)
        {
            await SendRawAsync(payload);
        }
        
        /// <summary>
        /// Each attempt first ensures the connection and resets the aggregator. It then completes
        /// any older waiters with empty responses, queues its own waiter, sends the user input and
        /// response.create, and awaits the result. A session expiry on attempt 0 loops once more;
        /// EnsureConnectedAsync then restarts the channel because the expiry set needsReconnection.
        /// A second expiry propagates.
        /// </summary>
        public async UniTask<RealTimeResponse> Send(
            string text = null,
            Texture2D[] images = null,
            string instructions = null,
            bool ephemeral = false,
            object forcedToolSchema = null,
            int maxImageDimension = 1024)
        {
            const int maxRetries = 1; // retry once on session expiry
            for (int attempt = 0; attempt <= maxRetries; attempt++)
            {
                await EnsureConnectedAsync();
                
                // Stash response-local state in model fields
                currentResponse = new RealTimeResponse();
                // Set before sending so that tool calls in this response see the right flag
                // through IsCurrentRequestEphemeral.
                currentRequestIsEphemeral = ephemeral;

                // Reset per-response state to avoid stale response IDs bleeding into tool outputs;
                // a request still waiting gets an empty response rather than waiting forever.
                while (responseQueue.Count > 0) responseQueue.Dequeue().TrySetResult(new RealTimeResponse());

                // Set up response completion first
                var responseTask = new UniTaskCompletionSource<RealTimeResponse>();
                // The waiter is queued before anything is sent, so a fast "response.done" always
                // finds it.
                responseQueue.Enqueue(responseTask);
                activeResponseId = null;
                
                if (loggingConfig.LogMessages)
                    Debug.Log($"[RealTime] response.create instructions={instructions ?? "null"} ephemeral={ephemeral}");

                // Build user item (text + images)
                await SendResponseCreate(text, images, instructions, forcedToolSchema, maxImageDimension, ephemeral);
                
                try 
                {
                    // Completes with the aggregated response on "response.done", with a possibly
                    // partial response on a server error, or faults with SessionExpiredException.
                    return await responseTask.Task;
                }
                catch (SessionExpiredException) when (attempt < maxRetries)
                {
                    Debug.Log($"[RealTime] Retrying request after session expiry (attempt {attempt + 1})");
                    continue;
                }
            }
            
            return new RealTimeResponse(); // Should not reach here
        }
        
        /// <summary>
        /// Adds a function_call_output item to the conversation without asking for a reply; a reply
        /// needs a separate response.create, such as RequestResponse.
        /// </summary>
        public async UniTask SendFunctionOutput(string callId, string output)
        {
            var item = new
            {
                type = "function_call_output",
                call_id = callId,
                output = output
            };
            var payload = new Dictionary<string, object>
            {
                ["type"] = "conversation.item.create",
                ["item"] = item
            };
            
            var respIdForLog = string.IsNullOrEmpty(activeResponseId) ? "null" : activeResponseId;
            // The preview is for the log only. A 250-character output logs its first 100
            // characters plus "...", and a null output logs as null.
            var outPreview = (output?.Length ?? 0) > 100 ? output.Substring(0, 100) + "..." : output;
            if (loggingConfig.LogMessages)
                Debug.Log("[RealTime] send function_call_output callId=" + callId + " response_id=" + respIdForLog + " outputPreview=" + outPreview);
            
            await SendRawAsync(payload);
        }
        
        /// <summary>
        /// Sends a bare response.create, so the reply uses the session configuration and existing
        /// conversation. Unlike Send, it neither clears older waiters nor changes the ephemeral
        /// flag.
        /// </summary>
        public async UniTask<RealTimeResponse> RequestResponse()
        {
            currentResponse = new RealTimeResponse();
            var responseTask = new UniTaskCompletionSource<RealTimeResponse>();
            responseQueue.Enqueue(responseTask);
            if (loggingConfig.LogMessages)
                Debug.Log("[RealTime] follow-up response.create");
            
            await SendRawAsync(new
            {
                type = "response.create"
            });
            return await responseTask.Task;
        }
        
        /// <summary>
        /// Runs on the player loop. Function-call items are appended and the message text is set
        /// once per response. "response.done" completes the oldest waiter with the aggregate and
        /// raises OnResponseCompleted. "error" completes that waiter with the partial response, or
        /// faults it on session expiry.
        /// </summary>
        private void HandleMessage(JObject msg)
        {
            var type = (string)msg["type"];
            
            // Handle session lifecycle
            if (type == "session.created" || type == "session.updated")
                return;
            
            
            // Log conversation item events
            if (type == "conversation.item.created")
            {
                var item = msg["item"];
                var id = (string)item?["id"];
                var itemType = (string)item?["type"];
                var role = (string)item?["role"];
                string preview = "";
                // The preview shows the first content part's text, cut to 200 characters plus
                // "...".
                if (item?["content"] is JArray arr && arr.Count > 0)
                {
                    var txt = (string)arr[0]?["text"];
                    if (txt != null)
                        preview = txt.Length > 200 ? txt.Substring(0, 200) + "..." : txt;
                }
                Debug.Log($"<b><color=magenta>[AI Conversation Item Created]</color></b> id={id} type={itemType} role={role}\n{preview}");
                return;
            }
            
            if (type == "conversation.item.deleted")
            {
                var id = (string)msg["item_id"];
                Debug.Log($"<b><color=magenta>[AI Conversation Item Deleted]</color></b> id={id}");
                return;
            }

            if (type == "error")
            {
                var err = msg["error"];
                var code = (string)err?["code"];
                var errorMsg = $"OpenAI API Error: {err?["message"]} (Code: {code}, Type: {err?["type"]})";
                Debug.LogError(errorMsg);
                Debug.LogError($"Full error payload: {msg}");
                onError?.Invoke(errorMsg);
                
                // Check for session_expired error
                if (code == "session_expired")
                {
                    Debug.Log("[RealTime] Session expired, will reconnect and retry");
                    needsReconnection = true;
                    sessionReady = false;
                    channel?.StopAsync().Forget();
                    
                    // Clear any pending task completions to unblock waiting callers
                    sessionCreatedTask?.TrySetResult(true);
                    sessionUpdatedTask?.TrySetResult(true);
                    
                    // Signal the response queue that we should retry
                    var retryTask = responseQueue.Count > 0 ? responseQueue.Dequeue() : null;
                    retryTask?.TrySetException(new SessionExpiredException());
                    
                    // A fresh aggregator is made only if another waiter is queued; otherwise it is
                    // null and later events for the dead response are ignored.
                    currentResponse = responseQueue.Count > 0 ? new RealTimeResponse() : null;
                    return;
                }

                // Unblock any awaiting senders so pipeline doesn't stall on error
                sessionCreatedTask?.TrySetResult(true);
                sessionUpdatedTask?.TrySetResult(true);
                var tcs = responseQueue.Count > 0 ? responseQueue.Dequeue() : null;
                if (loggingConfig.LogMessages)
                    Debug.Log($"[RealTime] response.error queue={responseQueue.Count} respId={(string.IsNullOrEmpty(activeResponseId) ? "null" : activeResponseId)} lastToolCallId={lastToolCallId ?? "null"}");
                // The waiter receives whatever text or function calls arrived before the error, or
                // an empty response.
                tcs?.TrySetResult(currentResponse ?? new RealTimeResponse());
                // Do NOT invoke OnResponseCompleted on error — VnManager's OnError() handles state cleanup
                currentResponse = responseQueue.Count > 0 ? new RealTimeResponse() : null;
                return;
            }

            // Aggregate response items until completion
            if (type == "response.output_item.done")
            {
                // The response id may sit at the top level or inside a nested response object.
                activeResponseId = (string)(msg["response_id"] ?? msg["response"]?["id"]);
                var item = msg["item"] as JObject;
                var itemType = (string)item["type"];
                if (itemType == "function_call")
                {
                    var functionName = (string)item["name"];
                    var callId = (string)item["call_id"];
                    lastToolCallId = callId;

                    if (loggingConfig.LogMessages)
                        Debug.Log($"[RealTime] function_call received name={functionName} callId={callId} response_id={(string.IsNullOrEmpty(activeResponseId) ? "null" : activeResponseId)} queue={responseQueue.Count}");
                    
                    currentResponse?.FunctionCalls.Add(item);
                }
                else if (itemType == "message")
                {
                    var content = item["content"];
                    // Only the first content part is read; an item with no content gives null,
                    // which is stored as "".
                    var itemText = content != null && content.HasValues ? (string)content[0]["text"] : null;
                    
                    // Only the first non-empty text is kept. For example, message items "A" then
                    // "B" leave Text as "A". A first item with no content stores "", so "B" would
                    // then replace it.
                    if (string.IsNullOrEmpty(currentResponse?.Text))
                    {
                        if (currentResponse != null)
                            currentResponse.Text = itemText ?? "";
                    }
                }
            }
            else if (type == "response.done")
            {
                activeResponseId = (string)(msg["response_id"] ?? msg["response"]?["id"]);
                // The aggregate is captured before the field is replaced, so the waiter and the
                // event both get this response's data.
                var done = currentResponse;
                // also complete any value tasks
                var tcs = responseQueue.Count > 0 ? responseQueue.Dequeue() : null;
                if (loggingConfig.LogMessages)
                    Debug.Log($"[RealTime] response.done queue={responseQueue.Count} funcs={done?.FunctionCalls.Count} respId={(string.IsNullOrEmpty(activeResponseId) ? "null" : activeResponseId)} lastToolCallId={lastToolCallId ?? "null"}");
                currentResponse = responseQueue.Count > 0 ? new RealTimeResponse() : null; // prepare aggregator for next response
                tcs?.TrySetResult(done);

                // Raised for every "response.done", including ones with no queued waiter, in which
                // case done may be null.
                OnResponseCompleted?.Invoke(done);
            }
        }

        /// <summary>
        /// Send a raw item and (optionally) a response.create with instructions/tool_choice.
        /// </summary>
        private async UniTask SendResponseCreate(
            string text,
            Texture2D[] images,
            string instructions,
            object forcedToolSchema,
            int maxImageDimension,
            bool ephemeral = false)
        {
            // 1) Build content parts for the user message
            List<object> parts = null;
            // Parts are built when either input is non-null. Empty text with no images still
            // yields an empty list, which is then sent as a message with no content.
            if (text != null || images != null)
            {
                parts = new List<object>();
                if (!string.IsNullOrEmpty(text))
                    parts.Add(new { type = "input_text", text });

                if (images != null)
                {
                    foreach (var img in images)
                    {
                        // Each image is scaled with maxImageDimension and embedded inline as a
                        // data URI in image_url.
                        var scaled = ImageProcessingUtils.ScaleToMaxDim(img, maxImageDimension);
                        parts.Add(new
                        {
                            type = "input_image",
                            image_url = ImageProcessingUtils.ToDataUri(scaled, 85)
                        });
                    }
                }
            }

            // 2) Inline response object
            var response = new Dictionary<string, object>();
            if (instructions != null) response["instructions"] = instructions;
            if (forcedToolSchema != null)
            {
                // The forced schema becomes the only tool for this response, and "required" makes
                // the model call it.
                response["tools"] = new[] { forcedToolSchema };
                response["tool_choice"] = "required";
            }

            // An ephemeral request with no parts falls to the else branch, which sends nothing, so
            // only response.create goes out.
            if (ephemeral && parts != null)
            {
                // For ephemeral requests, include items inside the response.create to avoid touching the persistent conversation
                response["input"] = new[]
                {
                    new
                    {
                        type = "message",
                        role = "user",
                        content = parts.ToArray()
                    }
                };
            }
            else
            {
                // For persistent requests, create the conversation item first
                if (parts != null)
                {
                    await SendRawAsync(new
                    {
                        type = "conversation.item.create",
                        item = new
                        {
                            type = "message",
                            role = "user",
                            content = parts.ToArray()
                        }
                    });
                }
            }

            // 4) Create the model response
            var payload = new Dictionary<string, object>
            {
                { "type", "response.create" }
            };
            // The response object is omitted when empty, so the server uses the session defaults.
            if (response.Count > 0)
                payload["response"] = response;

            await SendRawAsync(payload);
        }
        
        /// <summary>
        /// Triggers a reconnect first if the channel is missing or down, then serializes once. The
        /// same JSON is sent up to four times, reconnecting after each failure. The fourth
        /// failure's exception propagates to the caller.
        /// </summary>
        private async UniTask SendRawAsync(object payload)
        {
            if (channel == null || !channel.IsConnected)
            {
                needsReconnection = true;
                await EnsureConnectedAsync();
            }

            // Null members are omitted, so unset optional fields never appear in the event JSON.
            var json = JsonConvert.SerializeObject(payload, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None });
            if (loggingConfig.LogMessages)
                Debug.Log("[RealTime] send: " + json);

            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    await channel.SendAsync(json);
                    // Success - return immediately
                    return;
                }
                catch (Exception ex) when (i < 3)
                {
                    Debug.LogWarning($"[RealTime] Send failed (attempt {i + 1}): {ex.Message}");
                    needsReconnection = true;
                    
                    // Try to reconnect
                    await EnsureConnectedAsync();
                }
            }
            
            // If we get here, all retries failed
            Debug.LogError($"[RealTime] All send retries exhausted!");
        }
    }
}
