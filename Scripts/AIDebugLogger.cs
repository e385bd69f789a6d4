using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using PelnoRo;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Logging interface used when debug logging is enabled.
/// </summary>
public static class AIDebugLogger
{
	/// <summary>
	/// When true, request and response logging (LogRequest, LogResponse) is suppressed.
	/// </summary>
	public static volatile bool SuppressLogs = false;

	public static bool ShowAllMessages { get; set; } = false;


	public static event Action<string, AILogType> LogUpdated;


	public static void Log(string message, AILogType logType = AILogType.General)
    {
        // Story errors go to the console as warnings, but they still reach the panel with their
        // own log type.
        if (logType == AILogType.StoryError)
            Logger.LogWarning(message);
        else
            Logger.Log(message);

        // With no subscribers, messages reach only the console.
        LogUpdated?.Invoke(message, logType);
    }

    public static void LogError(string message, AILogType logType = AILogType.General)
    {
        Logger.LogError(message);

        LogUpdated?.Invoke(message, logType);
    }

    /// <summary>
    /// In-memory store of live status lines, keyed by handle.
    /// </summary>
    private static readonly DualLocal<Dictionary<string, string>> _statuses = new();
    private static Dictionary<string, string> statuses
    {
        // The dictionary is created on first access and stored back, so later calls reuse the same
        // instance held in this DualLocal.
        get { var t = _statuses; return t.Value ?? (t.Value = new Dictionary<string, string>()); }
    }

    /// <summary>Set (or replace) the live status line for a handle.</summary>
    public static void SetStatus(string handle, string message)
    {
        // An existing line for the same handle is overwritten, so each handle keeps only one line.
        statuses[handle] = message;
    }

    /// <summary>
    /// Returns a scope for the given media category. The scope does nothing on dispose.
    /// </summary>
    public static IDisposable CategoryScope(MediaCategory cat)
    {
        // The same shared instance is returned every time, and disposing it has no effect.
        return NullDisposable.Instance;
    }

    private static readonly (string, string)[] keywordColors = new (string, string)[] {
        ("Image Generation", "#5aade6"), ("Image", "#5aade6"), ("UIRestyle", "#88c8e8"), ("UI Restyle", "#88c8e8"), ("Room Texture", "#7ac4f0"),
        ("Mesh", "#e6a84d"), ("Character", "#e8b86a"),
        ("Video", "#a680f2"), ("Music", "#5cc88a"), ("Audio", "#5cc88a"),
        ("SFX", "#7edba8"), ("Sound", "#7edba8"),
        ("TTS", "#8ee0b6"), ("Voice", "#8ee0b6"),
        ("Story", "#d9bf66"), ("Companion", "#e0c97a"), ("Gameplay", "#e6d18e"), ("Tool Request", "#d9bf66"), ("Tool Call", "#d9bf66"),
    };

    private const string DefaultOutgoingColor = "yellow";
    private const string DefaultIncomingColor = "#00FFFF"; // cyan-teal visible in dark theme

    private static string InferColor(string title, string fallback)
    {
        // Null or empty titles take the direction's default colour.
        if (string.IsNullOrEmpty(title))
            return fallback;

        foreach ((string keyword, string hex) in keywordColors)
        {
            // The first keyword contained in the title wins, so list order decides the colour. A
            // title containing both "Image" and "Story" gets the image colour. The match ignores
            // case.
            if (title.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                return hex;
        }

        return fallback;
    }

    /// <summary>
    /// Logs an AI request to the console logger and the log panel. The header color is inferred from the title.
    /// </summary>
    /// <param name="title">Title to put at the top of the log (i.e. "Chat GPT Request")</param>
    /// <param name="rawJson">Raw json of the request</param>
    public static void LogRequest(string title, string rawJson, AILogType logType = AILogType.General, string model = null)
    {
        // SuppressLogs is volatile so a change made on another thread is seen on the next call. It
        // silences both the console and the panel, but only for requests and responses.
        if (SuppressLogs) return;

        string color = InferColor(title, DefaultOutgoingColor);
        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"<b><color={color}>)) Outgoing to AI: {title} Log:{logType}</color></b>");

        // Show main request content
        if (TextUtils.IsSet(rawJson))
        {
            // This test is case-sensitive, unlike the colour lookup. A title like "image
            // generation" is therefore summarised as a chat request.
            if (title.Contains("Image Generation"))
            {
                // For image requests, show the full text content without separation
                sb.AppendLine(GetImageRequestSummary(rawJson));
            }
            else
            {
                // For text/chat requests, show a compact summary of the system prompt
                // and the latest message.
                string chatSummary = GetChatRequestSummary(rawJson);
                if (chatSummary != null)
                {
                    sb.AppendLine(chatSummary);
                }
                else
                {
                    // Fallback: surface the actual prompt text plus context-chain ids
                    sb.AppendLine(TextUtils.NewlineList(JsonUtils.GetMatchingFields(rawJson, new[] { "text", "gen_text", "value", "input", "prompt", "content", "systemPrompt" })));
                    // Only the first previous_interaction_id is shown, even when the body contains
                    // several.
                    var prevIds = JsonUtils.GetMatchingFields(rawJson, new[] { "previous_interaction_id" });
                    if (prevIds.Any())
                        sb.AppendLine($"<color=cyan>  previous_interaction_id: {prevIds.First()}</color>");
                }
            }
        }

        // Log to console (unfiltered)
        Logger.Log(sb.ToString());

        // Log to UI (filtered)
        string filteredMessage = $"<b><color={color}>))))))))))))))))))))))))))))))</color></b>\n{sb.ToString().Trim()}\n";
        // The panel copy gets a separator bar and trimmed text. The console copy above has
        // neither.
        LogUpdated?.Invoke(filteredMessage, logType);
    }


