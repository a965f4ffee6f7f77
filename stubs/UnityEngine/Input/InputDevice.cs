// Stand-in for Unity's InputDevice: a device with an id and a float state array that its controls read.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal int m_DeviceId;
        internal string m_Name;
        internal bool m_Added;
        internal float[] m_State = new float[0];
        internal readonly List<ButtonControl> m_Buttons = new List<ButtonControl>();

        internal InputDevice() { m_Device = this; }

        public int deviceId => m_DeviceId;

        // Gives a control its place in the state array (size floats wide).
        internal T AddControl<T>(T control, int size) where T : InputControl
        {
            control.m_Device = this;
            control.m_Offset = m_State.Length;
            System.Array.Resize(ref m_State, m_State.Length + size);
            if (control is ButtonControl button) m_Buttons.Add(button);
            return control;
        }

        // Called at the start of each input update, before queued events are applied.
        internal virtual void BeginUpdate() { }

        // Takes over a new state and records which buttons went down or up in this update.
        internal void ApplyState(float[] newState, int update)
        {
            foreach (var button in m_Buttons)
            {
                bool was = ButtonControl.IsDown(m_State[button.m_Offset]);
                bool now = ButtonControl.IsDown(newState[button.m_Offset]);
                if (now && !was) button.m_PressedUpdate = update;
                else if (was && !now) button.m_ReleasedUpdate = update;
            }
            m_State = newState;
        }
    }
}
