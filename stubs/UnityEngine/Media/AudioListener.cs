// Stand-in for Unity's AudioListener: the global volume and pause switches, kept for reading back; nothing is heard.
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        static float s_volume = 1f;

        public static float volume { get => s_volume; set => s_volume = value < 0f ? 0f : value; }
        /// <summary>
        /// Only stored; Unity pauses audio.
        /// </summary>
        public static bool pause { get; set; }
    }
}
