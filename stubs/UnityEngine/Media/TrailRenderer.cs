// Stand-in for Unity's TrailRenderer: records the path of its transform after each frame while emitting (a point each time it
// has moved minVertexDistance, dropped after `time` seconds), so positionCount follows the flight; keeps its look.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class TrailRenderer : Renderer
    {
        List<Vector3> m_points = new List<Vector3>();
        List<float> m_pointTimes = new List<float>();
        float m_time = 5f;
        float m_minVertexDistance = 0.1f;
        bool m_emitting = true;
        float m_startWidth = 1f, m_endWidth = 1f, m_widthMultiplier = 1f;
        AnimationCurve m_widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        LineColors m_colors;
        int m_numCapVertices, m_numCornerVertices;

        /// <summary>
        /// The recorded points can only be counted; Unity's GetPosition and GetPositions are absent
        /// here.
        /// </summary>
        public int positionCount => m_points.Count;

        public void Clear()
        {
            m_points.Clear();
            m_pointTimes.Clear();
        }

        public float time { get => m_time; set => m_time = value; }
        public float minVertexDistance { get => m_minVertexDistance; set => m_minVertexDistance = value; }
        public bool emitting { get => m_emitting; set => m_emitting = value; }
        public float startWidth { get => m_startWidth; set => m_startWidth = value; }
        public float endWidth { get => m_endWidth; set => m_endWidth = value; }
        public float widthMultiplier { get => m_widthMultiplier; set => m_widthMultiplier = value; }
        public AnimationCurve widthCurve { get => m_widthCurve; set => m_widthCurve = value; }
        public Color startColor { get => m_colors.GetStart(); set => m_colors.SetStart(value); }
        public Color endColor { get => m_colors.GetEnd(); set => m_colors.SetEnd(value); }
        public Gradient colorGradient { get => m_colors.GetGradient(); set => m_colors.SetGradient(value); }
        public int numCapVertices { get => m_numCapVertices; set => m_numCapVertices = Math.Max(0, value); }
        public int numCornerVertices { get => m_numCornerVertices; set => m_numCornerVertices = Math.Max(0, value); }

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            // A clone starts without the original's path.
            m_points = new List<Vector3>();
            m_pointTimes = new List<float>();
            MediaTicker.Add(this);
        }

        internal override void Internal_OnDestroy()
        {
            MediaTicker.Remove(this);
            base.Internal_OnDestroy();
        }

        internal void Internal_Tick()
        {
            if (!gameObject.activeInHierarchy) return;
            float now = Time.time;
            int old = 0;
            while (old < m_pointTimes.Count && now - m_pointTimes[old] > m_time) old++;
            if (old > 0) { m_points.RemoveRange(0, old); m_pointTimes.RemoveRange(0, old); }
            if (!m_emitting || m_time <= 0f) return;
            Vector3 here = transform.position;
            if (m_points.Count == 0 || Vector3.Distance(m_points[m_points.Count - 1], here) >= m_minVertexDistance)
            {
                m_points.Add(here);
                m_pointTimes.Add(now);
            }
        }
    }
}
