using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AILib;
using Utils;
using static PelnoRo.CoreServices;
using File = System.IO.File;

namespace LanriNia;

/// <summary>
/// Handles fatal generation failures: logs details into <see cref="GenerationSummaryFile"/> and Log_Story.txt,
/// syncs them via <see cref="GenerationTimingTracker.SyncGenerationCacheLogsToDreamFiles"/>, then uses
/// <see cref="PelnoRo.CoreServices.UI"/> for Retry vs return-to-Forge, and
/// <see cref="PelnoRo.CoreServices.Clipboard"/> for details.
/// </summary>
public static class GenerationFailureHandler
{
   private const string StoryErrorBanner = "************************************************************";

   /// <summary>
   /// Call this when a fatal error occurs during generation.
   /// Ensures the exception chain and call stack are visible on screen, in clipboard, and in the generation logs.
   /// </summary>
   public static async Task ReportFatalError(Exception ex, string phase)
   {
      // Written to the files first, so the details survive even if the popup never returns.
      AppendFatalErrorToGenerationFiles(ex, phase);

      Logger.LogError($"[GenerationFailureHandler] Fatal error during {phase}:\n{FormatExceptionChainForUser(ex)}\n{SimpleCallStack.FromException(ex)}");
      
      // Show popup and wait for user response
      await ShowErrorPopup(ex, phase);
   }

   /// <summary>
   /// Always persists a structured block into the two generation cache logs (full chain + callstack).
   /// </summary>
   private static void AppendFatalErrorToGenerationFiles(Exception ex, string phase)
   {
      // A write failure is only logged as a warning, so reporting the fatal error goes on.
      try
      {
         var root = PathLocations.GenerationCacheRoot;
         Directory.CreateDirectory(root);

         var sb = new StringBuilder();
         sb.AppendLine("=== FATAL GENERATION FAILURE ===");
         sb.Append(BuildDetails(ex, phase));
         sb.AppendLine();

         // A leading newline separates this block from earlier summary content.
         const string summaryPrefix = "\n";
         GenerationSummaryFile.Append(summaryPrefix + sb);

         var historyPath = Path.Combine(root, "Log_Story.txt");

         var historyBlock =
            $"{StoryErrorBanner}\n" +
            $"{sb.ToString().TrimEnd()}\n" +
            $"{StoryErrorBanner}\n\n";
         File.AppendAllText(historyPath, historyBlock);

         GenerationTimingTracker.SyncGenerationCacheLogsToDreamFiles();
      }
      catch (Exception writeEx)
      {
         Logger.LogWarning(
            $"[GenerationFailureHandler] Could not append fatal error to generation log files: {writeEx.Message}");
      }
   }

   /// <summary>
   /// Walks <see cref="Exception.InnerException"/> for users/logs.
   /// </summary>
   private static string FormatExceptionChainForUser(Exception ex, int maxDepth = 16, int maxChars = 8000)
   {
      var sb = new StringBuilder();
      var depth = 0;
      // Stops after maxDepth levels, which also bounds the loop on very deep inner chains.
      for (var cur = ex; cur != null && depth < maxDepth; cur = cur.InnerException, depth++)
      {
         if (depth > 0)
            sb.AppendLine().AppendLine("--- Caused by ---");
         sb.Append(cur.GetType().FullName)
            .Append(": ")
            .AppendLine(cur.Message);
      }
      var s = sb.ToString().TrimEnd();
      // With the default 8000, a 9000-character chain keeps its first 8000 characters plus the
      // truncation marker.
      if (s.Length > maxChars)
         return s.Substring(0, maxChars) + "\n… (truncated)";
      return s;
   }

