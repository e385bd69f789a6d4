using Cysharp.Threading.Tasks;
using System;
using System.IO;

using UnityEngine;
using UnityEngine.Networking;

using DALib = PelnoRo;
using FileUtils = PelnoRo.FileUtils;

/// <summary>
/// Bridges PelnoRo.AudioData  (plain byte[] DLL type)
/// and UnityEngine.AudioClip     (Unity runtime type).
/// </summary>
public static class AudioDataExtensions
{
    /// <summary>
    /// Decodes this AudioData into a Unity AudioClip that can be played
    /// directly with AudioSource.PlayOneShot() or AudioPlayer.Play2D().
    /// 
    /// Supports WAV (decoded synchronously) and MP3/OGG (decoded via UnityWebRequest).
    /// </summary>
    public static async UniTask<AudioClip> ToAudioClipAsync(this DALib.AudioData audioData)
    {
        // Null data, null bytes and empty bytes all give a null clip, not an exception.
        if (audioData?.Bytes == null || audioData.Bytes.Length == 0)
            return null;

        byte[] bytes = audioData.Bytes;

        // Fast path - WAV can be decoded synchronously without temp files
        if (IsWav(bytes))
            return DecodeWav(bytes);

        // MP3 / OGG — async decode via UnityWebRequest
        bool isOgg = bytes.Length > 4 &&
                     bytes[0] == 0x4F && bytes[1] == 0x67 && bytes[2] == 0x67 && bytes[3] == 0x53;

        // Anything that is neither WAV nor Ogg goes to the MPEG decoder; MP3 has no signature
        // check.
        var unityAudioType = isOgg ? AudioType.OGGVORBIS : AudioType.MPEG;
        var ext = isOgg ? ".ogg" : ".mp3";
        // A Guid name gives each call its own file, so concurrent decodes never share a path.
        var tempPath = Path.Combine(PathLocations.AudioCacheRoot, $"tmp_{Guid.NewGuid()}{ext}");

        // The file is needed because UnityWebRequestMultimedia decodes MP3 and Ogg only from a
        // URI.
        try
        {
            await FileUtils.WriteAllBytesAsync(tempPath, bytes);

            // Unity file URIs always require a leading slash + three slashes on Windows: file:///C:/...
            var uri = $"file:///{tempPath.Replace("\\", "/")}";
            using var req = UnityWebRequestMultimedia.GetAudioClip(uri, unityAudioType);
            try { await req.SendWebRequest(); } catch (UnityWebRequestException) { }

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[AudioDataExtensions] Failed to decode audio: {req.error}");
                return null;
            }

            return DownloadHandlerAudioClip.GetContent(req);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Decodes this AudioData into a Unity AudioClip synchronously.
    /// Only WAV is supported here; for MP3/OGG use ToAudioClipAsync() instead.
    /// </summary>
    public static AudioClip ToAudioClip(this DALib.AudioData audioData)
    {
        // Only WAV works here; MP3 and Ogg bytes log a warning and return null.
        if (audioData?.Bytes == null || audioData.Bytes.Length == 0)
            return null;

        if (IsWav(audioData.Bytes))
            return DecodeWav(audioData.Bytes);

        Debug.LogWarning("[AudioDataExtensions] Non-WAV audio bytes received — use ToAudioClipAsync() for MP3/OGG formats. Returning null from sync path.");
        return null;
    }

    /// <summary>
    /// Encodes a Unity AudioClip back into a PelnoRo.AudioData struct.
    /// Useful for caching, serialising, or passing between systems.
    /// </summary>
    public static DALib.AudioData ToAudioData(this AudioClip clip)
    {
        // Duration is the clip length in seconds; the bytes are whatever WavUtility produces.
        if (clip == null) return null;

        return new DALib.AudioData
        {
            Bytes = WavUtility.FromAudioClip(clip),
            Duration = clip.length
        };
    }

    // Bridge the DLL's TTS timestamp result into Unity's native type.
    // Useful when you want the lip-sync timing data to drive your avatar's mouth movements.
    public static async UniTask<SynthesisWithTimestampsResult> ToUnitySynthesisResultAsync(this DALib.SynthesisWithTimestampsResult dll)
    {
        // Only the clip is decoded; the character and timing arrays are assigned as they are.
        if (dll == null) return null;
        return new SynthesisWithTimestampsResult
        {
            Clip = await dll.Clip.ToAudioClipAsync(),
            Characters = dll.Characters,
            CharacterStartTimesSeconds = dll.CharacterStartTimesSeconds,
            CharacterEndTimesSeconds = dll.CharacterEndTimesSeconds,
        };
    }

    // ── WAV decoding (pure byte math — no Unity API needed) ───────────────────

    /// <summary>
    /// Returns true if the bytes start with the RIFF/WAVE header signature.
    /// </summary>
    private static bool IsWav(byte[] bytes) =>
        bytes.Length > 44 &&
        bytes[0] == (byte)'R' && bytes[1] == (byte)'I' &&
        bytes[2] == (byte)'F' && bytes[3] == (byte)'F';

    /// <summary>
    /// Decodes a standard PCM WAV byte array into a mono UnityEngine.AudioClip.
    /// Handles the most common ElevenLabs output format:
    ///   RIFF / WAVE / PCM / 16-bit / 22 050 – 44 100 Hz / mono
    /// </summary>
    private static AudioClip DecodeWav(byte[] bytes)
    {
        // Fixed offsets from the canonical 44-byte header. BitConverter reads in host byte order,
        // while WAV is little-endian.
        int channels = BitConverter.ToInt16(bytes, 22);
        int sampleRate = BitConverter.ToInt32(bytes, 24);
        int bitsPerSample = BitConverter.ToInt16(bytes, 34);

        // ── Find the "data" chunk offset ──────────────────────────────────────
        int dataOffset = 44; // default for canonical PCM WAV
        // The scan starts after the canonical fmt chunk. +8 skips the four-letter chunk id and its
        // 4-byte size. If no match is found, 44 stays.
        for (int i = 36; i < bytes.Length - 4; i++)
        {
            if (bytes[i] == (byte)'d' && bytes[i + 1] == (byte)'a' &&
                bytes[i + 2] == (byte)'t' && bytes[i + 3] == (byte)'a')
            {
                dataOffset = i + 8;
                break;
            }
        }

        // ── Convert PCM samples to normalised [-1, 1] float ──────────────────
        int bytesPerSample = bitsPerSample / 8;
        // Everything from dataOffset to the end of the array counts as sample data; the chunk size
        // field is not read.
        int dataBytes = bytes.Length - dataOffset;
        // Example: 88,200 bytes of 16-bit stereo give 44,100 samples and 22,050 per channel, which
        // is 0.5 s at 44,100 Hz.
        int sampleCount = dataBytes / bytesPerSample;
        int samplesPerChannel = sampleCount / channels;

        var samples = new float[sampleCount];

        for (int i = 0; i < sampleCount; i++)
        {
            int offset = dataOffset + i * bytesPerSample;
            // Drops a trailing partial sample. Widths other than 8 or 16 bits leave zeros, which
            // is silence.
            if (offset + bytesPerSample > bytes.Length) break;

            if (bitsPerSample == 16)
            {
                // 16-bit signed → divide by 32768 to normalise
                samples[i] = BitConverter.ToInt16(bytes, offset) / 32768f;
            }
            else if (bitsPerSample == 8)
            {
                // 8-bit unsigned PCM (less common) → centre at 128
                samples[i] = (bytes[offset] - 128) / 128f;
            }
        }

        // lengthSamples counts frames per channel, while SetData takes all channels interleaved.
        // stream false keeps the whole clip in memory.
        var clip = AudioClip.Create(
            name: "tts_clip",
            lengthSamples: samplesPerChannel,
            channels: channels,
            frequency: sampleRate,
            stream: false
        );

        clip.SetData(samples, 0);
        return clip;
    }
}
