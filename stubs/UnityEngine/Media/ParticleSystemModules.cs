// Stand-in for Unity's ParticleSystem modules: small structs that read and write through to their ParticleSystem, so that
// `var main = ps.main; main.loop = false;` changes the system as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }

            public ParticleSystemCullingMode cullingMode { get => s.m_cullingMode; set => s.m_cullingMode = value; }
            public float duration { get => s.m_duration; set => s.m_duration = value; }
            public MinMaxCurve gravityModifier { get => s.m_gravityModifier; set => s.m_gravityModifier = value; }
            public bool loop { get => s.m_loop; set => s.m_loop = value; }
            public int maxParticles { get => s.m_maxParticles; set => s.m_maxParticles = value < 0 ? 0 : value; }
            public bool playOnAwake { get => s.m_playOnAwake; set => s.m_playOnAwake = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_scalingMode; set => s.m_scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_simulationSpace; set => s.m_simulationSpace = value; }
            public MinMaxGradient startColor { get => s.m_startColor; set => s.m_startColor = value; }
            public MinMaxCurve startLifetime { get => s.m_startLifetime; set => s.m_startLifetime = value; }
            public MinMaxCurve startRotation { get => s.m_startRotation; set => s.m_startRotation = value; }
            public MinMaxCurve startSize { get => s.m_startSize; set => s.m_startSize = value; }
            public bool startSize3D { get => s.m_startSize3D; set => s.m_startSize3D = value; }
            // With startSize3D the X size stands for the particle size; Y and Z are kept for reading back.
            public MinMaxCurve startSizeX { get => s.m_startSize; set => s.m_startSize = value; }
            public MinMaxCurve startSizeY { get => s.m_startSizeY; set => s.m_startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.m_startSizeZ; set => s.m_startSizeZ = value; }
            public MinMaxCurve startSpeed { get => s.m_startSpeed; set => s.m_startSpeed = value; }
            public bool useUnscaledTime { get => s.m_useUnscaledTime; set => s.m_useUnscaledTime = value; }
        }

        /// <summary>
        /// Bursts can only be set here; Unity's EmissionModule also reads them back through
        /// GetBursts and burstCount.
        /// </summary>
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_emissionEnabled; set => s.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_rateOverTime; set => s.m_rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.m_rateOverDistance; set => s.m_rateOverDistance = value; }

            public void SetBursts(Burst[] bursts)
            {
                s.m_bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
            }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_shapeEnabled; set => s.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_shapeType; set => s.m_shapeType = value; }
            public float angle { get => s.m_shapeAngle; set => s.m_shapeAngle = value; }
            public float arc { get => s.m_shapeArc; set => s.m_shapeArc = value; }
            public float radius { get => s.m_shapeRadius; set => s.m_shapeRadius = value; }
            public float radiusThickness { get => s.m_shapeRadiusThickness; set => s.m_shapeRadiusThickness = value; }
            public Vector3 position { get => s.m_shapePosition; set => s.m_shapePosition = value; }
            public Vector3 rotation { get => s.m_shapeRotation; set => s.m_shapeRotation = value; }
            public Vector3 scale { get => s.m_shapeScale; set => s.m_shapeScale = value; }
            public MeshRenderer meshRenderer { get => s.m_shapeMeshRenderer; set => s.m_shapeMeshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.m_shapeSkinnedMeshRenderer; set => s.m_shapeSkinnedMeshRenderer = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => s.m_shapeMeshShapeType; set => s.m_shapeMeshShapeType = value; }
            public float normalOffset { get => s.m_shapeNormalOffset; set => s.m_shapeNormalOffset = value; }
            public bool useMeshColors { get => s.m_shapeUseMeshColors; set => s.m_shapeUseMeshColors = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_colorOverLifetimeEnabled; set => s.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.m_colorOverLifetime; set => s.m_colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_sizeOverLifetimeEnabled; set => s.m_sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => s.m_sizeOverLifetime; set => s.m_sizeOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_velocityEnabled; set => s.m_velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.m_velocitySpace; set => s.m_velocitySpace = value; }
            public MinMaxCurve x { get => s.m_velocityX; set => s.m_velocityX = value; }
            public MinMaxCurve y { get => s.m_velocityY; set => s.m_velocityY = value; }
            public MinMaxCurve z { get => s.m_velocityZ; set => s.m_velocityZ = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_noiseEnabled; set => s.m_noiseEnabled = value; }
            public float frequency { get => s.m_noiseFrequency; set => s.m_noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.m_noiseScrollSpeed; set => s.m_noiseScrollSpeed = value; }
            public MinMaxCurve strength { get => s.m_noiseStrength; set => s.m_noiseStrength = value; }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_collisionEnabled; set => s.m_collisionEnabled = value; }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem s;
            internal SubEmittersModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_subEmittersEnabled; set => s.m_subEmittersEnabled = value; }

            /// <summary>
            /// The properties argument is ignored here; in Unity it chooses what the sub-emitter's
            /// particles inherit from the parent particle, such as colour or size.
            /// </summary>
            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties)
            {
                if (subEmitter == null) throw new System.ArgumentNullException(nameof(subEmitter));
                s.m_subSystems.Add(subEmitter);
                s.m_subTypes.Add((int)type);
                s.m_subProbabilities.Add(1f);
            }

            public void SetSubEmitterEmitProbability(int index, float emitProbability)
            {
                if (index < 0 || index >= s.m_subProbabilities.Count) throw new System.ArgumentOutOfRangeException(nameof(index));
                s.m_subProbabilities[index] = emitProbability;
            }
        }
    }
}
