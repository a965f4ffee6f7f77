// Stand-in for Unity's GUIContent: the text (and tooltip) a control shows.
namespace UnityEngine
{
    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");

        string contentText = "";
        /// <summary>
        /// The tooltip is internal here; Unity exposes it as the public tooltip property.
        /// </summary>
        internal string Tooltip = "";

        public GUIContent() { }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            Tooltip = tooltip ?? "";
        }

        public string text
        {
            get { return contentText; }
            set { contentText = value ?? ""; }
        }
    }
}
