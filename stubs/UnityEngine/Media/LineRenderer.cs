// Stand-in for Unity's LineRenderer: keeps its positions, widths, colours and options for reading back; nothing is drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only Stretch is defined here; Unity's LineTextureMode also has Tile and further modes.
    /// </summary>
    public enum LineTextureMode { Stretch = 0 }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f) };
        int m_positionCount = 2;
        float m_startWidth = 1f, m_endWidth = 1f, m_widthMultiplier = 1f;
        AnimationCurve m_widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        LineColors m_colors;
        bool m_loop;
        bool m_useWorldSpace = true;
        int m_numCornerVertices;
        LineTextureMode m_textureMode = LineTextureMode.Stretch;

        public int positionCount
        {
            get => m_positionCount;
            set
            {
                int n = Math.Max(0, value);
                if (n > m_positions.Length) Array.Resize(ref m_positions, Math.Max(n, m_positions.Length * 2));
                for (int i = m_positionCount; i < n; i++) m_positions[i] = Vector3.zero;
                m_positionCount = n;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positionCount)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_positionCount)
            {
                Debug.LogError("LineRenderer.GetPosition index out of bounds!");
                return Vector3.zero;
            }
            return m_positions[index];
        }

        // Like Unity: fills at most positionCount points; set positionCount first.
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positionCount));
        }

        public int GetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            int n = Math.Min(positions.Length, m_positionCount);
            Array.Copy(m_positions, positions, n);
            return n;
        }

        /// <summary>
        /// Here startWidth, endWidth and widthCurve are kept as separate values, so setting one
        /// leaves the others unchanged; in Unity the start and end widths are read from and written
        /// into widthCurve.
        /// </summary>
        public float startWidth { get => m_startWidth; set => m_startWidth = value; }
        public float endWidth { get => m_endWidth; set => m_endWidth = value; }
        public float widthMultiplier { get => m_widthMultiplier; set => m_widthMultiplier = value; }
        public AnimationCurve widthCurve { get => m_widthCurve; set => m_widthCurve = value; }
        public Color startColor { get => m_colors.GetStart(); set => m_colors.SetStart(value); }
        public Color endColor { get => m_colors.GetEnd(); set => m_colors.SetEnd(value); }
        public Gradient colorGradient { get => m_colors.GetGradient(); set => m_colors.SetGradient(value); }
        public bool loop { get => m_loop; set => m_loop = value; }
        public bool useWorldSpace { get => m_useWorldSpace; set => m_useWorldSpace = value; }
        public int numCornerVertices { get => m_numCornerVertices; set => m_numCornerVertices = Math.Max(0, value); }
        public LineTextureMode textureMode { get => m_textureMode; set => m_textureMode = value; }
    }
}