   private static async Task ShowErrorPopup(Exception ex, string phase)
   {
      var summary = BuildSummary(ex, phase);
      var details = BuildDetails(ex, phase);

      // Copy details to clipboard
      PelnoRo.CoreServices.Clipboard?.Copy(details);

      // Batch mode: no human at the UI — log failure and return to the Forge flow immediately
      if (PelnoRo.CoreServices.IsBatchMode?.Invoke() == true)
      {
         Logger.LogWarning($"[GenerationFailureHandler] Batch mode: auto-aborting on fatal error.\n{summary}");
         ReturnToForgeRequested.Invoke();
         return;
      }

      // Resolves true for Retry and false for Return to Forge.
      var shouldRetry = await PelnoRo.CoreServices.UI.ConfirmAsync(
         $"{summary}\n\n{"Error details copied to clipboard."}",
         "Generation Failed",
         "Retry",
         "Return to Forge");

      if (shouldRetry)
      {
         Logger.Log("[GenerationFailureHandler] User requested retry");
         RetryRequested.Invoke();
      }
      else
      {
         Logger.Log("[GenerationFailureHandler] User requested return to Forge");
         ReturnToForgeRequested.Invoke();
      }
   }

   private static string BuildSummary(Exception ex, string phase)
   {
      // Check if this is an LLMException with external service details
      var llmEx = FindLLMException(ex);
      // An LLMException anywhere in the inner chain takes precedence over the outer exception
      // type.
      if (llmEx != null)
      {
         var service = llmEx.ServiceName ?? "External AI";
         var errorType = llmEx.ErrorType ?? "Error";
         var message = GetShortErrorMessage(llmEx);
         
         return $"<b>Failure from external service: {service}</b>\n\n" +
                $"Type: {errorType}\n" +
                $"{message}";
      }
      
      // Check if this is a timeout
      if (ex is TimeoutException timeoutEx)
      {
         var msg = timeoutEx.Message;
         // The timeout message is capped at 200 characters.
         if (msg.Length > 200)
            msg = msg.Substring(0, 200) + "...";
         
         var tasks = UniTaskMonitor.ActiveTasks;
         // The task list is shown only while tasks are pending. With no active tasks, a timeout
         // falls through to the generic chain summary.
         if (tasks.Count > 0)
         {
            // Lists the five longest-running tasks, oldest first.
            var taskList = string.Join("\n", tasks
               .OrderByDescending(t => t.Elapsed.TotalSeconds)
               .Take(5)
               .Select(t => $"  - {t.Description} ({t.Elapsed.TotalSeconds:F0}s)"));
            
            return $"Failed during: {phase}\n\n{msg}\n\nStill waiting for:\n{taskList}";
         }
      }
      
      // Shorter form of the exception chain shown in the details
      var detail = FormatExceptionChainForUser(ex, maxDepth: 10, maxChars: 2800);
      return $"Failed during: {phase}\n\n{detail}";
   }

   private static LLMException FindLLMException(Exception ex)
   {
      var current = ex;
      while (current != null)
      {
         if (current is LLMException llmEx)
            return llmEx;
         current = current.InnerException;
      }
      return null;
   }

   private static string GetShortErrorMessage(LLMException ex)
   {
      var message = ex.Message;
      var newlineIndex = message.IndexOf('\n');
      // A message that starts with a newline (index 0) is kept whole rather than cut to empty.
      if (newlineIndex > 0)
         message = message.Substring(0, newlineIndex);
      // Capped at 600 characters plus an ellipsis.
      if (message.Length > 600)
         message = message.Substring(0, 600) + "...";
      return message;
   }

   private static string BuildDetails(Exception ex, string phase)
   {
      var stackTrace = SimpleCallStack.FromException(ex);
      var gameId = AIGameDefinition.CurrentGameId ?? "unknown";
      
      // Include LLM exception details if available
      var llmEx = FindLLMException(ex);
      var llmInfo = llmEx != null 
         ? $"Service: {llmEx.ServiceName ?? "Unknown"}\nError Type: {llmEx.ErrorType ?? "Unknown"}\n" 
         : "";
      
      // The call stack is passed through StripTags, and the chain is allowed up to 20000
      // characters.
      return $"Phase: {phase}\nGame ID: {gameId}\nTime: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{llmInfo}\nException chain (outer → inner):\n{FormatExceptionChainForUser(ex, maxChars: 20000)}\n\nCall Stack:\n{TextUtils.StripTags(stackTrace)}";
   }

   public static DreamEvent RetryRequested = new DreamEvent();
   public static DreamEvent ReturnToForgeRequested = new DreamEvent();
}
