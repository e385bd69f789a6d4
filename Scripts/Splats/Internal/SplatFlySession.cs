/*
 * Swaps the scene camera for a temporary SplatFlyCamera and back again. Enter calls Exit first, so
 * repeated calls never leave two fly cameras. Both methods unlock and show the cursor.
 */
using UnityEngine;

namespace Splats.Internal
{
    internal class SplatFlySession
    {
        private SplatFlyCamera camera;
        private Camera sceneCamera;

        public bool IsActive => camera != null;
        public Camera Camera => camera != null ? camera.Camera : null;

        public void Enter(Camera sceneCamera, Vector3 spawnPosition, Vector3 lookTarget)
        {
            Exit();

            this.sceneCamera = sceneCamera;
            camera = SplatFlyCamera.Create(spawnPosition, lookTarget);
            // Disabled rather than destroyed, so Exit can turn it back on.
            if (sceneCamera != null) sceneCamera.enabled = false;

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public void Exit()
        {
            if (camera != null)
            {
                Object.Destroy(camera.gameObject);
                // Cleared now even though Destroy is deferred, so IsActive is false at once.
                camera = null;
            }

            if (sceneCamera != null)
            {
                sceneCamera.enabled = true;
                sceneCamera = null;
            }

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
