/*
 * Create adds a camera to a new object, and Update then steers it every frame from mouse and
 * keyboard input. The camera keeps its own yaw and pitch values instead of reading them back from
 * the transform.
 */
using UnityEngine;

namespace Splats.Internal
{
    /// <summary>
    /// Free-fly camera for placing the person marker: hold the right mouse button to look
    /// around and move with WASD (Space up, Ctrl down, Shift faster); the wheel changes speed.
    /// </summary>
    internal class SplatFlyCamera : MonoBehaviour
    {
        private const float LookSpeed = 3f;
        private const float MinSpeed = 0.2f;
        private const float MaxSpeed = 40f;
        private const float FastMultiplier = 4f;

        /// <summary>
        /// Movement speed in units per second, changed by the wheel and kept between MinSpeed and
        /// MaxSpeed.
        /// </summary>
        private float speed = 2f;
        private float yaw, pitch;

        public Camera Camera { get; private set; }

        public static SplatFlyCamera Create(Vector3 spawnPosition, Vector3 lookTarget)
        {
            var go = new GameObject("SplatFlyCamera");
            var fly = go.AddComponent<SplatFlyCamera>();
            fly.Camera = go.AddComponent<Camera>();
            fly.Camera.nearClipPlane = 0.02f;
            fly.Camera.farClipPlane = 2000f;
            go.transform.position = spawnPosition;
            // LookAt is skipped when target and spawn coincide, leaving the default orientation.
            if ((lookTarget - spawnPosition).sqrMagnitude > 1e-6f)
                go.transform.LookAt(lookTarget);
            var euler = go.transform.eulerAngles;
            fly.yaw = euler.y;
            // eulerAngles reports pitch in the range 0 to 360, so 350 becomes -10 to fit the ±89
            // clamp used in Update.
            fly.pitch = euler.x > 180f ? euler.x - 360f : euler.x;
            return fly;
        }

        private void Update()
        {
            float wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f)
                speed = Mathf.Clamp(speed * (wheel > 0f ? 1.2f : 1f / 1.2f), MinSpeed, MaxSpeed);

            // The wheel works at any time; looking and moving happen only while the right button
            // is held.
            if (!Input.GetMouseButton(1))
                return;

            yaw += Input.GetAxis("Mouse X") * LookSpeed;
            pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * LookSpeed, -89f, 89f);
            transform.rotation = Quaternion.Euler(pitch, yaw, 0f);

            var move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += transform.forward;
            if (Input.GetKey(KeyCode.S)) move -= transform.forward;
            if (Input.GetKey(KeyCode.D)) move += transform.right;
            if (Input.GetKey(KeyCode.A)) move -= transform.right;
            if (Input.GetKey(KeyCode.Space)) move += Vector3.up;
            if (Input.GetKey(KeyCode.LeftControl)) move -= Vector3.up;
            // Normalizing keeps diagonal moves at the same speed. With speed 2 and Shift held the
            // camera moves 8 units per second. Unscaled time keeps it moving when Time.timeScale
            // is 0.
            float step = speed * (Input.GetKey(KeyCode.LeftShift) ? FastMultiplier : 1f) * Time.unscaledDeltaTime;
            transform.position += move.normalized * step;
        }
    }
}
