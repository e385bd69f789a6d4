using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Cysharp.Threading.Tasks;

/// <summary>
/// Manages speech bubbles, text-to-speech, and related emotion/animation on character avatars and narrator before choice/description display.
/// Queues speech requests, plays bubbles in sequence (or overlapping if requested),
/// handles audio, emotions, and provides hooks to wait until speaking is done.
/// </summary>
public class SpeechBubbleManagerUI : Singleton<SpeechBubbleManagerUI>, ISubscriber
{
    static bool speechSuppressed;
    static bool Log => GameConfig.Obj.DebugOpts.Voice;
    static void TTS(string msg) { if (Log) Debug.Log($"<color=cyan>[Voice]</color> {msg}"); }
    static void TTSStaging(string msg) { if (GameConfig.Obj.DebugOpts.TTS) Debug.Log($"<color=cyan>[TTS]</color> {msg}"); }
    const int TtsTimeoutMs = 10_000; // 10s — covers ElevenLabs queue latency on slow connections

    List<Action> ISubscriber.UnsubscribeActions { get; set; }

    public static event Action<string> SpeechTextEnqueued;

    /// <summary>Clears the runaway-prevention flag at the start of a new player turn (if needed).</summary>
    public static void ResetSpeechSuppression() => speechSuppressed = false;

    /// <summary>
    /// Aborts all speech and suppresses subsequent speech until the next player turn.
    /// Clears UI, queued requests, and any blocking callbacks so downstream game flow
    /// (choices, entity behavior) is not deadlocked.
    /// </summary>
    public static void InterruptAllSpeech()
    {
        Obj?.Clear();
        speechSuppressed = true;
        Singleton<CompanionManager>.Obj?.Avatar?.InterruptSpeech();
    }

    System.Threading.CancellationTokenSource loopCts;
    System.Threading.CancellationTokenSource requestCts;
    private SpeechBubbleUI currentBubble;
    private bool isNonBlockingSpeech;

    public bool IsNonBlockingSpeech
    {
        get => isNonBlockingSpeech;
        set
        {
            isNonBlockingSpeech = value;
            if (currentBubble != null)
                currentBubble.IsNonBlockingSpeech = value;
        }
    }

    /// <summary>
    /// Cached copy of <see cref="UIInterface.SpeechBubblesSuppressed"/>, kept in sync via the static
    /// suppression event. Lets per-request work (e.g. expression mapping) skip itself when suppressed
    /// mid-queue without crossing the singleton boundary in hot paths.
    /// </summary>
    public static bool BubblesSuppressed { get; private set; }

    private static void OnBubblesSuppressedChanged(bool suppressed)
    {
        BubblesSuppressed = suppressed;
    }

    private struct SpeechRequest
    {
        public string Text;
        public string Character;
        public bool StageAction;
        public Action<bool> OnComplete;
        public Action OnStart;
        public Action OnAudioComplete;
        public Func<Vector2> CustomPositionProvider;
        public SpeechBubbleStyle? CustomStyle;
        public string VoiceID;
        public bool SkipFocus;
        public bool NonBlocking;
        public string Performance;
        public bool UseForgeVoice;

        public static SpeechRequest ForCharacter(
            string text,
            string character,
            bool stageAction,
            Action onStart,
            Action<bool> onComplete,
            Action onAudioComplete = null,
            bool skipFocus = false,
            string performance = null
            ) => new SpeechRequest { Text = text, Character = character, StageAction = stageAction, OnStart = onStart, OnComplete = onComplete, OnAudioComplete = onAudioComplete, SkipFocus = skipFocus, NonBlocking = skipFocus, Performance = performance };

        public static SpeechRequest ForCustom(
            string text,
            Func<Vector2> positionProvider,
            SpeechBubbleStyle? style,
            string voiceID,
            Action onStart,
            Action<bool> onComplete,
            Action onAudioComplete = null,
            string performance = null,
            bool useForgeVoice = false
            ) => new SpeechRequest { Text = text, CustomPositionProvider = positionProvider, CustomStyle = style, VoiceID = voiceID, OnStart = onStart, OnComplete = onComplete, OnAudioComplete = onAudioComplete, SkipFocus = true, Performance = performance, UseForgeVoice = useForgeVoice };
    }

