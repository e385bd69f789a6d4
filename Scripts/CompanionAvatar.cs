/*
 * Drives the companion character's body, voice and face: it picks a TTS voice once the AI stack is
 * ready, wires the voice audio source into Oculus lip sync, and maps speech, emotions,
 * expressions, look targets and arm reaches onto the animation player, FLook and FinalIK. A
 * generation "turn" acts as a shared lock: while isGenerationTurnInProgress is set, state changes,
 * look-target changes and reaches are ignored, and emotions other than Turn are held back until
 * EndGeneration. Speech is serialized through one completion source, so only the newest
 * ForgeSpeaks call resets to Idle and raises DoneSpeakingEvent.
 */
using System;
using System.Collections.Generic;
using AILib;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using FIMSpace.FLook;
using RootMotion.FinalIK;
using UnityEngine;

public class CompanionAvatar : MonoBehaviour, ISubscriber
{
  [SerializeField]
  private CompanionAnimationPlayer animationPlayer;
  public SkinnedMeshRenderer       SkinnedMeshRenderer;
  public FLookAnimator             LookAnimator;
  public LimbIK                    rightArmIK;
  public LimbIK                    leftArmIK;

  /// <summary>
  /// Emotes that TriggerEmotion drops while IsConjuring is true.
  /// </summary>
  private static readonly HashSet<DraveVexAnimation> conjuringSuppressed = new()
    {DraveVexAnimation.Welcome, DraveVexAnimation.Stretch};

  public  List<Action> UnsubscribeActions { get; set; }
  /// <summary>
  /// Reports false when no IsSpeakingFunc has been assigned.
  /// </summary>
  public  bool         IsSpeaking         => IsSpeakingFunc?.Invoke() ?? false;
  public  string       ForgeVoiceID       => voiceId;

  public bool IsConjuring { get; set; }

  [Header("LipSync Handlers")]
  [SerializeField]
  private GameObject salsaHandler;

  [SerializeField]
  private GameObject oculusHandler;

  /// <summary>
  /// Arguments are message, summary, emotion, a callback that switches to the Talking state, and a
  /// callback that ends the speech; ForgeSpeaks waits for that second callback.
  /// </summary>
  public Action<string, string, DraveVexAnimation, Action, Action> DisplaySpeechEvent;
  public Action                       DoneSpeakingEvent;
  public Func<bool>                   IsSpeakingFunc;
  public bool                         WaitForSpeechCompletion;
  private string                      voiceId;
  private UniTaskCompletionSource     currentSpeechCompletionSource;
  private Transform                   defaultLookTarget;
  private Quaternion idleRotation;
  private bool                        isGenerationTurnInProgress;
  private DraveVexAnimation        queuedEmotionAfterTurn;

  [SerializeField]
  private float                       reachAmount = 1f;

  public void Start()
  {
    // The look target and rotation present at Start become the defaults that EndGeneration and
    // ReturnToIdle restore.
    defaultLookTarget                     = LookAnimator.ObjectToFollow;
    idleRotation                          = transform.rotation;
    // The voice is chosen by the concrete TTS generator type, and any other generator supplies its
    // own DefaultVoiceId; until AIManager initializes, voiceId stays null.
    AIManager.Init.RunIfOrWhenInitialized(this, () => voiceId =
      AISwitchboard.Obj.ForgeTtsGenerator switch
      {
        ElevenlabsClient => "pWqK0q9aD0T7DKaRSSEK",
        HumeClient => "b10e0ba4-98a5-4e3c-b83b-12bbf041d9f4",
        _ => AISwitchboard.Obj.ForgeTtsGenerator.DefaultVoiceId
      });

    InitializeLipSyncHandler();
  }

  private void InitializeLipSyncHandler()
  {
    // Get the dedicated lipsync voice source
    AudioSource lipsyncSource = AudioManager.Obj.Sources.GetSource(AudioSourceType.Voice);

    // Activate the Oculus handler

    salsaHandler.SetActive(false);
    // Only the Oculus handler is active; the SALSA object is switched off so the two don't both
    // drive the mouth.
    oculusHandler.SetActive(true);
    // Each call adds another AudioSourceProcessor to the voice source's GameObject, so this runs
    // once from Start.
    AudioSourceProcessor processor = lipsyncSource.gameObject.AddComponent<AudioSourceProcessor>();
    processor.lipsyncContext                 = oculusHandler.GetComponent<OVRLipSyncContext>();

    processor.lipsyncContext.audioSource     = lipsyncSource;
  }

