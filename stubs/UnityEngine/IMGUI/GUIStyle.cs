// Stand-in for Unity's GUIStyle and GUIStyleState: style settings kept as set, and text measured from length, font size, padding and word wrap.
using System;
using System.Text;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor };
    }

    public sealed class GUIStyle
    {
        internal const int DefaultFontSize = 13;

        static GUIStyle noneStyle;

        GUIStyleState normalState = new GUIStyleState { textColor = Color.black };
        RectOffset paddingOffset;
        int padLeft, padRight, padTop, padBottom;

        public GUIStyle()
        {
            paddingOffset = new RectOffset(0, 0, 0, 0);
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                paddingOffset = new RectOffset(0, 0, 0, 0);
                return;
            }
            alignment = other.alignment;
            clipping = other.clipping;
            fixedHeight = other.fixedHeight;
            fixedWidth = other.fixedWidth;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normalState = other.normalState.Copy();
            SetPadding(other.padLeft, other.padRight, other.padTop, other.padBottom);
        }

        public static GUIStyle none => noneStyle ??= new GUIStyle();

        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }
        /// <summary>
        /// The font is stored and copied but never used in measuring, whereas Unity measures text
        /// with it.
        /// </summary>
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyleState normal
        {
            get { return normalState; }
            set { normalState = value ?? new GUIStyleState(); }
        }

        public RectOffset padding
        {
            get { return paddingOffset; }
            set
            {
                if (value == null) { SetPadding(0, 0, 0, 0); return; }
                paddingOffset = value;
                padLeft = value.left; padRight = value.right; padTop = value.top; padBottom = value.bottom;
            }
        }

        internal void SetPadding(int left, int right, int top, int bottom)
        {
            padLeft = left; padRight = right; padTop = top; padBottom = bottom;
            paddingOffset = new RectOffset(left, right, top, bottom);
        }

        // Size of the content on one line per explicit line break (no wrapping), padding included.
        public Vector2 CalcSize(GUIContent content)
        {
            // Unity measures with the font's glyph metrics, while this stub sums estimated
            // per-character widths from CharWidth, so sizes only approximate Unity's.
            string text = Plain(content);
            float width = 0f;
            string[] lines = text.Split('\n');
            foreach (string line in lines) width = Math.Max(width, Measure(line));
            float w = fixedWidth > 0f ? fixedWidth : (float)Math.Ceiling(width) + padLeft + padRight;
            float h = fixedHeight > 0f ? fixedHeight : lines.Length * LineHeight + padTop + padBottom;
            return new Vector2(w, h);
        }

        // Height of the content laid out in the given width: word-wrapped when wordWrap is on.
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            string text = Plain(content);
            int lines = 0;
            float available = width - padLeft - padRight;
            foreach (string paragraph in text.Split('\n'))
                lines += wordWrap ? WrappedLines(paragraph, available) : 1;
            return lines * LineHeight + padTop + padBottom;
        }

        /// <summary>
        /// In Unity a fontSize of 0 means the font's own default size, while this stub always takes
        /// 13 for it.
        /// </summary>
        internal int EffectiveFontSize => fontSize > 0 ? fontSize : DefaultFontSize;

        /// <summary>
        /// Unity takes line height from the font, while this stub uses 1.2 times the font size
        /// rounded up, so the default size of 13 gives 15.6, rounded up to 16.
        /// </summary>
        float LineHeight => (float)Math.Ceiling(EffectiveFontSize * 1.2f);

        string Plain(GUIContent content)
        {
            string text = content?.text ?? "";
            text = text.Replace("\r", "");
            return richText ? StripTags(text) : text;
        }

        static string StripTags(string text)
        {
            if (text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i && IsTag(text.Substring(i + 1, end - i - 1)))
                    {
                        i = end + 1;
                        continue;
                    }
                }
                sb.Append(text[i]);
                i++;
            }
            return sb.ToString();
        }

        static bool IsTag(string inner)
        {
            string name = inner.TrimStart('/').Split('=', ' ')[0].ToLowerInvariant();
            return name == "b" || name == "i" || name == "size" || name == "color" || name == "material" || name == "quad";
        }

        int WrappedLines(string paragraph, float available)
        {
            if (paragraph.Length == 0 || available <= 0f) return 1;
            int lines = 1;
            float x = 0f;
            float space = CharWidth(' ');
            foreach (string word in paragraph.Split(' '))
            {
                float w = Measure(word);
                float needed = x > 0f ? x + space + w : w;
                if (needed <= available) { x = needed; continue; }
                if (x > 0f) { lines++; x = 0f; }
                if (w <= available) { x = w; continue; }
                // A word longer than the line is broken between characters.
                foreach (char c in word)
                {
                    float cw = CharWidth(c);
                    if (x > 0f && x + cw > available) { lines++; x = 0f; }
                    x += cw;
                }
            }
            return lines;
        }

        internal float Measure(string text)
        {
            float w = 0f;
            foreach (char c in text) w += CharWidth(c);
            return w;
        }

        // An average proportional font: narrow punctuation, wide capitals and m/w, bold a little wider.
        float CharWidth(char c)
        {
            float em;
            if (c == ' ') em = 0.28f;
            else if ("il.,:;'|!ij`".IndexOf(c) >= 0) em = 0.28f;
            else if ("ftrI()[]{}-\"/\\".IndexOf(c) >= 0) em = 0.36f;
            else if ("mwMW@%".IndexOf(c) >= 0) em = 0.85f;
            else if (char.IsUpper(c)) em = 0.66f;
            else if (char.IsDigit(c)) em = 0.56f;
            else if (c > 0x2E80) em = 1f;
            else em = 0.53f;
            if (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic) em *= 1.07f;
            return em * EffectiveFontSize;
        }
    }
}
