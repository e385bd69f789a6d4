using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Audio;
using Cysharp.Threading.Tasks;


// soundeffect - fade
// music - fade


public class AudioSources : MonoBehaviour
{
    [SerializeField] private AudioSource voiceSource;
    [SerializeField] private AudioSource themeSongSource;
    [SerializeField] private AudioSource backgroundMusicSource;
    [SerializeField] private AudioSource soundEffectSource;
    [SerializeField] private AudioMixer mixer;

    private const float SFX_FADE_DURATION = 0.5f;
    private const float SFX_VOLUME_SCALE = 0.5f;
    private const float MUSIC_SUPPRESS_DURATION = 1f;
    private const float BACKGROUND_MUSIC_VOLUME = 0.5f;

    private CharacterVoiceSource activeCharacterVoice;
    private int backgroundMusicSuppressCount;

    private AudioSource Get(AudioSourceType type) => type switch
    {
        AudioSourceType.Voice => voiceSource,
        AudioSourceType.ThemeSong => themeSongSource,
        AudioSourceType.BackgroundMusic => backgroundMusicSource,
        AudioSourceType.SoundEffect => soundEffectSource,
        _ => null
    };

    // Set a source's volume via its AudioMixer fader so the Settings mixer sliders stay
    // authoritative after a game starts (a mixer fader overrides direct AudioSource.volume).
    public void SetMixerVolume(AudioSourceType type, float volume)
    {
        // Sound effects are halved before conversion, so an SFX slider at 1 drives the fader as if
        // it were at 0.5.
        if (type == AudioSourceType.SoundEffect)
        {
            volume *= SFX_VOLUME_SCALE;
        }

        // Linear 0..1 is mapped to dB with a +4 dB lift capped at 0: 1.0 gives 0 dB, 0.5 gives
        // about -2 dB, 0.1 gives -16 dB, and 0 or below gives -80 dB, treated as silent.
        float dB = volume <= 0f ? -80f : Mathf.Min(Mathf.Log10(Mathf.Clamp(volume, 0.0001f, 1f)) * 20f + 4f, 0f);
        // The exposed mixer parameter must be named exactly like the enum member, or SetFloat
        // returns false and nothing changes.
        string exposedParam = type.ToString();
        bool setOk = mixer.SetFloat(exposedParam, dB);
        // One structured line per change: mixer is the single source of truth for
        // background-music level, so log the dB we drove and read back whether it "stuck".
        if (GameConfig.Obj.DebugOpts.Music)
        {
            bool readOk = mixer.GetFloat(exposedParam, out float actual);
            AudioSource src = Get(type);
            string outGroup = src != null && src.outputAudioMixerGroup != null ? src.outputAudioMixerGroup.name : "<NONE>";
            Debug.Log($"<color=cyan>[MusicMute]</color> mixer.SetFloat('{exposedParam}', {dB:F1}dB) setOk={setOk} readBack={(readOk ? actual.ToString("F1") : "FAIL")}dB  source.outputGroup='{outGroup}'");
        }
    }

    public bool IsAnyMusicPlaying()
    {
        return themeSongSource.isPlaying || backgroundMusicSource.isPlaying;
    }

    public void Stop(AudioSourceType type)
    {
        AudioSource source = Get(type);
        if (source != null)
        {
            // Kill any running fade first, or a FadeIn or FadeTo tween would keep raising the
            // volume after the stop.
            source.DOKill();
        }

        if (type == AudioSourceType.Voice)
        {
            // A character voice plays on its own source, so stopping the shared voice source alone
            // would leave it talking.
            activeCharacterVoice?.Stop();
            activeCharacterVoice = null;
        }

        Get(type)?.Stop();
    }

    public void PlayOneShot(AudioSourceType type, AudioClip clip)
    {
        Get(type)?.PlayOneShot(clip);
    }

    public bool IsPlaying(AudioSourceType type)
    {
        if (type == AudioSourceType.Voice && activeCharacterVoice != null)
        {
            // Either the character source or the shared voice source playing counts, because a
            // caller may have played on either one.
            return activeCharacterVoice.IsPlaying || (Get(type)?.isPlaying ?? false);
        }

        return Get(type)?.isPlaying ?? false;
    }

    public AudioSource GetVoiceSource(string characterName)
    {
        CharacterVoiceSource characterVoice = CharacterVoiceManager.GetSource(characterName);
        if (characterVoice != null)
        {
            // Remembered so that Stop and IsPlaying for Voice also cover this character source.
            activeCharacterVoice = characterVoice;
            return characterVoice.Source;
        }

        activeCharacterVoice = null;
        return voiceSource;
    }

