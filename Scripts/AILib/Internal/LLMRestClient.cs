/*
 * Sends language-model requests to the backend and turns the answers into typed results, keeping
 * conversation history per thread in memory. Get and GetToolCallsOnly scale any images, build a
 * payload through OpenAIJsonHelper and prepend the tail of the thread's history. They post it
 * through Send, which counts in-flight calls and turns HTTP, JSON and provider errors into
 * LLMException. Get parses and optionally validates the answer, and only a passing attempt records
 * both messages. GetToolCallsOnly invokes the tools the model named and records a summary on the
 * default thread. Tools, schemas and threads each have their own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelnoRo;
using PelnoRo.Models;
using Utils;

namespace AILib.Internal
{
    /// <summary>
    /// Common part of the language-model clients. Requests go to the game's backend proxy
    /// ({ApiBaseUrl}/api/{service}/responses) in the Responses format: a structured Get&lt;T&gt;
    /// carries the JSON schema of T as a strict json_schema text format, a tool call carries the
    /// registered tools' schemas. Conversation history is kept here, per thread id, and sent with
    /// each request. Failed or invalid answers are retried by LLMRetryHelper, with the validator's
    /// error sent back to the model.
    /// </summary>
    public abstract class LLMRestClient : ILLM
    {
        /// <summary>
        /// Each request carries at most the last 40 messages of its thread, and a stored thread is
        /// cut back to 40 once it passes 80.
        /// </summary>
        private const int MaxHistoryMessages = 40;
        /// <summary>
        /// The history tail that GetToolCallsOnly sends in ContextMode.Minimal.
        /// </summary>
        private const int MinimalHistoryMessages = 4;
        /// <summary>
        /// Passed to the HTTP helper as the request timeout.
        /// </summary>
        private const int RequestTimeoutSeconds = 180;
        private const string DefaultThread = "Default";

        private readonly string serviceName;
        /// <summary>
        /// Keeps registration order, and the same delegate is added only once.
        /// </summary>
        private readonly List<Delegate> tools = new();
        /// <summary>
        /// SchemaName looks schemas up here by the delegate's Method.ToString(), and the payload
        /// builders receive the same dictionary.
        /// </summary>
        private readonly Dictionary<string, object> functionSchemas = new();
        /// <summary>
        /// Each list holds UserMessage and AssistantMessage objects in the order they were
        /// recorded. A thread id exists only once something is stored in it or forked into it.
        /// </summary>
        private readonly Dictionary<string, List<object>> threads = new();
        /// <summary>
        /// Used by every request that passes no instructions of its own. Only UpdateSession sets
        /// it.
        /// </summary>
        private string sessionInstructions;
        /// <summary>
        /// Changed with Interlocked around each HTTP call and read with Volatile in IsDoingStuff.
        /// </summary>
        private int inFlight;

        public string ProviderName;

        protected LLMRestClient(string model, string serviceName)
        {
            Model = model;
            this.serviceName = serviceName;
        }

        public string Model { get; }
        /// <summary>
        /// True as soon as the auth and HTTP services exist; no connection is opened or tested.
        /// </summary>
        public bool IsConnected => CoreServices.Auth != null && CoreServices.Http != null;
        public bool IsDoingStuff => Volatile.Read(ref inFlight) > 0;
        public DreamEvent AICallMadeEvent { get; } = new DreamEvent();
        public event Action<string, string, object[]> OnFunctionCalled;

        /// <summary>
        /// ProviderName is used when it is set. Otherwise service "chat" with model "m" gives
        /// "chat:m".
        /// </summary>
        protected string Label => ProviderName ?? $"{serviceName}:{Model}";
        private string Url => $"{CoreServices.Auth.ApiBaseUrl}/api/{serviceName}/responses";

        /// <summary>
        /// Returns a handle whose Dispose unregisters the delegate. Registering the same delegate
        /// twice keeps one entry, and disposing either handle removes it.
        /// </summary>
        public IDisposable RegisterTool(Delegate function)
        {
            lock (tools)
            {
                if (!tools.Contains(function)) tools.Add(function);
            }
            return new ToolRegistration(this, function);
        }

        public void UnregisterTool(Delegate function)
        {
            lock (tools) tools.Remove(function);
        }

        /// <summary>
        /// Images are scaled before GetCore, and only this overload's images are later recorded in
        /// the thread history.
        /// </summary>
        public Task<T> Get<T>(string query, string logTitle = null, AILogType logType = AILogType.General,
            ImageData[] images = null, int maxImageDimension = 1024, string instructions = null,
            string threadId = DefaultThread, Func<T, Task<string>> validate = null, CancellationToken ct = default)
            => GetCore(query, logTitle, logType, Scale(images, maxImageDimension), null, instructions, threadId, validate, ct);

        /// <summary>
        /// Each image is scaled and keeps its prompt. A null array stays null, so GetCore then
        /// takes the plain payload path with no images. On this path only the query text goes into
        /// the history.
        /// </summary>
        public Task<T> Get<T>(string query, string logTitle, AILogType logType,
            ImageWithPrompt[] imagesWithPrompts, int maxImageDimension = 1024, string instructions = null,
            string threadId = DefaultThread, Func<T, Task<string>> validate = null, CancellationToken ct = default)
            => GetCore(query, logTitle, logType, null,
                imagesWithPrompts?.Select(i => new ImageWithPrompt { Image = Scale(i.Image, maxImageDimension), Prompt = i.Prompt }).ToArray(),
                instructions, threadId, validate, ct);

        /// <summary>
        /// Records the query and images as a user message only. Nothing is sent and no answer is
        /// added, so the context rides along with that thread's later requests. A null threadId
        /// stores nothing.
        /// </summary>
        public Task StoreContextOnly(string query, AILogType logType, ImageData[] images = null,
            int maxImageDimension = 1024, string logTitle = null, string threadId = DefaultThread)
        {
            AIDebugLogger.Log($"[{Label}] Context stored ({logTitle ?? "context"}, thread {threadId})", logType);
            AppendHistory(threadId, UserMessage(query, Scale(images, maxImageDimension)));
            return Task.CompletedTask;
        }

        /// <summary>
        /// A null id clears every thread, otherwise only the named thread is removed. An unknown id
        /// does nothing.
        /// </summary>
        public void ResetConversation(string threadId = null)
        {
            lock (threads)
            {
                if (threadId == null) threads.Clear();
                else threads.Remove(threadId);
            }
        }

        /// <summary>
        /// The child gets a copy of the parent's list, so later messages on one thread never appear
        /// on the other. A missing parent gives an empty thread, a null parent means the default
        /// thread, and an existing child is overwritten.
        /// </summary>
        public void ForkThread(string parentThreadId, string newThreadId)
        {
            lock (threads)
            {
                threads[newThreadId] = threads.TryGetValue(parentThreadId ?? DefaultThread, out var parent)
                    ? new List<object>(parent) : new List<object>();
            }
        }

        /// <summary>
        /// Only instructions are kept, and a null value leaves the current ones in place.
        /// </summary>
        public Task UpdateSession(string instructions = null, string[] modalities = null, string voice = null)
        {
            if (instructions != null) sessionInstructions = instructions;
            return Task.CompletedTask;
        }

        public async Task GetToolCallsOnly(ContextMode contextMode, string query, string logTitle = null,
            AILogType logType = AILogType.General, ImageData[] images = null,
            int maxImageDimension = 1024, string instructions = null)
        {
            Delegate[] registered;
            // The snapshot keeps tools that are registered or removed during the awaits below from
            // changing this call.
            lock (tools) registered = tools.ToArray();
            images = Scale(images, maxImageDimension);

            var payload = (Dictionary<string, object>)OpenAIJsonHelper.BuildResponsesPayloadWithTools(
                registered, functionSchemas, instructions ?? sessionInstructions, query, images, null, Model, store: false);
            // Fresh and Ephemeral send no history, Minimal sends the last 4 default-thread
            // messages and any other mode sends the last 40. Fresh and Ephemeral also skip the
            // recording at the end.
            string thread = contextMode is ContextMode.Fresh or ContextMode.Ephemeral ? null : DefaultThread;
            PrependHistory(payload, thread, contextMode == ContextMode.Minimal ? MinimalHistoryMessages : MaxHistoryMessages);

            JObject response = await Send(payload, logTitle ?? "Tool call", logType, CancellationToken.None);
            // Only items of type function_call are acted on. A response without an output array
            // gives an empty list.
            var calls = (response["output"] as JArray)?.OfType<JObject>()
                .Where(o => (string)o["type"] == "function_call").ToList() ?? new List<JObject>();

            foreach (var call in calls)
            {
                string name = (string)call["name"];
                // Tools are matched by their schema name, not by the C# method name. An unmatched
                // name is logged and skipped.
                var function = registered.FirstOrDefault(f => SchemaName(f) == name);
                if (function == null)
                {
                    CoreServices.Logger?.LogWarning($"[{Label}] Model called unknown tool '{name}'");
                    continue;
                }
                object[] args = OpenAIJsonHelper.ExtractArgumentsFromFunctionCallItem(function, call, out string argsJson);
                AIDebugLogger.Log($"[{Label}] Tool call {name}({argsJson})", logType);
                // DynamicInvoke runs the tool, and a returned Task is awaited before the next
                // call, so tools run one at a time in the model's order. An exception from a tool
                // comes out wrapped in TargetInvocationException and ends the remaining calls.
                var returned = function.DynamicInvoke(args);
                if (returned is Task task) await task;
                OnFunctionCalled?.Invoke(name, (string)call["call_id"], args);
            }

            // The history gets the user message, then either the answer text when there were no
            // calls, or one line per call such as name({"x":1}). An empty summary adds no
            // assistant message.
            if (contextMode != ContextMode.Ephemeral && contextMode != ContextMode.Fresh)
            {
                AppendHistory(DefaultThread, UserMessage(query, images));
                string summary = calls.Count == 0 ? OutputText(response) : string.Join("\n", calls.Select(c => $"{c["name"]}({c["arguments"]})"));
                if (!string.IsNullOrEmpty(summary)) AppendHistory(DefaultThread, AssistantMessage(summary));
            }
        }

        private async Task<T> GetCore<T>(string query, string logTitle, AILogType logType, ImageData[] images,
            ImageWithPrompt[] imagesWithPrompts, string instructions, string threadId, Func<T, Task<string>> validate,
            CancellationToken ct)
        {
            // Any T other than string asks for structured output built from T's schema, and string
            // asks for free text.
            bool structured = typeof(T) != typeof(string);
            // With no title, a truncated start of the query, up to 60 characters, names the call
            // in the logs.
            string title = logTitle ?? TextUtils.Truncate(query ?? "", 60);

            // q is the query for this attempt, which LLMRetryHelper may change between attempts,
            // so the payload and the history use q, not query.
            return await LLMRetryHelper.ExecuteWithRetry(query, async q =>
            {
                ct.ThrowIfCancellationRequested();
                object built = imagesWithPrompts != null
                    ? OpenAIJsonHelper.BuildResponsesPayloadWithPrompts(Array.Empty<Delegate>(), functionSchemas,
                        instructions ?? sessionInstructions, q, imagesWithPrompts, structured, typeof(T), null, Model, store: false)
                    : OpenAIJsonHelper.BuildResponsesPayload(Array.Empty<Delegate>(), functionSchemas,
                        instructions ?? sessionInstructions, q, images, structured, typeof(T), null, Model, store: false);
                var payload = (Dictionary<string, object>)built;
                // History is prepended on every attempt, from the thread as it stands at that
                // moment.
                PrependHistory(payload, threadId, MaxHistoryMessages);

                JObject response = await Send(payload, title, logType, ct);
                string text = OutputText(response);
                T result = Parse<T>(text, q);

                // A non-null string from validate rejects the answer as ValidationFailed, and
                // LLMRetryHelper then handles it like any other failure.
                if (validate != null)
                {
                    string error = await validate(result);
                    if (error != null)
                        throw new LLMException($"[{Label}] Answer rejected: {error}", "ValidationFailed", q, text);
                }

                // History is written only after parsing and validation pass, so rejected attempts
                // leave no trace. A null threadId makes the call stateless.
                if (threadId != null)
                {
                    AppendHistory(threadId, UserMessage(q, images));
                    AppendHistory(threadId, AssistantMessage(text));
                }
                return result;
            }, callName: title, logType: logType);
        }

        private async Task<JObject> Send(Dictionary<string, object> payload, string title, AILogType logType, CancellationToken ct)
        {
            // The payload is wrapped with the text feature id, the generate task, the title, the
            // current game id and ProviderName before it is serialized.
            string body = AiPayloadBuilder.ToAiJson(AiPayloadBuilder.WithContext(payload, FeatureIds.Text, TaskType.Generate,
                title, AIGameDefinition.CurrentGameId, null, ProviderName));
            AIDebugLogger.LogRequest($"{Label}: {title}", body, logType, Model);
            // Fires before the post, once for every attempt.
            AICallMadeEvent.Invoke();

            var sw = Stopwatch.StartNew();
            // The counter covers only the HTTP wait, and the finally keeps it balanced when the
            // post throws or is cancelled.
            Interlocked.Increment(ref inFlight);
            HttpResult result;
            try
            {
                result = await BackendNetworkUtils.HttpPostJsonWithBearer(Url, body, RequestTimeoutSeconds, ct);
            }
            finally
            {
                Interlocked.Decrement(ref inFlight);
            }

            // Failures are checked in order: an HTTP error, then a body that is not JSON, then a
            // non-empty error object. Each becomes an LLMException with code HttpError,
            // BadResponse, or the error's type or ProviderError.
            if (!result.Success)
                throw LLMException.FromHttpError($"[{Label}] request failed: {result.ErrorMessage}", result.ResponseCode, "HttpError", title, result.Response);

            JObject response;
            try
            {
                response = JObject.Parse(result.Response);
            }
            catch (Exception ex)
            {
                throw new LLMException($"[{Label}] response is not JSON: {ex.Message}", "BadResponse", title, result.Response, ex);
            }

            // An error key holding null or an empty object does not count as a failure.
            if (response["error"] is JObject error && error.HasValues)
                throw new LLMException($"[{Label}] provider error: {error["message"] ?? error}", (string)error["type"] ?? "ProviderError", title, result.Response);

            AIDebugLogger.LogResponse($"{Label}: {title}", OutputText(response), response, logType, (float)sw.Elapsed.TotalSeconds);
            return response;
        }

        private T Parse<T>(string text, string request)
        {
            // String answers are only trimmed, and a null answer stays null without an error.
            if (typeof(T) == typeof(string)) return (T)(object)text?.Trim();
            // For structured types, blank text is an EmptyResponse. Any other text passes through
            // CleanToJson before it is deserialized.
            if (string.IsNullOrWhiteSpace(text))
                throw new LLMException($"[{Label}] empty answer", "EmptyResponse", request, text);
            string json = OpenAIJsonHelper.CleanToJson(text);
            try
            {
                // Array and list types go through DeserializeArrayOrWrapped and other types
                // through DeserializeFromAI. Any exception becomes a ParseError that carries the
                // raw text.
                return JsonSchemaBuilder.IsArrayOrList(typeof(T))
                    ? OpenAIJsonHelper.DeserializeArrayOrWrapped<T>(json)
                    : JsonUtils.DeserializeFromAI<T>(json);
            }
            catch (Exception ex)
            {
                throw new LLMException($"[{Label}] answer is not a valid {typeof(T).Name}: {ex.Message}", "ParseError", request, text, ex);
            }
        }

        /// <summary>The answer's text: the output_text shortcut, else the text parts of its message items.</summary>
        private static string OutputText(JObject response)
        {
            // Only a string output_text is taken as the shortcut. Otherwise the text parts are
            // concatenated in order, so "Hel" and "lo" give "Hello". No output array gives null,
            // and an array without text parts gives "".
            if (response["output_text"] is JValue shortcut && shortcut.Type == JTokenType.String)
                return (string)shortcut;
            var parts = (response["output"] as JArray)?.OfType<JObject>()
                .Where(o => (string)o["type"] == "message")
                .SelectMany(o => (o["content"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                .Where(c => (string)c["type"] == "output_text")
                .Select(c => (string)c["text"]);
            return parts == null ? null : string.Concat(parts);
        }

        private string SchemaName(Delegate function)
        {
            object schema;
            lock (functionSchemas)
            {
                // A schema missing from the cache is built and stored under the lock, keyed by
                // Method.ToString().
                if (!functionSchemas.TryGetValue(function.Method.ToString(), out schema))
                    schema = OpenAIJsonHelper.CacheFunctionSchema(function, functionSchemas);
            }
            // The schema's name property is read by reflection. If it has none,
            // GetSchemaFunctionName supplies the name.
            return schema.GetType().GetProperty("name")?.GetValue(schema) as string ?? OpenAIJsonHelper.GetSchemaFunctionName(function);
        }

        private void PrependHistory(Dictionary<string, object> payload, string threadId, int maxMessages)
        {
            if (threadId == null) return;
            List<object> history;
            lock (threads)
            {
                if (!threads.TryGetValue(threadId, out var list) || list.Count == 0) return;
                // Copies the last maxMessages under the lock. For example, 45 stored with 40
                // allowed skips the first 5.
                history = list.Skip(Math.Max(0, list.Count - maxMessages)).ToList();
            }
            // History goes before the new input, which must be an object[] as the payload builders
            // produce, or the cast throws.
            history.AddRange((object[])payload["input"]);
            payload["input"] = history.ToArray();
        }

        private void AppendHistory(string threadId, object message)
        {
            if (threadId == null) return;
            lock (threads)
            {
                if (!threads.TryGetValue(threadId, out var list)) threads[threadId] = list = new List<object>();
                list.Add(message);
                // Trimming is lazy: the list grows to 80, and the 81st message drops the oldest
                // 41, leaving 40, so RemoveRange runs rarely.
                if (list.Count > MaxHistoryMessages * 2) list.RemoveRange(0, list.Count - MaxHistoryMessages);
            }
        }

        private static object UserMessage(string text, ImageData[] images)
        {
            var content = new List<object>();
            // Empty text adds no text part, and images whose data URI is null or empty are
            // skipped, so a message can end up with no content at all.
            if (!string.IsNullOrEmpty(text)) content.Add(new { type = "input_text", text });
            foreach (var img in images ?? Array.Empty<ImageData>())
            {
                var uri = img?.ToDataUri();
                if (!string.IsNullOrEmpty(uri)) content.Add(new { type = "input_image", image_url = uri });
            }
            return new { role = "user", content = content.ToArray() };
        }

        private static object AssistantMessage(string text) =>
            new { role = "assistant", content = new object[] { new { type = "output_text", text = text ?? "" } } };

        private static ImageData[] Scale(ImageData[] images, int maxDimension) =>
            images?.Select(i => Scale(i, maxDimension)).ToArray();

        private static ImageData Scale(ImageData image, int maxDimension)
        {
            // An image passes through unchanged when the limit is 0 or less, when no image
            // processor is set, or when both sides already fit. With limit 1024, a 1024×768 image
            // passes and a 2048×1024 one is scaled. A null result from ScaleToMaxDim keeps the
            // original.
            if (image == null || maxDimension <= 0 || CoreServices.ImageProcessor == null) return image;
            if (image.width <= maxDimension && image.height <= maxDimension) return image;
            return CoreServices.ImageProcessor.ScaleToMaxDim(image, maxDimension) ?? image;
        }

        /// <summary>
        /// Holds the owner and the delegate so that disposing it undoes RegisterTool.
        /// </summary>
        private sealed class ToolRegistration : IDisposable
        {
            private readonly LLMRestClient owner;
            private readonly Delegate function;
            public ToolRegistration(LLMRestClient owner, Delegate function) { this.owner = owner; this.function = function; }
            public void Dispose() => owner.UnregisterTool(function);
        }
    }
}
