// Stand-in for Final IK's LimbIK component: a three-bone limb solved each LateUpdate toward its target with the
// two-bone trigonometric solver, blended by IKPositionWeight.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public partial class IKSolverTrigonometric
    {
        [System.Serializable]
        public class TrigonometricBone
        {
            public Transform transform;
        }

        public Transform target;
        public float IKPositionWeight = 1f;
        public float IKRotationWeight = 1f;
        public Vector3 IKPosition;
        public Vector3 bendNormal = Vector3.right;
        public TrigonometricBone bone1 = new TrigonometricBone();
        public TrigonometricBone bone2 = new TrigonometricBone();
        public TrigonometricBone bone3 = new TrigonometricBone();

        public void SetIKPositionWeight(float weight) => IKPositionWeight = Mathf.Clamp01(weight);
        public float GetIKPositionWeight() => IKPositionWeight;
        public void SetIKPosition(Vector3 position) => IKPosition = position;

        public void Update()
        {
            var goal = target != null ? target.position : IKPosition;
            Solve(bone1.transform, bone2.transform, bone3.transform, goal, bendNormal, IKPositionWeight);
            if (target != null && bone3.transform != null && IKRotationWeight > 0f)
                bone3.transform.rotation = Quaternion.Slerp(bone3.transform.rotation, target.rotation, IKRotationWeight * IKPositionWeight);
        }
    }

    public partial class IKSolverLimb : IKSolverTrigonometric
    {
        public AvatarIKGoal goal;
    }

    public partial class LimbIK : MonoBehaviour
    {
        public IKSolverLimb solver = new IKSolverLimb();

        private void LateUpdate()
        {
            if (solver.IKPositionWeight <= 0f) return;
            solver.Update();
        }
    }
}
