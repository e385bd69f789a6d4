// Stand-in for the Animator's root motion. The stand-in has no clips, so a controller's locomotion is read from its parameters as a
// character's locomotion blend tree moves it: Forward (0-1 of a walk) along the facing, Turn as a yaw rate, both scaled by
// SpeedMultiplier when the controller has it. Once a frame, after the Updates and before LateUpdate, each enabled Animator takes the
// frame's deltaPosition/deltaRotation and calls OnAnimatorMove on the scripts beside it, or moves its transform itself when
// applyRootMotion is set and no script takes the motion, as the engine does.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Playables;

namespace UnityEngine
{
    public partial class Animator
    {
        const float WalkMetresPerSecond = 1.4f, TurnDegreesPerSecondPerUnit = 30f;
        static readonly int Forward = StringToHash("Forward"), Turn = StringToHash("Turn"), SpeedMultiplier = StringToHash("SpeedMultiplier");
        static readonly HashSet<Animator> s_Enabled = new HashSet<Animator>();
        internal PlayableNode m_BoundSource;
        Vector3 m_DeltaPosition;
        Quaternion m_DeltaRotation = Quaternion.identity;

        private void OnEnable() => s_Enabled.Add(this);
        private void OnDisable() { s_Enabled.Remove(this); m_DeltaPosition = Vector3.zero; m_DeltaRotation = Quaternion.identity; }

        internal static void RootMotionPass()
        {
            foreach (var a in s_Enabled.ToList())
                if (a != null && a.gameObject.activeInHierarchy) a.MoveRoot(Time.deltaTime * a.speed);
        }

        void MoveRoot(float dt)
        {
            var floats = ControllerFloats();
            float Get(int id, float fallback) => floats.TryGetValue(id, out var v) ? v : fallback;
            float scale = Get(SpeedMultiplier, 1f) * dt;
            var facing = new Vector3(transform.forward.x, 0f, transform.forward.z).normalized;
            m_DeltaPosition = facing * (Mathf.Clamp01(Get(Forward, 0f)) * WalkMetresPerSecond * scale);
            m_DeltaRotation = Quaternion.Euler(0f, Get(Turn, 0f) * TurnDegreesPerSecondPerUnit * scale, 0f);
            var takers = GetComponents<MonoBehaviour>().Where(b => b != null && b.enabled && Lifecycle.Has(b, "OnAnimatorMove")).ToList();
            foreach (var b in takers) Lifecycle.Call(b, "OnAnimatorMove");
            if (takers.Count == 0 && applyRootMotion)
            {
                transform.position += m_DeltaPosition;
                transform.rotation = m_DeltaRotation * transform.rotation;
            }
        }

        /// <summary>The parameters of the controller playing on this Animator: the bound graph's controller node, else its own.</summary>
        Dictionary<int, float> ControllerFloats()
        {
            var seen = new HashSet<PlayableNode>();
            var stack = new Stack<PlayableNode>();
            if (m_BoundSource != null && m_BoundSource.Valid) stack.Push(m_BoundSource);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                if (n == null || !seen.Add(n)) continue;
                if (n.Floats.Count > 0) return n.Floats;
                foreach (var (input, _) in n.Inputs) if (input != null) stack.Push(input);
            }
            return m_Floats;
        }
    }
}
