using UnityEngine;

namespace Splats.Internal
{
    // Simple move/rotate/scale marker for a target transform: X/Y/Z arrows
    // drag the target along the grabbed axis 1:1 along its ray, the yaw ring
    // rotates it about world Y by the cursor's angle step, and the centre
    // cube scales it by vertical drag (exponential, doubling every
    // ScaleSpeed pixels).
    internal class SplatMarkerGizmo : MonoBehaviour
    {
        // Move/Rotate/Scale, one mode at a time.
        public enum Mode { Move, Rotate, Scale }

        private static readonly Vector3[] AxisDirs = { Vector3.right, Vector3.up, Vector3.forward };
        private static readonly Color[] AxisColors = { new(1f, 0.32f, 0.32f), new(0.42f, 1f, 0.42f), new(0.40f, 0.62f, 1f) };
        private static readonly Color RingColor = new(0.55f, 0.90f, 1f);
        private static readonly Color ScaleColor = new(1f, 0.85f, 0.25f);
        private static readonly Color HotColor = new(1f, 0.95f, 0.4f);

        private readonly Renderer[] shafts = new Renderer[3];
        private readonly Renderer[] tips = new Renderer[3];
        private Transform target;
        private Camera cam;
        private Mode mode;
        private LineRenderer ring;
        private Renderer center;

        private enum Grab { None, Axis, Ring, Scale }
        private Grab grab;
        private int grabAxis;
        private float grabRefT;
        private float grabAngle;
        private float grabStartMouseY;      // mouse-Y at drag start; scale is driven by vertical drag
        private Vector3 grabStartPos, grabStartScale;

        private const float AxisLength = 1f;
        private const float RingRadius = 0.9f;
        private const float ShaftWidth = 0.03f;
        private const float TipSize = 0.12f;
        private const float CenterSize = 0.18f;
        private const float PickTolerance = 0.16f;
        /// <summary>
        /// Example: a camera 10 units away gives a scale of 1.3, so the 1-unit axis spans 1.3 world
        /// units.
        /// </summary>
        private const float ScreenFactor = 0.13f;   // constant on-screen size at any zoom
        private const float ScaleSpeed = 220f;      // vertical drag pixels that double/halve the scale
        private const float CenterPickPixels = 44f; // screen-pixel radius for grabbing the centre cube

        public static SplatMarkerGizmo Create(Transform target, Camera cam)
        {
            var gizmo = new GameObject("SplatGizmo").AddComponent<SplatMarkerGizmo>();
            gizmo.target = target;
            gizmo.cam = cam;
            gizmo.BuildVisuals();
            gizmo.SetMode(Mode.Move);
            return gizmo;
        }

        public void SetMode(Mode m)
        {
            mode = m;
            // Changing mode drops any drag in progress, so a grab never continues under another
            // mode's handles.
            grab = Grab.None;
            for (var i = 0; i < 3; i++)
            {
                shafts[i].enabled = tips[i].enabled = m == Mode.Move;
            }
            ring.enabled = m == Mode.Rotate;
            center.enabled = m == Mode.Scale;
        }

        private void BuildVisuals()
        {
            for (var i = 0; i < 3; i++)
            {
                shafts[i] = MakeBox(ShaftScale(i), AxisDirs[i] * 0.5f * AxisLength, AxisColors[i]);
                tips[i] = MakeBox(Vector3.one * TipSize, AxisDirs[i] * AxisLength, AxisColors[i]);
            }
            ring = MakeRing(RingColor);
            center = MakeBox(Vector3.one * CenterSize, Vector3.zero, ScaleColor);
        }

        private static Vector3 ShaftScale(int axis) => axis switch
        {
            0 => new(1f, ShaftWidth, ShaftWidth),
            1 => new(ShaftWidth, 1f, ShaftWidth),
            _ => new(ShaftWidth, ShaftWidth, 1f)
        };

        private Renderer MakeBox(Vector3 localScale, Vector3 localPos, Color color)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Picking is done analytically from rays, not by physics raycasts, so the primitive's
            // collider is removed so it does not touch the scene's physics.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            var r = go.GetComponent<Renderer>();
            r.material = UnlitMaterial(color);
            return r;
        }

