/*
 * Chooses and times an NPC's jobs; each job names a target object that the NPC works at for a set
 * duration. TryBeginNextJob scans the usable jobs in round-robin order from a saved index. It
 * skips targets that are missing or inactive in the current room, far from the NavMesh, claimed by
 * another controller, or named by an open gameplay step, and it claims the first target that
 * passes. OnArrivedAtTarget starts the work timer, and TickWorking counts it down and releases the
 * claim when the time runs out. A static list of enabled controllers lets each step unlock
 * interrupt conflicting jobs, and the current job also feeds the speech context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriNia;
using UnityEngine;
using UnityEngine.AI;
using AILib;

public class NPCJobController : MonoBehaviour {
    /// <summary>
    /// Kept up to date by OnEnable and OnDisable, so only enabled controllers are visited when a
    /// step unlocks.
    /// </summary>
    private static readonly List<NPCJobController> ActiveForOpenStepReactions = new();

    [SerializeField, Tooltip("Name of the current job (from AIStoryCharacterNPC.Jobs).")]
    private string currentJobName;

    private int currentJobIndex;
    private float workTimeRemaining;
    private NPCJob[] jobs;
    private NPCJob currentJob;
    private PelnoRoObj pelnoRoObj;
    private PelnoRoObj currentTarget;
    private WorkingController workingController;

    private const float NavMeshReachMaxDist = 2f;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void RegisterSpeechContextProvider() {
        SpeechController.GetAdditionalContext = GetJobContext;
        GameplayStepsManager.StepUnlockedEvent += OnAnyStepUnlockedForJobs;
    }

    private static void OnAnyStepUnlockedForJobs(AIStep _) {
        // Iterates over a copy so that an OnDisable during the loop cannot change the list being
        // enumerated. Destroyed or disabled controllers are skipped.
        foreach (NPCJobController ctrl in ActiveForOpenStepReactions.ToArray()) {
            if (ctrl == null || !ctrl.isActiveAndEnabled) continue;
            ctrl.GetComponent<NPCBehaviour>()?.InterruptJobForOpenStepConflict();
        }
    }

    private void OnEnable() {
        ActiveForOpenStepReactions.Add(this);
    }

    private void OnDisable() {
        ActiveForOpenStepReactions.Remove(this);
    }

    private static string GetJobContext(AIStoryCharacterNPC character) {
        // Returns an empty string when the character has no current job (CurrentJobIndex is -1
        // between jobs) or when the index is out of range.
        if (character == null || character.CurrentJobIndex < 0 || character.Jobs == null ||
            character.CurrentJobIndex >= character.Jobs.Count) return "";
        string rawTarget = (string)character.Jobs[character.CurrentJobIndex].TargetItem;
        // Uses the object's visual name in the prompt when there is one, and falls back to the raw
        // target name.
        string displayTarget = GameManager.Obj.NameToObject.GetOrDefault(rawTarget)?.AIVisual?.VisualName ?? rawTarget;
        return
            $"\n\nCurrent background activity for {((AIStoryElementBase)character).Name}: they are currently interacting with the object '{displayTarget}'. If the player asks what they are doing or why they are here, explain this current task and their purpose for working with that object in your response.";
    }

    public void Init(PelnoRoObj obj) {
        pelnoRoObj = obj;
        workingController = obj.gameObject.GetOrAddComponent<WorkingController>();
        // The filtered array is built once here. Jobs with a null or empty TargetItem are dropped,
        // so HasJobs counts only usable entries.
        jobs = GetJobs();
        if (jobs.Length == 0) Debug.Log("NPCJobController.Init: No jobs found for " + pelnoRoObj.Name);
    }

    private void OnDestroy() {
        ReleaseTarget();
    }

    // ─── Public helpers ─────────────────────────────────────────
    public NPCJob[] JobsArray => jobs ?? Array.Empty<NPCJob>();

    private IEnumerable<NPCJob> Jobs => (pelnoRoObj?.AIStory as AIStoryCharacterNPC)?.Jobs ?? Enumerable.Empty<NPCJob>();
    public bool HasJobs => JobsArray.Length > 0;

    private NPCJob[] GetJobs() {
        return Jobs.Where(j => j != null && j.TargetItem != null && !string.IsNullOrEmpty((string)j.TargetItem)).ToArray();
    }

    /// <summary>Tries to begin the next viable job. Returns target + job on success.</summary>
    public bool TryBeginNextJob(out PelnoRoObj target, out NPCJob job) {
        target = null;
        job = null;

        NPCJob[] available = JobsArray;
        if (available.Length == 0) return false;

        // Visits each job once, starting at the saved index: with four jobs and currentJobIndex 6,
        // the order is 2, 3, 0, 1. The query is lazy, so ValidateTarget runs only until a job
        // passes every filter.
        int start = currentJobIndex % available.Length;
        var pick = Enumerable.Range(0, available.Length)
            .Select(i => available[(start + i) % available.Length])
            .Where(j => j != null)
            .Select(j => (job: j, target: ValidateTarget(j)))
            .Where(x => x.target != null && !TargetReservations.IsClaimed(x.target, this))
            .Where(x => !IsTargetNeededByOpenStepAndTabletop(x.target, x.job))
            .FirstOrDefault();

        // FirstOrDefault on a value tuple gives (null, null) when no job qualifies, hence the null
        // check on the job.
        if (pick.job == null) return false;

        ClaimTarget(pick.target);
        // The next search starts after the chosen job. The stored value can equal the array length
        // and is wrapped by the modulo above.
        currentJobIndex = Array.IndexOf(available, pick.job) + 1;
        currentJob = pick.job;
        currentTarget = pick.target;
        currentJobName = pick.job.TargetItem?.ToString();
        workTimeRemaining = 0f;

        // The story keeps the index into its unfiltered Jobs list, which GetJobContext reads, not
        // the index into the filtered array.
        if (pelnoRoObj?.AIStory is AIStoryCharacterNPC c)
            c.CurrentJobIndex = c.Jobs?.IndexOf(pick.job) ?? -1;

        target = currentTarget;
        job = currentJob;
        return true;
    }

    /// <summary>Called when the NPC arrives at the target to start Working.</summary>
    public void OnArrivedAtTarget() {
        if (currentJob == null) return;
        // The timer starts only on arrival. Before that it holds 0, and a positive deltaTime would
        // finish the job on the first TickWorking call.
        workTimeRemaining = currentJob.DurationSeconds;
    }

    public NPCJob CurrentJob => currentJob;

    /// <summary>
    /// Live transform of the current job target, or null if no active target.
    /// </summary>
    public Transform CurrentTargetTransform => currentTarget ? currentTarget.transform : null;

    /// <summary>
    /// Skip to the next job without starting work.
    /// </summary>
    public void SkipToNextJob() {
        // Only moves the rotation start; the current job, target and claim are left as they are.
        currentJobIndex++;
    }

    public bool IsCurrentTargetNeededByStep() {
        return IsTargetNeededByOpenStepAndTabletop(currentTarget, currentJob);
    }

    /// <summary>
    /// Unlike TickWorking, this also stops the working animation and advances the rotation index
    /// once more. For example, after job 1 was chosen the index is 2, and an abort makes the next
    /// search start at job 3.
    /// </summary>
    public void AbortCurrentJobForOpenStepConflict() {
        UpdateWorking(false);
        ReleaseTarget();
        currentTarget = null;
        currentJob = null;
        currentJobName = string.Empty;
        workTimeRemaining = 0f;
        if (pelnoRoObj?.AIStory is AIStoryCharacterNPC c) c.CurrentJobIndex = -1;
        currentJobIndex++;
    }

    /// <summary>Tick the working timer. Returns true when the job is complete.</summary>
    public bool TickWorking(float deltaTime) {
        if (currentJob == null) return false;
        workTimeRemaining -= deltaTime;
        // Work counts as done only when the remaining time drops below zero: a 5-second job ticked
        // at 1 s per call completes on the sixth call.
        if (workTimeRemaining >= 0) return false;

        ReleaseTarget();
        currentTarget = null;
        currentJob = null;
        currentJobName = string.Empty;
        if (pelnoRoObj?.AIStory is AIStoryCharacterNPC c) c.CurrentJobIndex = -1;
        workTimeRemaining = 0f;
        return true;
    }

    // ─── Target validation ──────────────────────────────────────
    private PelnoRoObj ValidateTarget(NPCJob job) {
        if (job == null || pelnoRoObj == null) return null;

        PelnoRoObj target = GameManager.Obj.GetByName((string)job.TargetItem);

        UnityRoom room = RoomManager.Obj?.CurrentRoom;
        // If the lookup by name fails or finds an object that is inactive or outside the current
        // room, the room is searched for an active object with that name, and the job's TargetItem
        // is set to that object's name.
        if (room != null && (target == null || !target.gameObject.activeInHierarchy || !room.AllObjects.Contains(target))) {
            target = room.AllObjects.FirstOrDefault(
                o => o != null && o.gameObject.activeInHierarchy && o.Name == (string)job.TargetItem);
            if (target != null) job.TargetItem = (PelnoRoObjRef)target.Name;
        }

        // Without a current room, only existence and activity are checked; with one, the target
        // must also be among the room's objects.
        if (target == null || !target.gameObject.activeInHierarchy ||
            (room != null && !room.AllObjects.Contains(target))) {
            if (GameConfig.Obj?.DebugOpts?.Characters == true)
                Debug.Log(
                    $"No active room target found for '{job.TargetItem}' on {pelnoRoObj.Name}. Skipping job.");
            return null;
        }

        // The target must lie within 2 units of the NavMesh in any area.
        if (!NavMesh.SamplePosition(target.transform.position, out _, NavMeshReachMaxDist, NavMesh.AllAreas)) {
            if (GameConfig.Obj?.DebugOpts?.Characters == true)
                Debug.Log($"Target '{job.TargetItem}' is not near the NavMesh on {pelnoRoObj.Name}. Skipping job.");
            return null;
        }

        return target;
    }

    private bool IsTargetNeededByOpenStepAndTabletop(PelnoRoObj target, NPCJob job) {
        HashSet<string> stepTargets = GameplayStepsManager.GetOpenStepObjectNames();
        // A job conflicts when either the resolved object's name or the configured target name is
        // in the open-step set. Null and empty names are ignored, so a null target still has its
        // job name checked.
        return new[] { target?.Name, (string)job?.TargetItem }
            .Where(name => !string.IsNullOrEmpty(name))
            .Any(stepTargets.Contains);
    }

    // ─── Reservation ────────────────────────────────────────────
    private void ClaimTarget(PelnoRoObj newTarget) {
        // The previous target's reservation is dropped before the new one is claimed, because
        // ReleaseTarget still reads the old currentTarget here.
        ReleaseTarget();
        TargetReservations.Claim(newTarget, this);
    }

    private void ReleaseTarget() {
        TargetReservations.Release(currentTarget, this);
    }

    public void UpdateWorking(bool isWorking) {
        // Working starts only when there is a current target; a request without one falls through
        // to StopWorking.
        if (isWorking && currentTarget != null) {
            workingController.StartWorking(
                currentTarget,
                false,
                null,
                currentJob?.InteractAnimation,
                false);
        }
        else {
            workingController?.StopWorking();
        }
    }
}
