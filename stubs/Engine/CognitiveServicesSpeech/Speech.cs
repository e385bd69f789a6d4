// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech): a recognizer that hears what the host
// console's `mic <text>` command says, raising the SDK's events from a background thread as the SDK does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public enum PropertyId
    {
        SpeechServiceConnection_InitialSilenceTimeoutMs = 3200,
        SpeechServiceConnection_EndSilenceTimeoutMs = 3201,
        Speech_SegmentationSilenceTimeoutMs = 9002,
    }

    public enum ResultReason { NoMatch = 0, Canceled = 1, RecognizingSpeech = 2, RecognizedSpeech = 3 }
    public enum CancellationReason { Error = 1, EndOfStream = 2, CancelledByUser = 3 }
    public enum CancellationErrorCode { NoError = 0, AuthenticationFailure = 1, BadRequest = 2, TooManyRequests = 3, Forbidden = 4, ConnectionFailure = 5, ServiceTimeout = 6, ServiceError = 7, ServiceUnavailable = 8, RuntimeError = 9 }

    public class SpeechConfig
    {
        readonly Dictionary<PropertyId, string> properties = new Dictionary<PropertyId, string>();
        public string SubscriptionKey { get; private set; }
        public string Region { get; private set; }
        public string SpeechRecognitionLanguage { get; set; } = "en-US";

        public static SpeechConfig FromSubscription(string subscriptionKey, string region) =>
            new SpeechConfig { SubscriptionKey = subscriptionKey, Region = region };

        /// <summary>
        /// The values are only stored and read back. The recognizer never reads them, so the
        /// silence timeouts change nothing here, while the SDK applies them to segmentation and to
        /// when recognition gives up.
        /// </summary>
        public void SetProperty(PropertyId id, string value) => properties[id] = value;
        public string GetProperty(PropertyId id) => properties.TryGetValue(id, out var v) ? v : "";
    }

    public class SpeechRecognitionResult
    {
        public string ResultId { get; } = Guid.NewGuid().ToString("N");
        public ResultReason Reason { get; internal set; }
        public string Text { get; internal set; } = "";
    }

    public class SessionEventArgs : EventArgs
    {
        public string SessionId { get; internal set; }
    }

    public class RecognitionEventArgs : SessionEventArgs
    {
        /// <summary>
        /// This stub never sets it, so it stays 0, whereas the SDK reports the audio position in
        /// 100-nanosecond ticks.
        /// </summary>
        public ulong Offset { get; internal set; }
    }

    public class SpeechRecognitionEventArgs : RecognitionEventArgs
    {
        public SpeechRecognitionResult Result { get; internal set; }
    }

    public class SpeechRecognitionCanceledEventArgs : SpeechRecognitionEventArgs
    {
        public CancellationReason Reason { get; internal set; }
        public CancellationErrorCode ErrorCode { get; internal set; }
        public string ErrorDetails { get; internal set; }
    }

    public class SpeechRecognizer : IDisposable
    {
        static readonly List<SpeechRecognizer> s_Listening = new List<SpeechRecognizer>();

        [ModuleInitializer]
        internal static void RegisterMicCommand() =>
            UnityEngine.HostConsole.Register("mic", Hear, "mic <text>  the microphone hears the player say <text>");

        public SpeechConfig Config { get; }
        public AudioConfig AudioConfig { get; }
        string sessionId;

        public event EventHandler<SpeechRecognitionEventArgs> Recognizing;
        public event EventHandler<SpeechRecognitionEventArgs> Recognized;
        public event EventHandler<SpeechRecognitionCanceledEventArgs> Canceled;
        public event EventHandler<SessionEventArgs> SessionStarted;
        public event EventHandler<SessionEventArgs> SessionStopped;
        public event EventHandler<RecognitionEventArgs> SpeechStartDetected;
        public event EventHandler<RecognitionEventArgs> SpeechEndDetected;

        public SpeechRecognizer(SpeechConfig speechConfig, AudioConfig audioConfig)
        {
            Config = speechConfig ?? throw new ArgumentNullException(nameof(speechConfig));
            AudioConfig = audioConfig;
        }

        public bool IsListening { get { lock (s_Listening) return s_Listening.Contains(this); } }

        public Task StartContinuousRecognitionAsync()
        {
            // No connection is made and the key and region are never checked, so this stub never
            // raises an AuthenticationFailure or any other error cancellation, as the SDK can.
            sessionId = Guid.NewGuid().ToString("N");
            lock (s_Listening) if (!s_Listening.Contains(this)) s_Listening.Add(this);
            return Task.Run(() => SessionStarted?.Invoke(this, new SessionEventArgs { SessionId = sessionId }));
        }

        public Task StopContinuousRecognitionAsync()
        {
            bool was;
            lock (s_Listening) was = s_Listening.Remove(this);
            if (!was) return Task.CompletedTask;
            var id = sessionId;
            return Task.Run(() =>
            {
                Canceled?.Invoke(this, new SpeechRecognitionCanceledEventArgs
                {
                    SessionId = id, Reason = CancellationReason.EndOfStream, ErrorCode = CancellationErrorCode.NoError, ErrorDetails = "",
                    Result = new SpeechRecognitionResult { Reason = ResultReason.Canceled },
                });
                SessionStopped?.Invoke(this, new SessionEventArgs { SessionId = id });
            });
        }

        /// <summary>The `mic` command: every running recognizer hears the phrase, word by word, then as a final result.</summary>
        public static void Hear(string text)
        {
            text = text?.Trim() ?? "";
            SpeechRecognizer[] listening;
            lock (s_Listening) listening = s_Listening.ToArray();
            if (listening.Length == 0)
            {
                UnityEngine.HostConsole.Out.WriteLine("mic: nobody is listening");
                return;
            }
            foreach (var r in listening) _ = Task.Run(() => r.Say(text));
        }

        void Say(string text)
        {
            var id = sessionId;
            SpeechStartDetected?.Invoke(this, new RecognitionEventArgs { SessionId = id });
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i <= words.Length; i++)
                Recognizing?.Invoke(this, new SpeechRecognitionEventArgs
                {
                    SessionId = id,
                    Result = new SpeechRecognitionResult { Reason = ResultReason.RecognizingSpeech, Text = string.Join(" ", words.Take(i)).ToLowerInvariant() },
                });
            Recognized?.Invoke(this, new SpeechRecognitionEventArgs
            {
                SessionId = id,
                Result = new SpeechRecognitionResult { Reason = words.Length == 0 ? ResultReason.NoMatch : ResultReason.RecognizedSpeech, Text = text },
            });
            SpeechEndDetected?.Invoke(this, new RecognitionEventArgs { SessionId = id });
        }

        public void Dispose()
        {
            lock (s_Listening) s_Listening.Remove(this);
        }
    }
}

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public class AudioStreamFormat
    {
        public int SamplesPerSecond { get; private set; }
        public int BitsPerSample { get; private set; }
        public int Channels { get; private set; }

        public static AudioStreamFormat GetWaveFormatPCM(uint samplesPerSecond, byte bitsPerSample, byte channels) =>
            new AudioStreamFormat { SamplesPerSecond = (int)samplesPerSecond, BitsPerSample = bitsPerSample, Channels = channels };
    }

    public abstract class AudioInputStream : IDisposable
    {
        public static PushAudioInputStream CreatePushStream(AudioStreamFormat format) => new PushAudioInputStream(format);
        public virtual void Dispose() { }
    }

    /// <summary>Takes the pushed PCM; the stand-in recognizer hears the host console, not the samples.</summary>
    public class PushAudioInputStream : AudioInputStream
    {
        public AudioStreamFormat Format { get; }
        public long BytesWritten { get; private set; }
        bool closed;

        internal PushAudioInputStream(AudioStreamFormat format) { Format = format; }

        public void Write(byte[] dataBuffer) => Write(dataBuffer, dataBuffer?.Length ?? 0);

        public void Write(byte[] dataBuffer, int size)
        {
            if (closed) throw new ObjectDisposedException(nameof(PushAudioInputStream));
            BytesWritten += size;
        }

        /// <summary>
        /// This only blocks further writes. In the SDK, closing a push stream ends the audio and a
        /// running recognizer finishes with an end-of-stream cancel, which this stub never raises
        /// from here.
        /// </summary>
        public void Close() => closed = true;
        public override void Dispose() => closed = true;
    }

    public class AudioConfig : IDisposable
    {
        public AudioInputStream Stream { get; private set; }
        public static AudioConfig FromStreamInput(AudioInputStream audioStream) => new AudioConfig { Stream = audioStream };
        public void Dispose() { }
    }
}

namespace Microsoft.CognitiveServices.Speech.Transcription
{
    /// <summary>Stand-in for the SDK's transcription namespace (imported, not used, by the game).</summary>
    public class ConversationTranscriber
    {
    }
}
