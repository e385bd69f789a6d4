/*
 * Central audio controller: it maps mute flags and saved volume preferences onto mixer channels
 * for music, effects and voice. On game exit it fades the music out, stops voice and effects hard,
 * and resets the generated audio. It also turns text descriptions into sound effects through
 * AudioGeneration. When synthesis reports a cloud path it returns that path, and otherwise it
 * saves the bytes as a new asset with metadata. Clips are loaded back by trying the local cache
 * first and then downloading the asset. In Awake it wires the text-to-speech client into
 * DreamVoice and subscribes to game-definition and game-exit events, and OnDestroy unsubscribes
 * them.
 */
using UnityEngine;
using System.Collections.Generic;
using Backend;
using PelnoRo;
using AILib;
using Cysharp.Threading.Tasks;
using System.IO;
using UnityEngine.Networking;
using System;
using Managers.Internal;

/// <summary>
/// Gives a singleton wrapper for control of all audio
/// </summary>
public class AudioManager : Singleton<AudioManager>, ISubscriber
{
    /// <summary>
    /// PlayerPrefs keys for the saved volumes. The defaults apply only when nothing was stored, so
    /// music starts at 0.4 and effects at full volume.
    /// </summary>
    const string MUSIC_VOLUME_KEY = "Volume_Music";
    const string SFX_VOLUME_KEY = "Volume_SoundEffect";
    const float MUSIC_DEFAULT_VOLUME = .4f;
    const float SFX_DEFAULT_VOLUME = 1.0f;

    [SerializeField] public AudioSources Sources;
    [SerializeField] AudioClip pivotalConversationSound;
    [SerializeField] AudioClip conversationFailureSound;

    private bool musicDisabled;
    private bool sfxDisabled;
    private bool voiceDisabled;

    public AudioGeneration Generation { get; private set; }
    /// <summary>
    /// Backs the subscription helpers used in Awake and OnDestroy.
    /// </summary>
    List<Action> ISubscriber.UnsubscribeActions { get; set; }

    public bool MusicDisabled {
        get => musicDisabled;
        set {
            // The debug log reads the caller's method name from a stack trace, so that work
            // happens only when music debugging is on.
            if (GameConfig.Obj.DebugOpts.Music)
                Debug.Log($"<color=cyan>[MusicMute]</color> MusicDisabled set: {musicDisabled} → {value} (caller: {new System.Diagnostics.StackTrace(1).GetFrame(0)?.GetMethod()?.Name})");
            musicDisabled = value;
            // Re-applies the mixer level at once, so toggling the flag affects music that is
            // already playing.
            ApplyMusicVolume();
        }
    }

    public bool SfxDisabled {
        get => sfxDisabled;
        set { sfxDisabled = value; ApplySfxVolume(); }
    }

