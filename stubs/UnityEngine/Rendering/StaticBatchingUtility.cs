// Stand-in for Unity's StaticBatchingUtility: combining meshes only speeds up drawing, so there is nothing to do.
namespace UnityEngine
{
    public static class StaticBatchingUtility
    {
        public static void Combine(GameObject staticBatchRoot) { }
    }
}
