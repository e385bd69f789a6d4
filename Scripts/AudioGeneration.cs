/*
 * Holds the current theme and background AudioClips and fills them by asking
 * LanriNia.AudioGenerationLogic to generate or find music, then loading the resulting file from
 * the generation cache. Each generation path sets its IsGenerating flag before awaiting and clears
 * it in a finally block, so a second request for the same kind while one is pending is turned away
 * with a warning. Every load goes through LoadAudioClipFromPath, which reads the bytes to detect
 * the format and then decodes the file through a local file URI. Sound effects go through the same
 * logic layer and are converted to clips here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.Networking;
using PelnoRo;

public class AudioGeneration
{
    public bool IsGeneratingBackgroundMusic { get; private set; }
    public bool IsGeneratingThemeMusic { get; private set; }
    public AudioClip CurrentBackgroundMusic { get; private set; }
    public AudioClip CurrentThemeMusic { get; private set; }

    #region Audio Management

    /// <summary>
    /// Only drops the references; the clip objects themselves are not destroyed here, unlike in
    /// Cleanup.
    /// </summary>
    public void Clear()
    {
        CurrentBackgroundMusic = null;
        CurrentThemeMusic = null;
    }

    public void SetThemeMusic(AudioClip clip)
    {
        CurrentThemeMusic = clip;
    }

    public void SetBackgroundMusic(AudioClip clip)
    {
        CurrentBackgroundMusic = clip;
    }

    /// <summary>
    /// Does nothing when a theme clip is already set, so this call never replaces an existing
    /// theme; SetThemeMusic overwrites unconditionally.
    /// </summary>
    public async UniTask LoadThemeMusicFromPath(string assetPath)
    {
        if (CurrentThemeMusic != null) return;
        var clip = await LoadAudioClipFromPath(assetPath);
        CurrentThemeMusic = clip;
    }

    /// <summary>
    /// Generates all game audio (theme song and background music) in parallel.
    /// </summary>
    public async UniTask GenerateAllAudio(AIGameDefinition game, bool skipTitle, Func<bool> cancelled = null)
    {
        // The whole call is a no-op when music generation is turned off in GameConfig, leaving
        // both clips as they are.
        if (!GameConfig.Obj.GenerateMusic) return;

        // Theme and background jobs run concurrently and WhenAll waits for both; with skipTitle
        // only the background job is started.
        var tasks = new List<UniTask>(2);
        if (!skipTitle)
        {
            tasks.Add(GenerateThemeSongWhenReady(game, cancelled));
        }
        tasks.Add(GenerateBackgroundMusicWhenReady(game, cancelled));
        await UniTask.WhenAll(tasks);
    }

    private async UniTask GenerateThemeSongWhenReady(AIGameDefinition game, Func<bool> cancelled)
    {
        // A concurrent caller returns at once without waiting for the running job, so its await
        // can finish before any clip is set.
        if (IsGeneratingThemeMusic)
        {
            Debug.LogWarning("Theme song generation already in progress");
            return;
        }

        IsGeneratingThemeMusic = true;
        // The finally resets the flag even if generation or loading throws, so a failure does not
        // leave the theme marked as generating forever.
        try
        {
            var result = await LanriNia.AudioGenerationLogic.GenerateThemeSongWhenReady(game, cancelled);
            if (result != null)
            {
                var clip = await LoadAudioClipFromPath(result.AssetPath);
                CurrentThemeMusic = clip;
            }
        }
        finally
        {
            IsGeneratingThemeMusic = false;
        }
    }

    /// <summary>
    /// Mirrors GenerateThemeSongWhenReady for the background slot, with its own flag so both kinds
    /// can generate at the same time.
    /// </summary>
    private async UniTask GenerateBackgroundMusicWhenReady(AIGameDefinition game, Func<bool> cancelled)
    {
        if (IsGeneratingBackgroundMusic)
        {
            Debug.LogWarning("Background music generation already in progress");
            return;
        }

        IsGeneratingBackgroundMusic = true;
        try
        {
            var result = await LanriNia.AudioGenerationLogic.GenerateBackgroundMusicWhenReady(game, cancelled);
            if (result != null)
            {
                var clip = await LoadAudioClipFromPath(result.AssetPath);
                CurrentBackgroundMusic = clip;
            }
        }
        finally
        {
            IsGeneratingBackgroundMusic = false;
        }
    }

    #endregion

    #region Music Generation

    /// <summary>
    /// Generates from the story brief's theme description into an asset path built from Audio and
    /// ThemeMusic.mp3. It returns the current theme clip afterwards, which is still the previous
    /// clip if generation gave no result, and returns null if a theme job is already running.
    /// </summary>
    public async UniTask<AudioClip> GenerateThemeSong(AIGameDefinition game)
    {
        if (IsGeneratingThemeMusic)
        {
            Debug.LogWarning("Theme song generation already in progress");
            return null;
        }

        IsGeneratingThemeMusic = true;
        try
        {
            const string audioName = "ThemeMusic";
            string assetPath = GamePersistenceUtils.BuildAssetPath("Audio", audioName + ".mp3");
            var result = await LanriNia.AudioGenerationLogic.GenerateMusic(
                game,
                game.StoryBrief.Music.ThemeSongDescription,
                audioName,
                assetPath,
                "ThemeSongDescription",
                35.0,
                false,
                null);
            if (result != null)
            {
                var clip = await LoadAudioClipFromPath(result.AssetPath);
                CurrentThemeMusic = clip;
            }
        }
        finally
        {
            IsGeneratingThemeMusic = false;
        }

        return CurrentThemeMusic;
    }

    /// <summary>
    /// Same as GenerateThemeSong for background music, except that a call made while one is running
    /// returns the existing background clip instead of null.
    /// </summary>
    public async UniTask<AudioClip> GenerateBackgroundMusic(AIGameDefinition game)
    {
        if (IsGeneratingBackgroundMusic)
        {
            Debug.LogWarning("Background music generation already in progress");
            return CurrentBackgroundMusic;
        }

        IsGeneratingBackgroundMusic = true;
        try
        {
            const string audioName = "BackgroundMusic";
            string assetPath = GamePersistenceUtils.BuildAssetPath("Audio", audioName + ".mp3");
            var result = await LanriNia.AudioGenerationLogic.GenerateMusic(
                game,
                game.StoryBrief.Music.BackgroundMusicDescription,
                audioName,
                assetPath,
                "BackgroundMusicDescription",
                45.0,
                true,
                null);
            if (result != null)
            {
                var clip = await LoadAudioClipFromPath(result.AssetPath);
                CurrentBackgroundMusic = clip;
            }
        }
        finally
        {
            IsGeneratingBackgroundMusic = false;
        }

        return CurrentBackgroundMusic;
    }

    /// <summary>
    /// Destroys the clip objects through Unity before clearing the references, so the clips must
    /// not be played after this.
    /// </summary>
    public void Cleanup()
    {
        if (CurrentThemeMusic != null)
        {
            UnityEngine.Object.Destroy(CurrentThemeMusic);
            CurrentThemeMusic = null;
        }

        if (CurrentBackgroundMusic != null)
        {
            UnityEngine.Object.Destroy(CurrentBackgroundMusic);
            CurrentBackgroundMusic = null;
        }
    }

    public bool IsThemeReady(AIGameDefinition game)
    {
        return IsMusicReady(CurrentThemeMusic, IsGeneratingThemeMusic, "ThemeMusic");
    }

    public bool IsBackgroundMusicReady(AIGameDefinition game)
    {
        return IsMusicReady(CurrentBackgroundMusic, false, "BackgroundMusic");
    }

    /// <summary>
    /// A clip in memory counts as ready; otherwise, unless a job is running, readiness means the
    /// expected mp3 already exists under the generation cache root. IsBackgroundMusicReady always
    /// passes false for the running flag, so only the clip and file checks apply to it.
    /// </summary>
    private bool IsMusicReady(AudioClip current, bool isGenerating, string audioName)
    {
        if (current != null) return true;
        if (isGenerating) return false;

        var fileName = FileUtils.FileFriendlyName(audioName);
        string assetPath = GamePersistenceUtils.BuildAssetPath("Audio", fileName + ".mp3");
        string filePath = Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
        return File.Exists(filePath);
    }

    #endregion

    #region Audio Clip Loading

    public async UniTask<AudioClip> LoadAudioClipFromDreamPath(string audioPath)
    {
        return await LoadAudioClipFromPath(audioPath);
    }

    /// <summary>
    /// The relative path is used twice: DreamFile.Load reads the bytes, which only serve to reject
    /// missing or empty data and to detect the format, and the decode then reads the same file
    /// again from fullPath.
    /// </summary>
    private async UniTask<AudioClip> LoadAudioClipFromPath(string audioPath)
    {
        // audioPath is relative to the generation cache root
        // Convert to full path using the cache root and use file:// protocol for local files
        var fullPath = Path.Combine(PathLocations.GenerationCacheRoot, audioPath);
        
        // Load bytes via DreamFile.Load
        var (audioBytes, _) = await DreamFile.Load(audioPath);
        
        if (audioBytes == null || audioBytes.Length == 0)
        {
            return null;
        }
        
        // Detect the audio type from the loaded bytes
        var audioType = AudioUtils.DetectAudioType(audioBytes);
        var uri = "file:///" + fullPath.Replace("\\", "/");
        using var request = new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET);
        request.downloadHandler = new DownloadHandlerAudioClip(uri, audioType);
        // UniTask throws UnityWebRequestException on a failed request; it is swallowed so the
        // result check below logs the error and returns null instead.
        try { await request.SendWebRequest(); } catch (UnityWebRequestException) { }
        
        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError($"Failed to load audio from path: {request.responseCode} {request.error}");
            return null;
        }

        return DownloadHandlerAudioClip.GetContent(request);
    }

    #endregion

    #region Sound Effects (SFX)

    /// <summary>
    /// Returns one of three shapes: an already generated asset is loaded from disk and returned
    /// with its path but no bytes or keywords; a failed synthesis returns only the resolved
    /// keywords; a new clip is converted to an AudioClip and returned with its raw bytes and
    /// keywords.
    /// </summary>
    public async UniTask<(AudioClip audioClip, byte[] audioBytes, List<string> resolvedKeywords, string existingAssetPath)> SynthesizeSFX(string soundDescription, string keywords = null, string assetPath = null, int durationSeconds = 5)
    {
        // Generate SFX via centralized entry point
        var result = await LanriNia.AudioGenerationLogic.SynthesizeSFX(soundDescription, keywords, assetPath, durationSeconds);
        
        if (result.ExistingAssetPath.IsSet())
        {
            // Already generated -- just load the clip and return
            var loadedClip = await LoadAudioClipFromPath(result.ExistingAssetPath);
            return (loadedClip, null, null, result.ExistingAssetPath);
        }

        if (result.Clip == null)
        {
            return (null, null, result.ResolvedKeywords, null);
        }

        var unityClip = await result.Clip.ToAudioClipAsync();
        return (unityClip, result.AudioBytes, result.ResolvedKeywords, null);
    }

    #endregion
}
