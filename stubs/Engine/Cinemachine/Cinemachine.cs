// Stand-in for Cinemachine 3 (Unity.Cinemachine): virtual cameras with priorities, orbital/follow/look-at state, and a brain
// that moves the output camera's transform to the highest-priority live camera each frame. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
        public float Dutch;
        public static LensSettings Default => new LensSettings { FieldOfView = 60f, OrthographicSize = 5f, NearClipPlane = 0.3f, FarClipPlane = 1000f };
    }

    public struct CameraState
    {
        public LensSettings Lens;
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Vector3 ReferenceLookAt;
        public Vector3 GetFinalPosition() => RawPosition;
        public Quaternion GetFinalOrientation() => RawOrientation;
    }

    [System.Serializable]
    public struct CameraTarget
    {
        public Transform TrackingTarget;
        public Transform LookAtTarget;
        public bool CustomLookAtTarget;
    }

    public interface ICinemachineCamera
    {
        string Name { get; }
        bool IsValid { get; }
        CameraState State { get; }
    }

    public abstract partial class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        internal static readonly List<CinemachineVirtualCameraBase> s_All = new List<CinemachineVirtualCameraBase>();
        public int Priority;
        public string Name => name;
        public bool IsValid => this != null;
        public abstract CameraState State { get; }
        public virtual Transform Follow { get; set; }
        public virtual Transform LookAt { get; set; }
        public bool IsLive => CinemachineBrain.s_Brains.Any(b => ReferenceEquals(b.ActiveVirtualCamera, this));
        /// <summary>
        /// Raises Priority to one above the highest registered camera, or to 0 when none are
        /// registered. Cinemachine instead puts the camera first among cameras of equal priority
        /// and leaves the Priority field unchanged.
        /// </summary>
        public void Prioritize() => Priority = s_All.Count == 0 ? 0 : s_All.Max(c => c.Priority) + 1;
        /// <summary>
        /// The body is empty in this stub, so a warped target makes no camera adjust. Cinemachine
        /// passes the warp on so that damped cameras jump along with the target.
        /// </summary>
        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }
        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot) { }
        public void PreviousStateIsValid(bool value) { }
        protected virtual void OnEnable() { if (!s_All.Contains(this)) s_All.Add(this); }
        protected virtual void OnDisable() => s_All.Remove(this);
    }

    public abstract partial class CinemachineComponentBase : MonoBehaviour
    {
        /// <summary>Writes this component's contribution into the camera state.</summary>
        internal virtual void Apply(CinemachineCamera cam, ref CameraState state) { }
        internal virtual int Stage => 0;
        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot) { }
    }

    public partial class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public LensSettings Lens = LensSettings.Default;
        public CameraTarget Target;
        private Vector3? m_ForcedPos;
        private Quaternion? m_ForcedRot;

        public override Transform Follow { get => Target.TrackingTarget; set => Target.TrackingTarget = value; }
        public override Transform LookAt
        {
            get => Target.CustomLookAtTarget ? Target.LookAtTarget : Target.TrackingTarget;
            set { Target.LookAtTarget = value; Target.CustomLookAtTarget = value != Target.TrackingTarget; }
        }

        public override CameraState State
        {
            get
            {
                var s = new CameraState
                {
                    Lens = Lens,
                    RawPosition = m_ForcedPos ?? (transform != null ? transform.position : Vector3.zero),
                    RawOrientation = m_ForcedRot ?? (transform != null ? transform.rotation : Quaternion.identity),
                };
                if (LookAt != null) s.ReferenceLookAt = LookAt.position;
                foreach (var c in GetComponents<CinemachineComponentBase>().Where(c => c.enabled).OrderBy(c => c.Stage)) c.Apply(this, ref s);
                return s;
            }
        }

        public override void ForceCameraPosition(Vector3 pos, Quaternion rot) { m_ForcedPos = null; m_ForcedRot = null; if (transform != null) { transform.position = pos; transform.rotation = rot; } }

        private void LateUpdate()
        {
            var s = State;
            if (transform != null) { transform.position = s.RawPosition; transform.rotation = s.RawOrientation; }
        }
    }

    [Serializable]
    public partial struct InputAxis
    {
        public float Value;
        public Vector2 Range;
        public float Center;
        public bool Wrap;
        public RecenteringSettings Recentering;
        public float ClampValue(float v) => Wrap ? Range.x + Mathf.Repeat(v - Range.x, Range.y - Range.x) : Mathf.Clamp(v, Range.x, Range.y);

        [Serializable]
        public struct RecenteringSettings
        {
            public bool Enabled;
            public float Wait;
            public float Time;
        }
    }

    public partial class CinemachineOrbitalFollow : CinemachineComponentBase
    {
        public enum OrbitStyles { Sphere = 0, ThreeRing = 1 }
        public OrbitStyles OrbitStyle = OrbitStyles.Sphere;
        public float Radius = 10f;
        public Vector3 TargetOffset;
        public InputAxis HorizontalAxis = new InputAxis { Value = 0, Range = new Vector2(-180, 180), Wrap = true };
        public InputAxis VerticalAxis = new InputAxis { Value = 17.5f, Range = new Vector2(-10, 45), Center = 17.5f };
        public InputAxis RadialAxis = new InputAxis { Value = 1, Range = new Vector2(1, 1), Center = 1 };

        internal override int Stage => 0;
        /// <summary>
        /// OrbitStyle is ignored and there is no damping: the camera always sits on a sphere of
        /// Radius times RadialAxis.Value. In Cinemachine, ThreeRing places it on three orbits
        /// blended by the vertical axis.
        /// </summary>
        internal override void Apply(CinemachineCamera cam, ref CameraState state)
        {
            var target = cam.Follow;
            if (target == null) return;
            var h = HorizontalAxis.Value * Mathf.Deg2Rad;
            var v = VerticalAxis.Value * Mathf.Deg2Rad;
            float r = Radius * RadialAxis.Value;
            var offset = new Vector3(-Mathf.Sin(h) * Mathf.Cos(v), Mathf.Sin(v), -Mathf.Cos(h) * Mathf.Cos(v)) * r; // a positive vertical angle is above the target
            var pivot = target.position + target.rotation * TargetOffset;
            state.RawPosition = pivot + Quaternion.Euler(0, 0, 0) * offset;
            state.RawOrientation = Quaternion.LookRotation((pivot - state.RawPosition).sqrMagnitude > 1e-6f ? pivot - state.RawPosition : Vector3.forward);
        }
    }

    public partial class CinemachineFollow : CinemachineComponentBase
    {
        public Vector3 FollowOffset = new Vector3(0, 0, -10);
        internal override int Stage => 0;
        internal override void Apply(CinemachineCamera cam, ref CameraState state)
        {
            var target = cam.Follow;
            if (target != null) state.RawPosition = target.position + target.rotation * FollowOffset;
        }
    }

    public partial class CinemachineRotationComposer : CinemachineComponentBase
    {
        public Vector3 TargetOffset;
        public Vector2 Damping = new Vector2(1, 1);
        internal override int Stage => 1;
        /// <summary>
        /// Damping is ignored and the look-at point is always centred exactly. Cinemachine damps
        /// the aim and keeps the target inside its composition zones.
        /// </summary>
        internal override void Apply(CinemachineCamera cam, ref CameraState state)
        {
            var lookAt = cam.LookAt;
            if (lookAt == null) return;
            var p = lookAt.position + lookAt.rotation * TargetOffset;
            var d = p - state.RawPosition;
            if (d.sqrMagnitude > 1e-6f) state.RawOrientation = Quaternion.LookRotation(d);
            state.ReferenceLookAt = p;
        }
    }

    public partial class CinemachineHardLookAt : CinemachineComponentBase
    {
        public Vector3 LookAtOffset;
        internal override int Stage => 1;
        internal override void Apply(CinemachineCamera cam, ref CameraState state)
        {
            var lookAt = cam.LookAt;
            if (lookAt == null) return;
            var d = lookAt.position + LookAtOffset - state.RawPosition;
            if (d.sqrMagnitude > 1e-6f) state.RawOrientation = Quaternion.LookRotation(d);
        }
    }

    public partial class CinemachineGroupFraming : CinemachineComponentBase
    {
        /// <summary>
        /// There is no Apply override, so none of these settings change the camera. Cinemachine
        /// dollies or zooms so the target group fits within FramingSize.
        /// </summary>
        public enum FramingModes { Horizontal = 0, Vertical = 1, HorizontalAndVertical = 2, None = 3 }
        public enum SizeAdjustmentModes { ZoomOnly = 0, DollyOnly = 1, DollyThenZoom = 2 }
        public FramingModes FramingMode = FramingModes.HorizontalAndVertical;
        public SizeAdjustmentModes SizeAdjustment = SizeAdjustmentModes.DollyThenZoom;
        public float FramingSize = 0.8f;
        public Vector2 CenterOffset;
        public float Damping = 2f;
        public Vector2 DollyRange = new Vector2(-100, 100);
        public Vector2 FovRange = new Vector2(3, 60);
    }

    public partial class CinemachineTargetGroup : MonoBehaviour
    {
        [Serializable]
        public class Target
        {
            public Transform Object;
            public float Weight = 1f;
            public float Radius = 0.5f;
        }

        public List<Target> Targets = new List<Target>();
        public bool IsEmpty => Targets.All(t => t.Object == null || t.Weight <= 0);
        public Transform Transform => transform;

        public void AddMember(Transform t, float weight, float radius)
        {
            if (t == null || FindMember(t) >= 0) return;
            Targets.Add(new Target { Object = t, Weight = weight, Radius = radius });
            UpdatePosition();
        }
        public void RemoveMember(Transform t) { Targets.RemoveAll(x => x.Object == t); UpdatePosition(); }
        public int FindMember(Transform t) => Targets.FindIndex(x => x.Object == t);

        public Bounds BoundingBox
        {
            get
            {
                var live = Targets.Where(x => x.Object != null && x.Weight > 0).ToList();
                if (live.Count == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(live[0].Object.position, Vector3.one * live[0].Radius * 2);
                foreach (var x in live.Skip(1)) b.Encapsulate(new Bounds(x.Object.position, Vector3.one * x.Radius * 2));
                return b;
            }
        }

        private void UpdatePosition() { if (!IsEmpty && transform != null) transform.position = BoundingBox.center; }
        private void LateUpdate() => UpdatePosition();
    }

    public partial class CinemachineInputAxisController : MonoBehaviour
    {
        [Serializable]
        public class Controller
        {
            public string Name;
            public bool Enabled = true;
            public float Gain = 1f;
        }

        /// <summary>
        /// No input is read, so the orbital axes keep whatever Value is set on them. In
        /// Cinemachine, this component drives the axes from the player's input.
        /// </summary>
        public bool SuppressInputWhileBlending = true;
        public bool IgnoreTimeScale;
        /// <summary>One input driver per axis: horizontal, vertical, radial.</summary>
        public List<Controller> Controllers = new List<Controller>
        {
            new Controller { Name = "Look Orbit X" }, new Controller { Name = "Look Orbit Y" }, new Controller { Name = "Orbit Scale" },
        };
    }

    public partial struct CinemachineBlendDefinition
    {
        public enum Styles { Cut = 0, EaseInOut = 1, EaseIn = 2, EaseOut = 3, HardIn = 4, HardOut = 5, Linear = 6 }
        public Styles Style;
        public float Time;
        public CinemachineBlendDefinition(Styles style, float time) { Style = style; Time = time; }
    }

    public partial class CinemachineBlend
    {
        public ICinemachineCamera CamA { get; set; }
        public ICinemachineCamera CamB { get; set; }
        public float TimeInBlend { get; set; }
        public float Duration { get; set; }
        public bool IsComplete => TimeInBlend >= Duration;
        public float BlendWeight => Duration > 0f ? Mathf.Clamp01(TimeInBlend / Duration) : 1f;
    }

    public partial class CinemachineBrain : MonoBehaviour
    {
        internal static readonly List<CinemachineBrain> s_Brains = new List<CinemachineBrain>();
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);
        public bool IgnoreTimeScale;
        private CinemachineBlend m_Blend;

        public ICinemachineCamera ActiveVirtualCamera { get; private set; }
        public bool IsBlending => m_Blend != null && !m_Blend.IsComplete;
        public CinemachineBlend ActiveBlend { get => IsBlending ? m_Blend : null; set => m_Blend = value; }
        public Camera OutputCamera => GetComponent<Camera>();
        public bool IsLiveChild(ICinemachineCamera cam, bool dominantChildOnly = false) => ReferenceEquals(ActiveVirtualCamera, cam);
        public void ManualUpdate() => LateUpdate();

        private void OnEnable() { if (!s_Brains.Contains(this)) s_Brains.Add(this); }
        private void OnDisable() => s_Brains.Remove(this);

        private void LateUpdate()
        {
            var best = CinemachineVirtualCameraBase.s_All.Where(c => c != null && c.isActiveAndEnabled)
                .OrderByDescending(c => c.Priority).ThenByDescending(c => CinemachineVirtualCameraBase.s_All.IndexOf(c)).FirstOrDefault();
            if (!ReferenceEquals(best, ActiveVirtualCamera))
            {
                if (ActiveVirtualCamera != null && best != null && DefaultBlend.Style != CinemachineBlendDefinition.Styles.Cut && DefaultBlend.Time > 0)
                    m_Blend = new CinemachineBlend { CamA = ActiveVirtualCamera, CamB = best, Duration = DefaultBlend.Time };
                else m_Blend = null;
                ActiveVirtualCamera = best;
            }
            if (m_Blend != null) m_Blend.TimeInBlend += IgnoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
            if (best == null || transform == null) return;
            var s = best.State;
            if (m_Blend != null && !m_Blend.IsComplete && m_Blend.CamA is { IsValid: true } a)
            {
                // Every blend style other than Cut eases with SmoothStep, only position and
                // rotation are blended, and the lens is never applied to the output camera.
                // Cinemachine follows each Style's own curve and blends the lens onto the camera.
                float t = Mathf.SmoothStep(0, 1, m_Blend.TimeInBlend / Mathf.Max(0.0001f, m_Blend.Duration));
                var sa = a.State;
                transform.position = Vector3.Lerp(sa.RawPosition, s.RawPosition, t);
                transform.rotation = Quaternion.Slerp(sa.RawOrientation, s.RawOrientation, t);
            }
            else
            {
                transform.position = s.RawPosition;
                transform.rotation = s.RawOrientation;
            }
        }
    }
}