        private LineRenderer MakeRing(Color color)
        {
            var go = new GameObject("Ring");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.material = UnlitMaterial(color);
            const int segments = 48;
            lr.positionCount = segments;
            for (var i = 0; i < segments; i++)
            {
                float a = i / (float)segments * Mathf.PI * 2f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a) * RingRadius, 0f, Mathf.Sin(a) * RingRadius));
            }
            return lr;
        }

        private static Material UnlitMaterial(Color color)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            m.SetColor("_BaseColor", color);
            return m;
        }

        private void Update()
        {
            if (target == null || cam == null) return;

            // A press starts a grab only if it hits a handle. A release always clears the grab.
            if (Input.GetMouseButtonDown(0)) BeginDrag();
            else if (Input.GetMouseButton(0) && grab != Grab.None) ContinueDrag();
            else if (Input.GetMouseButtonUp(0)) grab = Grab.None;

            // Hover tint is frozen during a drag so the grabbed handle does not flicker as the
            // cursor leaves it.
            if (grab == Grab.None) UpdateHover();
        }

        private void LateUpdate()
        {
            if (target == null || cam == null) return;
            var s = ScreenScale();
            // Identity rotation keeps the handles aligned to world axes, which is what AxisDirs
            // and the plane tests assume.
            transform.SetPositionAndRotation(target.position, Quaternion.identity);
            transform.localScale = Vector3.one * s;
            ring.widthMultiplier = 0.02f * s;
        }

        // Constant world-size-vs-pixels ratio: the marker grows with camera
        // distance so it stays graspable at any zoom, and the hit tests share
        // the factor.
        private float ScreenScale() =>
            Mathf.Max(0.01f, Vector3.Distance(cam.transform.position, target.position) * ScreenFactor);

        private void BeginDrag()
        {
            var ray = cam.ScreenPointToRay(Input.mousePosition);
            float s = ScreenScale();
            switch (mode)
            {
                case Mode.Move:
                {
                    grabAxis = PickAxis(ray, s);
                    if (grabAxis < 0) return;
                    grab = Grab.Axis;
                    grabStartPos = target.position;
                    // The reference parameter is stored so the grabbed point, not the origin,
                    // follows the cursor, and the target does not jump on click.
                    grabRefT = ClosestAxisT(ray, grabStartPos, AxisDirs[grabAxis]);
                    break;
                }
                case Mode.Rotate:
                    if (!RingHit(ray, s, out grabAngle)) return;
                    grab = Grab.Ring;
                    break;
                case Mode.Scale:
                    if (!CenterHit()) return;
                    grab = Grab.Scale;
                    grabStartScale = target.localScale;
                    grabStartMouseY = Input.mousePosition.y;
                    break;
            }
        }

        private void ContinueDrag()
        {
            var ray = cam.ScreenPointToRay(Input.mousePosition);
            switch (grab)
            {
                case Grab.Axis:
                {
                    float t = ClosestAxisT(ray, grabStartPos, AxisDirs[grabAxis]);
                    // Measured from the start position and reference t each frame, so the motion
                    // does not build up frame-to-frame error.
                    target.position = grabStartPos + AxisDirs[grabAxis] * (t - grabRefT);
                    break;
                }
                case Grab.Ring:
                {
                    // Rotate by the step between successive cursor angles.
                    if (PlaneAngle(ray, out float a))
                    {
                        // DeltaAngle wraps the step to [-180, 180], so crossing the ±180° seam of
                        // Atan2 gives a small turn, not nearly a full spin.
                        target.Rotate(Vector3.up, -Mathf.DeltaAngle(grabAngle, a), Space.World);
                        grabAngle = a;
                    }
                    break;
                }
                case Grab.Scale:
                    // Exponential in the pixel offset from the drag start. Up 220 px doubles the
                    // scale, down 220 px halves it, and up 440 px quadruples it.
                    float factor = Mathf.Pow(2f, (Input.mousePosition.y - grabStartMouseY) / ScaleSpeed);
                    // Floored at 2% of the starting scale so the target cannot collapse to zero or
                    // flip.
                    target.localScale = grabStartScale * Mathf.Max(0.02f, factor);
                    break;
            }
        }

        // Index of the axis whose world segment the camera ray passes closest
        // to within the pick tolerance, or -1.
        private int PickAxis(Ray ray, float s)
        {
            int best = -1;
            float bestDist = PickTolerance * s;
            for (var i = 0; i < 3; i++)
            {
                // Clamped to the visible segment, which is AxisLength world units times the screen
                // scale s, so points past the tip or behind the origin cannot be picked.
                float t = Mathf.Clamp(ClosestAxisT(ray, target.position, AxisDirs[i]), 0f, AxisLength * s);
                float d = DistancePointToRay(target.position + AxisDirs[i] * t, ray);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        // Parameter along the line through o (unit d) of the point closest to the ray.
        private static float ClosestAxisT(Ray ray, Vector3 o, Vector3 d)
        {
            var w = o - ray.origin;
            float b = Vector3.Dot(d, ray.direction);
            // Both directions are unit vectors, so den is sin² of the angle between them. Near
            // zero means the ray is almost parallel to the axis.
            float den = 1f - b * b;
            if (den < 1e-6f) return 0f;
            return (b * Vector3.Dot(ray.direction, w) - Vector3.Dot(d, w)) / den;
        }

        private static float DistancePointToRay(Vector3 p, Ray ray)
        {
            // Points behind the ray origin are measured to the origin itself.
            float t = Mathf.Max(0f, Vector3.Dot(p - ray.origin, ray.direction));
            var closest = ray.origin + ray.direction * t;
            return Vector3.Distance(p, closest);
        }

        // Horizontal-plane hit for yaw-ring hover/grab.
        private bool RingHit(Ray ray, float s, out float angle)
        {
            if (!PlaneHit(ray, out var local)) { angle = 0f; return false; }
            angle = Mathf.Atan2(local.z, local.x) * Mathf.Rad2Deg;
            // The ring is drawn at RingRadius in local space, so its world radius is RingRadius *
            // s.
            var dist = new Vector2(local.x, local.z).magnitude - RingRadius * s;
            return Mathf.Abs(dist) < PickTolerance * s;
        }

        // Cursor angle about world Y through the target, or false when the
        // ray misses the horizontal plane.
        private bool PlaneAngle(Ray ray, out float angle)
        {
            if (!PlaneHit(ray, out var local)) { angle = 0f; return false; }
            angle = Mathf.Atan2(local.z, local.x) * Mathf.Rad2Deg;
            return true;
        }

        // Exact intersection of the camera ray with the horizontal plane
        // through the target, as a local-space offset from it.
        private bool PlaneHit(Ray ray, out Vector3 local)
        {
            local = default;
            var dy = ray.direction.y;
            if (Mathf.Abs(dy) < 1e-5f) return false; // ray parallel to the yaw plane
            var t = (target.position.y - ray.origin.y) / dy;
            if (t <= 0f) return false;               // plane is behind the camera
            local = ray.GetPoint(t) - target.position;
            return true;
        }

        // Screen-pixel hit against the centre cube's gizmo position. The grab
        // and the hover highlight share one test so they can never disagree.
        private bool CenterHit()
        {
            var pos = cam.WorldToScreenPoint(target.position);
            // A target behind the camera projects to meaningless screen coordinates, so it is
            // never hit.
            if (pos.z <= 0f) return false;
            var dist = Vector2.Distance(new Vector2(pos.x, pos.y), Input.mousePosition);
            return dist < CenterPickPixels;
        }

        // Hover tint: the axis, ring or centre cube under the cursor lights up
        // so you can see what your drag will grab before you grab it.
        private void UpdateHover()
        {
            var ray = cam.ScreenPointToRay(Input.mousePosition);
            float s = ScreenScale();
            int hot = mode == Mode.Move ? PickAxis(ray, s) : -1;
            for (var i = 0; i < 3; i++)
            {
                // All three axes are repainted each frame so a previously hot axis returns to its
                // own colour.
                Tint(shafts[i], tips[i], i == hot ? HotColor : AxisColors[i]);
            }
            if (mode == Mode.Rotate)
            {
                ring.material.SetColor("_BaseColor", RingHit(ray, s, out _) ? HotColor : RingColor);
            }
            if (mode == Mode.Scale)
            {
                center.material.SetColor("_BaseColor", CenterHit() ? HotColor : ScaleColor);
            }
        }

        private static void Tint(Renderer shaft, Renderer tip, Color color)
        {
            shaft.material.SetColor("_BaseColor", color);
            tip.material.SetColor("_BaseColor", color);
        }
    }
}
