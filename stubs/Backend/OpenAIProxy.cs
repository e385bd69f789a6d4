// Stand-in for the game's server: the LLM proxies in OpenAI shapes (Responses API, chat completions — also used by the
// OpenAI-compatible providers — and Anthropic-style messages) plus OpenAI images and speech. Answers are computed
// from each request: structured output fills the request's JSON schema, tool calls fill the tool's parameters.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class OpenAIProxy
    {
        public static void Map(WebApplication app, State state)
        {
            foreach (var prefix in new[] { "/api/{service}/responses", "/api/{service}/v1/responses" })
            {
                // A request's stream flag is ignored on every text route: the answer always comes
                // back as one JSON body, whereas OpenAI and Anthropic send server-sent events when
                // stream is true.
                app.MapPost(prefix, async (HttpContext ctx, string service) =>
                {
                    var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                    var resp = Responses(state, (JObject)payload);
                    Web.RecordAiCall(state, ctx, service, context, (double)resp["usage"]["input_tokens"], (double)resp["usage"]["output_tokens"], 0);
                    return Web.Json(resp);
                });
                app.MapGet(prefix + "/{id}", (string service, string id) =>
                    state.Tasks.TryGetValue("resp:" + id, out var r) ? Web.Json(r) : Web.Error(404, "no such response"));
            }

            foreach (var route in new[] { "/api/{service}/chat/completions", "/api/{service}/v1/chat/completions" })
                app.MapPost(route, async (HttpContext ctx, string service) =>
                {
                    var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                    var resp = Chat((JObject)payload);
                    Web.RecordAiCall(state, ctx, service, context, (double)resp["usage"]["prompt_tokens"], (double)resp["usage"]["completion_tokens"], 0);
                    return Web.Json(resp);
                });

            foreach (var route in new[] { "/api/{service}/messages", "/api/{service}/v1/messages" })
                app.MapPost(route, async (HttpContext ctx, string service) =>
                {
                    var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                    var resp = Messages((JObject)payload);
                    Web.RecordAiCall(state, ctx, service, context, (double)resp["usage"]["input_tokens"], (double)resp["usage"]["output_tokens"], 0);
                    return Web.Json(resp);
                });

            app.MapPost("/api/openai/images/generations", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                if (string.IsNullOrWhiteSpace((string)payload["prompt"])) return Web.Error(400, "prompt is required");
                return Images(state, ctx, context, (string)payload["size"], payload.Value<int?>("n") ?? 1, (string)payload["response_format"]);
            });
            foreach (var kind in new[] { "edits", "variations" })
                app.MapPost("/api/openai/images/" + kind, async (HttpContext ctx) =>
                {
                    if (!ctx.Request.HasFormContentType) return Web.Error(400, "multipart form expected");
                    var form = await ctx.Request.ReadFormAsync();
                    if (form.Files.Count == 0) return Web.Error(400, "image is required");
                    if (kind == "edits" && string.IsNullOrWhiteSpace(form["prompt"])) return Web.Error(400, "prompt is required");
                    JObject context = null;
                    if (!string.IsNullOrEmpty(form["context"])) (_, context) = Web.Unwrap(JToken.Parse(form["context"]));
                    byte[] input = null;
                    // A variation never reads its uploaded image, so it comes back blank, whereas
                    // OpenAI bases each variation on that image; an edit's mask is not read
                    // either.
                    if (kind == "edits") using (var ms = new MemoryStream()) { await form.Files[0].CopyToAsync(ms); input = ms.ToArray(); }
                    return Images(state, ctx, context, form["size"], int.TryParse(form["n"], out var n) ? n : 1, form["response_format"], input);
                });

            app.MapPost("/api/openai/audio/speech", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var text = (string)payload["input"];
                if (string.IsNullOrWhiteSpace(text)) return Web.Error(400, "input is required");
                Web.RecordAiCall(state, ctx, "openai", context, text.Length, 0, 0);
                // The audio is always WAV, with a length that depends only on the input text;
                // voice, speed and response_format are ignored, whereas OpenAI returns MP3 unless
                // another format is asked for.
                return Results.File(Media.Wav(Media.SpeechSeconds(text)), "audio/wav");
            });
        }

        /// <summary>Blank images of the asked size; an edit's <paramref name="input"/> image comes back at that size.</summary>
        static IResult Images(State state, HttpContext ctx, JObject context, string size, int n, string format, byte[] input = null)
        {
            var (w, h) = Media.Size(size == "auto" ? null : size);
            var data = new JArray();
            // An n outside 1 to 10 is clamped here, whereas OpenAI rejects it with an error.
            for (int i = 0; i < Math.Clamp(n, 1, 10); i++)
            {
                var png = (input == null ? null : Media.Resized(input, w, h)) ?? Media.Png(w, h);
                // Any response_format other than 'url', including none, gives base64 data here,
                // whereas OpenAI's DALL·E models answer with a URL when the field is left out.
                data.Add(format == "url" ? new JObject { ["url"] = state.SaveMedia(png, "png") } : new JObject { ["b64_json"] = Convert.ToBase64String(png) });
            }
            Web.RecordAiCall(state, ctx, "openai", context, n, 0, 0);
            return Web.Json(new JObject { ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["data"] = data, ["output_format"] = "png", ["size"] = $"{w}x{h}" });
        }

        /// <summary>What the model "decides": tool calls (name + arguments), a schema-shaped JSON text, or plain text.</summary>
        internal sealed class Answer
        {
            public string ToolName, Arguments, Text;
            public List<(string Name, string Arguments)> Calls = new();
            public int InputTokens, OutputTokens;
        }

        /// <summary>
        /// Decides the answer for a request. Tools given as (name, description, parameters); a forced tool name when the
        /// request names one; a response schema when structured output is asked. Free to choose, the model calls the tool
        /// the latest message names, else the one that message's own words speak of, and then also the tool the
        /// instructions say to call each time, the one they say to call once a stated result is met (when the relayed words
        /// carry it) and the one they say to call when done.
        /// </summary>
        internal static Answer Decide(string text, List<(string name, string description, JObject parameters)> tools, bool toolRequired, string forcedTool, JObject schema, bool jsonMode, string focus = null)
        {
            var filler = new SchemaFiller(text, schema, focus);
            // Usage is estimated, not counted by a tokenizer as the providers do: input is four
            // thirds of the word count (30 words give 40), and output is the answer's characters
            // over four, rounded up (10 characters give 3), each at least 1.
            var answer = new Answer { InputTokens = Math.Max(1, Web.WordCount(text) * 4 / 3) };
            if (tools.Count > 0 && (toolRequired || forcedTool != null || schema == null))
            {
                var picked = new List<(string name, string description, JObject parameters)>();
                var tool = tools.FirstOrDefault(t => t.name == forcedTool);
                if (tool.name != null) picked.Add(tool);
                else
                {
                    string latest = focus ?? "";
                    var named = tools.Where(t => Regex.IsMatch(latest, $@"\b{Regex.Escape(t.name)}\b", RegexOptions.IgnoreCase))
                        .OrderByDescending(t => Regex.IsMatch(latest, $@"\b{Regex.Escape(t.name)}\b")).ToList();
                    var everyTime = EveryTimeTool(text, tools);
                    if (named.Count > 0) picked.Add(named[0]);
                    else if (SpokenOf(latest, text, tools) is { name: not null } spoken) picked.Add(spoken);
                    if (everyTime.name != null && !picked.Contains(everyTime)) picked.Add(everyTime);
                    if (picked.Count == 0)
                    {
                        string lower = text.ToLowerInvariant();
                        picked.Add(tools.OrderByDescending(t => lower.Contains(t.name.ToLowerInvariant()) ? 2 : Overlap(lower, t.description)).First());
                    }
                    if (ResultMetTool(text, latest, tools) is { name: not null } met && !picked.Contains(met)) picked.Add(met);
                    if ((WhenDoneTool(latest, tools) is { name: not null } d ? d : WhenDoneTool(text, tools)) is { name: not null } done && !picked.Contains(done)) picked.Add(done);
                }
                foreach (var t in picked)
                    answer.Calls.Add((t.name, new SchemaFiller(text, t.parameters, focus).Fill(t.parameters ?? new JObject { ["type"] = "object" }, t.name).ToString(Formatting.None)));
                (answer.ToolName, answer.Arguments) = answer.Calls[0];
            }
            else if (schema != null)
                answer.Text = filler.Fill(schema).ToString(Formatting.None);
            else if (jsonMode)
                answer.Text = new JObject { ["answer"] = filler.Sentence() }.ToString(Formatting.None);
            else
                answer.Text = filler.Text(16);
            answer.OutputTokens = Math.Max(1, ((answer.Text ?? string.Concat(answer.Calls.Select(c => c.Arguments))).Length + 3) / 4);
            return answer;
        }

        static int Overlap(string text, string description) =>
            string.IsNullOrEmpty(description) ? 0 : description.ToLowerInvariant().Split(' ').Count(w => w.Length > 3 && text.Contains(w)) > 2 ? 1 : 0;

        /// <summary>The lines of the request that name the tool, less the records of earlier calls to it.</summary>
        static IEnumerable<string> LinesNaming(string text, string tool) =>
            text.Split('\n').Where(l => Regex.IsMatch(l, $@"\b{Regex.Escape(tool)}\b") && !l.TrimStart().StartsWith(tool + "("));

        /// <summary>The first tool named on a line of the instructions that asks for a call each time (each turn, every time).</summary>
        static (string name, string description, JObject parameters) EveryTimeTool(string text, List<(string name, string description, JObject parameters)> tools) =>
            text.Split('\n').Where(l => Regex.IsMatch(l, @"\b(?:each|every) (?:time|turn)\b", RegexOptions.IgnoreCase))
                .Select(l => tools.Where(t => Regex.IsMatch(l, $@"\b{Regex.Escape(t.name)}\b")).OrderBy(t => l.IndexOf(t.name, StringComparison.Ordinal)).FirstOrDefault())
                .FirstOrDefault(t => t.name != null);

        /// <summary>The tool the instructions say to call once a stated result ('…') is met (or, on a line quoting none, once the
        /// player has committed to the result the request states), when the latest message relays words (says '…') carrying
        /// at least half the content words of that result.</summary>
        static (string name, string description, JObject parameters) ResultMetTool(string text, string latest, List<(string name, string description, JObject parameters)> tools)
        {
            var said = SchemaFiller.ContentWords(string.Join(" ", SchemaFiller.Quoted(latest))).ToHashSet();
            const string quote = @"(?<!\p{L})'((?:[^'\n]|(?<=\p{L})'(?=\p{L})){3,})'(?!\p{L})";
            bool Met(IEnumerable<Match> quotes) => quotes.Any(m => SchemaFiller.ContentWords(m.Groups[1].Value).ToList() is { Count: > 0 } need && need.Count(said.Contains) * 2 >= need.Count);
            var stated = Regex.Matches(text, $@"\bresult\b[^'\n]*{quote}");
            return said.Count == 0 ? default : text.Split('\n').Where(l => Regex.IsMatch(l, @"\b(?:is|are|been|be) (?:clearly )?(?:met|achieved|reached)\b|\bclearly committed\b", RegexOptions.IgnoreCase)
                    && Met(Regex.Matches(l, quote) is { Count: > 0 } own ? own : Regex.IsMatch(l, @"\bcommitted\b") ? stated : Enumerable.Empty<Match>()))
                .SelectMany(l => Regex.Matches(l, @"(?<!\b(?:not|never) )\bcall (\w+)", RegexOptions.IgnoreCase))
                .Select(m => tools.FirstOrDefault(t => t.name == m.Groups[1].Value)).FirstOrDefault(t => t.name != null);
        }

        /// <summary>The tool the instructions say to call last: "When done, call (either) X …" or "… Then call X".</summary>
        static (string name, string description, JObject parameters) WhenDoneTool(string text, List<(string name, string description, JObject parameters)> tools) =>
            Regex.Matches(text ?? "", @"\bwhen (?:done|finished),? call (?:either )?(\w+)|(?:^|[.!?]\s+)then call (\w+)", RegexOptions.IgnoreCase | RegexOptions.Multiline)
                .Select(m => tools.FirstOrDefault(t => t.name == (m.Groups[1].Success ? m.Groups[1] : m.Groups[2]).Value)).FirstOrDefault(t => t.name != null);

        /// <summary>
        /// The tool the latest message speaks of, by the words it shares with the tool's description and the lines naming
        /// the tool. A message that relays what someone says ('…') acts on it when those words say something (three or more
        /// content words): the tool sharing most words with the message. Otherwise the message's words must share at least
        /// two words, and a third of its words, with the tool.
        /// </summary>
        static (string name, string description, JObject parameters) SpokenOf(string latest, string text, List<(string name, string description, JObject parameters)> tools)
        {
            var words = SchemaFiller.ContentWords(latest).ToList();
            var quoted = SchemaFiller.Quoted(latest);
            var said = SchemaFiller.ContentWords(string.Join(" ", quoted)).Count();
            if (words.Count == 0 || quoted.Count > 0 && said < 3) return default;
            return tools.Select(t => (tool: t, shared: SchemaFiller.ContentWords(t.description + "\n" + string.Join("\n", LinesNaming(text, t.name))).Intersect(words).Count()))
                .Where(x => x.shared >= 2 && (quoted.Count > 0 || x.shared * 3 >= words.Count))
                .OrderByDescending(x => x.shared).Select(x => x.tool).FirstOrDefault();
        }

        static JObject Responses(State state, JObject req)
        {
            var text = SchemaFiller.TextOf(new JObject { ["instructions"] = req["instructions"], ["input"] = req["input"] });
            // An unknown previous_response_id is passed over silently, whereas OpenAI answers with
            // an error, and only the earlier output joins the text, while OpenAI also carries the
            // earlier input into the new turn.
            if (req["previous_response_id"] is JValue prev && state.Tasks.TryGetValue("resp:" + (string)prev, out var earlier))
                text += "\n" + SchemaFiller.TextOf(earlier["output"]);
            var tools = (req["tools"] as JArray ?? new JArray()).OfType<JObject>().Where(t => (string)t["type"] == "function")
                .Select(t => ((string)t["name"], (string)t["description"], t["parameters"] as JObject)).ToList();
            // A tool_choice of 'none' is not honoured here or in the other two shapes: with tools
            // given and no schema, Decide still calls one, whereas the providers then answer in
            // text only.
            var choice = req["tool_choice"];
            string forced = choice is JObject co ? (string)co["name"] : null;
            var format = req["text"]?["format"] as JObject;
            var schema = (string)format?["type"] == "json_schema" ? format["schema"] as JObject : null;
            var lastUser = (req["input"] as JArray)?.OfType<JObject>().LastOrDefault(m => (string)m["role"] == "user");
            var focus = lastUser != null ? SchemaFiller.TextOf(lastUser) : req["input"]?.Type == JTokenType.String ? (string)req["input"] : null;
            var answer = Decide(text, tools, (string)choice == "required", forced, schema, (string)format?["type"] == "json_object", focus);
            var id = "resp_" + State.NewId();
            var output = new JArray();
            foreach (var (name, arguments) in answer.Calls)
                output.Add(new JObject { ["type"] = "function_call", ["id"] = "fc_" + State.NewId(), ["call_id"] = "call_" + State.NewId(), ["name"] = name, ["arguments"] = arguments, ["status"] = "completed" });
            if (answer.ToolName == null)
                output.Add(new JObject
                {
                    ["type"] = "message", ["id"] = "msg_" + State.NewId(), ["role"] = "assistant", ["status"] = "completed",
                    ["content"] = new JArray(new JObject { ["type"] = "output_text", ["text"] = answer.Text, ["annotations"] = new JArray() }),
                });
            var resp = new JObject
            {
                ["id"] = id, ["object"] = "response", ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["status"] = "completed",
                ["model"] = req["model"], ["output"] = output, ["output_text"] = answer.Text ?? "", ["previous_response_id"] = req["previous_response_id"],
                ["usage"] = new JObject { ["input_tokens"] = answer.InputTokens, ["output_tokens"] = answer.OutputTokens, ["total_tokens"] = answer.InputTokens + answer.OutputTokens },
            };
            // Every response is kept for retrieval and chaining, even when the request sets store
            // to false, which OpenAI honours by not keeping it.
            state.Tasks["resp:" + id] = resp;
            return resp;
        }

        static JObject Chat(JObject req)
        {
            var text = SchemaFiller.TextOf(req["messages"]);
            var tools = (req["tools"] as JArray ?? new JArray()).OfType<JObject>().Select(t => t["function"] as JObject ?? t)
                .Select(f => ((string)f["name"], (string)f["description"], f["parameters"] as JObject)).Where(t => t.Item1 != null).ToList();
            var choice = req["tool_choice"];
            string forced = (string)(choice as JObject)?["function"]?["name"];
            var rf = req["response_format"] as JObject;
            var schema = rf?["json_schema"]?["schema"] as JObject;
            var lastUser = (req["messages"] as JArray)?.OfType<JObject>().LastOrDefault(m => (string)m["role"] == "user");
            var answer = Decide(text, tools, (string)choice == "required", forced, schema, (string)rf?["type"] == "json_object", lastUser != null ? SchemaFiller.TextOf(lastUser) : null);
            var message = new JObject { ["role"] = "assistant", ["content"] = answer.Text };
            if (answer.ToolName != null)
                message["tool_calls"] = new JArray(answer.Calls.Select(c => new JObject
                {
                    ["id"] = "call_" + State.NewId(), ["type"] = "function",
                    ["function"] = new JObject { ["name"] = c.Name, ["arguments"] = c.Arguments },
                }));
            // There is always exactly one choice: a request's n is ignored, whereas OpenAI returns
            // n choices.
            return new JObject
            {
                ["id"] = "chatcmpl-" + State.NewId(), ["object"] = "chat.completion", ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = req["model"],
                ["choices"] = new JArray(new JObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = answer.ToolName != null ? "tool_calls" : "stop" }),
                ["usage"] = new JObject { ["prompt_tokens"] = answer.InputTokens, ["completion_tokens"] = answer.OutputTokens, ["total_tokens"] = answer.InputTokens + answer.OutputTokens },
            };
        }

        static JObject Messages(JObject req)
        {
            // max_tokens is neither required nor applied here, whereas Anthropic rejects a request
            // without it and cuts the answer off at that length.
            var text = SchemaFiller.TextOf(new JObject { ["system"] = req["system"], ["messages"] = req["messages"] });
            var tools = (req["tools"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(t => ((string)t["name"], (string)t["description"], t["input_schema"] as JObject)).Where(t => t.Item1 != null).ToList();
            var choice = req["tool_choice"] as JObject;
            string forced = (string)choice?["type"] == "tool" ? (string)choice["name"] : null;
            var schema = req["output_format"]?["schema"] as JObject;
            var answer = Decide(text, tools, (string)choice?["type"] == "any", forced, schema, false);
            var content = new JArray();
            foreach (var (name, arguments) in answer.Calls)
                content.Add(new JObject { ["type"] = "tool_use", ["id"] = "toolu_" + State.NewId(), ["name"] = name, ["input"] = JObject.Parse(arguments) });
            if (answer.ToolName == null)
                content.Add(new JObject { ["type"] = "text", ["text"] = answer.Text });
            return new JObject
            {
                ["id"] = "msg_" + State.NewId(), ["type"] = "message", ["role"] = "assistant", ["model"] = req["model"], ["content"] = content,
                ["stop_reason"] = answer.ToolName != null ? "tool_use" : "end_turn",
                ["usage"] = new JObject { ["input_tokens"] = answer.InputTokens, ["output_tokens"] = answer.OutputTokens },
            };
        }
    }
}
