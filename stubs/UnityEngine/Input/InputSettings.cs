// Stand-in for Unity's InputSettings: the press point above which a button counts as pressed.
namespace UnityEngine.InputSystem
{
    public class InputSettings : ScriptableObject
    {
        float m_DefaultButtonPressPoint = 0.5f;

        public float defaultButtonPressPoint
        {
            get => m_DefaultButtonPressPoint;
            set => m_DefaultButtonPressPoint = value;
        }
    }
}
