// Stand-in for Unity's TextMesh: keeps the 3D text and its look, with the font material on its renderer; nothing is drawn.
namespace UnityEngine
{
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        string m_text = "";
        TextAlignment m_alignment;
        TextAnchor m_anchor = TextAnchor.UpperLeft;
        float m_characterSize = 1f;
        Color m_color = Color.white;
        int m_fontSize;

        public string text { get => m_text; set => m_text = value; }
        public TextAlignment alignment { get => m_alignment; set => m_alignment = value; }
        public TextAnchor anchor { get => m_anchor; set => m_anchor = value; }
        public float characterSize { get => m_characterSize; set => m_characterSize = value; }
        public Color color { get => m_color; set => m_color = value; }
        public int fontSize { get => m_fontSize; set => m_fontSize = value; }

        // Unity gives the text's MeshRenderer the font's material.
        internal override void Internal_OnAttach()
        {
            Renderer renderer = GetComponent<Renderer>();
            if (renderer != null && renderer.sharedMaterial == null) renderer.sharedMaterial = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
        }
    }
}
