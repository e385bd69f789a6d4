// Stand-in for UnityEngine.AudioSource / AudioListener / AudioSettings: playback state and time advance with the
// player loop (a clip stops when its length has played unless it loops); nothing is heard.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public partial class AudioSource : Behaviour
    {
        private bool m_Playing, m_Paused;
        private float m_Time;
        private int m_Generation;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public bool isVirtual => false;
        public bool isPlaying => m_Playing && !m_Paused;

        public float time
        {
            get => m_Time;
            set => m_Time = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f;
        }

        public int timeSamples
        {
            get => clip != null ? (int)(m_Time * clip.frequency) : 0;
            set => time = clip != null && clip.frequency > 0 ? (float)value / clip.frequency : 0f;
        }

        public void Play() => Play(0UL);
        /// <summary>
        /// The delay argument is ignored and playback starts at once; Unity would hold the start
        /// back by that many samples at 44.1 kHz.
        /// </summary>
        public void Play(ulong delay)
        {
            if (clip == null) return;
            m_Playing = true; m_Paused = false; m_Time = 0f;
            int gen = ++m_Generation;
            PlayerLoopRunner.AddPoller(() => Advance(gen));
        }

        /// <summary>
        /// The delay is ignored and the clip starts at once, unlike Unity, which starts it after
        /// that many seconds.
        /// </summary>
        public void PlayDelayed(float delay) => Play();
        public void PlayScheduled(double time) => Play();
        public void SetScheduledStartTime(double time) { }
        public void SetScheduledEndTime(double time) { }

        /// <summary>One-shots mix over whatever plays; they leave the source's own clip and state alone.</summary>
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        public void Stop() { m_Playing = false; m_Paused = false; m_Time = 0f; m_Generation++; }
        public void Pause() { if (m_Playing) m_Paused = true; }
        public void UnPause() => m_Paused = false;

        /// <summary>
        /// Always fills the buffer with zeros, where Unity returns the samples being played.
        /// </summary>
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);

        /// <summary>
        /// Does nothing here; Unity makes a temporary GameObject with an AudioSource at the
        /// position, plays the clip and destroys it when done.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }

        private bool Advance(int gen)
        {
            if (gen != m_Generation || !this || !m_Playing) return false;
            if (m_Paused || (AudioListener.pause && !ignoreListenerPause)) return true;
            m_Time += Time.deltaTime * Mathf.Abs(pitch);
            float len = clip != null ? clip.length : 0f;
            if (m_Time < len) return true;
            if (loop && len > 0f) { m_Time %= len; return true; }
            m_Playing = false; m_Time = 0f;
            return false;
        }

        private void Start() { if (playOnAwake && clip != null && !m_Playing) Play(); }
        private void OnDisable() => Stop();
    }

    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public static void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public static partial class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
        private static AudioConfiguration s_Config = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };
        public static int outputSampleRate => s_Config.sampleRate;
        public static double dspTime => Time.unscaledTimeAsDouble;
        public static AudioSpeakerMode speakerMode => s_Config.speakerMode;
        public static AudioConfiguration GetConfiguration() => s_Config;
        public static bool Reset(AudioConfiguration config) { s_Config = config; OnAudioConfigurationChanged?.Invoke(false); return true; }
    }
}

namespace UnityEngine.Audio
{
    using System.Collections.Generic;
    using System.Linq;

    public partial class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }

    public partial class AudioMixerSnapshot : Object
    {
        public AudioMixer audioMixer { get; internal set; }
        public void TransitionTo(float timeToReach) { }
    }

    /// <summary>Exposed parameters are kept by name; groups are made on first lookup (path "Master/Music" → "Music").</summary>
    public partial class AudioMixer : Object
    {
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, AudioMixerGroup> m_Groups = new Dictionary<string, AudioMixerGroup>(StringComparer.OrdinalIgnoreCase);
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioMixerUpdateMode updateMode { get; set; }

        /// <summary>
        /// Accepts any name and always returns true, where Unity returns false for a name that is
        /// not an exposed parameter.
        /// </summary>
        public bool SetFloat(string name, float value) { m_Floats[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_Floats.TryGetValue(name, out value);
        public bool ClearFloat(string name) => m_Floats.Remove(name);

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            // Always yields exactly one group, made on demand from the last path segment, even
            // where the mixer has no such group; Unity returns only existing matches, so possibly
            // none.
            var key = (subPath ?? "Master").Split('/').Last();
            if (!m_Groups.TryGetValue(key, out var g)) m_Groups[key] = g = new AudioMixerGroup { name = key, audioMixer = this };
            return new[] { g };
        }

        public AudioMixerSnapshot FindSnapshot(string name) => new AudioMixerSnapshot { name = name, audioMixer = this };
        public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach) { }
    }

    public enum AudioMixerUpdateMode { Normal = 0, UnscaledTime = 1 }
}
