// Stand-in for Unity's ParticleSystem: keeps its module settings and runs a plain simulation (emission by rate and bursts,
// Emit, particles that move, age with Time and die after their lifetime), so that particleCount, isPlaying, isEmitting and
// GetParticles answer as the game expects. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        // Main module (Unity's defaults for a new system).
        internal ParticleSystemCullingMode m_cullingMode;
        internal float m_duration = 5f;
        internal MinMaxCurve m_gravityModifier = 0f;
        internal bool m_loop = true;
        internal int m_maxParticles = 1000;
        internal bool m_playOnAwake = true;
        internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxGradient m_startColor = Color.white;
        internal MinMaxCurve m_startLifetime = 5f;
        internal MinMaxCurve m_startRotation = 0f;
        internal MinMaxCurve m_startSize = 1f;
        internal bool m_startSize3D;
        internal MinMaxCurve m_startSizeY = 1f;
        internal MinMaxCurve m_startSizeZ = 1f;
        internal MinMaxCurve m_startSpeed = 5f;
        internal bool m_useUnscaledTime;

        // Emission.
        internal bool m_emissionEnabled = true;
        internal MinMaxCurve m_rateOverTime = 10f;
        internal MinMaxCurve m_rateOverDistance = 0f;
        internal Burst[] m_bursts = new Burst[0];

        // Shape.
        internal bool m_shapeEnabled = true;
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal float m_shapeAngle = 25f;
        internal float m_shapeArc = 360f;
        internal float m_shapeRadius = 1f;
        internal float m_shapeRadiusThickness = 1f;
        internal Vector3 m_shapePosition;
        internal Vector3 m_shapeRotation;
        internal Vector3 m_shapeScale = new Vector3(1f, 1f, 1f);
        internal MeshRenderer m_shapeMeshRenderer;
        internal SkinnedMeshRenderer m_shapeSkinnedMeshRenderer;
        internal ParticleSystemMeshShapeType m_shapeMeshShapeType;
        internal float m_shapeNormalOffset;
        internal bool m_shapeUseMeshColors = true;

        // Other modules: kept for reading back.
        internal bool m_colorOverLifetimeEnabled;
        internal MinMaxGradient m_colorOverLifetime = Color.white;
        internal bool m_sizeOverLifetimeEnabled;
        internal MinMaxCurve m_sizeOverLifetime = 1f;
        internal bool m_velocityEnabled;
        internal ParticleSystemSimulationSpace m_velocitySpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve m_velocityX = 0f, m_velocityY = 0f, m_velocityZ = 0f;
        internal bool m_noiseEnabled;
        internal float m_noiseFrequency = 0.5f;
        internal MinMaxCurve m_noiseScrollSpeed = 0f;
        internal MinMaxCurve m_noiseStrength = 1f;
        internal bool m_collisionEnabled;
        internal bool m_subEmittersEnabled;
        internal List<ParticleSystem> m_subSystems = new List<ParticleSystem>();
        internal List<int> m_subTypes = new List<int>();
        internal List<float> m_subProbabilities = new List<float>();

        // Runtime state.
        internal List<Particle> m_particles = new List<Particle>();
        internal bool m_playing;
        internal bool m_emitting;
        internal float m_time;             // time within the current cycle
        internal float m_emitDebt;         // fractional particles owed by the rates
        internal bool m_hasLastPosition;
        internal Vector3 m_lastPosition;   // world position at the last step, for rateOverDistance
        internal bool m_wasActive;

        /// <summary>
        /// One generator with a fixed seed serves every system, so each run repeats the same random
        /// values; Unity seeds each system on its own, by default randomly.
        /// </summary>
        static readonly System.Random random = new System.Random(20240917);
        static float Rnd() => (float)random.NextDouble();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public bool isPlaying => m_playing;
        public bool isEmitting => m_playing && m_emitting;
        public int particleCount => m_particles.Count;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var system in Family(withChildren)) system.PlayOne();
        }

        /// <summary>
        /// Both arguments are required here, while Unity's Stop also has overloads that default
        /// them to true and StopEmitting.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in Family(withChildren))
            {
                system.m_playing = false;
                system.m_emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.m_particles.Clear();
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (var system in Family(withChildren)) system.m_particles.Clear();
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Spawn(default(EmitParams), null);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) Spawn(emitParams, null);
        }

        public int GetParticles(Particle[] particles)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            int n = Math.Min(particles.Length, m_particles.Count);
            m_particles.CopyTo(0, particles, 0, n);
            return n;
        }

        IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            var all = GetComponentsInChildren<ParticleSystem>(true);
            return all != null && all.Length > 0 ? all : new[] { this };
        }

        void PlayOne()
        {
            if (!m_playing)
            {
                m_playing = true;
                m_time = 0f;
                m_emitDebt = 0f;
                m_hasLastPosition = false;
            }
            m_emitting = true;
        }

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            // A fresh component or a clone starts with no particles, like a new system.
            m_particles = new List<Particle>();
            m_playing = false;
            m_emitting = false;
            m_time = 0f;
            m_emitDebt = 0f;
            m_hasLastPosition = false;
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            m_wasActive = gameObject.activeInHierarchy;
            if (m_wasActive && m_playOnAwake) PlayOne();
            MediaTicker.Add(this);
        }

        internal override void Internal_OnDestroy()
        {
            MediaTicker.Remove(this);
            base.Internal_OnDestroy();
        }

        // One simulation step, run by MediaTicker after each frame.
        internal void Internal_Tick()
        {
            if (!gameObject.activeInHierarchy) { m_wasActive = false; return; }
            if (!m_wasActive)
            {
                m_wasActive = true;
                if (m_playOnAwake) { m_playing = false; PlayOne(); }
            }
            float dt = m_useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            if (dt < 0f) dt = 0f;
            Age(dt);
            if (m_playing && m_emitting) Emission(dt);
            // A system that stopped emitting by itself (not looping) is done once its last particle died.
            if (m_playing && !m_emitting && m_particles.Count == 0) m_playing = false;
        }

        void Age(float dt)
        {
            if (m_particles.Count == 0 || dt == 0f) return;
            // Gravity modifier and velocity-over-lifetime curves are evaluated at a fixed 0.5 and
            // applied alike to every particle, where Unity evaluates them over time.
            Vector3 gravity = Physics.gravity * m_gravityModifier.Evaluate(0.5f);
            if (m_simulationSpace == ParticleSystemSimulationSpace.Local) gravity = transform.InverseTransformDirection(gravity);
            Vector3 extra = Vector3.zero;
            if (m_velocityEnabled)
            {
                extra = new Vector3(m_velocityX.Evaluate(0.5f), m_velocityY.Evaluate(0.5f), m_velocityZ.Evaluate(0.5f));
                if (m_velocitySpace != m_simulationSpace)
                    extra = m_velocitySpace == ParticleSystemSimulationSpace.World
                        ? transform.InverseTransformDirection(extra)
                        : transform.TransformDirection(extra);
            }
            List<Vector3> deaths = null;
            int kept = 0;
            for (int i = 0; i < m_particles.Count; i++)
            {
                Particle p = m_particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f)
                {
                    if (m_subEmittersEnabled && m_subSystems.Count > 0) (deaths ??= new List<Vector3>()).Add(WorldPosition(p.m_position));
                    continue;
                }
                p.velocity = p.velocity + gravity * dt;
                p.m_position = p.m_position + (p.velocity + extra) * dt;
                m_particles[kept++] = p;
            }
            m_particles.RemoveRange(kept, m_particles.Count - kept);
            if (deaths != null)
                foreach (var at in deaths)
                    for (int s = 0; s < m_subSystems.Count; s++)
                    {
                        var sub = m_subSystems[s];
                        // Only Death sub-emitters fire in this stub; Unity also runs Birth,
                        // Collision and the other sub-emitter types.
                        if (sub == null || m_subTypes[s] != (int)ParticleSystemSubEmitterType.Death) continue;
                        if (Rnd() < m_subProbabilities[s]) sub.EmitAt(at);
                    }
        }

        void Emission(float dt)
        {
            if (m_emissionEnabled)
            {
                m_emitDebt += m_rateOverTime.Evaluate(Rnd()) * dt;
                Vector3 here = transform.position;
                // Distance-based emission counts here in either simulation space; in Unity
                // rateOverDistance only takes effect in World simulation space.
                if (m_hasLastPosition) m_emitDebt += m_rateOverDistance.Evaluate(Rnd()) * Vector3.Distance(here, m_lastPosition);
                m_lastPosition = here;
                m_hasLastPosition = true;
                int due = (int)m_emitDebt;
                m_emitDebt -= due;
                for (int i = 0; i < due; i++) Spawn(default(EmitParams), null);
            }
            float duration = m_duration > 0.0001f ? m_duration : 0.0001f;
            float from = m_time, to = m_time + dt;
            for (int cycle = 0; cycle < 16; cycle++)
            {
                if (m_emissionEnabled)
                    foreach (var burst in m_bursts)
                        if (burst.time >= from && burst.time < Math.Min(to, duration))
                        {
                            int n = (int)Math.Round(burst.count.Evaluate(Rnd()));
                            for (int i = 0; i < n; i++) Spawn(default(EmitParams), null);
                        }
                if (to < duration) break;
                if (!m_loop) { m_emitting = false; to = duration; break; }
                to -= duration;
                from = 0f;
                if (to == 0f) break;
            }
            m_time = to;
        }

        // Emission triggered by a parent's sub-emitter: this system's bursts (or one particle) at a world position.
        void EmitAt(Vector3 worldPosition)
        {
            int n = 0;
            foreach (var burst in m_bursts) n += (int)Math.Round(burst.count.Evaluate(Rnd()));
            if (n <= 0) n = 1;
            for (int i = 0; i < n; i++) Spawn(default(EmitParams), worldPosition);
        }

        Vector3 WorldPosition(Vector3 simulated) =>
            m_simulationSpace == ParticleSystemSimulationSpace.World ? simulated : transform.TransformPoint(simulated);

        void Spawn(EmitParams e, Vector3? worldOrigin)
        {
            if (m_particles.Count >= m_maxParticles) return;
            float t = Mathf.Clamp01(m_time / (m_duration > 0f ? m_duration : 1f));
            var p = new Particle();
            float lifetime = e.hasLifetime ? e.m_startLifetime : m_startLifetime.Evaluate(Rnd());
            p.startLifetime = lifetime;
            p.remainingLifetime = lifetime;
            p.startSize = e.hasSize ? e.m_startSize : m_startSize.Evaluate(Rnd());
            p.startColor = e.hasColor ? e.m_startColor : (Color32)m_startColor.Evaluate(t, Rnd());
            p.rotation = e.hasRotation ? e.m_rotation : m_startRotation.Evaluate(Rnd());

            ShapePoint(out Vector3 localPoint, out Vector3 localDirection);
            float speed = m_startSpeed.Evaluate(Rnd());
            bool world = m_simulationSpace == ParticleSystemSimulationSpace.World;
            Vector3 position, direction;
            if (worldOrigin.HasValue)
            {
                Vector3 w = worldOrigin.Value + transform.TransformDirection(localPoint - m_shapePosition);
                position = world ? w : transform.InverseTransformPoint(w);
                direction = world ? transform.TransformDirection(localDirection) : localDirection;
            }
            else if (m_shapeEnabled && (m_shapeType == ParticleSystemShapeType.MeshRenderer || m_shapeType == ParticleSystemShapeType.SkinnedMeshRenderer))
            {
                // Mesh shapes emit from the renderer's transform position rather than from points
                // on the mesh as in Unity, and meshShapeType, normalOffset and useMeshColors are
                // not used.
                Renderer source = m_shapeType == ParticleSystemShapeType.MeshRenderer ? (Renderer)m_shapeMeshRenderer : m_shapeSkinnedMeshRenderer;
                Vector3 w = source != null ? source.transform.position : transform.position;
                position = world ? w : transform.InverseTransformPoint(w);
                direction = world ? transform.TransformDirection(localDirection) : localDirection;
            }
            else
            {
                position = world ? transform.TransformPoint(localPoint) : localPoint;
                direction = world ? transform.TransformDirection(localDirection) : localDirection;
            }
            p.m_position = e.hasPosition ? e.m_position : position;
            p.velocity = e.hasVelocity ? e.m_velocity : direction * speed;
            m_particles.Add(p);
        }

        // A start point and direction in the system's local space, from the shape module.
        void ShapePoint(out Vector3 point, out Vector3 direction)
        {
            if (!m_shapeEnabled) { point = Vector3.zero; direction = Vector3.forward; return; }
            float radius = m_shapeRadius * (1f - m_shapeRadiusThickness * Rnd());
            switch (m_shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                {
                    Vector3 d = RandomDirection();
                    point = d * radius; direction = d;
                    break;
                }
                case ParticleSystemShapeType.Circle:
                {
                    float a = Rnd() * m_shapeArc * (MathF.PI / 180f);
                    Vector3 d = new Vector3(MathF.Cos(a), MathF.Sin(a), 0f);
                    point = d * radius; direction = d;
                    break;
                }
                case ParticleSystemShapeType.Box:
                    point = new Vector3(Rnd() - 0.5f, Rnd() - 0.5f, Rnd() - 0.5f);
                    direction = Vector3.forward;
                    break;
                case ParticleSystemShapeType.Cone:
                {
                    float a = Rnd() * m_shapeArc * (MathF.PI / 180f);
                    float fraction = m_shapeRadius > 0f ? radius / m_shapeRadius : 0f;
                    float tilt = m_shapeAngle * (MathF.PI / 180f) * fraction;
                    float c = MathF.Cos(a), s = MathF.Sin(a);
                    point = new Vector3(c * radius, s * radius, 0f);
                    direction = new Vector3(c * MathF.Sin(tilt), s * MathF.Sin(tilt), MathF.Cos(tilt));
                    break;
                }
                // Every other shape type, Hemisphere and Edge among them, emits from the shape's
                // centre in a random direction here, where Unity emits from that shape.
                default:
                {
                    point = Vector3.zero; direction = RandomDirection();
                    break;
                }
            }
            Quaternion turn = Quaternion.Euler(m_shapeRotation);
            point = m_shapePosition + turn * Vector3.Scale(point, m_shapeScale);
            direction = turn * direction;
        }

        static Vector3 RandomDirection()
        {
            float z = Rnd() * 2f - 1f, a = Rnd() * MathF.PI * 2f, r = MathF.Sqrt(1f - z * z);
            return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), z);
        }
    }
}
