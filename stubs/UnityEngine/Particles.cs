// The engine's stand-in (UnityEngine): ParticleSystem with its modules, curves, gradients and bursts, ParticleSystemRenderer
// and ParticleSystemForceField. They hold their settings and state (playing, emitted particles) and draw nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, MeshRenderer = 13, SkinnedMeshRenderer = 14, Sprite = 19 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View, World, Local }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemForceFieldShape { Sphere, Hemisphere, Box = 3 }

    // Settings by name: what each module keeps (copied, not shared, by Instantiate).
    internal sealed class ModuleStore : IEngineData
    {
        private readonly Dictionary<string, object> m_v = new Dictionary<string, object>();
        internal T Get<T>(T def, [CallerMemberName] string n = null) => m_v.TryGetValue(n, out var o) ? (T)o : def;
        internal void Set<T>(T v, [CallerMemberName] string n = null) => m_v[n] = v;
        public object Copy() { var s = new ModuleStore(); foreach (var kv in m_v) s.m_v[kv.Key] = kv.Value; return s; }
    }

    // as in the engine, a particle system brings its renderer
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal ModuleStore m_main = new ModuleStore(), m_emission = new ModuleStore(), m_shape = new ModuleStore(), m_col = new ModuleStore(), m_size = new ModuleStore(),
            m_vel = new ModuleStore(), m_rot = new ModuleStore(), m_noise = new ModuleStore(), m_trails = new ModuleStore(), m_lights = new ModuleStore(),
            m_limit = new ModuleStore(), m_force = new ModuleStore(), m_collision = new ModuleStore(), m_sub = new ModuleStore(),
            m_ext = new ModuleStore(), m_inherit = new ModuleStore(), m_custom = new ModuleStore(), m_trigger = new ModuleStore();
        private Particle[] m_particles = new Particle[0];
        /// <summary>
        /// A new system plays at once even when main.playOnAwake is set false, because this stub
        /// stores playOnAwake but never reads it; Unity leaves such a system stopped.
        /// </summary>
        private bool m_playing = true, m_paused, m_emitting = true;   // a new system plays at once (playOnAwake)
        public MainModule main => new MainModule { s = m_main };
        public EmissionModule emission => new EmissionModule { s = m_emission };
        public ShapeModule shape => new ShapeModule { s = m_shape };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = m_col };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = m_size };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = m_vel };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = m_rot };
        public NoiseModule noise => new NoiseModule { s = m_noise };
        public TrailModule trails => new TrailModule { s = m_trails };
        public LightsModule lights => new LightsModule { s = m_lights };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { s = m_limit };
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule { s = m_force };
        public CollisionModule collision => new CollisionModule { s = m_collision };
        public SubEmittersModule subEmitters => new SubEmittersModule { s = m_sub };
        public ExternalForcesModule externalForces => new ExternalForcesModule { s = m_ext };
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule { s = m_inherit };
        public CustomDataModule customData => new CustomDataModule { s = m_custom };
        public TriggerModule trigger => new TriggerModule { s = m_trigger };

        public bool isPlaying => m_playing && !m_paused && gameObject != null && gameObject.activeInHierarchy;
        public bool isEmitting => isPlaying && m_emitting;
        public int particleCount => m_particles.Length;
        public float time { get; set; }

        private IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Tree(withChildren)) { if (!p.m_playing) p.time = 0f; p.m_playing = true; p.m_paused = false; p.m_emitting = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Tree(withChildren)) { p.m_playing = false; p.m_emitting = false; p.m_paused = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_particles = new Particle[0]; }
        }
        public void Pause(bool withChildren) { foreach (var p in Tree(withChildren)) p.m_paused = true; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Tree(withChildren)) p.m_particles = new Particle[0]; }
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        /// <summary>
        /// The fixedTimeStep argument is ignored. Only movement along each particle's velocity and
        /// emission at rateOverTime are simulated, whereas Unity's Simulate also applies gravity,
        /// the enabled modules, bursts, loop and duration.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var p in Tree(withChildren))
            {
                if (restart) { p.time = 0f; p.m_particles = new Particle[0]; }
                p.time += t; p.m_paused = true;
                var l = new List<Particle>();
                // Positions advance by velocity alone, with no gravity, drag, noise or collision,
                // unlike Unity.
                foreach (var q in p.m_particles) { var n = q; n.remainingLifetime -= t; n.position += n.velocity * t; if (n.remainingLifetime > 0f) l.Add(n); }
                p.m_particles = l.ToArray();
                // what the emission gives over t, each particle aged from its own moment
                int had = p.m_particles.Length, k = p.emission.enabled ? (int)(p.emission.rateOverTime.Evaluate(0f, Random.value) * t) : 0;
                p.Emit(k);
                for (int i = had; i < p.m_particles.Length; i++) { float age = t * Random.value; p.m_particles[i].remainingLifetime -= age; p.m_particles[i].position += p.m_particles[i].velocity * age; }
            }
        }
        public void Emit(int count)
        {
            var m = main;
            for (int i = 0; i < count; i++)
            {
                // Any enabled shape gives a random direction over the whole sphere from the
                // system's origin, ignoring shapeType, angle and radius. In Unity, the default
                // 25-degree cone emits within that angle and from across the shape.
                var dir = m_shape.Get(true, "enabled") ? Random.onUnitSphere : Vector3.forward;
                Add(new Particle { position = m.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero, velocity = dir * m.startSpeed.Evaluate(0f, Random.value),
                    startLifetime = m.startLifetime.Evaluate(0f, Random.value), startSize = m.startSize.Evaluate(0f, Random.value), startColor = m.startColor.Evaluate(Random.value), randomSeed = (uint)Random.Range(0, int.MaxValue) });
            }
        }
        public void Emit(EmitParams e, int count)
        {
            var m = main;
            for (int i = 0; i < count; i++)
                Add(new Particle { position = e.m_pos ?? (m.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero), velocity = e.m_vel ?? Vector3.zero,
                    startLifetime = e.m_life ?? m.startLifetime.Evaluate(0f, Random.value), startSize = e.m_size ?? m.startSize.Evaluate(0f, Random.value),
                    startColor = e.m_color ?? m.startColor.Evaluate(Random.value), rotation3D = e.rotation3D, angularVelocity3D = e.angularVelocity3D, randomSeed = e.randomSeed });
        }
        private void Add(Particle p)
        {
            p.remainingLifetime = p.startLifetime;
            if (m_particles.Length >= main.maxParticles) return;
            var a = new Particle[m_particles.Length + 1]; Array.Copy(m_particles, a, m_particles.Length); a[m_particles.Length] = p; m_particles = a;
        }
        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size, int offset) { int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), m_particles.Length - offset)); Array.Copy(m_particles, offset, particles, 0, n); return n; }

        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_mode; private float m_min, m_max, m_mul; private AnimationCurve m_cmin, m_cmax;
            public MinMaxCurve(float constant) { m_mode = ParticleSystemCurveMode.Constant; m_min = m_max = constant; m_mul = 1f; m_cmin = m_cmax = null; }
            public MinMaxCurve(float min, float max) { m_mode = ParticleSystemCurveMode.TwoConstants; m_min = min; m_max = max; m_mul = 1f; m_cmin = m_cmax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m_mode = ParticleSystemCurveMode.Curve; m_mul = multiplier; m_cmax = curve; m_cmin = null; m_min = 0f; m_max = 0f; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { m_mode = ParticleSystemCurveMode.TwoCurves; m_mul = multiplier; m_cmin = min; m_cmax = max; m_min = 0f; m_max = 0f; }
            public ParticleSystemCurveMode mode { get => m_mode; set => m_mode = value; }
            public float constantMax { get => m_max; set => m_max = value; }
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_mode)
                {
                    case ParticleSystemCurveMode.Constant: return m_max;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_min, m_max, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (m_cmax?.Evaluate(time) ?? 0f) * m_mul;
                    default: return Mathf.Lerp(m_cmin?.Evaluate(time) ?? 0f, m_cmax?.Evaluate(time) ?? 0f, lerpFactor) * m_mul;
                }
            }
            // The single number behind the curve: the constant, or the curves' multiplier.
            internal float Multiplier { get => m_mode == ParticleSystemCurveMode.Constant || m_mode == ParticleSystemCurveMode.TwoConstants ? m_max : m_mul; set { if (m_mode == ParticleSystemCurveMode.Constant) m_min = m_max = value; else if (m_mode == ParticleSystemCurveMode.TwoConstants) { if (m_max != 0f) m_min *= value / m_max; m_max = value; } else m_mul = value; } }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_mode; private Color m_min, m_max; private Gradient m_gmin, m_gmax;
            public MinMaxGradient(Color color) { m_mode = ParticleSystemGradientMode.Color; m_min = m_max = color; m_gmin = m_gmax = null; }
            public MinMaxGradient(Color min, Color max) { m_mode = ParticleSystemGradientMode.TwoColors; m_min = min; m_max = max; m_gmin = m_gmax = null; }
            public MinMaxGradient(Gradient gradient) { m_mode = ParticleSystemGradientMode.Gradient; m_gmax = gradient; m_gmin = null; m_min = m_max = Color.white; }
            public MinMaxGradient(Gradient min, Gradient max) { m_mode = ParticleSystemGradientMode.TwoGradients; m_gmin = min; m_gmax = max; m_min = m_max = Color.white; }
            public ParticleSystemGradientMode mode { get => m_mode; set => m_mode = value; }
            public Color color { get => m_max; set => m_max = value; }
            public Gradient gradient { get => m_gmax; set => m_gmax = value; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (m_mode)
                {
                    case ParticleSystemGradientMode.Color: return m_max;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(m_min, m_max, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: case ParticleSystemGradientMode.RandomColor: return m_gmax?.Evaluate(m_mode == ParticleSystemGradientMode.RandomColor ? lerpFactor : time) ?? Color.white;
                    default: return Color.Lerp(m_gmin?.Evaluate(time) ?? Color.white, m_gmax?.Evaluate(time) ?? Color.white, lerpFactor);
                }
            }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public Burst(float time, short count) : this(time, new MinMaxCurve(count), 0, 0.01f) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount), 1, 0.01f) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) : this(time, new MinMaxCurve(minCount, maxCount), cycleCount, repeatInterval) { }
            public Burst(float time, MinMaxCurve count) : this(time, count, 1, 0.01f) { }
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval) { this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; probability = 1f; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
        }

        public struct EmitParams
        {
            internal Vector3? m_pos, m_vel; internal float? m_size, m_life; internal Color32? m_color;
            public Vector3 position { get => m_pos ?? default; set => m_pos = value; }
            public Vector3 velocity { get => m_vel ?? default; set => m_vel = value; }
            public float startSize { get => m_size ?? 0f; set => m_size = value; }
            public float startLifetime { get => m_life ?? 0f; set => m_life = value; }
            public Color32 startColor { get => m_color ?? default; set => m_color = value; }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public Vector3 rotation3D { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public uint randomSeed { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public Vector3 rotation3D { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public uint randomSeed { get; set; }
        }

        /// <summary>
        /// Emit and Add read only startLifetime, startSpeed, startSize, startColor, simulationSpace
        /// and maxParticles, while settings such as gravityModifier, simulationSpeed, loop and
        /// duration are stored but have no effect here, unlike Unity.
        /// </summary>
        public struct MainModule
        {
            internal ModuleStore s;
            public float duration { get => s.Get(5f); set => s.Set(value); }
            public bool loop { get => s.Get(true); set => s.Set(value); }
            public bool prewarm { get => s.Get(false); set => s.Set(value); }
            public bool playOnAwake { get => s.Get(true); set => s.Set(value); }
            public MinMaxCurve startDelay { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve startLifetime { get => s.Get(new MinMaxCurve(5f)); set => s.Set(value); }
            public MinMaxCurve startSpeed { get => s.Get(new MinMaxCurve(5f)); set => s.Set(value); }
            public float startSpeedMultiplier { get => startSpeed.Multiplier; set { var c = startSpeed; c.Multiplier = value; startSpeed = c; } }
            public MinMaxCurve startSize { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public float startSizeMultiplier { get => startSize.Multiplier; set { var c = startSize; c.Multiplier = value; startSize = c; } }
            public MinMaxCurve startRotation { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxGradient startColor { get => s.Get(new MinMaxGradient(Color.white)); set => s.Set(value); }
            public MinMaxCurve gravityModifier { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get(ParticleSystemSimulationSpace.Local); set => s.Set(value); }
            public float simulationSpeed { get => s.Get(1f); set => s.Set(value); }
            public ParticleSystemScalingMode scalingMode { get => s.Get(ParticleSystemScalingMode.Local); set => s.Set(value); }
            public int maxParticles { get => s.Get(1000); set => s.Set(value); }
        }
        public struct EmissionModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(true); set => s.Set(value); }
            public MinMaxCurve rateOverTime { get => s.Get(new MinMaxCurve(10f)); set => s.Set(value); }
            public float rateOverTimeMultiplier { get => rateOverTime.Multiplier; set { var c = rateOverTime; c.Multiplier = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public void SetBursts(Burst[] bursts) => s.Set((Burst[])(bursts ?? new Burst[0]).Clone(), "bursts");
        }
        public struct ShapeModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(true); set => s.Set(value); }
            public ParticleSystemShapeType shapeType { get => s.Get(ParticleSystemShapeType.Cone); set => s.Set(value); }
            public float radius { get => s.Get(1f); set => s.Set(value); }
            public float radiusThickness { get => s.Get(1f); set => s.Set(value); }
            public float angle { get => s.Get(25f); set => s.Set(value); }
            public float arc { get => s.Get(360f); set => s.Set(value); }
            public float length { get => s.Get(5f); set => s.Set(value); }
            public Vector3 position { get => s.Get(Vector3.zero); set => s.Set(value); }
            public Vector3 rotation { get => s.Get(Vector3.zero); set => s.Set(value); }
            public Vector3 scale { get => s.Get(Vector3.one); set => s.Set(value); }
            public Mesh mesh { get => s.Get<Mesh>(null); set => s.Set(value); }
        }
        public struct ColorOverLifetimeModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxGradient color { get => s.Get(new MinMaxGradient(new Gradient())); set => s.Set(value); }
        }
        public struct SizeOverLifetimeModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve size { get => s.Get(new MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 1f))); set => s.Set(value); }
            public MinMaxCurve x { get => size; set => size = value; }
            public MinMaxCurve y { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public MinMaxCurve z { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
        }
        public struct VelocityOverLifetimeModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve x { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve y { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve z { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve orbitalX { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve orbitalY { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve orbitalZ { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve radial { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public ParticleSystemSimulationSpace space { get => s.Get(ParticleSystemSimulationSpace.Local); set => s.Set(value); }
        }
        public struct RotationOverLifetimeModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve z { get => s.Get(new MinMaxCurve(0.7853982f)); set => s.Set(value); }
            public MinMaxCurve x { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve y { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
        }
        public struct NoiseModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve strength { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public float frequency { get => s.Get(0.5f); set => s.Set(value); }
            public MinMaxCurve scrollSpeed { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public bool damping { get => s.Get(true); set => s.Set(value); }
            public ParticleSystemNoiseQuality quality { get => s.Get(ParticleSystemNoiseQuality.High); set => s.Set(value); }
        }
        public struct TrailModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
        }
        public struct LightsModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public Light light { get => s.Get<Light>(null); set => s.Set(value); }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve limit { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public MinMaxCurve drag { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
        }
        public struct ForceOverLifetimeModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve x { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve y { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve z { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public ParticleSystemSimulationSpace space { get => s.Get(ParticleSystemSimulationSpace.Local); set => s.Set(value); }
        }
        public struct CollisionModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve bounce { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
        }
        public struct SubEmittersModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } }
        public struct ExternalForcesModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } }
        public struct InheritVelocityModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } }
        public struct CustomDataModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } }
        public struct TriggerModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        /// <summary>
        /// The bounds are a fixed unit box about the origin whatever the particles are, while
        /// Unity's particle renderer bounds enclose the live particles.
        /// </summary>
        internal override Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.one);
    }

    /// <summary>
    /// This class only stores settings: nothing in this stub moves particles by them, whereas in
    /// Unity a force field acts on systems whose external forces module is enabled.
    /// </summary>
    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
        public Vector3 length { get; set; }
        public ParticleSystem.MinMaxCurve gravity { get; set; }
        public ParticleSystem.MinMaxCurve drag { get; set; }
    }
}
