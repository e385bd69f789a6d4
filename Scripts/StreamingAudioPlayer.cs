using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using PelnoRo;
using UnityEngine;

/// <summary>
/// Plays speech while it is still being synthesized. The TTS side appends PCM samples as they
/// arrive and then completes (or fails) the stream; the speech bubble attaches an AudioSource and
/// starts playback, which plays the audio in chunks as enough of it is buffered.
/// </summary>
public class StreamingAudioPlayer : ICoreStreamingAudioPlayer, IDisposable
{
    private readonly object gate = new object();
    private readonly List<float> samples = new List<float>();
    private readonly CancellationTokenSource disposed = new CancellationTokenSource();
    private int playedSamples;
    private AudioSource source;
    private float prebufferSeconds = 0.15f;
    private bool playbackStarted;

    public StreamingAudioPlayer(int sampleRate, int channels = 1)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
        SampleRate = sampleRate;
        Channels = channels;
    }

    public int SampleRate { get; }
    public int Channels { get; }

    public bool HasError { get; private set; }
    public string ErrorMessage { get; private set; }

    /// <summary>True once the synthesizer has delivered every sample.</summary>
    public bool IsStreamComplete { get; private set; }

    /// <summary>True when all audio has been played (or playback was stopped).</summary>
    public bool IsPlaybackComplete { get; private set; }

    /// <summary>Seconds of audio received so far.</summary>
    public float BufferedSeconds
    {
        get { lock (gate) return samples.Count / (float)(SampleRate * Channels); }
    }

    /// <summary>Enough audio is buffered to start (the first chunk, or the whole short stream).</summary>
    public bool IsReadyToPlay => !HasError && (IsStreamComplete || BufferedSeconds >= prebufferSeconds);

    public void AppendSamples(float[] chunk)
    {
        if (chunk == null || chunk.Length == 0 || IsStreamComplete || HasError) return;
        lock (gate) samples.AddRange(chunk);
    }

    public void CompleteStream() => IsStreamComplete = true;

    public void Fail(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }

    public void AttachToAudioSource(AudioSource audioSource) => source = audioSource;

    /// <summary>Starts playing once <paramref name="prebuffer"/> seconds are buffered; later audio follows in chunks.</summary>
    public void StartPlayback(float prebuffer)
    {
        if (playbackStarted || source == null) return;
        playbackStarted = true;
        prebufferSeconds = Mathf.Max(0f, prebuffer);
        PlayLoop(disposed.Token).Forget();
    }

    public void Stop()
    {
        if (!disposed.IsCancellationRequested) disposed.Cancel();
        if (source != null && source.isPlaying) source.Stop();
        IsPlaybackComplete = true;
    }

    public void Dispose() => Stop();

    private async UniTaskVoid PlayLoop(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                float[] chunk = TakeChunk();
                if (chunk == null)
                {
                    if (HasError || (IsStreamComplete && PendingSamples() == 0)) break;
                    await UniTask.Yield(token);
                    continue;
                }

                var clip = AudioClip.Create("tts-stream", chunk.Length / Channels, Channels, SampleRate, false);
                clip.SetData(chunk, 0);
                source.clip = clip;
                source.Play();
                await UniTask.WaitUntil(() => source == null || !source.isPlaying, cancellationToken: token);
            }
        }
        catch (OperationCanceledException) { }
        IsPlaybackComplete = true;
    }

    private int PendingSamples()
    {
        lock (gate) return samples.Count - playedSamples;
    }

    /// <summary>The next run of unplayed samples, once enough are buffered or the stream has ended.</summary>
    private float[] TakeChunk()
    {
        lock (gate)
        {
            int pending = samples.Count - playedSamples;
            int minimum = Mathf.CeilToInt(prebufferSeconds * SampleRate) * Channels;
            if (pending <= 0 || (!IsStreamComplete && pending < minimum)) return null;
            pending -= pending % Channels;
            if (pending == 0) return null;
            var chunk = samples.GetRange(playedSamples, pending).ToArray();
            playedSamples += pending;
            return chunk;
        }
    }
}