  public void SetState(DraveVexState state)
  {
    // A generation turn owns the body, so base-state changes are dropped rather than queued.
    if (isGenerationTurnInProgress)
      return;

    // Map character state to animation state
    animationPlayer.SetBase(state.ToString());
  }

  /// <summary>
  /// Pulses one blend shape up to full weight and back down, splitting duration evenly; duration 1
  /// gives 0.5s rising to 100 and 0.5s falling to 0, and the await ends after both.
  /// </summary>
  public async UniTask SetExpression(DraveVexExpression expression, float duration)
  {
    // Relies on each DraveVexExpression value matching a blend shape index on
    // SkinnedMeshRenderer.
    int blendShapeIndex = (int) expression;
    Sequence      sequence        = DOTween.Sequence();

    sequence.Append(DOTween.To(() => SkinnedMeshRenderer.GetBlendShapeWeight(blendShapeIndex),
                               x => SkinnedMeshRenderer.SetBlendShapeWeight(blendShapeIndex, x), 100,
                               duration / 2).SetEase(Ease.InOutQuad));
    sequence.Append(DOTween.To(() => SkinnedMeshRenderer.GetBlendShapeWeight(blendShapeIndex),
                               x => SkinnedMeshRenderer.SetBlendShapeWeight(blendShapeIndex, x), 0f,
                               duration / 2).SetEase(Ease.InOutQuad));

    await sequence.AsyncWaitForCompletion();
  }

  public void TriggerEmotion(DraveVexAnimation emotion)
  {
    // `None` has no animation to play; silently skip it.
    if (emotion == DraveVexAnimation.None)
      return;

    // Suppress specific emotes during conjuring to avoid visual conflicts.
    if (IsConjuring && conjuringSuppressed.Contains(emotion))
      return;

    // Only the latest held emotion survives: two calls during a turn leave just the second one
    // queued. Turn itself is let through.
    if (isGenerationTurnInProgress
     && emotion != DraveVexAnimation.Turn)
    {
      queuedEmotionAfterTurn = emotion;
      return;
    }

    // Arms are eased out of IK first so a pointing pose doesn't blend into the one-shot.
    DisableArmIK();
    animationPlayer.PlayOneShot(emotion.ToString());
  }

  public void TriggerDelayedEmotion(string message, DraveVexAnimation emotion)
  {
    // The message is not used here; the call just forwards the emotion.
    if (emotion == DraveVexAnimation.None)
      return;

    TriggerEmotion(emotion);
  }

  public async UniTask ForgeSpeaks(string             message, string summary, DraveVexAnimation emotion = DraveVexAnimation.None,
                                   DraveVexExpression expression = DraveVexExpression.None)
  {
    // With no speech display listener, nothing is shown and no completion or DoneSpeakingEvent
    // follows.
    if (DisplaySpeechEvent == null)
      return;

    // When this is false, a new speech replaces the field without waiting, and the older call's
    // finally block no longer matches, so only the newest call resets to Idle.
    if (WaitForSpeechCompletion && currentSpeechCompletionSource != null)
      await currentSpeechCompletionSource.Task;

    currentSpeechCompletionSource                    = new();
    // The local copy lets the done callback complete this speech's own source even after the field
    // is replaced or cleared.
    UniTaskCompletionSource completionSource         = currentSpeechCompletionSource;

    try
    {
      DisplaySpeechEvent(message, summary, emotion,
                         () => SetState(DraveVexState.Talking),
                         () => completionSource.TrySetResult());
      await completionSource.Task;
    }
    finally
    {
      // InterruptSpeech nulls the field, so an interrupted speech skips DoneSpeakingEvent here and
      // InterruptSpeech does the Idle reset itself.
      if (currentSpeechCompletionSource == completionSource)
      {
        currentSpeechCompletionSource = null;
        SetState(DraveVexState.Idle);
        DoneSpeakingEvent?.Invoke();
      }
    }
  }

  public void InterruptSpeech()
  {
    if (currentSpeechCompletionSource != null)
    {
      currentSpeechCompletionSource.TrySetResult();
      currentSpeechCompletionSource = null;
    }

    SetState(DraveVexState.Idle);
    AudioManager.Obj?.Sources?.Stop(AudioSourceType.Voice);
  }

  [ContextMenu("Generation")]
  public void BeginGeneration()
  {
    if (GameConfig.Obj?.DebugOpts?.Companion is true)
      Debug.Log("[Forge:Facing] BeginGeneration");

    // Clears any emotion left from an earlier turn before the lock is taken.
    queuedEmotionAfterTurn = DraveVexAnimation.None;
    isGenerationTurnInProgress = true;
    // A null target releases the head so it doesn't track the old target while the body turns.
    LookAnimator.SetLookTarget(null);
    animationPlayer.PlayOneShot(DraveVexAnimation.Turn.ToString());
  }

