/*
 * Streams microphone audio to an Azure Speech recognizer and relays its partial and final text as
 * events on the main thread. StartAsync and StopAsync both go through SetRunningAsync, which holds
 * a one-slot semaphore while it lazily builds the recognizer, starts the microphone pump, waits
 * for the mic to produce samples and then starts continuous recognition. The pump coroutine reads
 * new samples from a looping one-second clip each frame, converts them to 16-bit PCM and writes
 * them to the push stream and to PlayerVoiceCapture. SDK error cancellations and audio route
 * changes take the same lock to tear down or restart. OnDisable clears the shared fields without
 * the lock, and disposal runs on a background task.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using AILib;
using Cysharp.Threading.Tasks;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using UnityEngine;

public class AzureSpeechClient : MonoBehaviour
{
    [Header("Azure Configuration")]
    [SerializeField] private string azureKey = "YOUR_AZURE_SPEECH_KEY";
    [SerializeField] private string azureRegion = "eastus";
    [SerializeField] private string language = "en-US";

    /// <summary>
    /// Used both for the stream's wave format and for Microphone.Start, so the clip's samples match
    /// the recognizer's expected rate with no resampling.
    /// </summary>
    private const int PcmSampleRate = 16000;
    /// <summary>
    /// The looping clip holds MicBufferSeconds * PcmSampleRate = 16000 samples, which the pump
    /// treats as a ring buffer.
    /// </summary>
    private const int MicBufferSeconds = 1;

    private SpeechRecognizer recognizer;
    private AudioConfig audioConfig;
    private PushAudioInputStream pushStream;
    private AudioClip micClip;
    private string micDevice;
    /// <summary>
    /// Sample index in micClip up to which audio has already been pushed; reset to 0 whenever the
    /// pump starts or stops.
    /// </summary>
    private int lastMicReadPosition;
    private Coroutine pumpRoutine;

    /// <summary>
    /// Gates event forwarding. Results the SDK posts after a stop are dropped because the handlers
    /// check this flag when they run.
    /// </summary>
    private bool isRunning;
    public bool IsRunning => isRunning;

    public event Action<string> OnRecognizing;
    public event Action<string> OnRecognized;
    /// <summary>
    /// Fires when the Azure SDK cancels the recognizer with an error (not on a user-initiated
    /// StopAsync). The recognizer has already been torn down; consumers should surface the
    /// error and let the player restart manually.
    /// </summary>
    public event Action OnUnexpectedStop;

    /// <summary>
    /// Serializes start, stop, error teardown and route-change restart across their awaits, so none
    /// of them sees half-built recognizer state.
    /// </summary>
    private readonly SemaphoreSlim startStopLock = new SemaphoreSlim(1, 1);

    // --- Core Logic ---

    private void EnsureInitialized()
    {
        // The teardown paths null the recognizer, so the next start builds a fresh one with a new
        // push stream.
        if (recognizer != null) return;

        var config = SpeechConfig.FromSubscription(azureKey, azureRegion);
        // Short segmentation silence for voice commands; generous initial silence timeout.
        config.SetProperty(PropertyId.Speech_SegmentationSilenceTimeoutMs, "1500");
        config.SetProperty(PropertyId.SpeechServiceConnection_InitialSilenceTimeoutMs, "60000");
        config.SpeechRecognitionLanguage = language;

        // 16 kHz, 16 bits per sample, mono. This must match the pump's output of two little-endian
        // bytes per sample.
        var format = AudioStreamFormat.GetWaveFormatPCM(PcmSampleRate, 16, 1);
        pushStream = AudioInputStream.CreatePushStream(format);
        audioConfig = AudioConfig.FromStreamInput(pushStream);
        recognizer = new SpeechRecognizer(config, audioConfig);

        // UniTask.Post moves the handler onto the Unity main thread, so subscribers can touch
        // Unity objects.
        recognizer.Recognizing += (s, e) => UniTask.Post(() =>
        {
            Debug.Log($"[AzureSpeech] Recognizing (isRunning={isRunning}): '{e.Result.Text}'");
            if (isRunning) OnRecognizing?.Invoke(e.Result.Text);
        });
        recognizer.Recognized += (s, e) => UniTask.Post(() =>
        {
            Debug.Log($"[AzureSpeech] Recognized (isRunning={isRunning}, reason={e.Result.Reason}): '{e.Result.Text}'");
            if (isRunning) OnRecognized?.Invoke(e.Result.Text);
        });
        // Fires on every cancellation, including user-initiated StopAsync. Only genuine
        // errors (reason == Error) are surfaced; EndOfStream arrives during normal teardown.
        recognizer.Canceled += (s, e) =>
        {
            Debug.LogWarning($"[AzureSpeech] Canceled (reason={e.Reason}, errorCode={e.ErrorCode}): {e.ErrorDetails}");
            if (e.Reason != CancellationReason.Error) return;
            // Copied into locals so the posted callback captures only the code and the details
            // string.
            var errorCode = e.ErrorCode;
            var details = e.ErrorDetails;
            UniTask.Post(() => OnRecognizerCanceledErrorAsync(errorCode, details).Forget());
        };
        recognizer.SessionStarted += (s, e) => Debug.Log($"[AzureSpeech] SessionStarted (sessionId={e.SessionId})");
        recognizer.SessionStopped += (s, e) =>
        {
            Debug.LogWarning($"[AzureSpeech] SessionStopped (sessionId={e.SessionId}) -- ignored by policy, isRunning stays {isRunning}");
        };
        recognizer.SpeechStartDetected += (s, e) => Debug.Log("[AzureSpeech] SpeechStartDetected");
        recognizer.SpeechEndDetected += (s, e) => Debug.Log("[AzureSpeech] SpeechEndDetected");
    }

    /// <summary>
    /// Runs on the main thread once posted. It moves the SDK objects into locals and nulls the
    /// fields under the lock, so a later StartAsync goes through EnsureInitialized again.
    /// </summary>
    private async UniTaskVoid OnRecognizerCanceledErrorAsync(CancellationErrorCode errorCode, string errorDetails)
    {
        await startStopLock.WaitAsync();
        SpeechRecognizer doomedRecognizer = null;
        AudioConfig doomedAudioConfig = null;
        PushAudioInputStream doomedStream = null;
        bool tornDown = false;
        try
        {
            // False when a stop or OnDisable already cleared the recognizer. In that case only the
            // mic state is reset, and OnUnexpectedStop is not raised.
            tornDown = recognizer != null;
            isRunning = false;
            StopMicPump();
            if (tornDown)
            {
                doomedRecognizer = recognizer;
                doomedAudioConfig = audioConfig;
                doomedStream = pushStream;
                recognizer = null;
                audioConfig = null;
                pushStream = null;
            }
        }
        finally { startStopLock.Release(); }
        if (!tornDown) return;

        // Stop and dispose run on a thread-pool task after the lock is released. A throwing stop
        // is ignored so the disposals still run.
        _ = Task.Run(async () =>
        {
            try { await doomedRecognizer.StopContinuousRecognitionAsync(); } catch { }
            doomedRecognizer.Dispose();
            doomedAudioConfig?.Dispose();
            doomedStream?.Dispose();
        });

        Debug.LogWarning($"[AzureSpeech] Error: {errorCode}, Details: {errorDetails}");
        // Raised after isRunning is false and the fields are cleared, so handlers see a stopped
        // client and can call StartAsync.
        OnUnexpectedStop?.Invoke();
    }

    public UniTask StartAsync() => SetRunningAsync(true);
    public UniTask StopAsync() => SetRunningAsync(false);

    private async UniTask SetRunningAsync(bool shouldRun)
    {
        // Stopping when no recognizer exists returns without waiting on the lock.
        if (recognizer == null && !shouldRun) return;

        await startStopLock.WaitAsync();
        try
        {
            if (shouldRun) EnsureInitialized();
            // A stop can find the recognizer already torn down by the error path. Asking for the
            // current state is a no-op, so repeated StartAsync calls do nothing.
            if (recognizer == null || shouldRun == isRunning) return;

            if (shouldRun)
            {
                StartMicPump();
                await WaitForMicReady();
                // OnDisable clears recognizer without taking the lock, so it can be null after the
                // await above.
                if (recognizer == null) return;
                await recognizer.StartContinuousRecognitionAsync();
                isRunning = recognizer != null;
            }
            else
            {
                // isRunning stays true until recognition and the pump are both stopped, so
                // handlers that run in between still forward results.
                await recognizer.StopContinuousRecognitionAsync();
                StopMicPump();
                isRunning = false;
            }
        }
        finally { startStopLock.Release(); }
    }

    // --- Microphone / PCM Pump ---

    private void StartMicPump()
    {
        if (pumpRoutine != null) return;
        // With no device the pump is not started. SetRunningAsync still goes on to start
        // recognition.
        if (Microphone.devices == null || Microphone.devices.Length == 0)
        {
            Debug.LogWarning("[AzureSpeech] No microphone devices available");
            return;
        }

        // Configure the session per-start (not once in Awake) so a mid-session device swap
        // is reflected when recognition restarts.
        MobileAudioSession.Configure();

        micDevice = AudioInputSettings.GetSelectedDevice();
        if (string.IsNullOrEmpty(micDevice))
        {
            // If no device is stored in the settings, the first listed device is used.
            micDevice = Microphone.devices[0];
        }
        lastMicReadPosition = 0;
        // loop: true makes the clip a ring buffer that the recorder overwrites continuously. The
        // pump reads it with wrap-around.
        micClip = Microphone.Start(micDevice, loop: true, lengthSec: MicBufferSeconds, frequency: PcmSampleRate);
        pumpRoutine = StartCoroutine(PumpMicToStream());
    }

    /// <summary>
    /// Each step checks its own state, so calling this with nothing running only resets the read
    /// position and deactivates the audio session.
    /// </summary>
    private void StopMicPump()
    {
        if (pumpRoutine != null)
        {
            StopCoroutine(pumpRoutine);
            pumpRoutine = null;
        }
        if (!string.IsNullOrEmpty(micDevice) && Microphone.IsRecording(micDevice))
        {
            Microphone.End(micDevice);
        }
        if (micClip != null)
        {
            Destroy(micClip);
            micClip = null;
        }
        lastMicReadPosition = 0;
        MobileAudioSession.Deactivate();
    }

    private async UniTask WaitForMicReady()
    {
        if (string.IsNullOrEmpty(micDevice)) return;
        // Polls once per frame for up to 2000 ms (TickCount is in milliseconds) until the device
        // records and its position has moved past 0. On timeout it returns without error.
        int deadline = Environment.TickCount + 2000;
        while (Environment.TickCount < deadline)
        {
            if (Microphone.IsRecording(micDevice) && Microphone.GetPosition(micDevice) > 0)
                break;
            await UniTask.Yield();
        }
    }

    private IEnumerator PumpMicToStream()
    {
        Debug.Log($"[AzureSpeech] Pump starting (device='{micDevice}', clipSamples={(micClip != null ? micClip.samples : -1)})");

        float[] floatBuffer = null;
        byte[] pcmBuffer = null;
        int totalPushed = 0;
        int framesSincePush = 0;
        float nextHeartbeat = Time.time;

        while (true)
        {
            // Yields first, so each pass reads whatever the mic wrote during the last frame.
            yield return null;
            // StopMicPump destroys the clip and the teardowns null the stream; either one ends the
            // coroutine.
            if (micClip == null || pushStream == null)
            {
                Debug.LogWarning($"[AzureSpeech] Pump exit: micClip={micClip != null}, pushStream={pushStream != null}, totalPushed={totalPushed} bytes");
                yield break;
            }

            // The samples between lastMicReadPosition and the device's current write position are
            // the unread audio.
            int micPosition = Microphone.GetPosition(micDevice);
            int clipSamples = micClip.samples;

            if (micPosition == lastMicReadPosition)
            {
                framesSincePush++;
            }
            else
            {
                int sampleCount;
                if (micPosition > lastMicReadPosition)
                {
                    sampleCount = micPosition - lastMicReadPosition;
                }
                else
                {
                    // Wrap case: with 16000 samples, last position 15000 and position 400, this
                    // reads 1000 + 400 = 1400 samples.
                    sampleCount = clipSamples - lastMicReadPosition + micPosition;
                }

                // The buffers only grow and are reused across frames. Only the first sampleCount
                // entries are used.
                if (floatBuffer == null || floatBuffer.Length < sampleCount)
                {
                    floatBuffer = new float[sampleCount];
                }
                if (pcmBuffer == null || pcmBuffer.Length < sampleCount * 2)
                {
                    pcmBuffer = new byte[sampleCount * 2];
                }

                // When the read runs past the clip's end, Unity's GetData continues from the
                // clip's start, which covers the wrap case.
                micClip.GetData(floatBuffer, lastMicReadPosition);
                for (int i = 0; i < sampleCount; i++)
                {
                    // Scales floats in [-1, 1] to 16-bit; for example, 0.5 gives 16383. The clamp
                    // keeps values beyond ±1 inside the short range.
                    short pcm = (short)Mathf.Clamp(floatBuffer[i] * 32767f, short.MinValue, short.MaxValue);
                    // Little-endian order, low byte first; for example, -2 (0xFFFE) is stored as
                    // 0xFE, 0xFF.
                    pcmBuffer[i * 2] = (byte)(pcm & 0xFF);
                    pcmBuffer[i * 2 + 1] = (byte)((pcm >> 8) & 0xFF);
                }
                int byteCount = sampleCount * 2;
                try
                {
                    // A failed write ends the coroutine. Those bytes are not appended to
                    // PlayerVoiceCapture, and the read position does not advance.
                    pushStream.Write(pcmBuffer, byteCount);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[AzureSpeech] Pump exit: pushStream.Write threw: {ex.GetType().Name}: {ex.Message}");
                    yield break;
                }
                // PlayerVoiceCapture receives exactly the bytes the recognizer got, and only after
                // a successful write.
                SingletonNoMono<PlayerVoiceCapture>.Obj.AppendPcm(pcmBuffer, 0, byteCount);
                lastMicReadPosition = micPosition;
                totalPushed += byteCount;
                framesSincePush = 0;
            }

            // Logs at most once per 2 seconds of game time. framesSincePush shows how long the mic
            // position has not moved.
            if (Time.time - nextHeartbeat >= 2f)
            {
                Debug.Log($"[AzureSpeech] Pump heartbeat: totalPushed={totalPushed} bytes, framesSincePush={framesSincePush}, micRecording={Microphone.IsRecording(micDevice)}, micPos={Microphone.GetPosition(micDevice)}, isRunning={isRunning}");
                nextHeartbeat = Time.time;
            }
        }
    }

    private void OnEnable()
    {
        AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
    }

    private void OnAudioConfigurationChanged(bool deviceWasChanged)
    {
        Debug.Log($"[AzureSpeech] Audio config changed (deviceWasChanged={deviceWasChanged}, isRunning={isRunning})");
        // Only device changes that occur while recognition runs restart the pump.
        if (!deviceWasChanged || !isRunning) return;
        RestartMicForRouteChangeAsync().Forget();
    }

    private async UniTaskVoid RestartMicForRouteChangeAsync()
    {
        await startStopLock.WaitAsync();
        try
        {
            // Checked again after taking the lock, because a stop may have finished while this was
            // waiting. The recognizer keeps running, and only the mic clip is replaced.
            if (!isRunning) return;
            StopMicPump();
            MobileAudioSession.Configure();
            StartMicPump();
            await WaitForMicReady();
            Debug.Log("[AzureSpeech] Mic pump restarted after audio route change");
        }
        finally { startStopLock.Release(); }
    }

    /// <summary>
    /// Runs synchronously without the lock. It nulls the fields first, so the pump, the posted
    /// handlers and any in-flight start see no recognizer. Disposal follows on a background task,
    /// as in the error path.
    /// </summary>
    private void OnDisable()
    {
        AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigurationChanged;
        isRunning = false;
        StopMicPump();
        var r = recognizer;
        var a = audioConfig;
        var s = pushStream;
        recognizer = null;
        audioConfig = null;
        pushStream = null;
        if (r == null) return;

        _ = Task.Run(async () =>
        {
            try { await r.StopContinuousRecognitionAsync(); } catch { }
            r.Dispose();
            a?.Dispose();
            s?.Dispose();
        });
    }
}
