// Stand-in for AudioClip decoding and encoding: WAV (PCM 8/16/24/32-bit, float) and MP3 (NLayer) bytes become clips,
// for clips loaded from Resources/ or downloaded; WavEncoding writes clips back as 16-bit PCM WAV.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public partial class AudioClip
    {
        /// <summary>Decodes WAV or MP3 bytes; null when the data is neither.</summary>
        public static AudioClip Decode(byte[] bytes, string name, AudioType type = AudioType.UNKNOWN)
        {
            // Unity's AudioClip has no public decoding method like this. Here only RIFF/WAVE data
            // or MP3 decode, so other types that are not RIFF give null.
            if (bytes == null || bytes.Length < 4) return null;
            bool riff = bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WAVE";
            try
            {
                if (riff) return DecodeWav(bytes, name);
                if (type == AudioType.MPEG || type == AudioType.UNKNOWN) return DecodeMp3(bytes, name);
            }
            catch (Exception e) { Debug.LogWarning($"[AudioClip] cannot decode '{name}': {e.Message}"); }
            return null;
        }

        private static AudioClip DecodeWav(byte[] b, string name)
        {
            int pos = 12, fmt = 1, ch = 1, rate = 44100, bits = 16;
            byte[] data = null;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (size < 0 || body + size > b.Length) size = b.Length - body;
                if (id == "fmt ")
                {
                    fmt = BitConverter.ToInt16(b, body);
                    ch = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                    if (fmt == -2 && size >= 26) fmt = BitConverter.ToInt16(b, body + 24);
                }
                else if (id == "data") { data = new byte[size]; Array.Copy(b, body, data, 0, size); }
                pos = body + size + (size & 1);
            }
            if (data == null || ch <= 0 || rate <= 0) return null;
            int bytesPer = bits / 8;
            int total = data.Length / bytesPer;
            var f = new float[total];
            for (int i = 0; i < total; i++)
            {
                int o = i * bytesPer;
                f[i] = (fmt, bits) switch
                {
                    (3, 32) => BitConverter.ToSingle(data, o),
                    (_, 8) => (data[o] - 128) / 128f,
                    (_, 16) => BitConverter.ToInt16(data, o) / 32768f,
                    (_, 24) => ((data[o] | (data[o + 1] << 8) | ((sbyte)data[o + 2] << 16))) / 8388608f,
                    (_, 32) => BitConverter.ToInt32(data, o) / 2147483648f,
                    _ => 0f
                };
            }
            int frames = Math.Max(1, total / ch);
            var clip = Create(name, frames, ch, rate, false);
            clip.SetData(f, 0);
            return clip;
        }

        private static AudioClip DecodeMp3(byte[] bytes, string name)
        {
            using var ms = new MemoryStream(bytes);
            using var mpeg = new NLayer.MpegFile(ms);
            var list = new System.Collections.Generic.List<float>();
            var buf = new float[4096];
            int n;
            while ((n = mpeg.ReadSamples(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++) list.Add(buf[i]);
            int ch = Math.Max(1, mpeg.Channels);
            int frames = list.Count / ch;
            if (frames <= 0) return null;
            var clip = Create(name, frames, ch, mpeg.SampleRate, false);
            clip.SetData(list.ToArray(), 0);
            return clip;
        }

        private sealed class Loader : IResourceLoader
        {
            public bool CanLoad(string ext, Type t) => t.IsAssignableFrom(typeof(AudioClip)) && (ext == ".wav" || ext == ".mp3");
            public Object Load(string file, Type t) => Decode(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(file), Path.GetExtension(file).ToLowerInvariant() == ".mp3" ? AudioType.MPEG : AudioType.WAV);
        }
    }

    /// <summary>16-bit PCM WAV writing for clips and raw samples.</summary>
    public static class WavEncoding
    {
        /// <summary>
        /// Unity has no such class. The output is always 16-bit PCM, with each sample scaled by
        /// 32767, rounded and clamped.
        /// </summary>
        public static byte[] FromSamples(float[] interleaved, int channels, int frequency)
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            int dataBytes = interleaved.Length * 2;
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataBytes); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(frequency);
            w.Write(frequency * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataBytes);
            foreach (var s in interleaved) w.Write((short)Math.Clamp((int)Math.Round(s * 32767f), short.MinValue, short.MaxValue));
            w.Flush();
            return ms.ToArray();
        }

        public static byte[] FromClip(AudioClip clip)
        {
            var data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            return FromSamples(data, clip.channels, clip.frequency);
        }
    }
}
