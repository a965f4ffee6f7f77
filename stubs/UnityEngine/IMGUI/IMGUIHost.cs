// Stand-in for Unity's IMGUI event loop (internal IMGUIHost): queues mouse/keyboard events, runs the OnGUI passes and keeps each Repaint's controls.
// Per queued event: Layout pass + event pass; then Layout + Repaint. Controls recorded as (kind, absolute rect, text) for the screen log.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    internal static class IMGUIHost
    {
        struct Queued
        {
            public EventType Type;
            public Vector2 Position, Delta;
            public int Button, ClickCount;
            public KeyCode Key;
            public char Character;
        }

        struct Clip
        {
            public Vector2 Offset;
            public Rect Area;
        }

        const double DoubleClickSeconds = 0.5;
        const float DoubleClickDistance = 6f;

        static readonly object gate = new object();
        static readonly List<Queued> queue = new List<Queued>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastDownTime = -10;
        static Vector2 lastDownPosition, lastQueuedMouse;
        static int lastDownButton = -1, lastClickCount;

        static List<(string Kind, Rect Rect, string Text)> lastControls = new List<(string, Rect, string)>();
        static List<(string Kind, Rect Rect, string Text)> recording;

        // Per-pass GUI state: matrix, group / scroll view offsets and clip rects (absolute).
        static Matrix4x4 matrix = Matrix4x4.identity, inverse = Matrix4x4.identity;
        static readonly List<Clip> clips = new List<Clip>();
        static Vector2 offset;
        static Rect clipArea;

        // Control ids: the n-th id asked with a hint in a pass is the same id in every pass and frame.
        static readonly Dictionary<(int Hint, int Index), int> ids = new Dictionary<(int, int), int>();
        static readonly Dictionary<int, int> hintCounts = new Dictionary<int, int>();
        static int nextId = 1;
        static string pendingName;
        static readonly Dictionary<int, string> controlNames = new Dictionary<int, string>();

        internal static int KeyboardControl;
        static bool modalBlocks, modalThisPass;
        static int windowDepth;

        internal static Vector2 MousePosition;

        internal static IReadOnlyList<(string Kind, Rect Rect, string Text)> LastFrameControls => lastControls;

        internal static void EnqueueMouse(EventType type, Vector2 guiPosition, int button)
        {
            lock (gate)
            {
                var q = new Queued { Type = type, Position = guiPosition, Delta = guiPosition - lastQueuedMouse, Button = button };
                lastQueuedMouse = guiPosition;
                MousePosition = guiPosition;
                if (type == EventType.MouseDown)
                {
                    double now = clock.Elapsed.TotalSeconds;
                    bool again = button == lastDownButton && now - lastDownTime <= DoubleClickSeconds &&
                                 (guiPosition - lastDownPosition).magnitude <= DoubleClickDistance;
                    lastClickCount = again ? lastClickCount + 1 : 1;
                    lastDownTime = now;
                    lastDownPosition = guiPosition;
                    lastDownButton = button;
                }
                q.ClickCount = type == EventType.MouseDown || type == EventType.MouseUp ? lastClickCount : 0;
                // Mouse moves only update the position that the next passes see (a player sends no MouseMove events).
                if (type != EventType.MouseMove) queue.Add(q);
            }
        }

        internal static void EnqueueKey(EventType type, KeyCode keyCode, char character)
        {
            lock (gate)
                queue.Add(new Queued { Type = type, Key = keyCode, Character = character, Position = MousePosition });
        }

        internal static void RunFrame(Action callAllOnGUI)
        {
            List<Queued> events;
            lock (gate)
            {
                events = new List<Queued>(queue);
                queue.Clear();
            }
            try
            {
                foreach (Queued q in events)
                {
                    RunPass(NewEvent(EventType.Layout, q.Position), callAllOnGUI);
                    Event e = NewEvent(q.Type, q.Position);
                    e.button = q.Button;
                    e.clickCount = q.ClickCount;
                    e.delta = q.Delta;
                    e.keyCode = q.Key;
                    e.Character = q.Character;
                    RunPass(e, callAllOnGUI);
                    if (e.type != EventType.Used)
                    {
                        // A click that no control took removes keyboard focus; a release nobody took frees the mouse.
                        if (e.rawType == EventType.MouseDown) KeyboardControl = 0;
                        if (e.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
                    }
                }
                Vector2 mouse;
                lock (gate) mouse = MousePosition;
                RunPass(NewEvent(EventType.Layout, mouse), callAllOnGUI);
                recording = new List<(string, Rect, string)>();
                RunPass(NewEvent(EventType.Repaint, mouse), callAllOnGUI);
                lastControls = recording;
            }
            finally
            {
                recording = null;
                Event.current = null;
                ResetPass();
            }
        }

        static Event NewEvent(EventType type, Vector2 position) => new Event(type) { AbsoluteMouse = position };

        static void RunPass(Event e, Action callAllOnGUI)
        {
            ResetPass();
            Event.current = e;
            try
            {
                callAllOnGUI?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            modalBlocks = modalThisPass;
        }

        // Optional hook for the frame loop: call before each behaviour's OnGUI so that a script that threw inside a group,
        // or left GUI.matrix / GUI.color / GUI.enabled changed, doesn't leak that state into the next script (as in Unity).
        internal static void BeginBehaviourOnGUI()
        {
            SetMatrix(Matrix4x4.identity);
            clips.Clear();
            offset = Vector2.zero;
            clipArea = new Rect(0f, 0f, Screen.width, Screen.height);
            pendingName = null;
            windowDepth = 0;
            GUI.ResetState();
        }

        static void ResetPass()
        {
            BeginBehaviourOnGUI();
            hintCounts.Clear();
            modalThisPass = false;
        }

        // ---- coordinates ---------------------------------------------------------------------------------------

        internal static Matrix4x4 Matrix => matrix;

        internal static void SetMatrix(Matrix4x4 value)
        {
            matrix = value;
            inverse = value.inverse;
        }

        internal static Vector2 ToLocal(Vector2 absolute)
        {
            Vector3 p = inverse.MultiplyPoint3x4(new Vector3(absolute.x, absolute.y, 0f));
            return new Vector2(p.x - offset.x, p.y - offset.y);
        }

        internal static Vector2 ToAbsolute(Vector2 local)
        {
            Vector3 p = matrix.MultiplyPoint3x4(new Vector3(local.x + offset.x, local.y + offset.y, 0f));
            return new Vector2(p.x, p.y);
        }

        // Bounding box on screen of a rect given in the current GUI coordinates.
        internal static Rect ToAbsolute(Rect local)
        {
            Vector2 a = ToAbsolute(new Vector2(local.x, local.y));
            Vector2 b = ToAbsolute(new Vector2(local.x + local.width, local.y));
            Vector2 c = ToAbsolute(new Vector2(local.x, local.y + local.height));
            Vector2 d = ToAbsolute(new Vector2(local.x + local.width, local.y + local.height));
            float xMin = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), xMax = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float yMin = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), yMax = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float xMin = Math.Max(a.x, b.x), yMin = Math.Max(a.y, b.y);
            float xMax = Math.Min(a.x + a.width, b.x + b.width), yMax = Math.Min(a.y + a.height, b.y + b.height);
            return new Rect(xMin, yMin, Math.Max(0f, xMax - xMin), Math.Max(0f, yMax - yMin));
        }

        static bool Inside(Rect r, Vector2 p) => p.x >= r.x && p.x < r.x + r.width && p.y >= r.y && p.y < r.y + r.height;

        // Is the current event's mouse over this rect (given in current GUI coordinates) and inside the visible clip?
        internal static bool MouseOver(Rect local)
        {
            Event e = Event.current;
            if (e == null || !Inside(clipArea, e.AbsoluteMouse)) return false;
            return Inside(local, ToLocal(e.AbsoluteMouse));
        }

        // Groups and scroll views: what follows is offset by `origin` (current coordinates) and clipped to `visible`.
        internal static void PushClip(Vector2 origin, Rect visible)
        {
            clips.Add(new Clip { Offset = offset, Area = clipArea });
            Rect area = Intersect(clipArea, ToAbsolute(visible));
            offset += origin;
            clipArea = area;
        }

        internal static void PopClip()
        {
            if (clips.Count == 0) return;
            Clip c = clips[clips.Count - 1];
            clips.RemoveAt(clips.Count - 1);
            offset = c.Offset;
            clipArea = c.Area;
        }

        internal static int ClipDepth => clips.Count;

        internal static void PopClipsTo(int depth)
        {
            while (clips.Count > depth) PopClip();
        }

        // ---- controls ------------------------------------------------------------------------------------------

        internal static int NextControlId(int hint, bool keyboard)
        {
            hintCounts.TryGetValue(hint, out int index);
            hintCounts[hint] = index + 1;
            if (!ids.TryGetValue((hint, index), out int id))
            {
                id = nextId++;
                ids[(hint, index)] = id;
            }
            if (pendingName != null) controlNames[id] = pendingName;
            else controlNames.Remove(id);
            pendingName = null;
            return id;
        }

        internal static void SetNextControlName(string name) => pendingName = name;

        internal static string FocusedControlName =>
            KeyboardControl != 0 && controlNames.TryGetValue(KeyboardControl, out string name) ? name : "";

        // Built-in controls react only when GUI.enabled and no modal window blocks them.
        internal static bool InputAllowed => GUI.enabled && (!modalBlocks || windowDepth > 0);

        internal static void BeginWindow()
        {
            modalThisPass = true;
            windowDepth++;
        }

        internal static void EndWindow() => windowDepth--;

        internal static bool IsRepaint => Event.current != null && Event.current.type == EventType.Repaint;

        /// <summary>
        /// Stands in for drawing: Unity renders a control on Repaint, while this stub only keeps
        /// the control's on-screen bounding box, clipped to the current group or scroll view, with
        /// its text (null kept as empty); a control clipped away entirely is dropped.
        /// </summary>
        internal static void Record(string kind, Rect local, string text)
        {
            if (recording == null) return;
            Rect visible = Intersect(ToAbsolute(local), clipArea);
            if (visible.width <= 0f || visible.height <= 0f) return;
            recording.Add((kind, visible, text ?? ""));
        }
    }
}
