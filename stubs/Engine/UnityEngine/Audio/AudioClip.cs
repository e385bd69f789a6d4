// Stand-in for UnityEngine.AudioClip: PCM sample data (interleaved floats) with its length; nothing is played.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public partial class AudioClip : Object
    {
        internal float[] m_Samples = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public bool ambisonic => false;

        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples < 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Invalid AudioClip size.");
            var clip = new AudioClip { name = name ?? "", samples = lengthSamples, channels = channels, frequency = frequency };
            clip.m_Samples = new float[(long)lengthSamples * channels];
            pcmreadercallback?.Invoke(clip.m_Samples);
            return clip;
        }

        /// <summary>Copies samples (interleaved) starting at sample frame <paramref name="offsetSamples"/>.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            long start = (long)Math.Max(0, offsetSamples) * channels;
            long n = Math.Min(data.Length, Math.Max(0, m_Samples.Length - start));
            Array.Copy(m_Samples, start, data, 0, n);
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            long start = (long)Math.Max(0, offsetSamples) * channels;
            long n = Math.Min(data.Length, Math.Max(0, m_Samples.Length - start));
            Array.Copy(data, 0, m_Samples, start, n);
            return true;
        }

        /// <summary>
        /// Loading and unloading do nothing and report success, and the samples stay in memory with
        /// loadState fixed at Loaded, unlike Unity, where unloading frees the audio data.
        /// </summary>
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
    }
}
