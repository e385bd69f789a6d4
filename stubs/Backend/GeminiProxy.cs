// Stand-in for the game's server: the Gemini proxy (generateContent for text, JSON schema, function calls and images;
// Imagen predict). Answers are computed from each request.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class GeminiProxy
    {
        public static void Map(WebApplication app, State state)
        {
            // /api/gemini/[v1beta/]models/{model}:{action}
            foreach (var route in new[] { "/api/gemini/models/{**rest}", "/api/gemini/v1beta/models/{**rest}", "/api/gemini/v1/models/{**rest}" })
            app.MapPost(route, async (HttpContext ctx, string rest) =>
            {
                var path = Uri.UnescapeDataString(rest ?? "");
                var colon = path.LastIndexOf(':');
                if (colon < 0) return Web.Error(404, "unknown gemini route: " + path);
                var model = path.Substring(0, colon).Split('/').Last();
                var action = path.Substring(colon + 1);
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var req = payload as JObject ?? new JObject();
                // countTokens here estimates four tokens for every three words of the request's
                // text, for example 30 words give 40, whereas the real Gemini API counts with the
                // model's own tokenizer.
                return action switch
                {
                    "generateContent" => Generate(state, ctx, context, model, req),
                    "predict" => Predict(state, ctx, context, req),
                    "countTokens" => Web.Json(new JObject { ["totalTokens"] = Web.WordCount(SchemaFiller.TextOf(req["contents"])) * 4 / 3 }),
                    _ => Web.Error(404, "unknown gemini action: " + action),
                };
            });
        }

        static IResult Generate(State state, HttpContext ctx, JObject context, string model, JObject req)
        {
            if (req["contents"] is not JArray contents || contents.Count == 0) return Web.Error(400, "contents is required", "INVALID_ARGUMENT");
            var text = SchemaFiller.TextOf(new JObject { ["system"] = req["systemInstruction"] ?? req["system_instruction"], ["contents"] = contents });
            var config = (req["generationConfig"] ?? req["generation_config"]) as JObject ?? new JObject();
            var modalities = (config["responseModalities"] as JArray)?.Select(m => ((string)m).ToUpperInvariant()).ToList() ?? new List<string>();
            var parts = new JArray();
            int outTokens;
            if (modalities.Contains("IMAGE") || model.Contains("image", StringComparison.OrdinalIgnoreCase))
            {
                var ic = config["imageConfig"] as JObject;
                int longSide = ((string)ic?["imageSize"]) switch { "2K" => 2048, "4K" => 4096, _ => 1024 };
                var (w, h) = Media.Size(null, (string)ic?["aspectRatio"] ?? AspectOfFirstImage(contents) ?? "1:1", longSide);
                var input = FirstImage(contents);
                // An image answer is a flat grey PNG, or the request's first inline image resized
                // to the chosen size, and never a picture drawn from the prompt as the real Gemini
                // API returns.
                var png = (input == null ? null : Media.Resized(input, w, h)) ?? Media.Png(w, h);
                parts.Add(new JObject { ["inlineData"] = new JObject { ["mimeType"] = "image/png", ["data"] = Convert.ToBase64String(png) } });
                outTokens = 1290;
            }
            else
            {
                var tools = (req["tools"] as JArray ?? new JArray()).SelectMany(t => (t["functionDeclarations"] ?? t["function_declarations"]) as JArray ?? new JArray())
                    .OfType<JObject>().Select(f => ((string)f["name"], (string)f["description"], (f["parameters"] ?? f["parametersJsonSchema"]) as JObject)).ToList();
                var fcc = req["toolConfig"]?["functionCallingConfig"] as JObject;
                var allowed = (fcc?["allowedFunctionNames"] as JArray)?.Select(n => (string)n).ToList();
                if (allowed?.Count > 0) tools = tools.Where(t => allowed.Contains(t.Item1)).ToList();
                var schema = (config["responseJsonSchema"] ?? config["responseSchema"] ?? config["response_schema"]) as JObject;
                bool json = ((string)config["responseMimeType"])?.Contains("json") == true;
                var lastUser = contents.OfType<JObject>().LastOrDefault(c => (string)c["role"] != "model" && c["parts"]?.Any(p => p["text"] != null) == true);
                var answer = OpenAIProxy.Decide(text, tools, (string)fcc?["mode"] == "ANY", allowed?.Count == 1 ? allowed[0] : null, schema, json,
                    tools.Count > 0 && lastUser != null ? SchemaFiller.TextOf(lastUser) : null);
                if (answer.ToolName != null)
                    parts.Add(new JObject { ["functionCall"] = new JObject { ["name"] = answer.ToolName, ["args"] = JObject.Parse(answer.Arguments) } });
                else
                    parts.Add(new JObject { ["text"] = answer.Text });
                outTokens = answer.OutputTokens;
            }
            int inTokens = Math.Max(1, Web.WordCount(text) * 4 / 3);
            Web.RecordAiCall(state, ctx, "gemini", context, inTokens, outTokens, 0);
            // Every answer holds one candidate with finishReason STOP and token counts estimated
            // from word counts, whereas the real API can also stop for other reasons such as
            // MAX_TOKENS or SAFETY.
            return Web.Json(new JObject
            {
                ["candidates"] = new JArray(new JObject { ["content"] = new JObject { ["role"] = "model", ["parts"] = parts }, ["finishReason"] = "STOP", ["index"] = 0 }),
                ["usageMetadata"] = new JObject { ["promptTokenCount"] = inTokens, ["candidatesTokenCount"] = outTokens, ["totalTokenCount"] = inTokens + outTokens },
                ["modelVersion"] = model,
                ["responseId"] = State.NewId(),
            });
        }

        static IResult Predict(State state, HttpContext ctx, JObject context, JObject req)
        {
            var p = req["parameters"] as JObject ?? new JObject();
            int n = Math.Clamp(p.Value<int?>("sampleCount") ?? 1, 1, 4);
            var (w, h) = Media.Size(null, (string)p["aspectRatio"] ?? "1:1");
            // Imagen's predict draws its images from the prompt, but here the prompt is ignored,
            // every sample is the same blank PNG, and any a:b aspect ratio is accepted.
            var predictions = new JArray(Enumerable.Range(0, n).Select(_ => new JObject { ["bytesBase64Encoded"] = Convert.ToBase64String(Media.Png(w, h)), ["mimeType"] = "image/png" }));
            Web.RecordAiCall(state, ctx, "gemini", context, n, 0, 0);
            return Web.Json(new JObject { ["predictions"] = predictions });
        }

        /// <summary>The first inline input image's bytes (an edit answers with it), or null when the request carries none.</summary>
        static byte[] FirstImage(JArray contents)
        {
            foreach (var data in contents.SelectTokens("$..data").OfType<JValue>().Select(t => (string)t))
            {
                try { return Convert.FromBase64String(data); }
                catch (FormatException) { }
            }
            return null;
        }

        /// <summary>The aspect ratio of the first inline PNG input (an edit keeps its input's shape).</summary>
        static string AspectOfFirstImage(JArray contents)
        {
            foreach (var data in contents.SelectTokens("$..data").Select(t => (string)t))
            {
                try
                {
                    var bytes = Convert.FromBase64String(data.Length > 64 ? data.Substring(0, 64) : data);
                    if (bytes.Length >= 24 && bytes[0] == 137 && bytes[1] == 80)
                    {
                        int w = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), h = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20));
                        if (w > 0 && h > 0) return $"{w}:{h}";
                    }
                }
                catch (FormatException) { }
            }
            return null;
        }
    }
}
