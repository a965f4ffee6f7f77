// Stand-in for Unity's Keyboard: one key control per Key value; current is the last added keyboard still present.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard : InputDevice
    {
        // Key values run from 1 up to the last key Unity numbers (111); the game computes keys in between (Key.A + n).
        internal const int KeyCount = 112;

        internal static Keyboard s_Current;

        readonly KeyControl[] m_Keys = new KeyControl[KeyCount];

        internal Keyboard()
        {
            for (int i = 1; i < KeyCount; i++)
            {
                var key = AddControl(new KeyControl(), 1);
                key.m_Key = (Key)i;
                m_Keys[i] = key;
            }
        }

        public static Keyboard current => s_Current;

        public KeyControl spaceKey => this[Key.Space];

        public KeyControl this[Key key]
        {
            get
            {
                int index = (int)key;
                if (index <= 0 || index >= KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return m_Keys[index];
            }
        }

        internal static bool IsValid(Key key) => (int)key > 0 && (int)key < KeyCount;
    }
}
