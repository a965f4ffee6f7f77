// Stand-in for Unity's Event: the IMGUI event being processed (mouse, keyboard, Layout, Repaint), positions in the current GUI space.
namespace UnityEngine
{
    public sealed class Event
    {
        EventType eventType;
        readonly EventType originalType;

        // Mouse position in absolute GUI coordinates (top-left origin, y down), before GUI.matrix, groups and scroll views.
        internal Vector2 AbsoluteMouse;
        internal char Character;

        internal Event(EventType type)
        {
            eventType = type;
            originalType = type;
        }

        public static Event current { get; set; }

        public EventType type
        {
            get { return eventType; }
            set { eventType = value; }
        }

        public EventType rawType => originalType;

        // Read in the coordinates of the current group / scroll view / GUI.matrix, as the controls see it.
        public Vector2 mousePosition
        {
            get { return IMGUIHost.ToLocal(AbsoluteMouse); }
            set { AbsoluteMouse = IMGUIHost.ToAbsolute(value); }
        }

        public Vector2 delta { get; set; }

        public int button { get; set; }

        public int clickCount { get; set; }

        public KeyCode keyCode { get; set; }

        /// <summary>
        /// This marks any event as Used, Layout and Repaint included; Unity logs a message when Use
        /// is called on those.
        /// </summary>
        public void Use()
        {
            eventType = EventType.Used;
        }

        // While one control holds the mouse (GUIUtility.hotControl), the other controls see mouse events as Ignore.
        public EventType GetTypeForControl(int controlID)
        {
            switch (eventType)
            {
                case EventType.MouseDown:
                case EventType.MouseUp:
                case EventType.MouseMove:
                case EventType.MouseDrag:
                    int hot = GUIUtility.hotControl;
                    return hot == 0 || hot == controlID ? eventType : EventType.Ignore;
                default:
                    return eventType;
            }
        }

        internal bool IsMouse =>
            eventType == EventType.MouseDown || eventType == EventType.MouseUp ||
            eventType == EventType.MouseMove || eventType == EventType.MouseDrag;
    }
}