  public async UniTask EndGeneration()
  {
    if (GameConfig.Obj?.DebugOpts?.Companion is true)
      Debug.Log("[Forge:Facing] EndGeneration");

    // EndGeneration retracts the arms before waiting.
    DisableArmIK();

    // Wait until the companion actually completes the Turn animation, so
    // we don't snap back while the turn is still playing.
    await UniTask.WaitUntil(() => !animationPlayer.IsPlayingOneShot,
                            PlayerLoopTiming.Update);

    // The lock is released only after the one-shot finishes, checked each Update, so nothing cuts
    // into the turn.
    isGenerationTurnInProgress = false;
    LookAnimator.SetLookTarget(defaultLookTarget);

    if (GameConfig.Obj?.DebugOpts?.Companion is true)
      Debug.Log("[Forge:Facing] EndGeneration complete");

    if (queuedEmotionAfterTurn == DraveVexAnimation.None)
      return;

    DraveVexAnimation queuedEmotion = queuedEmotionAfterTurn;
    queuedEmotionAfterTurn = DraveVexAnimation.None;
    // Replays the emotion held during the turn now that the lock is off; it still passes
    // TriggerEmotion's None and conjuring checks.
    TriggerEmotion(queuedEmotion);
  }

  public void ReturnToIdle(float duration = 0.8f)
  {
    // Releases the lock without waiting for the animation and without playing any queued emotion.
    isGenerationTurnInProgress = false;
    DisableArmIK();
    LookAnimator.SetLookTarget(defaultLookTarget);
    transform.DORotateQuaternion(idleRotation, duration).SetEase(Ease.InOutSine);
  }

  private void DisableArmIK()
  {
    RetractArm(rightArmIK);
    RetractArm(leftArmIK);
  }

  private void RetractArm(LimbIK ik)
  {
    if (ik == null || !ik.enabled)
      return;

    // Passing false kills a running reach sequence where it stands instead of jumping it to its
    // end, so the weight eases down from its current value.
    DOTween.Kill(ik, false);
    DOTween.To(() => ik.solver.IKPositionWeight,
               x => ik.solver.IKPositionWeight = x,
               0f, 0.3f)
           .SetTarget(ik)
           .SetEase(Ease.InQuad)
           .OnComplete(() => ik.enabled = false);
  }

  public void SetLookAtTarget(Transform target)
  {
    if (isGenerationTurnInProgress)
      return;

    LookAnimator.SetLookTarget(target);
  }

  public void ReachToTarget(Transform target, float reachDuration,
                            float holdDuration, float retractDuration,
                            Action onReached = null)
  {
    if (isGenerationTurnInProgress)
      return;

    // Side test in the companion's own frame: a target 1 unit to its left gives a dot of -1 and
    // uses the left arm; exactly zero counts as right.
    float dotProduct = Vector3.Dot(target.position - transform.position, transform.right);
    LimbIK ik        = dotProduct < 0 ? leftArmIK : rightArmIK;

    if (ik == null)
      return;

    animationPlayer.PlayOneShot(dotProduct < 0 ? "PointLeft" : "PointRight");

    // Tweens are tied to the IK component through SetTarget, so this Kill and the one in
    // RetractArm stop any earlier reach or retract on the same arm.
    DOTween.Kill(ik, false);
    ik.solver.target           = target;
    ik.solver.IKPositionWeight = 0f;
    ik.enabled                 = true;

    var sequence = DOTween.Sequence().SetTarget(ik);
    sequence.Append(DOTween.To(() => ik.solver.IKPositionWeight,
                               x => ik.solver.IKPositionWeight = x,
                               reachAmount, reachDuration)
                        .SetEase(Ease.OutQuad));

    if (onReached != null)
      sequence.AppendCallback(() => onReached());

    sequence.AppendInterval(holdDuration);
    sequence.Append(DOTween.To(() => ik.solver.IKPositionWeight,
                               x => ik.solver.IKPositionWeight = x,
                               0f, retractDuration)
                        .SetEase(Ease.InQuad));

    // The IK is switched off only after the weight is back at 0, leaving the animation fully in
    // control.
    sequence.OnComplete(() => ik.enabled = false);
  }

  [SerializeField]
  private DraveVexAnimation emotion;

  /// <summary>
  /// Editor menu hook that plays the emotion chosen in the serialized field.
  /// </summary>
  [ContextMenu(nameof(TriggerEmotion))]
  void TriggerEmotion() => TriggerEmotion(emotion);
}
