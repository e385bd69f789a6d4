#nullable enable
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AILib;

namespace GameLogic.Internal
{
	/// <summary>
	/// Tracks the actual render state of cutscenes and determines whether assets are
	/// already rendered or need on-demand generation.
	/// </summary>
	static class CutsceneRenderState
	{
		// UI state. True while a cutscene is being displayed.
		internal static bool IsShowingCutscene = false;

		/// <summary>
		/// Checks whether a cutscene (panel or ultra) has already been
		/// rendered. Checks only cached paths.
		/// </summary>
		public static bool IsRendered(CutsceneContext ctx)
		{
			// A fully rendered ultra cutscene counts as rendered even if panel assets are missing.
			if (IsUltraRendered(ctx)) return true;

			var cutsceneData = ctx.CutsceneDescription;
			if (cutsceneData == null) return false;

			// Image art: check cached path (must be relative, not local StreamingAssets path)
			if (!IsValidAssetPath(cutsceneData.CachedImagePath)) return false;

			// An empty panel list passes once the image path is valid.
			foreach (var panel in cutsceneData.Panels)
			{
				// Voice audio: checked whenever the panel has dialogue lines.
				if (panel.Lines.Any())
				{
					// One valid voice path is enough; the other entries are not checked.
					bool voiceMissing = panel.CachedVoiceOverPaths == null
						|| !panel.CachedVoiceOverPaths.Any(p => IsValidAssetPath(p));
					if (voiceMissing) return false;
				}

				// Sound effect: only checked if panel actually uses one
				if (TextUtils.IsSet(panel.SoundEffect) && !IsValidAssetPath(panel.CachedSoundEffectPath)) return false;
			}

			return true;
		}

		/// <summary>
		/// Checks whether branch art and voice are already rendered.
		/// </summary>
		public static bool IsChoiceRendered(StepBranches branches)
		{
			if (branches == null) return false;

			// Image art: check cached path (must be relative, not local StreamingAssets path)
			if (!IsValidAssetPath(branches.CachedImagePath)) return false;

			// Title voice: only checked if title has voice prompt
			if (TextUtils.IsSet(branches.ChoicePrompt) &&
				!IsValidAssetPath(branches.CachedTitleVoicePath)) return false;

			// Optional option voice lines: only checked when the option text exists
			// and the corresponding option-voice slot is expected to be populated.
			if (branches.Options != null)
			{
				for (int i = 0; i < branches.Options.Count; i++)
				{
					if (TextUtils.IsSet(branches.Options[i].Description))
					{
						// Voice paths are matched to options by index, so a list shorter than the
						// options counts as unrendered.
						if (branches.CachedOptionVoicePaths == null ||
							i >= branches.CachedOptionVoicePaths.Count ||
							!IsValidAssetPath(branches.CachedOptionVoicePaths[i]))
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Checks whether an ultra cutscene's filmstrip clips are all rendered.
		/// </summary>
		public static bool IsUltraRendered(CutsceneContext ctx)
		{
			var ultraDesc = ctx.UltraCutsceneDescription;
			// A null or empty clip list counts as not rendered, so a description with no clips
			// never qualifies as ultra.
			if (ultraDesc?.Clips == null || ultraDesc.Clips.Count == 0) return false;

			foreach (var clip in ultraDesc.Clips)
			{
				if (!IsValidAssetPath(clip.CachedVideoPath)) return false;
			}
			return true;
		}

		/// <summary>
		/// Validates that a path is a valid asset path (relative to asset root, not absolute).
		/// Cached paths stored in description data must be asset-relative so they can be
		/// resolved through DreamFile.GetLocalPath. If an absolute path slips through
		/// (e.g. from StreamingAssets cache), we treat it as unrendered and log a warning.
		/// </summary>
		public static bool IsValidAssetPath(string? path)
		{
			if (!TextUtils.IsSet(path)) return false;
			// Absolute paths are rejected and logged each time they are checked.
			if (Path.IsPathRooted(path))
			{
				UnityEngine.Debug.LogWarning($"[CutsceneRenderState] Invalid local path detected (should be relative asset path): {path}");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the <see cref="MediaGenerationMode"/> reflecting what needs to happen at show-time.
		/// - <see cref="MediaGenerationMode.Full"/>: ultra cutscene clips all rendered.
		/// - <see cref="MediaGenerationMode.Cached"/>: the cutscene's video is cached locally.
		/// - <see cref="MediaGenerationMode.AlreadyRequested"/>: otherwise.
		/// </summary>
		public static MediaGenerationMode GetRenderedMode(CutsceneContext ctx)
		{
			if (IsUltraRendered(ctx)) return MediaGenerationMode.Full;

			CutsceneDescription? desc = ctx.CutsceneDescription;
			// A cached path alone is not enough; the file must also resolve locally.
			if (IsValidAssetPath(desc?.CachedVideoPath) && Backend.DreamFile.GetLocalPath(desc!.CachedVideoPath) != null)
				return MediaGenerationMode.Cached;

			return MediaGenerationMode.AlreadyRequested;
		}

		/// <summary>
		/// Clears the cutscene and ultra cutscene description data from a context,
		/// e.g. when the user triggers a full cutscene refresh.
		/// </summary>
		public static void ClearCache(CutsceneContext ctx)
		{
			ctx.UltraCutsceneDescription = null;
			ctx.CutsceneDescription = null;
			UnityEngine.Debug.Log($"[CutsceneRenderState] Cleared cached cutscene data for '{ctx.Name}'");
		}

		/// <summary>
		/// Resolves a list of element IDs to their <see cref="AIVisualBase"/> representations,
		/// logging a warning for any that are missing or have no visual.
		/// </summary>
		public static IEnumerable<AIVisualBase> ResolveReferences(IEnumerable<IValidatedReference> refs, AIGameDefinition game)
		{
			// Duplicate references are resolved and yielded only once.
			foreach (var refId in refs.Distinct())
			{
				string refName = refId.GetValue();
				AIVisualBase? visual = game.GetElement(refName)?.Visual;
				if (visual == null)
				{
					UnityEngine.Debug.LogWarning($"[Cutscene] Referenced element '{refName}' not found or has no visual");
					continue;
				}
				if (!TextUtils.IsSet(visual!.RenderedImagePath))
					UnityEngine.Debug.LogWarning($"[Cutscene] Visual '{refName}' is missing RenderedImagePath");
				// A visual with no rendered image is still returned, only with a warning.
				yield return visual;
			}
		}

	}
}
