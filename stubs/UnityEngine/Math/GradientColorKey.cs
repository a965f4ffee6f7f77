// Stand-in for Unity's GradientColorKey: a colour at a time (0..1) of a Gradient.
namespace UnityEngine
{
    public struct GradientColorKey
    {
        internal Color color;
        internal float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
}
