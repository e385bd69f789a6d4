using System;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Utils.Audio
{
    public static class AudioClipUtils
    {
        /// <summary>
        /// Loads an audio file from disk into an AudioClip.
        /// Uses UnityWebRequestMultimedia.GetAudioClip.
        /// Supports WAV, MP3, and OGG files.
        /// </summary>
        public static async UniTask<AudioClip> LoadFromFile(string path)
        {
            // Uri turns an absolute local path into a file URI that UnityWebRequest can fetch; a
            // relative path throws here.
            string uri = new Uri(path).AbsoluteUri;
            string ext = Path.GetExtension(path);
            // The extension alone picks the decoder, case-insensitively; file contents are not
            // inspected.
            AudioType audioType = ext.ToLowerInvariant() switch
            {
                ".wav" => AudioType.WAV,
                ".mp3" => AudioType.MPEG,
                ".ogg" => AudioType.OGGVORBIS,
                _ => AudioType.UNKNOWN,
            };

            if (audioType == AudioType.UNKNOWN)
            {
                Debug.LogError($"[AudioClipUtils] Unsupported file type: {ext}");
                return null;
            }

            using var request = UnityWebRequestMultimedia.GetAudioClip(uri, audioType);
            try
            {
                await request.SendWebRequest();
            }
            catch (UnityWebRequestException)
            {
                // Failure is reported through request.result below.
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[AudioClipUtils] Failed to load audio from {path}: {request.responseCode} {request.error}");
                return null;
            }

            var clip = DownloadHandlerAudioClip.GetContent(request);
            // The clip is named after the file, e.g. "line01.wav", for identification.
            if (clip != null)
                clip.name = Path.GetFileName(path);
            return clip;
        }

        /// <summary>
        /// Compresses silence within float PCM audio data.
        /// Silent runs (frames whose RMS energy is below <paramref name="silenceThreshold"/>)
        /// longer than <paramref name="maxSilenceMs"/> are shortened down to <paramref name="keepSilenceMs"/>;
        /// all non-silent audio is left untouched.
        /// </summary>
        /// <param name="samples">Interleaved float PCM (-1..1), as returned by AudioClip.GetData.</param>
        /// <param name="sampleRate">Sample rate of the PCM data (per channel).</param>
        /// <param name="silenceThreshold">Per-frame RMS amplitude below which a frame counts as silence (0..1 scale).</param>
        /// <param name="frameMs">Analysis frame size in milliseconds.</param>
        /// <param name="maxSilenceMs">Silent runs longer than this are eligible for compression.</param>
        /// <param name="keepSilenceMs">How much silence to keep at the start of a compressed run.</param>
        /// <returns>New array of samples with long silences compressed. Returns <paramref name="samples"/> unchanged (same reference) when there is nothing to compress.</returns>
        public static float[] CompressInternalSilence(float[] samples, int sampleRate,
            float silenceThreshold = 0.02f, int frameMs = 20, int maxSilenceMs = 500, int keepSilenceMs = 200)
        {
            if (samples == null || samples.Length == 0 || sampleRate <= 0)
                return samples;

            // At 48000 Hz and 20 ms this gives 960 samples per frame. Frames are counted in
            // interleaved samples, so with stereo a frame covers half the time.
            int frameSamples = Mathf.Max(1, sampleRate * frameMs / 1000);
            // Integer division: 200 ms at 20 ms frames keeps 10 frames; a remainder shorter than
            // one frame is dropped.
            int keepSilenceFrames = Mathf.Max(0, keepSilenceMs / frameMs);
            // Forces the compression limit above the kept length, so a compressed run always ends
            // shorter than it began; 500/20 gives 25 frames.
            int maxSilenceFrames = Mathf.Max(keepSilenceFrames + 1, maxSilenceMs / frameMs);
            float silenceThresholdSq = silenceThreshold * silenceThreshold;

            // Output can only shrink, so a buffer of the input length never overflows.
            var output = new float[samples.Length];
            int outIdx = 0;

            // Silent run currently in progress; flushed when a non-silent frame arrives or at the end.
            int silenceStart = -1;
            int silenceFrames = 0;

            for (int frameStart = 0; frameStart < samples.Length; frameStart += frameSamples)
            {
                int frameEnd = Mathf.Min(frameStart + frameSamples, samples.Length);
                int frameLen = frameEnd - frameStart;

                // Mean energy of this frame (channels are interleaved, so a frame spans all channels).
                double sumSq = 0.0;
                for (int i = frameStart; i < frameEnd; i++)
                    sumSq += samples[i] * samples[i];
                // Comparing mean square with the squared threshold avoids a square root per frame.
                bool isSilence = (sumSq / frameLen) < silenceThresholdSq;

                if (isSilence)
                {
                    // Only the first silent frame of a run records the start; frames after it just
                    // extend the count.
                    if (silenceFrames == 0)
                        silenceStart = frameStart;
                    silenceFrames++;
                }
                else
                {
                    // Flush the preceding silent run before emitting this frame.
                    outIdx += FlushSilenceRun(samples, output, outIdx,
                        silenceStart, silenceFrames, frameSamples, keepSilenceFrames, maxSilenceFrames);
                    silenceStart = -1;
                    silenceFrames = 0;

                    Array.Copy(samples, frameStart, output, outIdx, frameLen);
                    outIdx += frameLen;
                }
            }

            // Trailing silent run.
            outIdx += FlushSilenceRun(samples, output, outIdx,
                silenceStart, silenceFrames, frameSamples, keepSilenceFrames, maxSilenceFrames);

            // Equal length means no run was shortened, and callers get the same array back, not a
            // copy.
            if (outIdx == samples.Length)
                return samples; // Nothing was compressed — avoid an extra full-buffer allocation/copy.

            var trimmed = new float[outIdx];
            Array.Copy(output, trimmed, outIdx);
            return trimmed;
        }

        /// <summary>
        /// Copies a bounded amount of a just-ended silent run into <paramref name="output"/> at
        /// <paramref name="outIdx"/>. A run of at most <paramref name="maxSilenceFrames"/> is copied
        /// wholesale; a longer run is cut down to <paramref name="keepSilenceFrames"/>.
        /// The copy is clamped to the remaining source samples.
        /// </summary>
        /// <returns>Number of samples written (0 if there is no run to flush).</returns>
        private static int FlushSilenceRun(float[] samples, float[] output, int outIdx,
            int runStart, int runFrames, int frameSamples, int keepSilenceFrames, int maxSilenceFrames)
        {
            if (runFrames <= 0) return 0;

            // Example with 25/10 frame limits: a 20-frame run is kept whole, a 40-frame run keeps
            // its first 10 frames.
            int keepCount = (runFrames <= maxSilenceFrames ? runFrames : keepSilenceFrames) * frameSamples;
            // The last frame may be partial, so whole-frame counts can reach past the end of the
            // source; this clamp stops the copy there.
            int copyCount = Mathf.Min(keepCount, samples.Length - runStart);
            if (copyCount <= 0) return 0;

            Array.Copy(samples, runStart, output, outIdx, copyCount);
            return copyCount;
        }

        /// <summary>
        /// Trims leading and trailing silence from an AudioClip based on amplitude threshold.
        /// </summary>
        public static AudioClip TrimSilence(AudioClip clip, float threshold = 0.001f)
        {
            if (clip == null) return null;

            // Interleaved buffer: clip.samples is per channel, so it is multiplied by the channel
            // count.
            float[] data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);

            int start = data.Length;
            int end = -1;

            for (int i = 0; i < data.Length; i++)
            {
                // Any single sample above the threshold marks the edge, so an isolated click
                // counts as sound.
                if (Mathf.Abs(data[i]) > threshold) { start = i; break; }
            }
            for (int i = data.Length - 1; i >= 0; i--)
            {
                if (Mathf.Abs(data[i]) > threshold) { end = i; break; }
            }

            // Null when no sample, or only one, exceeds the threshold, including an all-silent
            // clip.
            if (end <= start) return null;

            // Start and end are widened to whole interleaved frames so channels stay aligned in
            // multichannel audio.
            start -= start % clip.channels;
            end = end - end % clip.channels + clip.channels - 1;
            int trimmedSize = end - start + 1;
            var trimmed = new float[trimmedSize];
            Array.Copy(data, start, trimmed, 0, trimmedSize);

            var newClip = AudioClip.Create(
                clip.name,
                trimmedSize / clip.channels,
                clip.channels,
                clip.frequency,
                false
            );
            newClip.SetData(trimmed, 0);
            return newClip;
        }

        /// <summary>
        /// Trims an AudioClip to a specific sample position.
        /// Unlike TrimSilence, this uses a caller-provided end sample position
        /// and trims everything after it.
        /// The returned clip is exactly (positionSamples) samples long.
        /// </summary>
        public static AudioClip TrimToPosition(AudioClip clip, int positionSamples)
        {
            // A zero or negative position gives null instead of an empty clip.
            if (clip == null || positionSamples <= 0) return null;

            int channels = clip.channels;
            int frequency = clip.frequency;

            // Positions past the end are clamped, so the result is never longer than the source.
            if (positionSamples > clip.samples)
                positionSamples = clip.samples;

            // positionSamples counts per-channel samples; the buffer holds every channel.
            float[] data = new float[positionSamples * channels];
            clip.GetData(data, 0);

            var newClip = AudioClip.Create(
                clip.name,
                positionSamples,
                channels,
                frequency,
                false
            );
            newClip.SetData(data, 0);
            return newClip;
        }

        /// <summary>
        /// Boosts the loudness of float PCM data in place, then soft-limits every sample so peaks
        /// stay under <paramref name="peakCeiling"/>.
        /// <para>
        /// The measured level is the RMS energy over voiced frames only — frames whose mean energy
        /// is at or above <paramref name="silenceThreshold"/>. The gain drives that level toward
        /// <paramref name="targetRms"/>, capped at <paramref name="maxGain"/>. Gains of 1.05 or
        /// less leave the data untouched.
        /// </para>
        /// <para>
        /// Each boosted sample passes through a <c>tanh</c> saturation that leaves everything at or
        /// below <paramref name="limiterKnee"/> untouched and rolls the excess off toward
        /// <paramref name="peakCeiling"/> instead of hard-clipping.
        /// </para>
        /// </summary>
        /// <param name="samples">Interleaved float PCM (-1..1), as returned by AudioClip.GetData.</param>
        /// <param name="sampleRate">Sample rate of the PCM data (per channel).</param>
        /// <param name="targetRms">Desired voiced RMS level (0..1 scale).</param>
        /// <param name="limiterKnee">Amplitude below which the signal is left untouched by the
        /// limiter (the linear region).</param>
        /// <param name="peakCeiling">Maximum peak amplitude after soft-limiting (tanh asymptote).
        /// Must be &gt; <paramref name="limiterKnee"/>.</param>
        /// <param name="silenceThreshold">Per-frame RMS amplitude below (exclusive) which a frame
        /// counts as silence rather than voiced content.</param>
        /// <param name="maxGain">Maximum gain multiplier permitted.</param>
        /// <param name="frameMs">Analysis frame size in milliseconds.</param>
        /// <returns>True if gain was applied.</returns>
        public static bool NormalizeVoiceLoudness(float[] samples, int sampleRate,
            float targetRms = 0.15f, float limiterKnee = 0.85f, float peakCeiling = 0.95f,
            float silenceThreshold = 0.02f, float maxGain = 8f, int frameMs = 20)
        {
            if (samples == null || samples.Length == 0 || sampleRate <= 0)
                return false;

            int frameSamples = Mathf.Max(1, sampleRate * frameMs / 1000);
            float silenceThresholdSq = silenceThreshold * silenceThreshold;

            // Voiced-only RMS: pool the energy of every frame at or above the amplitude gate.
            double voicedSumSq = 0.0;
            long voicedSamples = 0;
            for (int frameStart = 0; frameStart < samples.Length; frameStart += frameSamples)
            {
                int frameEnd = Mathf.Min(frameStart + frameSamples, samples.Length);
                int frameLen = frameEnd - frameStart;

                double frameSumSq = 0.0;
                for (int i = frameStart; i < frameEnd; i++)
                    frameSumSq += samples[i] * samples[i];

                // The gate is inclusive (>=), whereas CompressInternalSilence counts a frame as
                // silent with a strict <, so the two agree on the boundary.
                if ((frameSumSq / frameLen) >= silenceThresholdSq)
                {
                    voicedSumSq += frameSumSq;
                    voicedSamples += frameLen;
                }
            }

            // No genuinely voiced content -> nothing to measure or normalize.
            if (voicedSamples == 0)
                return false;

            // Measured over voiced frames only, so long pauses do not lower the level and inflate
            // the gain.
            float measuredRms = (float)Math.Sqrt(voicedSumSq / voicedSamples);

            // Drive voiced RMS to targetRms, capped at maxGain to avoid boosting near-silent
            // audio into distortion. The limiter below then catches any resulting peaks that
            // would otherwise hard-clip.
            float gain = Mathf.Min(targetRms / measuredRms, maxGain);

            // Only boost; skip when the gain is negligible or would attenuate.
            if (gain <= 1.05f)
                return false;
            // Each sample is scaled, then soft-limited, in place on the caller's array.
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = SoftLimit(samples[i] * gain, limiterKnee, peakCeiling);
            }

            return true;
        }

        /// <summary>
        /// Saturation: passthrough at or below <paramref name="knee"/>, then a
        /// <c>tanh</c> roll-off that is asymptotically bounded above by <paramref name="ceiling"/>.
        /// <paramref name="v"/> and the return are linear amplitude (-1..1 scale).
        /// </summary>
        private static float SoftLimit(float v, float knee, float ceiling)
        {
            float mag = Mathf.Abs(v);
            if (mag <= knee)
                return v;

            // With defaults 0.85 and 0.95: an input of 1.2 becomes 0.85 + 0.1 * tanh(3.5), about
            // 0.95. ceiling must exceed knee, or the division breaks.
            float range = ceiling - knee;
            float limitedMag = knee + range * (float)Math.Tanh((mag - knee) / range);
            // Sign is kept, so negative peaks are limited symmetrically.
            return v < 0f ? -limitedMag : limitedMag;
        }

        /// <summary>
        /// Convenience wrapper around <see cref="NormalizeVoiceLoudness"/> for an <see cref="AudioClip"/>.
        /// Reads interleaved PCM, normalizes voiced-segment RMS toward the target, writes back
        /// in place.
        /// </summary>
        /// <returns>True if the clip was modified.</returns>
        public static bool NormalizeClip(AudioClip clip)
        {
            if (clip == null)
                return false;

            int dataLen = clip.samples * clip.channels;
            if (dataLen <= 0)
                return false;

            var data = new float[dataLen];
            // GetData fails on clips whose data cannot be read, such as streamed ones; they are
            // left alone.
            if (!clip.GetData(data, 0))
                return false;

            if (!NormalizeVoiceLoudness(data, clip.frequency))
                return false;

            // Data is written back only when gain was actually applied.
            clip.SetData(data, 0);
            return true;
        }
    }
}
