/*
 * Turns an image into a short video and returns its local path under the generation cache root. If
 * a non-empty video already loads from videoPath, that cached path is returned and nothing is
 * generated. Otherwise it builds metadata with a motion prompt, asks the video generator for
 * bytes, saves them with that metadata and returns the new path. It returns null when the texture
 * is null or generation yields no bytes.
 */
#nullable enable
using System;
using System.IO;
using AILib;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;

namespace GameLogic.Internal
{
	/// <summary>
	/// Renders a video from an image using AI video generation.
	/// Used for onDemand panels where the image is already cached but the video needs generating.
	/// </summary>
	public static class SharedMediaGenerator
	{
		public static async UniTask<string?> GenerateVideoFromImage(
			Texture2D imageTexture,
			string? imagePath,
			string videoPath,
			string? assetName,
			string? assetDescription,
			string? motionPrompt = null)
		{
			if (imageTexture == null)
			{
				Debug.LogError("[SharedMediaGenerator] Cannot generate video - image texture is null");
				return null;
			}

			(var videoBytes, var hit) = await Backend.DreamFile.Load(videoPath);
			// A null or zero-length load counts as a miss and falls through to generation; the hit
			// flag is not consulted.
			if (videoBytes != null && videoBytes.Length > 0)
			{
				string cachedPath = Path.Combine(PathLocations.GenerationCacheRoot, videoPath);
				Debug.Log($"[SharedMediaGenerator] Loaded video from cache: {cachedPath}");
				return cachedPath;
			}

			// An unset motion prompt falls back to a generic animation prompt, which is also
			// recorded in the metadata.
			string prompt = TextUtils.IsSet(motionPrompt)
				? motionPrompt!
				: "the scene is animated with subtle motion and dynamic elements";

			var videoMetadata = AssetMetadataBuilder.BuildBase(
				videoPath,
				assetName,
				"Generated Video",
				null,
				"Panel Video",
				assetDescription,
				prompt,
				null,
				null);
			videoMetadata.imagePath = imagePath!;
			// Duration and quality are fixed for every generated clip, whatever the source image.
			videoMetadata.duration = 6.0;
			videoMetadata.quality = "720";

			Debug.Log($"[SharedMediaGenerator] Generating video from image...");

			byte[]? generatedVideo = await AISwitchboard.Obj.VideoGenerator.GenerateVideo(
				imageTexture.ToImageData(),
				prompt,
				videoMetadata.assetPath);

			if (generatedVideo == null || generatedVideo.Length == 0)
			{
				Debug.LogError($"[SharedMediaGenerator] Video generation returned null/empty");
				return null;
			}

			Backend.DreamFile.Save(generatedVideo, videoMetadata);

			// The returned path joins the cache root with the metadata's asset path, the same path
			// handed to the generator.
			string localVideoPath = Path.Combine(PathLocations.GenerationCacheRoot, videoMetadata.assetPath);
			Debug.Log($"<color=lime>[SharedMediaGenerator] Video generated: {localVideoPath}</color>");
			return localVideoPath;
		}
	}
}
