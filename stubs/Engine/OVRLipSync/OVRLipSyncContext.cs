// Stand-in for OVRLipSync's context component: takes audio sample blocks and reports a viseme frame whose loudness
// drives the open-mouth weights (laughter and detailed visemes are not analysed).
using System;
using UnityEngine;

public partial class OVRLipSync
{
    public enum Viseme { sil, PP, FF, TH, DD, kk, CH, SS, nn, RR, aa, E, ih, oh, ou }
    public static readonly int VisemeCount = Enum.GetNames(typeof(Viseme)).Length;

    public class Frame
    {
        public int frameNumber;
        public int frameDelay;
        public float[] Visemes = new float[VisemeCount];
        public float laughterScore;
        public void Reset() { Array.Clear(Visemes, 0, Visemes.Length); laughterScore = 0; }
    }
}

public partial class OVRLipSyncContextBase : MonoBehaviour
{
    public AudioSource audioSource;
    [Range(1, 100)] public int smoothAmount = 70;
    protected readonly OVRLipSync.Frame frame = new OVRLipSync.Frame();
    public int Smoothing { get => smoothAmount; set => smoothAmount = Mathf.Clamp(value, 1, 100); }
    public OVRLipSync.Frame GetCurrentPhonemeFrame() => frame;
    public void ResetContext() => frame.Reset();
}

public partial class OVRLipSyncContext : OVRLipSyncContextBase
{
    public float gain = 1f;
    public bool audioLoopback;
    public bool enableKeyboardInput;
    public bool enableTouchInput;

    /// <summary>Analyses one block of samples: silence when quiet, otherwise an open "aa" weighted by loudness.</summary>
    public void ProcessAudioSamples(float[] data, int channels)
    {
        if (data == null || data.Length == 0) return;
        double sum = 0;
        foreach (var s in data) sum += s * s;
        float rms = (float)Math.Sqrt(sum / data.Length) * gain;
        float open = Mathf.Clamp01(rms * 4f);
        float k = 1f - smoothAmount / 100f;
        var v = frame.Visemes;
        v[(int)OVRLipSync.Viseme.aa] = Mathf.Lerp(v[(int)OVRLipSync.Viseme.aa], open, Mathf.Max(k, 0.01f));
        v[(int)OVRLipSync.Viseme.sil] = 1f - v[(int)OVRLipSync.Viseme.aa];
        frame.frameNumber++;
    }

    public void ProcessAudioSamplesRaw(float[] data, int channels) => ProcessAudioSamples(data, channels);
}
