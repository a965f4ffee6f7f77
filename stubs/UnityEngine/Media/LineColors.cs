// Stand-in helper for Unity's line and trail colours: startColor/endColor and colorGradient describe one colour ramp, and
// whichever was set last is what all three read back.
namespace UnityEngine
{
    internal struct LineColors
    {
        Color start, end;
        Gradient gradient;      // non-null: the ramp was last set as a gradient
        bool colorsSet;         // false: still the default white ramp

        Color Start => gradient != null ? gradient.Evaluate(0f) : colorsSet ? start : Color.white;
        Color End => gradient != null ? gradient.Evaluate(1f) : colorsSet ? end : Color.white;

        internal Color GetStart() => Start;
        internal Color GetEnd() => End;

        internal void SetStart(Color value) { Color e = End; start = value; end = e; gradient = null; colorsSet = true; }
        internal void SetEnd(Color value) { Color s = Start; start = s; end = value; gradient = null; colorsSet = true; }

        internal Gradient GetGradient()
        {
            if (gradient != null) return gradient;
            Color s = Start, e = End;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(s, 0f), new GradientColorKey(e, 1f) },
                      new[] { new GradientAlphaKey(s.a, 0f), new GradientAlphaKey(e.a, 1f) });
            return g;
        }

        internal void SetGradient(Gradient value)
        {
            if (value == null) { gradient = null; colorsSet = false; return; }
            gradient = value;
        }
    }
}
