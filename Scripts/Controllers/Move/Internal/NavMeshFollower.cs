/*
 * Drives a NavMeshAgent toward one target position at a time and reports arrival through the
 * Arrived event. A caller sets the goal with Start and then calls Tick every frame. Tick checks
 * arrival against the agent's own destination, and on arrival calls Stop and raises Arrived once.
 * While movement debug logging is on, Tick also reports incomplete paths, path changes and any gap
 * between the requested and the agent's destination. DirectionToTarget exposes the agent's desired
 * heading to other code, and Stop and SyncNavMeshPosition realign the agent with the transform.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace Controllers.Move.Internal
{
    /// <summary>
    /// Handles NavMesh-based movement following and turn controls.
    /// </summary>
    public class NavMeshFollower
    {
        readonly Transform transform;
        readonly NavMeshAgent navMeshAgent;
        readonly Animator animator;
        readonly AnimationCurve turnSensitivityCurve;

        /// <summary>
        /// Goal as the caller requested it; the agent's own destination can differ from it, and the
        /// drift logs measure that gap.
        /// </summary>
        Vector3 targetPosition;
        /// <summary>
        /// isMoving gates Tick and DirectionToTarget; isPaused only makes Tick return early, so
        /// arrival is not detected while paused.
        /// </summary>
        bool isMoving;
        bool isPaused;

        static bool Log => GameConfig.Obj.DebugOpts.Movement;

        // Path change logging state
        int lastPathCornerCount;
        /// <summary>
        /// Corner count and last corner of the path most recently logged, so CheckPathChanged
        /// writes a line only when the path differs; Start zeroes both so the first path after a
        /// new destination gets logged.
        /// </summary>
        Vector3 lastPathEndCorner;

        /// <summary>
        /// Raised from Tick after Stop has run, so a handler already sees IsMoving false and may
        /// call Start again.
        /// </summary>
        public event Action Arrived;

        public bool IsMoving => isMoving;
        public Vector3 TargetPosition => targetPosition;
        public float StoppingDistance => navMeshAgent.stoppingDistance;

        /// <summary>
        /// Direction of movement toward target in world space, or zero if not moving.
        /// </summary>
        public Vector3 DirectionToTarget
        {
            get
            {
                if (!isMoving || !navMeshAgent.isOnNavMesh || navMeshAgent.pathPending)
                    return Vector3.zero;

                var dir = navMeshAgent.desiredVelocity.normalized;
                // A normalized vector has length 1 or 0, so this test only turns a zero desired
                // velocity into an explicit zero.
                return dir.magnitude > 0.1f ? dir : Vector3.zero;
            }
        }

        public NavMeshFollower(
            Transform transform,
            NavMeshAgent navMeshAgent,
            Animator animator,
            AnimationCurve turnSensitivityCurve)
        {
            this.transform = transform;
            this.navMeshAgent = navMeshAgent;
            this.animator = animator;
            this.turnSensitivityCurve = turnSensitivityCurve;
        }

        public void Start(Vector3 target)
        {
            targetPosition = target;
            isMoving = true;
            isPaused = false;

            // The result of SetDestination is used only for the log; isMoving is set even when the
            // request is rejected.
            var accepted = navMeshAgent.SetDestination(targetPosition);
            lastPathCornerCount = 0;
            lastPathEndCorner = Vector3.zero;

            if (Log)
            {
                // Drift is the FlatDistance between the requested point and the agent's
                // destination, e.g. a request for (5,0,5) with agent destination (5,0,5.3) gives
                // 0.3, above the 0.1 limit, so the warning follows.
                var driftAfter = VectorUtils.FlatDistance(targetPosition, navMeshAgent.destination);
                Debug.Log($"[NavFollow] {transform.name} SetDestination → {targetPosition:F1}  accepted={accepted}  " +
                          $"onNavMesh={navMeshAgent.isOnNavMesh}  pathStatus={navMeshAgent.pathStatus}  " +
                          $"agent.dest={navMeshAgent.destination:F1}  drift={driftAfter:F2}");
                if (driftAfter > 0.1f)
                    Debug.LogWarning($"[NavFollow] {transform.name} DESTINATION DRIFT: requested={targetPosition:F2} but agent.destination={navMeshAgent.destination:F2} (drift={driftAfter:F2}m)");
            }
        }

        public void Stop()
        {
            isMoving = false;
            isPaused = false;
            // The agent calls are skipped when it is disabled or off the NavMesh, but the flags
            // are cleared either way.
            if (navMeshAgent.enabled && navMeshAgent.isOnNavMesh)
            {
                navMeshAgent.ResetPath();
                // Warping to the transform puts the agent's internal position where the character
                // really stands, so a later path starts from there.
                navMeshAgent.Warp(transform.position);
            }
        }

        public void UpdateStoppingDistance(float stoppingDistance)
        {
            navMeshAgent.stoppingDistance = stoppingDistance;
        }

        public void SetPaused(bool paused)
        {
            isPaused = paused;
        }

        public void Tick()
        {
            if (!isMoving) return;

            if (!navMeshAgent.isOnNavMesh)
                return;

            if (isPaused)
                return;

            // Arrival is tested before pathPending, so reaching the goal ends movement even while
            // a recomputed path is still pending.
            if (HasArrived())
            {
                if (Log)
                    Debug.Log($"[NavFollow] {transform.name} HasArrived  flatDist={VectorUtils.FlatDistance(transform.position, navMeshAgent.destination):F2}  stopDist={navMeshAgent.stoppingDistance:F2}");
                Stop();
                Arrived?.Invoke();
                return;
            }

            if (navMeshAgent.pathPending)
                return;

            // Log incomplete path status to catch unreachable/partial scenarios.
            if (Log && navMeshAgent.pathStatus != NavMeshPathStatus.PathComplete)
                Debug.Log($"[NavFollow] {transform.name} pathStatus={navMeshAgent.pathStatus}  desiredVel={navMeshAgent.desiredVelocity:F2}  remaining={navMeshAgent.remainingDistance:F2}");

            if (Log) CheckPathChanged();
        }

        /// <summary>
        /// Returns true if the character is within stoppingDistance of the given position.
        /// </summary>
        public bool IsCloseEnoughTo(Vector3 position)
        {
            return VectorUtils.FlatDistance(transform.position, position) <= navMeshAgent.stoppingDistance;
        }

        public bool HasArrived()
        {
            // Compares against the agent's destination rather than TargetPosition, so drift does
            // not block arrival; e.g. stoppingDistance 0.5 and a FlatDistance of 0.4 count as
            // arrived. Off the NavMesh this is always false.
            return navMeshAgent.isOnNavMesh
                && VectorUtils.FlatDistance(transform.position, navMeshAgent.destination) <= navMeshAgent.stoppingDistance;
        }

        void CheckPathChanged()
        {
            var corners = navMeshAgent.path.corners;
            // An empty corner list is treated as a path ending at Vector3.zero.
            var endCorner = corners.Length > 0 ? corners[corners.Length - 1] : Vector3.zero;

            // Changes are detected only by corner count and end corner; a reshaped middle with the
            // same count and end is not logged.
            if (corners.Length == lastPathCornerCount && VectorUtils.FlatDistance(endCorner, lastPathEndCorner) < 0.01f)
                return; // nothing changed

            lastPathCornerCount = corners.Length;
            lastPathEndCorner = endCorner;

            var sb = new System.Text.StringBuilder();
            sb.Append($"[NavFollow] {transform.name} path changed ({corners.Length} corners): ");
            for (int i = 0; i < corners.Length; i++)
            {
                if (i > 0) sb.Append(" → ");
                sb.Append($"{corners[i]:F1}");
            }
            var drift = VectorUtils.FlatDistance(targetPosition, navMeshAgent.destination);
            sb.Append($"  dest={navMeshAgent.destination:F1}  target={targetPosition:F1}  drift={drift:F2}  desiredVel={navMeshAgent.desiredVelocity:F2}");
            Debug.Log(sb.ToString());

            if (drift > 0.1f)
                Debug.LogWarning($"[NavFollow] {transform.name} DESTINATION DRIFT: target={targetPosition:F2} but agent.dest={navMeshAgent.destination:F2} (drift={drift:F2}m)");
        }

        /// <summary>
        /// Warp the NavMesh agent's internal position to match the GameObject transform.
        /// Call after external positioning (e.g., SlideTo) before resuming NavMesh control.
        /// </summary>
        public void SyncNavMeshPosition()
        {
            navMeshAgent.nextPosition = transform.position;
        }
    }
}
