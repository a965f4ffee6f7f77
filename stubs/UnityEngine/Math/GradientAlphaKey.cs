// Stand-in for Unity's GradientAlphaKey: an alpha at a time (0..1) of a Gradient.
namespace UnityEngine
{
    public struct GradientAlphaKey
    {
        internal float alpha;
        internal float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
}