    // with until audio is done
    public async UniTask Play(AudioSourceType type, AudioClip clip = null, bool loop = false, float pitch = 1f, float startTime = 0f, float? endTime = null, float volume = 1f)
    {
        if (clip == null)
        {
            return;
        }

        AudioSource s = Get(type);
        // Stops the previous clip and any fade still running, so the volume set below is not
        // overwritten by a stale tween.
        s.DOKill();
        s.Stop();
        s.clip = clip;
        s.loop = loop;
        s.pitch = pitch;
        s.volume = volume;
        s.Play();

        if (startTime > 0)
        {
            // The seek comes after Play, and SetTime clamps it to the clip length.
            SetTime(type, startTime);
        }

        if (endTime.HasValue)
        {
            // The end time is checked against the playhead each frame, so playback stops at or
            // just after endTime, not exactly on it.
            await UniTask.WaitWhile(() => IsPlaying(type) && GetTime(type) < endTime.Value);
            Stop(type);
        }
        else
        {
            await UniTask.WaitWhile(() => IsPlaying(type));
        }
    }

    // Convenience method with TimedAudioClip
    public async UniTask Play(AudioSourceType type, TimedAudioClip tclip)
    {
        // An empty or reversed range is skipped rather than played to the end of the clip.
        if (tclip.Clip == null || tclip.EndTime <= tclip.StartTime)
        {
            return;
        }

        await Play(type, tclip.Clip, false, 1, tclip.StartTime, tclip.EndTime);
    }

    public Tween FadeIn(AudioSourceType type, AudioClip clip, float targetVolume, float duration, bool loop = false)
    {
        AudioSource source = Get(type);
        source.DOKill();
        source.Stop();
        source.clip = clip;
        source.loop = loop;
        // Starts from silence so the linear fade below is the only thing raising the level.
        source.volume = 0f;
        source.Play();
        return source.DOFade(targetVolume, duration).SetEase(Ease.Linear);
    }

    public Tween FadeOut(AudioSourceType type, float duration, bool stopWhenDone = true)
    {
        AudioSource source = Get(type);
        source.DOKill();
        Tween tween = source.DOFade(0f, duration).SetEase(Ease.Linear);
        if (stopWhenDone)
        {
            // Without stopWhenDone the source keeps playing at zero volume, which is what ducking
            // relies on so it can fade back up.
            tween.OnComplete(() => source.Stop());
        }
        return tween;
    }

    public Tween FadeTo(AudioSourceType type, float targetVolume, float duration)
    {
        AudioSource source = Get(type);
        source.DOKill();
        return source.DOFade(targetVolume, duration).SetEase(Ease.Linear);
    }

    // Ducks background music down while SFX plays; restored after the last SFX finishes.
    // Refcounted so concurrent SFX can each call Suppress/Restore independently
    // without one blowing away the other.
    public void SuppressBackgroundMusic()
    {
        // Each suppress must be matched by exactly one RestoreBackgroundMusic; the music only
        // comes back when the count returns to zero.
        backgroundMusicSuppressCount++;
        FadeOut(AudioSourceType.BackgroundMusic, MUSIC_SUPPRESS_DURATION, false);
    }

    // Fades music back in. If music is still playing (just ducked), fade it back up;
    // only if it was actually stopped do we need to restart it from the clip.
    public void RestoreBackgroundMusic()
    {
        // Extra restores with no pending suppress are ignored, so the count never goes negative.
        if (backgroundMusicSuppressCount <= 0)
        {
            return;
        }

        backgroundMusicSuppressCount--;
        if (backgroundMusicSuppressCount > 0)
        {
            return;
        }

        // A source that is still playing was only ducked to zero, so fading the volume up resumes
        // it without restarting the track.
        if (backgroundMusicSource.isPlaying)
        {
            FadeTo(AudioSourceType.BackgroundMusic, BACKGROUND_MUSIC_VOLUME, MUSIC_SUPPRESS_DURATION);
        }
        else if (Singleton<AudioManager>.Obj?.Generation?.CurrentBackgroundMusic is AudioClip bgm && bgm != null)
        {
            // If the music was stopped in the meantime, it restarts from the beginning of the
            // current generation's background clip, looping.
            FadeIn(AudioSourceType.BackgroundMusic, bgm, BACKGROUND_MUSIC_VOLUME, MUSIC_SUPPRESS_DURATION, true);
        }
    }

    /// <summary>
    /// Set the playback time of an audio source
    /// </summary>
    public void SetTime(AudioSourceType type, float time)
    {
        AudioSource source = Get(type);
        if (source != null && source.clip != null)
        {
            // Seeking past the clip's length is clamped to its end.
            source.time = Mathf.Clamp(time, 0f, source.clip.length);
        }
    }

