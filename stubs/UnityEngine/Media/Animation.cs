// Stand-in for Unity's legacy Animation, Animator, Motion and AnimationClip: they keep what is set on them; nothing animates.
using System.Collections;

namespace UnityEngine
{
    public sealed class Animation : Behaviour, IEnumerable
    {
        // The stand-in holds no animation states to enumerate.
        IEnumerator IEnumerable.GetEnumerator() => new object[0].GetEnumerator();
    }

    public class Animator : Behaviour
    {
        bool m_applyRootMotion;

        public bool applyRootMotion { get => m_applyRootMotion; set => m_applyRootMotion = value; }
    }

    public class Motion : Object
    {
        internal Motion() { }
    }

    public sealed class AnimationClip : Motion
    {
        float m_frameRate = 60f;
        internal float m_length;

        internal AnimationClip() { }

        // For the Resources loader: a clip with its name, length in seconds and frame rate.
        internal static AnimationClip Internal_Create(string name, float length, float frameRate)
        {
            return new AnimationClip { name = name, m_length = length, m_frameRate = frameRate };
        }

        public float frameRate { get => m_frameRate; set => m_frameRate = value; }
        public float length => m_length;
    }
}
