// Stand-in for UnityEngine.ParticleSystem: module settings are kept and Play/Stop track the playing state; no particles are simulated.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    [RequireComponent(typeof(ParticleSystemRenderer))] // the engine adds a renderer with every particle system
    public partial class ParticleSystem : Component
    {
        internal sealed class State
        {
            public bool loop = true, playOnAwake = true, emissionEnabled = true, shapeEnabled = true, colorEnabled, sizeEnabled;
            public float duration = 5f, gravity, radius = 1f;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, rateOverTime = 10f, sizeOverLifetime = 1f;
            public MinMaxGradient startColor = Color.white, colorOverLifetime = Color.white;
            public ParticleSystemSimulationSpace space;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one;
        }

        internal readonly State m_State = new State();
        private bool m_Playing, m_Paused;
        private float m_Time;

        /// <summary>A system set to play on awake starts once its object is active, after the frame that made it.</summary>
        public ParticleSystem()
        {
            var self = this;
            PlayerLoopRunner.AddPoller(() =>
            {
                if (!self || self.gameObject == null) return false;
                if (!self.gameObject.activeInHierarchy) return true;
                if (self.m_State.playOnAwake && !self.m_Playing && !self.m_Paused) self.Play();
                return false;
            });
        }

        public bool isPlaying => m_Playing;
        public bool isPaused => m_Paused;
        public bool isStopped => !m_Playing && !m_Paused;
        public bool isEmitting => m_Playing;
        /// <summary>
        /// This stub answers with the playing state alone and ignores withChildren; Unity also
        /// returns true after Stop while emitted particles are still alive.
        /// </summary>
        public bool IsAlive(bool withChildren = true) => m_Playing;
        /// <summary>
        /// Always 0 in this stub, since no particles exist; Unity reports the number of live
        /// particles.
        /// </summary>
        public int particleCount => 0;
        public float time { get => m_Time; set => m_Time = value; }

        public MainModule main => new MainModule { s = m_State };
        public EmissionModule emission => new EmissionModule { s = m_State };
        public ShapeModule shape => new ShapeModule { s = m_State };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = m_State };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = m_State };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            m_Playing = true; m_Paused = false; m_Time = 0;
            float start = Time.time;
            var self = this;
            if (!m_State.loop)
                PlayerLoopRunner.AddPoller(() =>
                {
                    if (!self || !self.m_Playing) return false;
                    if (Time.time - start < self.m_State.duration + self.m_State.startLifetime.constantMax) return true;
                    self.m_Playing = false;
                    return false;
                });
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { m_Playing = false; m_Paused = false; }
        public void Pause(bool withChildren = true) { if (m_Playing) { m_Playing = false; m_Paused = true; } }
        /// <summary>
        /// Clear and Emit do nothing in this stub; Unity removes the live particles or emits count
        /// particles at once.
        /// </summary>
        public void Clear(bool withChildren = true) { }
        public void Emit(int count) { }
        /// <summary>
        /// This stub only moves the time value; Unity also advances or rebuilds the particles to
        /// that time.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true) { m_Time = restart ? t : m_Time + t; }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMin = constant; constantMax = constant; curveMultiplier = 1; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constant = max; constantMin = min; constantMax = max; curveMultiplier = 1; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>
            /// This stub returns constant for every time and mode; Unity evaluates the curve at the
            /// given time in the curve modes.
            /// </summary>
            public float Evaluate(float time) => constant;
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = color; colorMin = color; colorMax = color; gradient = null; gradientMin = null; gradientMax = null; }
            public MinMaxGradient(Color min, Color max) : this(max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this(Color.white) { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            internal State s;
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            /// <summary>
            /// The multiplier setters here replace the whole curve with a constant, and the getters
            /// return the constant; in Unity, setting a multiplier keeps the curve's mode and
            /// scales it.
            /// </summary>
            public float startLifetimeMultiplier { get => s.startLifetime.constant; set => s.startLifetime = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public float startSizeMultiplier { get => s.startSize.constant; set => s.startSize = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public float startSpeedMultiplier { get => s.startSpeed.constant; set => s.startSpeed = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value.constant; }
            public float gravityModifierMultiplier { get => s.gravity; set => s.gravity = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
        }

        public struct EmissionModule
        {
            internal State s;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.rateOverTime.constant; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            internal State s;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public Vector3 scale { get => s.scale; set => s.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal State s;
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal State s;
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        }

        private void Awake() { }
    }
}

namespace UnityEngine
{
    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
