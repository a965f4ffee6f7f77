// Stand-in for Unity's GUI: immediate-mode controls that draw nothing but answer the queued mouse and keyboard events as Unity's do,
// and record what a Repaint shows (kind, absolute rect, text) through IMGUIHost.
using System;
using System.Globalization;

namespace UnityEngine
{
    public class GUI
    {
        public delegate void WindowFunction(int id);

        const int ButtonHint = 0x42544E31, ToggleHint = 0x54474C31, SliderHint = 0x534C4431,
                  TextFieldHint = 0x54585431, ScrollHint = 0x53435231, WindowHint = 0x57494E31;
        const float ScrollbarWidth = 15f;
        const char Backspace = '\b';
        static readonly KeyCode BackspaceKey = (KeyCode)8;

        static GUISkin currentSkin;

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;

        public static Matrix4x4 matrix
        {
            get { return IMGUIHost.Matrix; }
            set { IMGUIHost.SetMatrix(value); }
        }

        public static GUISkin skin
        {
            get { return currentSkin != null ? currentSkin : GUISkin.Default; }
            set { currentSkin = value; }
        }

        internal static void ResetState()
        {
            color = Color.white;
            enabled = true;
            currentSkin = null;
        }

        // ---- labels and boxes ----------------------------------------------------------------------------------

        public static void Label(Rect position, string text, GUIStyle style) => IMGUIHost.Record("Label", position, text);

        public static void Label(Rect position, GUIContent content, GUIStyle style) =>
            IMGUIHost.Record("Label", position, content?.text);

        public static void Box(Rect position, GUIContent content, GUIStyle style) =>
            IMGUIHost.Record("Box", position, content?.text);

