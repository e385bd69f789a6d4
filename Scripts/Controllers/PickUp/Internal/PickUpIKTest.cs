using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Controllers.PickUp.Internal
{
    /// <summary>
    /// Temporary debug helper — spawns a small cube at a configurable offset
    /// from the character and runs the IK reach toward it, then holds it.
    /// Call <see cref="Reset"/> to release the hold and clean up the spawned cube.
    /// </summary>
    internal class PickUpIKTest
    {
        private readonly PickUpIKHandler ikHandler;
        private readonly GrabHandler grabHandler;

        private GameObject testObject;

        public PickUpIKTest(PickUpIKHandler ikHandler, GrabHandler grabHandler)
        {
            this.ikHandler = ikHandler;
            this.grabHandler = grabHandler;
        }

        public async UniTask Run(float forwardDist = 0.5f, float heightOffset = -0.3f)
        {
            if (!ikHandler.IsInitiated)
            {
                return;
            }

            // Reset first cancels any earlier hold and destroys the previous cube, so repeated
            // runs leave one cube.
            Reset();

            var root = ikHandler.CharacterRoot;
            float characterHeight = ikHandler.CharacterHeight;
            float shoulderFraction = ikHandler.ShoulderHeightFraction;

            // Target is in front of the character at shoulder height + offset
            var worldTarget = root.position
                            + root.forward * forwardDist
                            + Vector3.up * (characterHeight * shoulderFraction + heightOffset);

            testObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            testObject.name = "PickUpIKTest";
            testObject.transform.position = worldTarget;
            testObject.transform.localScale = Vector3.one * 0.1f;

            // Remove collider so it doesn't interfere with raycasts or physics
            var col = testObject.GetComponent<UnityEngine.Collider>();
            if (col != null)
            {
                UnityEngine.Object.Destroy(col);
            }

            // The grab happens only after the reach finishes; a Reset during the reach skips
            // the Grab.
            var spawned = testObject;
            await ikHandler.ReachAndHold(worldTarget);

            if (spawned == null || testObject != spawned)
            {
                return;
            }

            // Hold the cube in the hand — caller releases by invoking this again or calling Reset
            grabHandler?.Grab(testObject.transform);
            Debug.Log("[PickUpIKTest] Holding at target — call Reset to release.");
        }

        /// <summary>Stop IK and destroy the spawned cube.</summary>
        public void Reset()
        {
            ikHandler?.Cancel();
            grabHandler?.Cancel();

            if (testObject != null)
            {
                UnityEngine.Object.Destroy(testObject);
                testObject = null;
            }
        }
    }
}
