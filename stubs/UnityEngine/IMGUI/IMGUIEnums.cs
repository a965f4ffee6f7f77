// Stand-in for Unity's IMGUI enums (EventType, FocusType, FontStyle, TextAnchor, TextAlignment, TextClipping, ScaleMode): the values the game names.
namespace UnityEngine
{
    /// <summary>
    /// Only some of Unity's members are defined, with Unity's numbers, so others such as
    /// ScrollWheel do not exist here.
    /// </summary>
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12,
    }

    public enum FocusType
    {
        Passive = 2,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        BoldAndItalic = 3,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
    }

    public enum TextAlignment
    {
        Center = 1,
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }
}