    /// <summary>
    /// Get the current playback time of an audio source
    /// </summary>
    public float GetTime(AudioSourceType type)
    {
        return Get(type)?.time ?? 0f;
    }

    /// <summary>
    /// Get the currently playing clip of an audio source
    /// </summary>
    public AudioClip GetClip(AudioSourceType type)
    {
        return Get(type)?.clip;
    }

    /// <summary>
    /// Set the volume of an audio source directly
    /// </summary>
    public void SetVolume(AudioSourceType type, float volume)
    {
        AudioSource source = Get(type);
        // Unlike most getters here, an unmapped type throws instead of being ignored.
        source.volume = volume;
    }

    /// <summary>
    /// Get the current volume of an audio source
    /// </summary>
    public float GetVolume(AudioSourceType type)
    {
        return Get(type)?.volume ?? 0f;
    }

    /// <summary>
    /// Get the AudioSource itself for direct manipulation if needed
    /// </summary>
    public AudioSource GetSource(AudioSourceType type)
    {
        return Get(type);
    }

    /// <summary>
    /// Stop any currently playing SoundEffect with a fade out
    /// </summary>
    public async UniTask StopSoundEffect(float fadeDuration = SFX_FADE_DURATION)
    {
        AudioSource source = soundEffectSource;
        if (source == null || !source.isPlaying)
        {
            return;
        }

        source.DOKill();
        // Fading a near-silent source would only add delay, so it is stopped right away.
        if (source.volume > 0.01f)
        {
            await source.DOFade(0f, fadeDuration).SetEase(Ease.Linear).AsyncWaitForCompletion();
        }
        source.Stop();
    }

    /// <summary>
    /// Play a one-shot sound effect with fade in/out
    /// Normalizes each clip in 0-1 range based on its measured loudness
    /// </summary>
    public async UniTask PlaySoundEffect(
        AudioClip clip,
        bool loop = false,
        float volume = 1.0f,
        float fadeIn = SFX_FADE_DURATION,
        float fadeOut = SFX_FADE_DURATION,
        bool destroyClipAfter = true)
    {
        if (clip == null)
        {
            return;
        }

        AudioSource source = soundEffectSource;
        // Measured before the fade-out below, so the analysis cost is paid once per call.
        float normalizedVolume = AudioUtils.GetNormalizedVolume(clip, volume);
        if (source.isPlaying && source.volume > 0.01f)
        {
            await source.DOFade(0f, fadeOut).SetEase(Ease.Linear).AsyncWaitForCompletion();
            source.Stop();
        }
        // Kills a still-running PlayOneShotFaded tween that would otherwise fight the new fade-in.
        source.DOKill();

        source.clip = clip;
        source.loop = loop;
        source.volume = 0f;
        source.Play();

        await source.DOFade(normalizedVolume, fadeIn).SetEase(Ease.Linear).AsyncWaitForCompletion();

        if (!loop)
        {
            // The fade-out is timed so it ends with the clip: a 3 s clip with a 0.5 s fade starts
            // fading at 2.5 s, while a clip shorter than the fade starts fading at 0.
            float fadeOutStart = Mathf.Max(0f, clip.length - fadeOut);
            await UniTask.WaitWhile(() => source.isPlaying && source.time < fadeOutStart);

            if (source.isPlaying)
            {
                await source.DOFade(0f, fadeOut).SetEase(Ease.Linear).AsyncWaitForCompletion();
                source.Stop();
            }
        }

        // The clip is destroyed by default, so callers that reuse a clip must pass
        // destroyClipAfter false; looping clips are never destroyed here.
        if (!loop && destroyClipAfter && clip != null)
        {
            UnityEngine.Object.Destroy(clip);
        }
    }

    /// <summary>
    /// Play a one-shot sound effect with a gentle fade-in using PlayOneShot.
    /// Does not cut off currently playing SoundEffects - allows layering.
    /// </summary>
    public void PlayOneShotFaded(AudioClip clip, float volume = 1.0f, float fadeIn = SFX_FADE_DURATION)
    {
        if (clip == null)
        {
            return;
        }

        AudioSource source = soundEffectSource;
        float normalizedVolume = AudioUtils.GetNormalizedVolume(clip, volume);

        // Don't cut off currently playing effect
        source.DOKill();
        // The one-shot is scaled by the source volume as well, so it effectively fades in from 0
        // while layering over sounds already playing.
        source.volume = 0f;
        source.PlayOneShot(clip, normalizedVolume);
        source.DOFade(1f, fadeIn).SetEase(Ease.Linear);
    }
}
