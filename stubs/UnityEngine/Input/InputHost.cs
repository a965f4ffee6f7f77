// Stand-in for Unity's player input backend: turns the player's key, text and mouse input into Input System state and IMGUI events.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine
{
    internal static class InputHost
    {
        static bool s_Initialized;

        // What the player holds, as seen when the input arrives (the devices only take it over at the next update).
        static readonly HashSet<KeyCode> s_HeldKeys = new HashSet<KeyCode>();
        static readonly bool[] s_HeldButtons = new bool[3];
        static Vector2 s_GuiPosition;

        // Creates the default keyboard and mouse of a desktop player and updates the devices at the start of each frame.
        internal static void Init()
        {
            if (s_Initialized) return;
            s_Initialized = true;
            InputSystem.InputSystem.EnsureHooked();
            if (Keyboard.current == null) InputSystem.InputSystem.AddDevice<Keyboard>();
            if (Mouse.current == null) InputSystem.InputSystem.AddDevice<Mouse>();
        }

        internal static void KeyDown(KeyCode key)
        {
            bool repeat = !s_HeldKeys.Add(key);
            if (!repeat) SetKey(MapKey(key), true);
            char c = Character(key);
            IMGUIHost.EnqueueKey(EventType.KeyDown, key, c);
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) TouchScreenKeyboard.Finish();
            else if (c != '\0') TouchScreenKeyboard.Type(c);
        }

        internal static void KeyUp(KeyCode key)
        {
            s_HeldKeys.Remove(key);
            SetKey(MapKey(key), false);
            IMGUIHost.EnqueueKey(EventType.KeyUp, key, '\0');
        }

        // Each character becomes an IMGUI KeyDown with keyCode None; characters that are keys also press and release that key.
        internal static void TypeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (char c in text)
            {
                Key key = CharKey(c);
                if (key != Key.None)
                {
                    SetKey(key, true);
                    SetKey(key, false);
                }
                IMGUIHost.EnqueueKey(EventType.KeyDown, KeyCode.None, c);
                TouchScreenKeyboard.Type(c);
            }
        }

        internal static void MouseMove(Vector2 guiPosition)
        {
            s_GuiPosition = guiPosition;
            var mouse = Mouse.current;
            if (mouse != null)
            {
                var screen = new Vector2(guiPosition.x, Screen.height - guiPosition.y);
                InputSystem.InputSystem.Queue(mouse, typeof(StateEvent), -1, s => mouse.WriteMove(s, screen));
            }
            // IMGUI: a drag while a button is held (the lowest one), otherwise only the new mouse position.
            int held = System.Array.IndexOf(s_HeldButtons, true);
            if (held >= 0) IMGUIHost.EnqueueMouse(EventType.MouseDrag, guiPosition, held);
            else IMGUIHost.EnqueueMouse(EventType.MouseMove, guiPosition, 0);
        }

        internal static void MouseButton(int button, bool down)
        {
            if (button >= 0 && button < s_HeldButtons.Length) s_HeldButtons[button] = down;
            var mouse = Mouse.current;
            var control = mouse?.Button(button);
            if (control != null)
            {
                float value = down ? 1f : 0f;
                InputSystem.InputSystem.Queue(mouse, typeof(StateEvent), -1, s => s[control.m_Offset] = value);
            }
            IMGUIHost.EnqueueMouse(down ? EventType.MouseDown : EventType.MouseUp, s_GuiPosition, button);
        }

        // Runs one input update now (the frame loop does this through Engine.BeforeUpdate).
        internal static void Update() => InputSystem.InputSystem.Update();

        static void SetKey(Key key, bool down)
        {
            var keyboard = Keyboard.current;
            if (keyboard == null || !Keyboard.IsValid(key)) return;
            int offset = keyboard[key].m_Offset;
            float value = down ? 1f : 0f;
            InputSystem.InputSystem.Queue(keyboard, typeof(StateEvent), -1, s => s[offset] = value);
        }

        static bool ShiftHeld => s_HeldKeys.Contains(KeyCode.LeftShift) || s_HeldKeys.Contains(KeyCode.RightShift);

        // The character a key types into IMGUI ('\0' for keys that type nothing).
        static char Character(KeyCode key)
        {
            int k = (int)key;
            if (k >= (int)KeyCode.A && k <= (int)KeyCode.Z)
            {
                char c = (char)('a' + (k - (int)KeyCode.A));
                return ShiftHeld ? char.ToUpperInvariant(c) : c;
            }
            if (k >= (int)KeyCode.Alpha0 && k <= (int)KeyCode.Alpha9) return (char)('0' + (k - (int)KeyCode.Alpha0));
            switch (key)
            {
                case KeyCode.Space: return ' ';
                case KeyCode.Return:
                case KeyCode.KeypadEnter: return '\n';
                case KeyCode.Tab: return '\t';
                default: return '\0';
            }
        }

        // KeyCode to Input System key, with the same layout the game's GameInput.MapKey assumes.
        internal static Key MapKey(KeyCode key)
        {
            int k = (int)key;
            if (k >= (int)KeyCode.A && k <= (int)KeyCode.Z) return (Key)((int)Key.A + k - (int)KeyCode.A);
            if (key == KeyCode.Alpha0) return Key.Digit0;
            if (k >= (int)KeyCode.Alpha1 && k <= (int)KeyCode.Alpha9) return (Key)((int)Key.Digit1 + k - (int)KeyCode.Alpha1);
            if (k >= (int)KeyCode.F1 && k <= (int)KeyCode.F12) return (Key)((int)Key.F1 + k - (int)KeyCode.F1);
            switch (key)
            {
                case KeyCode.Space: return Key.Space;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Home: return Key.Home;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                default: return Key.None;
            }
        }

        // The key a typed character presses, if any.
        static Key CharKey(char c)
        {
            if (c >= 'a' && c <= 'z') return (Key)((int)Key.A + (c - 'a'));
            if (c >= 'A' && c <= 'Z') return (Key)((int)Key.A + (c - 'A'));
            if (c == '0') return Key.Digit0;
            if (c >= '1' && c <= '9') return (Key)((int)Key.Digit1 + (c - '1'));
            switch (c)
            {
                case ' ': return Key.Space;
                case '\n':
                case '\r': return Key.Enter;
                case '\t': return Key.Tab;
                default: return Key.None;
            }
        }
    }
}
