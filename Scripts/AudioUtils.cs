using System;
using UnityEngine;

public static partial class AudioUtils
{
    // Warm, engaging target for voice/foreground audio with headroom for game sounds
    // -16 LUFS is the streaming standard (Spotify, YouTube) - warm and present
    // Using 0.15 linear for more natural warmth without being too loud overall
    private const float TARGET_LOUDNESS = 0.15f;
    /// <summary>
    /// The peak target leaves headroom under full scale; it is only blended in, so it does not act
    /// as a hard cap.
    /// </summary>
    private const float TARGET_PEAK = 0.7f;
    private const float MAX_VOLUME = 1f;
    /// <summary>
    /// Normalized results are clamped to 0.05..1, so even very loud clips stay audible.
    /// </summary>
    private const float MIN_VOLUME = 0.05f;

    // Base SFX volume: an attenuated base.
    // Gives ~12.5% base output when loudnessVolume=1.
    private const float BASE_SFX_VOLUME = 0.125f;

    // Percentile threshold for peak measurement - ignores transient spikes
    // 98% means we ignore the loudest 2% of samples (typically click/explosion peaks)
    private const float TOP_PERCENTILE = 0.98f;

    // Blend weight: favor RMS over peak to prioritize sustained loudness
    private const float RMS_WEIGHT = 0.7f;

    /// <summary>
    /// Detect audio format from magic bytes. WAV/MP3/OGG come back as their real
    /// type; unrecognized bytes return Unknown so the caller
    /// passes bytes through unmodified.
    /// </summary>
    public static AudioType DetectAudioType(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 4)
        {
            return AudioType.UNKNOWN;
        }

