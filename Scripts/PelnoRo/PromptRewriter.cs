namespace PelnoRo;

using System;
using System.Threading.Tasks;
using static PelnoRo.CoreServices;
using static GeneratedImage;

/// <summary>
/// Rewrites generation prompts that were rejected by a provider
/// </summary>
internal static class PromptRewriter
{
	/// <summary>
	/// Uses the active LLM to rewrite a prompt that was rejected by a generation
	/// provider's content policy or safety filter. Returns null if rewriting is not possible
	/// (no LLM available, no rewrite produced, or the rewrite equals the original).
	/// </summary>
	public static async Task<string?> RewriteForContentPolicy(ILLM llm, string originalPrompt, string? failureReason, string? modelResponse = null)
	{
		// Without an LLM or a prompt there is nothing to rewrite. Null tells the caller not to
		// retry.
		if (llm == null || string.IsNullOrWhiteSpace(originalPrompt))
		{
			return null;
		}

		// A null failureReason concatenates as an empty string, leaving the reason line blank
		// rather than failing.
		string instruction = "The following generation prompt was rejected by the AI provider. Rewrite it to avoid the issue while preserving the creative intent as closely as possible. Replace any references to copyrighted properties, real brands, or trademarked characters with descriptions of the aesthetic or mood instead. If the rejection was safety-related, tone down violent or explicit elements while keeping the atmosphere.\n\n" +
		                  "Original prompt:\n" + originalPrompt + "\n\n" +
		                  "Rejection reason: " + failureReason + "\n";
		// Model feedback is appended only when present, so the LLM never sees an empty feedback
		// line.
		if (!string.IsNullOrWhiteSpace(modelResponse))
		{
			instruction += "Model feedback: " + modelResponse + "\n";
		}
		// The LLM is asked for bare text because its whole reply is used as the new prompt, with
		// no trimming or parsing.
		instruction += "\nReturn only the rewritten prompt text, nothing else.";

		string? rewritten = (await llm.Get<string>(instruction, "Prompt Rewrite (Content Policy)", logType: AILogType.General, maxImageDimension: 1024));
		// An identical rewrite would probably be rejected again, so it counts as no rewrite. The
		// comparison is exact, so a rewrite that differs only by whitespace still passes.
		if (string.IsNullOrWhiteSpace(rewritten) || rewritten == originalPrompt)
		{
			return null;
		}

		LogPromptRewrite(failureReason, originalPrompt, rewritten);
		return rewritten;
	}

	/// <summary>Failure types where prompt rewriting may help (content policy / safety filters)</summary>
	public static bool IsRewritableFailure(FailureTypes type) => type switch
	{
		FailureTypes.ContentPolicyRejection => true,
		FailureTypes.SafetyFilter => true,
		FailureTypes.CelebrityProperty => true,
		FailureTypes.Blacklist => true,
		FailureTypes.Artistry => true,
		FailureTypes.ReviewConcerns => true,
		FailureTypes.VisualPerspective => true,
		FailureTypes.ViewingAngle => true,
		FailureTypes.FacingDirection => true,
		_ => false
	};

	private static void LogPromptRewrite(string? failureReason, string originalPrompt, string rewrittenPrompt)
	{
		// Missing reasons are logged as "Unknown" so the log line always names a cause.
		string reason = TextUtils.IsSet(failureReason) ? failureReason! : "Unknown";
		string original = originalPrompt ?? string.Empty;
		string rewritten = rewrittenPrompt ?? string.Empty;

		// The markup tags colour the entry for a rich-text log view.
		Logger.Log($"<b><color=#e96>[PromptRewriter]</color></b> Rewrote rejected prompt ({reason})\n" + $"<color=#888>Original:</color>\n{original}\n\n" + $"<color=#6e6>Rewritten:</color>\n{rewritten}");
	}
}
