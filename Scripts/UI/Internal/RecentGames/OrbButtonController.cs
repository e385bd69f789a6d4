/*
 * Spins two orb buttons, found under the root by fixed element names, while the pointer is over
 * them. Each orb keeps its own closure state: current speed, target speed, angle and last tick
 * time. Its pointer callbacks and a repeating scheduler job share that state. Pointer enter and
 * leave only change the target speed. The job eases the real speed toward it, turns two glow rims
 * in opposite directions, and moves three soft radial glows around a wobbling circle with a
 * pulsing scale. Clicks report the orb's id string to an optional callback.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    public static class OrbButtonController
    {
        // Orbit Dynamics
        private const float MAX_SPEED = 35f;
        /// <summary>
        /// Acceleration is used while speed is below target and deceleration otherwise, so spinning
        /// down is quicker. From rest, 35 deg/s is reached after 35/120 ≈ 0.29 s. From full speed,
        /// stopping takes 35/180 ≈ 0.19 s.
        /// </summary>
        private const float ACCELERATION = 120f; // Degrees per second^2
        private const float DECELERATION = 180f; // Degrees per second^2
        
        /// <summary>
        /// The orbit radius is in pixels and used for the radials' translate. The wobble swings it
        /// between 87 and 103.
        /// </summary>
        private const float BASE_ORBIT_RADIUS = 95f;
        private const float RADIUS_WOBBLE_AMOUNT = 8f;
        private const float RADIUS_WOBBLE_SPEED = 1.2f;

        /// <summary>
        /// Together with the second 0.048 sine term in the tick, the radial scale stays within 1 ±
        /// 0.168.
        /// </summary>
        private const float SCALE_WOBBLE_AMOUNT = 0.12f;
        private const float SCALE_WOBBLE_SPEED = 1.5f;

        /// <summary>Polling rate for the orb animation scheduler job. Lower values increase visual update frequency but cost more CPU.</summary>
        private const int ANIMATION_INTERVAL_MS = 16;

        public static void Register(VisualElement root, System.Action<string> onOrbClicked = null)
        {
            RegisterOrb(root.Q<VisualElement>("forge-orb-wrap"), "forge", onOrbClicked);
            RegisterOrb(root.Q<VisualElement>("menu-orb-wrap"), "menu", onOrbClicked);
        }

        /// <summary>
        /// A missing wrap element skips the whole orb. Missing rims or radials are checked one by
        /// one in the tick, so a partial layout still animates.
        /// </summary>
        private static void RegisterOrb(VisualElement orbWrap, string orbId, System.Action<string> onOrbClicked)
        {
            if (orbWrap == null)
            {
                return;
            }

            VisualElement glowRim1 = orbWrap.Q<VisualElement>(orbId + "-glow-rim-1");
            VisualElement glowRim2 = orbWrap.Q<VisualElement>(orbId + "-glow-rim-2");

            VisualElement[] softRadials =
            {
                orbWrap.Q<VisualElement>(orbId + "-soft-radial-1"),
                orbWrap.Q<VisualElement>(orbId + "-soft-radial-2"),
                orbWrap.Q<VisualElement>(orbId + "-soft-radial-3")
            };

            // These locals are captured by the lambdas below, so each orb registered gets its own
            // independent speed and angle.
            float currentSpeed = 0f;
            float targetSpeed = 0f;
            float angle = 0f;
            // The first tick's dt spans the time since registration, not a fixed interval.
            float lastTime = Time.realtimeSinceStartup;

            orbWrap.RegisterCallback<PointerEnterEvent>(_ =>
            {
                targetSpeed = MAX_SPEED;
            });

            orbWrap.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                targetSpeed = 0f;
            });

            // No handle to this job is kept, so it keeps running every 16 ms for as long as the
            // element's scheduler runs it.
            orbWrap.schedule.Execute(() =>
            {
                float currentTime = Time.realtimeSinceStartup;
                // The elapsed real time is measured each tick instead of assuming 16 ms, so
                // ramping and rotation follow wall-clock time and ignore time scale.
                float dt = currentTime - lastTime;
                lastTime = currentTime;

                if (currentSpeed < targetSpeed)
                {
                    currentSpeed = Mathf.MoveTowards(currentSpeed, targetSpeed, ACCELERATION * dt);
                }
                else
                {
                    currentSpeed = Mathf.MoveTowards(currentSpeed, targetSpeed, DECELERATION * dt);
                }

                // At rest the tick returns before touching styles. The orb freezes at its last
                // angle instead of snapping back, and the radius and scale wobble also pause.
                if (Mathf.Abs(currentSpeed) < 0.01f)
                {
                    return;
                }

                angle += currentSpeed * dt;

                if (glowRim1 != null)
                {
                    glowRim1.style.rotate = new Rotate(angle);
                }

                if (glowRim2 != null)
                {
                    glowRim2.style.rotate = new Rotate(-angle);
                }

                for (int i = 0; i < softRadials.Length; i++)
                {
                    var radialGlow = softRadials[i];
                    if (radialGlow == null)
                    {
                        continue;
                    }

                    // A 1.1 rad phase step per glow keeps the three wobbles out of step with each
                    // other.
                    float phaseOffset = i * 1.1f;
                    float radiusWobble = Mathf.Sin(Time.realtimeSinceStartup * RADIUS_WOBBLE_SPEED + phaseOffset) * RADIUS_WOBBLE_AMOUNT;
                    float currentRadius = BASE_ORBIT_RADIUS + radiusWobble;

                    // A 120° spacing places the glows evenly around the circle. With angle 30 they
                    // sit at 30°, 150° and 270°, converted to radians for Cos and Sin.
                    float offsetAngle = (angle + (i * 120f)) * Mathf.Deg2Rad;
                    float x = Mathf.Cos(offsetAngle) * currentRadius;
                    float y = Mathf.Sin(offsetAngle) * currentRadius;
                    radialGlow.style.translate = new Translate(new Length(x, LengthUnit.Pixel), new Length(y, LengthUnit.Pixel));

                    float scaleWave = 1f + Mathf.Sin(Time.realtimeSinceStartup * SCALE_WOBBLE_SPEED + phaseOffset) * SCALE_WOBBLE_AMOUNT
                                        + Mathf.Sin(Time.realtimeSinceStartup * 0.9f + phaseOffset) * 0.048f;
                    radialGlow.style.scale = new Scale(new Vector3(scaleWave, scaleWave, 1f));
                }
            }).Every(ANIMATION_INTERVAL_MS);

            // The click handler is only registered when a callback is given. It passes "forge" or
            // "menu".
            if (onOrbClicked != null)
            {
                orbWrap.RegisterCallback<ClickEvent>(_ =>
                {
                    onOrbClicked(orbId);
                });
            }
        }
    }
}
