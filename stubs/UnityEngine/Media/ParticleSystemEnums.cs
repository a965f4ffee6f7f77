// Stand-in for Unity's ParticleSystem* enums: the values the game names, with Unity's numbers.
namespace UnityEngine
{
    public enum ParticleSystemCullingMode { AlwaysSimulate = 3 }

    public enum ParticleSystemMeshShapeType { Triangle = 2 }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, VerticalBillboard = 3 }

    public enum ParticleSystemScalingMode { Local = 1 }

    /// <summary>
    /// Unity's other shape types, such as Hemisphere and Mesh, have no member here.
    /// </summary>
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        Box = 5,
        Circle = 10,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
    }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public enum ParticleSystemSubEmitterProperties { InheritNothing = 0 }

    public enum ParticleSystemSubEmitterType { Death = 2 }
}
