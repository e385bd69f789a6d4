// Stand-in for the WavUtility script (AudioClip ↔ WAV bytes): encodes a clip's samples as 16-bit PCM WAV.
using System;
using UnityEngine;

public static class WavUtility
{
    public static byte[] FromAudioClip(AudioClip clip)
    {
        if (clip == null) throw new ArgumentNullException(nameof(clip));
        return WavEncoding.FromClip(clip);
    }
}