    static Queue<SpeechRequest> pendingRequests = new Queue<SpeechRequest>();

    protected override void Awake()
    {
        base.Awake();
        UnityUtils.GetOrAddComponent<SpeechBubbleCameraMotion>(gameObject);

        GameFlow.HasActiveSpeech += HasActiveBlockingSpeech;

        GameFlow.ActionQueue.BusyChanged += OnActionQueueBusyChanged;

        SubscriptionTracker.Subscribe<GameModeType>(this, GameFlow.ModeChangedEvent, _ => Clear());
        SubscriptionTracker.Subscribe<AIGameDefinition>(this, SaveGameManager.OnPlayGame, _ => Clear());

        // The value is seeded before subscribing so BubblesSuppressed is correct even if no change
        // event ever fires.
        BubblesSuppressed = UIInterface.SpeechBubblesSuppressed;
        UIInterface.SpeechBubblesSuppressedChanged += OnBubblesSuppressedChanged;
    }

    void Start()
    {
        SpeechBubbleUI.OnBubbleDestroyed += HandleBubbleDestroyed;
    }

    void OnDestroy()
    {
        SubscriptionTracker.UnsubscribeAll(this);
        UIInterface.SpeechBubblesSuppressedChanged -= OnBubblesSuppressedChanged;
        SpeechBubbleUI.OnBubbleDestroyed -= HandleBubbleDestroyed;
        GameFlow.ActionQueue.BusyChanged -= OnActionQueueBusyChanged;
        Clear();
    }

    void OnActionQueueBusyChanged(bool busy)
    {
        // Background chatter is cut off as soon as the action queue becomes busy.
        if (busy) SkipNonBlockingSpeech();
    }

    public void SkipNonBlockingSpeech()
    {
        // This does nothing unless the speech currently being processed is non-blocking.
        if (!IsNonBlockingSpeech) return;
        Behaviour.NPC.NPCConversationManager.EndAllConversations();
        requestCts?.Cancel();
        DestroyCurrentBubble();
    }

    void HandleBubbleDestroyed(SpeechBubbleUI bubble)
    {
        // stop "talking sound" and only destroy the current bubble if it is the same as the one destroyed, since the system is reusable and we might have a new bubble by now.
        if (bubble != currentBubble) return;

        // Clearing currentBubble here is what ends the "while (currentBubble != null)" waits in
        // ProcessRequest.
        Singleton<AudioManager>.Obj.Sources.Stop(AudioSourceType.SpeechUI);
        currentBubble = null;
    }

