/*
 * Plays an intro video from StreamingAssets behind a cover, pauses it at a preview point, then
 * waits for a system-ready signal and for player input before resuming. The video then runs until
 * it ends or the player taps, which starts the reveal: a keyhole scales up, particles widen, and
 * the object hides. StartEarlyIntro runs the preview early and sets isPlayingEarly, so a later
 * SetupIntroCover skips straight to the waiting stage. Three completion sources link the stages:
 * SignalSystemReady completes one, the play button, input or StartReveal completes another, and
 * the keyhole tween completes the third. Audio comes either from the video's own track, routed to
 * an AudioSource, or from separate clips, with an optional second clip after the play button.
 */
using System.IO;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class IntroCoverController : Singleton<IntroCoverController>
{
    [SerializeField] private Transform IntroKeyhole;
    [SerializeField] private Transform IntroCover;
    /// <summary>
    /// Length in seconds of the keyhole scale tween. The reveal waits for this tween and not for
    /// the particle tween.
    /// </summary>
    [SerializeField] private float CoverDuration;
    [SerializeField] private float particleDuration;
    [SerializeField] private float particleFinalRadius;
    [SerializeField] private ParticleSystem introParticles;
    [Tooltip("Intro audio for the first segment (until the play button). If Intro Audio After Play is empty, this clip plays for the full intro. Leave all separate clips empty to use audio muxed in the VideoClip.")]
    [SerializeField] private AudioClip introAudioClip;
    [Tooltip("Optional second clip when the player continues after the play button. When set, Intro Audio Clip is only used before the button; this clip starts at t=0 when the video resumes (author it for the second half of the video).")]
    [SerializeField] private AudioClip introAudioAfterPlayClip;
    [Tooltip("Output for intro sound: assign for mixer routing (music/theme group). If unset, an AudioSource is added on the VideoPlayer object.")]
    [SerializeField] private AudioSource introVideoAudio;
    [Tooltip("Duration that video plays for before particles spawn")]
    [SerializeField] private VideoPlayer video;
    [SerializeField] private float KeyholeTargetScale = 5f;
    /// <summary>
    /// Video time in seconds at which the preview pauses to wait for input.
    /// </summary>
    [SerializeField] private float IntroPreviewDuration = 4f;
    [SerializeField] private Ease ease;
    [SerializeField] private Button playbutton;
    private UniTaskCompletionSource onEnterCalled = new UniTaskCompletionSource();
    private UniTaskCompletionSource revealComplete = new UniTaskCompletionSource();
    private UniTaskCompletionSource systemReadySource = new UniTaskCompletionSource();

    /// <summary>
    /// Set once the reveal starts or the video file is missing. From then on both entry points only
    /// hide. Only ResetCover clears it.
    /// </summary>
    private bool hasSeenIntroThisRun;
    private bool revealStarted;
    /// <summary>
    /// While true, Update ignores input. SetupIntroCover clears it when it takes over after an
    /// early start.
    /// </summary>
    private bool isPlayingEarly;
    private VideoPlayer.EventHandler loopReachedHandler;

    private bool UseSeparateIntroAudio => introAudioClip != null || introAudioAfterPlayClip != null;

    /// <summary>True when early preview uses two files and swaps audio after input.</summary>
    private bool UseSplitIntroAudio => introAudioAfterPlayClip != null;

    private AudioSource IntroSoundSource
    {
        get
        {
            // Use order: the assigned source, then one already on the video object, else a new one
            // is added. Reading this property can therefore add a component.
            if (video == null)
                return null;
            if (introVideoAudio != null)
                return introVideoAudio;
            var source = video.GetComponent<AudioSource>();
            return source != null ? source : video.gameObject.AddComponent<AudioSource>();
        }
    }

    private void EnsureAudioSourceOnVideoPlayerObjectIfNeeded()
    {
        if (video == null)
            return;
        if (introVideoAudio != null)
            return;
        if (video.gameObject.GetComponent<AudioSource>() == null)
            video.gameObject.AddComponent<AudioSource>();
    }

    /// <summary>Forces 2D, full-volume, high-priority playback on the intro sound source.</summary>
    private static void ApplyIntroSoundSourcePlaybackSettings(AudioSource src)
    {
        if (src == null)
            return;
        src.spatialBlend = 0f;
        src.dopplerLevel = 0f;
        src.spread = 0f;
        src.volume = 1f;
        src.priority = 16;
    }

    [ContextMenu("ResetCover")]
    public void ResetCover()
    {
        hasSeenIntroThisRun = false;
        SetupIntroCover().Forget();
    }

    public async UniTask SetupIntroCover()
    {
        // On a repeat run the cover is hidden and the fader cleared without playing anything.
        if (hasSeenIntroThisRun)
        {
            Hide();
            Singleton<FullscreenFader>.Obj?.SetTransparent();
            return;
        }

        if (!isPlayingEarly)
        {
            ResetTasks();
            ConfigurePlayButton();
            PrepareIntroVisualState();

            gameObject.SetActive(true);
            // Waits one frame after activating the object before the video is prepared.
            await UniTask.Yield();
            await StartIntroPreview();
            // StartIntroPreview sets this flag when the video file is missing. Returning here
            // avoids waiting forever for a frame.
            if (hasSeenIntroThisRun)
            {
                Singleton<FullscreenFader>.Obj?.SetTransparent();
                return;
            }
            // The fader is cleared only once the video is playing and has advanced past frame 0.
            await UniTask.WaitUntil(
                () => video.isPlaying && video.frame > 0,
                PlayerLoopTiming.Update
            );
            Singleton<FullscreenFader>.Obj?.SetTransparent();
            await WaitForPreviewPausePoint();
            PausePreviewVideo();
        }

        // Clearing this flag re-enables input in Update for the play-button stage.
        isPlayingEarly = false;
        await systemReadySource.Task;
        playbutton.gameObject.SetActive(true);
        await onEnterCalled.Task;
        playbutton.gameObject.SetActive(false);
        // A tap while the video was still playing may already have begun the reveal. Resuming
        // playback then would restart the video under it.
        if (revealStarted)
            return;

        PlayVideoUntilLoopPoint();
    }

    public async UniTask StartEarlyIntro()
    {
        if (hasSeenIntroThisRun)
        {
            Hide();
            return;
        }

        isPlayingEarly = true;
        ResetTasks();
        ConfigurePlayButton();
        PrepareIntroVisualState();

        gameObject.SetActive(true);
        await UniTask.Yield();
        await StartIntroPreview();
        if (hasSeenIntroThisRun)
        {
            Singleton<FullscreenFader>.Obj?.SetTransparent();
            return;
        }
        await UniTask.WaitUntil(
            () => video.isPlaying && video.frame > 0,
            PlayerLoopTiming.Update
        );
        Singleton<FullscreenFader>.Obj?.SetTransparent();
        await WaitForPreviewPausePoint();
        PausePreviewVideo();
    }

    public void SignalSystemReady()
    {
        // The result is kept across ResetTasks, so a call before StartEarlyIntro or
        // SetupIntroCover resets still counts, and repeat calls are harmless.
        systemReadySource.TrySetResult();
    }

    private void Update()
    {
        if (!gameObject.activeInHierarchy)
            return;
        if (!InputUtils.GetPointerDown() && !Input.GetKeyDown(KeyCode.Space))
            return;
        if (revealStarted)
            return;

        if (isPlayingEarly)
            return; // ignore inputs during early playback

        // A tap during playback skips straight to the reveal. While paused with the play button
        // visible, a tap acts as the button.
        if (video != null && video.isPlaying)
        {
            StartReveal();
        }
        else if (playbutton.gameObject.activeSelf)
        {
            onEnterCalled.TrySetResult();
        }
    }

    private async UniTask OnEnter()
    {
        hasSeenIntroThisRun = true;

        // ShapeModule is a handle whose setters write to the particle system, so this captured
        // copy can drive the radius from the tween.
        var shape = introParticles.shape;

        IntroKeyhole.DOScale(Vector3.one*KeyholeTargetScale, CoverDuration)
            .SetEase(ease)
            .OnComplete(() => revealComplete.TrySetResult());

        DOTween.To(
            () => shape.radius,
            value => shape.radius = value,
            particleFinalRadius,
            particleDuration
        ).SetEase(ease);

        introParticles.Play();

        await revealComplete.Task;
        Hide();
    }

    public void Hide()
    {
        isPlayingEarly = false;
        if (video != null)
        {
            EnsureAudioSourceOnVideoPlayerObjectIfNeeded();
            video.Stop();
        }
        if (UseSeparateIntroAudio)
            IntroSoundSource?.Stop();
        gameObject.SetActive(false);
        // Particles are paused, not stopped. The next PrepareIntroVisualState resets their radius.
        introParticles.Pause();
    }

    private void ResetTasks()
    {
        // Removes the previous run's end-of-video handler, so one video end cannot start two
        // reveals.
        if (video != null && loopReachedHandler != null)
            video.loopPointReached -= loopReachedHandler;
        loopReachedHandler = null;
        onEnterCalled = new UniTaskCompletionSource();
        revealComplete = new UniTaskCompletionSource();
        if (!systemReadySource.UnsafeGetStatus().IsCompleted())
            systemReadySource = new UniTaskCompletionSource();
        revealStarted = false;
    }

    private void ConfigurePlayButton()
    {
        playbutton.gameObject.SetActive(false);
        // Clears earlier listeners so repeated setups do not stack callbacks. The lambda reads the
        // field at click time and so completes the source created by ResetTasks.
        playbutton.onClick.RemoveAllListeners();
        playbutton.onClick.AddListener(() => onEnterCalled.TrySetResult());
    }

    private void PrepareIntroVisualState()
    {
        // The keyhole scale and particle radius start at zero so the reveal tweens grow from
        // nothing.
        IntroKeyhole.localScale = Vector3.zero;

        var shape = introParticles.shape;
        shape.radius = 0f;
    }

    private static readonly string IntroRelativePath =
        Path.Combine("Videos", "Intro.mp4");

    private static string IntroStreamingAssetsUrl =>
        Path.Combine(Application.streamingAssetsPath, IntroRelativePath);

    private static string cachedLocalVideoPath;

    /// <summary>
    /// Returns a file URI for the intro video under StreamingAssets, or null if the
    /// file is missing. The result is cached for subsequent calls.
    /// </summary>
    private static async UniTask<string> GetPlayableVideoPath()
    {
        // Only a found file is cached. A missing file is checked again on every call.
        if (cachedLocalVideoPath != null)
            return cachedLocalVideoPath;

        string localPath = Path.GetFullPath(Path.Combine(Application.streamingAssetsPath, IntroRelativePath));
        if (!File.Exists(localPath))
        {
            Debug.LogError($"Intro video missing at {localPath}. Expected file under StreamingAssets/Videos.");
            return null;
        }

        // VideoPlayer.url takes a URI, so the full path is turned into a file URI.
        cachedLocalVideoPath = new System.Uri(localPath).AbsoluteUri;
        return cachedLocalVideoPath;
    }

    private void OnIntroVideoError(VideoPlayer source, string message)
    {
        Debug.LogError($"Intro VideoPlayer error: {message}");
    }

    private async UniTask StartIntroPreview()
    {
        EnsureAudioSourceOnVideoPlayerObjectIfNeeded();
        video.Stop();

        if (UseSeparateIntroAudio)
        {
            var src = IntroSoundSource;
            src.Stop();
            src.playOnAwake = false;
            ApplyIntroSoundSourcePlaybackSettings(src);
            // The first clip is queued at time 0 and started only after video.Play. With only the
            // after-play clip set, the preview runs silent.
            if (introAudioClip != null)
            {
                src.clip = introAudioClip;
                src.time = 0f;
            }
            else
            {
                src.clip = null;
            }
        }

        string playable = await GetPlayableVideoPath();
        // With no video file the intro is marked seen and hidden without playing, and the callers
        // stop before waiting for a frame.
        if (playable == null)
        {
            hasSeenIntroThisRun = true;
            Hide();
            return;
        }

        // Removing before adding keeps a single error handler across repeated previews.
        video.errorReceived -= OnIntroVideoError;
        video.errorReceived += OnIntroVideoError;

        video.source = VideoSource.Url;
        video.clip = null;
        video.url = playable;
        video.time = 0;
        video.Prepare();

        float t0 = Time.realtimeSinceStartup;
        // Waits up to 30 seconds of real time. On timeout the error is logged and Play is still
        // called.
        while (!video.isPrepared && Time.realtimeSinceStartup - t0 < 30f)
            await UniTask.Yield();

        if (!video.isPrepared)
        {
            Debug.LogError(
                $"Intro VideoPlayer failed to prepare within timeout (isPrepared=false). Check StreamingAssets path and codecs.");
        }

        ConfigureIntroAudioOutput();
        video.Play();
        if (UseSeparateIntroAudio && introAudioClip != null)
            IntroSoundSource.Play();
    }

    private void ConfigureIntroAudioOutput()
    {
        if (video == null)
            return;

        if (UseSeparateIntroAudio)
        {
            // With separate clips the video's own track is turned off so the sound is not heard
            // twice.
            video.audioOutputMode = VideoAudioOutputMode.None;
            video.controlledAudioTrackCount = 0;
            return;
        }

        var src = IntroSoundSource;
        src.playOnAwake = false;
        ApplyIntroSoundSourcePlaybackSettings(src);

        video.audioOutputMode = VideoAudioOutputMode.AudioSource;
        video.controlledAudioTrackCount = 1;
        video.SetTargetAudioSource(0, src);
        video.EnableAudioTrack(0, true);
    }

    private static void AlignSeparateAudioTimeToVideo(VideoPlayer vp, AudioSource src)
    {
        if (vp == null || src == null || src.clip == null)
            return;
        // Keeps the time inside the clip. Example: a video at 12.5 s with a 10 s clip sets 9.9999.
        float t = Mathf.Clamp((float)vp.time, 0f, Mathf.Max(0f, src.clip.length - 0.0001f));
        src.time = t;
    }

    private async UniTask WaitForPreviewPausePoint()
    {
        // The video has already stopped after showing frames, for example through Hide, so there
        // is nothing to wait for.
        if (!video.isPlaying && video.frame > 0)
            return;

        if (video.time >= IntroPreviewDuration)
            return;

        // isPrepared alone does not mean the VideoPlayer has started rendering frames yet.
        // If we freeze before the first decoded frame, Play() seems to start the video and
        // the source audio, but Unity keeps rendering a clock-zero/black frame.
        await UniTask.WaitUntil(
            () => video.isPlaying && video.frame >= 0 || !video.isPlaying && video.frame > 0,
            PlayerLoopTiming.Update
        );

        // The video stopped while the wait was running.
        if (!video.isPlaying)
            return;

        double frameRate = video != null ? video.frameRate : 0d;
        if (frameRate > 0)
        {
            // Example: 4 s at 30 fps gives frame 120. Counting frames is used whenever the frame
            // rate is known.
            long previewFrame = System.Math.Max(0L, (long)System.Math.Round(IntroPreviewDuration * frameRate));
            await UniTask.WaitUntil(
                () => video.frame >= previewFrame || !video.isPlaying,
                PlayerLoopTiming.Update
            );
            return;
        }

        // Used when the frame rate is unknown: waits on video time instead. Either wait also ends
        // if playback stops.
        await UniTask.WaitUntil(
            () => video.time >= IntroPreviewDuration || !video.isPlaying,
            PlayerLoopTiming.Update
        );
    }

    private void PausePreviewVideo()
    {
        video.Pause();
        if (UseSeparateIntroAudio)
        {
            var src = IntroSoundSource;
            if (src.clip != null)
            {
                // Audio is aligned to the video time before both pause, so resuming keeps them in
                // step.
                AlignSeparateAudioTimeToVideo(video, src);
                src.Pause();
            }
        }
    }

    private void PlayVideoUntilLoopPoint()
    {
        ConfigureIntroAudioOutput();
        // When the video reaches its end, the reveal starts.
        loopReachedHandler = _ => StartReveal();
        video.loopPointReached += loopReachedHandler;
        video.Play();
        if (UseSeparateIntroAudio)
        {
            var src = IntroSoundSource;
            if (UseSplitIntroAudio)
            {
                // In split mode the second clip always starts from 0, whatever the video time.
                src.Stop();
                ApplyIntroSoundSourcePlaybackSettings(src);
                src.clip = introAudioAfterPlayClip;
                src.time = 0f;
                src.Play();
            }
            else
            {
                // With a single clip, playback continues from the point matching the video time.
                AlignSeparateAudioTimeToVideo(video, src);
                src.UnPause();
            }
        }
    }

    private void StartReveal()
    {
        // Input, the end-of-video event and other triggers can all call this, but only the first
        // call takes effect.
        if (revealStarted)
            return;
        revealStarted = true;
        // Completes the wait in SetupIntroCover, so it hides the play button and finds
        // revealStarted set.
        onEnterCalled.TrySetResult();
        if (video != null && loopReachedHandler != null)
        {
            video.loopPointReached -= loopReachedHandler;
            loopReachedHandler = null;
        }
        OnEnter().Forget();
    }
}