    /// <summary>
    /// Logs an AI response to the console logger and the log panel. The header color is inferred from the title.
    /// </summary>
    /// <param name="title">Title to put at the top of the log (i.e. "Chat GPT Response")</param>
    /// <param name="responseContent">Actual output from AI</param>
    /// <param name="jsonResponse">Raw json response</param>
    /// <param name="logType">Log category</param>
    /// <param name="timingSeconds">Optional timing information in seconds</param>
    /// <param name="callerStackTrace">Optional caller stack trace appended to the console output</param>
    public static void LogResponse(string title, string responseContent, JObject jsonResponse, AILogType logType = AILogType.General, float? timingSeconds = null, string callerStackTrace = null)
    {
        if (SuppressLogs) return;

        string color = InferColor(title, DefaultIncomingColor);
        var sb = new StringBuilder();

        // Add timing to title if provided
        string displayTitle = timingSeconds.HasValue ? $"{title} ({timingSeconds.Value:F2}s)" : title;
        sb.AppendLine($"<b><color={color}>(( Incoming from AI: {displayTitle} Log:{logType}</color></b>");

        // Special handling for image generation responses
        if (title.Contains("Image Generation"))
        {
            string imageData = GetImageGenerationSummary(jsonResponse);
            sb.AppendLine(imageData);

            // Filter JSON response to omit large base64 data for UI display
            string filteredImageMessage = $"<b><color={color}>((((((((((((((((((((((((((((((</color></b>\n{sb.ToString().Trim()}";
            // The panel is notified before the console write, and the console gets the same text
            // without the header bar.
            LogUpdated?.Invoke(filteredImageMessage, logType);

            // Log to console AFTER UI to avoid callback issues
            Logger.Log(sb.ToString());
        }
        else 
        {
            // For text responses, show filtered JSON response
            string filteredJsonResponse = FilterLargeDataFromJson(responseContent);
            if (filteredJsonResponse != responseContent)
            {
                // Formatted section: the AI text itself, ahead of the filtered raw JSON
                try
                {
                    string aiText = ExtractAIResponseText(JObject.Parse(responseContent));
                    if (aiText != null)
                        sb.AppendLine(aiText);
                }
                catch
                {
                    // Leave only the filtered JSON when the text cannot be extracted
                }
            }
            sb.AppendLine(filteredJsonResponse ?? responseContent);

            // Log to UI (filtered)
            string filteredMessage = $"<b><color={color}>((((((((((((((((((((((((((((((</color></b>\n{sb.ToString().Trim()}";
            // The stack trace is added only after the panel has been notified, so it reaches the
            // console but never the log panel.
            LogUpdated?.Invoke(filteredMessage, logType);

            // Add caller stack trace to console output AFTER UI log (to avoid callback issues)
            if (!string.IsNullOrEmpty(callerStackTrace))
            {
                sb.AppendLine();
                sb.AppendLine("<b><color=yellow>CALLED FROM:</color></b>");
                sb.AppendLine($"<color=yellow>{callerStackTrace}</color>");
            }

            // Log to console (unfiltered)
            Logger.Log(sb.ToString());
        }
    }


	/// <summary>
	/// Event types to filter out by default when streaming real-time messages.
	/// Uses HashSet for O(1) lookup performance instead of string.Contains() iterations.
	/// </summary>
	private static readonly System.Collections.Generic.HashSet<string> ignoredEventTypes = new System.Collections.Generic.HashSet<string>
	{
		"conversation.item.delete",
		"conversation.item.deleted",
		"conversation.item.created",
		"session.created",
		"session.update",
		"session.updated",
		"response.created",
		"response.output_item.added",
		"response.function_call_arguments.done",
		"response.output_item.done",
		"rate_limits.updated",
		"response.done"
	};