        if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46) // "RIFF"
        {
            return AudioType.WAV;
        }

        if (bytes[0] == 0x49 && bytes[1] == 0x44 && bytes[2] == 0x33) // "ID3"
        {
            return AudioType.MPEG;
        }

        // MPEG frame sync with no ID3 tag: 0xFF followed by the top three bits of the next byte
        // all set.
        if (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0)
        {
            return AudioType.MPEG;
        }

        if (bytes[0] == 0x4F && bytes[1] == 0x67 && bytes[2] == 0x67 && bytes[3] == 0x53) // "OggS"
        {
            return AudioType.OGGVORBIS;
        }

        // Not WAV/MP3/OGG. Pass through unmodified.
        return AudioType.UNKNOWN;
    }

    /// <summary>
    /// Play a random clip from this list on a source, with light normalization.
    /// </summary>
    public static void PlayRandomOneShot(this System.Collections.Generic.List<AudioClip> clips, AudioSourceType type = AudioSourceType.SoundEffect)
    {
        if (clips == null || clips.Count == 0) return;

        // Random.Range with int arguments excludes the upper bound, so every index in the list can
        // be picked.
        AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Count)];
        if (clip == null) return;

        if (type == AudioSourceType.SoundEffect)
        {
            // Sound effects go through the faded, normalized path; other types play raw.
            AudioManager.Obj?.Sources.PlayOneShotFaded(clip);
        }
        else
        {
            AudioManager.Obj?.Sources.PlayOneShot(type, clip);
        }
    }

    /// <summary>
    /// Analyze and normalize an AudioClip to a consistent perceived loudness.
    /// Returns a volume multiplier (0-1) suitable for source.volume.
    /// </summary>
    public static float GetNormalizedVolume(AudioClip clip, float baseVolume = BASE_SFX_VOLUME)
    {
        if (clip == null)
        {
            return baseVolume;
        }

        (float realPeak, float rms, float effectivePeak) = AnalyzeLoudness(clip);

        // Quiet clips skip the division below, which would otherwise give a huge gain.
        if (rms <= 0.001f)
        {
            // Silent or near-silent clip
            return baseVolume;
        }

        // Calculate volume to hit target loudness (RMS-based = perceived loudness)
        float loudnessVolume = TARGET_LOUDNESS / rms;

        // Calculate volume to hit target peak (use top-percentile peak, not transient spikes)
        float peakVolume = TARGET_PEAK / effectivePeak;

        // RMS-weighted blend: favor loudness normalization but respect peak headroom
        float desiredVolume = Mathf.Lerp(peakVolume, loudnessVolume, RMS_WEIGHT);

        // Dynamic-range compensation based on the crest factor (peak vs RMS):
        // below 3 is dampened to 0.7, below 6 to 0.85, anything above is left as is.
        float crestFactor = realPeak / Mathf.Max(rms, 0.001f);
        // A low crest factor means dense, already-compressed audio, so it is turned down further:
        // realPeak 0.6 with rms 0.3 gives a crest of 2 and a multiplier of 0.7.
        float effectMultiplier = crestFactor < 3f ? 0.7f :
                                 crestFactor < 6f ? 0.85f :
                                 1.0f;

        // Worked example: rms 0.1 gives loudness 1.5, effectivePeak 0.7 gives peak 1.0, the lerp
        // gives 1.35, then × 0.125 × 0.85 (crest 5) ≈ 0.143.
        float finalVolume = desiredVolume * baseVolume * effectMultiplier;

        // Clamp to safe range
        return Mathf.Clamp(finalVolume, MIN_VOLUME, MAX_VOLUME);
    }

    /// <summary>
    /// Analyze a clip's loudness. Returns (realPeak, rms, effectivePeak) in 0-1 range.
    /// realPeak: absolute maximum sample value
    /// rms: root mean square (average perceived loudness)
    /// effectivePeak: the 98th percentile peak (ignores transient spikes)
    /// </summary>
    public static (float realPeak, float rms, float effectivePeak) AnalyzeLoudness(AudioClip clip)
    {
        if (clip == null)
        {
            return (0f, 0f, 0f);
        }

        // GetData fills interleaved channels, so the buffer needs samples × channels entries.
        int sampleCount = clip.samples * clip.channels;
        if (sampleCount <= 0)
        {
            return (0f, 0f, 0f);
        }

        float[] samples = new float[sampleCount];
        if (!clip.GetData(samples, 0))
        {
            return (0f, 0f, 0f);
        }

        float realPeak = 0f;
        double sumSquared = 0;

        // Histogram for percentile calculations (1000 bins)
        int[] histogram = new int[1000];

        // First pass: compute real peak, RMS, and histogram
        for (int i = 0; i < samples.Length; i++)
        {
            float absSample = Mathf.Abs(samples[i]);

            if (absSample > realPeak)
            {
                realPeak = absSample;
            }

            sumSquared += absSample * absSample;

            // Map 0-1 range to 0-999 bin index
            int bin = Mathf.Min((int)(absSample * 1000f), 999);
            // Samples at or above 1.0 all fall into the last bin.
            histogram[bin]++;
        }

        // Calculate RMS
        float rms = (float)Math.Sqrt(sumSquared / samples.Length);

        // Calculate 98th percentile peak (ignores top 2% transient spikes)
        // Walk histogram from the bottom to find the 98th percentile
        int percentileCount = (int)(samples.Length * TOP_PERCENTILE);
        int accumulated = 0;
        float effectivePeak = realPeak;

        for (int bin = 0; bin < histogram.Length; bin++)
        {
            accumulated += histogram[bin];
            if (accumulated >= percentileCount)
            {
                // Convert bin back to 0-1 amplitude (upper edge of bin)
                effectivePeak = (bin + 1) / 1000f;
                break;
            }
        }

        // Fallback to RMS if effective peak seems too low (shouldn't happen but safety)
        effectivePeak = Mathf.Max(effectivePeak, rms);

        return (realPeak, rms, effectivePeak);
    }

    /// <summary>
    /// Extract the peak amplitude from an audio clip's sample data.
    /// Returns the maximum absolute sample value (0.0 to 1.0 range).
    /// </summary>
    public static float GetClipPeak(AudioClip clip)
    {
        if (clip == null)
        {
            return 0f;
        }

        int sampleCount = clip.samples * clip.channels;
        if (sampleCount <= 0)
        {
            return 0f;
        }

        float[] samples = new float[sampleCount];
        if (!clip.GetData(samples, 0))
        {
            return 0f;
        }

        float peak = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            float absSample = Mathf.Abs(samples[i]);
            if (absSample > peak)
            {
                peak = absSample;
            }
        }

        return peak;
    }
}
