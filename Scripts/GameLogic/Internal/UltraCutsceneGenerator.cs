/*
 * Builds a multi-clip cinematic cutscene for a story step. An LLM writes a script of clips, and
 * each clip then gets a still image followed by an image-to-video clip. Clips are processed
 * concurrently, but within a clip the video waits for the image, because it is generated from the
 * locally cached image file. Each clip stores its results as paths relative to the generation
 * cache root, and those paths are copied into the description's path lists in clip order. Both
 * generators reuse a local or cloud copy before calling a generator again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanriNia;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using UnityEngine;
using Utils;

namespace GameLogic.Internal
{
	internal static class UltraCutsceneGenerator
	{
		public static async UniTask GenerateUltraCutscene(CutsceneContext ctx, AIGameDefinition game)
		{
			// An existing description is reused, so a repeat call only fills in clip media that is
			// still missing.
			if (ctx.UltraCutsceneDescription == null)
				ctx.UltraCutsceneDescription = await GenerateUltraCutsceneScript(ctx, game);

			// A null script (LLM failure) or one with no clips ends here, leaving the cached path
			// lists untouched.
			if (ctx.UltraCutsceneDescription?.Clips == null || ctx.UltraCutsceneDescription.Clips.Count == 0)
			{
				Debug.LogError("[UltraCutsceneGenerator] Failed to generate ultra cutscene script");
				return;
			}

			Debug.Log($"<color=cyan>[UltraCutsceneGenerator] Ultra cutscene script generated with {ctx.UltraCutsceneDescription.Clips.Count} clips</color>");

			// WhenAll enumerates the lazy Select, starting one GenerateFullClip per clip so all
			// clips run concurrently; each clip's index goes into its file names.
			var clipTasks = ctx.UltraCutsceneDescription.Clips.Select((clip, i) => GenerateFullClip(clip, i, ctx, game));
			await UniTask.WhenAll(clipTasks);

			// One entry per clip in clip order, unset paths included for failed clips, so index i
			// still matches clip i.
			ctx.UltraCutsceneDescription.CachedImagePaths =
				ctx.UltraCutsceneDescription.Clips.Select(c => c.CachedImagePath).ToList();
			ctx.UltraCutsceneDescription.CachedVideoPaths =
				ctx.UltraCutsceneDescription.Clips.Select(c => c.CachedVideoPath).ToList();

			Debug.Log(
				$"<color=lime>[UltraCutsceneGenerator] Ultra cutscene complete: {ctx.UltraCutsceneDescription.CachedVideoPaths.Count(p => p.IsSet())} videos ready</color>");
		}

		private static async UniTask GenerateFullClip(
			UltraCutsceneClip clip,
			int clipIndex,
			CutsceneContext ctx,
			AIGameDefinition game)
		{
			// The order matters: GenerateUltraClipVideo needs clip.CachedImagePath set and that
			// file present locally.
			await GenerateUltraClipImage(clip, clipIndex, ctx, game);
			await GenerateUltraClipVideo(clip, clipIndex, ctx, game);
		}

		private static async UniTask<UltraCutsceneDescription> GenerateUltraCutsceneScript(
			CutsceneContext ctx,
			AIGameDefinition game)
		{
			// Uses a default style phrase when the story brief has no cutscene style set.
			var style = game.StoryBrief.Overview.CutsceneStyle.IsSet() ? game.StoryBrief.Overview.CutsceneStyle : "cinematic with dramatic compositions";
			var prompt = $"""
				Create a premium cinematic video cutscene script for this story moment. You are scripting 1-5 video clips that will play back-to-back like a movie scene.

				Story Step: {ctx.Name}
				Description: {ctx.Description}
				Visual Style: {game.Prompt.GameVisualStyle}, {style}
				Available Characters: {string.Join(", ", game.Characters.Select(c => c.Name))}
				Story Context: {game.StoryBrief.Overview.FullPlotContext}

				For each clip, provide:
				1. ImageDescription: A vivid, cinematic description of the scene for image generation. Include:
				   - Characters and their poses/expressions
				   - Setting and environment details
				   - Lighting (dramatic, soft, backlit, etc.)
				   - Camera angle (close-up, wide shot, over-shoulder, etc.)
				   - Mood and atmosphere
				2. MotionDescription: Describe the motion/action for the 8-second video clip. Include:
				   - Character movements (subtle gestures, head turns, breathing)
				   - Camera movement (slow pan, gentle zoom, static with depth)
				   - Environmental motion (wind, particles, flickering lights)
				   - Style keywords: 'cinematic', 'smooth', 'film-like'
				3. Dialog: Optional spoken lines during this clip. Lines must contain ONLY the spoken words - do NOT include character names, colons, or attribution.
				4. SoundEffect: Optional ambient sound (wind, rain, crowd murmur, etc.)
				5. SoundEffectKeywords: Optional comma-separated string of 5-15 short search tags used for asset-library matching

				CINEMATIC GUIDELINES:
				- Each clip is ~8 seconds of 1080p video
				- Choose 1-5 clips based on story importance (more dramatic = more clips)
				- Think like a film director - vary your shot types (establishing, medium, close-up)
				- Motion should be SMOOTH and SUBTLE - AI video excels at:
				  * Slow camera movements (pan, dolly, gentle zoom)
				  * Subtle character motion (breathing, blinking, slight head turns)
				  * Environmental effects (wind in hair, flickering flames, floating particles)
				  * Atmospheric elements (fog, light rays, dust motes)
				- AVOID: rapid action, complex choreography, multiple simultaneous movements
				- Each clip should feel like a distinct cinematic shot
				""";

			try
			{
				// Any exception is logged and turned into null, which GenerateUltraCutscene
				// reports as a failed script.
				return await Singleton<AIManager>.Obj.LLM.Get<UltraCutsceneDescription>(
					query: prompt,
					logTitle: "Ultra Cutscene Script Generation",
					logType: AILogType.GameEvent);
			}
			catch (System.Exception e)
			{
				Debug.LogError($"[UltraCutsceneGenerator] Error generating ultra cutscene script: {e.Message}");
				return null;
			}
		}

		private static async UniTask GenerateUltraClipImage(
			UltraCutsceneClip clip,
			int clipIndex,
			CutsceneContext ctx,
			AIGameDefinition game)
		{
			// Example: clip index 2 yields a file named from ctx.Name ending in _clip2.jpg under
			// Images/UltraCutscenes.
			var imagePath = GamePersistenceUtils.BuildAssetPath("Images/UltraCutscenes", $"{FileUtils.FileFriendlyName(ctx.Name)}_clip{clipIndex}.jpg");

			// If the cached path is set and the file exists locally, the image is done. A set path
			// whose file is missing falls through to the cloud check below.
			bool cacheKnownValid = clip.CachedImagePath.IsSet();
			if (cacheKnownValid)
			{
				var localCachePath = Path.Combine(PathLocations.GenerationCacheRoot, clip.CachedImagePath);
				if (File.Exists(localCachePath))
					return;
			}
			else
			{
				// With no cached path, any leftover file and metadata at this path are deleted
				// before a new image is generated.
				DeleteLocalCachedAsset(imagePath);
			}

			// Cloud fallback only when a cached path is known but the local file is missing.
			if (cacheKnownValid)
			{
				// A non-empty cloud copy counts as done: the path is recorded and no image is
				// generated.
				var (cloudBytes, _) = await DreamFile.Load(imagePath);
				if (cloudBytes != null && cloudBytes.Length > 0)
				{
					clip.CachedImagePath = imagePath;
					return;
				}
			}

			var prompt = clip.ImageDescription;
			prompt += $"\nStyle: {game.Prompt.GameVisualStyle}, cinematic film still, high quality, dramatic lighting.";
			prompt += "\nIMPORTANT: Generate in landscape orientation (16:9 ratio). This is a single cinematic frame, not a comic panel.";

			// References combine the script's listed objects and characters with this clip's
			// dialog speakers; only those with a rendered image are attached.
			var referencedObjects = FindReferencedElements(clip, ctx.UltraCutsceneDescription, game).ToList();
			var images = referencedObjects.Where(e => e.RenderedImage != null).Select(e =>
				new ImageWithPrompt()
				{
					Image = e.RenderedImage,
					Prompt = $"This is an image of '{e.VisualName}'."
				}).ToList();
			if (images.Any())
				prompt += "\nUse the attached images as reference for the characters and objects shown.";

			var imageMetadata = AssetMetadataBuilder.BuildBase(
				assetPath: imagePath,
				assetName: $"{ctx.Name}_clip{clipIndex}",
				category: "Ultra Cutscene",
				mediaCategory: MediaCategory.UltraCutscene,
				prompt: "Ultra Cutscene Image",
				assetDescription: clip.ImageDescription);
			imageMetadata.imagePath = imagePath;
			imageMetadata.quality = "1024";

			var images2 = await AISwitchboard.Obj.CutsceneImageGenerator.GenerateImagesWithPrompts(
				images, "Images", "Images/UltraCutscenes", 512, true, null, true, prompt,
				imageMetadata.assetName, imageMetadata.assetPath, null, AILogType.GameEvent);

			// Only the first returned image is used. A null or empty result leaves CachedImagePath
			// unset, so GenerateUltraClipVideo skips this clip.
			if (images2 != null && images2.Count > 0)
			{
				var generatedImage = images2[0];
				clip.CachedImagePath = imagePath;
				if (generatedImage.ImageBytes != null && generatedImage.ImageBytes.Length > 0)
					DreamFile.Save(generatedImage.ImageBytes, imageMetadata);
				Debug.Log($"<color=cyan>[UltraCutsceneGenerator] Generated ultra clip {clipIndex} image with {images.Count} reference images</color>");
			}
		}

		private static async UniTask GenerateUltraClipVideo(
			UltraCutsceneClip clip,
			int clipIndex,
			CutsceneContext ctx,
			AIGameDefinition game)
		{
			var videoPath = GamePersistenceUtils.BuildAssetPath("Videos/UltraCutscenes", $"{FileUtils.FileFriendlyName(ctx.Name)}_clip{clipIndex}.mp4");

			// If a cached video path is set and the file exists locally, the video is done.
			// Otherwise the image is checked, then the cloud, then a new video is generated.
			if (clip.CachedVideoPath.IsSet() && File.Exists(Path.Combine(PathLocations.GenerationCacheRoot, clip.CachedVideoPath)))
				return;

			// Without the clip's image path, or its file locally, no video can be made and
			// CachedVideoPath stays unset.
			if (!clip.CachedImagePath.IsSet())
			{
				Debug.LogWarning($"[UltraCutsceneGenerator] Cannot generate video for clip {clipIndex} - no image available");
				return;
			}

			var localImagePath = Path.Combine(PathLocations.GenerationCacheRoot, clip.CachedImagePath);
			if (!File.Exists(localImagePath))
			{
				Debug.LogWarning($"[UltraCutsceneGenerator] Cannot generate video for clip {clipIndex} - image file not found locally");
				return;
			}

			var (cloudVideoBytes, _) = await DreamFile.Load(videoPath);
			if (cloudVideoBytes != null && cloudVideoBytes.Length > 0)
			{
				clip.CachedVideoPath = videoPath;
				return;
			}

			var imageTexture = localImagePath.LoadTextureFromPath();
			if (imageTexture == null)
				return;

			// Example: MotionDescription "slow pan" with no dialog and SoundEffect "rain" gives
			// "slow pan. Cinematic quality, smooth natural motion, film-like atmosphere. Ambient
			// sounds: rain".
			var motionPrompt = clip.MotionDescription.IsSet() ? clip.MotionDescription : "subtle cinematic motion";
			motionPrompt += ". Cinematic quality, smooth natural motion, film-like atmosphere.";

			if (clip.Dialog?.Count > 0)
			{
				var dialogLines = clip.Dialog.Select(d => $"{d.CharacterName.GetValue()} says: \"{d.Line}\"");
				motionPrompt += $" Characters speaking: {string.Join("; ", dialogLines)}";
			}

			if (clip.SoundEffect.IsSet())
				motionPrompt += $" Ambient sounds: {clip.SoundEffect}";

			var videoMetadata = AssetMetadataBuilder.BuildBase(
				assetPath: videoPath,
				assetName: $"{ctx.Name}_clip{clipIndex}",
				category: "Ultra Cutscene Video",
				mediaCategory: MediaCategory.UltraCutsceneVideo,
				prompt: "Ultra Cutscene Video",
				assetDescription: clip.MotionDescription);
			videoMetadata.duration = 8;
			videoMetadata.quality = "1080";

			var options = new VideoGenerationOptions
			{
				Prompt = motionPrompt,
				NegativePrompt = "blurry, distorted, glitchy, low quality, jerky motion, unnatural movement",
				AssetPath = videoMetadata.assetPath,
				Duration = VideoDuration.Medium,
				Resolution = VideoResolution.HD1080,
				AspectRatio = VideoAspectRatio.Landscape,
				GenerateAudio = true,
			};

			var videoBytes = await AISwitchboard.Obj.VideoGenerator.GenerateVideoAdvanced(imageTexture.ToImageData(), null, options);
			// The texture only feeds the input image data, so it is destroyed once the call
			// returns, whether or not bytes came back.
			if (imageTexture != null)
				Object.Destroy(imageTexture);

			if (videoBytes == null || videoBytes.Length == 0)
			{
				Debug.LogWarning($"[UltraCutsceneGenerator] Failed to generate video for clip {clipIndex}");
				return;
			}

			// The path is recorded only after non-empty bytes are saved, so a failed clip stays
			// unset and a later call tries it again.
			DreamFile.Save(videoBytes, videoMetadata);
			clip.CachedVideoPath = videoPath;
			Debug.Log($"<color=cyan>[UltraCutsceneGenerator] Generated ultra clip {clipIndex} video with audio (1080p, 8s)</color>");
		}

		private static IEnumerable<AIVisualBase> FindReferencedElements(UltraCutsceneClip clip, UltraCutsceneDescription ultraDesc, AIGameDefinition game)
		{
			IEnumerable<IValidatedReference> localCharNames = clip.Dialog?.Select(d => d.CharacterName).Cast<IValidatedReference>();
			IEnumerable<IValidatedReference> localObjNames = ultraDesc?.ObjectsAndCharactersInCutscene?.Cast<IValidatedReference>();
			// A null dialog list or null object list becomes an empty sequence, so the Concat
			// below always works; objects come first, then speakers.
			localCharNames ??= Enumerable.Empty<IValidatedReference>();
			localObjNames ??= Enumerable.Empty<IValidatedReference>();

			return CutsceneRenderState.ResolveReferences(localObjNames.Concat(localCharNames), game);
		}

		private static void DeleteLocalCachedAsset(string assetPath)
		{
			// Removes the cached file and its metadata file found through DreamFile.MetadataPath;
			// each is deleted only if it exists, so missing files are no error.
			var localFile = Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
			if (File.Exists(localFile))
				File.Delete(localFile);

			var metadataPath = DreamFile.MetadataPath(localFile);
			if (File.Exists(metadataPath))
				File.Delete(metadataPath);
		}
	}
}
