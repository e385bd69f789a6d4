using static PelnoRo.CoreServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AILib.Internal
{
    /// <summary>
    /// Validates AI/LLM responses for structured calls and provides retry mechanisms
    /// </summary>
    public static class AIResponseValidator
    {
        /// <summary>
        /// Maximum number of items allowed in a single array (indicates repetition bug)
        /// </summary>
        private const int MAX_ARRAY_ITEMS = 100;
        
        /// <summary>
        /// Maximum number of consecutive items that start with the same prefix
        /// </summary>
        private const int MAX_PREFIX_REPETITION = 40;

        /// <summary>
        /// Check if a string response is invalid (null, empty, or whitespace)
        /// </summary>
        public static bool IsInvalidStringResponse(string response)
        {
            // Null, empty and whitespace-only strings all count as invalid, so a reply of only
            // line breaks is retried.
            return string.IsNullOrWhiteSpace(response);
        }

        /// <summary>
        /// Check if a structured response is invalid (null, or empty for strings)
        /// Returns true if the response is invalid and should be retried
        /// Outputs details about why the response failed
        /// </summary>
        public static bool IsInvalidStructuredResponse<T>(T response, out ValidationFailureDetails details)
        {
            // Stays null whenever the response passes, so callers must null-check details before
            // reading it.
            details = null;
            
            // For a non-nullable value type T this comparison is never true, so values such as 0
            // or false always pass.
            if (response == null)
            {
                details = new ValidationFailureDetails
                {
                    FailureReason = "Response is null",
                    ExpectedType = typeof(T),
                    ResponsePreview = "null"
                };
                return true;
            }

            // Only null and blank strings are rejected. Any other non-null value passes, including
            // empty collections and objects left at default values.
            Type expectedType = typeof(T);
            
            // For string responses, use IsNullOrWhiteSpace
            if (expectedType == typeof(string))
            {
                bool isInvalid = string.IsNullOrWhiteSpace(response as string);
                if (isInvalid)
                {
                    details = new ValidationFailureDetails
                    {
                        FailureReason = "String response is null, empty, or whitespace",
                        ExpectedType = expectedType,
                        ResponsePreview = (response as string) ?? "null"
                    };
                }
                return isInvalid;
            }

            return false;
        }

        /// <summary>
        /// Check if a structured response is invalid (null, or empty for strings)
        /// Returns true if the response is invalid and should be retried (legacy method for backwards compatibility)
        /// </summary>
        public static bool IsInvalidStructuredResponse<T>(T response)
        {
            // Same rules as the overload above, without building failure details.
            if (response == null)
                return true;

            Type expectedType = typeof(T);
            
            // For string responses, use IsNullOrWhiteSpace
            if (expectedType == typeof(string))
            {
                return string.IsNullOrWhiteSpace(response as string);
            }

            return false;
        }

        /// <summary>
        /// Check if JSON text would deserialize to an invalid structure
        /// </summary>
        public static bool IsInvalidJsonStructure(string jsonText, Type expectedType)
        {
            // Blank text is invalid for every target type.
            if (string.IsNullOrWhiteSpace(jsonText))
                return true;

            // Primitive, string and decimal targets accept any non-blank text without parsing it.
            if (IsPrimitiveOrString(expectedType))
                return false;

            try
            {
                JToken token = JToken.Parse(jsonText.Trim());

                if (!IsPrimitiveOrString(expectedType))
                {
                    // An object with no properties counts as invalid, while an array is accepted
                    // even when it is empty.
                    if (token.Type == JTokenType.Object)
                    {
                        JObject obj = token as JObject;
                        return obj == null || !obj.HasValues || obj.Count == 0;
                    }
                    else if (token.Type == JTokenType.Array)
                    {
                        JArray arr = token as JArray;
                        return arr == null;
                    }
                    // Any other token, such as a bare number, string or null, cannot fill a
                    // complex type.
                    return true;
                }

                return false;
            }
            catch
            {
                // Text that does not parse as JSON counts as invalid.
                return true;
            }
        }

        /// <summary>
        /// Generate a retry prompt that includes validation error feedback for the AI
        /// </summary>
        /// <param name="originalQuery">The original prompt that was sent</param>
        /// <param name="attemptNumber">Current attempt number (1-based)</param>
        /// <param name="errorDetails">Optional details about why the previous response was invalid</param>
        public static string GetRetryPrompt(string originalQuery, int attemptNumber, string errorDetails = null)
        {
            // Callers pass the original query, not the previous retry prompt, so feedback never
            // piles up across attempts.
            StringBuilder sb = new StringBuilder(originalQuery);
            sb.Append($"\n\nYour previous response (failed attempt {attemptNumber}) did not pass validation. ");
            
            if (string.IsNullOrEmpty(errorDetails))
            {
                sb.Append("The response was incomplete or malformed.");
            }
            else
            {
                sb.Append("Validation error:\n");
                // Long errors are capped at 2000 characters plus a marker; a 5000-character error
                // contributes its first 2000 characters and "\n... (truncated)".
                sb.Append(TruncateForPrompt(errorDetails, 2000));
            }

            sb.Append("\n\nCorrect the error above and respond again.");

            // attemptNumber is the 1-based number of the failed attempt. The first retry gets only
            // the feedback, and stricter output rules are added from the second retry on.
            if (attemptNumber >= 2)
            {
                sb.Append(" Return ONLY the JSON object — no surrounding text, markdown fences, or commentary. Ensure every required field is present and matches the schema exactly (correct names, types, and nesting). Do not return partial data or placeholder values.");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Truncate text for display in prompts to avoid overly long messages
        /// </summary>
        private static string TruncateForPrompt(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text;

            return text.Substring(0, maxLength) + "\n... (truncated)";
        }

        /// <summary>
        /// Get the default failure message when all retries are exhausted
        /// </summary>
        public static string GetFailureMessage(int attempts)
        {
            return $"AI failed to provide valid structured data after {attempts} attempts. The response was consistently incomplete or malformed.";
        }

        /// <summary>
        /// Log detailed information about validation failure with color highlighting
        /// </summary>
        /// <param name="details">The validation failure details</param>
        /// <param name="attempt">Current attempt number (0-based)</param>
        /// <param name="maxAttempts">Maximum number of attempts</param>
        /// <param name="callName">Optional descriptive name of the AI call for error logging</param>
        /// <param name="logType">Log type for filtering (e.g. StoryError)</param>
        public static void LogValidationFailure(ValidationFailureDetails details, int attempt, int maxAttempts, string callName = null, AILogType logType = AILogType.General)
        {
            if (details == null) return;
            
            // attempt is 0-based and maxAttempts is the retry count, so the log shows attempt+1 of
            // maxAttempts+1; attempt 8 with maxAttempts 8 prints "9/9" and is the final one.
            bool isFinalAttempt = attempt >= maxAttempts;
            string borderColor = isFinalAttempt ? "#FF4444" : "#FFAA44";
            string titleColor = isFinalAttempt ? "#FF6666" : "#FFCC66";
            string sectionColor = isFinalAttempt ? "#FF8888" : "#FFDD88";
            string redColor = isFinalAttempt ? "#FFAAAA" : "#FFEEAA";
            string previewColor = isFinalAttempt ? "#FFDDDD" : "#FFFFCC";
            
            StringBuilder logMessage = new StringBuilder();
            string titlePrefix = string.IsNullOrEmpty(callName) ? "AI RESPONSE VALIDATION FAILURE" : $"AI RESPONSE VALIDATION FAILURE: {callName}";
            // The message uses rich-text bold and color tags, with red shades on the final attempt
            // and amber shades before it.
            logMessage.AppendLine($"<b><color={borderColor}>╔═══ {titlePrefix} Log:{logType} ═══╗</color></b>");
            logMessage.AppendLine($"<b><color={titleColor}>Attempt: {attempt + 1}/{maxAttempts + 1}</color></b>");
            logMessage.AppendLine($"<b><color={titleColor}>Expected Type: {details.ExpectedType?.Name ?? "Unknown"}</color></b>");
            logMessage.AppendLine();
            logMessage.AppendLine($"<b><color={sectionColor}>Failure Reason:</color></b>");
            logMessage.AppendLine($"<color={redColor}>{details.FailureReason}</color>");
            logMessage.AppendLine();
            
            // The preview section is left out only when the preview is null or empty.
            if (!string.IsNullOrEmpty(details.ResponsePreview))
            {
                logMessage.AppendLine($"<b><color={sectionColor}>Response Preview:</color></b>");
                logMessage.AppendLine($"<color={previewColor}>{details.ResponsePreview}</color>");
                logMessage.AppendLine();
            }
            
            logMessage.AppendLine($"<b><color={borderColor}>╚══════════════════════════════════════╝</color></b>");
            
            // On the final attempt, a call with a specific log type is sent to the debug log as
            // StoryError. General calls stay General.
            AILogType effectiveLogType = isFinalAttempt && logType != AILogType.General ? AILogType.StoryError : logType;
            
            if (isFinalAttempt)
            {
                Logger.LogError(logMessage.ToString());
            }
            else
            {
                Logger.LogWarning(logMessage.ToString());
            }
            
            AIDebugLogger.Log($"VALIDATION FAILURE (Attempt {attempt + 1}/{maxAttempts + 1}): {details.FailureReason}", effectiveLogType);
        }
        
        /// <summary>
        /// Log validation failure specifically for string responses that are null or whitespace
        /// </summary>
        /// <param name="attempt">Current attempt number (0-based)</param>
        /// <param name="maxAttempts">Maximum number of attempts</param>
        /// <param name="response">The actual response string that failed validation</param>
        /// <param name="callName">Optional descriptive name of the AI call for error logging</param>
        /// <param name="logType">Log type for filtering (e.g. StoryError)</param>
        public static void LogStringValidationFailure(int attempt, int maxAttempts, string response = null, string callName = null, AILogType logType = AILogType.General)
        {
            // Same numbering and final-attempt rule as LogValidationFailure, with the failure
            // reason fixed for string responses.
            bool isFinalAttempt = attempt >= maxAttempts;
            string borderColor = isFinalAttempt ? "#FF4444" : "#FFAA44";
            string titleColor = isFinalAttempt ? "#FF6666" : "#FFCC66";
            string sectionColor = isFinalAttempt ? "#FF8888" : "#FFDD88";
            string redColor = isFinalAttempt ? "#FFAAAA" : "#FFEEAA";
            string previewColor = isFinalAttempt ? "#FFDDDD" : "#FFFFCC";
            
            StringBuilder logMessage = new StringBuilder();
            string titlePrefix = string.IsNullOrEmpty(callName) ? "AI RESPONSE VALIDATION FAILURE" : $"AI RESPONSE VALIDATION FAILURE: {callName}";
            logMessage.AppendLine($"<b><color={borderColor}>╔═══ {titlePrefix} Log:{logType} ═══╗</color></b>");
            logMessage.AppendLine($"<b><color={titleColor}>Attempt: {attempt + 1}/{maxAttempts + 1}</color></b>");
            logMessage.AppendLine($"<b><color={titleColor}>Expected Type: String</color></b>");
            logMessage.AppendLine();
            logMessage.AppendLine($"<b><color={sectionColor}>Failure Reason:</color></b>");
            logMessage.AppendLine($"<color={redColor}>String response is null, empty, or whitespace</color>");
            logMessage.AppendLine();
            logMessage.AppendLine($"<b><color={sectionColor}>Response Preview:</color></b>");
            // The preview is always printed, and "null" stands in when no response string was
            // given.
            logMessage.AppendLine($"<color={previewColor}>{response ?? "null"}</color>");
            logMessage.AppendLine($"<b><color={borderColor}>╚══════════════════════════════════════╝</color></b>");
            
            AILogType effectiveLogType = isFinalAttempt && logType != AILogType.General ? AILogType.StoryError : logType;
            
            if (isFinalAttempt)
            {
                Logger.LogError(logMessage.ToString());
            }
            else
            {
                Logger.LogWarning(logMessage.ToString());
            }
            
            AIDebugLogger.Log($"VALIDATION FAILURE (Attempt {attempt + 1}/{maxAttempts + 1}): String response is null, empty, or whitespace", effectiveLogType);
        }

        /// <summary>
        /// Check if a type is a primitive or string type
        /// </summary>
        private static bool IsPrimitiveOrString(Type type)
        {
            // decimal is not a primitive type in .NET, so it is listed separately.
            return type.IsPrimitive || type == typeof(string) || type == typeof(decimal);
        }
        
        /// <summary>
        /// Detect excessive repetition patterns in JSON responses that indicate AI degeneration
        /// </summary>
        /// <param name="text">The text to analyze (typically JSON)</param>
        /// <returns>Error message if excessive repetition detected, null otherwise</returns>
        public static string DetectExcessiveRepetition(string text)
        {
            // Blank text reports no repetition, because emptiness is handled by the other checks.
            if (string.IsNullOrWhiteSpace(text))
                return null;
                
            try
            {
                // Parse as JSON to analyze structure
                JToken token = JToken.Parse(text);
                
                // Check for oversized arrays
                foreach (JToken value in token.SelectTokens("$..*").Where(t => t.Type == JTokenType.Array))
                {
                    if (value is JArray arr && arr.Count > MAX_ARRAY_ITEMS)
                    {
                        return $"Array has {arr.Count} items which is excessive. Keep lists under {MAX_ARRAY_ITEMS} items.";
                    }
                }
                
                // Check for repetitive string prefixes in properties whose name contains "Name"
                // This catches patterns like "Ruined citadel", "Ruined church", "Ruined temple"...
                List<string> stringItems;

                // A scalar root has no properties, so it yields no names to compare.
                if (!(token is JContainer jcRoot))
                {
                    stringItems = new List<string>();
                }
                else
                {
                    IEnumerable<JProperty> properties = jcRoot.Descendants().OfType<JProperty>();
                    // Property names are matched ignoring case, so "name", "DisplayName" and
                    // "NameId" all qualify. Only string values from 3 to MAX_ARRAY_ITEMS
                    // characters long are counted.
                    stringItems = properties.Where(p => p.Name.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0 && p.Value.Type == JTokenType.String)
                                             .Select(p => p.Value.ToString())
                                             .Where(val => val.Length >= 3 && val.Length <= MAX_ARRAY_ITEMS)
                                             .ToList();
                }
                
                // Extract prefixes (first word) and count occurrences
                Dictionary<string, int> prefixCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                foreach (string item in stringItems)
                {
                    // Single-word values have no prefix and are skipped. "Ruined citadel" and
                    // "ruined_church" both count under "Ruined", because the dictionary ignores
                    // case.
                    string[] words = item.Split(new[] { ' ', '_' });
                    if (words.Length >= 2)
                    {
                        string prefix = words[0];
                        prefixCounts[prefix] = prefixCounts.TryGetValue(prefix, out int count) ? count + 1 : 1;
                    }
                }
                
                // Check if any prefix appears too frequently
                foreach (KeyValuePair<string, int> kvp in prefixCounts)
                {
                    // Prefixes are counted over the whole document, not per array or per
                    // consecutive run; a 41st hit fails.
                    if (kvp.Value > MAX_PREFIX_REPETITION)
                    {
                        return $"Repetitive pattern detected: {kvp.Value}+ items start with '{kvp.Key}'. Generate diverse, unique items without repetitive prefixes.";
                    }
                }
                
                return null;
            }
            catch
            {
                // If we can't parse as JSON, skip the check
                return null;
            }
        }
    }
}