	/// <summary>
    /// Logs real-time messages between the client and an AI chat service to the console logger.
    /// </summary>
    /// <param name="direction">The direction of the message (e.g., "Outgoing", "Incoming").</param>
    /// <param name="eventType">The type of the real-time message (e.g., "response.done").</param>
    /// <param name="json">The raw JSON representation of the message.</param>
    /// <param name="requestDescription">Optional, precise prompt for a response.create event.</param>
    public static bool LogRealTimeMessage(string direction, string eventType, string json, string requestDescription)
    {
        // A message is logged only when it has a request description and its event type is not in
        // the ignored set. ShowAllMessages overrides both tests, so every event then reaches the
        // logging below.
        if ((requestDescription == null ||
			ignoredEventTypes.Contains(eventType)) && !ShowAllMessages)
		{
            return false;
        }

        StringBuilder sb = new StringBuilder();
        sb.Append($"<b><color=yellow>=={direction}: {requestDescription}==</color></b>");

        // Event types other than these two log only the direction and description header, with no
        // JSON content.
        if (eventType == "conversation.item.create" && !string.IsNullOrEmpty(json))
        {
            try
            {
                JObject jsonObject = JObject.Parse(json);
                string inputText = jsonObject.SelectToken("$.item.content[?(@.type == 'input_text')].text")?.ToString();
                if (!string.IsNullOrEmpty(inputText))
                {
                    sb.Append("\n" + inputText);
                }
            }
            catch
            {
                // Ignore JSON parsing errors for specific fields
            }
        }
        else if (eventType == "response.create" && !string.IsNullOrEmpty(json))
        {
            try
            {
                JObject jsonObject = JObject.Parse(json);
                // SelectToken expects at most one match. Several matching texts make it throw, and
                // the catch below then skips the message.
                string inputText = jsonObject.SelectToken("$.response.input[?(@.type == 'message')].content[?(@.type == 'input_text')].text")?.ToString();
                if (string.IsNullOrEmpty(inputText))
                {
                    // A response.create with no input_text is dropped and reported as not logged,
                    // even when ShowAllMessages is set.
                    return false;
                }
                sb.Append("\n" + inputText);
            }
            catch
            {
                // Any parse failure for response.create suppresses the whole message, not just the
                // extra text.
                return false;
            }
        }

        Logger.Log(sb.ToString());

        return true;
    }

    public static void LogResponse(string title, string responseContent, float? timingSeconds = null)
    {
        LogResponse(title, responseContent, null, AILogType.General, timingSeconds);
    }

    public static void LogLLMPanel<T>(string query, List<T> responses, string[] clientNames, float[] timings, float totalTime, string logTitle = null)
    {
        // With no explicit title, the response type name is used, for example "LLM Panel -
        // String".
        string title = logTitle != null ? $"{logTitle}" : $"LLM Panel - {typeof(T).Name}";

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"<b><color=magenta>=={title}==</color></b>");
        sb.AppendLine($"<b>Query: {query}</b>");
        sb.AppendLine($"<b>Total Time: {totalTime:F2}s (Parallel Execution)</b>");
        sb.AppendLine();

        // Show each client's response with timing and color coding
        string[] colors = { "#FF6B6B", "#4ECDC4", "#45B7D1", "#96CEB4" }; // Different colors for each client
        // The loop stops at the shorter of responses and clientNames, so extra entries in either
        // are ignored.
        for (int i = 0; i < responses.Count && i < clientNames.Length; i++)
        {
            string clientName = clientNames[i];
            var response = responses[i];
            // A client with no timing entry is shown as 0.00s.
            float timing = i < timings.Length ? timings[i] : 0f;
            // Colours repeat every four clients. The fifth client (i = 4) reuses the first colour.
            string color = colors[i % colors.Length];

            sb.AppendLine($"<b><color={color}>== {clientName.ToUpper()} ({timing:F2}s) ==</color></b>");

            if (response != null)
            {
                try
                {
                    // Try to format as JSON if it's a serializable object
                    JToken responseJson = JToken.Parse(JsonConvert.SerializeObject(response, Formatting.Indented));
                    // Use custom compact formatting for Panel Logs to save space
                    sb.AppendLine(FormatJsonCompactly(responseJson));
                }
                catch
                {
                    // If not JSON, just show the string representation
                    sb.AppendLine(response.ToString());
                }
            }
            else
            {
                sb.AppendLine("<color=red>null response</color>");
            }

            sb.AppendLine();
        }

        // Add timing summary
        sb.AppendLine("<b><color=yellow>== TIMING SUMMARY ==</color></b>");
        // The summary is bounded by clientNames and timings only, so it can list clients that had
        // no response shown above.
        for (int i = 0; i < clientNames.Length && i < timings.Length; i++)
        {
            string color = colors[i % colors.Length];
            sb.AppendLine($"<color={color}>{clientNames[i]}: {timings[i]:F2}s</color>");
        }
        sb.AppendLine($"<b>Total (Parallel): {totalTime:F2}s</b>");

