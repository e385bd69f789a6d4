/*
 * Drives an NPC's own activity by cycling through a list of behaviours built from its story data,
 * ticking one of them at a time from Update. Setup waits until room objects are registered. It
 * then gathers the sibling controllers into a shared BehaviorContext and subscribes to GameFlow
 * conversation events. The state field overrides the behaviours: Scripted and
 * InitiatingConversation stop ticking, and in any other state the public State reports the active
 * behaviour's own state. Pause stops the current behaviour when a conversation involving this NPC
 * begins, and Resume returns the NPC to Idle after a 1.5-second delay that can be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanriNia;
using Behaviour.NPC;
using Behaviour.NPC.Internal;
using Cysharp.Threading.Tasks;
using Gameplay.Animations.Playables;
using Gameplay.Controllers.Internal;
using UnityEngine;
using AILib;
using PelnoRo;

public class NPCBehaviour : MonoBehaviour, PelnoRoObj.IWatchPelnoRo, ISubscriber, IDebugNPC {
    public enum NpcState {
        Idle,
        Moving,
        Working,
        Waiting,
        Scripted,
        InitiatingConversation,
        Conversing,
        Sitting
    }

    private PelnoRoObj pelnoRoObj;
    private MoveController moveController;
    private NPCJobController jobController;
    private NPCConversationController conversationController;
    private SittingController sittingController;
    private WorkingController workingController;

    private List<INPCBehavior> behaviors;
    private INPCBehavior activeBehavior;
    private int nextBehaviorIndex;
    private BehaviorContext behaviorContext;

    private NpcState state = NpcState.Idle;
    private bool inited;

    List<Action> ISubscriber.UnsubscribeActions { get; set; }

    /// <summary>
    /// Reports the active behaviour's state while one runs and falls back to the field otherwise.
    /// IsScripted and IsInitiatingConversation read the field directly, because entering those
    /// modes clears the active behaviour.
    /// </summary>
    public NpcState State => activeBehavior?.CurrentState ?? state;
    public bool IsWorking => State == NpcState.Working;
    public bool IsScripted => state == NpcState.Scripted;
    public bool IsInitiatingConversation => state == NpcState.InitiatingConversation;

    /// <summary>
    /// Owned by the latest Resume call. Cancelling it aborts a pending return to Idle.
    /// </summary>
    private CancellationTokenSource resumeAfterConversationCts;

    public void OnPelnoRoObjSetup(PelnoRoObj obj) {
        pelnoRoObj = obj;
        // Runs TryInitialize at once if room objects are already registered, or later when they
        // are. The inited flag makes a repeated call do nothing.
        RoomManager.RoomObjectsRegistered.RunIfOrWhenInitialized(this, TryInitialize);
    }

    private void TryInitialize() {
        if (inited) return;

        moveController = GetComponent<MoveController>();
        jobController = GetComponent<NPCJobController>();
        sittingController = GetComponent<SittingController>();
        workingController = GetComponent<WorkingController>();
        conversationController = GetComponent<NPCConversationController>();

        // Both controllers receive the object before BuildBehaviors reads jobController.HasJobs,
        // which depends on the jobs that Init collects.
        jobController.Init(pelnoRoObj);
        conversationController.Init(pelnoRoObj);

        behaviorContext = new BehaviorContext {
            PelnoRoObj = pelnoRoObj,
            MoveController = moveController,
            AnimPlayer = GetComponentInChildren<CharacterAnimationPlayer>(),
            SittingController = sittingController,
            JobController = jobController,
            ConversationController = conversationController,
            WorkingController = GetComponent<WorkingController>(),
            Transform = transform
        };

        BuildBehaviors();

        inited = true;
        GameFlow.ConversationStarted += HandleConversationStarted;
        GameFlow.ConversationEnded += HandleConversationEnded;
    }

    private void BuildBehaviors() {
        var story = pelnoRoObj?.AIStory as AIStoryCharacterNPC;
        // Uses the story's behaviour list when it has at least one entry. A null story, a null
        // list or an empty list makes the lifted Count comparison false, so every NPCBehaviorType
        // value is used instead.
        var types = story?.Behaviors?.Count > 0 ? story.Behaviors : EnumUtils.Entries<NPCBehaviorType>();
        behaviors = types.Select(t => t.MakeBehavior()).ToList();

        // Job behaviours are removed for NPCs without usable jobs, so the rotation never picks
        // them.
        if (!jobController.HasJobs) {
            behaviors.RemoveAll(b => b is JobBehavior);
        }
    }

    private void OnDestroy() {
        resumeAfterConversationCts?.Cancel();
        SubscriptionTracker.UnsubscribeAll(this);
        GameFlow.ConversationStarted -= HandleConversationStarted;
        GameFlow.ConversationEnded -= HandleConversationEnded;
    }

    /// <summary>
    /// Entering scripted mode stops the current behaviour and halts ticking. Leaving it only resets
    /// the state to Idle, and TickBehaviour then enters the next behaviour in the rotation.
    /// Repeating the current setting does nothing.
    /// </summary>
    public void SetScriptedMode(bool enabled) {
        if (enabled) {
            if (state == NpcState.Scripted) return;
            StopActiveBehavior();
            state = NpcState.Scripted;
        }
        else {
            if (state != NpcState.Scripted) return;
            state = NpcState.Idle;
        }
    }

    private void HandleConversationStarted(GameObject target) {
        // Every subscribed NPC receives the event; only the NPC whose hierarchy contains the
        // target reacts.
        if (target.GetComponentInParent<NPCBehaviour>() != this) return;
        Pause();
    }

    private void HandleConversationEnded(GameObject target) {
        if (target.GetComponentInParent<NPCBehaviour>() != this) return;
        Resume();
    }

    public void Pause() {
        // A new conversation first cancels any pending return to Idle. Scripted mode takes
        // precedence and is left untouched, and a second Pause while already paused changes
        // nothing.
        CancelPendingResumeAfterConversation();
        if (state == NpcState.Scripted || state == NpcState.InitiatingConversation) return;

        conversationController?.OnInitiatorPaused();
        StopActiveBehavior();
        state = NpcState.InitiatingConversation;
    }

    public void Resume() {
        resumeAfterConversationCts?.Cancel();
        resumeAfterConversationCts = new CancellationTokenSource();
        var cts = resumeAfterConversationCts;
        // Each call cancels the previous source's delay, so only the latest Resume can switch the
        // state back to Idle.
        ResumeAsync(cts).Forget();
    }

    private void CancelPendingResumeAfterConversation() {
        resumeAfterConversationCts?.Cancel();
    }

    private async UniTaskVoid ResumeAsync(CancellationTokenSource cts) {
        try {
            // The state is checked both before and after the 1500 ms wait. If a new Pause or
            // Resume cancels the token, or SetScriptedMode changes the state during the wait, the
            // NPC stays as it is.
            if (state != NpcState.InitiatingConversation) return;
            await UniTask.Delay(1500, cancellationToken: cts.Token);
            if (state != NpcState.InitiatingConversation) return;
            state = NpcState.Idle;
        }
        catch (OperationCanceledException) {
        }
        finally {
            // Only the task that still owns the field clears it, so a newer Resume's source is
            // never nulled; each task disposes its own source.
            if (resumeAfterConversationCts == cts) {
                resumeAfterConversationCts = null;
                cts.Dispose();
            }
            else {
                cts.Dispose();
            }
        }
    }

    private void Update() {
        if (!inited) return;
        TickBehaviour();
    }

    private void TickBehaviour() {
        if (state == NpcState.Scripted || state == NpcState.InitiatingConversation) return;

        // Hold off while a sit / stand transition is in progress.
        if (IsInPhysicalTransition()) return;

        if (activeBehavior == null) {
            if (behaviors.Count == 0) return;
            // Round-robin selection: with three behaviours and nextBehaviorIndex 2, behaviour 2 is
            // entered and the index wraps to 0. The modulo on the read also keeps the index in
            // range if the list shrank.
            activeBehavior = behaviors[nextBehaviorIndex % behaviors.Count];
            nextBehaviorIndex = (nextBehaviorIndex + 1) % behaviors.Count;
            activeBehavior.Enter(behaviorContext);
        }

        // A completed behaviour is cleared so that the next frame enters the following one; an
        // unfinished behaviour is ticked again on the next frame.
        if (activeBehavior.Tick(Time.deltaTime) == BehaviorStatus.Complete) {
            activeBehavior = null;
        }
    }

    /// <summary>Only wander / relax.</summary>
    public void ForceRelaxOnly() {
        // If the NPC is already relax-only, the running relax behaviour is not interrupted.
        if (behaviors.Count == 1 && behaviors[0] is RelaxBehavior) return;
        StopActiveBehavior();
        behaviors = new List<INPCBehavior> { NPCBehaviorType.Relaxing.MakeBehavior() };
        nextBehaviorIndex = 0;
        state = NpcState.Idle;
    }

    /// <summary>Only jobs (no relax). No-op if the NPC has no jobs.</summary>
    public void ForceJobsOnly() {
        // An NPC without jobs keeps its current rotation instead of receiving a job-only list.
        if (!jobController.HasJobs) return;
        if (behaviors.Count == 1 && behaviors[0] is JobBehavior) return;
        StopActiveBehavior();
        behaviors = new List<INPCBehavior> { NPCBehaviorType.ProductiveJobs.MakeBehavior() };
        nextBehaviorIndex = 0;
        state = NpcState.Idle;
    }

    private bool IsInPhysicalTransition() {
        return sittingController != null && sittingController.IsTransitioning;
    }

    /// <summary>
    /// Besides stopping the behaviour, this also halts movement and has the working controller
    /// restore its item, so the next mode starts from a standing NPC.
    /// </summary>
    private void StopActiveBehavior() {
        activeBehavior?.Stop();
        activeBehavior = null;
        moveController?.StopMoving();
        workingController?.ForceRestoreItem();
    }

    // ─── IDebugNPC ───────────────────────────────────────────
    INPCBehavior IDebugNPC.ActiveBehavior => activeBehavior;
    IReadOnlyList<INPCBehavior> IDebugNPC.AllBehaviors => behaviors;
    int IDebugNPC.NextBehaviorIndex => nextBehaviorIndex;
    void IDebugNPC.ForceJobsOnly() => ForceJobsOnly();

    /// <summary>
    /// Called when a gameplay step unlocks. If an open step names the current job target, a running
    /// job behaviour is stopped. The job itself is aborted whichever behaviour is active, which
    /// releases the target's reservation.
    /// </summary>
    public void InterruptJobForOpenStepConflict() {
        if (!inited || jobController == null || !jobController.IsCurrentTargetNeededByStep()) return;
        if (activeBehavior is JobBehavior) StopActiveBehavior();
        jobController.AbortCurrentJobForOpenStepConflict();
    }
}
