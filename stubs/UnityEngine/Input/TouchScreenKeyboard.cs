// Stand-in for Unity's TouchScreenKeyboard: an on-screen keyboard that the player's typed text fills and Return closes.
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        public enum Status
        {
            Visible = 0,
            Done = 1,
        }

        // The keyboard that is open now (the last one opened and not yet done).
        internal static TouchScreenKeyboard Active;

        Status m_Status = Status.Visible;
        string m_Text;

        TouchScreenKeyboard(string text) { m_Text = text ?? ""; }

        public static TouchScreenKeyboard Open(string text)
        {
            var keyboard = new TouchScreenKeyboard(text);
            Active = keyboard;
            return keyboard;
        }

        public Status status => m_Status;

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        // Typed characters go into the open keyboard; a newline finishes it.
        internal static void Type(char c)
        {
            var keyboard = Active;
            if (keyboard == null || keyboard.m_Status != Status.Visible) return;
            if (c == '\n' || c == '\r') { Finish(); return; }
            if (c == '\b') { if (keyboard.m_Text.Length > 0) keyboard.m_Text = keyboard.m_Text.Substring(0, keyboard.m_Text.Length - 1); return; }
            if (!char.IsControl(c)) keyboard.m_Text += c;
        }

        internal static void Finish()
        {
            var keyboard = Active;
            if (keyboard == null) return;
            keyboard.m_Status = Status.Done;
            Active = null;
        }
    }
}
