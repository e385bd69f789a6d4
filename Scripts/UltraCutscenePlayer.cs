using System.Linq;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utils;

/// <summary>
/// Plays an Ultra cutscene's clips one after another on a single VideoPlayer, stopping early when
/// escape is requested.
/// </summary>
internal class UltraCutscenePlayer
{
    private readonly UnityEngine.Video.VideoPlayer cutsceneVideo;
    private readonly UnityEngine.UI.RawImage cutsceneImage;
    private readonly System.Func<bool> getEscapeRequested;

    private bool EscapeRequested => getEscapeRequested();

    public UltraCutscenePlayer(
        UnityEngine.Video.VideoPlayer cutsceneVideo,
        UnityEngine.UI.RawImage cutsceneImage,
        System.Func<bool> getEscapeRequested)
    {
        this.cutsceneVideo = cutsceneVideo;
        this.cutsceneImage = cutsceneImage;
        this.getEscapeRequested = getEscapeRequested;
    }

    /// <summary>
    /// Sets up the video player and prepares the first clip for playback.
    /// Returns the first clip's video path, or null if setup failed.
    /// </summary>
    public async UniTask<string> Setup(UltraCutsceneDescription ultra)
    {
        cutsceneImage.gameObject.SetActive(false);

        if (cutsceneVideo == null)
        {
            UnityEngine.Debug.LogError("[UltraCutscenePlayer] No VideoPlayer for Ultra cutscene");
            return null;
        }

        cutsceneVideo.gameObject.SetActive(true);

        // The first clip whose cached video resolves to a local path; clips without one are
        // skipped.
        string firstClipPath = ultra.Clips
            .Select(c => DreamFile.GetLocalPath(c.CachedVideoPath))
            .FirstOrDefault(p => p != null);

        if (firstClipPath == null)
        {
            UnityEngine.Debug.LogError("[UltraCutscenePlayer] No valid video clips");
            return null;
        }

        var voiceSource = Singleton<AudioManager>.Obj?.Sources?.GetSource(AudioSourceType.Voice);
        // Prepared here so PlayClips can start the first clip without preparing it again.
        await cutsceneVideo.SetupAndPrepareAsync(firstClipPath, loop: false, audioSource: voiceSource);

        return firstClipPath;
    }

    /// <summary>
    /// Plays through all clips sequentially, reusing the initial setup for the first clip.
    /// </summary>
    public async UniTask PlayClips(UltraCutsceneDescription ultra, string firstClipPath)
    {
        var voiceSource = Singleton<AudioManager>.Obj?.Sources?.GetSource(AudioSourceType.Voice);

        for (int i = 0; i < ultra.Clips.Count; i++)
        {
            if (EscapeRequested) break;

            string clipPath = DreamFile.GetLocalPath(ultra.Clips[i].CachedVideoPath);
            if (clipPath == null)
            {
                UnityEngine.Debug.LogWarning($"[UltraCutscene] Clip {i} video not found: {ultra.Clips[i].CachedVideoPath}");
                continue;
            }

            // Only re-set the URL if it differs from what's already prepared (skip for first clip)
            if (clipPath != firstClipPath)
            {
                await cutsceneVideo.SetupAndPrepareAsync(clipPath, loop: false, audioSource: voiceSource);
            }

            // Returns early when escape is requested; the loop's check then breaks before the next
            // clip.
            await cutsceneVideo.PlayToEndAsync(() => EscapeRequested);
        }
    }
}
