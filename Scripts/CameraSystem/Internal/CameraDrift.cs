/*
 * Moves a Cinemachine orbital follow in a slow drift: a steady horizontal turn, plus sine-wave
 * swings of the vertical angle and the radius around values captured by Start. Call Start before
 * Update, then call Update each frame. Update rebuilds every axis from elapsed time instead of
 * adding to it. Stop restores only the radius; the horizontal and vertical axes stay where the
 * drift left them.
 */
using Unity.Cinemachine;
using UnityEngine;

namespace CameraSystem.Internal
{
    /// <summary>
    /// Sinusoidal drift/breathing effect for CinemachineOrbitalFollow.
    /// Provides subtle horizontal rotation, vertical oscillation, and zoom oscillation.
    /// </summary>
    public class CameraDrift
    {
        private readonly CinemachineOrbitalFollow orbitalFollow;
        private bool isActive;
        /// <summary>
        /// Base axis values are captured once at Start, and each Update offsets from them, so
        /// errors do not pile up frame by frame.
        /// </summary>
        private float baseHorizontal;
        private float baseVertical;
        private float baseZoom;
        private float startTime;
        /// <summary>
        /// The vertical and zoom waves share this phase, so they start together but drift apart
        /// because their frequencies differ.
        /// </summary>
        private float phaseOffset;

        public bool IsActive => isActive;

        // Animation parameters
        private float horizontalSpeed = 3f; // degrees per second
        private float verticalAmplitude = 2f; // ±degrees
        private float verticalSpeed = 0.15f; // Hz
        private float zoomAmplitude = 0.08f; // ±units
        private float zoomSpeed = 0.1f; // Hz

        public CameraDrift(CinemachineOrbitalFollow orbital)
        {
            orbitalFollow = orbital;
        }

        public void Start()
        {
            // A second Start while already active returns early, so the base values are not
            // captured again mid-drift.
            if (orbitalFollow == null || isActive) return;

            // Capture current values as base
            baseHorizontal = orbitalFollow.HorizontalAxis.Value;
            baseVertical = orbitalFollow.VerticalAxis.Value;
            baseZoom = orbitalFollow.RadialAxis.Value;

            startTime = Time.time;
            phaseOffset = Random.value * Mathf.PI * 2f; // Random starting phase
            isActive = true;
        }

        public void Stop()
        {
            if (!isActive || orbitalFollow == null) return;

            // Return to base zoom
            orbitalFollow.RadialAxis.Value = baseZoom;

            isActive = false;
        }

        public void Update()
        {
            if (!isActive || orbitalFollow == null) return;

            var elapsed = Time.time - startTime;

            // Continuous horizontal rotation
            orbitalFollow.HorizontalAxis.Value = baseHorizontal + elapsed * horizontalSpeed;

            // Vertical oscillation (breathing)
            var verticalOsc = Mathf.Sin(elapsed * Mathf.PI * 2f * verticalSpeed + phaseOffset) * verticalAmplitude;
            orbitalFollow.VerticalAxis.Value = baseVertical + verticalOsc;

            // Zoom oscillation (breathing)
            var zoomOsc = Mathf.Sin(elapsed * Mathf.PI * 2f * zoomSpeed + phaseOffset) * zoomAmplitude;
            orbitalFollow.RadialAxis.Value = baseZoom + zoomOsc;
        }

        public void Configure(
            float? horizontalDegreesPerSecond = null,
            float? verticalOscillationDegrees = null,
            float? verticalCyclesPerSecond = null,
            float? zoomOscillationRange = null,
            float? zoomCyclesPerSecond = null)
        {
            // A null argument leaves that setting unchanged. A new speed applies to the whole
            // elapsed time on the next Update, so changing it mid-drift can make the camera jump.
            if (horizontalDegreesPerSecond.HasValue) horizontalSpeed = horizontalDegreesPerSecond.Value;
            if (verticalOscillationDegrees.HasValue) verticalAmplitude = verticalOscillationDegrees.Value;
            if (verticalCyclesPerSecond.HasValue) verticalSpeed = verticalCyclesPerSecond.Value;
            if (zoomOscillationRange.HasValue) zoomAmplitude = zoomOscillationRange.Value;
            if (zoomCyclesPerSecond.HasValue) zoomSpeed = zoomCyclesPerSecond.Value;
        }
    }
}
