// Stand-in for Unity's RectOffset: left/right/top/bottom insets (GUIStyle padding and margins).
using System;

namespace UnityEngine
{
    public class RectOffset : IFormattable
    {
        internal int left;
        internal int right;
        internal int top;
        internal int bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        internal int horizontal => left + right;
        internal int vertical => top + bottom;

        // Shrinks a rect by these insets.
        internal Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
        // Grows a rect by these insets.
        internal Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);

        public override string ToString() => ToString(null, null);
        public string ToString(string format, IFormatProvider formatProvider) =>
            "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }
}
