// Stand-in for Unity's InputControl and InputControl<TValue>: a value slot in its device's state, readable now or from an event.
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        // The device this control belongs to and where its value sits in the device's state array.
        internal InputDevice m_Device;
        internal int m_Offset;

        internal InputControl() { }
    }

    public abstract class InputControl<TValue> : InputControl
    {
        internal InputControl() { }

        public TValue ReadValue()
        {
            if (m_Device == null) return default;
            return ReadFrom(m_Device.m_State);
        }

        // The value this control has in the state carried by the event; false if the event is not for this control's device.
        public bool ReadValueFromEvent(InputEventPtr inputEvent, out TValue value)
        {
            var record = inputEvent.m_Record;
            if (record == null || m_Device == null || record.Device != m_Device || record.State == null)
            {
                value = default;
                return false;
            }
            value = ReadFrom(record.State);
            return true;
        }

        internal abstract TValue ReadFrom(float[] state);
    }
}
