// Stand-in for FIMSpace FLookAnimator: keeps the object to follow and turns the lead bone toward it each frame.
using UnityEngine;

namespace FIMSpace.FLook
{
    public partial class FLookAnimator : MonoBehaviour
    {
        public Transform ObjectToFollow;
        public Transform LeadBone;
        public Transform BaseTransform;
        public float LookAnimatorAmount = 1f;
        public float RotationSpeed = 2.5f;
        public Vector3 FollowOffset;

        public void SetLookTarget(Transform target) => ObjectToFollow = target;
        public Transform GetLookAtTransform() => ObjectToFollow;
        public Vector3 GetLookAtPosition() => ObjectToFollow != null ? ObjectToFollow.position + FollowOffset : (LeadBone != null ? LeadBone.position + LeadBone.forward : transform.position + transform.forward);

        private void LateUpdate()
        {
            if (ObjectToFollow == null || LeadBone == null || LookAnimatorAmount <= 0f) return;
            var d = GetLookAtPosition() - LeadBone.position;
            if (d.sqrMagnitude < 1e-6f) return;
            // Only this one bone turns, with no angle limits and no chain of backbones. The full
            // Look Animator spreads the turn over several bones within set ranges.
            LeadBone.rotation = Quaternion.Slerp(LeadBone.rotation, Quaternion.LookRotation(d), Mathf.Clamp01(LookAnimatorAmount * RotationSpeed * Time.deltaTime));
        }
    }
}
