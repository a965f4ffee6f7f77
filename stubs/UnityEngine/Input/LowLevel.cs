// Stand-in for Unity's Input System low-level types: state and event kinds, the keyboard state, event pointers and the onEvent listener.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputEventTypeInfo { }

    public interface IInputStateTypeInfo { }

    // A full state snapshot of one device.
    public struct StateEvent : IInputEventTypeInfo { }

    // A partial state change of one device (not produced here, but the game tests for it).
    public struct DeltaStateEvent : IInputEventTypeInfo { }

    // The set of keys held on a keyboard.
    public struct KeyboardState : IInputStateTypeInfo
    {
        internal Key[] m_PressedKeys;

        public KeyboardState(params Key[] pressedKeys)
        {
            m_PressedKeys = pressedKeys == null ? new Key[0] : (Key[])pressedKeys.Clone();
        }
    }

    // One delivered event: its kind, device, time and the device's whole state as the event sets it.
    internal sealed class InputEventRecord
    {
        internal Type EventType;
        internal InputDevice Device;
        internal double Time;
        internal float[] State;
    }

    public struct InputEventPtr : IEquatable<InputEventPtr>
    {
        internal InputEventRecord m_Record;

        internal InputEventPtr(InputEventRecord record) { m_Record = record; }

        public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo
            => m_Record != null && m_Record.EventType == typeof(TOtherEvent);

        bool IEquatable<InputEventPtr>.Equals(InputEventPtr other) => ReferenceEquals(m_Record, other.m_Record);
    }

    // InputSystem.onEvent: += and -= add and remove callbacks that see every event as it is processed.
    public struct InputEventListener : IObservable<InputEventPtr>
    {
        internal static readonly List<Action<InputEventPtr, InputDevice>> s_Callbacks = new List<Action<InputEventPtr, InputDevice>>();

        public static InputEventListener operator +(InputEventListener _, Action<InputEventPtr, InputDevice> callback)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            s_Callbacks.Add(callback);
            return default;
        }

        public static InputEventListener operator -(InputEventListener _, Action<InputEventPtr, InputDevice> callback)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            s_Callbacks.Remove(callback);
            return default;
        }

        IDisposable IObservable<InputEventPtr>.Subscribe(IObserver<InputEventPtr> observer)
        {
            if (observer == null) throw new ArgumentNullException(nameof(observer));
            Action<InputEventPtr, InputDevice> callback = (e, d) => observer.OnNext(e);
            s_Callbacks.Add(callback);
            return new Unsubscriber(callback);
        }

        sealed class Unsubscriber : IDisposable
        {
            Action<InputEventPtr, InputDevice> m_Callback;
            internal Unsubscriber(Action<InputEventPtr, InputDevice> callback) { m_Callback = callback; }
            public void Dispose()
            {
                if (m_Callback != null) s_Callbacks.Remove(m_Callback);
                m_Callback = null;
            }
        }

        // Calls every callback (a copy, so callbacks may add or remove themselves); a throwing callback is logged.
        internal static void Raise(InputEventPtr evt, InputDevice device)
        {
            if (s_Callbacks.Count == 0) return;
            foreach (var callback in s_Callbacks.ToArray())
            {
                try { callback(evt, device); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            }
        }
    }
}
