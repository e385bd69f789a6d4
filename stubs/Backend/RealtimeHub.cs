// Stand-in for the game's server: the realtime inference hub (SignalR). Speaks the OpenAI realtime event protocol:
// the client invokes SendEvent(json) with session.update / conversation.item.create / response.create, the server
// answers with GetResponse(json) events (session.created, session.updated, conversation.item.created,
// response.created, response.output_item.done, response.done, error) or Error(text).
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>
    /// Each connection gets a Session in a static map keyed by connection id. The session is
    /// created on connect, where the model comes from the query, and is removed on disconnect.
    /// SendEvent parses the JSON and holds the session's semaphore while Handle runs, so events
    /// from one connection run one at a time in arrival order; Handle then dispatches on the event
    /// type. Respond builds a prompt from the instructions and the items. It picks tools as
    /// follows: a forced tool by name, all tools if the choice is required, and otherwise only the
    /// tools the last user message names, with none right after a tool output. It then asks
    /// OpenAIProxy.Decide and emits response.created, response.output_item.done and response.done.
    /// The output joins the history unless the items were passed inline. Every emitted event gets a
    /// fresh event_id and goes only to the caller.
    /// </summary>
    internal sealed class RealtimeHub(State state) : Hub
    {
        sealed class Session
        {
            public readonly string Id = "sess_" + State.NewId(), ConversationId = "conv_" + State.NewId();
            public JObject Config = new();
            public readonly List<JObject> Items = new();
            public readonly SemaphoreSlim Gate = new(1, 1);
        }

        static readonly ConcurrentDictionary<string, Session> Sessions = new();

        public override async Task OnConnectedAsync()
        {
            var s = Sessions[Context.ConnectionId] = new Session();
            var http = Context.GetHttpContext();
            s.Config["model"] = (string)http?.Request.Query["model"] ?? "realtime";
            await Emit(new JObject
            {
                ["type"] = "session.created",
                ["session"] = new JObject { ["id"] = s.Id, ["object"] = "realtime.session", ["model"] = s.Config["model"], ["conversation"] = new JObject { ["id"] = s.ConversationId } },
            });
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            Sessions.TryRemove(Context.ConnectionId, out _);
            return Task.CompletedTask;
        }

        Task Emit(JObject evt)
        {
            evt["event_id"] = "event_" + State.NewId();
            return Clients.Caller.SendAsync("GetResponse", evt.ToString(Formatting.None));
        }

        Task Fail(string code, string message, string eventId = null) => Emit(new JObject
        {
            ["type"] = "error",
            ["error"] = new JObject { ["type"] = "invalid_request_error", ["code"] = code, ["message"] = message, ["event_id"] = eventId },
        });

        public async Task SendEvent(string json)
        {
            if (!Sessions.TryGetValue(Context.ConnectionId, out var s)) return;
            JObject evt;
            try { evt = JObject.Parse(json); }
            catch (JsonReaderException e) { await Clients.Caller.SendAsync("Error", "event is not JSON: " + e.Message); return; }
            await s.Gate.WaitAsync();
            try { await Handle(s, evt); }
            finally { s.Gate.Release(); }
        }

        async Task Handle(Session s, JObject evt)
        {
            var eventId = (string)evt["event_id"];
            switch ((string)evt["type"])
            {
                case "session.update":
                    if (evt["session"] is not JObject update) { await Fail("missing_session", "session.update needs a session object", eventId); return; }
                    s.Config.Merge(update, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                    await Emit(new JObject { ["type"] = "session.updated", ["session"] = Described(s) });
                    return;
                case "conversation.item.create":
                    if (evt["item"] is not JObject item) { await Fail("missing_item", "conversation.item.create needs an item", eventId); return; }
                    item = (JObject)item.DeepClone();
                    item["id"] ??= "item_" + State.NewId();
                    s.Items.Add(item);
                    await Emit(new JObject { ["type"] = "conversation.item.created", ["previous_item_id"] = s.Items.Count > 1 ? s.Items[^2]["id"] : null, ["item"] = item });
                    return;
                case "conversation.item.delete":
                    var id = (string)evt["item_id"];
                    if (s.Items.RemoveAll(i => (string)i["id"] == id) == 0) { await Fail("item_not_found", "no item " + id, eventId); return; }
                    await Emit(new JObject { ["type"] = "conversation.item.deleted", ["item_id"] = id });
                    return;
                case "response.create":
                    await Respond(s, evt["response"] as JObject ?? new JObject());
                    return;
                case "response.cancel":
                    // A response.cancel gets no reply at all in this stub, unlike the OpenAI
                    // realtime API, which answers a cancel with an error event when no response is
                    // active.
                    return;
                default:
                    await Fail("unknown_event", "unsupported event type: " + evt["type"], eventId);
                    return;
            }
        }

        static JObject Described(Session s)
        {
            var d = (JObject)s.Config.DeepClone();
            d["id"] = s.Id;
            d["object"] = "realtime.session";
            return d;
        }

        async Task Respond(Session s, JObject options)
        {
            bool ephemeral = options["input"] is JArray;
            var items = ephemeral ? ((JArray)options["input"]).OfType<JObject>().ToList() : s.Items;
            var instructions = (string)options["instructions"] ?? (string)s.Config["instructions"];
            var text = SchemaFiller.TextOf(new JObject { ["instructions"] = instructions, ["items"] = new JArray(items.Select(i => i["content"] ?? i["output"] ?? new JObject())) });
            var last = items.LastOrDefault();
            var lastUser = items.LastOrDefault(i => (string)i["role"] == "user");
            var tools = ((options["tools"] ?? s.Config["tools"]) as JArray ?? new JArray()).OfType<JObject>()
                .Select(t => ((string)t["name"], (string)t["description"], t["parameters"] as JObject)).Where(t => t.Item1 != null).ToList();
            var choice = options["tool_choice"] ?? s.Config["tool_choice"];
            bool required = (string)choice == "required";
            string forced = (string)(choice as JObject)?["name"];
            // After tool outputs the model answers in words; on "auto" it calls a tool the user's words name.
            bool afterToolOutput = (string)last?["type"] == "function_call_output";
            var userText = SchemaFiller.TextOf(lastUser?["content"]).ToLowerInvariant();
            if (!required && forced == null)
            {
                tools = afterToolOutput ? new() : tools.Where(t => userText.Contains(t.Item1.ToLowerInvariant()) || userText.Contains(t.Item1.Replace('_', ' ').ToLowerInvariant())).ToList();
                required = tools.Count > 0;
            }
            var answer = OpenAIProxy.Decide(text, tools, required, forced, null, false);
            var responseId = "resp_" + State.NewId();
            await Emit(new JObject { ["type"] = "response.created", ["response"] = new JObject { ["id"] = responseId, ["object"] = "realtime.response", ["status"] = "in_progress", ["output"] = new JArray() } });
            JObject output = answer.ToolName != null
                ? new JObject { ["id"] = "item_" + State.NewId(), ["type"] = "function_call", ["status"] = "completed", ["name"] = answer.ToolName, ["call_id"] = "call_" + State.NewId(), ["arguments"] = answer.Arguments }
                : new JObject
                {
                    ["id"] = "item_" + State.NewId(), ["type"] = "message", ["role"] = "assistant", ["status"] = "completed",
                    ["content"] = new JArray(new JObject { ["type"] = "output_text", ["text"] = answer.Text }),
                };
            if (!ephemeral) s.Items.Add(output);
            await Emit(new JObject { ["type"] = "response.output_item.done", ["response_id"] = responseId, ["output_index"] = 0, ["item"] = output });
            await Emit(new JObject
            {
                ["type"] = "response.done",
                ["response"] = new JObject
                {
                    ["id"] = responseId, ["object"] = "realtime.response", ["status"] = "completed", ["output"] = new JArray(output),
                    ["conversation_id"] = ephemeral ? null : s.ConversationId,
                    ["usage"] = new JObject { ["input_tokens"] = answer.InputTokens, ["output_tokens"] = answer.OutputTokens, ["total_tokens"] = answer.InputTokens + answer.OutputTokens },
                },
            });
            var ctx = Context.GetHttpContext();
            var gameId = (string)ctx?.Request.Query["gameId"];
            if (ctx != null) Web.RecordAiCall(state, ctx, "realtime", new JObject { ["gameId"] = gameId, ["providerName"] = "realtime" }, answer.InputTokens, answer.OutputTokens, 0);
        }
    }
}
