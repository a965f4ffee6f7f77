// Stand-in for Unity's ParticleSystemRenderer: keeps how the particles would be drawn; nothing is drawn.
namespace UnityEngine
{
    /// <summary>
    /// Unity's ParticleSystemRenderer has more settings, such as mesh and sortMode, which are
    /// absent here.
    /// </summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        ParticleSystemRenderMode m_renderMode = ParticleSystemRenderMode.Billboard;
        float m_lengthScale = 2f;
        float m_maxParticleSize = 0.5f;
        Vector3 m_pivot;
        float m_velocityScale;

        public ParticleSystemRenderMode renderMode { get => m_renderMode; set => m_renderMode = value; }
        public float lengthScale { get => m_lengthScale; set => m_lengthScale = value; }
        public float maxParticleSize { get => m_maxParticleSize; set => m_maxParticleSize = value; }
        public Vector3 pivot { get => m_pivot; set => m_pivot = value; }
        public float velocityScale { get => m_velocityScale; set => m_velocityScale = value; }
    }
}
