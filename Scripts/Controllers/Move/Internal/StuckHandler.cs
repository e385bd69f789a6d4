/*
 * Watches a character's recent motion each frame and reacts when it stalls or leaves the NavMesh.
 * Tick keeps a ten-slot ring of positions. Once the ring is full and net movement over it stays
 * under 0.05 while the character is not rotating, a stuck timer grows. After 0.5 s, collisions
 * with the blocker last reported through SetBlockingObject are ignored, or GaveUp is raised if
 * there is no such blocker. Ignored collisions come back once the character's bounds no longer
 * overlap the collider, or all at once through Reset. After 2 s off the NavMesh the character is
 * lerped over 0.5 s to the nearest NavMesh point, and the agent is warped there and sent on again.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Controllers.Move.Internal
{
    /// <summary>
    /// Detects when a character is stuck on something and fires an event
    /// so the interaction layer can decide how to respond.
    /// </summary>
    public class StuckHandler
    {
        readonly Transform transform;
        readonly CharacterController characterController;
        readonly NavMeshAgent navMeshAgent;

        readonly Vector3[] positionSamples = new Vector3[SAMPLE_COUNT];
        /// <summary>
        /// Colliders whose collisions with the CharacterController are currently ignored; while
        /// this set is non-empty, isBypassing stays true.
        /// </summary>
        readonly System.Collections.Generic.HashSet<Collider> bypassedColliders = new();
        int sampleIndex;
        bool samplesWarmedUp; // true once a full 10-sample cycle has been collected

        /// <summary>
        /// Set by SetBlockingObject and cleared when Tick finishes its stuck check without starting
        /// a bypass, so a blocker has to be reported again before each Tick to count.
        /// </summary>
        GameObject blockingObject;
        float stuckTime;
        float offMeshTime;

        /// <summary>
        /// Real-time stamp of the last give-up, or -1 until one happens.
        /// </summary>
        public float LastStuckTime { get; private set; } = -1f;
        bool isBypassing;

        const int SAMPLE_COUNT = 10;
        const float NET_MOVE_THRESHOLD = 0.05f; // below this = stuck
        const float STUCK_BYPASS_DELAY = 0.5f;  // faster bypass since CharacterController has no momentum
        const float OFF_MESH_WARP_DELAY = 2f;   // seconds off NavMesh before moving back
        const float OFF_MESH_SAMPLE_RADIUS = 10f; // max distance to search for NavMesh when off
        const float LERP_DURATION = 0.5f; // seconds to lerp back to NavMesh

        static bool Log => GameConfig.Obj.DebugOpts.Movement;

        // Short alias for log lines.
        string Name => transform.name;

        /// <summary>
        /// While isLerping is set, Tick only advances the slide back onto the NavMesh and skips
        /// every other check.
        /// </summary>
        bool isLerping;
        Vector3 lerpStart;
        Vector3 lerpTarget;
        float lerpProgress;

        /// <summary>Prevents stuck handling during forced movement.</summary>
        public bool ExternalControl { get; set; }

        public event Action GaveUp;

        /// <summary>
        /// stuckTime decays only gradually once motion resumes, so this can stay true for a short
        /// while after the character moves again.
        /// </summary>
        public bool IsStuck => isBypassing || stuckTime > 0f;

        public StuckHandler(Transform transform, CharacterController characterController, NavMeshAgent navMeshAgent)
        {
            this.transform = transform;
            this.characterController = characterController;
            this.navMeshAgent = navMeshAgent;

            // Seed samples with current position so the first tick is a no-op
            for (int i = 0; i < SAMPLE_COUNT; i++) positionSamples[i] = transform.position;
        }

        public void SetBlockingObject(GameObject blocker)
        {
            blockingObject = blocker;
        }

        public void Tick(Vector3 targetPosition, bool isRotating = false)
        {
            // Forced movement skips everything, including the lerp and the off-mesh timer, which
            // keep their values until the next normal Tick.
            if (ExternalControl) return;

            if (isLerping)
            {
                // Progress grows by deltaTime/0.5, so at 60 fps the slide back takes about 30
                // frames.
                lerpProgress += Time.deltaTime / LERP_DURATION;
                if (lerpProgress >= 1f)
                {
                    FinishLerpToNavMesh(targetPosition);
                    return;
                }
                transform.position = Vector3.Lerp(lerpStart, lerpTarget, lerpProgress);
                return;
            }

            // Agent is active but has left the NavMesh
            if (navMeshAgent.enabled && !navMeshAgent.isOnNavMesh)
            {
                offMeshTime += Time.deltaTime;

                if (Log && offMeshTime > 0.5f)
                    Debug.Log($"[Stuck] {Name} OFF NAVMESH  offMeshTime={offMeshTime:F1}/{OFF_MESH_WARP_DELAY}  pos={transform.position:F2}");

                // offMeshTime accumulates only while the character stays off the mesh; a single
                // tick on the NavMesh resets it.
                if (offMeshTime >= OFF_MESH_WARP_DELAY)
                    BeginLerpToNavMesh();
                return;
            }
            offMeshTime = 0f;

            // Clean up bypassed collisions when character is clear of all colliders
            if (bypassedColliders.Count > 0)
                CleanupBypassedColliders();

            // Store current position
            positionSamples[sampleIndex] = transform.position;
            // Writing and then advancing leaves sampleIndex on the oldest sample; wrapping to 0
            // marks the first full cycle.
            sampleIndex = (sampleIndex + 1) % SAMPLE_COUNT;
            if (sampleIndex == 0) samplesWarmedUp = true;

            // Only check stuck once we have a full 10-sample window
            if (samplesWarmedUp && NetDisplacement() < NET_MOVE_THRESHOLD && !isRotating)
            {
                // Example at 60 fps: after the 10-tick warm-up, about 30 stalled ticks reach the
                // 0.5 s delay.
                stuckTime += Time.deltaTime;

                if (Log && stuckTime > 0.1f && !Mathf.Approximately(stuckTime, Time.deltaTime + 0.1f))
                    Debug.Log($"[Stuck] {Name} stalled  stuckTime={stuckTime:F2}/{STUCK_BYPASS_DELAY}  netDisp={NetDisplacement():F3}  blocker={(blockingObject != null ? blockingObject.name : "none")}");

                if (stuckTime >= STUCK_BYPASS_DELAY)
                {
                    // Only a Collider on the reported GameObject itself can be bypassed; without
                    // one the handler gives up instead.
                    var blocker = blockingObject != null ? blockingObject.GetComponent<Collider>() : null;
                    if (blocker != null)
                    {
                        if (Log) Debug.Log($"[Stuck] {Name} BYPASS collision with {blockingObject.name}");
                        BeginBypass(blocker);
                        return;
                    }
                    else
                    {
                        Debug.Log($"[Stuck] {Name} GAVE UP — no blocker to bypass  pos={transform.position:F2}  target={targetPosition:F2}");
                        LastStuckTime = Time.realtimeSinceStartup;
                        // Resetting the timer means a character that is still stalled raises
                        // GaveUp again after another 0.5 s.
                        stuckTime = 0f;
                        GaveUp?.Invoke();
                    }
                }
            }
            else
            {
                // Not stuck — decay the stuck timer
                stuckTime = Mathf.Max(0f, stuckTime - Time.deltaTime);
            }

            blockingObject = null;
        }

        float NetDisplacement()
        {
            // Oldest sample in the ring buffer vs the most recent one
            var current = positionSamples[sampleIndex];
            var oldest = positionSamples[(sampleIndex + SAMPLE_COUNT - 1) % SAMPLE_COUNT];
            return VectorUtils.FlatDistance(current, oldest);
        }

        void BeginBypass(Collider blocker)
        {
            // IgnoreCollision is applied only the first time a collider joins the set.
            if (bypassedColliders.Add(blocker))
                Physics.IgnoreCollision(characterController, blocker, true);

            isBypassing = true;
            stuckTime = 0f;
            // Restarting the sample window forces a fresh 10-tick warm-up, so the character has
            // time to move through the blocker before it is judged again.
            samplesWarmedUp = false;
            sampleIndex = 0;
            for (int i = 0; i < SAMPLE_COUNT; i++) positionSamples[i] = transform.position;
        }

        void CleanupBypassedColliders()
        {
            var ours = characterController.bounds;
            // ToList snapshots the matches so the set can be changed inside the loop, and
            // destroyed colliders are dropped too. Overlap is tested between axis-aligned bounds,
            // so collision returns only once the two boxes are apart.
            foreach (var col in bypassedColliders.Where(c => c == null || !ours.Intersects(c.bounds)).ToList())
            {
                if (Log && col != null)
                    Debug.Log($"[Stuck] {Name} restored collision with {col.gameObject.name}");
                if (col != null)
                    Physics.IgnoreCollision(characterController, col, false);
                bypassedColliders.Remove(col);
            }

            if (bypassedColliders.Count == 0)
                isBypassing = false;
        }

        void RestoreAllBypassedCollisions()
        {
            foreach (var col in bypassedColliders)
                if (col != null)
                    Physics.IgnoreCollision(characterController, col, false);
            bypassedColliders.Clear();
            isBypassing = false;
        }

        void BeginLerpToNavMesh()
        {
            offMeshTime = 0f;
            // If no NavMesh lies within 10 units nothing moves, and because offMeshTime was
            // zeroed, the search repeats after another 2 s off the mesh.
            if (!NavMesh.SamplePosition(transform.position, out var hit, OFF_MESH_SAMPLE_RADIUS, NavMesh.AllAreas))
                return;
            Debug.Log($"[StuckHandler] {transform.name} off NavMesh for {OFF_MESH_WARP_DELAY}s, lerping to nearest point");
            lerpStart = transform.position;
            lerpTarget = hit.position;
            lerpProgress = 0f;
            isLerping = true;
        }

        void FinishLerpToNavMesh(Vector3 targetPosition)
        {
            isLerping = false;
            transform.position = lerpTarget;
            // The agent is warped to the landing point and given targetPosition again, so it
            // resumes from there.
            navMeshAgent.Warp(lerpTarget);
            navMeshAgent.SetDestination(targetPosition);
        }

        public void Reset()
        {
            stuckTime = 0f;
            offMeshTime = 0f;
            blockingObject = null;
            sampleIndex = 0;
            samplesWarmedUp = false;
            for (int i = 0; i < SAMPLE_COUNT; i++) positionSamples[i] = transform.position;
            RestoreAllBypassedCollisions();
        }
    }
}
