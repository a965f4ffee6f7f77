// Stand-in for Unity's GUISkin: the default styles of the built-in controls (label, textField, and the internal ones GUI uses).
namespace UnityEngine
{
    public sealed class GUISkin : ScriptableObject
    {
        static GUISkin defaultSkin;

        GUIStyle labelStyle, textFieldStyle;
        /// <summary>
        /// These styles are internal fields here, whereas Unity exposes button, box, toggle,
        /// window, horizontalSlider and horizontalSliderThumb as public properties.
        /// </summary>
        internal GUIStyle Button, Box, Toggle, Window, HorizontalSlider, HorizontalSliderThumb;

        public GUIStyle label
        {
            get { return labelStyle; }
            set { labelStyle = value ?? GUIStyle.none; }
        }

        public GUIStyle textField
        {
            get { return textFieldStyle; }
            set { textFieldStyle = value ?? GUIStyle.none; }
        }

        internal static GUISkin Default => defaultSkin ??= CreateDefault();

        /// <summary>
        /// Unity takes its default skin from a built-in asset, while this stub builds one in code
        /// with one light text color and fixed padding.
        /// </summary>
        static GUISkin CreateDefault()
        {
            var light = new Color(0.9f, 0.9f, 0.9f, 1f);
            var skin = new GUISkin { name = "GameSkin" };
            skin.labelStyle = Make(light, TextAnchor.UpperLeft, 2, 2, 1, 2, wordWrap: true);
            skin.labelStyle.richText = true;
            skin.textFieldStyle = Make(light, TextAnchor.UpperLeft, 3, 3, 3, 3, wordWrap: false);
            skin.textFieldStyle.clipping = TextClipping.Clip;
            skin.Button = Make(light, TextAnchor.MiddleCenter, 6, 6, 3, 3, wordWrap: false);
            skin.Box = Make(light, TextAnchor.UpperLeft, 4, 4, 4, 4, wordWrap: false);
            skin.Toggle = Make(light, TextAnchor.UpperLeft, 15, 0, 3, 0, wordWrap: false);
            skin.Window = Make(light, TextAnchor.UpperLeft, 8, 8, 18, 8, wordWrap: false);
            skin.HorizontalSlider = Make(light, TextAnchor.UpperLeft, 0, 0, 0, 0, wordWrap: false);
            skin.HorizontalSlider.fixedHeight = 12f;
            skin.HorizontalSliderThumb = Make(light, TextAnchor.UpperLeft, 0, 0, 0, 0, wordWrap: false);
            skin.HorizontalSliderThumb.fixedWidth = 10f;
            skin.HorizontalSliderThumb.fixedHeight = 12f;
            return skin;
        }

        static GUIStyle Make(Color textColor, TextAnchor alignment, int left, int right, int top, int bottom, bool wordWrap)
        {
            var style = new GUIStyle { alignment = alignment, wordWrap = wordWrap };
            style.normal.textColor = textColor;
            style.SetPadding(left, right, top, bottom);
            return style;
        }
    }
}
