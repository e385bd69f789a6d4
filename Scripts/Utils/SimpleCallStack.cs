using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Collections.Generic;

namespace Utils
{
    /// <summary>
    /// Static utility class for getting beautified call stack strings
    /// </summary>
    public static class SimpleCallStack
    {
        /// <summary>
        /// Maximum number of stack frames to display (default: 25)
        /// </summary>
        private const int MaxStackFrames = 25;

        /// <summary>
        /// Substring match against the declaring type's full name, so any type whose name merely
        /// contains one of these words is dropped too, for example a user class named "TaskRunner".
        /// </summary>
        static readonly string[] FilteredNamespaces = new string[]
        {
            "Cysharp",
            "Task",
            "UniTask",
            "System.Runtime"
        };

        /// <summary>
        /// Path fragments identifying code outside UnityEngine/system assemblies (includes AILib/Packages —
        /// use FromException so failures inside wrapped SDK libs still report user call sites).
        /// </summary>
        static readonly string[] UserCodePathFragments = new[]
        {
            "Assets/Scripts",
            "Assets\\Scripts",
            "PelnoRo",
            "/AILib/",
            "\\AILib\\",
            "/Packages/",
            "\\Packages\\",
        };

        /// <summary>
        /// True when the stack line mentions any user-code path fragment, ignoring case; a line
        /// with no file path is never treated as user code.
        /// </summary>
        static bool LineIsUserCode(string line)
        {
            foreach (var frag in UserCodePathFragments)
            {
                if (line.IndexOf(frag, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Formats an exception's actual throw stack (<see cref="Exception.StackTrace"/>), filtered to user code.
        /// Use this instead of <see cref="Get"/> when you already have the exception so the trace matches
        /// where it was thrown, not the logging call.
        /// </summary>
        public static string FromException(Exception ex, int callerSkipFrames = 0)
        {
            // A null exception yields an empty string rather than a placeholder message.
            if (ex == null)
                return "";

            var filtered = FormatFilteredCallStackFromString(ex.StackTrace);
            // These two sentinel strings are what FormatFilteredCallStackFromString returns on
            // empty input or no user frames; changing either text there breaks this fallback test
            // and the ones below.
            if (filtered != "  (no stack trace available)" && filtered != "  (no user code in call stack)")
                return filtered;

            // Only the first inner exception of an AggregateException is followed, then its chain;
            // the other entries in InnerExceptions are never examined.
            if (ex is AggregateException agg && agg.InnerException != null)
            {
                for (var inner = agg.InnerException; inner != null; inner = inner.InnerException)
                {
                    filtered = FormatFilteredCallStackFromString(inner.StackTrace);
                    if (filtered != "  (no stack trace available)" && filtered != "  (no user code in call stack)")
                        return filtered;
                }
            }
            else
            {
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    filtered = FormatFilteredCallStackFromString(inner.StackTrace);
                    if (filtered != "  (no stack trace available)" && filtered != "  (no user code in call stack)")
                        return filtered;
                }
            }

            // Skips this method and its caller (2), plus any extra frames the caller asks to hide,
            // so the stack starts at the code that is reporting the exception.
            var reportingSite = Get(2 + callerSkipFrames, null, true);
            var rawChain = CollectRawStackChain(ex);
            // Shown whenever neither the exception nor any inner exception had a user-code frame.
            const string missHeader = "  (no user-code frames on exception; showing reporting-site stack)";
            if (string.IsNullOrEmpty(rawChain))
                return missHeader + "\n" + reportingSite;
            return missHeader + "\n" + reportingSite + "\n  ── Raw exception stack (unfiltered) ──\n" + rawChain;
        }

        /// <summary>
        /// Concatenates raw stack traces down the inner-exception chain, capped at 8 levels so a
        /// very deep chain cannot flood the log. Exceptions with no trace are skipped but still
        /// count toward the cap.
        /// </summary>
        static string CollectRawStackChain(Exception ex)
        {
            var sb = new StringBuilder();
            var depth = 0;
            for (Exception e = ex; e != null && depth < 8; e = e.InnerException, depth++)
            {
                if (string.IsNullOrEmpty(e.StackTrace))
                    continue;
                // The separator goes only between traces, never before the first one appended.
                if (sb.Length > 0)
                    sb.AppendLine("  --- inner ---");
                foreach (var ln in e.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    sb.Append("  ").AppendLine(ln.TrimEnd());
            }
            // TrimEnd drops the newline left by the final AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Same filtering as <see cref="FromException"/> but only for the exception's own stack trace,
        /// without falling back to inner exceptions or the reporting-site stack.
        /// </summary>
        public static string FromExceptionDirect(Exception ex)
        {
            if (ex == null)
                return "";
            return FormatFilteredCallStackFromString(ex.StackTrace);
        }

        /// <summary>
        /// Logs an exception chain with its call stack filtered to user code.
        /// </summary>
        public static void LogException(Exception ex, string context = null)
        {
            var sb = new StringBuilder();
            
            if (!string.IsNullOrEmpty(context))
            {
                sb.AppendLine(context);
            }
            
            // Log exception chain
            var currentEx = ex;
            // Walks the chain outermost first, one line per exception.
            while (currentEx != null)
            {
                sb.AppendLine($"Exception: {currentEx.GetType().Name}: {currentEx.Message}");
                currentEx = currentEx.InnerException;
            }
            
            // Only the outer exception's trace is formatted here, unlike FromException. A null ex
            // passes the loop above and fails on ex.StackTrace.
            sb.AppendLine("\nCall Stack (your code only):");
            
            // Parse the exception's actual stack trace and filter to only user code
            sb.AppendLine(FormatFilteredCallStackFromString(ex.StackTrace));
            
            PelnoRo.CoreServices.Logger.LogError(sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Gets a clean, beautified call stack filtered to user code only
        /// </summary>
        /// <param name="skipFrames">Number of frames to skip (1 = caller, 2 = caller's caller, etc.)</param>
        /// <param name="header">Optional header text for the stack trace (null for the default "Call Stack:")</param>
        /// <param name="includeHyperlinks">If true, includes hyperlinks for file names (default: true)</param>
        /// <returns>Formatted call stack string with only user code (no Unity/system internals), colored white</returns>
        public static string Get(int skipFrames = 1, string header = null, bool includeHyperlinks = true)
        {
            // Passing true requests file and line info; a frame without debug symbols still
            // reports a null file name and line 0.
            var stackTrace = new StackTrace(skipFrames, true);
            var frames = stackTrace.GetFrames();
            
            // An empty string, not a placeholder, signals nothing to show; callers can append it
            // unconditionally.
            if (frames == null || frames.Length == 0)
            {
                return string.Empty;
            }

            // Filter frames, then limit to max
            var filteredFrames = frames
                .Where(frame => !ShouldFilterFrame(frame))
                .Take(MaxStackFrames)
                .ToList();

            if (filteredFrames.Count == 0)
            {
                return string.Empty;
            }

            var callStackBuilder = new StringBuilder();
            callStackBuilder.Append("<color=white>");
            
            // Keyed by "Class.Method". A frame with a file name is always kept; the key only
            // suppresses later file-less frames of the same method.
            var framesSeen = new HashSet<string>(); // Track seen frames to avoid duplicates
            var framesList = new List<(string className, string methodName, string fileName, int lineNum)>();
            
            // Collect frames first to check if we have only one frame
            for (int i = 0; i < filteredFrames.Count; i++)
            {
                var frame = filteredFrames[i];
                var method = frame.GetMethod();
                
                if (method == null)
                    continue;

                var classType = method.DeclaringType;
                var className = classType?.Name ?? "?";
                // Async state machine and lambda classes are compiler-named. For a MoveNext frame,
                // the text between the first '<' and '>' becomes the method name; for example
                // "<LoadAsync>d__5" gives "LoadAsync". The class is then replaced by the enclosing
                // type.
                var methodName = method.Name;
                
                // Handle async method names - they come as "<MethodName>d__X" or nested "<<ClassName>b__X_X>d"
                if (className.Contains("<"))
                {
                    // Check if this is a nested async lambda (e.g., "<<LoadGeminiApiKey>b__6_0>d")
                    if (classType.DeclaringType != null)
                    {
                        // This is a nested async method, try to get the owner
                        if (methodName == "MoveNext" && className.Contains("<") && className.Contains(">"))
                        {
                            var startIndex = className.IndexOf('<') + 1;
                            var endIndex = className.IndexOf('>');
                            // Guards against "<>"-style names, where the span would be empty.
                            if (endIndex > startIndex)
                            {
                                methodName = className.Substring(startIndex, endIndex - startIndex);
                            }
                        }
                        className = classType.DeclaringType.Name;
                    }
                }
                
                // Get file and line info from frame
                var fileName = frame.GetFileName();
                var lineNum = frame.GetFileLineNumber();
                
                // Skip only if there is no file info AND we already have this class.method pair
                var methodKey = className + "." + methodName;
                if (string.IsNullOrEmpty(fileName) && framesSeen.Contains(methodKey))
                {
                    continue;
                }
                
                framesSeen.Add(methodKey);
                framesList.Add((className, methodName, fileName, lineNum));
            }
            
            // Only include header if we have more than one frame
            if (framesList.Count > 1)
            {
                callStackBuilder.AppendLine($"  |-- {header ?? "Call Stack:"}");
            }
            
            // Output all frames
            for (int i = 0; i < framesList.Count; i++)
            {
                var (className, methodName, fileName, lineNum) = framesList[i];

                // The last frame gets "+--" so the tree visibly ends; all others get "|--".
                string connector = i == framesList.Count - 1 ? "  +--" : "  |--";
                
                if (!string.IsNullOrEmpty(fileName))
                {
                    var shortFileName = Path.GetFileName(fileName);
                    
                    if (includeHyperlinks)
                    {
                        // A line number of 0 means the frame had no line info, so the link points
                        // at line 1 and the label omits the number.
                        if (lineNum > 0)
                        {
                            var hyperlink = $"<a href=\"{fileName}\" line=\"{lineNum}\">{shortFileName}:{lineNum}</a>";
                            callStackBuilder.AppendLine($"{connector} {className}.{methodName} ({hyperlink})");
                        }
                        else
                        {
                            var hyperlink = $"<a href=\"{fileName}\" line=\"1\">{shortFileName}</a>";
                            callStackBuilder.AppendLine($"{connector} {className}.{methodName} ({hyperlink})");
                        }
                    }
                    else
                    {
                        if (lineNum > 0)
                        {
                            callStackBuilder.AppendLine($"{connector} {className}.{methodName} ({shortFileName}:{lineNum})");
                        }
                        else
                        {
                            callStackBuilder.AppendLine($"{connector} {className}.{methodName} ({shortFileName})");
                        }
                    }
                }
                else
                {
                    callStackBuilder.AppendLine($"{connector} {className}.{methodName}");
                }
            }
            
            callStackBuilder.Append("</color>");
            return callStackBuilder.ToString();
        }
        
        /// <summary>
        /// Formats a call stack from a stack trace string, keeping only lines that belong to user code
        /// </summary>
        /// <param name="stackTraceString">Stack trace text, e.g. from an exception</param>
        /// <returns>Formatted call stack where each line is: |-- [ClassName].[MethodName]() and the last starts with +--</returns>
        private static string FormatFilteredCallStackFromString(string stackTraceString)
        {
            // Callers compare against this exact text, so do not change it.
            if (string.IsNullOrEmpty(stackTraceString))
            {
                return "  (no stack trace available)";
            }

            var framesList = new List<(string className, string methodName, string fileName, int lineNum)>();
            var framesSeen = new HashSet<string>();

            // Splitting on both '\n' and '\r' with RemoveEmptyEntries handles both CRLF and LF
            // traces.
            foreach (var line in stackTraceString.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!LineIsUserCode(line))
                    continue;

                string fileName = null;
                int lineNum = 0;

                // Two trace formats are parsed: "Method (args) (at path:line)", where the file is
                // inside the trailing parentheses, and the .NET style "at Method(args) in
                // path:line". LastIndexOf is used because method arguments can contain the same
                // markers.
                var atParen = line.LastIndexOf(" (at ");
                var atIn = line.LastIndexOf(" in ");
                if (atParen >= 0)
                {
                    var afterAt = atParen + 5;
                    var lastColon = line.LastIndexOf(':');
                    var lastClose = line.LastIndexOf(')');
                    // Uses the last colon so a drive-letter path like "C:/x/File.cs:42" yields the
                    // file "C:/x/File.cs" and the line 42. A failed int.TryParse leaves lineNum at
                    // 0.
                    if (lastColon > afterAt && lastClose > lastColon)
                    {
                        fileName = line.Substring(afterAt, lastColon - afterAt);
                        int.TryParse(line.Substring(lastColon + 1, lastClose - lastColon - 1), out lineNum);
                    }
                }
                else if (atIn >= 0)
                {
                    var afterAt = atIn + 4;
                    var lastColon = line.LastIndexOf(':');
                    if (lastColon > afterAt)
                    {
                        fileName = line.Substring(afterAt, lastColon - afterAt).Trim();
                        int.TryParse(line.Substring(lastColon + 1).Trim(), out lineNum);
                    }
                }

                // Strip params: " (x) at …" uses '(' after " at "; "… in /path/file.cs:1" avoids that
                int parenIdx = atParen >= 0 ? atParen : (atIn >= 0 ? line.LastIndexOf('[') : -1);
                if (parenIdx < 0)
                    parenIdx = line.Length;

                var className = "?";
                string methodName = "?";
                var methodPart = line.Substring(0, parenIdx).Trim();
                if (methodPart.StartsWith("at "))
                    methodPart = methodPart.Substring(3);

                // Closure frames look like "Ns.Class/<Method>d__3.MoveNext"; the class comes
                // before "/<" and the method sits between '<' and the next '>'.
                var closureAt = methodPart.IndexOf("/<");
                if (closureAt >= 0)
                {
                    var beforeClosure = methodPart.Substring(0, closureAt);
                    var lastDotBefore = beforeClosure.LastIndexOf('.');
                    className = lastDotBefore >= 0 ? beforeClosure.Substring(lastDotBefore + 1) : beforeClosure;
                    var innerStart = closureAt + 2;
                    var gt = methodPart.IndexOf('>', innerStart);
                    if (gt > innerStart)
                        methodName = methodPart.Substring(innerStart, gt - innerStart);
                }
                else
                {
                    var sigLast = methodPart.IndexOf('(');
                    var sigInner = sigLast >= 0 ? methodPart.Substring(0, sigLast).Trim() : methodPart;
                    // Splits on '.' or ':' whichever comes last, so "Ns.Class:Method" and
                    // "Ns.Class.Method" both give Class and Method. With no separator, both names
                    // stay "?".
                    var lastInner = Math.Max(sigInner.LastIndexOf('.'), sigInner.LastIndexOf(':'));
                    if (lastInner >= 0)
                    {
                        methodName = sigInner.Substring(lastInner + 1);
                        var outerPart = sigInner.Substring(0, lastInner);
                        var lastOuter = Math.Max(outerPart.LastIndexOf('.'), outerPart.LastIndexOf(':'));
                        className = lastOuter >= 0 ? outerPart.Substring(lastOuter + 1) : outerPart;
                    }
                }

                var key = className + "." + methodName;
                // Only the first line for each Class.Method is kept, so recursive or repeated
                // calls collapse to one entry and later line numbers are lost.
                if (framesSeen.Contains(key))
                    continue;
                framesSeen.Add(key);
                framesList.Add((className, methodName, fileName, lineNum));
            }

            if (framesList.Count == 0)
                return "  (no user code in call stack)";

            var sb = new StringBuilder();
            for (int i = 0; i < framesList.Count; i++)
            {
                var (className, methodName, fileName, lineNum) = framesList[i];
                string connector = i == framesList.Count - 1 ? "  +--" : "  |--";

                // A link is produced only when both the file and a positive line are known;
                // otherwise the plain name is printed.
                if (!string.IsNullOrEmpty(fileName) && lineNum > 0)
                {
                    var hyperlink = $"<a href=\"{fileName}\" line=\"{lineNum}\">{className}.{methodName}():{lineNum}</a>";
                    sb.AppendLine($"{connector} {hyperlink}");
                }
                else
                {
                    sb.AppendLine($"{connector} {className}.{methodName}()");
                }
            }

            return sb.ToString().TrimEnd();
        }
        
        /// <summary>
        /// Formats a filtered call stack from a StackTrace (legacy method)
        /// </summary>
        private static string FormatFilteredCallStack(StackTrace stackTrace)
        {
            var framesList = new List<(string className, string methodName, string fileName, int lineNum)>();
            var framesSeen = new HashSet<string>();
            
            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                var frame = stackTrace.GetFrame(i);
                var method = frame.GetMethod();
                var fileName = frame.GetFileName();
                
                // Only include frames with actual file names under Assets/Scripts
                var shouldInclude = !string.IsNullOrEmpty(fileName) && 
                                    (fileName.Contains("Assets\\Scripts\\") || fileName.Contains("Assets/Scripts/"));
                
                if (shouldInclude)
                {
                    // This is a known script file, process it
                    var classType = method?.DeclaringType;
                    var className = classType?.Name ?? "?";
                    var methodName = method?.Name ?? "?";
                    var lineNum = frame.GetFileLineNumber();
                    
                    // Handle async methods
                    if (className.Contains("<"))
                    {
                        if (classType.DeclaringType != null)
                        {
                            if (methodName == "MoveNext" && className.Contains("<") && className.Contains(">"))
                            {
                                var startIndex = className.IndexOf('<') + 1;
                                var endIndex = className.IndexOf('>');
                                if (endIndex > startIndex)
                                {
                                    methodName = className.Substring(startIndex, endIndex - startIndex);
                                }
                            }
                            className = classType.DeclaringType.Name;
                        }
                    }
                    
                    var key = className + "." + methodName;
                    if (!framesSeen.Contains(key))
                    {
                        framesSeen.Add(key);
                        framesList.Add((className, methodName, fileName, lineNum));
                    }
                }
                else if (method != null)
                {
                    // No file info - check if this is a known user code method
                    var classType = method.DeclaringType;
                    if (classType != null)
                    {
                        var namespaceStr = classType.Namespace ?? "";
                        
                        // Accept methods from our known script classes even if no file info
                        var isKnownUserClass = !namespaceStr.StartsWith("UnityEngine") && 
                                               !namespaceStr.StartsWith("UnityEditor") && 
                                               !namespaceStr.StartsWith("Unity.") &&
                                               !namespaceStr.StartsWith("System") &&
                                               !namespaceStr.StartsWith("Microsoft") &&
                                               !namespaceStr.StartsWith("Cysharp") &&
                                               !namespaceStr.StartsWith("TMPro") &&
                                               !namespaceStr.StartsWith("ImmersiveVRTools") && 
                                               !namespaceStr.StartsWith("IngameDebugConsole") && 
                                               !namespaceStr.StartsWith("FastScriptReload") && 
                                               !namespaceStr.StartsWith("LeTai");
                        
                        if (isKnownUserClass)
                        {
                            var className = classType.Name;
                            var methodName = method.Name;
                            var key = className + "." + methodName;
                            
                            if (!framesSeen.Contains(key))
                            {
                                framesSeen.Add(key);
                                framesList.Add((className, methodName, fileName, frame.GetFileLineNumber()));
                            }
                        }
                    }
                }
            }
            
            if (framesList.Count == 0)
            {
                return "  (no user code in call stack)";
            }

            // Build the call stack with tree-style formatting
            var sb = new StringBuilder();
            sb.Append("<color=white>");
            
            for (int i = 0; i < framesList.Count; i++)
            {
                var (className, methodName, fileName, lineNum) = framesList[i];
                string connector = i == framesList.Count - 1 ? "  +--" : "  |--";
                
                if (!string.IsNullOrEmpty(fileName) && lineNum > 0)
                {
                    var shortFileName = Path.GetFileName(fileName);
                    var hyperlink = $"<a href=\"{fileName}\" line=\"{lineNum}\">{shortFileName}:{lineNum}</a>";
                    sb.AppendLine($"{connector} <color=yellow>{className}</color>.<color=cyan>{methodName}</color>() in {hyperlink}");
                }
                else
                {
                    sb.AppendLine($"{connector} <color=yellow>{className}</color>.<color=cyan>{methodName}</color>()");
                }
            }
            
            sb.Append("</color>");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Determines if a stack frame should be filtered out
        /// </summary>
        private static bool ShouldFilterFrame(System.Diagnostics.StackFrame frame)
        {
            var method = frame.GetMethod();
            if (method == null)
            {
                return true; // Filter out frames without method info
            }

            var type = method.DeclaringType;
            if (type == null)
            {
                return true; // Filter out frames without type info
            }

            // FullName includes the namespace, so the FilteredNamespaces substrings match against
            // namespace and type name together.
            var typeName = type.FullName ?? string.Empty;

            // Always filter out UnityEngine.Debug - the logging helper is irrelevant for error debugging
            if (typeName == "UnityEngine.Debug")
            {
                return true;
            }

            // Filter out specific namespaces/classes
            foreach (var namespaceToFilter in FilteredNamespaces)
            {
                if (typeName.Contains(namespaceToFilter))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
