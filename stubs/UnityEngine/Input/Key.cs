// Stand-in for Unity's Input System Key: keyboard key indices (the game also computes keys in between, e.g. Key.A + n).
namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space = 1,
        Enter = 2,
        Tab = 3,
        A = 15,
        W = 37,
        Digit1 = 41,
        Digit0 = 50,
        LeftShift = 51,
        RightShift = 52,
        LeftCtrl = 55,
        RightCtrl = 56,
        Escape = 60,
        LeftArrow = 61,
        RightArrow = 62,
        UpArrow = 63,
        DownArrow = 64,
        Home = 68,
        F1 = 94,
    }
}