        // ---- buttons and toggles ---------------------------------------------------------------------------------

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.Button);

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = IMGUIHost.NextControlId(ButtonHint, false);
            IMGUIHost.Record("Button", position, content?.text);
            return Clicked(id, position);
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            int id = IMGUIHost.NextControlId(ToggleHint, false);
            IMGUIHost.Record("Toggle", position, text);
            return Clicked(id, position) ? !value : value;
        }

        // Press inside takes the mouse (hotControl); the release that follows, still inside, is the click.
        static bool Clicked(int id, Rect position)
        {
            Event e = Event.current;
            if (e == null || !IMGUIHost.InputAllowed) return false;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (IMGUIHost.MouseOver(position))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    return false;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) return false;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    return IMGUIHost.MouseOver(position);
                default:
                    return false;
            }
        }

        // ---- slider --------------------------------------------------------------------------------------------

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = IMGUIHost.NextControlId(SliderHint, false);
            float low = Math.Min(leftValue, rightValue), high = Math.Max(leftValue, rightValue);
            if (!float.IsNaN(value)) value = Math.Clamp(value, low, high);
            Event e = Event.current;
            if (e != null && IMGUIHost.InputAllowed)
            {
                switch (e.GetTypeForControl(id))
                {
                    case EventType.MouseDown:
                        if (IMGUIHost.MouseOver(position))
                        {
                            GUIUtility.hotControl = id;
                            value = SliderValue(position, leftValue, rightValue, thumb, e.mousePosition.x);
                            e.Use();
                        }
                        break;
                    case EventType.MouseDrag:
                        if (GUIUtility.hotControl == id)
                        {
                            value = SliderValue(position, leftValue, rightValue, thumb, e.mousePosition.x);
                            e.Use();
                        }
                        break;
                    case EventType.MouseUp:
                        if (GUIUtility.hotControl == id)
                        {
                            GUIUtility.hotControl = 0;
                            e.Use();
                        }
                        break;
                }
            }
            IMGUIHost.Record("Slider", position, value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }

        static float SliderValue(Rect position, float leftValue, float rightValue, GUIStyle thumb, float mouseX)
        {
            float thumbWidth = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 10f;
            float track = position.width - thumbWidth;
            float t = track > 0f ? (mouseX - position.x - thumbWidth * 0.5f) / track : 0f;
            t = Math.Clamp(t, 0f, 1f);
            return leftValue + (rightValue - leftValue) * t;
        }

        // ---- text field ----------------------------------------------------------------------------------------

        public static string TextField(Rect position, string text, int maxLength) =>
            TextField(position, text, maxLength, skin.textField);

        // A click gives it keyboard focus; typed characters are appended (up to maxLength) and Backspace removes the last one.
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = IMGUIHost.NextControlId(TextFieldHint, true);
            string value = text ?? "";
            if (maxLength > 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
            Event e = Event.current;
            if (e != null && IMGUIHost.InputAllowed)
            {
                switch (e.GetTypeForControl(id))
                {
                    case EventType.MouseDown:
                        if (IMGUIHost.MouseOver(position))
                        {
                            IMGUIHost.KeyboardControl = id;
                            GUIUtility.hotControl = id;
                            e.Use();
                        }
                        break;
                    case EventType.MouseDrag:
                        if (GUIUtility.hotControl == id) e.Use();
                        break;
                    case EventType.MouseUp:
                        if (GUIUtility.hotControl == id)
                        {
                            GUIUtility.hotControl = 0;
                            e.Use();
                        }
                        break;
                    // Only Backspace and printable characters are handled, always at the end of
                    // the text; arrow keys, Delete, selection and clipboard shortcuts are ignored
                    // here, unlike Unity's text field, which has a caret and selection.
                    case EventType.KeyDown:
                        if (IMGUIHost.KeyboardControl != id) break;
                        if (e.keyCode == BackspaceKey || e.Character == Backspace)
                        {
                            if (value.Length > 0)
                                value = value.Substring(0, char.IsLowSurrogate(value[value.Length - 1]) && value.Length > 1
                                                              ? value.Length - 2 : value.Length - 1);
                            e.Use();
                        }
                        else if (e.Character >= ' ' && e.Character != '\u007f')
                        {
                            if (maxLength <= 0 || value.Length < maxLength) value += e.Character;
                            e.Use();
                        }
                        break;
                }
            }
            IMGUIHost.Record("TextField", position, value);
            return value;
        }

        public static void SetNextControlName(string name) => IMGUIHost.SetNextControlName(name);

        public static string GetNameOfFocusedControl() => IMGUIHost.FocusedControlName;

        // ---- textures ------------------------------------------------------------------------------------------

        public static void DrawTexture(Rect position, Texture image) =>
            DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f, color, 0f, 0f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) =>
            DrawTexture(position, image, scaleMode, true, 0f, color, 0f, 0f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) =>
            DrawTexture(position, image, scaleMode, alphaBlend, 0f, color, 0f, 0f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
                                       Color color, float borderWidth, float borderRadius)
        {
            if (image == null || !IMGUIHost.IsRepaint) return;
            if (scaleMode == ScaleMode.ScaleToFit)
            {
                float aspect = imageAspect > 0f ? imageAspect : image.height > 0 ? (float)image.width / image.height : 1f;
                position = Fit(position, aspect);
            }
            IMGUIHost.Record("Texture", position, "");
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            DrawTextureWithTexCoords(position, image, texCoords, true);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null || !IMGUIHost.IsRepaint) return;
            IMGUIHost.Record("Texture", position, "");
        }

        static Rect Fit(Rect r, float aspect)
        {
            if (r.height <= 0f || aspect <= 0f) return r;
            float boxAspect = r.width / r.height;
            if (boxAspect > aspect)
            {
                float w = r.height * aspect;
                return new Rect(r.x + (r.width - w) * 0.5f, r.y, w, r.height);
            }
            float h = r.width / aspect;
            return new Rect(r.x, r.y + (r.height - h) * 0.5f, r.width, h);
        }

        // ---- groups, scroll views, windows ---------------------------------------------------------------------

        public static void BeginGroup(Rect position) =>
            IMGUIHost.PushClip(new Vector2(position.x, position.y), position);

        public static void EndGroup() => IMGUIHost.PopClip();

        // Content is drawn in viewRect's coordinates, shifted by the scroll position (clamped to the content) and
        // clipped to the view; a vertical or horizontal scrollbar appears when the content is larger, and can be dragged.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            int id = IMGUIHost.NextControlId(ScrollHint, false);
            bool vertical = viewRect.height > position.height;
            bool horizontal = viewRect.width > position.width - (vertical ? ScrollbarWidth : 0f);
            if (horizontal && !vertical) vertical = viewRect.height > position.height - ScrollbarWidth;
            float clipWidth = Math.Max(0f, position.width - (vertical ? ScrollbarWidth : 0f));
            float clipHeight = Math.Max(0f, position.height - (horizontal ? ScrollbarWidth : 0f));
            float maxX = Math.Max(0f, viewRect.width - clipWidth), maxY = Math.Max(0f, viewRect.height - clipHeight);
            scrollPosition = Clamp(scrollPosition, maxX, maxY);

            Event e = Event.current;
            if (e != null && IMGUIHost.InputAllowed)
            {
                var vBar = new Rect(position.x + clipWidth, position.y, ScrollbarWidth, clipHeight);
                var hBar = new Rect(position.x, position.y + clipHeight, clipWidth, ScrollbarWidth);
                switch (e.GetTypeForControl(id))
                {
                    case EventType.MouseDown:
                        if (vertical && IMGUIHost.MouseOver(vBar)) { GUIUtility.hotControl = id; dragAxis = 1; }
                        else if (horizontal && IMGUIHost.MouseOver(hBar)) { GUIUtility.hotControl = id; dragAxis = 0; }
                        else break;
                        scrollPosition = Drag(scrollPosition, e.mousePosition, vBar, hBar, maxX, maxY);
                        e.Use();
                        break;
                    case EventType.MouseDrag:
                        if (GUIUtility.hotControl != id) break;
                        scrollPosition = Drag(scrollPosition, e.mousePosition, vBar, hBar, maxX, maxY);
                        e.Use();
                        break;
                    case EventType.MouseUp:
                        if (GUIUtility.hotControl != id) break;
                        GUIUtility.hotControl = 0;
                        e.Use();
                        break;
                }
            }
            var origin = new Vector2(position.x - scrollPosition.x, position.y - scrollPosition.y);
            IMGUIHost.PushClip(origin, new Rect(position.x, position.y, clipWidth, clipHeight));
            return scrollPosition;
        }

        static int dragAxis;

        /// <summary>
        /// The mouse's place along the bar maps straight onto the scroll offset, so a press jumps
        /// there; Unity's scrollbar drags its thumb relative to the point where it was grabbed and
        /// pages on a click in the track.
        /// </summary>
        static Vector2 Drag(Vector2 scroll, Vector2 mouse, Rect vBar, Rect hBar, float maxX, float maxY)
        {
            if (dragAxis == 1 && vBar.height > 0f) scroll.y = Math.Clamp((mouse.y - vBar.y) / vBar.height, 0f, 1f) * maxY;
            if (dragAxis == 0 && hBar.width > 0f) scroll.x = Math.Clamp((mouse.x - hBar.x) / hBar.width, 0f, 1f) * maxX;
            return scroll;
        }

        static Vector2 Clamp(Vector2 scroll, float maxX, float maxY)
        {
            float x = float.IsNaN(scroll.x) ? 0f : Math.Clamp(scroll.x, 0f, maxX);
            float y = float.IsNaN(scroll.y) ? 0f : Math.Clamp(scroll.y, 0f, maxY);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Only pops the clip: mouse-wheel events never scroll the view here, while Unity's
        /// EndScrollView scrolls on the wheel by default.
        /// </summary>
        public static void EndScrollView() => IMGUIHost.PopClip();

        // The window function runs at once, in the window's client coordinates; while a modal window shows, the
        // built-in controls outside it don't react.
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            IMGUIHost.NextControlId(WindowHint, false);
            IMGUIHost.Record("Window", clientRect, text);
            int clipDepth = IMGUIHost.ClipDepth;
            IMGUIHost.BeginWindow();
            IMGUIHost.PushClip(new Vector2(clientRect.x, clientRect.y), clientRect);
            try
            {
                func?.Invoke(id);
            }
            finally
            {
                IMGUIHost.PopClipsTo(clipDepth);
                IMGUIHost.EndWindow();
            }
            return clientRect;
        }
    }
}
