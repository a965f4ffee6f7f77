// Stand-in for Unity's InputSystem: the device list, queued state events applied once per frame, and onEvent.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static int s_NextDeviceId;
        static InputSettings s_Settings;
        static bool s_Hooked;

        // Number of input updates so far (one per frame, at Engine.BeforeUpdate); buttons remember the update of their last edge.
        internal static int s_UpdateCount;

        // A state change waiting for the next update: it edits a copy of the device's state, which is then delivered and applied.
        sealed class Pending
        {
            internal InputDevice Device;
            internal Type EventType;
            internal double Time;
            internal Action<float[]> Write;
        }

        static readonly List<Pending> s_Queue = new List<Pending>();

        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(s_Devices.ToArray());

        public static InputSettings settings
        {
            get
            {
                if (s_Settings == null) s_Settings = new InputSettings();
                return s_Settings;
            }
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                s_Settings = value;
            }
        }

        public static InputEventListener onEvent
        {
            get => default;
            set { } // += and -= already changed the callback list in the listener's operators
        }

        internal static float PressPoint
        {
            get
            {
                float p = s_Settings == null ? 0.5f : s_Settings.defaultButtonPressPoint;
                return p > 0f ? p : 0.0001f;
            }
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            EnsureHooked();
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            device.m_Name = string.IsNullOrEmpty(name) ? typeof(TDevice).Name : name;
            device.m_DeviceId = ++s_NextDeviceId;
            device.m_Added = true;
            s_Devices.Add(device);
            if (device is Keyboard keyboard) Keyboard.s_Current = keyboard;
            if (device is Mouse mouse) Mouse.s_Current = mouse;
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!s_Devices.Remove(device)) return;
            device.m_Added = false;
            lock (s_Queue) s_Queue.RemoveAll(p => p.Device == device);
            if (Keyboard.s_Current == device) Keyboard.s_Current = LastOfKind<Keyboard>();
            if (Mouse.s_Current == device) Mouse.s_Current = LastOfKind<Mouse>();
        }

        static T LastOfKind<T>() where T : InputDevice
        {
            for (int i = s_Devices.Count - 1; i >= 0; i--)
                if (s_Devices[i] is T found) return found;
            return null;
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.m_Added) throw new InvalidOperationException("Device '" + device.m_Name + "' has not been added");
            object boxed = state;
            // Only a KeyboardState sent to a Keyboard is accepted, and anything else throws,
            // whereas Unity accepts any state struct whose format matches the device, such as a
            // MouseState for a Mouse.
            if (boxed is KeyboardState keyboardState && device is Keyboard keyboard)
            {
                Key[] keys = keyboardState.m_PressedKeys ?? new Key[0];
                Queue(device, typeof(StateEvent), time, s =>
                {
                    for (int i = 1; i < Keyboard.KeyCount; i++) s[keyboard[(Key)i].m_Offset] = 0f;
                    foreach (Key key in keys)
                        if (Keyboard.IsValid(key)) s[keyboard[key].m_Offset] = 1f;
                });
                return;
            }
            throw new ArgumentException("State " + typeof(TState).Name + " does not fit device " + device.GetType().Name);
        }

        internal static void Queue(InputDevice device, Type eventType, double time, Action<float[]> write)
        {
            if (device == null || !device.m_Added) return;
            var pending = new Pending
            {
                Device = device,
                EventType = eventType,
                Time = time < 0 ? UnityEngine.Time.realtimeSinceStartup : time,
                Write = write,
            };
            lock (s_Queue) s_Queue.Add(pending);
        }

        internal static void EnsureHooked()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            Engine.BeforeUpdate += Update;
        }

        // One input update: deltas restart, then each queued change is delivered to onEvent and applied, in order.
        internal static void Update()
        {
            s_UpdateCount++;
            foreach (var device in s_Devices) device.BeginUpdate();
            Pending[] batch;
            lock (s_Queue)
            {
                if (s_Queue.Count == 0) return;
                batch = s_Queue.ToArray();
                s_Queue.Clear();
            }
            foreach (var pending in batch)
            {
                var device = pending.Device;
                if (!device.m_Added) continue;
                var state = (float[])device.m_State.Clone();
                pending.Write(state);
                var record = new InputEventRecord { EventType = pending.EventType, Device = device, Time = pending.Time, State = state };
                InputEventListener.Raise(new InputEventPtr(record), device);
                if (device.m_Added) device.ApplyState((float[])state.Clone(), s_UpdateCount);
            }
        }
    }
}
