// Stand-in for Unity's MeshRenderer: a Renderer that shows the MeshFilter's mesh on the same GameObject.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
