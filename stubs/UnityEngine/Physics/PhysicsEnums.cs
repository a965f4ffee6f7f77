// Stand-in for Unity's CollisionFlags, PrimitiveType and UnityEngine.Rendering.IndexFormat (the members the game names).
namespace UnityEngine
{
    // Where a CharacterController.Move touched something (0 = nowhere).
    public enum CollisionFlags
    {
        CollidedSides = 1,
        Above = 2,
        Below = 4,
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        /// <summary>
        /// Unity's Plane (4) is not defined here; Quad keeps Unity's value of 5.
        /// </summary>
        Quad = 5,
    }
}

namespace UnityEngine.Rendering
{
    // 0 (Unity's UInt16) is the default of a new mesh.
    public enum IndexFormat
    {
        UInt32 = 1,
    }
}
