using System;
using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utils.Audio;
using FileUtils = PelnoRo.FileUtils;

namespace AILib
{
    public class PlayerVoiceCapture : SingletonNoMono<PlayerVoiceCapture>
    {
        public const int SampleRate = 16000;
        public const int BytesPerSample = 2;

        /// <summary>
        /// Minimum duration of buffered voice before it's considered usable
        /// for a prefilled user turn. Shorter clips produce hallucinated
        /// transcripts in the AI's internal STT.
        /// </summary>
        private const int MinUsableSeconds = 3;

        /// <summary>Hard cap on ring buffer length to avoid unbounded memory.</summary>
        private const int MaxCapturedSeconds = 40;

        /// <summary>
        /// 16000 samples/s × 2 bytes × 1 channel = 32000 bytes per second.
        /// </summary>
        private int BytesPerSecond => SampleRate * BytesPerSample * 1; // mono
        /// <summary>
        /// 40 × 32000 = 1,280,000 bytes, about 40 seconds of audio.
        /// </summary>
        private int MaxBytes => MaxCapturedSeconds * BytesPerSecond;

        public static readonly DreamEvent PlayerVoiceCaptureChangedEvent = new DreamEvent();

        private readonly object bufferLock = new object();
        private readonly Queue<byte> ringBuffer = new Queue<byte>();

        /// <summary>
        /// True when the ring buffer holds at least <see cref="MinUsableSeconds"/>
        /// of 16-bit mono PCM (16kHz). Callers can check this before unlocking
        /// features that rely on stitching the player's voice into a prefilled
        /// real-time session.
        /// </summary>
        public bool HasBufferedVoice => BufferedDurationSec >= MinUsableSeconds;

        public float BufferedDurationSec
        {
            get
            {
                lock (bufferLock)
                {
                    // Byte count divided by 32000; for example, 96000 bytes gives 3.0 s, which
                    // just meets MinUsableSeconds.
                    return (float)ringBuffer.Count / BytesPerSecond;
                }
            }
        }

        /// <summary>Append a 16-bit PCM chunk to the ring buffer.</summary>
        public void AppendPcm(byte[] pcm, int offset, int count)
        {
            if (pcm == null || count <= 0) return;
            lock (bufferLock)
            {
                // The oldest bytes are dropped first. MaxBytes is even, so the buffer stays
                // aligned to samples as long as chunks have an even length.
                for (int i = 0; i < count; i++) ringBuffer.Enqueue(pcm[offset + i]);
                while (ringBuffer.Count > MaxBytes) ringBuffer.Dequeue();
            }
            // Raised outside the lock, so handlers may read BufferedDurationSec without waiting on
            // this thread.
            PlayerVoiceCaptureChangedEvent.Invoke();
        }

        /// <summary>Discard buffered voice (e.g. after the AI's utterance finishes).</summary>
        public void Clear()
        {
            lock (bufferLock) ringBuffer.Clear();
            PlayerVoiceCaptureChangedEvent.Invoke();
        }

        /// <summary>
        /// Flush the buffered player voice to a WAV file under PathLocations.AudioCacheRoot
        /// and return the absolute file path. Returns null if there's nothing to flush.
        /// </summary>
        public async UniTask<string> MaterializeToFile(string characterName)
        {
            // Ticks in the file name keep repeated captures for the same character from
            // overwriting each other.
            return await WriteWavTo(
                PathLocations.AudioCacheRoot,
                $"player_voice_{FileUtils.FileFriendlyName(characterName)}_{DateTime.Now.Ticks}.wav"
            );
        }

        /// <summary>Dump current buffer to a timestamped WAV under PathLocations.DebugVoiceRoot.</summary>
        public async UniTask<string> DumpToDebugFile()
        {
            return await WriteWavTo(
                PathLocations.DebugVoiceRoot,
                $"player_voice_debug_{DateTime.Now:yyyyMMdd_HHmmss}.wav"
            );
        }

        private async UniTask<string> WriteWavTo(string directory, string filename)
        {
            var clip = BuildAudioClip();
            if (clip == null) return null;

            try
            {
                string path = Path.Combine(directory, filename);
                await FileUtils.WriteAllBytesAsync(path, WavUtility.FromAudioClip(clip));
                return path;
            }
            finally
            {
                // The clip is destroyed even when the write throws, so native audio memory is not
                // left behind.
                UnityEngine.Object.Destroy(clip);
            }
        }

        public AudioClip BuildAudioClip()
        {
            byte[] snapshot;
            // Copied under the lock so decoding and filtering run without blocking AppendPcm.
            lock (bufferLock) snapshot = ringBuffer.ToArray();
            if (snapshot.Length == 0) return null;

            // Integer division drops a trailing odd byte, if there is one.
            var samples = new float[snapshot.Length / BytesPerSample];
            for (int i = 0; i < samples.Length; i++)
            {
                // Little-endian signed 16-bit. Bytes 0x00,0x80 give −32768, which becomes −1.0;
                // the range is [−1, 1).
                short s = (short)(snapshot[i * BytesPerSample] | (snapshot[i * BytesPerSample + 1] << 8));
                samples[i] = s / 32768f;
            }

            // Whisper hallucinates YouTube-style outros (thumbs up, subscribe jingles,
            // etc.) when fed long stretches of silence/room hum. Collapse any interior
            // quiet run longer than ~500ms down to a single 200ms gap so the clip we
            // hand Whisper is short, dense, and free of the silent runway it tends to
            // hallucinate over. Thresholds are conservative: STT still sees natural
            // pauses, just not minute-long dead air.
            samples = AudioClipUtils.CompressInternalSilence(
                samples,
                SampleRate,
                silenceThreshold: 0.02f,
                maxSilenceMs: 500,
                keepSilenceMs: 200
            );
            // Returning null here makes WriteWavTo return null instead of writing an empty file.
            if (samples.Length == 0) return null; // was all silence — nothing worth uploading

            // Stretch the clip's dynamic range so the brightest syllables sit near
            // the ceiling and the quietest voiced frames are lifted. A fixed makeup gain
            // clipped loud onsets and left soft tails below Whisper's
            // noise floor, producing hallucinated transcripts. Per-clip peak/floor
            // tracking lets big swings squash while whispers lift, so STT sees a
            // relatively constant input level regardless of how hard the player was
            // projecting.
            AudioClipUtils.NormalizeVoiceLoudness(
                samples,
                SampleRate,
                targetRms: 0.15f,
                limiterKnee: 0.85f,
                peakCeiling: 0.95f,
                silenceThreshold: 0.02f,
                maxGain: 8f,
                frameMs: 20
            );

            // Mono, at the same 16 kHz rate as the buffer, with no streaming, so SetData can fill
            // the whole clip at once.
            var clip = AudioClip.Create("player_voice_capture", samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
