/*
 * Produces the picture behind the choice zones. It asks CutsceneManager to render the step's
 * media, plays the cached video if a local file exists, otherwise shows the cached image, and
 * throws when neither works. MediaAspect comes from whichever medium succeeds and stays 0
 * otherwise, while LoadedTexture is set only on the image path. The VideoPlayer component and its
 * render texture are created lazily on the owner GameObject, and Cleanup destroys them together
 * with the texture.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;
using Backend;
using Utils;

namespace ChoiceBranch.Internal
{
    internal class ChoiceBranchMedia
    {
        internal Texture2D LoadedTexture { get; private set; }
        internal float MediaAspect { get; private set; }  // video/image aspect ratio for dynamic frame sizing

        private readonly GameObject owner;
        private VideoPlayer videoPlayer;
        private RenderTexture videoRT;

        internal ChoiceBranchMedia(GameObject owner)
        {
            this.owner = owner;
        }

        internal async UniTask Load(AIStep step, StepBranches branches, VisualElement imageDisplay, Label loadingText)
        {
            loadingText.text = "Rendering choices...";

            try
            {
                // A render failure is only logged; the method still tries whatever cached files
                // exist.
                await CutsceneManager.RenderChoiceMedia(step);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ChoiceBranchUI] RenderChoiceMedia failed for '{step?.Name}': {ex.Message}\n{ex.StackTrace}");
            }

            // Try video playback first using DreamFile.GetLocalPath:
            // - Returns null = no local file (skip video, use images directly)
            string localVideoPath = DreamFile.GetLocalPath(branches.CachedVideoPath);
            if (localVideoPath != null)
            {
                // A false result, meaning the player could not prepare the file, falls through to
                // the image.
                if (await SetupVideoPlayback(localVideoPath, imageDisplay))
                    return;
                Debug.LogWarning("[ChoiceBranchUI] Video playback failed, falling back to image");
            }

            // Fall back to static image
            string localImagePath = DreamFile.GetLocalPath(branches.CachedImagePath);
            if (localImagePath != null)
            {
                var texture = ImageProcessingUtils.LoadTextureFromPath(localImagePath);
                if (texture != null)
                {
                    LoadedTexture = texture;
                    // Width over height, so 1920x1080 gives about 1.78; ChoiceBranchUI uses this
                    // value to letterbox the frame.
                    MediaAspect = (float)texture.width / texture.height;
                    imageDisplay.style.backgroundImage = new StyleBackground(texture);
                }
                else
                {
                    string msg = "CachedImagePath is set ('" + branches.CachedImagePath + "') but texture failed to load from '" + localImagePath + "'. File may not exist yet or is corrupted.";
                    Debug.LogError($"[ChoiceBranchUI] {msg}");
                    loadingText.text = "Failed to load choice image";
                    // Thrown so that the catch in ShowChoice hides the UI and returns null.
                    throw new Exception(msg);
                }
            }
            else
            {
                string msg = "CachedImagePath not set or file missing after rendering (path='" + branches.CachedImagePath + "')";
                Debug.LogError($"[ChoiceBranchUI] {msg}");
                loadingText.text = "Failed to generate choices";
                throw new Exception(msg);
            }
        }

        private async UniTask<bool> SetupVideoPlayback(string localPath, VisualElement imageDisplay)
        {
            EnsureVideoPlayer();

            if (!await videoPlayer.SetupAndPrepareAsync(localPath))
                return false;

            // Taken from the video's own dimensions, not from the 1920x1080 render target.
            MediaAspect = (float)videoPlayer.width / videoPlayer.height;

            // The display shows the render texture that the player draws into.
            imageDisplay.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(videoRT));
            videoPlayer.Play();
            return true;
        }

        private void EnsureVideoPlayer()
        {
            // Reused across loads on one instance; Cleanup sets it to null, so the next call
            // builds a fresh player and texture.
            if (videoPlayer != null) return;
            videoPlayer = owner.AddComponent<VideoPlayer>();
            videoPlayer.playOnAwake = false;
            videoPlayer.isLooping = true;
            videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
            // 1920x1080 landscape render target
            videoRT = new RenderTexture(1920, 1080, 0);
            videoPlayer.targetTexture = videoRT;
        }

        internal void Cleanup()
        {
            if (videoPlayer != null)
            {
                videoPlayer.Stop();
                UnityEngine.Object.Destroy(videoPlayer);
                videoPlayer = null;
            }

            if (videoRT != null)
            {
                // Release frees the texture's GPU storage before the object itself is destroyed.
                videoRT.Release();
                UnityEngine.Object.Destroy(videoRT);
                videoRT = null;
            }

            if (LoadedTexture != null)
            {
                UnityEngine.Object.Destroy(LoadedTexture);
                LoadedTexture = null;
            }

            // A value of zero makes ChoiceBranchUI skip frame fitting on the next layout.
            MediaAspect = 0;
        }
    }
}
