// Stand-in for Unity's GUIUtility: control ids per pass, the control holding the mouse (hotControl), rotating the GUI matrix.
namespace UnityEngine
{
    public class GUIUtility
    {
        public static int hotControl { get; set; }

        public static int GetControlID(int hint, FocusType focus, Rect position) => IMGUIHost.NextControlId(hint, false);

        // Rotates what follows about a point given in the current GUI coordinates (the rotation happens on screen).
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 pivot = IMGUIHost.ToAbsolute(pivotPoint);
            var at = new Vector3(pivot.x, pivot.y, 0f);
            Matrix4x4 rotation = Matrix4x4.Translate(at) *
                                 Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one) *
                                 Matrix4x4.Translate(-at);
            GUI.matrix = rotation * GUI.matrix;
        }
    }
}
