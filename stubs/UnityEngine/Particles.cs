// The engine's stand-in (UnityEngine): ParticleSystem with its modules, curves, gradients and bursts, ParticleSystemRenderer
// and ParticleSystemForceField. They hold their settings and state (playing, emitted particles) and draw nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
    public enum ParticleSystemForceFieldShape { Sphere, Hemisphere, Cylinder, Box }
    public enum ParticleSystemEmitterVelocityMode { Transform, Rigidbody, Custom }

    // Settings by name: what each module keeps (copied, not shared, by Instantiate).
    internal sealed class ModuleStore : IEngineData
    {
        private readonly Dictionary<string, object> m_v = new Dictionary<string, object>();
        internal T Get<T>(T def, [CallerMemberName] string n = null) => m_v.TryGetValue(n, out var o) ? (T)o : def;
        internal void Set<T>(T v, [CallerMemberName] string n = null) => m_v[n] = v;
        public object Copy() { var s = new ModuleStore(); foreach (var kv in m_v) s.m_v[kv.Key] = kv.Value; return s; }
    }

    public sealed class ParticleSystem : Component
    {
        internal ModuleStore m_main = new ModuleStore(), m_emission = new ModuleStore(), m_shape = new ModuleStore(), m_col = new ModuleStore(), m_size = new ModuleStore(),
            m_vel = new ModuleStore(), m_rot = new ModuleStore(), m_noise = new ModuleStore(), m_trails = new ModuleStore(), m_lights = new ModuleStore(),
            m_limit = new ModuleStore(), m_force = new ModuleStore(), m_tex = new ModuleStore(), m_collision = new ModuleStore(), m_sub = new ModuleStore(),
            m_ext = new ModuleStore(), m_inherit = new ModuleStore(), m_cbs = new ModuleStore(), m_sbs = new ModuleStore(), m_custom = new ModuleStore(), m_trigger = new ModuleStore();
        private Particle[] m_particles = new Particle[0];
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
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { s = m_tex };
        public CollisionModule collision => new CollisionModule { s = m_collision };
        public SubEmittersModule subEmitters => new SubEmittersModule { s = m_sub };
        public ExternalForcesModule externalForces => new ExternalForcesModule { s = m_ext };
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule { s = m_inherit };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { s = m_cbs };
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule { s = m_sbs };
        public CustomDataModule customData => new CustomDataModule { s = m_custom };
        public TriggerModule trigger => new TriggerModule { s = m_trigger };

        public bool isPlaying => m_playing && !m_paused && gameObject != null && gameObject.activeInHierarchy;
        public bool isEmitting => isPlaying && m_emitting;
        public bool isStopped => !m_playing && m_particles.Length == 0;
        public bool isPaused => m_paused;
        public int particleCount => m_particles.Length;
        public float time { get; set; }
        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public float totalTime => time;

        private IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Tree(withChildren)) { if (!p.m_playing) p.time = 0f; p.m_playing = true; p.m_paused = false; p.m_emitting = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Tree(withChildren)) { p.m_playing = false; p.m_emitting = false; p.m_paused = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_particles = new Particle[0]; }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var p in Tree(withChildren)) p.m_paused = true; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Tree(withChildren)) p.m_particles = new Particle[0]; }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (var p in Tree(withChildren)) if (p.m_playing || p.m_particles.Length > 0) return true; return false; }
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var p in Tree(withChildren))
            {
                if (restart) { p.time = 0f; p.m_particles = new Particle[0]; }
                p.time += t; p.m_paused = true;
                var l = new List<Particle>();
                foreach (var q in p.m_particles) { var n = q; n.remainingLifetime -= t; n.position += n.velocity * t; if (n.remainingLifetime > 0f) l.Add(n); }
                p.m_particles = l.ToArray();
            }
        }
        public void Emit(int count)
        {
            var m = main;
            for (int i = 0; i < count; i++)
            {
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
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);
        public int GetParticles(Particle[] particles, int size, int offset) { int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), m_particles.Length - offset)); Array.Copy(m_particles, offset, particles, 0, n); return n; }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            var l = new List<Particle>();
            for (int i = 0; i < Math.Min(size, particles.Length); i++) if (particles[i].remainingLifetime > 0f) l.Add(particles[i]);
            m_particles = l.ToArray();
        }
        public void TriggerSubEmitter(int subEmitterIndex) { }

        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_mode; private float m_min, m_max, m_mul; private AnimationCurve m_cmin, m_cmax;
            public MinMaxCurve(float constant) { m_mode = ParticleSystemCurveMode.Constant; m_min = m_max = constant; m_mul = 1f; m_cmin = m_cmax = null; }
            public MinMaxCurve(float min, float max) { m_mode = ParticleSystemCurveMode.TwoConstants; m_min = min; m_max = max; m_mul = 1f; m_cmin = m_cmax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m_mode = ParticleSystemCurveMode.Curve; m_mul = multiplier; m_cmax = curve; m_cmin = null; m_min = 0f; m_max = 0f; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { m_mode = ParticleSystemCurveMode.TwoCurves; m_mul = multiplier; m_cmin = min; m_cmax = max; m_min = 0f; m_max = 0f; }
            public ParticleSystemCurveMode mode { get => m_mode; set => m_mode = value; }
            public float constant { get => m_max; set => m_max = value; }
            public float constantMin { get => m_min; set => m_min = value; }
            public float constantMax { get => m_max; set => m_max = value; }
            public float curveMultiplier { get => m_mul; set => m_mul = value; }
            public AnimationCurve curve { get => m_cmax; set => m_cmax = value; }
            public AnimationCurve curveMin { get => m_cmin; set => m_cmin = value; }
            public AnimationCurve curveMax { get => m_cmax; set => m_cmax = value; }
            public float Evaluate(float time) => Evaluate(time, 1f);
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
            public Color colorMin { get => m_min; set => m_min = value; }
            public Color colorMax { get => m_max; set => m_max = value; }
            public Gradient gradient { get => m_gmax; set => m_gmax = value; }
            public Gradient gradientMin { get => m_gmin; set => m_gmin = value; }
            public Gradient gradientMax { get => m_gmax; set => m_gmax = value; }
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
            public short minCount { get => (short)count.constantMin; set { var c = count; c.constantMin = value; count = c; } }
            public short maxCount { get => (short)count.constantMax; set { var c = count; c.constantMax = value; count = c; } }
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
            public Vector3 startSize3D { get => new Vector3(startSize, startSize, startSize); set => m_size = value.x; }
            public float startLifetime { get => m_life ?? 0f; set => m_life = value; }
            public Color32 startColor { get => m_color ?? default; set => m_color = value; }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get => angularVelocity3D.z; set => angularVelocity3D = new Vector3(0f, 0f, value); }
            public Vector3 angularVelocity3D { get; set; }
            public uint randomSeed { get; set; }
            public bool applyShapeToPosition { get; set; }
            public void ResetPosition() => m_pos = null;
            public void ResetVelocity() => m_vel = null;
            public void ResetStartSize() => m_size = null;
            public void ResetStartLifetime() => m_life = null;
            public void ResetStartColor() => m_color = null;
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 totalVelocity => velocity;
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get => new Vector3(startSize, startSize, startSize); set => startSize = value.x; }
            public Color32 startColor { get; set; }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get => angularVelocity3D.z; set => angularVelocity3D = new Vector3(0f, 0f, value); }
            public Vector3 angularVelocity3D { get; set; }
            public uint randomSeed { get; set; }
            public Vector3 axisOfRotation { get; set; }
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
            public float GetCurrentSize(ParticleSystem system) => startSize;
            public Vector3 GetCurrentSize3D(ParticleSystem system) => startSize3D;
        }

        public struct MainModule
        {
            internal ModuleStore s;
            public float duration { get => s.Get(5f); set => s.Set(value); }
            public bool loop { get => s.Get(true); set => s.Set(value); }
            public bool prewarm { get => s.Get(false); set => s.Set(value); }
            public bool playOnAwake { get => s.Get(true); set => s.Set(value); }
            public MinMaxCurve startDelay { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public float startDelayMultiplier { get => startDelay.Multiplier; set { var c = startDelay; c.Multiplier = value; startDelay = c; } }
            public MinMaxCurve startLifetime { get => s.Get(new MinMaxCurve(5f)); set => s.Set(value); }
            public float startLifetimeMultiplier { get => startLifetime.Multiplier; set { var c = startLifetime; c.Multiplier = value; startLifetime = c; } }
            public MinMaxCurve startSpeed { get => s.Get(new MinMaxCurve(5f)); set => s.Set(value); }
            public float startSpeedMultiplier { get => startSpeed.Multiplier; set { var c = startSpeed; c.Multiplier = value; startSpeed = c; } }
            public bool startSize3D { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve startSize { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public float startSizeMultiplier { get => startSize.Multiplier; set { var c = startSize; c.Multiplier = value; startSize = c; } }
            public MinMaxCurve startSizeX { get => startSize; set => startSize = value; }
            public MinMaxCurve startSizeY { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public MinMaxCurve startSizeZ { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public bool startRotation3D { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve startRotation { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public float startRotationMultiplier { get => startRotation.Multiplier; set { var c = startRotation; c.Multiplier = value; startRotation = c; } }
            public MinMaxCurve startRotationX { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve startRotationY { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve startRotationZ { get => startRotation; set => startRotation = value; }
            public float flipRotation { get => s.Get(0f); set => s.Set(value); }
            public MinMaxGradient startColor { get => s.Get(new MinMaxGradient(Color.white)); set => s.Set(value); }
            public MinMaxCurve gravityModifier { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public float gravityModifierMultiplier { get => gravityModifier.Multiplier; set { var c = gravityModifier; c.Multiplier = value; gravityModifier = c; } }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get(ParticleSystemSimulationSpace.Local); set => s.Set(value); }
            public Transform customSimulationSpace { get => s.Get<Transform>(null); set => s.Set(value); }
            public float simulationSpeed { get => s.Get(1f); set => s.Set(value); }
            public bool useUnscaledTime { get => s.Get(false); set => s.Set(value); }
            public ParticleSystemScalingMode scalingMode { get => s.Get(ParticleSystemScalingMode.Local); set => s.Set(value); }
            public int maxParticles { get => s.Get(1000); set => s.Set(value); }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => s.Get(ParticleSystemEmitterVelocityMode.Rigidbody); set => s.Set(value); }
            public ParticleSystemStopAction stopAction { get => s.Get(ParticleSystemStopAction.None); set => s.Set(value); }
            public ParticleSystemCullingMode cullingMode { get => s.Get(ParticleSystemCullingMode.Automatic); set => s.Set(value); }
        }
        public struct EmissionModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(true); set => s.Set(value); }
            public MinMaxCurve rateOverTime { get => s.Get(new MinMaxCurve(10f)); set => s.Set(value); }
            public float rateOverTimeMultiplier { get => rateOverTime.Multiplier; set { var c = rateOverTime; c.Multiplier = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public float rateOverDistanceMultiplier { get => rateOverDistance.Multiplier; set { var c = rateOverDistance; c.Multiplier = value; rateOverDistance = c; } }
            public int burstCount { get => s.Get(new Burst[0], "bursts").Length; set { var b = s.Get(new Burst[0], "bursts"); Array.Resize(ref b, value); s.Set(b, "bursts"); } }
            public void SetBursts(Burst[] bursts) => s.Set((Burst[])(bursts ?? new Burst[0]).Clone(), "bursts");
            public void SetBursts(Burst[] bursts, int size) { var b = new Burst[size]; Array.Copy(bursts, b, Math.Min(size, bursts.Length)); s.Set(b, "bursts"); }
            public int GetBursts(Burst[] bursts) { var b = s.Get(new Burst[0], "bursts"); int n = Math.Min(b.Length, bursts.Length); Array.Copy(b, bursts, n); return n; }
            public void SetBurst(int index, Burst burst) { var b = s.Get(new Burst[0], "bursts"); b[index] = burst; }
            public Burst GetBurst(int index) => s.Get(new Burst[0], "bursts")[index];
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
            public float donutRadius { get => s.Get(0.2f); set => s.Set(value); }
            public Vector3 position { get => s.Get(Vector3.zero); set => s.Set(value); }
            public Vector3 rotation { get => s.Get(Vector3.zero); set => s.Set(value); }
            public Vector3 scale { get => s.Get(Vector3.one); set => s.Set(value); }
            public Vector3 boxThickness { get => s.Get(Vector3.zero); set => s.Set(value); }
            public Mesh mesh { get => s.Get<Mesh>(null); set => s.Set(value); }
            public MeshRenderer meshRenderer { get => s.Get<MeshRenderer>(null); set => s.Set(value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.Get<SkinnedMeshRenderer>(null); set => s.Set(value); }
            public bool alignToDirection { get => s.Get(false); set => s.Set(value); }
            public float randomDirectionAmount { get => s.Get(0f); set => s.Set(value); }
            public float sphericalDirectionAmount { get => s.Get(0f); set => s.Set(value); }
            public float randomPositionAmount { get => s.Get(0f); set => s.Set(value); }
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
            public float sizeMultiplier { get => size.Multiplier; set { var c = size; c.Multiplier = value; size = c; } }
            public bool separateAxes { get => s.Get(false); set => s.Set(value); }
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
            public float xMultiplier { get => x.Multiplier; set { var c = x; c.Multiplier = value; x = c; } }
            public float yMultiplier { get => y.Multiplier; set { var c = y; c.Multiplier = value; y = c; } }
            public float zMultiplier { get => z.Multiplier; set { var c = z; c.Multiplier = value; z = c; } }
            public MinMaxCurve orbitalX { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve orbitalY { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve orbitalZ { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve radial { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve speedModifier { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public ParticleSystemSimulationSpace space { get => s.Get(ParticleSystemSimulationSpace.Local); set => s.Set(value); }
        }
        public struct RotationOverLifetimeModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve z { get => s.Get(new MinMaxCurve(0.7853982f)); set => s.Set(value); }
            public MinMaxCurve x { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve y { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public float zMultiplier { get => z.Multiplier; set { var c = z; c.Multiplier = value; z = c; } }
            public bool separateAxes { get => s.Get(false); set => s.Set(value); }
        }
        public struct NoiseModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve strength { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public float strengthMultiplier { get => strength.Multiplier; set { var c = strength; c.Multiplier = value; strength = c; } }
            public float frequency { get => s.Get(0.5f); set => s.Set(value); }
            public MinMaxCurve scrollSpeed { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public float scrollSpeedMultiplier { get => scrollSpeed.Multiplier; set { var c = scrollSpeed; c.Multiplier = value; scrollSpeed = c; } }
            public bool damping { get => s.Get(true); set => s.Set(value); }
            public int octaveCount { get => s.Get(1); set => s.Set(value); }
            public ParticleSystemNoiseQuality quality { get => s.Get(ParticleSystemNoiseQuality.High); set => s.Set(value); }
            public bool separateAxes { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve positionAmount { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
        }
        public struct TrailModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public float ratio { get => s.Get(1f); set => s.Set(value); }
            public MinMaxCurve lifetime { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public float lifetimeMultiplier { get => lifetime.Multiplier; set { var c = lifetime; c.Multiplier = value; lifetime = c; } }
            public float minVertexDistance { get => s.Get(0.2f); set => s.Set(value); }
            public MinMaxCurve widthOverTrail { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public MinMaxGradient colorOverLifetime { get => s.Get(new MinMaxGradient(Color.white)); set => s.Set(value); }
            public MinMaxGradient colorOverTrail { get => s.Get(new MinMaxGradient(Color.white)); set => s.Set(value); }
            public bool inheritParticleColor { get => s.Get(true); set => s.Set(value); }
            public bool dieWithParticles { get => s.Get(true); set => s.Set(value); }
            public bool worldSpace { get => s.Get(false); set => s.Set(value); }
            public bool sizeAffectsWidth { get => s.Get(true); set => s.Set(value); }
        }
        public struct LightsModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public Light light { get => s.Get<Light>(null); set => s.Set(value); }
            public float ratio { get => s.Get(0f); set => s.Set(value); }
            public int maxLights { get => s.Get(20); set => s.Set(value); }
            public bool useParticleColor { get => s.Get(true); set => s.Set(value); }
            public bool sizeAffectsRange { get => s.Get(true); set => s.Set(value); }
            public MinMaxCurve rangeMultiplier { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public MinMaxCurve intensityMultiplier { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public MinMaxCurve limit { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public float limitMultiplier { get => limit.Multiplier; set { var c = limit; c.Multiplier = value; limit = c; } }
            public float dampen { get => s.Get(0f); set => s.Set(value); }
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
            public bool randomized { get => s.Get(false); set => s.Set(value); }
        }
        public struct TextureSheetAnimationModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public int numTilesX { get => s.Get(1); set => s.Set(value); }
            public int numTilesY { get => s.Get(1); set => s.Set(value); }
            public MinMaxCurve frameOverTime { get => s.Get(new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f))); set => s.Set(value); }
            public MinMaxCurve startFrame { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public int cycleCount { get => s.Get(1); set => s.Set(value); }
        }
        public struct CollisionModule
        {
            internal ModuleStore s;
            public bool enabled { get => s.Get(false); set => s.Set(value); }
            public LayerMask collidesWith { get => s.Get((LayerMask)(-1)); set => s.Set(value); }
            public MinMaxCurve dampen { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public MinMaxCurve bounce { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); }
            public MinMaxCurve lifetimeLoss { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); }
            public bool sendCollisionMessages { get => s.Get(false); set => s.Set(value); }
        }
        public struct SubEmittersModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } public int subEmittersCount => 0; }
        public struct ExternalForcesModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } public float multiplier { get => s.Get(1f); set => s.Set(value); } public void AddInfluence(ParticleSystemForceField field) { } }
        public struct InheritVelocityModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } public MinMaxCurve curve { get => s.Get(new MinMaxCurve(0f)); set => s.Set(value); } }
        public struct ColorBySpeedModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } public MinMaxGradient color { get => s.Get(new MinMaxGradient(Color.white)); set => s.Set(value); } public Vector2 range { get => s.Get(new Vector2(0f, 1f)); set => s.Set(value); } }
        public struct SizeBySpeedModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } public MinMaxCurve size { get => s.Get(new MinMaxCurve(1f)); set => s.Set(value); } public Vector2 range { get => s.Get(new Vector2(0f, 1f)); set => s.Set(value); } }
        public struct CustomDataModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } }
        public struct TriggerModule { internal ModuleStore s; public bool enabled { get => s.Get(false); set => s.Set(value); } }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        public bool allowRoll { get; set; } = true;
        public int meshCount => mesh != null ? 1 : 0;
        public void SetMeshes(Mesh[] meshes) => mesh = meshes != null && meshes.Length > 0 ? meshes[0] : null;
        internal override Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.one);
    }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
        public Vector3 length { get; set; }
        public ParticleSystem.MinMaxCurve gravity { get; set; }
        public float gravityFocus { get; set; }
        public ParticleSystem.MinMaxCurve directionX { get; set; }
        public ParticleSystem.MinMaxCurve directionY { get; set; }
        public ParticleSystem.MinMaxCurve directionZ { get; set; }
        public ParticleSystem.MinMaxCurve rotationSpeed { get; set; }
        public ParticleSystem.MinMaxCurve rotationAttraction { get; set; }
        public ParticleSystem.MinMaxCurve drag { get; set; }
        public ParticleSystem.MinMaxCurve vectorFieldSpeed { get; set; }
        public ParticleSystem.MinMaxCurve vectorFieldAttraction { get; set; }
        public bool multiplyDragByParticleSize { get; set; } = true;
        public bool multiplyDragByParticleVelocity { get; set; } = true;
    }
}
