// Stand-in for UnityEngine.Video: a video player that keeps its settings and a play clock. It decodes nothing: a
// prepared player reports a 2-frame, 1280x720, 1 s stream, and its events fire from the player loop.
using System;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoAspectRatio { NoScaling = 0, FitVertically = 1, FitHorizontally = 2, FitInside = 3, FitOutside = 4, Stretch = 5 }
    public enum VideoTimeReference { Freerun = 0, InternalTime = 1, ExternalTime = 2 }
    public enum VideoTimeUpdateMode { DSPTime = 0, GameTime = 1, UnscaledGameTime = 2 }

    public partial class VideoClip : Object
    {
        public string originalPath { get; set; } = "";
        public double length { get; set; } = 1.0;
        public ulong frameCount { get; set; } = 2;
        public double frameRate { get; set; } = 2.0;
        public uint width { get; set; } = 1280;
        public uint height { get; set; } = 720;
    }

    public sealed partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public delegate void TimeEventHandler(VideoPlayer source, double seconds);

        private string m_Url = "";
        private VideoClip m_Clip;
        private bool m_Polling;

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event EventHandler seekCompleted;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;
        public event TimeEventHandler clockResyncOccurred;

        public VideoSource source { get; set; }
        public string url { get => m_Url; set { m_Url = value ?? ""; source = VideoSource.Url; isPrepared = false; } }
        public VideoClip clip { get => m_Clip; set { m_Clip = value; source = VideoSource.VideoClip; isPrepared = false; } }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public RenderTexture targetTexture { get; set; }
        public Camera targetCamera { get; set; }
        public Renderer targetMaterialRenderer { get; set; }
        public string targetMaterialProperty { get; set; } = "_MainTex";
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public VideoTimeReference timeReference { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool canSetSkipOnDrop => true;
        public VideoTimeUpdateMode timeUpdateMode { get; set; } = VideoTimeUpdateMode.GameTime;
        public bool sendFrameReadyEvents { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public bool canSetTime => true;
        public double time { get; set; }
        public double clockTime => time;
        public long frame { get => (long)(time * frameRate); set => time = value / Math.Max(1e-6, frameRate); }
        public ulong frameCount => m_Clip?.frameCount ?? 2;
        public float frameRate => (float)(m_Clip?.frameRate ?? 2.0);
        public double length => m_Clip?.length ?? 1.0;
        public uint width => m_Clip?.width ?? 1280;
        public uint height => m_Clip?.height ?? 720;
        public Texture texture => targetTexture;
        public ushort controlledAudioTrackCount { get; set; } = 1;
        public ushort audioTrackCount => 1;

        private bool HasSource => source == VideoSource.Url ? !string.IsNullOrEmpty(m_Url) : m_Clip != null;

        public void Prepare()
        {
            if (isPrepared) return;
            if (!HasSource) { PlayerLoopRunner.Context.Post(_ => errorReceived?.Invoke(this, "No video source"), null); return; }
            if (source == VideoSource.Url && Uri.TryCreate(m_Url, UriKind.Absolute, out var u) && u.IsFile && !System.IO.File.Exists(Networking.UnityWebRequest.FileUrlPath(m_Url)))
            {
                PlayerLoopRunner.Context.Post(_ => errorReceived?.Invoke(this, "Cannot read file."), null);
                return;
            }
            PlayerLoopRunner.RunOnMainThread(() =>
            {
                isPrepared = true;
                prepareCompleted?.Invoke(this);
            });
        }

        public void Play()
        {
            if (!HasSource) return;
            if (!isPrepared) { Prepare(); }
            bool wasPaused = isPaused;
            isPlaying = true;
            isPaused = false;
            if (!wasPaused) PlayerLoopRunner.RunOnMainThread(() => started?.Invoke(this));
            if (m_Polling) return;
            m_Polling = true;
            long lastFrame = -1;
            PlayerLoopRunner.AddPoller(() =>
            {
                if (this == null || !isPlaying) { m_Polling = false; return false; }
                // Time always advances by scaled frame time, whatever timeUpdateMode or
                // timeReference say, unlike Unity, which follows those settings.
                time += Time.deltaTime * playbackSpeed;
                if (sendFrameReadyEvents && frame != lastFrame) { lastFrame = frame; frameReady?.Invoke(this, frame); }
                if (time >= length)
                {
                    loopPointReached?.Invoke(this);
                    if (isLooping) time = 0;
                    else { isPlaying = false; m_Polling = false; return false; }
                }
                return true;
            });
        }

        public void Pause() { if (isPlaying) { isPlaying = false; isPaused = true; } }
        public void Stop() { isPlaying = false; isPaused = false; time = 0; isPrepared = false; }
        public void StepForward() => time += 1.0 / Math.Max(1e-6, frameRate);
        /// <summary>
        /// Audio routing is not kept: these setters ignore their arguments and the getters give
        /// fixed values (no AudioSource, volume 1, not muted, track enabled), while Unity stores
        /// them per track.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }
        public AudioSource GetTargetAudioSource(ushort trackIndex) => null;
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }
        public float GetDirectAudioVolume(ushort trackIndex) => 1f;
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { }
        public bool GetDirectAudioMute(ushort trackIndex) => false;
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public bool IsAudioTrackEnabled(ushort trackIndex) => true;

        private void OnEnable() { if (playOnAwake && HasSource) Play(); }
        private void OnDisable() => Stop();
    }
}
