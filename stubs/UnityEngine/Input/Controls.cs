// Stand-in for Unity's Input System controls: axes, buttons with per-frame press/release edges, keys and 2D values.
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal AxisControl() { }

        internal override float ReadFrom(float[] state) => state[m_Offset];
    }

    public class ButtonControl : AxisControl
    {
        // Input update (InputSystem.s_UpdateCount) in which the button last went down / up.
        internal int m_PressedUpdate = -1;
        internal int m_ReleasedUpdate = -1;

        internal ButtonControl() { }

        internal static bool IsDown(float value) => value >= InputSystem.PressPoint;

        public bool isPressed => m_Device != null && IsDown(m_Device.m_State[m_Offset]);

        public bool wasPressedThisFrame => InputSystem.s_UpdateCount > 0 && m_PressedUpdate == InputSystem.s_UpdateCount;

        public bool wasReleasedThisFrame => InputSystem.s_UpdateCount > 0 && m_ReleasedUpdate == InputSystem.s_UpdateCount;
    }

    /// <summary>
    /// Unity's KeyControl has a public keyCode property that gives its key; this stub keeps the key
    /// only in an internal field and exposes no keyCode.
    /// </summary>
    public class KeyControl : ButtonControl
    {
        internal Key m_Key;

        internal KeyControl() { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control() { }

        internal override Vector2 ReadFrom(float[] state) => new Vector2(state[m_Offset], state[m_Offset + 1]);
    }

    public class DeltaControl : Vector2Control
    {
        internal DeltaControl() { }
    }
}