    public bool VoiceDisabled {
        get => voiceDisabled;
        set {
            voiceDisabled = value;
            // Voice has no stored volume preference, so enabling it always restores a fixed level
            // of 1.
            Sources.SetMixerVolume(AudioSourceType.Voice, value ? 0f : 1f);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        Generation = new AudioGeneration();
        // The client is fetched through a delegate, so each speech call gets whatever generator
        // the switchboard holds at that moment rather than one captured here.
        DreamVoice.GetTTSClient = () => AISwitchboard.Obj.TtsGenerator;
        StepCompletionDetector.PivotalConversationSound = pivotalConversationSound;
        StepCompletionDetector.ConversationFailureSound = conversationFailureSound;
        // ApplyPlayerVoiceId runs each time a game definition is generated or updated.
        this.Subscribe<AIGameDefinition>( AIGameDefinition.OnGameDefGeneratedOrUpdated, ApplyPlayerVoiceId);
        this.Subscribe(GameManager.GameExitEvent, OnGameExit);
    }

    void OnDestroy() => this.UnsubscribeAll();

    private void OnGameExit()
    {
        // Stop all looping BG music.  This is a music-specific exit, not a general "shut up and go away" thing; we want sounds to finish playing.
        Sources.FadeOut(AudioSourceType.BackgroundMusic, 0.5f);
        Sources.FadeOut(AudioSourceType.ThemeSong, 0.5f);
        Sources.Stop(AudioSourceType.Voice);              // general audio, stop hard on exit
        Sources.Stop(AudioSourceType.SoundEffect);        // general audio, stop hard on exit

        // Stop all character voice sources
        CharacterVoiceManager.StopAll();

        // Generated audio state is reset last, after every source has been told to stop or fade.
        Generation.Clear();
        Generation.Cleanup();
    }

    private void ApplyMusicVolume()
    {
        // Example: with music enabled and no saved value, vol is 0.4. With MusicDisabled it is 0
        // whatever was saved. Background music and theme song always share this one level.
        float vol = MusicDisabled ? 0f : PlayerPrefs.GetFloat(MUSIC_VOLUME_KEY, MUSIC_DEFAULT_VOLUME);
        Sources.SetMixerVolume(AudioSourceType.BackgroundMusic, vol);
        Sources.SetMixerVolume(AudioSourceType.ThemeSong, vol);

        if (GameConfig.Obj.DebugOpts.Music)
        {
            float bgVol = Sources.GetVolume(AudioSourceType.BackgroundMusic);
            float themeVol = Sources.GetVolume(AudioSourceType.ThemeSong);
            bool bgPlaying = Sources.IsPlaying(AudioSourceType.BackgroundMusic);
            bool themePlaying = Sources.IsPlaying(AudioSourceType.ThemeSong);
            Debug.Log($"<color=cyan>[MusicMute]</color> ApplyMusicVolume: mixer={vol:F2}  bg(src={bgVol:F2}, playing={bgPlaying})  theme(src={themeVol:F2}, playing={themePlaying})");
        }
    }

    private void ApplySfxVolume()
    {
        // Same rule for effects: 0 when disabled, otherwise the saved value or 1.0.
        float vol = SfxDisabled ? 0f : PlayerPrefs.GetFloat(SFX_VOLUME_KEY, SFX_DEFAULT_VOLUME);
        Sources.SetMixerVolume(AudioSourceType.SoundEffect, vol);
    }

    public void StartBackgroundMusic()
    {
        // Nothing plays until AudioGeneration holds a background track.
        if (Generation.CurrentBackgroundMusic == null)
            return;

        // The fade-in target reads the saved preference directly and does not check MusicDisabled
        // here; the mute state lives only in the mixer level.
        float volume = PlayerPrefs.GetFloat(MUSIC_VOLUME_KEY, MUSIC_DEFAULT_VOLUME);
        Sources.FadeIn(AudioSourceType.BackgroundMusic, Generation.CurrentBackgroundMusic, 0.5f, volume);
    }

    public async UniTask<string> MakeSoundEffect(string description, string fileName, string keywords = null, bool play = false, string subdirectory = null, int durationSeconds = 5)
    {
        // The asset path always ends in .mp3 and falls back to the Audio folder. The same path
        // goes to synthesis, which reports a cloud path when the asset already exists.
        string assetPath = GamePersistenceUtils.BuildAssetPath(subdirectory ?? "Audio", FileUtils.FileFriendlyName(fileName) + ".mp3");

        var (clip, audioBytes, keywordList, cloudPath) = await Generation.SynthesizeSFX(description, keywords, assetPath, durationSeconds);
        // A null clip means synthesis produced nothing, and the caller gets null instead of a
        // path.
        if (clip == null) return null;

        // Playback is fire-and-forget, so the clip is destroyed below only when it was not handed
        // to playback.
        if (play) Sources.PlaySoundEffect(clip).Forget();

        // Cloud asset found — skip saving, clean up the loaded clip
        if (cloudPath != null)
        {
            if (!play && clip != null) Destroy(clip);
            return cloudPath;
        }

        // When synthesis returned no raw bytes, the clip is encoded as WAV bytes, which are still
        // saved under the .mp3 path.
        string savedPath = SaveAudio(audioBytes ?? WavUtility.FromAudioClip(clip), fileName, assetPath, "Audio", "SoundEffect", description, keywordList);
        if (!play && clip != null) Destroy(clip);
        return savedPath;
    }

    public async UniTask<string> MakeCutsceneSoundEffect(string description, string fileName, string gameSubdirectory, string stepName, string keywords = null, int durationSeconds = 5)
    {
        string assetPath = GamePersistenceUtils.BuildAssetPath(gameSubdirectory, FileUtils.FileFriendlyName(fileName) + ".mp3");

        var (clip, audioBytes, keywordList, cloudPath) = await Generation.SynthesizeSFX(description, keywords, assetPath, durationSeconds);
        if (clip == null) return null;

        // Unlike MakeSoundEffect this never plays the clip, so it is destroyed on both the cloud
        // and the save branch. The asset goes into the game's own folder under the Cutscene Audio
        // category.
        if (cloudPath != null)
        {
            if (clip != null) Destroy(clip);
            return cloudPath;
        }

        string savedPath = SaveAudio(audioBytes ?? WavUtility.FromAudioClip(clip), fileName, assetPath, "Cutscene Audio", "SoundEffect", description, keywordList);
        if (clip != null) Destroy(clip);
        return savedPath;
    }

    public string SaveAudio(byte[] audioBytes, string fileName, string assetPath, string category, string mediaType, string description, List<string> keywords = null)
    {
        // The description fills two metadata fields. The asset path, not a local file path, is
        // returned so callers can pass it to Load.
        Backend.DreamFile.Save(audioBytes, AssetMetadataBuilder.BuildBase(assetPath, fileName, category, null, mediaType, description, description, keywords, null), false);
        return assetPath;
    }

    public async UniTask<string> Save(AudioClip clip, string fileName, string subdirectory = null)
    {
        // Unlike SaveAudio, this writes a WAV file straight into the local audio cache with no
        // asset metadata, and returns the full local path.
        var directory = TextUtils.IsSet(subdirectory)
            ? Path.Combine(PathLocations.AudioCacheRoot, subdirectory)
            : PathLocations.AudioCacheRoot;

        var path = Path.Combine(directory, $"{FileUtils.FileFriendlyName(fileName)}.wav");
        await FileUtils.WriteAllBytesAsync(path, WavUtility.FromAudioClip(clip));
        return path;
    }

    public async UniTask<AudioClip> Load(string filePath)
    {
        // Determine if this is a full path or a relative asset path
        bool isRelativePath = !Path.IsPathRooted(filePath);
        // Relative paths are used as the asset key
        // as they are and are resolved under GenerationCacheRoot for local reads.
        string relativeAssetPath = isRelativePath ? filePath : ExtractRelativeAssetPath(filePath);
        // Example: "Game1/x.mp3" is used as the key as is and read from
        // GenerationCacheRoot/Game1/x.mp3. A rooted path is read as given, and its key is whatever
        // follows the cache root.
        string localPath = isRelativePath ? Path.Combine(PathLocations.GenerationCacheRoot, filePath) : filePath;

        // 1. Check if file exists locally
        if (File.Exists(localPath))
        {
            return await LoadAudioFromLocalFile(localPath);
        }

        // 2. If not local, try to fetch from cloud
        if (relativeAssetPath != null)
        {
            // The download is expected to place the file at localPath, which is then read like any
            // local file.
            var syncResult = await Backend.DreamFile.Load(relativeAssetPath);
            if (syncResult.Item1 != null && syncResult.Item1.Length > 0)
            {
                // File was downloaded and saved locally
                return await LoadAudioFromLocalFile(localPath);
            }
        }

        // 3. Neither local nor cloud had the file
        Debug.LogError("Audio file does not exist locally or in cloud: " + filePath);
        return null;
    }

    // Extract relative asset path from a full path (remove GenerationCacheRoot prefix)
    private string ExtractRelativeAssetPath(string fullPath)
    {
        string root = PathLocations.GenerationCacheRoot;
        // A rooted path outside the cache root yields null, so Load skips the cloud step and
        // reports the file missing.
        if (fullPath.StartsWith(root))
        {
            return fullPath.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        return null;
    }

    // Helper function to load audio from a local file
    private async UniTask<AudioClip> LoadAudioFromLocalFile(string filePath)
    {
        // Read first few bytes to detect file type
        byte[] headerBytes = new byte[4];
        using (var fileStream = File.OpenRead(filePath))
        {
            // Only four header bytes are needed to detect the format. A shorter file leaves the
            // remaining header bytes zero.
            await fileStream.ReadAsync(headerBytes, 0, 4);
        }


        AudioType type = AudioUtils.DetectAudioType(headerBytes);

        // Default to WAV if type detection fails
        if (type == AudioType.UNKNOWN)
        {
            // Files with an unrecognized header are tried as WAV.
            type = AudioType.WAV;
        }

        using (var www = UnityWebRequestMultimedia.GetAudioClip($"file://{filePath}", type))
        {
            // Request exceptions are swallowed and handled by the result check below, so callers
            // get null rather than an exception.
            try { await www.SendWebRequest(); } catch (UnityWebRequestException) { }

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"Failed to load audio from file: {www.error}");
                return null;
            }

            return DownloadHandlerAudioClip.GetContent(www);
        }
    }

    public void ApplyPlayerVoiceId(AIGameDefinition game)
    {
        // A voice id already set on the player's character is kept. Only an empty one is filled
        // from the saved PlayerVoiceID preference.
        if (game.Player?.Visual is AIVisualCharacter player && !TextUtils.IsSet(player.Voice.VoiceId))
        {
            player.Voice.VoiceId = PlayerPrefs.GetString("PlayerVoiceID");
        }
    }
}
