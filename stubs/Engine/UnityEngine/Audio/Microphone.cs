// Stand-in for UnityEngine.Microphone: one input device that records silence into a clip; the write position
// advances with real time, wrapping when the clip loops. What the player says reaches the game through the
// speech recognizer stand-in (`mic <text>`), not through these samples.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static partial class Microphone
    {
        public const string DeviceName = "Host Microphone";

        sealed class Recording
        {
            public AudioClip Clip;
            public bool Loop;
            public Stopwatch Clock;
        }

        static readonly Dictionary<string, Recording> s_Recordings = new Dictionary<string, Recording>();

        public static string[] devices => new[] { DeviceName };

        static string Resolve(string deviceName) => string.IsNullOrEmpty(deviceName) ? DeviceName : deviceName;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Resolve(deviceName);
            if (device != DeviceName) { Debug.LogError($"Microphone: no device named '{deviceName}'"); return null; }
            if (lengthSec <= 0 || frequency <= 0) throw new ArgumentException("Microphone.Start needs a positive length and frequency");
            lock (s_Recordings)
            {
                var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
                s_Recordings[device] = new Recording { Clip = clip, Loop = loop, Clock = Stopwatch.StartNew() };
                return clip;
            }
        }

        public static void End(string deviceName)
        {
            lock (s_Recordings) s_Recordings.Remove(Resolve(deviceName));
        }

        public static bool IsRecording(string deviceName)
        {
            lock (s_Recordings)
            {
                if (!s_Recordings.TryGetValue(Resolve(deviceName), out var r)) return false;
                return r.Loop || Written(r) < r.Clip.samples;
            }
        }

        /// <summary>Sample frame the device writes next; a one-shot recording stops at the clip's end.</summary>
        public static int GetPosition(string deviceName)
        {
            lock (s_Recordings)
            {
                if (!s_Recordings.TryGetValue(Resolve(deviceName), out var r)) return 0;
                long written = Written(r);
                return r.Loop ? (int)(written % r.Clip.samples) : (int)Math.Min(written, r.Clip.samples);
            }
        }

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }

        static long Written(Recording r) => (long)(r.Clock.Elapsed.TotalSeconds * r.Clip.frequency);
    }
}
