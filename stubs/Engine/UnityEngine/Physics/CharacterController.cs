// Stand-in for UnityEngine.CharacterController: a capsule collider that Move() slides along the floor; at (non-trigger) colliders in
// its way it slides along them or stops, unless Physics.IgnoreCollision pairs them, and stays on the ground it stands on. No other simulation.
using System;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4, CollidedSides = 1, CollidedAbove = 2, CollidedBelow = 4 }

    public partial class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
        public float moveLength { get; internal set; }
    }

    public partial class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool detectCollisions { get; set; } = true;
        public bool enableOverlapRecovery { get; set; } = true;
        public bool isGrounded { get; private set; } = true;
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        protected override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));

        /// <summary>As the engine bounds the controller: its upright capsule (turning on the spot does not widen it) and the skin around it.</summary>
        public override Bounds bounds => Capsule(skinWidth);

        private Bounds Capsule(float skin)
        {
            var s = transform.lossyScale;
            var r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)) + skin;
            return new Bounds(transform.TransformPoint(center), new Vector3(r * 2f, Mathf.Max(height * Mathf.Abs(s.y) + skin * 2f, r * 2f), r * 2f));
        }

        public CollisionFlags Move(Vector3 motion)
        {
            collisionFlags = CollisionFlags.None;
            if (motion.magnitude < minMoveDistance) { velocity = Vector3.zero; return collisionFlags; }
            var start = transform.position;
            var horizontal = new Vector3(motion.x, 0, motion.z);
            var target = start + horizontal;
            var b = Capsule(0f);
            Collider Blocker(Vector3 step)
            {
                var moved = new Bounds(b.center + step, b.size);
                moved.min = new Vector3(moved.min.x, moved.min.y + stepOffset, moved.min.z);
                return detectCollisions
                    ? Physics.OverlapBox(moved.center, moved.extents).FirstOrDefault(c => c != this && !c.isTrigger && !c.transform.IsChildOf(transform) && !transform.IsChildOf(c.transform) && !(c is CharacterController o ? o.Capsule(0f) : c.bounds).Intersects(Shrunk(b)) && !Physics.Ignored(this, c))
                    : null;
            }
            var blocker = Blocker(horizontal);
            if (blocker != null)
            {
                collisionFlags |= CollisionFlags.Sides;
                var point = blocker.ClosestPoint(b.center);
                var normal = (b.center - point).WithYZero().normalized;
                if (normal == Vector3.zero) normal = (b.center - blocker.bounds.center).WithYZero().normalized;
                var hit = new ControllerColliderHit { controller = this, collider = blocker, point = point, normal = normal, moveDirection = horizontal.normalized, moveLength = horizontal.magnitude };
                SendMessage("OnControllerColliderHit", hit);
                // As the engine's controller does, the move slides along what it meets: the part of it into the blocker is dropped.
                var slide = horizontal - normal * Mathf.Min(0f, Vector3.Dot(horizontal, normal));
                target = Blocker(slide) == null ? start + slide : start;
            }
            // Downward motion is never tested against colliders here, so the controller always
            // reports Below and grounded; upward motion passes through ceilings without setting
            // Above. Unity's controller stops at what it meets in both directions.
            if (motion.y < 0) { collisionFlags |= CollisionFlags.Below; isGrounded = true; }
            else if (motion.y > 0) { target.y += motion.y; isGrounded = false; }
            transform.position = target;
            velocity = Time.deltaTime > 0 ? (target - start) / Time.deltaTime : Vector3.zero;
            return collisionFlags;
        }

        public bool SimpleMove(Vector3 speed)
        {
            // In Unity, SimpleMove applies gravity itself; this stub only adds a fixed 0.01
            // downward step, which Move then treats as touching the ground.
            Move(new Vector3(speed.x, 0, speed.z) * Time.deltaTime + Vector3.down * 0.01f);
            return isGrounded;
        }

        private static Bounds Shrunk(Bounds b) => new Bounds(b.center, b.size * 0.98f);
    }

    internal static class CharacterControllerVectorExtensions
    {
        public static Vector3 WithYZero(this Vector3 v) => new Vector3(v.x, 0, v.z);
    }
}
