// Stand-in for UnityEngine.AI.NavMeshAgent: plans a grid path on the stand-in NavMesh and moves toward its destination each frame.
using System;

namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
        private NavMeshPath m_Path = new NavMeshPath();
        private int m_Corner;
        private Vector3 m_Destination;
        private bool m_HasPath;
        private Vector3 m_SimPosition;
        private bool m_SimInit;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool isStopped { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public int avoidancePriority { get; set; } = 50;
        /// <summary>
        /// The avoidance values are only stored here, and Update never steers around other agents
        /// as Unity does.
        /// </summary>
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity { get; private set; }
        /// <summary>
        /// Always false, since SetDestination plans the whole path within the call; Unity may plan
        /// over later frames and keeps this true until the path is ready.
        /// </summary>
        public bool pathPending => false;
        public bool isPathStale => false;
        public bool isOnOffMeshLink => false;
        public bool hasPath => m_HasPath;
        public NavMeshPathStatus pathStatus => m_HasPath ? m_Path.status : NavMeshPathStatus.PathInvalid;
        public NavMeshPath path { get => m_Path; set { m_Path = value ?? new NavMeshPath(); m_Corner = 1; m_HasPath = m_Path.corners.Length > 0; } }

        private Vector3 SimPos
        {
            get { if (!m_SimInit && transform != null) { m_SimPosition = transform.position; m_SimInit = true; } return m_SimPosition; }
            set { m_SimPosition = value; m_SimInit = true; }
        }

        public Vector3 nextPosition { get => SimPos; set => SimPos = value; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.DataAt(SimPos) != null;

        public Vector3 destination
        {
            get => m_HasPath ? m_Destination : SimPos;
            set => SetDestination(value);
        }

        public Vector3 steeringTarget => m_HasPath && m_Corner < m_Path.corners.Length ? m_Path.corners[m_Corner] : SimPos;

        public float remainingDistance
        {
            get
            {
                if (!m_HasPath) return 0f;
                var c = m_Path.corners;
                float d = 0; var p = SimPos;
                for (int i = Math.Max(1, m_Corner); i < c.Length; i++) { d += Vector3.Distance(Flat(p), Flat(c[i])); p = c[i]; }
                return d;
            }
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(SimPos, target, areaMask, p)) return false;
            m_Path = p; m_Corner = 1; m_HasPath = true;
            var corners = p.corners;
            m_Destination = corners.Length > 0 ? corners[corners.Length - 1] : target;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(SimPos, targetPosition, areaMask, path);
        public bool SetPath(NavMeshPath path) { this.path = path; return m_HasPath; }
        public void ResetPath() { m_HasPath = false; m_Path = new NavMeshPath(); desiredVelocity = Vector3.zero; velocity = Vector3.zero; }
        public void Stop() => isStopped = true;
        public void Resume() => isStopped = false;

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out var hit, 1f, areaMask)) return false;
            SimPos = hit.position;
            // As the engine's agent: with updatePosition off (the game's root-motion walkers) Warp moves the agent, not the transform.
            if (updatePosition && transform != null) transform.position = hit.position + Vector3.up * baseOffset;
            ResetPath();
            return true;
        }

        public void Move(Vector3 offset)
        {
            var p = SimPos + offset;
            if (NavMesh.SamplePosition(p, out var hit, 1f, areaMask)) p = hit.position;
            SimPos = p;
            if (updatePosition && transform != null) transform.position = p + Vector3.up * baseOffset;
        }

        public bool SamplePathPosition(int areaMask, float maxDistance, out NavMeshHit hit)
        {
            // This stub always reports no hit, whereas Unity walks the path ahead up to
            // maxDistance and returns true where it meets an area outside the mask.
            hit = new NavMeshHit { position = SimPos, distance = remainingDistance, hit = false };
            return false;
        }

        private void OnEnable() { m_SimInit = false; }

        private void Update()
        {
            if (!m_HasPath || isStopped) { desiredVelocity = Vector3.zero; velocity = Vector3.zero; return; }
            float dt = Time.deltaTime;
            var c = m_Path.corners;
            var pos = SimPos;
            while (m_Corner < c.Length && Vector3.Distance(Flat(pos), Flat(c[m_Corner])) < 0.01f) m_Corner++;
            // As the engine's corridor pulls the path taut from the agent's position, a corner is passed once the next one is in straight
            // sight (an agent moved by root motion rarely lands on a grid corner itself, and circled it).
            while (m_Corner < c.Length - 1 && !NavMesh.Raycast(pos, c[m_Corner + 1], out _, areaMask)) m_Corner++;
            if (m_Corner >= c.Length || remainingDistance <= Mathf.Max(stoppingDistance, 0.01f))
            {
                desiredVelocity = Vector3.zero; velocity = Vector3.zero;
                return;
            }
            var target = c[m_Corner];
            var dir = Flat(target - pos);
            var dirN = dir.normalized;
            // The agent reaches full speed at once because acceleration and autoBraking are never
            // read, unlike Unity, which speeds up at that rate and brakes near the end.
            desiredVelocity = dirN * speed;
            velocity = desiredVelocity;
            float stepLen = Mathf.Min(speed * dt, dir.magnitude);
            pos += dirN * stepLen;
            pos.y = target.y;
            SimPos = pos;
            if (updatePosition && transform != null) transform.position = pos + Vector3.up * baseOffset;
            if (updateRotation && transform != null && dirN.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dirN), angularSpeed * dt);
        }
    }

    public partial class NavMeshObstacle : Behaviour
    {
        /// <summary>
        /// These values are only stored and nothing in this class acts on them, unlike Unity, where
        /// an obstacle blocks agents and carving cuts the NavMesh.
        /// </summary>
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 velocity { get; set; }
    }
}