    bool PrepareText(ref string text, Action<bool> onComplete, Action onAudioComplete, bool isBackground = false)
    {
        if (!TextUtils.IsSet(text))
        {
            onComplete?.Invoke(false);
            onAudioComplete?.Invoke();
            return false;
        }

        // Runaway-recursion prevention: once an action coroutine self-halts (via GameFlow.HaltGameLoop),
        // any speech queued afterwards should silently drain rather than keep recursing.
        // Background (non-blocking) requests are exempt.
        if (speechSuppressed && !isBackground)
        {
            // Suppressed speech reports as cancelled (true), so callers treat it like a skipped
            // line.
            onComplete?.Invoke(true);
            onAudioComplete?.Invoke();
            return false;
        }

        text = TextUtils.PreventAbbreviationWrapping(TextUtils.StripSmartQuotes(ExpressiveTextUtils.StripStageDirections(text)));
        // Stripping stage directions can leave nothing, for example when the whole line was a
        // direction. Such input ends the same way as empty input.
        if (!TextUtils.IsSet(text))
        {
            onComplete?.Invoke(false);
            onAudioComplete?.Invoke();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Enqueues a speech request for a character.
    /// Each request is processed one at a time.
    /// </summary>
    public void Enqueue(
        string character,
        string text,
        bool stageAction,
        Action onStart = null,
        Action<bool> onComplete = null,
        Action onAudioComplete = null,
        bool skipFocus = false,
        string performance = null
        )
    {
        // skipFocus is passed as the background flag, so unfocused character lines still play
        // while speech is suppressed.
        if (!PrepareText(ref text, onComplete, onAudioComplete, skipFocus)) return;

        SpeechTextEnqueued?.Invoke(text);

        // A new blocking line cuts off background chatter. A new background line does not cut off
        // the chatter already playing.
        if (IsNonBlockingSpeech && !skipFocus) SkipNonBlockingSpeech();

        // Stage actions are journaled in italics under the speaker. Lines with no speaker go in as
        // plain italic narration.
        if (stageAction)
        {
            JournalManager.AddSpeechEntry(character, "<i>" + text + "</i>");
        }
        else if (TextUtils.IsSet(character))
        {
            JournalManager.AddSpeechEntry(character, text);
        }
        else
            JournalManager.AddEntry("<i>" + text + "</i>");

        pendingRequests.Enqueue(SpeechRequest.ForCharacter(text, character, stageAction, onStart, onComplete, onAudioComplete, skipFocus, performance));
        KickLoop();
    }

    /// <summary>
    /// Enqueue speech tied to a position via function.
    /// Necessary for inanimate characters, room descriptions, etc.
    /// </summary>
    public void Enqueue(
      string text,
      Func<Vector2> positionProvider,
      SpeechBubbleStyle? style = null,
      string voiceID = null,
      Action onStart = null,
      Action<bool> onComplete = null,
      string speakerName = null,
      Action onAudioComplete = null,
      string performance = null,
      bool useForgeVoice = false
      )
    {
        if (!PrepareText(ref text, onComplete, onAudioComplete)) return;

        // Custom requests are always blocking, so any background chatter is skipped first.
        if (IsNonBlockingSpeech) SkipNonBlockingSpeech();

        if (TextUtils.IsSet(speakerName))
        {
            JournalManager.AddSpeechEntry(speakerName, text);
        }
        else
            JournalManager.AddEntry(text);

        pendingRequests.Enqueue(SpeechRequest.ForCustom(text, positionProvider, style, voiceID, onStart, onComplete, onAudioComplete, performance, useForgeVoice));
        KickLoop();
    }

    /// <summary>
    /// Enqueues a sentinel request that fires the callback when the queue drains.
    /// </summary>
    public void WhenDone(Action done)
    {
        if (IsEmpty())
        {
            done?.Invoke();
            return;
        }

        // The sentinel has null text, so ProcessRequest returns before showing a bubble. Its
        // OnComplete fires once every earlier request has finished, or with true if Clear drains
        // it. It is built as blocking, so HasActiveBlockingSpeech reports true while it waits.
        pendingRequests.Enqueue(SpeechRequest.ForCharacter(null, null, stageAction: false, onStart: null, onComplete: _ => done?.Invoke()));
    }

    public bool AnyActiveOrPendingBubbles() => !IsEmpty();
    /// <summary>
    /// loopCts stays set until RunLoop's finally runs. A request that is in flight therefore counts
    /// as not empty even after the queue itself has drained.
    /// </summary>
    public bool IsEmpty() => pendingRequests.Count == 0 && loopCts == null;

    public bool HasActiveBlockingSpeech()
    {
        // A blocking bubble is currently displayed
        if (currentBubble != null && !isNonBlockingSpeech) return true;

        // Any queued blocking utterance is also "blocking"
        foreach (var r in pendingRequests)
        {
            if (!r.NonBlocking)
                return true;
        }
        return false;
    }

    /// <summary>True when a speech bubble is currently displayed on screen.</summary>
    public bool HasVisibleBubble => currentBubble != null;

    /// <summary>
    /// True when speech is queued or being prepared but no bubble is displayed yet.
    /// Use this to gate choice-button activation during speech preparation.
    /// </summary>
    public bool IsPreparingSpeech => currentBubble == null && !IsEmpty();

    /// <summary>
    /// True when a blocking speech request is queued but no bubble is displayed yet
    /// (TTS is still being fetched / streamed). Non-blocking conversation speech is ignored.
    /// </summary>
    public bool IsPreparingBlockingSpeech
    {
        get
        {
            if (currentBubble != null) return false;
            foreach (var r in pendingRequests)
            {
                if (!r.NonBlocking) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Only the queued items are dropped, with cancelled = true. The bubble already showing plays
    /// on.
    /// </summary>
    public void DropPendingKeepCurrent()
    {
        while (pendingRequests.Count > 0)
        {
            var r = pendingRequests.Dequeue();
            r.OnComplete?.Invoke(true);
            r.OnAudioComplete?.Invoke();
        }
    }

    public void Clear()
    {
        // This is reset before the early return below, so suppression is lifted even when no
        // AudioManager exists.
        speechSuppressed = false; // new player turn — give them a clean slate

        // hack! root cause is some other instance is calling Clear vs. this speechBubble being a private component of GameManager (well, multiple GameManagers).
        // and there is other code that relies on the speecbBubbleManager being Singleton so we can't just rename & make two instances.
        if (Singleton<AudioManager>.Obj == null) return;

        // The loop is cancelled before the queue is drained. The running ProcessRequest then
        // unwinds through its cancellation path and does not pick up further items.
        loopCts?.Cancel();
        loopCts?.Dispose();
        loopCts = null;

        Singleton<AudioManager>.Obj.Sources.Stop(AudioSourceType.SpeechUI);

        // Every dropped request still gets both callbacks, with cancelled = true, so nothing
        // waiting on them hangs.
        while (pendingRequests.Count > 0)
        {
            var reqOnCancel = pendingRequests.Dequeue();
            reqOnCancel.OnComplete?.Invoke(true);
            reqOnCancel.OnAudioComplete?.Invoke();
        }

        DestroyCurrentBubble();

        IsNonBlockingSpeech = false;
        Singleton<SpeechController>.Obj?.ClearSpeakerFocus();
    }

    void KickLoop()
    {
        // Only one loop may drain the queue at a time. A non-null loopCts means a loop is running
        // or is still processing its last request.
        if (loopCts != null) return;
        _ = RunLoop();
    }

    async UniTaskVoid RunLoop()
    {
        // This is assigned before the first await, so it runs synchronously inside KickLoop. A
        // second Enqueue in the same frame therefore sees a non-null loopCts and does not start a
        // second loop.
        var ownLoopCts = new CancellationTokenSource();
        loopCts = ownLoopCts;
        var loopToken = ownLoopCts.Token;
        try
        {
            while (pendingRequests.Count > 0)
            {
                var request = pendingRequests.Dequeue();
                // The token is linked to the loop token, so Clear cancels both.
                // SkipNonBlockingSpeech cancels only this request's token.
                var ownRequestCts = CancellationTokenSource.CreateLinkedTokenSource(loopToken);
                requestCts = ownRequestCts;
                try
                {
                    await ProcessRequest(request, ownRequestCts.Token);
                    // false means the request ran to the end without being cancelled.
                    request.OnComplete?.Invoke(false);
                }
                catch (OperationCanceledException) when (!loopToken.IsCancellationRequested)
                {
                    // Skip-forward: current request was cancelled, continue with next
                    request.OnComplete?.Invoke(true);
                }
                catch (OperationCanceledException)
                {
                    request.OnComplete?.Invoke(true);
                    break;
                }
                catch (Exception e)
                {
                    // A failure in one request is logged and reported as cancelled, and the loop
                    // carries on with the rest of the queue.
                    Debug.LogError($"[Speech] ProcessRequest failed: {e.Message}\n{e.StackTrace}");
                    request.OnComplete?.Invoke(true);
                    continue;
                }
                finally
                {
                    ownRequestCts.Dispose();
                    if (requestCts == ownRequestCts) requestCts = null;
                }
            }
        }
        finally
        {
            // Clearing loopCts lets the next KickLoop start a fresh loop.
            if (loopCts == ownLoopCts)
            {
                ownLoopCts.Dispose();
                loopCts = null;
            }
        }
    }

    async UniTask ProcessRequest(SpeechRequest request, CancellationToken token)
    {
        // Skip state is reset per request so a skip from the previous line does not carry over.
        SpeechBubbleUI.ResetSkipState();
        // This is set before any await, so HasActiveBlockingSpeech and SkipNonBlockingSpeech see
        // the right mode while the camera blends or TTS loads.
        IsNonBlockingSpeech = request.NonBlocking;
        // The audio-complete callback is normally fired inline once the last sentence finishes.
        // Fire it in a finally as well so it still fires when a sentence throws or the task is cancelled.
        bool audioCompleteFired = false;
        try
        {
            if (!request.SkipFocus)
            {
                bool calledFocus = Singleton<SpeechController>.Obj.TryFocusOnSpeaker(request.Character, request.StageAction);
                // Wait for camera blend only when this speaker triggered a new focus
                if (calledFocus && Singleton<CameraManager>.Obj != null)
                    await Singleton<CameraManager>.Obj.WaitForBlendComplete();
            }

            // Process text as usual
            if (request.Text == null) return;

            // Strip surrounding quotes (double or single) before splitting —
            // otherwise splitter attaches the opening quote to the next word
            var text = request.Text;
            // Example: "\"Hello there.\"" becomes "Hello there.". A quote at only one end is left
            // as is.
            if (text.Length >= 2)
            {
                if ((text.StartsWith("\"") && text.EndsWith("\"")) ||
                    (text.StartsWith("'") && text.EndsWith("'")))
                    text = text[1..^1];
            }
            // Short sentences are merged, with at most 20 per chunk. Any chunk over 200 characters
            // is then split again at clause boundaries.
            var sentences = SentenceSplitter.SplitLongSentencesAtClauses(SentenceSplitter.SplitIntoSentencesCombined(text), 200);

            var voiceId = await ResolveVoiceId(request.VoiceID, request.Character);
            var ttsClient = request.UseForgeVoice ? AISwitchboard.Obj.ForgeTtsGenerator : AISwitchboard.Obj.TtsGenerator;
            // Streaming is used only when TTS is enabled, streaming is allowed in config, the
            // chosen client can stream and a voice was found. Otherwise speech falls back to one
            // whole-text synthesis or to text only.
            bool useStreaming = GameConfig.Obj.EnableTTS
                && GameConfig.Obj.UseStreamingTTS
                && (ttsClient?.SupportsStreaming ?? false)
                && TextUtils.IsSet(voiceId);

            TTS($"ProcessRequest: voiceId={voiceId}, character='{request.Character}', sentences={sentences.Count}, streaming={useStreaming}");

            Func<Vector2> posProvider = BuildPositionProvider(request);
            bool? subtitleLock = null;
            bool startFired = false;

            // In non-streaming mode, synthesize the whole text once; each sentence then
            // plays its own slice of the resulting clip.
            SynthesisWithTimestampsResult synthesis = null;
            // synthIndex walks forward through the per-character timings so that each sentence
            // takes the next slice of the single clip.
            int synthIndex = 0;

            if (!useStreaming && GameConfig.Obj.EnableTTS && TextUtils.IsSet(voiceId))
            {
                try
                {
                    using var ttsCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    ttsCts.CancelAfter(TtsTimeoutMs);
                    synthesis = await (await ttsClient.SynthesizeWithTimestamps(text, voiceId, performance: request.Performance, cancellationToken: ttsCts.Token)).ToUnitySynthesisResultAsync();
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    TTS("TTS synthesis timed out, proceeding without audio");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Speech] TTS synthesis failed: {e.Message}");
                }
            }

            // Fire-ahead cascade for multi-sentence streaming (26N1). Without this, sentence N+1's TTS
            // synthesis is launched only after sentence N's bubble is torn down — visible UI stall.
            // The cascade runs concurrently and stores StreamingAudioPlayer instances in this list.
            List<StreamingAudioPlayer> streamingPlayers = useStreaming ? new List<StreamingAudioPlayer>(sentences.Count) : null;
            bool cascadeDone = false;
            if (useStreaming)
            {
                // The list is pre-filled with nulls so the cascade can write each sentence's
                // player by index. A slot that stays null means that sentence was never launched.
                for (int s = 0; s < sentences.Count; s++) streamingPlayers.Add(null);
                StageStreamingCascade(sentences, ttsClient, voiceId, request.Performance, streamingPlayers, () => cascadeDone = true, token).Forget();
            }

            try
            {
                for (int i = 0; i < sentences.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    bool isLast = i == sentences.Count - 1;
                    StreamingAudioPlayer streamPlayer = null;
                    bool streamingReady = false;

                    if (useStreaming)
                    {
                        float waitStart = Time.realtimeSinceStartup;
                        // This wait ends when the slot is filled, when the cascade gives up (the
                        // slot stays null and the sentence shows as text only), or when the
                        // request is cancelled.
                        while (streamingPlayers[i] == null && !cascadeDone && !token.IsCancellationRequested)
                            await UniTask.Yield(token);
                        streamPlayer = streamingPlayers[i];
                        TTSStaging($"Sentence {i}: cascade-wait {Time.realtimeSinceStartup - waitStart:F2}s, player={(streamPlayer != null ? "launched" : "skipped")}");

                        if (streamPlayer != null && !streamPlayer.IsReadyToPlay && !streamPlayer.HasError)
                        {
                            float readyStart = Time.realtimeSinceStartup;
                            var timeoutTask = UniTask.Delay(TtsTimeoutMs, cancellationToken: token);
                            var readyTask = UniTask.WaitUntil(() => streamPlayer.IsReadyToPlay || streamPlayer.HasError, cancellationToken: token);
                            // WhenAny returns index 1 when the timeout wins. The player is then
                            // stopped and the sentence is shown as text only.
                            int winner = await UniTask.WhenAny(readyTask, timeoutTask);
                            TTSStaging($"Sentence {i}: ready-wait {Time.realtimeSinceStartup - readyStart:F2}s (timeout={winner == 1}, error={streamPlayer.HasError})");
                            if (winner == 1)
                            {
                                TTSStaging($"Streaming TTS timed out for sentence {i}");
                                streamPlayer.Stop();
                            }
                        }

                        streamingReady = streamPlayer != null && streamPlayer.IsReadyToPlay && !streamPlayer.HasError;
                        if (streamingReady) TTSStaging($"Sentence {i}: starting playback");
                    }

                    token.ThrowIfCancellationRequested();
                    // Once the game loop is halted, no further bubbles open. The outer finally
                    // still fires the audio callback and clears focus.
                    if (GameFlow.IsHalted) return;

                    DestroyCurrentBubble();
                    currentBubble = SpeechBubbleUI.Open(sentences[i], posProvider, request.CustomStyle, subtitleLock, request.Character, request.NonBlocking);
                    // The subtitle lock comes from the first bubble and is passed to every later
                    // sentence, so all bubbles of one request place themselves the same way.
                    if (!subtitleLock.HasValue)
                        subtitleLock = currentBubble.LockedToSubtitle;

                    // Tell bubble whether more text is queued — for blocking bubbles this suppresses
                    // the expression progress badge (Text runs forever), so the badge only appears at
                    // the very end. Non-blocking bubbles always show their badge.
                    currentBubble.HasMoreText = !isLast || pendingRequests.Count > 0;

                    if (useStreaming)
                    {
                        if (streamingReady)
                        {
                            currentBubble.PlayStreaming(streamPlayer, request.Character);
                            if (!startFired)
                            {
                                request.OnStart?.Invoke();
                                startFired = true;
                            }
                            while (currentBubble != null && !currentBubble.IsStreamingAudioComplete)
                                await UniTask.Yield(token);

                            // On a stream error, fall back to the bubble's text timer and wait for it
                            // to close; otherwise give the audio a short tail before moving on.
                            if (currentBubble != null && streamPlayer.HasError)
                            {
                                // On a stream error, the bubble's text timer closes it, so the
                                // line still stays up long enough to read.
                                currentBubble.RestoreTextTimer();
                                while (currentBubble != null)
                                    await UniTask.Yield(token);
                            }
                            else
                            {
                                if (isLast)
                                {
                                    request.OnAudioComplete?.Invoke();
                                    audioCompleteFired = true;
                                }
                                // Playback ends by a short 150 ms tail before the next sentence
                                // replaces the bubble.
                                await UniTask.Delay(150, cancellationToken: token);
                            }
                        }
                        else
                        {
                            if (!startFired)
                            {
                                request.OnStart?.Invoke();
                                startFired = true;
                            }
                            while (currentBubble != null)
                                await UniTask.Yield(token);
                            if (isLast)
                            {
                                request.OnAudioComplete?.Invoke();
                                audioCompleteFired = true;
                            }
                        }
                    }
                    else if (!request.StageAction && synthesis?.Clip != null && synthIndex < synthesis.CharacterEndTimesSeconds.Length)
                    {
                        var (startTime, endTime, nextIndex) = VoiceUtils.ExtractSentenceTiming(synthesis, synthIndex, sentences[i]);
                        synthIndex = nextIndex;

                        currentBubble.Play(new TimedAudioClip { Clip = synthesis.Clip, StartTime = startTime, EndTime = endTime }, sentences[i], request.Character);
                        if (!startFired)
                        {
                            request.OnStart?.Invoke();
                            startFired = true;
                        }
                        if (isLast)
                        {
                            // The callback fires when the audio slice ends, before the bubble
                            // closes. For example, a slice from 1.2 s to 3.7 s waits 2500 ms.
                            await UniTask.Delay((int)((endTime - startTime) * 1000), cancellationToken: token);
                            request.OnAudioComplete?.Invoke();
                            audioCompleteFired = true;
                        }
                        while (currentBubble != null)
                            await UniTask.Yield(token);
                    }
                    else
                    {
                        if (!startFired)
                        {
                            request.OnStart?.Invoke();
                            startFired = true;
                        }
                        while (currentBubble != null)
                            await UniTask.Yield(token);
                        if (isLast)
                        {
                            request.OnAudioComplete?.Invoke();
                            audioCompleteFired = true;
                        }
                    }
                }
            }
            finally
            {
                // All players are stopped, including ones the cascade launched for sentences never
                // shown because of cancellation or a halt.
                if (streamingPlayers != null)
                    foreach (var p in streamingPlayers)
                        p?.Stop();
            }
        }
        finally
        {
            // This guarantees the audio callback fires exactly once, whether the request ended by
            // cancellation, an exception, an early return or null text.
            if (!audioCompleteFired)
                request.OnAudioComplete?.Invoke();
            DestroyCurrentBubble();
            Singleton<SpeechController>.Obj?.ClearSpeakerFocus();
            IsNonBlockingSpeech = false;
        }
    }

    /// <summary>
    /// Walks all sentences in order, launching synthesis for each, and waiting for sentence N's first audio
    /// chunk before launching sentence N+1. The displayed bubble of sentence N can therefore overlap sentence
    /// N+1's synthesis, eliminating the inter-sentence synthesis stall (26N1).
    /// The entry slot for sentence N is populated before awaiting sentence N's readiness, so readiness can
    /// be awaited from the display loop without missing the field.
    /// </summary>
    static async UniTaskVoid StageStreamingCascade(
        List<string> sentences,
        ITtsGenerator ttsClient,
        string voiceId,
        string performance,
        List<StreamingAudioPlayer> players,
        Action onDone,
        CancellationToken token)
    {
        try
        {
            for (int i = 0; i < sentences.Count; i++)
            {
                // The cascade shares the request token, so skipping or clearing stops any further
                // launches.
                if (token.IsCancellationRequested) return;

                float sw = Time.realtimeSinceStartup;
                TTSStaging($"Cascade[{i}/{sentences.Count}]: launching synthesis");
                var player = ttsClient.SynthesizeStreaming(sentences[i], voiceId, performance: performance, cancellationToken: token) as StreamingAudioPlayer;
                players[i] = player;

                // Each launch waits for the previous sentence's first chunk. The last sentence has
                // no successor, so it is not awaited.
                if (i < sentences.Count - 1 && player != null)
                {
                    var timeoutTask = UniTask.Delay(TtsTimeoutMs, cancellationToken: token);
                    var readyTask = UniTask.WaitUntil(() => player.IsReadyToPlay || player.HasError, cancellationToken: token);
                    int w = await UniTask.WhenAny(readyTask, timeoutTask);
                    TTSStaging($"Cascade[{i}]: first-chunk wait {Time.realtimeSinceStartup - sw:F2}s (timeout={w == 1}, error={player.HasError})");
                    // After a timeout or error the cascade stops launching. onDone then lets the
                    // display loop show the remaining sentences as text only.
                    if (w == 1 || player.HasError) return;
                }
            }
        }
        catch (OperationCanceledException) { }
        finally { onDone(); }
    }

    static Func<Vector2> BuildPositionProvider(SpeechRequest request)
    {
        if (request.CustomPositionProvider != null)
            return request.CustomPositionProvider;

        string character = request.Character;

        // Background speech always follows its character. Blocking speech follows the character
        // only while the camera is still, and otherwise sits at a fixed point near the bottom.
        if (request.NonBlocking)
            return () =>
            {
                if (TextUtils.IsSet(character))
                    return Singleton<GameManager>.Obj.GetCharacterPositionScreen(character);
                // With no speaker, the bubble sits at a fixed point. On a 1920x1080 screen that is
                // (960, 216) in screen space, measured from the bottom.
                return new Vector2(Screen.width * 0.5f, Screen.height * 0.2f);
            };

        return () =>
        {
            if (!TextUtils.IsSet(character))
                return new Vector2(Screen.width * 0.5f, Screen.height * 0.2f);
            if (SpeechBubbleCameraMotion.IsMainCameraStationary)
                return Singleton<GameManager>.Obj.GetCharacterPositionScreen(character);
            return new Vector2(Screen.width * 0.5f, Screen.height * 0.1f);
        };
    }

    static async UniTask<string> ResolveVoiceId(string customVoiceId, string character)
    {
        string voiceId = customVoiceId;
        TTS($"ResolveVoiceId: custom='{voiceId}', character='{character}'");

        // The narrator and lines with no speaker skip the character lookup and go straight to the
        // narrator fallback.
        if (!TextUtils.IsSet(voiceId) && TextUtils.IsSet(character) && !character.Equals("narrator", StringComparison.OrdinalIgnoreCase))
        {
            var dfObj = Singleton<GameManager>.Obj.FindByLooseName(character, true);
            if (dfObj?.AIVisualCharacter != null)
            {
                voiceId = await dfObj.AIVisualCharacter.Voice.GetVoiceIdAsync(dfObj.AIVisualCharacter.Name);
                TTS($"ResolveVoiceId: character '{character}' -> {dfObj.Name} -> {voiceId}");
            }
        }

        // When nothing resolves and the game has no narrator voice, the result stays unset and the
        // request plays without audio.
        if (!TextUtils.IsSet(voiceId))
        {
            // fallback to narrator voice only when truly no character is speaking
            if (AIGameDefinition.CurrentGame?.StoryBrief?.Intro?.NarratorVoice is { } np)
            {
                voiceId = await np.GetVoiceIdAsync("Narrator");
                TTS($"ResolveVoiceId: narrator fallback -> {voiceId}");
            }
        }

        TTS($"ResolveVoiceId: final={voiceId}");
        return voiceId;
    }

    // kill the current bubble
    void DestroyCurrentBubble()
    {
        if (currentBubble == null) return;

        // The streaming player is released before the object is destroyed. HandleBubbleDestroyed
        // then ignores this bubble because currentBubble is cleared right after.
        currentBubble.DisposeStreamingPlayer();
        Destroy(currentBubble.gameObject);
        currentBubble = null;
    }
}