        // Log to both UI panel and console
        LogUpdated?.Invoke(sb.ToString().Trim(), AILogType.General);
        Logger.Log(sb.ToString());
    }

    /// <summary>
    /// Captures a formatted caller stack trace for tagging AI responses with where they were requested from
    /// </summary>
    /// <param name="skipFrames">Number of frames to skip (default 2)</param>
    /// <returns>Formatted caller stack trace string, or null when no frame qualifies</returns>
    public static string CaptureCallerStackTrace(int skipFrames = 2)
    {
        // The true argument requests file and line information. Frames from this method and its
        // direct caller are skipped by default.
        var stackTrace = new System.Diagnostics.StackTrace(skipFrames, true);
		System.Text.StringBuilder stackBuilder = new StringBuilder();

		int framesToShow = 0;
        // At most ten frames are printed, counted after filtering, so framework frames do not use
        // up the limit.
        for (int i = 0; i < stackTrace.FrameCount && framesToShow < 10; i++)
        {
            var frame = stackTrace.GetFrame(i);
            var method = frame.GetMethod();

            if (method == null)
                continue;

            var declaringType = method.DeclaringType;

            if (declaringType == null)
                continue;

            // Skip frames from boilerplate framework namespaces and from this logger itself.
            string ns = declaringType.Namespace ?? "";
            // Frames from framework and tool namespaces, and from this logger itself, are left out
            // so the trace starts at application code.
            if (ns.StartsWith("UnityEngine") || ns.StartsWith("UnityEditor") || ns.StartsWith("Unity.") ||
				ns.StartsWith("System") || ns.StartsWith("Microsoft") || ns.StartsWith("Cysharp") ||
				ns.StartsWith("TMPro") || ns.StartsWith("ImmersiveVRTools") || ns.StartsWith("IngameDebugConsole") ||
				ns.StartsWith("FastScriptReload") || ns.StartsWith("LeTai") || declaringType.Name == "AIDebugLogger")
                continue;

            framesToShow++;
			stackBuilder.Append($"  at {declaringType.Name}.{method.Name}({string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name))})");

			// Add file and line information if available
			string fileName = frame.GetFileName();
			int lineNumber = frame.GetFileLineNumber();
			// File and line are added only when debug symbols provide them. A line number of 0
			// means the information is unknown.
			if (!string.IsNullOrEmpty(fileName) && lineNumber > 0)
			{
				// Show just the filename, not the full path
				string shortFileName = System.IO.Path.GetFileName(fileName);
				stackBuilder.Append($" in {shortFileName}:line {lineNumber}");
			}
			stackBuilder.AppendLine();
		}

        // Returning null when every frame was filtered lets LogResponse skip the CALLED FROM
        // section entirely.
        return framesToShow <= 0 ? null : stackBuilder.ToString().TrimEnd();
    }


    /// <summary>
    /// Builds a compact summary of a chat/LLM request body: the system prompt, a count
    /// of the earlier messages, and the latest message with its role. Returns null when
    /// the body isn't a chat request at all (image/TTS), so callers can fall back.
    /// </summary>
    private static string GetChatRequestSummary(string rawJson)
    {
        if (!JsonUtils.LooksLikeJson(rawJson))
            return null;

        JObject json;
        // Input that only looks like JSON but fails to parse also returns null rather than
        // throwing.
        try { json = JObject.Parse(rawJson); }
        catch { return null; }

        // A body with no messages array, or an empty one, returns null so LogRequest falls back to
        // generic field matching.
        if (json["messages"] is not JArray messages || messages.Count == 0)
            return null;

        var sb = new StringBuilder();

        // System prompt (lives under settings.systemPrompt, or top-level systemPrompt)
        string systemPrompt = json["settings"]?["systemPrompt"]?.ToString()
                              ?? json["systemPrompt"]?.ToString();
        if (!string.IsNullOrEmpty(systemPrompt))
            sb.AppendLine(systemPrompt);

        // Every message that is NOT the final (new) one is previously-logged context; its
        // content is omitted here and counted instead.
        if (messages.Count > 1)
        {
            // Only the last message is printed, so the earlier ones are summarised by total
            // length. For example, three earlier turns of 120, 40 and 0 characters give "3 earlier
            // conversation turn(s) omitted — 160 chars". A message with no content counts as 0.
            int omittedChars = messages.Take(messages.Count - 1).Sum(m => (m["content"]?.ToString().Length) ?? 0);
            sb.AppendLine($"<color=#888888>[{messages.Count - 1} earlier conversation turn(s) omitted — {omittedChars:N0} chars already logged previously]</color>");
        }

        // Last message only — the new one; print its content in full.
        var last = messages.Last();
        // A last message with no role is labelled "user", and one with no content prints empty.
        string role = last["role"]?.ToString() ?? "user";
        string content = last["content"]?.ToString() ?? "";
        sb.Append($"<color=#AAAAAA>[{role}]</color> {content}");

		return sb.ToString();												
	}


	/// <summary>
	/// Parses an image generation response to extract relevant information safely
	/// </summary>
	/// <param name="jsonResponse">Captured image generation json</param>
	/// <returns>Image generation summary</returns>
	private static string GetImageGenerationSummary(JObject jsonResponse)
    {
        if (jsonResponse == null)
            return "null response";

        // Short-circuit logging for sentinel responses (cache hit or business-logic error).
        JToken errField = jsonResponse["_error"];
        // Sentinel keys are checked in a fixed order: an error wins over a cache hit, which wins
        // over a similar-cache hit. A sentinel skips all further parsing.
        if (errField != null) return errField.ToString();

        JToken cacheField = jsonResponse["_cachePath"];
        if (cacheField != null) return $"Served from cache (no API call): {cacheField.ToString()}";

        JToken similarField = jsonResponse["_similarCache"];
        if (similarField != null) return $"Served from similar cache (no API call): {similarField.ToString()}";

        try
        {
            var sb = new StringBuilder();
            var imageUrls = new List<string>();

            // --- "candidates" format: Gemini/Vertex REST API ---------------------
            if (jsonResponse["candidates"]?[0]?["content"]?["parts"] is JArray geminiParts)
            {
                // Parts with inline data count as images; any other part with
                // non-whitespace text is collected as a description.
                int imageCount        = 0;
                var descriptionTexts  = new List<string>();
                foreach (var geminiPart in geminiParts.OfType<JObject>())
                {
                    if (geminiPart["inlineData"] != null)
                    {
                        imageCount++;
                    }
                    else if (geminiPart["text"] != null)
                    {
                        string descriptionText = geminiPart["text"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(descriptionText))
                            descriptionTexts.Add(descriptionText);
                    }

                    string partUrl = geminiPart["url"]?.ToString() ?? geminiPart["image_url"]?.ToString();
                    // Only http(s) URLs are kept, so inline data: URLs never end up in the log.
                    if (!string.IsNullOrEmpty(partUrl) && partUrl.StartsWith("http"))
                        imageUrls.Add(partUrl);
                }

                sb.Append($"Generated {imageCount} image(s)");
                if (descriptionTexts.Any())
                    sb.Append($"\n<color=#AAAAAA>{string.Join("\n", descriptionTexts)}</color>");

                // When no image came back, the finish and block details explain why. Each line
                // appears only if the API supplied that field.
                if (imageCount == 0)
                {
                    // Zero images: dump finish details and safety ratings so the log
                    // reveals why no image was produced.
                    JToken cand0 = jsonResponse["candidates"]?[0];
                    string finishReason = cand0?["finishReason"]?.ToString();
                    string finishMessage = cand0?["finishMessage"]?.ToString();
                    JArray safetyRatings = cand0?["safetyRatings"] as JArray;
                    string blockReason = jsonResponse["promptFeedback"]?["blockReason"]?.ToString();
                    string blockReasonMessage = jsonResponse["promptFeedback"]?["blockReasonMessage"]?.ToString();
                    JArray promptFeedbackSafety = jsonResponse["promptFeedback"]?["safetyRatings"] as JArray;

                    if (finishReason != null) sb.Append($"\n<color=#FF8888>Finish reason: {finishReason}</color>");
                    if (finishMessage != null) sb.Append($"\n<color=#FFD700>Finish detail: {finishMessage}</color>");
                    if (blockReason != null) sb.Append($"\n<color=#FF8888>Prompt blocked: {blockReason}</color>");
                    if (blockReasonMessage != null) sb.Append($"\n<color=#FFD700>Block reason: {blockReasonMessage}</color>");
                    AppendFlaggedSafetyRatings(sb, safetyRatings, "Candidate safety");
                    // The prompt's own safety ratings are checked too, since the API can block a
                    // request before any candidate exists.
                    AppendFlaggedSafetyRatings(sb, promptFeedbackSafety, "Prompt safety"); // API can block the request before any candidate exists

                    // Full dump (base64 stripped) for any zero-image failure.
                    sb.Append($"\n<color=#888888>--- Full raw response (base64 stripped) ---\n{StripBase64FromJson(jsonResponse)}</color>");
                }
            }
            // --- OpenAI-style: { "images": [ { "url"/"image_url": ... }, ... ] } ---
            else if (jsonResponse["images"] is JArray imagesArray)
            {
                string description = jsonResponse["description"]?.ToString();
                sb.Append($"Generated {imagesArray.Count} image(s)");

                // Add description from OpenAI format
                if (!string.IsNullOrWhiteSpace(description))
                    sb.Append($"\n<color=#AAAAAA>{description}</color>");

                foreach (var item in imagesArray.OfType<JObject>())
                {
                    string itemUrl = item["url"]?.ToString() ?? item["image_url"]?.ToString();
                    if (!string.IsNullOrEmpty(itemUrl) && itemUrl.StartsWith("http"))
                        imageUrls.Add(itemUrl);
                }
            }
            // --- Fallback: { "url": ... } / { "image_url": ... } ---
            else
            {
                string directUrl = jsonResponse["url"]?.ToString() ?? jsonResponse["image_url"]?.ToString();
                if (!string.IsNullOrEmpty(directUrl) && directUrl.StartsWith("http"))
                    imageUrls.Add(directUrl);
                // The fallback shape reports completion without an image count.
                sb.Append("Image generation completed");
            }

            // Append each image URL on its own line (short and clickable)
            if (imageUrls.Any())
                sb.Append("\n" + string.Join("\n", imageUrls.Distinct().Select(u => $"<color=#0088FF><u>{u}</u></color>")));

            return sb.ToString();
        }
        catch
        {
            // Any exception during summarising yields this fixed text instead of propagating into
            // the caller's logging path.
            return "Failed to parse image response";
        }
    }

    /// <summary>
    /// Parses an image generation request to extract prompt text safely
    /// </summary>
    /// <param name="rawJson">Captured image generation json</param>
    /// <returns>Image generation text summary</returns>
    private static string GetImageRequestSummary(string rawJson)
    {
        try
        {
            // Use regex on raw JSON to preserve original formatting and newlines
            var matches = System.Text.RegularExpressions.Regex.Matches(rawJson,
                "\"(?:text|prompt)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");

            // A request without text or prompt fields yields a fixed message rather than an empty
            // line.
            if (matches.Count == 0)
                return "No text/prompt fields found in request";

            var sb = new StringBuilder();
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                // Group 1 holds the string body with its escapes still in place. The text and
                // prompt fields are matched anywhere in the raw text, at any depth.
                string rawValue = match.Groups[1].Value;
                // Manually process escape sequences to preserve newlines
                string text = rawValue.Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
                sb.AppendLine(text);
            }

            return sb.ToString().TrimEnd();
        }
        catch
        {
            return "Failed to parse image request";
        }
    }

    /// <summary>
    /// Logs only the flagged (non-negligible) safety ratings of a "candidate" or "prompt"—
    /// so NSFW blocks and borderline cases show WHY with zero image count, without
    /// printing the full safety rating table on every image generation response.
    /// </summary>
    private static void AppendFlaggedSafetyRatings(StringBuilder sb, JArray ratings, string label)
    {
        if (ratings == null) return;
        var flagged = ratings
            .Where(r => {
                var p = r["probability"]?.ToString();
                // Only ratings above LOW are kept. A rating with no probability field is skipped,
                // so a fully negligible table prints nothing.
                return p != null && p != "NEGLIGIBLE" && p != "LOW";
            })
            .Select(r => $"{r["category"]}: {r["probability"]}")
            .ToList();
        if (flagged.Any())
            sb.Append($"\n<color=#FF8888>{label}: {string.Join(", ", flagged)}</color>");
    }

    /// <summary>
    /// Returns the response JSON with all base64 inline image data and thought signatures
    /// replaced by placeholders, keeping the rest of the raw structure. Deep-clones so the
    /// original response is never modified. Falls back to the unfiltered JSON on any error.
    /// </summary>
    private static string StripBase64FromJson(JObject json)
    {
        try
        {
            // Working on a deep clone leaves the caller's response object unchanged.
            var clone = json.DeepClone() as JObject;
            // The matches are materialised with ToList before replacing them, because replacing
            // tokens while SelectTokens is still enumerating would change the tree under the
            // iterator.
            foreach (var data in clone.SelectTokens("$..inlineData.data").ToList())
                data.Replace(new JValue("[base64 stripped]"));
            foreach (var sig in clone.SelectTokens("$..thoughtSignature").ToList())
                sig.Replace(new JValue("[signature stripped]"));
            return clone.ToString(Formatting.Indented);
        }
        catch
        {
            // If stripping fails, the unstripped JSON is returned, which may include the full
            // base64 data.
            return json?.ToString(Formatting.Indented) ?? "null";
        }
    }

    /// <summary>
    /// Formats JSON token with compact formatting for small objects (position, rotation, scale)
    /// </summary>
    /// <param name="token">JSON token to format</param>
    /// <returns>Formatted JSON string</returns>
    private static string FormatJsonCompactly(JToken token)
    {
        if (token == null) return "null";

        var sb = new System.Text.StringBuilder();
        FormatTokenCompactly(token, sb, 0);
        return sb.ToString();
    }

    /// <summary>
    /// Recursively formats JSON tokens with compact formatting for small typed objects
    /// </summary>
    /// <param name="token">Current token to format</param>
    /// <param name="sb">StringBuilder to append to</param>
    /// <param name="indent">Current indentation level</param>
    private static void FormatTokenCompactly(JToken token, System.Text.StringBuilder sb, int indent)
    {
        // Each nesting level indents by two spaces, so level 3 uses six.
        string indentStr = new string(' ', indent * 2);

        if (token is JObject jObj)
        {
            sb.AppendLine("{");
            var properties = jObj.Properties().ToList();
            for (int i = 0; i < properties.Count; i++)
            {
                var prop = properties[i];
                sb.Append($"{indentStr}  \"{prop.Name}\": ");

                // Check if this is a compact-able object (position, rotation, scale types)
                if (IsCompactType(prop.Value))
                {
                    // Vector-like objects are printed inline as <x:1,y:2,z:3> instead of taking
                    // one line per field.
                    sb.Append(FormatCompactValue(prop.Value));
                }
                else if (prop.Value is JObject || prop.Value is JArray)
                {
                    sb.AppendLine();
                    sb.Append($"{indentStr}  ");
                    FormatTokenCompactly(prop.Value, sb, indent + 1);
                }
                else
                {
                    sb.Append(prop.Value.ToString());
                }

                if (i < properties.Count - 1) sb.Append(",");
                sb.AppendLine();
            }
            // The doubled braces in the interpolated string produce a single closing brace.
            sb.Append($"{indentStr}}}");
        }
        else if (token is JArray jArr)
        {
            sb.AppendLine("[");
            for (int i = 0; i < jArr.Count; i++)
            {
                sb.Append($"{indentStr}  ");
                FormatTokenCompactly(jArr[i], sb, indent + 1);
                if (i < jArr.Count - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.Append($"{indentStr}]");
        }
        else
        {
            sb.Append(token.ToString());
        }
    }

    /// <summary>
    /// Checks if a JSON token represents a small position/rotation/scale object that should be compactly formatted
    /// </summary>
    /// <param name="token">JSON token to check</param>
    /// <returns>True if this is a compact-able object</returns>
    private static bool IsCompactType(JToken token)
    {
        if (token is JObject jObj)
        {
            var properties = jObj.Properties().ToList();

            // Check for a small, all-numeric object with an x, y, z, width or height property
            if (properties.Count <= 4)
            {
                // For an empty object, All returns true but no name matches, so it is not
                // compacted.
                bool allNumeric = properties.All(p => p.Value.Type == JTokenType.Float || p.Value.Type == JTokenType.Integer);
                if (allNumeric)
                {
                    // Names are lower-cased, so "X" or "Width" also qualify.
                    var propNames = properties.Select(p => p.Name.ToLower()).ToList();
                    return propNames.Contains("x") || propNames.Contains("y") || propNames.Contains("z") ||
                           propNames.Contains("width") || propNames.Contains("height");
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Formats a compact JSON object as <x,y,z> for better readability
    /// </summary>
    /// <param name="token">JSON token to format</param>
    /// <returns>Compact formatted string</returns>
    private static string FormatCompactValue(JToken token)
    {
        if (token is JObject jObj)
        {
            var properties = jObj.Properties();
            var formattedProps = properties.Select(p => $"{p.Name}:{p.Value}").ToArray();
            return $"<{string.Join(",", formattedProps)}>";
        }
        return token.ToString();
    }

    /// <summary>
    /// Extracts the actual text response from an AI service JSON response for logging purposes
    /// </summary>
    /// <param name="jsonResponse">The parsed JSON response from the AI service</param>
    /// <returns>The actual text content from the AI, or null if extraction fails</returns>
    private static string ExtractAIResponseText(JObject jsonResponse)
    {
        // OpenAI format: {"output": [{"content": [{"type": "output_text", "text": "..."}]}]}
        var outputArray = jsonResponse["output"] as JArray;
        if (outputArray != null && outputArray.Count > 0)
        {
            var firstOutputContent = (outputArray[0] as JObject)?["content"] as JArray;
            if (firstOutputContent != null && firstOutputContent.Count > 0)
            {
                // A content item with no type casts to null and simply does not match.
                var firstContent = firstOutputContent.FirstOrDefault(c => (string)c["type"] == "output_text");

                if (firstContent != null)
                {
                    return (string)firstContent["text"];
                }
            }
        }

        // Gemini format: {"candidates": [{"content": {"parts": [{"text": "..."}]}}]}
        var candidatesArray = jsonResponse["candidates"] as JArray;
        if (candidatesArray != null && candidatesArray.Count > 0)
        {
            var geminiParts = (candidatesArray[0] as JObject)?["content"]?["parts"] as JArray;
            if (geminiParts != null && geminiParts.Count > 0)
            {
                // Only the first Gemini part is checked. A first part without text falls through
                // to the next format.
                var geminiFirstPart = geminiParts[0] as JObject;
                if (geminiFirstPart?["text"] != null)
                {
                    return (string)geminiFirstPart["text"];
                }
            }
        }

        // Claude format: {"content": [{"type": "text", "text": "..."}]}
        var claudeContentArray = jsonResponse["content"] as JArray;
        if (claudeContentArray != null && claudeContentArray.Count > 0)
        {
            // Check for tool_use content first (structured object responses)
            var toolUseContent = claudeContentArray.FirstOrDefault(c => (string)c["type"] == "tool_use");
            if (toolUseContent != null)
            {
                Newtonsoft.Json.Linq.JToken inputJson = toolUseContent["input"];
                if (inputJson != null)
                {
                    return JsonConvert.SerializeObject(inputJson, Formatting.Indented);
                }
            }

            var claudeFirstContent = claudeContentArray.FirstOrDefault(c => (string)c["type"] == "text");
            if (claudeFirstContent?["text"] != null)
            {
                return (string)claudeFirstContent["text"];
            }
        }

        // DeepSeek/OpenAI chat format: {"choices": [{"message": {"content": "..."}}]}
        var chatChoices = jsonResponse["choices"] as JArray;
        if (chatChoices != null && chatChoices.Count > 0)
        {
            var chatMessage = (chatChoices[0] as JObject)?["message"] as JObject;
            if (chatMessage?["content"] != null)
            {
                return (string)chatMessage["content"];
            }
        }

        // If we can't extract the text, return null
        return null;
    }

    /// <summary>
    /// Filters out large data like base64 encoded images from JSON for cleaner UI logging
    /// while preserving the essential response structure and formatting
    /// </summary>
    /// <param name="json">Raw JSON string that may contain large data</param>
    /// <returns>JSON string with large data replaced by placeholders but proper formatting preserved</returns>
    public static string FilterLargeDataFromJson(string json)
    {
        // Strings that are not JSON are returned unchanged. Null or empty input is returned as is.
        if (string.IsNullOrEmpty(json) || !JsonUtils.LooksLikeJson(json))
            return json;

        try
        {
            JObject jsonObject = JObject.Parse(json);

            // Handle OpenAI format: replace large text content with placeholder but preserve structure
            JArray outputArray = jsonObject["output"] as JArray;
            if (outputArray != null)
            {
                foreach (JObject outputItem in outputArray.OfType<JObject>())
                {
                    JArray contentArray = outputItem["content"] as JArray;
                    if (contentArray != null)
                    {
                        // The content items are copied with ToList before their text is
                        // overwritten, so the loop does not enumerate a collection it is changing.
                        foreach (JObject contentItem in contentArray.OfType<JObject>().ToList())
                        {
                            if ((string)contentItem["type"] == "output_text")
                            {
                                // The response text is already shown formatted above, so the raw
                                // copy replaces it instead of repeating it.
                                contentItem["text"] = "<omitted - shown in formatted section>";
                            }
                        }
                    }
                }
            }

            // Handle Gemini format: replace part text
            JArray candidatesArray = jsonObject["candidates"] as JArray;
            if (candidatesArray != null)
            {
                foreach (JObject candidate in candidatesArray.OfType<JObject>())
                {
                    JArray geminiParts = candidate["content"]?["parts"] as JArray;
                    if (geminiParts != null)
                    {
                        foreach (JObject geminiPart in geminiParts.OfType<JObject>().ToList())
                        {
                            if (geminiPart["text"] != null)
                            {
                                geminiPart["text"] = "<omitted - shown in formatted section>";
                            }
                        }
                    }
                }
            }

            // Handle Claude format: replace content text
            JArray claudeContentArray = jsonObject["content"] as JArray;
            if (claudeContentArray != null)
            {
                foreach (JObject claudeContent in claudeContentArray.OfType<JObject>().ToList())
                {
                    if ((string)claudeContent["type"] == "text" && claudeContent["text"] != null)
                    {
                        claudeContent["text"] = "<omitted - shown in formatted section>";
                    }
                    else if ((string)claudeContent["type"] == "tool_use" && claudeContent["input"] != null)
                    {
                        claudeContent["input"] = "<omitted - shown in formatted section>";
                    }
                }
            }

            // Handle nested inline_data at any level (base64 data)
            RemoveInlineDataFromToken(jsonObject);

            // Return the modified JSON with preserved formatting
            return jsonObject.ToString(Formatting.Indented);
        }
        catch
        {
            // If JSON parsing fails, fall back to original behavior for safety
            return json;
        }
    }

    /// <summary>
    /// Recursively removes large base64 inline_data objects and image_url references from JSON tokens
    /// </summary>
    /// <param name="token">JToken to process recursively</param>
    private static void RemoveInlineDataFromToken(JToken token)
    {
        if (token is JObject obj)
        {
            // Check for inline_data pattern and replace with placeholder
            if (obj["inline_data"] is JObject inlineData && inlineData["data"] != null)
            {
                inlineData["data"] = "<omitted - large base64 data>";
            }

            // Check for Gemini format inlineData
            if (obj["inlineData"] is JObject geminiInlineData && geminiInlineData["data"] != null)
            {
                geminiInlineData["data"] = "<omitted - large base64 data>";
            }

            // Check for Claude format source.data
            if (obj["source"] is JObject sourceData && sourceData["data"] != null)
            {
                sourceData["data"] = "<omitted - large base64 data>";
            }

            // Check for image_url with data URLs
            if (obj["image_url"] != null)
            {
                string imageUrl = obj["image_url"].ToString();
                // Only data: URLs longer than 100 characters are replaced, so short inline URLs
                // stay visible.
                if (!string.IsNullOrEmpty(imageUrl) && imageUrl.StartsWith("data:") && imageUrl.Length > 100)
                {
                    obj["image_url"] = "<omitted - large base64 data>";
                }
            }

			// Check for typed image blocks carrying base64 data
            if ((string)obj["type"] == "image" && obj["data"] != null)
            {
                string dataContent = obj["data"].ToString();
                // Image data of 100 characters or fewer is kept as is.
                if (!string.IsNullOrEmpty(dataContent) && dataContent.Length > 100)
                {
                    obj["data"] = "<omitted - large base64 image data>";
                }
            }

            // Recursively process all properties
            foreach (var prop in obj.Properties().ToList())
            {
                RemoveInlineDataFromToken(prop.Value);
            }
        }
        else if (token is JArray arr)
        {
            // Recursively process array items
            foreach (JToken item in arr)
            {
                RemoveInlineDataFromToken(item);
            }
        }
    }

    private sealed class NullDisposable : IDisposable
    {
        public static readonly NullDisposable Instance = new NullDisposable();

        public void Dispose()
        {
        }
    }
}
