// Stand-in for Unity's Pointer and Mouse: screen position (y up), movement since the last frame and three buttons.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Pointer : InputDevice
    {
        readonly Vector2Control m_Position;
        readonly DeltaControl m_Delta;

        // False until the first move, so the first known position gives no jump in delta.
        internal bool m_HasPosition;

        internal Pointer()
        {
            m_Position = AddControl(new Vector2Control(), 2);
            m_Delta = AddControl(new DeltaControl(), 2);
        }

        public Vector2Control position => m_Position;

        public DeltaControl delta => m_Delta;

        // Delta counts the movement of one frame: it starts again at zero with every input update.
        internal override void BeginUpdate()
        {
            m_State[m_Delta.m_Offset] = 0f;
            m_State[m_Delta.m_Offset + 1] = 0f;
        }

        // Writes a move to screen position p into a state array (position set, delta accumulated).
        internal void WriteMove(float[] state, Vector2 p)
        {
            int pos = m_Position.m_Offset, d = m_Delta.m_Offset;
            if (m_HasPosition)
            {
                state[d] += p.x - state[pos];
                state[d + 1] += p.y - state[pos + 1];
            }
            m_HasPosition = true;
            state[pos] = p.x;
            state[pos + 1] = p.y;
        }
    }

    public class Mouse : Pointer
    {
        internal static Mouse s_Current;

        readonly ButtonControl m_Left;
        readonly ButtonControl m_Right;
        readonly ButtonControl m_Middle;

        internal Mouse()
        {
            m_Left = AddControl(new ButtonControl(), 1);
            m_Right = AddControl(new ButtonControl(), 1);
            m_Middle = AddControl(new ButtonControl(), 1);
        }

        public static Mouse current => s_Current;

        public ButtonControl leftButton => m_Left;

        public ButtonControl rightButton => m_Right;

        public ButtonControl middleButton => m_Middle;

        // IMGUI numbering: 0 left, 1 right, 2 middle.
        internal ButtonControl Button(int index) => index == 0 ? m_Left : index == 1 ? m_Right : index == 2 ? m_Middle : null;
    }
}
