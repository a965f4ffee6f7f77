// Stand-in for Unity's MeshFilter: holds the mesh a renderer draws (nothing is drawn here; bounds and colliders read it).
namespace UnityEngine
{
    public class MeshFilter : Component
    {
        Mesh meshValue;

        public Mesh sharedMesh { get => meshValue; set => meshValue = value; }
    }
}
